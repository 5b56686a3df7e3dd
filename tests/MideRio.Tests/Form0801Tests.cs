using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MideRio.Tests.ProgramRun;

namespace MideRio.Tests
{
    public class Form0801Tests : IDisposable
    {
        private readonly ProgramRun program = new ProgramRun();

        public Form0801Tests() { Db.Clear(); }

        public void Dispose() { Db.Clear(); }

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
                Assert.Equal(new[] { "t_3", "t_2", "t_1" }, Ids(grid).Where(id => id.StartsWith("t_")));
                Assert.Contains("admin", Ids(grid));
                Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("*****", r.Cells["pw"].Value));
            });

            Assert.Empty(program.Boxes);
        }

        [Fact]
        public void 시스템이_아닌_사용자나_사용자없이_열면_거부하고_아무도_보여주지_않는다()
        {
            Db.AddUser("t_worker", "작업", "A", "작업자");

            program.Run(new[] { "t_worker" }, form => Assert.Equal(0, Grid(form).Rows.Count));
            program.Run(new string[0], form => Assert.Equal(0, Grid(form).Rows.Count));

            Assert.Equal(new[] { "권한 오류", "오류" }, program.Boxes);
        }

        [Fact]
        public void 체크박스_머리글을_누르면_모든행을_체크하고_다시_누르면_해제한다()
        {
            Db.AddUser("t_1", "가", "A");

            program.Run(new[] { "admin" }, form =>
            {
                DataGridView grid = Grid(form);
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
                ClickHeader(grid, "id");
                Assert.Equal(Ids(grid).OrderBy(id => id, StringComparer.Ordinal), Ids(grid));
                Type(Row(grid, "t_c").Cells["team"], "C");
                Click(form, "수정");
            });

            Assert.Equal(new[] { "수정 확인", "완료" }, program.Boxes);
            Assert.Equal("C", Db.Value("t_c", "team"));
            Assert.Equal("A", Db.Value("t_b", "team"));
        }
    }
}
