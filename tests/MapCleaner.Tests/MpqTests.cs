using System;
using System.IO;
using System.Linq;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class MpqTests : IDisposable
    {
        public void Dispose() { MpqArchive.StormFallback = null; }

        static byte[] Read(string map, string name)
        {
            string err;
            using (var ar = MpqArchive.Open(map)) return ar.Read(name, out err);
        }

        [Fact]
        public void Bzip2FileIsReadThroughStormLib()
        {
            var data = Enumerable.Range(0, 9000).Select(i => (byte)(i % 251)).ToArray();
            var map = new MapMaker().Add("war3map.j", "x").Add("war3mapImported\\big.mdx", data, bzip2: true)
                .Save(Path.Combine(MapMaker.Temp(), "bz.w3x"));
            MpqArchive.StormFallback = null;
            Assert.Null(Read(map, "war3mapImported\\big.mdx"));          // 自研读取器不认 bzip2
            StormBridge.Install();                                      // Program.Main 第一步
            Assert.Equal(data, Read(map, "war3mapImported\\big.mdx"));
            Assert.Equal(data.Take(64), StormBridge.TryHead(map, "war3mapImported\\big.mdx", 64));
            Assert.Null(Read(map, "war3mapImported\\none.mdx"));
        }

        [Fact]
        public void FileWhoseHashSlotCollidedIsFound()
        {
            var c = MapMaker.Blp(9);
            var map = new MapMaker { HashSize = 16 }.Add("war3map.j", "x").Add("war3mapImported\\a.blp", MapMaker.Blp(1))
                .Add("war3mapImported\\c.blp", c).Save(Path.Combine(MapMaker.Temp(), "h.w3x"));
            Assert.Equal(c, Read(map, "war3mapImported\\c.blp"));
            var rep = Scanner.Run(map, new Whitelist(), null, null);
            Assert.Equal(0, rep.UnnamedCount);
            Assert.Contains(rep.Assets, a => a.Name.Equals("war3mapImported\\c.blp", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void EncryptedFileUnderFolderIsDecryptedWithItsPlainName()
        {
            var e = MapMaker.Blp(5);
            var map = new MapMaker().Add("war3map.j", "x").Add("war3mapImported\\e.blp", e, encrypt: true)
                .Add("root.blp", e, encrypt: true).Save(Path.Combine(MapMaker.Temp(), "e.w3x"));
            Assert.Equal(e, Read(map, "war3mapImported\\e.blp"));
            Assert.Equal(e, Read(map, "root.blp"));
        }
    }
}
