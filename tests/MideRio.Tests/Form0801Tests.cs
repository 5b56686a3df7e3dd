/*
 * xUnit tests that drive the real Form0801 end to end against the MySQL user table. Each test
 * seeds users whose IDs start with t_ through Db, then uses ProgramRun to launch Program.Main with
 * a user ID argument. It acts on the shown form by clicking buttons by text, clicking headers and
 * typing into cells. Afterwards it checks the grid, the ordered list of message-box titles
 * ProgramRun recorded, and the stored column values.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Xunit;
using static MideRio.Tests.ProgramRun;

namespace MideRio.Tests
{
    public class Form0801Tests : IDisposable
    {
        private readonly ProgramRun program = new ProgramRun();

        /// <summary>
        /// xUnit builds a new instance for every test, so clearing here and in Dispose removes t_
        /// rows left by an earlier or failed test.
        /// </summary>
        public Form0801Tests() { Db.Clear(); }

        public void Dispose() { Db.Clear(); }

        /// <summary>
        /// Reads the id cell of every row in current display order; a non-string value comes back
        /// as null.
        /// </summary>
        private static string[] Ids(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["id"].Value as string).ToArray();
        }

        [Fact]
        public void 조회는_시스템사용자에게_팀과_이름순으로_비밀번호를_가려서_보여준다()
        {
            Db.AddUser("t_1", "가", "B");
            Db.AddUser("t_2", "나", "A");
            Db.AddUser("t_3", "가", "A");

            program.Run(new[] { "admin" }, form =>
            {
                Click(form, "조회");
                DataGridView grid = Grid(form);
                // Only t_ rows are compared because other users such as admin live in the same
                // table; sorting by team then name gives A/가 (t_3), A/나 (t_2), B/가 (t_1).
                Assert.Equal(new[] { "t_3", "t_2", "t_1" }, Ids(grid).Where(id => id.StartsWith("t_")));
                Assert.Contains("admin", Ids(grid));
                // Every row, admin included, must show the mask rather than the stored hash.
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("*****", r.Cells["pw"].Value));
            });

            // No message box may appear during a plain load and query.
            Assert.Empty(program.Boxes);
        }

        [Fact]
        public void 시스템이_아닌_사용자나_사용자없이_열면_거부하고_아무도_보여주지_않는다()
        {
            Db.AddUser("t_worker", "작업", "A", "작업자");

            // The worker's add and save attempt must not reach the database, as the final null
            // check confirms.
            program.Run(new[] { "t_worker" }, form =>
            {
                Assert.Equal(0, Grid(form).Rows.Count);
                Click(form, "추가");
                Type(Grid(form).Rows[0].Cells["id"], "t_sneak");
                Type(Grid(form).Rows[0].Cells["pw"], "pw");
                Click(form, "신규저장");
            });
            // Empty args leave CurrentUserId null.
            program.Run(new string[0], form => Assert.Equal(0, Grid(form).Rows.Count));

            // Boxes keeps growing across both runs, so this is the combined sequence of titles
            // from the two launches.
            Assert.Equal(new[] { "권한 오류", "오류" }, program.Boxes);
            Assert.Null(Db.Value("t_sneak", "id"));
        }

        [Fact]
        public void 체크박스_머리글을_누르면_모든행을_체크하고_다시_누르면_해제한다()
        {
            Db.AddUser("t_1", "가", "A");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                // The first header click checks every row and the second unchecks them all.
                ClickHeader(grid, "chk");
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(true, r.Cells["chk"].Value));
                ClickHeader(grid, "chk");
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(false, r.Cells["chk"].Value));
            });
        }

        [Fact]
        public void 정렬한_그리드에서_고친_사용자의_변경을_수정으로_저장한다()
        {
            Db.AddUser("t_a", "가", "Z");
            Db.AddUser("t_b", "나", "A");
            Db.AddUser("t_c", "다", "B");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                // Clicking the id header sorts the grid, and the assertion requires ordinal
                // ascending order.
                ClickHeader(grid, "id");
                Assert.Equal(Ids(grid).OrderBy(id => id, StringComparer.Ordinal), Ids(grid));
                // Editing t_c after sorting checks that the update targets the right user even
                // though row positions changed.
                Type(Row(grid, "t_c").Cells["team"], "C");
                Click(form, "수정");
                ClickHeader(grid, "id");
                Click(form, "추가");
                Assert.Equal("", grid.CurrentRow.Cells["id"].Value);
                // After the add, exactly one row is checked, and it is the new blank row.
                Assert.Equal(new[] { "" }, Ids(grid).Where((id, i) => Equals(grid.Rows[i].Cells["chk"].Value, true)));
            });

            Assert.Equal(new[] { "수정 확인", "완료" }, program.Boxes);
            Assert.Equal("C", Db.Value("t_c", "team"));
            // t_b was not edited, so its team must remain unchanged.
            Assert.Equal("A", Db.Value("t_b", "team"));
        }

        [Fact]
        public void 추가한_행을_신규저장하면_해시한_비밀번호로_저장하고_다시_조회한다()
        {
            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                Click(form, "추가");
                // The added row appears at index 0 with an empty id.
                DataGridViewRow row = grid.Rows[0];
                Assert.Equal("", row.Cells["id"].Value);
                Type(row.Cells["id"], "t_new");
                Type(row.Cells["pw"], "secret");
                Type(row.Cells["name"], "신규");
                Click(form, "신규저장");

                // After saving, the grid is queried again and the new user shows the masked
                // password.
                Assert.Equal("*****", Row(grid, "t_new").Cells["pw"].Value);
            });

            Assert.Equal(new[] { "성공" }, program.Boxes);
            Assert.Equal(Db.Hash("secret"), Db.Value("t_new", "pw"));
            Assert.Equal("신규", Db.Value("t_new", "name"));
            // Level and isvalid were never typed, so these are the defaults the save fills in.
            Assert.Equal("작업자", Db.Value("t_new", "level"));
            Assert.Equal("사용", Db.Value("t_new", "isvalid"));
        }

        [Fact]
        public void 신규저장은_비밀번호가_없거나_이미_있는_ID면_거부하고_고친_뒤에는_남은_행만_저장한다()
        {
            Db.AddUser("t_old", "옛사람", "A", password: "old");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                Click(form, "추가");
                Type(grid.Rows[0].Cells["id"], "t_nopw");
                // The row has no password, so this save is rejected with the first input error.
                Click(form, "신규저장");
                Type(grid.Rows[0].Cells["id"], "t_old");
                Type(grid.Rows[0].Cells["pw"], "new");
                // The new row goes in at index 0, which moves the t_old row to index 1, the row
                // renamed later to t_p2.
                Click(form, "추가");
                Type(grid.Rows[0].Cells["id"], "t_p1");
                Type(grid.Rows[0].Cells["pw"], "p1");
                // This save is rejected because t_old already exists, and the old user's hash and
                // name must stay as they were.
                Click(form, "신규저장");
                Type(grid.Rows[1].Cells["id"], "t_p2");
                // Once both rows are valid, a single save stores both, and t_p2 keeps the "new"
                // password typed while it was still t_old.
                Click(form, "신규저장");
            });

            Assert.Equal(new[] { "입력 오류", "입력 오류", "성공" }, program.Boxes);
            Assert.Null(Db.Value("t_nopw", "id"));
            Assert.Equal(Db.Hash("old"), Db.Value("t_old", "pw"));
            Assert.Equal("옛사람", Db.Value("t_old", "name"));
            Assert.Equal(Db.Hash("p1"), Db.Value("t_p1", "pw"));
            Assert.Equal(Db.Hash("new"), Db.Value("t_p2", "pw"));
        }

        [Fact]
        public void 수정은_새로_입력한_비밀번호만_해시하고_가려진_비밀번호는_그대로_둔다()
        {
            Db.AddUser("t_e", "옛이름", "A", password: "old");
            Db.AddUser("t_k", "그대로", "A", password: "old");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                Type(Row(grid, "t_e").Cells["name"], "새이름");
                Type(Row(grid, "t_e").Cells["pw"], "newpw");
                // t_k keeps its masked password cell, so only t_e's newly typed password may be
                // hashed.
                Type(Row(grid, "t_k").Cells["team"], "X");
                Click(form, "수정");
            });

            Assert.Equal(new[] { "수정 확인", "완료" }, program.Boxes);
            Assert.Equal("새이름", Db.Value("t_e", "name"));
            Assert.Equal(Db.Hash("newpw"), Db.Value("t_e", "pw"));
            Assert.Equal("X", Db.Value("t_k", "team"));
            Assert.Equal(Db.Hash("old"), Db.Value("t_k", "pw"));
        }

        [Fact]
        public void 삭제는_체크한_사용자만_지우고_체크가_없으면_알린다()
        {
            Db.AddUser("t_d1", "가", "A");
            Db.AddUser("t_d2", "나", "A");
            Db.AddUser("t_keep", "다", "A");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
                // Sets the check value directly instead of typing, to mark rows for deletion.
                Row(grid, "t_d1").Cells["chk"].Value = true;
                Row(grid, "t_d2").Cells["chk"].Value = true;
                Click(form, "삭제");
                // The second click finds no checked rows, so it only raises the notice box.
                Click(form, "삭제");
            });

            Assert.Equal(new[] { "삭제 확인", "성공", "알림" }, program.Boxes);
            Assert.Null(Db.Value("t_d1", "id"));
            Assert.Null(Db.Value("t_d2", "id"));
            Assert.Equal("t_keep", Db.Value("t_keep", "id"));
        }

        [Fact]
        public void 엑셀업로드는_새_사용자를_넣고_있는_사용자를_고치며_컬럼수가_다르면_거부한다()
        {
            Db.AddUser("t_x", "옛이름", "A");
            Db.AddUser("t_w", "옛이름", "A", password: "keep");
            // In the valid 8-column sheet, t_x updates an existing user, t_y inserts a new one,
            // and t_w has a blank password, so its stored hash must be kept.
            string good = WriteExcel(8, new[] { "t_x", "pw1", "새이름", "B", "", "", "관리자", "사용" },
                                        new[] { "t_y", "pw2", "새사람", "B", "y@mes", "010", "작업자", "사용" },
                                        new[] { "t_w", "", "새이름", "B", "", "", "작업자", "사용" });
            // The 7-column sheet fails the column-count check, so t_z must not be inserted.
            string bad = WriteExcel(7, new[] { "t_z", "pw3", "없음", "B", "", "", "작업자" });

            program.Run(new[] { "admin" }, form =>
            {
                // ProgramRun types this path into the file dialog when it opens.
                program.FileToOpen = good;
                Click(form, "엑셀업로드");
                program.FileToOpen = bad;
                Click(form, "엑셀업로드");
            });

            Assert.Equal(new[] { "완료", "컬럼 수 불일치" }, program.Boxes);
            Assert.Equal("새이름", Db.Value("t_x", "name"));
            Assert.Equal("관리자", Db.Value("t_x", "level"));
            Assert.Equal(Db.Hash("pw2"), Db.Value("t_y", "pw"));
            Assert.Equal("y@mes", Db.Value("t_y", "email"));
            Assert.Equal("새이름", Db.Value("t_w", "name"));
            Assert.Equal(Db.Hash("keep"), Db.Value("t_w", "pw"));
            Assert.Null(Db.Value("t_z", "id"));
        }

        /// <summary>
        /// Writes the first `columns` names of the fixed 8-name header to row 1 and the data rows
        /// from row 2. The file name includes the column count, so the two sheets in one test do
        /// not overwrite each other.
        /// </summary>
        private static string WriteExcel(int columns, params string[][] rows)
        {
            string path = Path.Combine(Path.GetTempPath(), "t_users_" + columns + ".xlsx");
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.AddWorksheet("user");
                string[] header = { "id", "pw", "name", "team", "email", "phone", "level", "isvalid" };
                for (int c = 0; c < columns; c++) sheet.Cell(1, c + 1).Value = header[c];
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++) sheet.Cell(r + 2, c + 1).Value = rows[r][c];
                workbook.SaveAs(path);
            }
            return path;
        }
    }
}
