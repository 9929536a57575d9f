using System.Collections.Generic;
using System.IO;
using System.Linq;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class MdxTests
    {
        [Fact]
        public void MdxInfoPrintsNameVersionAndTextures()
        {
            var f = Path.Combine(MapMaker.Temp(), "hero.mdx");
            File.WriteAllBytes(f, MapMaker.Mdx("HeroModel", "Textures\\Hero.blp", "#2"));
            string o, exe = Prog.Install();
            Assert.Equal(0, Prog.Run(exe, out o, "--mdxinfo", f));
            Assert.Contains("内部名：HeroModel  版本 800", o);
            Assert.Contains("TEXS 贴图 1 张：（可替换贴图 1 张（ID 2））", o);
            Assert.Contains("    Textures\\Hero.blp", o);
            // 文本 .mdl：不崩，给出说明
            File.WriteAllText(f = Path.Combine(MapMaker.Temp(), "tree.mdl"), Mdl);
            Assert.Equal(0, Prog.Run(exe, out o, "--mdxinfo", f));
            Assert.Contains("TEXS 贴图 0 张：（不是 MDX 模型（没有 MDLX 头））", o);
        }

        [Fact]
        public void SetTexRewritesPathInPlace()
        {
            var dir = MapMaker.Temp();
            string src = Path.Combine(dir, "a.mdx"), dst = Path.Combine(dir, "b.mdx"), o;
            File.WriteAllBytes(src, MapMaker.Mdx("A", "Textures\\Old.blp", "Textures\\Keep.blp"));
            var exe = Prog.Install();
            // The old path is given in lowercase, so matching must ignore case. Keep.blp must stay
            // in second place.
            Assert.Equal(0, Prog.Run(exe, out o, "--settex", src, "textures\\old.blp", "war3mapImported\\New.blp", dst));
            // The new path is longer than the old one, yet the file size is unchanged. Paths are
            // rewritten in fixed-size fields, not inserted.
            Assert.Equal(new FileInfo(src).Length, new FileInfo(dst).Length);
            Assert.Equal(new[] { "war3mapImported\\New.blp", "Textures\\Keep.blp" }, MdxModel.Parse(File.ReadAllBytes(dst)).Textures.Select(t => t.Path));
            // Exit code 1 when no texture matches the old path.
            Assert.Equal(1, Prog.Run(exe, out o, "--settex", src, "Textures\\None.blp", "x.blp", dst));
        }

        [Fact]
        public void ReplaceRefusesNonMdxAndTooLongPath()
        {
            int n; string note;
            // A 260-character replacement is refused with a "too long" note rather than cut short.
            var map = new Dictionary<string, string> { { "Textures\\Old.blp", new string('x', 260) } };
            Assert.Null(MdxTex.Replace(MapMaker.Mdx("A", "Textures\\Old.blp"), map, out n, out note));
            Assert.Contains("太长", note);
            // Five bytes without an MDLX header give null, the same as the too-long case.
            Assert.Null(MdxTex.Replace(new byte[] { 1, 2, 3, 4, 5 }, map, out n, out note));
        }

        [Fact]
        public void TruncatedModelKeepsWholeRecordsAndSaysSo()
        {
            var full = MapMaker.Mdx("Cut", "Textures\\A.blp", "Textures\\B.blp");
            // Dropping the last 100 bytes must cut into the second texture record. The first
            // record and the name survive whole, and the partial record is dropped, not half-read.
            var m = MdxModel.Parse(full.Take(full.Length - 100).ToArray());
            Assert.True(m.Truncated);
            Assert.Equal("Cut", m.Name);
            Assert.Equal(new[] { "Textures\\A.blp" }, m.Textures.Select(t => t.Path));
            Assert.False(MdxModel.Parse(full).Truncated);
        }

        [Fact]
        public void ExtractPathsKeepsLongLinesAndSpaceSeparatedPaths()
        {
            // The 600-character string sits on the same line before the real path, so line length
            // must not cut off later paths. The expected value keeps the doubled backslash exactly
            // as written in the script.
            var text = "call Preload(\"" + new string('x', 600) + "\") call X(\"war3mapImported\\\\late.blp\")\ncall Y(\"a\\one.blp a\\two.blp\")";
            Assert.Equal(new[] { "war3mapImported\\\\late.blp", "a\\one.blp", "a\\two.blp" }, Scanner.ExtractPaths(System.Text.Encoding.ASCII.GetBytes(text)));
        }

        const string Mdl = "Version {\n\tFormatVersion 800,\n}\nTextures 1 {\n\tBitmap {\n\t\tImage \"war3mapImported\\\\bark.blp\",\n\t}\n}\n";

        [Fact]
        public void ScanFollowsModelTextures()
        {
            var map = new MapMaker()
                .Add("war3map.j", "call AddSpecialEffect(\"war3mapImported\\\\hero.mdx\",0,0)\ncall AddSpecialEffect(\"war3mapImported\\\\tree.mdl\",0,0)")
                .Add("war3mapImported\\tree.mdl", Mdl)
                .Add("war3mapImported\\bark.blp", MapMaker.Blp(4))
                .Add("war3mapImported\\hero.mdx", MapMaker.Mdx("Hero", "war3mapImported\\skin.blp", "#1"))
                .Add("war3mapImported\\skin.blp", MapMaker.Blp(1))
                .Add("war3mapImported\\cape.blp", MapMaker.Blp(2))
                .Add("war3mapImported\\spare.blp", MapMaker.Blp(3))
                .Add("lost", MapMaker.Mdx("Lost", "war3mapImported\\cape.blp"), listed: false)   // 无名模型
                .Save(Path.Combine(MapMaker.Temp(), "m.w3x"));
            // cape.blp is named only by a model in an unlisted block, so unnamed blocks must still
            // be parsed for textures. bark.blp is reached only through the text .mdl.
            var rep = Scanner.Run(map, new Whitelist(), null, null);
            var by = rep.Assets.ToDictionary(a => a.Name.ToLowerInvariant());
            Assert.Equal(AssetState.Used, by["war3mapimported\\skin.blp"].State);
            Assert.Contains("war3mapImported\\hero.mdx", by["war3mapimported\\skin.blp"].Refs, System.StringComparer.OrdinalIgnoreCase);
            Assert.Equal(AssetState.Used, by["war3mapimported\\cape.blp"].State);
            Assert.Equal(AssetState.Unused, by["war3mapimported\\spare.blp"].State);
            Assert.Equal(AssetState.Used, by["war3mapimported\\bark.blp"].State);
            Assert.Contains("war3mapImported\\tree.mdl", by["war3mapimported\\bark.blp"].Refs, System.StringComparer.OrdinalIgnoreCase);
            Assert.Equal("模型内部名：Lost", rep.Assets.Single(a => a.Unnamed).Hint);
        }
    }
}
