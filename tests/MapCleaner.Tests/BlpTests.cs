using System;
using System.Linq;
using MdxCheck;
using Xunit;

namespace MapCleaner.Tests
{
    public class BlpTests
    {
        // DDS：头 128 字节（高 @12、宽 @16、FourCC @84），后面是 4×4 块
        static byte[] Dds(string four, params byte[][] blocks)
        {
            var h = new byte[128];
            System.Text.Encoding.ASCII.GetBytes("DDS ").CopyTo(h, 0);
            // Height is fixed at 4 and width is 4 per block, so all blocks form a single row.
            BitConverter.GetBytes(4).CopyTo(h, 12); BitConverter.GetBytes(4 * blocks.Length).CopyTo(h, 16);
            System.Text.Encoding.ASCII.GetBytes(four).CopyTo(h, 84);
            return h.Concat(blocks.SelectMany(b => b)).ToArray();
        }
        // 颜色块：c0、c1（RGB565），第一行像素依次取色 0、1、2、3
        static byte[] Colours(ushort c0, ushort c1) { return BitConverter.GetBytes(c0).Concat(BitConverter.GetBytes(c1)).Concat(new byte[] { 0xE4, 0, 0, 0 }).ToArray(); }

        static int[] Row(byte[] file, string name)
        {
            using (var b = BlpDecode.Decode(file, name)) return Enumerable.Range(0, b.Width).Select(x => b.GetPixel(x, 0).ToArgb() & 0xFFFFFF).ToArray();
        }

        [Fact]
        public void TexturesDecodeWithTheirOwnColours()
        {
            const ushort red = 0xF800, blue = 0x001F;
            var dxt1 = Row(Dds("DXT1", Colours(red, blue), Colours(blue, red)), "a.dds");
            // Colour 2 is (2·c0 + c1)/3. Red and blue give 0xAA0055.
            Assert.Equal(new[] { 0xFF0000, 0x0000FF, 0xAA0055, 0x5500AA }, dxt1.Take(4));   // 四色：2/3、1/3 混合
            // In the second block c0 (blue) is below c1 (red), which selects three-colour mode.
            // Pixel 6 is colour 2, the midpoint 0x7F007F.
            Assert.Equal(0x7F007F, dxt1[6]);                                                // 三色：1/2 混合
            // Both alpha values are 255, so every pixel is opaque. DXT5 uses four colours even
            // though c0 < c1, unlike the DXT1 block above.
            var dxt5 = Row(Dds("DXT5", new byte[] { 255, 255, 0, 0, 0, 0, 0, 0 }.Concat(Colours(blue, red)).ToArray()), "a.dds");
            Assert.Equal(new[] { 0x0000FF, 0xFF0000, 0x5500AA, 0xAA0055 }, dxt5);

            // BLP2 未压缩（类型 3 @4、宽 @16、高 @20、数据偏移 @24、长度 @28），像素按 BGRA 存
            var blp2 = new byte[32];
            System.Text.Encoding.ASCII.GetBytes("BLP2").CopyTo(blp2, 0);
            foreach (var f in new[] { Tuple.Create(4, 3), Tuple.Create(16, 2), Tuple.Create(20, 1), Tuple.Create(24, 32), Tuple.Create(28, 8) })
                BitConverter.GetBytes(f.Item2).CopyTo(blp2, f.Item1);
            // BGRA bytes 10, 20, 30 read back as 0x1E140A.
            Assert.Equal(new[] { 0x1E140A, 0x3264C8 }, Row(blp2.Concat(new byte[] { 10, 20, 30, 255, 200, 100, 50, 255 }).ToArray(), "a.blp"));
        }
    }
}
