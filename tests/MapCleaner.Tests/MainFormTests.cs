using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void UiBoundsPrintsControlTree()
        {
            var o = Prog.Run("--uibounds");
            Assert.StartsWith("MainForm dock=None", o);
            Assert.Contains("    ListView dock=Fill", o);
            Assert.Contains("text=清理勾选项", o);
        }

        [Fact]
        public void WindowScansMapTicksRowsAndPreviews()
        {
            var map = new MapMaker()
                .Add("war3map.j", "call X(\"war3mapImported\\\\hero.mdx\") call Y(\"Other\\\\weak.blp\")")
                .Add("war3mapImported\\hero.mdx", MapMaker.Mdx("HeroModel", "war3mapImported\\skin.blp"))
                .Add("war3mapImported\\skin.blp", MapMaker.Blp(1))
                .Add("war3mapImported\\weak.blp", MapMaker.Blp(2))
                .Add("war3mapImported\\spare.blp", MapMaker.Blp(3))
                .Add("nameless", MapMaker.Blp(4), listed: false)
                .Add("locked.blp", MapMaker.Blp(5), encrypt: true, listed: false)
                .Save(Path.Combine(MapMaker.Temp(), "m.w3x"));
            using (var f = new MainForm(map))
            {
                f.Show();
                var sw = Stopwatch.StartNew();
                while ((f.Report == null || f.Busy) && sw.ElapsedMilliseconds < 20000) Application.DoEvents();
                Assert.True(f.Report.Ok, f.Report.Error);
                // Rows are keyed by column 3 lowercased, so lookups below must use lowercase
                // paths. Seven files are stored but only six rows are expected, so one stored file
                // gets no row.
                var rows = f.List.Items.Cast<ListViewItem>().ToDictionary(i => i.SubItems[3].Text.ToLowerInvariant());
                Assert.Equal(6, rows.Count);
                Assert.True(rows["war3mapimported\\spare.blp"].Checked);
                // The script names weak.blp under "Other", not war3mapImported. That only earns
                // the doubtful state, and doubtful rows start unchecked.
                Assert.Equal("存疑", rows["war3mapimported\\weak.blp"].Text);
                Assert.False(rows["war3mapimported\\weak.blp"].Checked);
                Assert.False(rows["war3mapimported\\skin.blp"].Checked);
                // NoDelete rows must refuse a check: setting Checked has to bounce back and leave
                // Selected false.
                foreach (var r in f.List.Items.Cast<ListViewItem>().Where(i => ((Asset)i.Tag).NoDelete))
                {
                    r.Checked = true;
                    Assert.False(r.Checked);
                    Assert.False(((Asset)r.Tag).Selected);
                }
                Assert.Equal(2, f.List.Items.Cast<ListViewItem>().Count(i => ((Asset)i.Tag).NoDelete));
                // Only spare.blp is counted as unused. The doubtful, referenced and NoDelete rows
                // stay out of the count.
                Assert.Contains("未使用 1", f.Summary.Text);

                rows["war3mapimported\\skin.blp"].Selected = true;
                Application.DoEvents();
                // The preview width comes from the Blp(1) fixture, so this proves the selected
                // texture was decoded.
                Assert.Equal(8, f.Preview.Image.Width);
                rows["war3mapimported\\skin.blp"].Selected = false;
                rows["war3mapimported\\hero.mdx"].Selected = true;
                Application.DoEvents();
                Assert.Contains("内部名：HeroModel", f.InfoBox.Text);
                Assert.Contains("war3mapImported\\skin.blp", f.InfoBox.Text);
            }
        }
    }
}
