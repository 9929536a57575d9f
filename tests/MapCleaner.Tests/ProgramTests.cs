using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UnknownArgumentPrintsUsage()
        {
            string o;
            // An unknown argument still exits 0 after printing usage.
            Assert.Equal(0, Prog.Run(Prog.Install(), out o, "--bogus"));
            Assert.Contains("用法：", o);
            Assert.Contains("--clean <地图.w3x>", o);
        }

        [Fact]
        public void HashPrintsSizeAndSha1OfFirst4K()
        {
            var f = Path.Combine(MapMaker.Temp(), "x.bin");
            var data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 31)).ToArray();
            File.WriteAllBytes(f, data);
            string sha;
            // Only the first 4096 of the 5000 bytes are hashed. The output format is "size|sha1".
            using (var h = SHA1.Create()) sha = string.Concat(h.ComputeHash(data, 0, 4096).Select(x => x.ToString("x2")));
            Assert.Equal("5000|" + sha, Prog.Run("--hash", f).Trim());
        }

        [Fact]
        public void WhitelistRules()
        {
            // All three comment styles are skipped, leaving 4 rules.
            var wl = Whitelist.Parse("-- 注释\n// 注释\n# 注释\nUI\\Feedback\nwar3mapImported/Hero.mdx\nbtn*.blp\nshadow.blp\n");
            Assert.Equal(4, wl.Count);
            // A folder rule matches only whole path segments, so "feedbackother" is not covered.
            Assert.True(wl.Match("ui\\feedback\\x\\y.blp"));          // 整目录
            Assert.False(wl.Match("ui\\feedbackother\\y.blp"));
            Assert.True(wl.Match("War3mapImported\\HERO.mdx"));       // 文件，大小写不敏感
            Assert.False(wl.Match("other\\hero.mdx"));
            Assert.True(wl.Match("a\\b\\BTNFoo.blp"));                // 通配符按文件名
            Assert.False(wl.Match("a\\btnfoo.tga"));
            Assert.True(wl.Match("any\\dir\\shadow.blp"));            // 只写文件名 = 任意目录
            Assert.Equal(4, Whitelist.Parse(wl.Text()).Count);        // 存盘再读不丢
            Assert.True(Whitelist.Parse("UI\\Glues\\").Match("ui\\glues\\a.blp"));   // 目录末尾带分隔符
        }

        [Fact]
        public void TallyCountsEachState()
        {
            var rep = new CleanReport();
            foreach (var s in new[] { AssetState.Used, AssetState.Used, AssetState.Weak, AssetState.Whitelisted, AssetState.Fixed,
                                      AssetState.Encrypted, AssetState.Unnamed, AssetState.Unused, AssetState.Unused })
                rep.Assets.Add(new Asset { State = s, Size = 100 });
            rep.Tally();
            // Each of the nine assets counts once, under its own state.
            Assert.Equal(new[] { 2, 1, 1, 1, 1, 1, 2 }, new[] { rep.CountUsed, rep.CountWeak, rep.CountWhitelisted, rep.CountFixed,
                rep.CountEncrypted, rep.CountUnnamed, rep.CountUnused });
            // Only the two Unused assets count as deletable, and their bytes add up: 2 × 100 =
            // 200.
            Assert.Equal(200, rep.BytesUnused);
            Assert.Equal(2, rep.Deletable.Count);
        }
    }
}
