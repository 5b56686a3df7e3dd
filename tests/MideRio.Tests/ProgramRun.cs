/*
 * Runs the real application inside the test process and scripts it. Program.Main blocks in
 * Application.Run. A 50 ms UI-thread timer answers message boxes and file dialogs as they appear,
 * even inside their modal loops. An Idle handler waits for the visible Form0801, runs the test job
 * once, stores any exception and closes the form, which lets Main return. The exception is then
 * rethrown on the test thread. Db reads and writes t_ users through the same connection string the
 * application uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using MideRio;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MideRio.Tests
{
    // 테스트 도우미: Program.Main 으로 프로그램을 띄우고, 뜨는 메시지 박스는 Yes 로 닫으며 제목을 기록하고,
    // 파일 대화상자에는 FileToOpen 을 골라 준다.
    internal sealed class ProgramRun
    {
        /// <summary>
        /// Titles are appended in the order the boxes appear and are never cleared, so they build
        /// up across every Run on one instance.
        /// </summary>
        public readonly List<string> Boxes = new List<string>();
        public string FileToOpen;

        public void Run(string[] args, Action<Form0801> job)
        {
            Exception failure = null;
            // This is a WinForms timer, so it ticks on the UI thread, including while a modal box
            // runs its own message loop.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => AnswerDialogs();

            EventHandler idle = null;
            idle = (s, e) =>
            {
                Form0801 form = Application.OpenForms.OfType<Form0801>().FirstOrDefault();
                if (form == null || !form.Visible) return;
                // The handler unhooks itself before the job runs, so idle events during the job's
                // modal dialogs cannot start it a second time.
                Application.Idle -= idle;
                try { job(form); }
                catch (Exception ex) { failure = ex; }
                // Closing the main form ends Application.Run, which lets Main return.
                form.Close();
            };

            Application.Idle += idle;
            timer.Start();
            try { Program.Main(args); }
            finally { timer.Dispose(); Application.Idle -= idle; }
            // Rethrows with the original stack trace so the test fails at the real assertion.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private void AnswerDialogs()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // Message boxes are recognized by their runtime type name, and the DialogResult
                // check stops a box that is still closing from being recorded twice on a later
                // tick.
                if (f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None)
                {
                    Boxes.Add(f.Text);
                    f.DialogResult = DialogResult.Yes;
                }
                else if (f.GetType().Name == "DialogForm" && f.Visible)
                {
                    // Mono 파일 대화상자: 파일 이름 칸에 적고 Open
                    f.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = FileToOpen;
                    f.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }
            }
        }

        public static DataGridView Grid(Form0801 form)
        {
            // The search is recursive, so the grid is found inside any nested container.
            return form.Controls.Find("dataGridView1", true).OfType<DataGridView>().First();
        }

        public static void Click(Form0801 form, string buttonText)
        {
            // Only buttons placed directly in panel1 are searched, and First throws if no button
            // has that text.
            form.Controls.Find("panel1", true)[0].Controls.OfType<Button>().First(b => b.Text == buttonText).PerformClick();
        }

        // 그리드 자신의 마우스 처리로 열 머리글을 누른다
        public static void ClickHeader(DataGridView grid, string column)
        {
            // Row index -1 gives the header cell's rectangle. The grid's protected mouse handlers
            // are then called through reflection at its centre point.
            var rect = grid.GetCellDisplayRectangle(grid.Columns[column].Index, -1, false);
            var args = new MouseEventArgs(MouseButtons.Left, 1, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, 0);
            foreach (string name in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
            {
                typeof(DataGridView).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(grid, new object[] { args });
            }
        }

        // 사용자가 셀에 입력하듯 편집한다
        public static void Type(DataGridViewCell cell, string text)
        {
            DataGridView grid = cell.DataGridView;
            // Making the cell current and committing through EndEdit stores the text the same way
            // a user edit does, instead of writing Value directly.
            grid.CurrentCell = cell;
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        public static DataGridViewRow Row(DataGridView grid, string id)
        {
            // Throws if no row has that id.
            return grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["id"].Value as string == id);
        }
    }

    // 테스트용 사용자(id 가 t_ 로 시작)를 만들고 읽고 지운다
    internal static class Db
    {
        public static string Hash(string password)
        {
            // Returns the Base64 of the SHA-256 of the UTF-8 bytes, the form tests compare against
            // the stored pw column.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password)));
            }
        }

        public static void AddUser(string id, string name, string team, string level = "작업자", string password = "pw")
        {
            // The password is stored hashed and isvalid is fixed to 사용.
            Execute("INSERT INTO user (id, pw, name, team, level, isvalid) VALUES (@id, @pw, @name, @team, @level, '사용')",
                "@id", id, "@pw", Hash(password), "@name", name, "@team", team, "@level", level);
        }

        public static string Value(string id, string column)
        {
            // The column name is inserted into the SQL text, while id is bound as a parameter. No
            // match returns null, which tests use to assert a user is absent.
            using (var conn = new MySqlConnection(new ConMES().GetConnectionString()))
            using (var cmd = new MySqlCommand("SELECT `" + column + "` FROM user WHERE id = @id", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteScalar()?.ToString();
            }
        }

        public static void Clear()
        {
            // The escaped underscore makes LIKE match a literal "t_" prefix instead of t followed
            // by any single character.
            Execute("DELETE FROM user WHERE id LIKE 't\\_%'");
        }

        private static void Execute(string sql, params string[] parameters)
        {
            using (var conn = new MySqlConnection(new ConMES().GetConnectionString()))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                // Parameters arrive as alternating name and value pairs.
                for (int i = 0; i < parameters.Length; i += 2) cmd.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
