using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class MpqTests : IDisposable
    {
        /// <summary>
        /// StormFallback is static. Reset it after each test so an installed bridge cannot leak
        /// into the next test.
        /// </summary>
        public void Dispose() { MpqArchive.StormFallback = null; }

        static byte[] Read(string map, string name)
        {
            string err;
            using (var ar = MpqArchive.Open(map)) return ar.Read(name, out err);
        }

        [Fact]
        public void Bzip2FileIsReadThroughStormLib()
        {
            // 9000 bytes spans three 4096-byte sectors, and the 251-byte period keeps the sectors
            // from repeating each other.
            var data = Enumerable.Range(0, 9000).Select(i => (byte)(i % 251)).ToArray();
            var map = new MapMaker().Add("war3map.j", "x").Add("war3mapImported\\big.mdx", data, bzip2: true)
                .Save(Path.Combine(MapMaker.Temp(), "bz.w3x"));
            MpqArchive.StormFallback = null;
            // With no fallback, a bzip2 file reads as null, never as its compressed bytes.
            Assert.Null(Read(map, "war3mapImported\\big.mdx"));          // 自研读取器不认 bzip2
            StormBridge.Install();                                      // Program.Main 第一步
            Assert.Equal(data, Read(map, "war3mapImported\\big.mdx"));
            Assert.Equal(data.Take(64), StormBridge.TryHead(map, "war3mapImported\\big.mdx", 64));
            Assert.Null(Read(map, "war3mapImported\\none.mdx"));
        }

        [Fact]
        public void DataThatDidNotShrinkIsStoredRawAndImplodedGoesToStormLib()
        {
            var noise = new byte[4096]; new Random(1).NextBytes(noise);
            var data = new byte[4096].Concat(noise).ToArray();            // 第一扇区压得小，第二扇区压不小 → 原样存
            var z = new MemoryStream(); z.WriteByte(2);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, 4096);
            // Three 4-byte offsets make a 12-byte table, so the first sector starts at 12. The
            // second sector is the 4096 bytes of noise, stored uncompressed.
            var sectors = new[] { 12, 12 + (int)z.Length, 12 + (int)z.Length + 4096 }.SelectMany(BitConverter.GetBytes)
                .Concat(z.ToArray()).Concat(noise).ToArray();
            var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("implode me please: ", 20)));
            const string imploded = "0004d2b481c3e60d993220da76b75026cc9c323a4002c25a02fe01";   // PKWare Implode 压出的 text
            // Two offsets, 8 and 35, bracket the 27 bytes parsed from the 54-character hex string.
            var implodedSector = new byte[] { 8, 0, 0, 0, 35, 0, 0, 0 }
                .Concat(Enumerable.Range(0, 27).Select(i => Convert.ToByte(imploded.Substring(i * 2, 2), 16))).ToArray();
            var map = new MapMaker().Add("war3map.j", "x")
                .Add("sectors.mdx", data, flags: 0x200, stored: sectors)
                .Add("single.mdx", noise, flags: 0x1000200)                  // 单块、带压缩标志、压不小 → 原样存
                .Add("imploded.mdx", text, flags: 0x100, stored: implodedSector)
                .Save(Path.Combine(MapMaker.Temp(), "raw.w3x"));
            MpqArchive.StormFallback = null;
            Assert.Equal(data, Read(map, "sectors.mdx"));
            Assert.Equal(noise, Read(map, "single.mdx"));
            Assert.Null(Read(map, "imploded.mdx"));                           // 自研读取器不认 Implode，不把压缩字节当内容
            StormBridge.Install();
            Assert.Equal(text, Read(map, "imploded.mdx"));
        }

        [Fact]
        public void FileWhoseHashSlotCollidedIsFound()
        {
            var c = MapMaker.Blp(9);
            // A 16-slot hash table is small enough that these two names share a slot. c.blp must
            // be found by probing past it, and the scanner must not report it as unnamed.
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
            // Both a name under a folder and a root name must decrypt.
            Assert.Equal(e, Read(map, "war3mapImported\\e.blp"));
            Assert.Equal(e, Read(map, "root.blp"));
        }
    }
}
