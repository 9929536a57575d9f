using System.IO;
using System.Linq;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class StockTests
    {
        const string Jass = "function main takes nothing returns nothing\n call AddSpecialEffect(\"war3mapImported\\\\used.blp\",0,0)\nendfunction\n";

        [Fact]
        public void BuildStockThenScanNamesUnnamedBlockAndFixesGamePath()
        {
            var dir = MapMaker.Temp();
            var game = new MapMaker().Add("Textures\\Stock.blp", MapMaker.Blp(1)).Add("Units\\Human\\Footman\\Footman.mdx", MapMaker.Mdx("Footman"))
                .Add("Scripts\\common.j", "x").Save(Path.Combine(dir, "war3.mpq"));
            var map = new MapMaker().Add("war3map.j", Jass)
                .Add("war3mapImported\\used.blp", MapMaker.Blp(2))
                .Add("Units\\Human\\Footman\\Footman.mdx", MapMaker.Mdx("Footman"))
                .Add("hidden", MapMaker.Blp(1), listed: false)                      // 无名块，内容同游戏的 Textures\Stock.blp
                .Save(Path.Combine(dir, "map.w3x"));
            var exe = Prog.Install();
            string o, idx = Path.Combine(dir, "stock.idx"), csv = Path.Combine(dir, "out.csv");
            // With no game mpq given or found, the build exits 1.
            Assert.Equal(1, Prog.Run(exe, out o, "--buildstock", idx));
            Assert.Contains("没找到游戏 mpq", o);
            Assert.Equal(0, Prog.Run(exe, out o, "--buildstock", idx, game));
            // Three files go into the game mpq, but the index holds 2 entries.
            Assert.Contains("（2 项", o);
            Assert.Equal(0, Prog.Run(exe, out o, "--scan", map, "--stock", idx, "--csv", csv));
            Assert.Contains("stock.idx（2 项）", o);
            // The CSV is split on plain commas. This works only while no quoted field holds a
            // comma. Column 0 is the state, 3 the name, 5 the note.
            var rows = File.ReadAllLines(csv).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Contains("从游戏自带素材索引反查到名字的无名块：1 个", o);
            // The hidden block has the same bytes as Stock.blp, so it takes that name. Nothing
            // references it, so it stays unused.
            var stock = rows.Single(r => r[3] == "\"Textures\\Stock.blp\"");          // 借到了游戏里的名字
            Assert.Equal("\"未使用\"", stock[0]);
            Assert.Contains("内容与游戏自带素材完全相同", stock[5]);
            var fixedRow = rows.Single(r => r[3].ToLowerInvariant() == "\"units\\human\\footman\\footman.mdx\"");
            Assert.Equal("\"固定路径\"", fixedRow[0]);
            Assert.Contains("确实是游戏自带素材路径", fixedRow[5]);
            Assert.Equal("\"已使用\"", rows.Single(r => r[3].ToLowerInvariant().Contains("used.blp"))[0]);

            // 没有索引：无名块留着，游戏目录下的文件按目录前缀判「固定路径」
            var rep = Scanner.Run(map, new Whitelist(), null, null);
            Assert.Equal(AssetState.Unnamed, rep.Assets.Single(a => a.Unnamed).State);
            var f = rep.Assets.Single(a => a.IsModel);
            Assert.Equal(AssetState.Fixed, f.State);
            Assert.Contains("在游戏自带目录下", f.Note);
        }

        [Fact]
        public void DupesGroupsIdenticalFilesKeepingTheUsedOne()
        {
            var dir = MapMaker.Temp();
            var map = new MapMaker().Add("war3map.j", Jass)
                .Add("war3mapImported\\used.blp", MapMaker.Blp(3)).Add("war3mapImported\\copy.blp", MapMaker.Blp(3))
                .Add("war3mapImported\\other.blp", MapMaker.Blp(4)).Save(Path.Combine(dir, "map.w3x"));
            string o, csv = Path.Combine(dir, "d.csv");
            Assert.Equal(0, Prog.Run(Prog.Install(), out o, "--dupes", map, "--csv", csv));
            Assert.Contains("内容完全相同的组：1 组；可省 1 个文件", o);
            // Lowercase the row so the check ignores how paths are cased.
            var row = File.ReadAllLines(csv)[1].ToLowerInvariant();
            // The referenced copy leads the group and its duplicate follows, so the saving is one
            // file.
            Assert.StartsWith("\"贴图\",1244,2,\"war3mapimported\\used.blp\",\"已使用\",\"war3mapimported\\copy.blp\"", row);
        }
    }
}
