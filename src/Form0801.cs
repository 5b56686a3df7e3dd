/*
 * Lets a user whose stored level is 시스템 view and edit rows of the MySQL user table in a grid bound
 * to an in-memory DataTable. Each load refills that table from the database with passwords shown
 * as a mask, and hidden isNew and isModified flags on each row record what the grid has changed
 * since then. Save, update and delete each open their own connection, write the flagged or ticked
 * rows one statement at a time, and then reload, which clears the flags. An Excel upload upserts
 * rows straight from a sheet, and passwords are sent to the database only as Base64 SHA-256 hashes
 * from HashPassword.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using ClosedXML.Excel;
using System.Security.Cryptography;
using System.Text;

namespace MideRio
{
    public class Form0801 : Form
    {
        /// <summary>
        /// Supplies the connection string; every database method opens and disposes its own
        /// MySqlConnection with it.
        /// </summary>
        private readonly ConMES con = new ConMES();
        /// <summary>
        /// Backing table of the grid: ten user columns held as strings plus the isNew and
        /// isModified flags, which are hidden in the grid and drive saving and row colors. Columns
        /// are added once in InitializeDataGridView; LoadUsers only clears and refills rows.
        /// </summary>
        private DataTable dtUsers = new DataTable();
        /// <summary>
        /// Set while the header click rewrites every chk cell, so a nested call during that loop
        /// returns at once instead of toggling again.
        /// </summary>
        private bool isHeaderCheckToggling = false;

        private System.ComponentModel.IContainer components = null;
        private Panel panel1;
        private Button button6;
        private Button button5;
        private Button button4;
        private Button button3;
        private Button button2;
        private Button button1;
        private Panel panel2;
        private DataGridView dataGridView1;

        /// <summary>
        /// The order matters: InitializeDataGridView must create dtUsers' columns and the combo
        /// columns before LoadUsers fills rows, and ConnectEventHandlers runs after
        /// InitializeComponent so its re-wiring also covers the button1 handler the designer
        /// attached.
        /// </summary>
        public Form0801()
        {
            InitializeComponent();
            InitializeDataGridView();
            SetButtonStyles();
            ConnectEventHandlers();
            LoadUsers();
        }

        /// <summary>
        /// Values offered by the level combo column and stored as-is in the database; 작업자 is the
        /// default for new rows, and only 시스템 passes the check in LoadUsers.
        /// </summary>
        private readonly string[] levelOptions = new string[] { "작업자", "관리자", "시스템" };
        /// <summary>
        /// Values of the isvalid combo column; 사용 is the default for new grid rows and for blank
        /// Excel cells.
        /// </summary>
        private readonly string[] validOptions = new string[] { "사용", "미사용" };

        /// <summary>
        /// Returns the Base64 text of the SHA-256 digest of the UTF-8 bytes, which is always 44
        /// characters for non-blank input. Null, empty or whitespace-only input gives "", which the
        /// Excel upload reads as "keep the stored password".
        /// </summary>
        private string HashPassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password)) return "";

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(password);
                var hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Only colors are set here; text, size and position come from InitializeComponent.
        /// </summary>
        private void SetButtonStyles()
        {
            button1.BackColor = System.Drawing.Color.FromArgb(30, 55, 153); // 진한 파랑 - 조회
            button1.ForeColor = System.Drawing.Color.White;

            button2.BackColor = System.Drawing.Color.FromArgb(39, 174, 96); // 초록 - 추가
            button2.ForeColor = System.Drawing.Color.White;

            button3.BackColor = System.Drawing.Color.FromArgb(230, 126, 34); // 주황 - 신규저장
            button3.ForeColor = System.Drawing.Color.White;

            button4.BackColor = System.Drawing.Color.FromArgb(243, 156, 18); // 노랑 - 수정
            button4.ForeColor = System.Drawing.Color.White;

            button5.BackColor = System.Drawing.Color.FromArgb(231, 76, 60); // 빨강 - 삭제
            button5.ForeColor = System.Drawing.Color.White;

            button6.BackColor = System.Drawing.Color.FromArgb(142, 68, 173); // 보라 - 엑셀업로드
            button6.ForeColor = System.Drawing.Color.White;
        }

        /// <summary>
        /// Removing each handler before adding it means at most one copy is attached however often
        /// this runs. For button1 this also drops the subscription InitializeComponent already
        /// made, which would otherwise make one click run LoadUsers twice.
        /// </summary>
        private void ConnectEventHandlers()
        {
            // 기존 핸들러가 있으면 해제 후 재연결
            button1.Click -= button1_Click; button1.Click += button1_Click;
            button2.Click -= button2_Click; button2.Click += button2_Click;
            button3.Click -= button3_Click; button3.Click += button3_Click;
            button4.Click -= button4_Click; button4.Click += button4_Click;
            button5.Click -= button5_Click; button5.Click += button5_Click;
            button6.Click -= button6_Click; button6.Click += button6_Click;

            dataGridView1.CellValueChanged -= dataGridView1_CellValueChanged;
            dataGridView1.CellValueChanged += dataGridView1_CellValueChanged;

            // Header clicks reach the check-all logic only through this subscription;
            // dataGridView1_CellClick is not itself subscribed to any event.
            dataGridView1.ColumnHeaderMouseClick -= dataGridView1_ColumnHeaderMouseClick;
            dataGridView1.ColumnHeaderMouseClick += dataGridView1_ColumnHeaderMouseClick;

            dataGridView1.CellBeginEdit -= dataGridView1_CellBeginEdit;
            dataGridView1.CellBeginEdit += dataGridView1_CellBeginEdit;

            // RowPrePaint recolors a row from its flags before it is drawn, and RowPostPaint draws
            // the row number afterwards.
            dataGridView1.RowPrePaint -= dataGridView1_RowPrePaint;
            dataGridView1.RowPrePaint += dataGridView1_RowPrePaint;

            dataGridView1.RowPostPaint -= dataGridView1_RowPostPaint;
            dataGridView1.RowPostPaint += dataGridView1_RowPostPaint;
        }
        /// <summary>
        /// Builds the grid's columns: an unbound chk checkbox first, then the columns generated
        /// from dtUsers when it becomes the DataSource, with level and isvalid swapped for combo
        /// columns.
        /// </summary>
        private void InitializeDataGridView()
        {
            DataGridViewCheckBoxColumn chk = new DataGridViewCheckBoxColumn
            {
                Name = "chk",
                HeaderText = "",
                Width = 50,
                TrueValue = true,
                FalseValue = false
            };
            // Added before binding so the checkbox stays at column 0 and the generated columns
            // follow it.
            dataGridView1.Columns.Add(chk);

            dtUsers.Columns.Add("id", typeof(string));
            dtUsers.Columns.Add("pw", typeof(string));
            dtUsers.Columns.Add("name", typeof(string));
            dtUsers.Columns.Add("team", typeof(string));
            dtUsers.Columns.Add("email", typeof(string));
            dtUsers.Columns.Add("phone", typeof(string));
            dtUsers.Columns.Add("level", typeof(string));
            dtUsers.Columns.Add("isvalid", typeof(string));
            dtUsers.Columns.Add("createtime", typeof(string));
            dtUsers.Columns.Add("logintime", typeof(string));
            // isNew marks rows added with 추가 and not yet inserted; isModified marks loaded rows
            // edited since the last load. Save, update and paint code cast both straight to bool,
            // so every row must carry real boolean values.
            dtUsers.Columns.Add("isNew", typeof(bool));
            dtUsers.Columns.Add("isModified", typeof(bool));

            dataGridView1.DataSource = dtUsers;
            // No blank entry row, so every grid row is bound to a DataRow whose flags were set by
            // LoadUsers or button2_Click.
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.MultiSelect = true;
            // EditOnEnter starts editing as soon as a cell becomes current, which is what lets
            // CellBeginEdit clear the password mask the moment the pw cell is entered.
            dataGridView1.EditMode = DataGridViewEditMode.EditOnEnter;

            // 불필요한 컬럼 숨기기
            dataGridView1.Columns["isNew"].Visible = false;
            dataGridView1.Columns["isModified"].Visible = false;

            // 최초생성시간, 최종로그인시간은 읽기 전용 권장
            dataGridView1.Columns["createtime"].ReadOnly = true;
            dataGridView1.Columns["logintime"].ReadOnly = true;

            // 비밀번호 컬럼 스타일 (마스킹 표시용)
            dataGridView1.Columns["pw"].DefaultCellStyle.ForeColor = Color.Gray;

            // 레벨 컬럼 → 드롭다운
            DataGridViewComboBoxColumn levelCol = new DataGridViewComboBoxColumn
            {
                Name = "level",
                HeaderText = "레벨",
                DataPropertyName = "level",
                DataSource = levelOptions
            };
            // With chk at index 0 and the generated columns after it, id through phone sit at 1 to
            // 6, so inserting the level combo at 7 puts it back where the text column was; the
            // same holds for isvalid at 8. DataPropertyName keeps both bound to the same DataTable
            // columns.
            dataGridView1.Columns.Remove("level");
            dataGridView1.Columns.Insert(7, levelCol);

            // 사용 컬럼 → 드롭다운
            DataGridViewComboBoxColumn validCol = new DataGridViewComboBoxColumn
            {
                Name = "isvalid",
                HeaderText = "사용",
                DataPropertyName = "isvalid",
                DataSource = validOptions
            };
            dataGridView1.Columns.Remove("isvalid");
            dataGridView1.Columns.Insert(8, validCol);

            // The header check-all loop switches this sizing off while it runs and restores
            // AllCells afterwards.
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridView1.DefaultCellStyle.Font = new Font("굴림", 10);
            // 더블 버퍼링 활성화 (깜빡임 완벽 방지)
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                null, dataGridView1, new object[] { true });
        }

        /// <summary>
        /// Reloads the grid from the database, but only after confirming that the logged-in user's
        /// stored level is 시스템. The table is cleared first, so a missing login or a failed level
        /// check leaves the grid empty with the four writing buttons disabled, while 조회 and 추가 stay
        /// enabled. Clearing and refilling also resets every isNew and isModified flag, which is
        /// why each save path calls this when it finishes.
        /// </summary>
        private void LoadUsers()
        {
            dataGridView1.CurrentCell = null; // Mono: 편집 중인 셀이 있으면 다시 채운 행 일부가 그리드에 안 나온다
            dtUsers.Clear();
            try
            {
                using (MySqlConnection conn = new MySqlConnection(con.GetConnectionString()))
                {
                    conn.Open();

                    // ==================== 시스템 권한 체크 ====================
                    button3.Enabled = button4.Enabled = button5.Enabled = button6.Enabled = false; // 확인 전까지 신규저장/수정/삭제/엑셀업로드 잠금
                    // A null CurrentUserId is treated the same as an empty one.
                    string currentId = Program.CurrentUserId ?? "";

                    if (string.IsNullOrEmpty(currentId))
                    {
                        MessageBox.Show("로그인 정보가 없습니다.", "오류");
                        return;
                    }

                    using (MySqlCommand levelCmd = new MySqlCommand("SELECT level FROM user WHERE id = @id", conn))
                    {
                        levelCmd.Parameters.AddWithValue("@id", currentId);
                        // ExecuteScalar returns null when no user row has this id, so an unknown
                        // id becomes "" and fails the level check.
                        object levelObj = levelCmd.ExecuteScalar();
                        string userLevel = levelObj?.ToString() ?? "";

                        if (userLevel != "시스템")
                        {
                            MessageBox.Show("권한이 없습니다. (시스템 레벨만 가능)", "권한 오류");
                            return;
                        }
                    }
                    // Reached only when the level is 시스템; each earlier return leaves these four
                    // buttons disabled.
                    button3.Enabled = button4.Enabled = button5.Enabled = button6.Enabled = true;

                    // Dates are formatted in SQL so the DataTable holds them as plain strings, and
                    // a null logintime becomes "" through IFNULL. Rows come sorted by team, then
                    // name.
                    using (MySqlCommand cmd = new MySqlCommand(@"
                        SELECT id, pw, name, team, email, phone, level, isvalid,
                               DATE_FORMAT(createtime, '%Y-%m-%d %H:%i:%s') AS createtime,
                               IFNULL(DATE_FORMAT(logintime, '%Y-%m-%d %H:%i:%s'), '') AS logintime
                        FROM user 
                        ORDER BY team ASC, name ASC", conn))
                    {
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                DataRow row = dtUsers.NewRow();
                                row["id"] = reader["id"];
                                // The stored hash is never loaded. Every row shows the same mask,
                                // and UpdateModifiedRows and the pw cell handlers compare against
                                // it to tell an untouched password from a typed one.
                                row["pw"] = "*****";
                                row["name"] = reader["name"].ToString();
                                row["team"] = reader["team"].ToString();
                                row["email"] = reader["email"].ToString();
                                row["phone"] = reader["phone"].ToString();
                                row["level"] = reader["level"];
                                row["isvalid"] = reader["isvalid"];
                                row["createtime"] = reader["createtime"];
                                row["logintime"] = reader["logintime"]; // null → "" 처리됨
                                row["isNew"] = false;
                                row["isModified"] = false;
                                dtUsers.Rows.Add(row);
                            }
                        }
                    }

                    dataGridView1.Refresh();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the connection, the level check or the read ends here; rows
                // already added to dtUsers before the failure stay in the grid.
                MessageBox.Show("조회 중 오류\n" + ex.Message, "DB 오류");
            }
        }

        private void button1_Click(object sender, EventArgs e)  // 조회
        {
            LoadUsers();
        }

        /// <summary>
        /// Adds an unsaved row with default level and status and both flags set. isNew keeps it out
        /// of UpdateModifiedRows and puts it into SaveNewRows, and RowPrePaint paints it yellow.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)  // 추가
        {
            DataRow newRow = dtUsers.NewRow();

            newRow["id"] = "";
            newRow["pw"] = "";
            newRow["name"] = "";
            newRow["team"] = "";
            newRow["email"] = "";
            newRow["phone"] = "";
            newRow["level"] = "작업자";
            newRow["isvalid"] = "사용";
            newRow["createtime"] = "";
            newRow["logintime"] = "";
            newRow["isNew"] = true;
            newRow["isModified"] = true;

            // Position 0 puts the row first in the table; the grid row is then located by matching
            // its DataBoundItem to this DataRow.
            dtUsers.Rows.InsertAt(newRow, 0);

            // 새 행 강조 + ID 편집 가능하게
            var newGridRow = dataGridView1.Rows.Cast<DataGridViewRow>().First(r => ((DataRowView)r.DataBoundItem).Row == newRow);
            newGridRow.Cells["id"].ReadOnly = false;
            newGridRow.Cells["id"].Style.BackColor = Color.LightYellow;  // 강조
            // A ticked new row would also be picked up by 삭제, but DeleteSelected drops rows whose
            // id is still empty.
            newGridRow.Cells["chk"].Value = true;              // 자동 체크

            // ID 셀에 포커스 + 편집 모드 강제 진입
            dataGridView1.CurrentCell = newGridRow.Cells["id"];
            // BeginEdit(true) selects the cell's whole text so typing replaces it.
            dataGridView1.BeginEdit(true);
        }

        private void button3_Click(object sender, EventArgs e)  // 신규저장
        {
            SaveNewRows();
        }

        /// <summary>
        /// Inserts each isNew row in turn, first checking that id and password are not blank and
        /// that the id is not already in the table. The first row that fails a check stops the loop
        /// with a message: rows before it are already inserted and flagged as saved, rows after it
        /// stay new, and no reload happens. Example: two new rows both with id "a" — the first is
        /// inserted, the second finds COUNT = 1 and stops.
        /// </summary>
        private void SaveNewRows()
        {
            var newRows = dtUsers.AsEnumerable().Where(r => (bool)r["isNew"]).ToList();

            if (newRows.Count == 0)
            {
                MessageBox.Show("저장할 신규 행이 없습니다.", "알림");
                return;
            }

            try
            {
                using (MySqlConnection conn = new MySqlConnection(con.GetConnectionString()))
                {
                    conn.Open();

                    foreach (var row in newRows)
                    {
                        string newId = row["id"]?.ToString().Trim();
                        // Whatever is in the pw cell is hashed; a new row starts with "", so a
                        // password must be typed before saving.
                        string newPw = row["pw"]?.ToString().Trim();

                        if (string.IsNullOrWhiteSpace(newId) || string.IsNullOrWhiteSpace(newPw))
                        {
                            MessageBox.Show("ID와 비밀번호는 필수입니다.\n문제 ID: " + newId, "입력 오류");
                            return;
                        }

                        using (MySqlCommand dupCmd = new MySqlCommand("SELECT COUNT(*) FROM user WHERE id = @id", conn))
                        {
                            dupCmd.Parameters.AddWithValue("@id", newId);
                            // The COUNT check runs before the insert, so for rows reaching the
                            // statement below, its ON DUPLICATE KEY branch applies only if the id
                            // appeared in between.
                            if (Convert.ToInt32(dupCmd.ExecuteScalar()) > 0)
                            {
                                MessageBox.Show("이미 존재하는 ID입니다.\n문제 ID: " + newId, "입력 오류");
                                return;
                            }
                        }

                        // Only the hash is sent; the typed text stays in the DataTable until the
                        // reload replaces it with the mask.
                        string hashedPw = HashPassword(newPw);

                        // createtime is set by NOW() on insert and is not in the update list, so
                        // an existing row keeps its creation time.
                        using (MySqlCommand cmd = new MySqlCommand(@"
                            INSERT INTO user (id, pw, name, team, email, phone, level, isvalid, createtime)
                            VALUES (@id, @pw, @name, @team, @email, @phone, @level, @isvalid, NOW())
                            ON DUPLICATE KEY UPDATE
                                pw = VALUES(pw),
                                name = VALUES(name),
                                team = VALUES(team),
                                email = VALUES(email),
                                phone = VALUES(phone),
                                level = VALUES(level),
                                isvalid = VALUES(isvalid)", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", newId);
                            cmd.Parameters.AddWithValue("@pw", hashedPw);
                            cmd.Parameters.AddWithValue("@name", row["name"] ?? "");
                            cmd.Parameters.AddWithValue("@team", row["team"] ?? "");
                            cmd.Parameters.AddWithValue("@email", row["email"] ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@phone", row["phone"] ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@level", row["level"] ?? "작업자");
                            cmd.Parameters.AddWithValue("@isvalid", row["isvalid"] ?? "사용");
                            cmd.ExecuteNonQuery();
                        }
                        row["isNew"] = false; // 저장된 행은 다시 저장하지 않음
                        row["isModified"] = false;
                    }

                    MessageBox.Show("신규 저장이 완료되었습니다.", "성공");
                    // The reload replaces typed passwords with the mask and clears the yellow
                    // new-row color.
                    LoadUsers(); // 새로고침
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("신규 저장 실패\n" + ex.Message, "오류");
            }
        }

        private void button4_Click(object sender, EventArgs e)  // 수정
        {
            UpdateModifiedRows();
        }

        /// <summary>
        /// Updates every loaded row whose isModified is set, after a Yes/No confirmation showing
        /// the count. The statement is built per row: the SET list always covers the six profile
        /// fields, pw is appended only when the cell holds new text, and the WHERE clause is added
        /// last so it follows any pw clause.
        /// </summary>
        private void UpdateModifiedRows()
        {
            // New rows are excluded even though button2_Click sets isModified on them; they are
            // saved only by SaveNewRows.
            var modifiedRows = dtUsers.AsEnumerable()
                .Where(r => (bool)r["isModified"] && !(bool)r["isNew"])
                .ToList();

            if (modifiedRows.Count == 0)
            {
                MessageBox.Show("수정된 항목이 없습니다.", "알림");
                return;
            }

            if (MessageBox.Show($"선택한 {modifiedRows.Count}건을 수정하시겠습니까?",
                               "수정 확인", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            try
            {
                using (MySqlConnection conn = new MySqlConnection(con.GetConnectionString()))
                {
                    conn.Open();

                    foreach (var row in modifiedRows)
                    {
                        // The id cell's current value is the key matched by the WHERE clause.
                        string id = row["id"] as string ?? "";
                        string pw = row["pw"] as string ?? "";

                        string sql = @"
                            UPDATE user SET
                                name    = @name,
                                team    = @team,
                                email   = @email,
                                phone   = @phone,
                                level   = @level,
                                isvalid = @isvalid";

                        using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@name", row["name"] ?? "");
                            cmd.Parameters.AddWithValue("@team", row["team"] ?? "");
                            cmd.Parameters.AddWithValue("@email", row["email"] ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@phone", row["phone"] ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@level", row["level"] ?? "작업자");
                            cmd.Parameters.AddWithValue("@isvalid", row["isvalid"] ?? "사용");

                            // 비밀번호 변경 처리
                            if (!string.IsNullOrWhiteSpace(pw) && pw != "*****")
                            {
                                // Example: a cell still showing ***** or left blank after
                                // CellBeginEdit cleared it keeps the stored hash; typing "abc"
                                // stores HashPassword("abc").
                                string hashedPw = HashPassword(pw);
                                sql += ", pw = @pw";
                                // Parameters are independent of CommandText, so @pw can be added
                                // before the text is final; the text is set again once WHERE is
                                // appended.
                                cmd.CommandText = sql;
                                cmd.Parameters.AddWithValue("@pw", hashedPw);
                            }

                            sql += " WHERE id = @id";
                            cmd.CommandText = sql;
                            cmd.Parameters.AddWithValue("@id", id);

                            // Each row runs as its own statement with no transaction, so an error
                            // partway leaves earlier rows updated and skips the reload.
                            cmd.ExecuteNonQuery();
                        }
                    }

                    MessageBox.Show("수정이 완료되었습니다.", "완료");
                    LoadUsers(); // 새로고침
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("수정 중 오류\n" + ex.Message, "오류");
            }
        }

        private void button5_Click(object sender, EventArgs e)  // 삭제
        {
            DeleteSelected();
        }

        /// <summary>
        /// Deletes from the database every row whose chk box is ticked, after a Yes/No
        /// confirmation. Rows with an empty id, such as a freshly added unsaved row, are filtered
        /// out and vanish on the reload that follows; if only such rows were ticked, the method
        /// returns without touching the database or the grid.
        /// </summary>
        private void DeleteSelected()
        {
            var selectedRows = dataGridView1.Rows.Cast<DataGridViewRow>()
                .Where(r => Convert.ToBoolean(r.Cells["chk"].Value) && !r.IsNewRow)
                .ToList();

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("삭제할 행을 체크해주세요.", "알림");
                return;
            }

            if (MessageBox.Show($"선택한 {selectedRows.Count}건을 삭제하시겠습니까?", "삭제 확인", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;

            // The count shown in the confirmation includes rows this filter drops, so it can
            // exceed the number actually deleted.
            var idsToDelete = selectedRows.Select(r => r.Cells["id"].Value as string).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (idsToDelete.Count == 0) return;

            try
            {
                using (MySqlConnection conn = new MySqlConnection(con.GetConnectionString()))
                {
                    conn.Open();
                    // One DELETE per id with no transaction: an error stops the loop with earlier
                    // ids already deleted and without a reload.
                    foreach (var id in idsToDelete)
                    {
                        using (MySqlCommand cmd = new MySqlCommand("DELETE FROM user WHERE id = @id", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    MessageBox.Show("삭제가 완료되었습니다.", "성공");
                    LoadUsers();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("삭제 실패\n" + ex.Message, "오류");
            }
        }

        /// <summary>
        /// Upserts users from the first worksheet of the chosen .xlsx file. Row 1 must hold exactly
        /// eight non-blank header cells; rows 2 onward are read by position as id, pw, name, team,
        /// email, phone, level and isvalid, whatever the header text says.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)  // 엑셀업로드
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Excel Files|*.xlsx";
                ofd.Title = "엑셀 파일 선택";

                if (ofd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    using (var workbook = new XLWorkbook(ofd.FileName))
                    {
                        var worksheet = workbook.Worksheets.FirstOrDefault();
                        if (worksheet == null)
                        {
                            MessageBox.Show("엑셀 시트가 없습니다.", "오류");
                            return;
                        }

                        // ==================== 컬럼 개수 체크 ====================
                        int actualColumnCount = 0;
                        IXLRow headerRow = worksheet.Row(1);
                        for (int col = 1; col <= 100; col++)
                        {
                            IXLCell cell = headerRow.Cell(col);
                            if (cell.IsEmpty() || string.IsNullOrWhiteSpace(cell.GetString()))
                                break;
                            actualColumnCount++;
                        }

                        int requiredColumnCount = 8;

                        if (actualColumnCount != requiredColumnCount)
                        {
                            MessageBox.Show(
                                $"엑셀 파일의 컬럼 수가 다릅니다.\n" +
                                $"현재 파일 컬럼 수: {actualColumnCount}개\n" +
                                $"필요한 컬럼 수: {requiredColumnCount}개\n\n" +
                                $"올바른 엑셀 파일을 업로드 해주세요.",
                                "컬럼 수 불일치",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning
                            );
                            return;
                        }

                        int insertCount = 0;
                        int updateCount = 0;

                        using (MySqlConnection conn = new MySqlConnection(con.GetConnectionString()))
                        {
                            conn.Open();

                            // LastRowUsed() is read again on every pass. A sheet holding only the
                            // header row gives 1, so the loop does not run and both counts stay 0.
                            for (int row = 2; row <= worksheet.LastRowUsed().RowNumber(); row++)
                            {
                                IXLRow excelRow = worksheet.Row(row);

                                if (excelRow.Cell(1).IsEmpty()) continue;

                                string id = excelRow.Cell(1).GetString().Trim();
                                // A cell holding only spaces is not IsEmpty but trims to "", so
                                // this second check skips it too.
                                if (string.IsNullOrEmpty(id)) continue;

                                string pw = excelRow.Cell(2).GetString().Trim();
                                string name = excelRow.Cell(3).GetString().Trim();
                                string team = excelRow.Cell(4).GetString().Trim();
                                string email = excelRow.Cell(5).GetString().Trim();
                                string phone = excelRow.Cell(6).GetString().Trim();
                                string level = excelRow.Cell(7).GetString().Trim();
                                string valid = excelRow.Cell(8).GetString().Trim();
                                // Blank level and status get the same defaults as a new grid row;
                                // any other text is written as given, without checking it against
                                // levelOptions or validOptions.
                                if (level == "") level = "작업자";
                                if (valid == "") valid = "사용";

                                string hashedPw = HashPassword(pw);
                                if (hashedPw == "") // 비밀번호 칸이 비어 있으면 기존 비밀번호 유지
                                {
                                    using (MySqlCommand pwCmd = new MySqlCommand("SELECT pw FROM user WHERE id = @id", conn))
                                    {
                                        pwCmd.Parameters.AddWithValue("@id", id);
                                        // For an id already in the table this reads the stored
                                        // hash, which the upsert then writes back unchanged.
                                        hashedPw = pwCmd.ExecuteScalar() as string ?? "";
                                    }
                                }

                                // Unlike SaveNewRows there is no duplicate check: an existing id
                                // takes the update branch and has every listed column overwritten
                                // from the sheet, while createtime keeps its first value.
                                using (MySqlCommand cmd = new MySqlCommand(@"
                                    INSERT INTO user (id, pw, name, team, email, phone, level, isvalid, createtime)
                                    VALUES (@id, @pw, @name, @team, @email, @phone, @level, @isvalid, NOW())
                                    ON DUPLICATE KEY UPDATE
                                        pw = VALUES(pw),
                                        name = VALUES(name),
                                        team = VALUES(team),
                                        email = VALUES(email),
                                        phone = VALUES(phone),
                                        level = VALUES(level),
                                        isvalid = VALUES(isvalid)", conn))
                                {
                                    cmd.Parameters.AddWithValue("@id", id);
                                    cmd.Parameters.AddWithValue("@pw", hashedPw);
                                    cmd.Parameters.AddWithValue("@name", name);
                                    cmd.Parameters.AddWithValue("@team", team);
                                    // Blank email and phone become SQL NULL rather than empty
                                    // strings.
                                    cmd.Parameters.AddWithValue("@email", string.IsNullOrEmpty(email) ? (object)DBNull.Value : email);
                                    cmd.Parameters.AddWithValue("@phone", string.IsNullOrEmpty(phone) ? (object)DBNull.Value : phone);
                                    cmd.Parameters.AddWithValue("@level", level);
                                    cmd.Parameters.AddWithValue("@isvalid", valid);

                                    // With ON DUPLICATE KEY UPDATE, MySQL reports 1 affected row
                                    // for an insert and 2 for an update that changed values; an
                                    // existing row whose values all match reports 0 and is counted
                                    // in neither total.
                                    int result = cmd.ExecuteNonQuery();
                                    if (result == 1) insertCount++;
                                    else if (result == 2) updateCount++;
                                }
                            }
                        }

                        // Shown only when every row succeeds; an error skips it and the reload,
                        // though rows upserted before the error remain in the database.
                        MessageBox.Show($"엑셀 업로드 완료!\n신규: {insertCount}건\n수정: {updateCount}건", "완료");
                        LoadUsers();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("엑셀 업로드 실패\n" + ex.Message, "오류");
                }
            }
        }

        /// <summary>
        /// Toggles chk on every row when the chk header is clicked (RowIndex -1). The new state is
        /// the opposite of row 0's, not of the majority: if row 0 is ticked, all rows become
        /// unticked, otherwise all become ticked. Nothing happens on an empty grid.
        /// </summary>
        private void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex == -1 && e.ColumnIndex == dataGridView1.Columns["chk"].Index)
            {
                if (isHeaderCheckToggling || dataGridView1.Rows.Count == 0) return;

                isHeaderCheckToggling = true;

                bool newValue = !Convert.ToBoolean(dataGridView1.Rows[0].Cells["chk"].Value);

                dataGridView1.SuspendLayout();
                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    row.Cells["chk"].Value = newValue;
                }

                dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                dataGridView1.ResumeLayout();

                isHeaderCheckToggling = false;
            }
        }

        // 머리글 클릭 → 전체 체크 (Mono 는 머리글 클릭에 CellClick 을 보내지 않는다)
        private void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A header click carries RowIndex -1, which is what CellClick's header test looks for.
            dataGridView1_CellClick(sender, new DataGridViewCellEventArgs(e.ColumnIndex, e.RowIndex));
        }

        /// <summary>
        /// The column is not checked, so a change in any column, chk included, on a row that is not
        /// new sets isModified; ticking a row for deletion also puts it into the next 수정 batch.
        /// </summary>
        private void dataGridView1_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            DataRow row = ((DataRowView)dataGridView1.Rows[e.RowIndex].DataBoundItem).Row;

            if (!(bool)row["isNew"])
            {
                row["isModified"] = true;
            }

            // 비밀번호 수정 시 마스킹 해제
            if (dataGridView1.Columns[e.ColumnIndex].Name == "pw")
            {
                DataGridViewCell cell = dataGridView1[e.ColumnIndex, e.RowIndex];
                string value = cell.Value as string;
                // The mask and blank values stay gray; a typed password turns black.
                if (value != "*****" && !string.IsNullOrWhiteSpace(value))
                {
                    cell.Style.ForeColor = Color.Black;
                }
            }

            // Repaints the row so RowPrePaint applies the new isModified color at once.
            dataGridView1.InvalidateRow(e.RowIndex);
        }

        /// <summary>
        /// Entering the pw cell replaces the mask with "" so the user types into an empty cell.
        /// Setting Value here raises CellValueChanged, which flags a loaded row as modified even if
        /// nothing is typed; UpdateModifiedRows then treats the empty pw as keeping the stored
        /// hash.
        /// </summary>
        private void dataGridView1_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            if (dataGridView1.Columns[e.ColumnIndex].Name == "pw")
            {
                DataGridViewCell cell = dataGridView1[e.ColumnIndex, e.RowIndex];
                if (cell.Value as string == "*****")
                {
                    cell.Value = "";
                    cell.Style.ForeColor = Color.Black;
                }
            }
        }

        /// <summary>
        /// Colors rows by their flags, with new taking precedence: a row from 추가 has both flags
        /// true and paints yellow, an edited loaded row paints green, and all others white. Setting
        /// the color on every paint also resets rows after a reload.
        /// </summary>
        private void dataGridView1_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            if (e.RowIndex < 0) return;

            DataRow rowData = ((DataRowView)dataGridView1.Rows[e.RowIndex].DataBoundItem).Row;

            bool isNew = (bool)rowData["isNew"];
            bool isModified = (bool)rowData["isModified"];

            // 신규 추가 행 → 연한 노랑
            if (isNew)
            {
                dataGridView1.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.LightYellow;
                return;
            }

            // 수정된 행 → 연한 초록
            if (isModified)
            {
                dataGridView1.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.LightGreen;
                return;
            }

            // 둘 다 아니면 흰색
            dataGridView1.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.White;
        }

        /// <summary>
        /// Draws the 1-based row number centered in the row header area, 4 pixels narrower than
        /// RowHeadersWidth; row index 0 shows as 1.
        /// </summary>
        private void dataGridView1_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            string rowNum = (e.RowIndex + 1).ToString();
            Rectangle rect = new Rectangle(
                e.RowBounds.Location.X,
                e.RowBounds.Location.Y,
                dataGridView1.RowHeadersWidth - 4,
                e.RowBounds.Height);

            TextRenderer.DrawText(
                e.Graphics,
                rowNum,
                dataGridView1.Font,
                rect,
                SystemColors.ControlText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 30-pixel toolbar panel docked on top holds the six 100-pixel buttons
        /// side by side, and a fill panel holds the grid. Only button1's Click is wired here;
        /// ConnectEventHandlers replaces that subscription and wires the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.button6);
            this.panel1.Controls.Add(this.button5);
            this.panel1.Controls.Add(this.button4);
            this.panel1.Controls.Add(this.button3);
            this.panel1.Controls.Add(this.button2);
            this.panel1.Controls.Add(this.button1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1019, 30);
            this.panel1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.dataGridView1);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 30);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1019, 596);
            this.panel2.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button1.Location = new System.Drawing.Point(0, 0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(100, 30);
            this.button1.TabIndex = 0;
            this.button1.Text = "조회";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button2.Location = new System.Drawing.Point(100, 0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(100, 30);
            this.button2.TabIndex = 1;
            this.button2.Text = "추가";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // button3
            // 
            this.button3.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button3.Location = new System.Drawing.Point(200, 0);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 30);
            this.button3.TabIndex = 2;
            this.button3.Text = "신규저장";
            this.button3.UseVisualStyleBackColor = true;
            // 
            // button4
            // 
            this.button4.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button4.Location = new System.Drawing.Point(300, 0);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(100, 30);
            this.button4.TabIndex = 3;
            this.button4.Text = "수정";
            this.button4.UseVisualStyleBackColor = true;
            // 
            // button5
            // 
            this.button5.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button5.Location = new System.Drawing.Point(400, 0);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(100, 30);
            this.button5.TabIndex = 4;
            this.button5.Text = "삭제";
            this.button5.UseVisualStyleBackColor = true;
            // 
            // button6
            // 
            this.button6.Font = new System.Drawing.Font("굴림", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.button6.Location = new System.Drawing.Point(500, 0);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(100, 30);
            this.button6.TabIndex = 5;
            this.button6.Text = "엑셀업로드";
            this.button6.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowTemplate.Height = 23;
            this.dataGridView1.Size = new System.Drawing.Size(1019, 596);
            this.dataGridView1.TabIndex = 0;
            // 
            // Form0801
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1019, 626);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "Form0801";
            this.Text = "Form0801-사용자관리";
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
