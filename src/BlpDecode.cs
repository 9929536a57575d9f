/*
 * Turns the bytes of a texture file into a 32-bit ARGB System.Drawing Bitmap, or into null when
 * the data can't be decoded. Decode picks a decoder from the first four bytes (BLP1, BLP2, DDS) or
 * from a .tga extension, and passes anything else to GDI+. Each of the class's own decoders fills
 * an Img buffer of RGBA bytes and ends with Img.ToBitmap, which reorders the bytes for GDI+. BLP2
 * and DDS share DxtBlock for 4x4 compressed blocks. BLP1 JPEG textures go through LocateBlpJpeg,
 * then a small baseline JPEG decoder built from BuildHuff, DecodeHuff, BitReader and Idct, with a
 * WPF decoder as the second try.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace MdxCheck
{
    /// <summary>
    /// Holds no state except the read-only JPEG tables; every decoder is static and receives the
    /// whole file as one byte array.
    /// </summary>
    internal static class BlpDecode
    {
        /// <summary>
        /// Returns null for input shorter than 8 bytes, for data no decoder accepts, or when any
        /// decoder throws, because the empty catch takes every exception. A format decoder that
        /// returns null is final: the GDI+ fallback is reached only when none of the format checks
        /// matched.
        /// </summary>
        public static Bitmap Decode(byte[] b, string name)
        {
            if (b == null || b.Length < 8) return null;
            // The magic is compared as exact, case-sensitive ASCII, so "DDS " needs its trailing
            // space.
            string mag = System.Text.Encoding.ASCII.GetString(b, 0, 4);
            try
            {
                if (mag == "BLP1")
                    return DecodeBlp1(b);
                if (mag == "BLP2")
                    return DecodeBlp2(b);
                // TGA has no magic, so the name's extension decides; this check runs before the
                // DDS check, so a .tga name wins even over DDS bytes. A null name is treated as
                // having no extension.
                string ext = Path.GetExtension(name == null ? "" : name).ToLowerInvariant();
                if (ext == ".tga")
                    return DecodeTga(b);
                if (mag == "DDS ")
                    return DecodeDds(b);
                // 兜底：交给 .NET 可识别的格式（PNG/BMP/JPG/TIF）
                using (MemoryStream ms = new MemoryStream(b))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        // ----------------------------------------------------------------- BLP1
        private static Bitmap DecodeBlp1(byte[] b)
        {
            // BLP1 header fields are little-endian: compression type at byte 4, width at 12,
            // height at 16. Sizes outside 1..8192 are rejected before any buffer is allocated,
            // which also keeps w*h*4 within int range (8192*8192*4 = 268,435,456).
            uint type = U32(b, 4);
            int w = (int)U32(b, 12), h = (int)U32(b, 16);
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return null;
            // Type 1 is decoded as a palette texture and type 0 as JPEG; any other value gives
            // null.
            if (type == 1) return Blp1Palette(b, w, h);
            if (type == 0) return Blp1Jpeg(b, w, h);
            return null;
        }

        /// <summary>
        /// Tries several palette positions in turn and decodes with the first one that fits in the
        /// file and whose index bytes look varied. For each candidate p, the palette holds 256
        /// entries of 4 bytes, and one index byte per pixel follows at p+1024.
        /// </summary>
        private static Bitmap Blp1Palette(byte[] b, int w, int h)
        {
            // The first candidate assumes the palette ends exactly where the image data at the
            // offset stored at byte 28 begins.
            int paletteStart = (int)U32(b, 28) - 1024;  // direct[0] 减 1024
            // The value at byte 92 is used below as the byte count of the first image level, index
            // bytes plus alpha mask.
            long offset0 = U32(b, 92);
            // Candidates are tried in this order; a later one is reached only if an earlier one
            // runs past the end of the file or fails the variety test.
            int[] cands = { paletteStart, 156, 152, 148, 1176, 1172 };
            foreach (int p in cands)
            {
                // Skips a candidate whose palette plus w*h index bytes would run past the end; the
                // long cast keeps the sum from overflowing.
                if (p < 0 || p + 1024 + (long)w * h > b.Length) continue;
                byte[] idx = new byte[w * h];
                Buffer.BlockCopy(b, p + 1024, idx, 0, w * h);
                // Samples every seventh index byte and counts distinct values. Fewer than 4 means
                // the bytes are unlikely to be pixel indices (for example a zero-filled area), so
                // the next candidate is tried. An image whose samples really hold fewer than four
                // colours is also rejected at that position.
                int distinct = 0; bool[] seen = new bool[256];
                for (int i = 0; i < idx.Length; i += 7) if (!seen[idx[i]]) { seen[idx[i]] = true; distinct++; }
                if (distinct < 4) continue;
                // 推算 mip-0 掩码在文件中的位置（取 offset[0] 差值）
                long size0 = offset0 - (long)w * h;
                byte[] alpha = null;
                {
                    // The alpha depth is taken from the leftover size. A leftover equal to w*h
                    // means 8 bits per pixel, half of it means 4, an eighth means 1. Example:
                    // 64x64 with 8192 at byte 92 leaves 4096 = w*h, so 8-bit alpha. Any other
                    // leftover leaves alpha null, and every pixel is then opaque.
                    int ab = 0;
                    if (size0 == (long)w * h) ab = 8;
                    else if (size0 == (long)w * h / 2) ab = 4;
                    else if (size0 == (long)w * h / 8) ab = 1;
                    // The mask is read right after the index bytes and is used only when its whole
                    // size fits in the file.
                    int amaskOff = p + 1024 + w * h;
                    if (ab > 0 && amaskOff + size0 <= b.Length)
                    {
                        // Alpha is expanded to one byte per pixel. 8-bit masks are copied as they
                        // are. 1-bit masks take pixel i from bit 7-(i%8) of byte i/8, highest bit
                        // first, and a set bit gives 255.
                        alpha = new byte[w * h];
                        if (ab == 8) Buffer.BlockCopy(b, amaskOff, alpha, 0, w * h);
                        else if (ab == 4)
                            for (int i = 0; i < w * h; i++)
                            {
                                // 4-bit alpha packs two pixels per byte, low nibble first;
                                // multiplying by 17 maps 0..15 onto 0..255 (15*17 = 255).
                                byte v = b[amaskOff + i / 2];
                                int a = (i % 2 == 0) ? (v & 0x0F) : (v >> 4);
                                alpha[i] = (byte)(a * 17);
                            }
                        else
                            for (int i = 0; i < w * h; i++)
                                alpha[i] = (byte)(((b[amaskOff + i / 8] >> (7 - (i % 8))) & 1) == 1 ? 255 : 0);
                    }
                }
                // Palette entries are stored as blue, green, red and a fourth byte that is
                // ignored, and are turned into RGBA here. Index values are at most 255, so q+2
                // stays inside the palette range checked above.
                Img bmp = new Img(w, h);
                for (int i = 0; i < w * h; i++)
                {
                    int q = p + idx[i] * 4;
                    bmp.Px[i * 4 + 0] = b[q + 2];
                    bmp.Px[i * 4 + 1] = b[q + 1];
                    bmp.Px[i * 4 + 2] = b[q + 0];
                    bmp.Px[i * 4 + 3] = alpha != null ? alpha[i] : (byte)255;
                }
                return bmp.ToBitmap();
            }
            // Null when no candidate passed both checks.
            return null;
        }

        // BLP1（JPEG 变体）：先定位内嵌的 JPEG 数据，必要时把头部与 SOF 之后的数据拼接起来。
        private static Bitmap Blp1Jpeg(byte[] b, int w, int h)
        {
            string how;
            // The JPEG bytes are cut or rebuilt out of the BLP file; null here means no usable
            // JPEG start was found.
            byte[] jpeg = LocateBlpJpeg(b, out how);
            if (jpeg == null) return null;
            // 优先用自带的基线 JPEG 解码器；解不了的再交给 WIC 兜底。
            Bitmap bmp = null;
            // DecodeJpeg returns null for progressive or subsampled streams and for missing
            // tables, and that null is what sends those files to DecodeByWic.
            Jpeg img = DecodeJpeg(jpeg);
            if (img != null) bmp = ComposeBgra(img).ToBitmap();
            if (bmp == null) bmp = DecodeByWic(jpeg);
            return bmp;
        }
        /// <summary>
        /// Second decoder for BLP1 JPEG data, using WPF's JpegBitmapDecoder; any exception gives
        /// null. OnLoad caching decodes the frame before the stream is disposed at the end of the
        /// using block.
        /// </summary>
        private static Bitmap DecodeByWic(byte[] jpeg)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(jpeg))
                {
                    var dec = new System.Windows.Media.Imaging.JpegBitmapDecoder(
                        ms, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var src = dec.Frames[0];
                    int sw = src.PixelWidth, sh = src.PixelHeight;
                    // Frames above 64M pixels are refused before the pixel buffer is allocated;
                    // 8192x8192 is exactly that limit and is still accepted.
                    if (sw <= 0 || sh <= 0 || (long)sw * sh > 64 * 1024 * 1024) return null;
                    // Cmyk32 gives four bytes per pixel in C, M, Y, K order, which the loops below
                    // read as raw[i*4] through raw[i*4+3].
                    var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        src, System.Windows.Media.PixelFormats.Cmyk32, null, 0);
                    int stride = sw * 4;
                    byte[] raw = new byte[stride * sh];
                    conv.CopyPixels(raw, stride, 0);
                    // 抽样检查 K 通道：全部相同则输出不透明，否则把 K 作为 alpha。
                    bool inv = true;
                    byte k0 = raw[3];
                    // The step spreads about 512 samples over the image: 256x256 = 65536 pixels
                    // gives a step of 128. Images under 1024 pixels get a step of 1 and are
                    // checked pixel by pixel.
                    for (int i = 0; i < sw * sh; i += Math.Max(1, sw * sh / 512))
                    {
                        if (raw[i * 4 + 3] != k0) { inv = false; break; }
                    }
                    Img img = new Img(sw, sh);
                    // C, M and Y are each inverted and written in reverse order, so 255-C goes to
                    // the blue slot and 255-Y to red. This is the same component order that
                    // ComposeBgra uses for planes 0 and 2.
                    for (int i = 0; i < sw * sh; i++)
                    {
                        byte c = raw[i * 4], m = raw[i * 4 + 1], yy = raw[i * 4 + 2], k = raw[i * 4 + 3];
                        img.Px[i * 4 + 0] = (byte)(255 - yy);
                        img.Px[i * 4 + 1] = (byte)(255 - m);
                        img.Px[i * 4 + 2] = (byte)(255 - c);
                        img.Px[i * 4 + 3] = inv ? (byte)255 : k;
                    }
                    return img.ToBitmap();
                }
            }
            catch { }
            // Null on failure, leaving Blp1Jpeg without an image.
            return null;
        }

        // ----------------------------------------------------------------- BLP2
        private static Bitmap DecodeBlp2(byte[] b)
        {
            // Reads the type at byte 4, the block/alpha encoding at 12, width and height at 16 and
            // 20, and the data offset and length at 24 and 28; only that one data block is
            // decoded.
            uint type = U32(b, 4);
            int w = (int)U32(b, 16), h = (int)U32(b, 20);
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return null;
            int dataOff = (int)U32(b, 24), dataLen = (int)U32(b, 28);
            // The data start must be positive, and start plus length must not pass the end of the
            // file.
            if (dataOff <= 0 || (long)dataOff + dataLen > b.Length) return null;
            uint enc = U32(b, 12);
            // Img starts zeroed, so any pixel a branch below does not reach stays transparent
            // black.
            Img bmp = new Img(w, h);
            if (type == 2)
            {
                // Type 2 is block compressed: encoding 0 uses 8-byte blocks, and any other value
                // uses 16-byte blocks with the alpha part first. Blocks run row by row, (w+3)/4
                // per row, so a 10-pixel-wide image has 3 blocks per row and the clip below drops
                // the last two columns of the last block.
                int bs = (enc == 0) ? 8 : 16;
                int bw = (w + 3) / 4, bh = (h + 3) / 4;
                byte[] block = new byte[16];
                for (int by = 0; by < bh; by++)
                    for (int bx = 0; bx < bw; bx++)
                    {
                        int o = dataOff + (by * bw + bx) * bs;
                        // A block that runs past the file ends the current block row. Later rows
                        // start further on, so they stop too and leave the rest transparent.
                        if (o + bs > b.Length) break;
                        // Clearing first keeps the upper 8 bytes zero when only 8 are copied,
                        // instead of leaving bytes from the previous block.
                        Array.Clear(block, 0, 16);
                        Buffer.BlockCopy(b, o, block, 0, bs);
                        byte[] px = DxtBlock(block, enc);
                        for (int j = 0; j < 4; j++)
                            for (int i = 0; i < 4; i++)
                            {
                                int x = bx * 4 + i, y = by * 4 + j;
                                if (x >= w || y >= h) continue;
                                // s indexes the image and d indexes the 4x4 block, both at four
                                // bytes per pixel.
                                int s = (y * w + x) * 4, d = (j * 4 + i) * 4;
                                bmp.Px[s + 0] = px[d + 0];
                                bmp.Px[s + 1] = px[d + 1];
                                bmp.Px[s + 2] = px[d + 2];
                                bmp.Px[s + 3] = px[d + 3];
                            }
                    }
            }
            else if (type == 3)
            {
                // Type 3 is uncompressed at four bytes per pixel; a short data block copies only
                // dataLen bytes and leaves the rest zero.
                int n = Math.Min(bmp.Px.Length, dataLen);
                Buffer.BlockCopy(b, dataOff, bmp.Px, 0, n);
                for (int i = 3; i < bmp.Px.Length; i += 4)
                {
                    byte t = bmp.Px[i - 3]; bmp.Px[i - 3] = bmp.Px[i - 1]; bmp.Px[i - 1] = t;   // 文件里是 BGRA
                    if (bmp.Px[i] == 0) bmp.Px[i] = 255; // alpha 为 0 的像素按不透明处理
                }
            }
            else if (type == 1)
            {
                // Type 1 has one index byte per pixel at dataOff, followed directly by a 256-entry
                // palette of blue, green, red and an unused byte; the result is always opaque.
                // Checking that the palette fits also covers the index bytes that come before it.
                int palOff = dataOff + w * h;
                if (palOff + 1024 > b.Length) return null;
                for (int i = 0; i < w * h; i++)
                {
                    int p = palOff + b[dataOff + i] * 4;
                    bmp.Px[i * 4 + 0] = b[p + 2];
                    bmp.Px[i * 4 + 1] = b[p + 1];
                    bmp.Px[i * 4 + 2] = b[p + 0];
                    bmp.Px[i * 4 + 3] = 255;
                }
            }
            else return null;
            // Unknown types have already returned null, so every handled type ends here.
            return bmp.ToBitmap();
        }

        // 返回 4x4 块的 16 个 RGBA 像素
        private static byte[] DxtBlock(byte[] blk, uint alphaEnc)
        {
            // Decodes one 4x4 block. alphaEnc 0 is DXT1 style with optional 1-bit transparency, 1
            // is 4-bit explicit alpha, and any other value is interpolated alpha. The 16 output
            // pixels are row-major: pixel (i, j) starts at byte (j*4+i)*4.
            byte[] px = new byte[64];
            int co = (alphaEnc == 0) ? 0 : 8;   // DXT3/DXT5 的颜色数据位于 alpha 数据之后
            // The endpoints are little-endian RGB565 values, and their numeric order also selects
            // the DXT1 mode below.
            int c0 = blk[co] | (blk[co + 1] << 8), c1 = blk[co + 2] | (blk[co + 3] << 8);
            int[] col = new int[4];
            col[0] = Rgb565(c0); col[1] = Rgb565(c1);
            if (alphaEnc == 0)
            {
                // When c0 > c1, the two middle colours sit one third and two thirds of the way
                // between the endpoints. Otherwise colour 2 is their midpoint and colour 3 is
                // black, and pixels using index 3 are made transparent further down. Example:
                // endpoints pure red (0xF800) and black give red values of 170 and 85 in the first
                // mode.
                col[2] = (c0 > c1) ? Mix(col[0], col[1], 2, 1) : Mix(col[0], col[1], 1, 1);
                col[3] = (c0 > c1) ? Mix(col[0], col[1], 1, 2) : 0;
            }
            else
            {
                // Blocks with a separate alpha part always use the four-colour mode, whatever the
                // endpoint order.
                col[2] = Mix(col[0], col[1], 2, 1);
                col[3] = Mix(col[0], col[1], 1, 2);
            }
            // palb holds the four colours as RGBA bytes with alpha 255.
            byte[] palb = new byte[16];
            for (int j = 0; j < 4; j++)
            {
                palb[j * 4 + 0] = (byte)((col[j] >> 16) & 0xFF);
                palb[j * 4 + 1] = (byte)((col[j] >> 8) & 0xFF);
                palb[j * 4 + 2] = (byte)((col[j]) & 0xFF);
                palb[j * 4 + 3] = 255;
            }
            // Colour indices take 2 bits per pixel in a little-endian 32-bit word, with pixel 0 in
            // the lowest two bits.
            uint bits = (uint)(blk[co + 4] | (blk[co + 5] << 8) | (blk[co + 6] << 16) | (blk[co + 7] << 24));
            for (int i = 0; i < 16; i++)
            {
                int idx = (int)((bits >> (i * 2)) & 3u);
                px[i * 4 + 0] = palb[idx * 4 + 0];
                px[i * 4 + 1] = palb[idx * 4 + 1];
                px[i * 4 + 2] = palb[idx * 4 + 2];
                px[i * 4 + 3] = palb[idx * 4 + 3];
            }
            if (alphaEnc == 0)
            {
                // Index 3 means transparent only in three-colour mode, where its colour is already
                // black.
                if (c0 <= c1) for (int i = 0; i < 16; i++) if (((bits >> (i * 2)) & 3u) == 3u) px[i * 4 + 3] = 0;
            }
            else if (alphaEnc == 1)
            {
                // Explicit alpha: the first 8 bytes hold one nibble per pixel, low nibble first,
                // scaled by 17 to 0..255.
                for (int i = 0; i < 16; i++)
                {
                    int bi = i >> 1;
                    int a = (i % 2 == 0) ? (blk[bi] & 0x0F) : (blk[bi] >> 4);
                    px[i * 4 + 3] = (byte)(a * 17);
                }
            }
            else
            {
                // Interpolated alpha: two 8-bit endpoints, then 3-bit indices. When a0 > a1, six
                // in-between levels are computed; otherwise four are, plus fixed 0 and 255.
                // Example: a0 = 255 and a1 = 0 give ap[2] = 6*255/7 = 218.
                byte a0 = blk[0], a1 = blk[1];
                byte[] ap = new byte[8]; ap[0] = a0; ap[1] = a1;
                if (a0 > a1)
                    for (int j = 1; j <= 6; j++) ap[j + 1] = (byte)(((7 - j) * a0 + j * a1) / 7);
                else
                {
                    for (int j = 1; j <= 4; j++) ap[j + 1] = (byte)(((5 - j) * a0 + j * a1) / 5);
                    ap[6] = 0; ap[7] = 255;
                }
                ulong bits2 = 0;
                // Bytes 2..7 are assembled little-endian, so pixel i's index sits at bits
                // 3i..3i+2.
                for (int k = 0; k < 6; k++) bits2 |= (ulong)blk[2 + k] << (8 * k);
                for (int i = 0; i < 16; i++)
                {
                    int idx2 = (int)((bits2 >> (i * 3)) & 0x7uL);
                    px[i * 4 + 3] = ap[idx2];
                }
            }
            return px;
        }
        /// <summary>
        /// Expands the 5-6-5 fields to 8 bits each by copying the top bits into the low bits, so
        /// full fields become 255 (31 gives 248|7, 63 gives 252|3) and zero stays 0. Returns
        /// 0xRRGGBB.
        /// </summary>
        private static int Rgb565(int c)
        {
            int r = (c >> 11) & 0x1F, g = (c >> 5) & 0x3F, bb = c & 0x1F;
            r = (r << 3) | (r >> 2); g = (g << 2) | (g >> 4); bb = (bb << 3) | (bb >> 2);
            return (r << 16) | (g << 8) | bb;
        }
        /// <summary>
        /// Weighted per-channel average of two 0xRRGGBB colours, truncated by integer division; wa
        /// weights a and wb weights b.
        /// </summary>
        private static int Mix(int a, int b, int wa, int wb)
        {
            int r = ((((a >> 16) & 255) * wa + ((b >> 16) & 255) * wb) / (wa + wb));
            int g = ((((a >> 8) & 255) * wa + ((b >> 8) & 255) * wb) / (wa + wb));
            int bb = (((a & 255) * wa + (b & 255) * wb) / (wa + wb));
            return (r << 16) | (g << 8) | bb;
        }

        // ----------------------------------------------------------------- DDS
        private static Bitmap DecodeDds(byte[] b)
        {
            // Needs the full 128-byte header, which is the 4-byte magic plus the 124-byte header.
            // Height is read at byte 12, width at 16, and the four-character format code at 84.
            if (b.Length < 128) return null;
            int h = I32(b, 12), w = I32(b, 16);
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return null;
            string four = System.Text.Encoding.ASCII.GetString(b, 84, 4);
            uint enc;
            // Only DXT1, DXT3 and DXT5 are accepted, mapped to the encoding values DxtBlock
            // expects; 7 simply falls into its interpolated-alpha branch.
            if (four == "DXT1") enc = 0;
            else if (four == "DXT3") enc = 1;
            else if (four == "DXT5") enc = 7;
            else return null;
            // Blocks are read from right after the header, so only the top-level image is decoded;
            // the block loop matches the BLP2 type 2 branch.
            int dataOff = 128;
            Img bmp = new Img(w, h);
            int bs = (enc == 0) ? 8 : 16;
            int bw = (w + 3) / 4, bh = (h + 3) / 4;
            byte[] block = new byte[16];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = dataOff + (by * bw + bx) * bs;
                    if (o + bs > b.Length) break;
                    Array.Clear(block, 0, 16);
                    Buffer.BlockCopy(b, o, block, 0, bs);
                    byte[] px = DxtBlock(block, enc);
                    for (int j = 0; j < 4; j++)
                        for (int i = 0; i < 4; i++)
                        {
                            int x = bx * 4 + i, y = by * 4 + j;
                            if (x >= w || y >= h) continue;
                            int s = (y * w + x) * 4, d = (j * 4 + i) * 4;
                            bmp.Px[s + 0] = px[d + 0];
                            bmp.Px[s + 1] = px[d + 1];
                            bmp.Px[s + 2] = px[d + 2];
                            bmp.Px[s + 3] = px[d + 3];
                        }
                }
            return bmp.ToBitmap();
        }

        // ----------------------------------------------------------------- TGA
        private static Bitmap DecodeTga(byte[] b)
        {
            // Handles true-colour (24- or 32-bit) and greyscale TGA, raw or run-length encoded;
            // colour-mapped files are rejected. Header fields: ID length at byte 0, colour-map
            // type at 1, image type at 2, little-endian size at 12 and 14, bits per pixel at 16,
            // descriptor at 17.
            if (b.Length < 18) return null;
            int idLen = b[0], cmapType = b[1], imgType = b[2];
            int w = b[12] | (b[13] << 8), h = b[14] | (b[15] << 8);
            int bpp = b[16];
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return null;
            // When descriptor bit 5 is clear, rows are stored bottom to top; they are flipped when
            // copied out at the end.
            bool bottomUp = (b[17] & 0x20) == 0;
            // Pixel data starts after the 18-byte header and the image ID field.
            int p = 18 + idLen;
            // Types 9, 10 and 11 are run-length encoded, and types 3 and 11 are greyscale; type 9
            // also needs a colour map, which the next check rejects.
            bool rle = imgType == 10 || imgType == 9 || imgType == 11;
            bool gray = imgType == 3 || imgType == 11;
            if (cmapType != 0) return null;
            // Colour pixels are stored as blue, green, red and, at 32 bits, alpha.
            int bytesPer = bpp / 8;
            if (!gray && bytesPer != 3 && bytesPer != 4) return null;
            Img bmp = new Img(w, h);
            // Pixels are decoded in file order into raw and are only put into row order in bmp
            // once all data is read; pixels left out by truncated data stay zero.
            byte[] raw = new byte[w * h * 4];
            int n = 0;
            while (n < w * h)
            {
                int count = 1;
                bool repeat = false;
                // Each RLE packet header holds the run flag in bit 7 and the pixel count minus one
                // in the low 7 bits. So 0x83 means four copies of the next pixel, and 0x03 means
                // four literal pixels. Uncompressed files act as literal one-pixel packets.
                if (rle)
                {
                    if (p >= b.Length) break;
                    repeat = (b[p] & 0x80) != 0;
                    count = (b[p++] & 0x7F) + 1;
                }
                // Reading stops early and without error when the data runs out, and the partial
                // image is still returned.
                if (p + bytesPer > b.Length) break;
                for (int i = 0; i < count && n < w * h; i++, n++)
                {
                    if (p + bytesPer > b.Length) break;
                    // step is the byte size of the pixel just read. The position moves past it
                    // only for a literal packet, at the last pixel of a packet, or at the last
                    // pixel of the image, so a run reuses one stored value.
                    int step;
                    // Greyscale reads one byte per pixel and copies it into all three colour
                    // channels.
                    if (gray)
                    {
                        byte g = b[p];
                        step = 1;
                        raw[n * 4 + 0] = g;
                        raw[n * 4 + 1] = g;
                        raw[n * 4 + 2] = g;
                        raw[n * 4 + 3] = 255;
                    }
                    else
                    {
                        raw[n * 4 + 0] = b[p + 2];
                        raw[n * 4 + 1] = b[p + 1];
                        raw[n * 4 + 2] = b[p];
                        raw[n * 4 + 3] = bytesPer == 4 ? b[p + 3] : (byte)255;
                        step = bytesPer;
                    }
                    // 重复包只读一个像素，包结束时再前移
                    if (!repeat || i == count - 1 || n == w * h - 1) p += step;
                }
            }
            int stride = w * 4;
            // Row y of the result comes from row h-1-y of raw when the file is bottom-up; for
            // example, with h = 4, output row 0 takes stored row 3.
            for (int y = 0; y < h; y++)
            {
                int src = bottomUp ? h - 1 - y : y;
                Buffer.BlockCopy(raw, src * stride, bmp.Px, y * stride, stride);
            }
            return bmp.ToBitmap();
        }

        // ----------------------------------------------------------------- BLP1 内嵌 JPEG 定位
        private static byte[] LocateBlpJpeg(byte[] b, out string how)
        {
            // Finds JPEG data inside a BLP1 file and returns it as a standalone stream, or null.
            // It tries three layouts in order. First, a complete SOI..EOI stream. Second, a header
            // whose SOF segment has length zero, with the frame data at the image offset. Third, a
            // header joined to an FF C0 marker found near that offset. how records which path was
            // taken and at which offsets.
            how = "";
            int soi = -1;
            // The start is an FF D8 FF sequence whose next byte is in C0-CF, E0-EF, DB or FE;
            // starting at byte 4 skips the magic.
            for (int i = 4; i + 3 < b.Length; i++)
            {
                if (b[i] == 0xFF && b[i + 1] == 0xD8 && b[i + 2] == 0xFF)
                {
                    int mk = b[i + 3];
                    if ((mk >= 0xC0 && mk <= 0xCF) || (mk >= 0xE0 && mk <= 0xEF) || mk == 0xDB || mk == 0xFE)
                    {
                        soi = i;
                        break;
                    }
                }
            }
            if (soi < 0) return null;

            int sof = -1;
            // Walks the segments after SOI by their big-endian lengths, skipping stray bytes, FF
            // fill bytes and FF 00 pairs, until it reaches a frame marker or SOS.
            int p = soi + 2;
            while (p + 3 < b.Length)
            {
                if (b[p] != 0xFF) { p++; continue; }
                int m = b[p + 1];
                if (m == 0xFF || m == 0x00) { p++; continue; }
                int len = (b[p + 2] << 8) | b[p + 3];
                // C4, C8 and CC lie in the C0-CF range but are not frame markers. C0 to C3 stop
                // the walk with sof set, and any other frame type returns null at once.
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    sof = p;
                    if (m >= 0xC0 && m <= 0xC3) break;
                    return null;
                }
                if (m == 0xDA) break;
                // A segment length of 0 moves only past the two marker bytes.
                p += 2 + len;
            }

            // 完整的 JPEG：从 SOI 截到 EOI
            if (sof >= 0)
            {
                // After the SOF marker come two length bytes, the precision at sof+4, then
                // big-endian height and width. When all three are nonzero, the stream is cut from
                // SOI through the first FF D9 after the SOF, EOI included; if there is no FF D9,
                // the result is null.
                byte prec = b[sof + 4];
                int sh = (b[sof + 5] << 8) | b[sof + 6];
                int sw = (b[sof + 7] << 8) | b[sof + 8];
                if (prec > 0 && sw > 0 && sh > 0)
                {
                    int eoi = -1;
                    for (int i = sof + 2; i + 1 < b.Length; i++)
                    {
                        if (b[i] == 0xFF && b[i + 1] == 0xD9) { eoi = i + 2; break; }
                    }
                    if (eoi < 0) return null;
                    how = "baseline@" + soi;
                    return Slice(b, soi, eoi);
                }
            }

            // Both fallbacks use the first image level's offset (byte 28) and size (byte 92) from
            // the BLP1 header.
            int dataOff = I32(b, 28), dataLen = I32(b, 92);
            // SOF 段长度为 0：头部接上 mip 数据（其开头即 SOF 内容）
            if (sof >= 0 && b[sof + 2] == 0 && b[sof + 3] == 0 && dataOff > 0 && dataOff + 3 < b.Length
                && ((b[dataOff] << 8) | b[dataOff + 1]) >= 8 && b[dataOff + 2] > 0)
            {
                // Here the header's SOF has length 0, and the image data starts with a plausible
                // SOF body: a length of at least 8 and a nonzero precision. The result is the
                // header up to the SOF, a new FF C0 marker, then the image data clamped to the
                // file end, for a total size of (sof-soi) + 2 + (end-dataOff).
                int end = Math.Min(b.Length, dataOff + dataLen);
                byte[] r = new byte[sof - soi + 2 + (end - dataOff)];
                Buffer.BlockCopy(b, soi, r, 0, sof - soi);
                r[sof - soi] = 0xFF;
                r[sof - soi + 1] = 0xC0;
                Buffer.BlockCopy(b, dataOff, r, sof - soi + 2, end - dataOff);
                how = "zeroSOF@" + soi + "+" + dataOff;
                return r;
            }

            // 在 mip 数据附近寻找 SOF0，把头部与其后的数据拼接起来
            int sof2 = -1;
            // Last resort: looks for FF C0 at the image offset, 2 or 5 bytes before it, or 2 bytes
            // after it. It then joins the header up to the header's SOF (nothing if no SOF was
            // found) to the data from that marker on.
            foreach (int c in new int[] { dataOff, dataOff - 2, dataOff - 5, dataOff + 2 })
            {
                if (c >= 0 && c + 9 < b.Length && b[c] == 0xFF && b[c + 1] == 0xC0) { sof2 = c; break; }
            }
            if (sof2 < 0) return null;
            int headEnd = sof >= 0 ? sof : soi;
            // The tail ends at offset plus size, clamped to the file; when that sum is not
            // positive, the file end is used.
            int tail = Math.Min(b.Length, dataOff + dataLen > 0 ? dataOff + dataLen : b.Length);
            byte[] o = new byte[headEnd - soi + (tail - sof2)];
            Buffer.BlockCopy(b, soi, o, 0, headEnd - soi);
            Buffer.BlockCopy(b, sof2, o, headEnd - soi, tail - sof2);
            how = "rebuild@" + soi + "+" + sof2;
            return o;
        }

        /// <summary>
        /// Copies the bytes from "from" up to, but not including, "to".
        /// </summary>
        private static byte[] Slice(byte[] b, int from, int to)
        {
            byte[] r = new byte[to - from];
            Buffer.BlockCopy(b, from, r, 0, r.Length);
            return r;
        }

        // JPEG zigzag 扫描序
        private static readonly int[] Zigzag = {
             0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
             12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
             35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
             58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        /// <summary>
        /// Zigzag maps the k-th coefficient in stream order to its row-major index in the 8x8
        /// block, and both DQT entries and AC coefficients are placed through it. Cos[u*8+x] holds
        /// cos((2x+1)u*pi/16), and Cf supplies the 1/sqrt(2) factor for frequency 0.
        /// </summary>
        private static readonly double[] Cos = BuildCos();
        private static readonly double[] Cf = BuildCf();

        private static double[] BuildCos()
        {
            double[] c = new double[8 * 8];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 8; x++)
                    c[u * 8 + x] = Math.Cos((2 * x + 1) * u * Math.PI / 16.0);
            return c;
        }
        private static double[] BuildCf()
        {
            double[] cf = new double[8];
            cf[0] = 1.0 / Math.Sqrt(2.0);
            for (int u = 1; u < 8; u++) cf[u] = 1.0;
            return cf;
        }
        /// <summary>
        /// Inverse 2-D DCT of one 8x8 block, done in place as two 1-D passes: first along each row
        /// into tmp, then down each column back into blk. The two factors of 0.5 give the overall
        /// 1/4 scale. Example: a block holding only a DC value of 80 becomes 80 * (1/sqrt2)^2 / 4 =
        /// 10 in every sample, which is 138 after the level shift.
        /// </summary>
        private static void Idct(double[] blk)
        {
            double[] tmp = new double[64];
            for (int v = 0; v < 8; v++)
                for (int x = 0; x < 8; x++)
                {
                    double s = 0.0;
                    for (int u = 0; u < 8; u++)
                        s += Cf[u] * blk[v * 8 + u] * Cos[u * 8 + x];
                    tmp[v * 8 + x] = s * 0.5;
                }
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                {
                    double s = 0.0;
                    for (int v = 0; v < 8; v++)
                        s += Cf[v] * tmp[v * 8 + x] * Cos[v * 8 + y];
                    blk[y * 8 + x] = s * 0.5;
                }
        }
        /// <summary>
        /// Builds a canonical Huffman table: codes of each length are numbered in sequence, and the
        /// next code is doubled when moving to the next length. Keys are length*65536 + code, so
        /// equal bit patterns of different lengths stay distinct. Example: counts 0, 1, 5 for
        /// lengths 1..3 give one 2-bit code 00 and the 3-bit codes 010 to 110.
        /// </summary>
        private static Dictionary<int, byte> BuildHuff(byte[] bits, int bOff, byte[] vals, int vOff, int total)
        {
            Dictionary<int, byte> huff = new Dictionary<int, byte>();
            int code = 0, k = 0;
            for (int i = 1; i <= 16; i++)
            {
                int cnt = bits[bOff + i - 1];
                for (int j = 0; j < cnt; j++) { huff[i * 65536 + code] = vals[vOff + (k++)]; code++; }
                code <<= 1;
            }
            return huff;
        }
        /// <summary>
        /// Reads one bit at a time, most significant first, and checks the table after each bit. If
        /// no code matches within 16 bits, it returns 0, which callers read as a DC size of 0 or as
        /// an AC end of block.
        /// </summary>
        private static int DecodeHuff(BitReader br, Dictionary<int, byte> huff)
        {
            int code = 0;
            for (int i = 1; i <= 16; i++)
            {
                code = (code << 1) | br.Bit();
                byte v;
                if (huff.TryGetValue(i * 65536 + code, out v)) return v;
            }
            return 0;
        }
        /// <summary>
        /// Turns a t-bit magnitude into a signed value: codes with the top bit clear are negative.
        /// Example with t = 3: 5 stays 5, and 2 becomes 2 - 8 + 1 = -5. It is only called with t of
        /// at least 1.
        /// </summary>
        private static int Extend(int v, int t) { return (v >= (1 << (t - 1))) ? v : (v - (1 << t) + 1); }

        /// <summary>
        /// Decodes a baseline JPEG into one 8-bit plane per scan component, with no colour
        /// conversion, or returns null. Marker segments are read up to the first SOS, and
        /// quantisation and Huffman tables are kept by their ids.
        /// </summary>
        private static Jpeg DecodeJpeg(byte[] full)
        {
            int p = 0, n = full.Length;
            // The stream must begin with SOI.
            if (p + 2 > n || ((full[p] << 8) | full[p + 1]) != 0xFFD8) return null;
            p += 2;
            Dictionary<int, int[]> qTables = new Dictionary<int, int[]>();
            Dictionary<int, Dictionary<int, byte>> dcTables = new Dictionary<int, Dictionary<int, byte>>();
            Dictionary<int, Dictionary<int, byte>> acTables = new Dictionary<int, Dictionary<int, byte>>();
            int width = 0, height = 0, ncomp = 0;
            int[] cid = null, hsf = null, vsf = null, tqi = null;
            int[] sel = null, sta = null, sha = null;
            int scanOff = -1, ss = 0, ah = 0;
            bool hasSof = false, hasSos = false;
            while (p < n)
            {
                if (full[p] != 0xFF) { p++; continue; }
                int m = (p + 1 < n) ? full[p + 1] : 0;
                if (m == 0xFF) { p++; continue; }          // 填充
                // SOI, RST0-7 and TEM carry no length field, so they are skipped as two bytes.
                if (m == 0xD8 || (m >= 0xD0 && m <= 0xD7) || m == 0x01) { p += 2; continue; }
                if (p + 4 > n) break;
                int L = (full[p + 2] << 8) | full[p + 3];
                // off is the first byte after the length field, and end is the first byte of the
                // next marker.
                int off = p + 4, end = p + 2 + L;
                if (m == 0xDB)      // DQT
                {
                    // Each table starts with a byte whose high nibble is the precision (nonzero
                    // means 16-bit entries) and whose low nibble is the id. The 64 values arrive
                    // in zigzag order and are stored row-major. A later table with the same id
                    // replaces the earlier one.
                    int o = off;
                    while (o < end && o < n)
                    {
                        int pq = full[o] >> 4, tq = full[o] & 0xF;
                        o++;
                        int[] q = new int[64];
                        for (int i = 0; i < 64; i++)
                        {
                            if (pq != 0) { if (o + i * 2 + 1 >= n) break; q[Zigzag[i]] = (full[o + i * 2] << 8) | full[o + i * 2 + 1]; }
                            else { if (o + i >= n) break; q[Zigzag[i]] = full[o + i]; }
                        }
                        o += (pq != 0) ? 128 : 64;
                        qTables[tq] = q;
                    }
                }
                else if (m == 0xC4)  // DHT
                {
                    // Each table starts with the class in the high nibble (0 is DC, anything else
                    // AC) and the id in the low nibble, followed by 16 code-length counts and then
                    // the symbol values.
                    int o = off;
                    while (o < end && o < n)
                    {
                        int tc = full[o] >> 4, th = full[o] & 0xF;
                        o++;
                        if (o + 16 > n) break;
                        byte[] bits = new byte[16];
                        Buffer.BlockCopy(full, o, bits, 0, 16);
                        o += 16;
                        int total = 0;
                        for (int i = 0; i < 16; i++) total += bits[i];
                        if (o + total > n) break;
                        byte[] vals = new byte[total];
                        Buffer.BlockCopy(full, o, vals, 0, total);
                        o += total;
                        Dictionary<int, byte> huff = BuildHuff(bits, 0, vals, 0, total);
                        if (tc == 0) dcTables[th] = huff; else acTables[th] = huff;
                    }
                }
                else if (m == 0xC0 || m == 0xC1)  // SOF0/1 基线
                {
                    // Keeps the frame size and, for each component, its id, sampling factors and
                    // quantisation table id.
                    ncomp = full[off + 5];
                    height = (full[off + 1] << 8) | full[off + 2];
                    width = (full[off + 3] << 8) | full[off + 4];
                    cid = new int[ncomp]; hsf = new int[ncomp]; vsf = new int[ncomp]; tqi = new int[ncomp];
                    for (int i = 0; i < ncomp; i++)
                    {
                        cid[i] = full[off + 6 + i * 3];
                        hsf[i] = full[off + 7 + i * 3] >> 4;
                        vsf[i] = full[off + 7 + i * 3] & 0xF;
                        tqi[i] = full[off + 8 + i * 3];
                    }
                    hasSof = true;
                }
                else if (m == 0xDA)  // SOS
                {
                    // Records the scan's component selectors with their DC and AC table ids, the
                    // spectral start at off+1+2*nsc, and the high successive-approximation nibble
                    // two bytes later. The coded data begins right after this segment, and parsing
                    // stops here, so only the first scan is decoded.
                    int nsc = full[off];
                    sel = new int[nsc]; sta = new int[nsc]; sha = new int[nsc];
                    for (int i = 0; i < nsc; i++)
                    {
                        sel[i] = full[off + 1 + i * 2];
                        sta[i] = full[off + 2 + i * 2] >> 4;
                        sha[i] = full[off + 2 + i * 2] & 0xF;
                    }
                    ss = full[off + 1 + nsc * 2];
                    ah = full[off + 3 + nsc * 2] >> 4;
                    scanOff = p + 2 + L;
                    hasSos = true;
                    break;
                }
                p += 2 + L;
            }
            // Frames other than SOF0/SOF1 never set hasSof, so progressive, lossless and
            // arithmetic-coded files return null here.
            if (!hasSof || !hasSos || scanOff < 0 || scanOff >= full.Length) return null;
            if (ss != 0 || ah != 0) return null;          // 非基线
            int nc = sel.Length;
            int[][] qArr = new int[nc][];
            Dictionary<int, byte>[] dcArr = new Dictionary<int, byte>[nc], acArr = new Dictionary<int, byte>[nc];
            // Each scan component must name a frame component with 1x1 sampling and have all its
            // tables present. That makes every MCU one 8x8 block per component, in scan order.
            for (int i = 0; i < nc; i++)
            {
                int ci = -1;
                for (int k = 0; k < ncomp; k++) if (cid[k] == sel[i]) { ci = k; break; }
                if (ci < 0) return null;
                if (hsf[ci] != 1 || vsf[ci] != 1) return null;
                if (!dcTables.ContainsKey(sta[i]) || !acTables.ContainsKey(sha[i]) || !qTables.ContainsKey(tqi[ci])) return null;
                qArr[i] = qTables[tqi[ci]];
                dcArr[i] = dcTables[sta[i]];
                acArr[i] = acTables[sha[i]];
            }
            // Planes are sized to whole 8x8 blocks: a width of 100 gives a stride of 104 and 13
            // blocks per row.
            int imgW = (width + 7) / 8 * 8;
            byte[][] planes = new byte[nc][];
            for (int i = 0; i < nc; i++) planes[i] = new byte[imgW * ((height + 7) / 8 * 8)];
            BitReader br = new BitReader(full, scanOff);
            // pred holds each component's running DC value, and each decoded DC is a difference
            // added to it.
            int[] pred = new int[nc];
            double[] blk = new double[64];
            int mcuW = (width + 7) / 8, mcuH = (height + 7) / 8;
            for (int my = 0; my < mcuH; my++)
                for (int mx = 0; mx < mcuW; mx++)
                    for (int c = 0; c < nc; c++)
                    {
                        int[] q = qArr[c];
                        // blk is reused for every block, so it is cleared first.
                        for (int i = 0; i < 64; i++) blk[i] = 0.0;
                        int tdc = DecodeHuff(br, dcArr[c]);
                        int diff = tdc != 0 ? Extend(br.Receive(tdc), tdc) : 0;
                        pred[c] += diff;
                        blk[0] = pred[c] * q[0];
                        // Each AC symbol packs a run of zero coefficients in its high nibble and
                        // the value's bit size in its low nibble. Size 0 with run 15 skips 16
                        // zeros, and size 0 with any other run ends the block. Example: 0x32 skips
                        // 3 zeros, then reads a 2-bit value.
                        int k = 1;
                        while (k < 64)
                        {
                            int ac = DecodeHuff(br, acArr[c]);
                            int ss2 = ac & 15, rs = ac >> 4;
                            if (ss2 == 0) { if (rs != 15) break; k += 16; continue; }
                            k += rs;
                            // A run that passes coefficient 63 ends the block.
                            if (k > 63) break;
                            int v = Extend(br.Receive(ss2), ss2);
                            blk[Zigzag[k]] = v * q[Zigzag[k]];
                            k++;
                        }
                        Idct(blk);
                        byte[] pl = planes[c];
                        for (int y = 0; y < 8; y++)
                        {
                            int yy = my * 8 + y; if (yy >= height) break;
                            for (int x = 0; x < 8; x++)
                            {
                                int xx = mx * 8 + x; if (xx >= width) break;
                                // The IDCT output is centred on 0; adding 128, rounding and
                                // clamping gives the 8-bit sample. Samples beyond width or height
                                // are not written.
                                int v = (int)Math.Round(blk[y * 8 + x] + 128.0);
                                if (v < 0) v = 0; else if (v > 255) v = 255;
                                pl[yy * imgW + xx] = (byte)v;
                            }
                        }
                    }
            // Ncomp is the number of scan components, which is also the plane count.
            return new Jpeg { W = width, H = height, Ncomp = nc, Stride = imgW, Planes = planes };
        }

        /// <summary>
        /// Maps planes straight to channels: plane 0 to blue, 1 to green, 2 to red and 3 to alpha,
        /// with any missing plane set to 255. A one-plane image therefore comes out with full red
        /// and green and the plane in blue.
        /// </summary>
        private static Img ComposeBgra(Jpeg img)
        {
            int W = img.W, H = img.H;
            Img o = new Img(W, H);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int p = y * img.Stride + x;
                    int i = (y * W + x) * 4;
                    o.Px[i + 0] = img.Planes.Length > 2 ? img.Planes[2][p] : (byte)255;
                    o.Px[i + 1] = img.Planes.Length > 1 ? img.Planes[1][p] : (byte)255;
                    o.Px[i + 2] = img.Planes[0][p];
                    o.Px[i + 3] = img.Planes.Length > 3 ? img.Planes[3][p] : (byte)255;
                }
            return o;
        }

        /// <summary>
        /// Little-endian 32-bit read. A read past the array end throws, and Decode turns that into
        /// null.
        /// </summary>
        private static uint U32(byte[] b, int o)
        {
            return (uint)(b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) | ((uint)b[o + 3] << 24);
        }
        /// <summary>
        /// The same bits as U32, read as signed, so values of 2^31 and above become negative.
        /// </summary>
        private static int I32(byte[] b, int o) { return (int)U32(b, o); }

        /// <summary>
        /// RGBA pixel buffer, row-major with no padding, W*H*4 bytes, all zero when created.
        /// </summary>
        internal sealed class Img
        {
            public int W, H;
            public byte[] Px;          // RGBA
            public Img(int w, int h) { W = w; H = h; Px = new byte[w * h * 4]; }
            /// <summary>
            /// Swaps red and blue into the B, G, R, A byte order that Format32bppArgb uses in
            /// memory, then copies the whole buffer in one call. That works because 32-bit rows are
            /// exactly W*4 bytes, so the bitmap's stride has no padding.
            /// </summary>
            public Bitmap ToBitmap()
            {
                byte[] r = new byte[Px.Length];
                for (int i = 0; i < Px.Length; i += 4)
                {
                    r[i + 0] = Px[i + 2]; r[i + 1] = Px[i + 1]; r[i + 2] = Px[i + 0]; r[i + 3] = Px[i + 3];
                }
                Bitmap bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
                BitmapData d = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(r, 0, d.Scan0, r.Length);
                bmp.UnlockBits(d);
                return bmp;
            }
        }

        /// <summary>
        /// Decoder output: Planes holds one byte plane per scan component, each Stride bytes wide,
        /// of which the first W columns and H rows are filled.
        /// </summary>
        internal sealed class Jpeg
        {
            public int W, H, Ncomp, Stride;
            public byte[][] Planes;
        }

        /// <summary>
        /// Reads the coded bytes of a scan from the given offset, most significant bit first.
        /// </summary>
        private sealed class BitReader
        {
            private byte[] b;
            private int p;
            private int bit, cur;
            public BitReader(byte[] buf, int from) { b = buf; p = from; }
            /// <summary>
            /// Returns the next data byte with JPEG byte stuffing undone, so FF 00 gives FF.
            /// RST0-7, EOI and the end of the buffer give -1; any other FF xx pair gives FF and
            /// skips xx.
            /// </summary>
            public int Byte()
            {
                if (p >= b.Length) return -1;
                int x = b[p++];
                if (x == 0xFF)
                {
                    int m = (p < b.Length) ? b[p] : 0;
                    if (m == 0x00) { p++; return 0xFF; }
                    if (m >= 0xD0 && m <= 0xD7) { p++; return -1; }
                    if (m == 0xD9) { p++; return -1; }
                    p++; return 0xFF;
                }
                return x;
            }
            /// <summary>
            /// bit counts the bits left in cur, and a new byte is fetched when it reaches 0. If
            /// that fetch fails, this bit is returned as 0.
            /// </summary>
            public int Bit()
            {
                if (bit == 0) { cur = Byte(); bit = 8; if (cur < 0) return 0; }
                bit--;
                return (cur >> bit) & 1;
            }
            /// <summary>
            /// Reads n bits as an unsigned number, first bit highest; n = 0 gives 0.
            /// </summary>
            public int Receive(int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 1) | Bit(); return v; }
        }
    }
}
