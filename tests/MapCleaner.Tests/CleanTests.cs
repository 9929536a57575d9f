using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class CleanTests
    {
        static string MakeMap(string dir)
        {
            // Only used.blp is referenced from war3map.j. old1 and old2 are only in the import
            // list, so exactly those two should go.
            return new MapMaker()
                .Add("war3map.j", "call AddSpecialEffect(\"war3mapImported\\\\used.blp\",0,0)")
                .Imp("war3mapImported\\used.blp", "war3mapImported\\old1.blp", "war3mapImported\\old2.blp")
                .Add("war3mapImported\\used.blp", MapMaker.Blp(1))
                .Add("war3mapImported\\old1.blp", MapMaker.Blp(2))
                .Add("war3mapImported\\old2.blp", MapMaker.Blp(3))
                .Save(Path.Combine(dir, "map.w3x"));
        }

        static string[] Names(string w3x)
        {
            using (var ar = MpqArchive.Open(w3x))
            {
                string err;
                return new[] { "war3map.j", "war3mapImported\\used.blp", "war3mapImported\\old1.blp", "war3mapImported\\old2.blp" }
                    .Where(n => ar.Read(n, out err) != null).ToArray();
            }
        }

        static string[] Imports(string w3x)
        {
            string err;
            using (var ar = MpqArchive.Open(w3x)) return Scanner.ExtractPaths(ar.Read("war3map.imp", out err)).ToArray();
        }

        [Fact]
        public void CleanDeletesUnusedThroughW2l()
        {
            var dir = MapMaker.Temp();
            var map = MakeMap(dir);
            // The source map must come out byte-for-byte unchanged; only the copy is cleaned.
            var before = File.ReadAllBytes(map);
            string o;
            Assert.Equal(0, Prog.Run(Prog.Install(), out o, "--clean", map, "--w2l", Prog.W2l));
            Assert.Contains("删了 2 个文件", o);
            var copy = Path.Combine(dir, "map_已清理副本.w3x");
            Assert.Equal(new[] { "war3map.j", "war3mapImported\\used.blp" }, Names(copy));
            // The import list is rewritten to hold only the kept files.
            Assert.Equal(new[] { "war3mapImported\\used.blp" }, Imports(copy));
            Assert.Equal(before, File.ReadAllBytes(map));
        }

        [Fact]
        public void CleanDeletesJustTheListedNames()
        {
            var dir = MapMaker.Temp();
            var map = MakeMap(dir);
            string list = Path.Combine(dir, "list.txt"), outp = Path.Combine(dir, "out.w3x"), o;
            // The '#' line is a comment, so old2 stays. The quoted forward-slash name still
            // matches old1.
            File.WriteAllLines(list, new[] { "# 注释 war3mapImported\\old2.blp", "\"war3mapImported/old1.blp\"" });
            Assert.Equal(0, Prog.Run(Prog.Install(), out o, "--clean", map, outp, "--delete", list, "--w2l", Prog.W2l));
            Assert.Equal(new[] { "war3map.j", "war3mapImported\\used.blp", "war3mapImported\\old2.blp" }, Names(outp));
        }

        [Fact]
        public async Task CleanSurvivesW2lThatFillsItsErrorStream()
        {
            var dir = MapMaker.Temp();
            var w2l = Path.Combine(dir, "w2l");
            // The stub writes 200000 bytes to stderr and then fails. A cleaner that drains only
            // stdout before waiting would hang here.
            File.WriteAllText(w2l, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\necho done\nexit 1\n");
            Process.Start("chmod", "+x " + w2l).WaitForExit();
            var run = Task.Run(() => Cleaner.Run(new CleanOptions { MapPath = MakeMap(dir), OutPath = Path.Combine(dir, "o.w3x"), W2lPath = w2l }));
            // If WhenAny returns the run task rather than the 30-second delay, the clean finished
            // in time.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));   // w2l 写满 stderr 时不能卡住
            Assert.Equal("w2l 转 Lni 失败", (await run).Error);
        }

        [Fact]
        public void CleanRefusesOverwritingSourceOrRunningWithoutW2l()
        {
            var dir = MapMaker.Temp();
            var map = MakeMap(dir);
            var exe = Prog.Install();
            string o;
            // Exit code 2 when the output path equals the source, and 1 when no w2l is configured.
            Assert.Equal(2, Prog.Run(exe, out o, "--clean", map, map));
            Assert.Contains("源图必须保留", o);
            Assert.Equal(1, Prog.Run(exe, out o, "--clean", map));
            Assert.Contains("没配置 w2l.exe", o);
            // Neither refusal may leave any file behind besides the map.
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
