using System;
using System.IO;

namespace MdxCheck
{
    /// <summary>
    /// 自研 MPQ 读取器，完全绕开 StormLib 的 hash/block 表解析。
    ///
    /// 被特殊保护工具处理过的地图包，hash 表 / block 表可能被加密或动过手脚，常规解析器会直接报错。
    /// 这里自己按 MPQ 规范逐字段读，并对两张表分别尝试“加密 / 未加密”两种解读，挑更像样的那一套。
    ///
    /// 支持：zlib(0x02) 压缩、文件加密、FIX_KEY 密钥。其他压缩类型读不了时可交给 StormFallback。
    /// </summary>
    internal sealed class MpqArchive : IDisposable
    {
        private FileStream _fs;
        /// <summary>
        /// Offset of the MPQ header in the file; all table and block positions are added to it.
        /// </summary>
        private long _base;                 // 包自身起始偏移（前面若有自解压头）
        private uint _hashPos, _blockPos;   // 相对 _base
        private uint _hashCount, _blockCount;
        private uint _sectorSize;

        public bool Ok;
        public bool HashEncrypted, BlockEncrypted;  // hash 表 / block 表被加密了
        public string Path = "", Error = "";
        public static string LastError = "";
        public static Func<string, string, byte[]> StormFallback;
        private uint[] _hash = new uint[0], _block = new uint[0];

        // ---------------------------------------------------------------
        // 加密表 & hash 函数
        // ---------------------------------------------------------------
        private static uint[] _crypt;
        /// <summary>
        /// Builds the MPQ encryption table lazily: 0x500 words in five sections of 256. Hash picks
        /// a section with type &lt;&lt; 8, and Decrypt uses the section at 0x400.
        /// </summary>
        private static uint[] Crypt()
        {
            if (_crypt != null) return _crypt;
            var t = new uint[0x500];
            uint seed = 0x00100001u;
            for (int i = 0; i < 0x100; i++)
            {
                int idx = i;
                for (int j = 0; j < 5; j++)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    uint a = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    t[idx] = a | (seed & 0xFFFF);
                    idx += 0x100;
                }
            }
            return _crypt = t;
        }

        /// <summary>
        /// Case-insensitive, with '/' treated as '\'. Only the low 8 bits of each UTF-16 char take
        /// part. Type 0 gives the table index, 1 and 2 the name checks, 3 the keys.
        /// </summary>
        public static uint Hash(string name, int type)
        {
            var c = Crypt();
            uint s1 = 0x7FED7FEDu, s2 = 0xEEEEEEEEu;
            for (int i = 0; i < name.Length; i++)
            {
                char ch = char.ToUpperInvariant(name[i]);
                if (ch == '/') ch = '\\';
                uint b = (uint)ch & 0xFF;
                s1 = c[(type << 8) + (int)b] ^ (s1 + s2);
                s2 = b + s1 + s2 + (s2 << 5) + 3;
            }
            return s1;
        }

        /// <summary>
        /// Decrypts in place. The key changes after each word, and each decrypted word feeds the
        /// next step.
        /// </summary>
        private static void Decrypt(uint[] data, uint key)
        {
            var c = Crypt();
            uint s2 = 0xEEEEEEEEu;
            for (int i = 0; i < data.Length; i++)
            {
                s2 += c[0x400 + (int)(key & 0xFF)];
                uint d = data[i] ^ (key + s2);
                data[i] = d;
                key = ((~key << 21) + 0x11111111u) | (key >> 11);
                s2 = d + s2 + (s2 << 5) + 3;
            }
        }

        // ---------------------------------------------------------------
        // 打开
        // ---------------------------------------------------------------
        public static MpqArchive Open(string path)
        {
            LastError = "";
            var m = new MpqArchive { Path = path };
            try
            {
                // FileShare.ReadWrite allows opening a map that another process still has open for
                // writing.
                m._fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var head = new byte[0x440];
                long size = m._fs.Length;
                int got = ReadFull(m._fs, head, 0, head.Length);

                int at = -1;
                // The header is searched byte by byte only in the first 0x440 bytes.
                for (int i = 0; i + 4 <= got; i++)
                    if (head[i] == 'M' && head[i + 1] == 'P' && head[i + 2] == 'Q' && head[i + 3] == 0x1A) { at = i; break; }
                if (at < 0) return Fail(m, "没有找到 MPQ 头（不是地图包？）");
                m._base = at;

                uint hs = BitConverter.ToUInt32(head, at + 4);
                uint ss = BitConverter.ToUInt32(head, at + 8);   // 标称包大小
                m._hashPos = BitConverter.ToUInt32(head, at + 0x10);
                m._blockPos = BitConverter.ToUInt32(head, at + 0x14);
                m._hashCount = BitConverter.ToUInt32(head, at + 0x18);
                m._blockCount = BitConverter.ToUInt32(head, at + 0x1C);
                uint shift = (uint)head[at + 14] | ((uint)head[at + 15] << 8);
                if (shift > 20) return Fail(m, "扇区大小异常");
                // Example: a shift of 3 gives 512 << 3 = 4096-byte sectors. The cap of 20 keeps
                // sectors at most 512 MiB.
                m._sectorSize = 512u << (int)shift;

                // Counts are capped at 1 << 22, so count * 16 bytes (at most 64 MiB) fits in an
                // int for ReadAt.
                if (hs < 32 || m._hashCount == 0 || m._hashCount > (1 << 22) || m._blockCount == 0 || m._blockCount > (1 << 22))
                    return Fail(m, "MPQ 头字段异常");

                if (ss > size - m._base) return Fail(m, "包大小与文件不符（可能只拷了一半）");

                // —— 直接读出原始表，判断它有没有被加密 ——
                // 对 hash 表和 block 表分别试“解密 / 不解密”，按“解出来像不像样”选得分最高的一套。
                var rawH = m.ReadAt(m._base + m._hashPos, (int)m._hashCount * 16);
                var rawB = m.ReadAt(m._base + m._blockPos, (int)m._blockCount * 16);
                if (rawH == null || rawB == null) return Fail(m, "读不到 hash/block 表");
                var wH = BytesToWords(rawH);
                var wB = BytesToWords(rawB);

                uint[] hashBest = wH, blockBest = wB;
                {
                    int bestScore = int.MinValue;
                    bool hEnc = false, bEnc = false;
                    for (int encH = 0; encH <= 1; encH++)
                    {
                        for (int encB = 0; encB <= 1; encB++)
                        {
                            var ht = encH == 1 ? DecryptCopy(wH, Hash("(hash table)", 3)) : wH;
                            var bt = encB == 1 ? DecryptCopy(wB, Hash("(block table)", 3)) : wB;
                            // 像样的 block 项数量
                            int sane = 0;
                            for (uint i = 0; i < m._blockCount; i++)
                            {
                                uint o = bt[i * 4], csz = bt[i * 4 + 1], fsz = bt[i * 4 + 2], fl = bt[i * 4 + 3];
                                if (fsz > 0 && csz > 0 && (fl & F_EXISTS) != 0 && o + csz <= ss) sane++;
                            }
                            // 解密出来的 hash 项里有没有像样的块索引
                            int hok = 0;
                            for (uint i = 0; i < m._hashCount; i++)
                            {
                                uint ix = ht[i * 4 + 3];
                                // 0xFFFFFFFE marks a deleted hash entry, so it counts as
                                // well-formed.
                                if (ix < m._blockCount || ix == FREE || ix == 0xFFFFFFFEu) hok++;
                            }
                            // Hash plausibility is divided by 8 so that block sanity dominates:
                            // 100 sane blocks plus 1024 good hash entries score 228. Strict >
                            // means ties keep the earlier combination, unencrypted first.
                            int score = sane + hok / 8;
                            if (score > bestScore) { bestScore = score; hashBest = ht; blockBest = bt; hEnc = encH == 1; bEnc = encB == 1; }
                        }
                    }
                    // 选出的 block 表里像样的项不到一半 → 这个包解不了
                    int sane2 = 0;
                    for (uint i = 0; i < m._blockCount; i++)
                    {
                        uint o = blockBest[i * 4], csz = blockBest[i * 4 + 1], fsz = blockBest[i * 4 + 2], fl = blockBest[i * 4 + 3];
                        if (fsz > 0 && csz > 0 && (fl & F_EXISTS) != 0 && o + csz <= ss) sane2++;
                    }
                    // At least half must pass, with integer division: 9 blocks need 4.
                    if (sane2 < (int)m._blockCount / 2)
                        return Fail(m, "hash/block 表无法解析（被特殊保护工具处理过？）");

                    m._hash = hashBest;
                    m._block = blockBest;
                    m.HashEncrypted = hEnc;
                    m.BlockEncrypted = bEnc;
                }
                m.Ok = true;
                return m;
            }
            catch (Exception ex) { return Fail(m, ex.Message); }
        }

        /// <summary>
        /// Closes the stream and returns null. The message also goes to the static LastError, which
        /// holds the most recent failure from any thread.
        /// </summary>
        private static MpqArchive Fail(MpqArchive m, string msg) { m.Error = msg; LastError = msg; m.Close(); return null; }

        private static uint[] BytesToWords(byte[] b)
        {
            var r = new uint[b.Length / 4];
            for (int i = 0; i < r.Length; i++) r[i] = BitConverter.ToUInt32(b, i * 4);
            return r;
        }
        private static uint[] DecryptCopy(uint[] src, uint key)
        {
            var r = (uint[])src.Clone();
            Decrypt(r, key);
            return r;
        }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; stops early at end of
        /// stream.
        /// </summary>
        private static int ReadFull(Stream s, byte[] buf, int off, int len)
        {
            int t = 0;
            while (t < len) { int n = s.Read(buf, off + t, len - t); if (n <= 0) break; t += n; }
            return t;
        }
        private byte[] ReadAt(long pos, int len)
        {
            try
            {
                // Checked against the real file length, so a table or block claiming to reach past
                // the end gives null.
                if (pos < 0 || pos + len > _fs.Length) return null;
                var b = new byte[len];
                _fs.Position = pos;
                if (ReadFull(_fs, b, 0, len) != len) return null;
                return b;
            }
            catch { return null; }
        }

        public void Dispose() { Close(); }
        public void Close() { try { if (_fs != null) _fs.Close(); } catch { } }

        /// <summary>按名字找块下标；找不到返回 -1。</summary>
        public int FindBlock(string name)
        {
            if (!Ok) return -1;
            uint h0 = Hash(name, 0), h1 = Hash(name, 1), h2 = Hash(name, 2);
            uint mask = _hashCount - 1, index = h0 & mask, step = 1;
            for (uint t = 0; t < _hashCount; t++)
            {
                uint b = index * 4;
                uint a = _hash[b], c = _hash[b + 1], d = _hash[b + 3];
                if (a == FREE && c == FREE) return -1;
                if (a == h1 && c == h2)
                {
                    // A matching entry whose block index is out of range, including the deleted
                    // marker, counts as not found.
                    if (d >= _blockCount) return -1;
                    return (int)d;
                }
                index = (index + step) & mask;
            }
            return -1;
        }

        public bool Has(string name) { return FindBlock(name) >= 0; }

        public int BlockCount { get { return (int)_blockCount; } }

        /// <summary>直接拿一个块的原始信息，不存在/不合法返回 false。</summary>
        public bool BlockInfo(int bi, out long fsize, out uint flags)
        {
            fsize = 0; flags = 0;
            if (!Ok || bi < 0 || bi >= (int)_blockCount) return false;
            fsize = _block[bi * 4 + 2];
            flags = _block[bi * 4 + 3];
            // fsize and flags are filled in even when the block is marked as not existing.
            return (flags & F_EXISTS) != 0;
        }

        /// <summary>按块下标只读开头若干字节（不知文件名，加密块读不了）。</summary>
        public byte[] ReadBlockHead(int bi, int maxBytes)
        {
            string err;
            return ReadBlockData(bi, null, maxBytes, out err);
        }
        public byte[] ReadBlock(int bi, out string err)
        {
            return ReadBlockData(bi, null, 0, out err);
        }

        // ---------------------------------------------------------------
        // 读一个文件
        // ---------------------------------------------------------------
        public byte[] Read(string name, out string err)
        {
            err = "";
            if (!Ok) { err = Error; return null; }
            int bi = FindBlock(name);
            if (bi < 0)
            {
                if (StormFallback != null)
                {
                    var fb = StormFallback(Path, name);
                    if (fb != null) { err = ""; return fb; }
                }
                return null;
            }
            var data = ReadBlockData(bi, name, 0, out err);
            if (data == null && StormFallback != null)
            {
                var fb = StormFallback(Path, name);
                if (fb != null) { err = ""; return fb; }
            }
            return data;
        }

        private byte[] ReadBlockData(int bi, string name, int maxBytes, out string err)
        {
            err = "";
            if (bi < 0 || bi >= (int)_blockCount) { err = "块序号越界"; return null; }
            uint pos = _block[bi * 4], csize = _block[bi * 4 + 1], fsize = _block[bi * 4 + 2], flags = _block[bi * 4 + 3];
            try
            {
                return ReadBlockCore(name, maxBytes, out err, pos, csize, fsize, flags);
            }
            catch (Exception ex) { err = "读取异常：" + ex.Message + "（fsize=" + fsize + " csize=" + csize + " flags=0x" + flags.ToString("X8") + "）"; return null; }
        }

        private byte[] ReadBlockCore(string name, int maxBytes, out string err, uint pos, uint csize, uint fsize, uint flags)
        {
            err = "";
            if ((flags & F_EXISTS) == 0) return null;
            if (fsize == 0) return new byte[0];
            // The key comes from the file name, so an encrypted block read by index alone cannot
            // be decoded.
            if ((flags & F_ENCRYPTED) != 0 && name == null)
            {
                err = "加密块（不知文件名，无法解密）";
                return null;
            }

            if ((flags & F_IMPLODE) != 0) { err = "PKWare Implode 压缩不支持"; return null; }
            // Sizes above 512 MiB are rejected before allocating.
            if (csize == 0 || csize > (1u << 29)) { err = "块大小异常"; return null; }
            var raw = ReadAt(_base + pos, (int)csize);
            if (raw == null) { err = "读块失败"; return null; }
            if (fsize > (1u << 29)) { err = "文件过大(" + fsize + ")"; return null; }

            // The key hashes only the part after the last slash: "war3mapImported\a.blp" uses
            // "a.blp". FIX_KEY then mixes in the block position and size.
            uint key = name != null ? Hash(name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1), 3) : 0;
            if (name != null && (flags & F_FIXKEY) != 0) key = (key + pos) ^ fsize;

            // —— 单块文件 ——
            if ((flags & F_SINGLE) != 0)
            {
                if ((flags & F_ENCRYPTED) != 0) raw = DecryptBytes(raw, key);
                // A single-unit file is stored as-is when compression did not make it smaller
                // (csize >= fsize).
                if ((flags & F_COMPRESS) == 0 || csize >= fsize) return Trim(raw, (int)fsize);   // 压不小的原样存放
                if (raw.Length < 1) { err = "空块"; return null; }
                // Only head reads skip single units over 16 MiB; full reads go on.
                if (maxBytes > 0 && fsize > (1u << 24)) { err = "单块过大，跳过扫描"; return null; }
                var packed = new byte[raw.Length - 1];
                Buffer.BlockCopy(raw, 1, packed, 0, packed.Length);
                var r1 = Inflate(raw[0], packed, (int)fsize);
                if (r1 == null) err = "压缩类型 " + raw[0] + " 不支持（PKWare/Huffman 等旧压缩）";
                return r1;
            }

            // —— 未压缩 ——
            if ((flags & F_COMPRESS) == 0)
            {
                if ((flags & F_ENCRYPTED) != 0) raw = DecryptBytes(raw, key);
                return Trim(raw, (int)fsize);
            }

            // —— 分扇区 ——
            uint nsec = (fsize + _sectorSize - 1) / _sectorSize;
            // 扇区偏移表：nsec+1 个 uint32
            if ((int)((nsec + 1) * 4) > raw.Length) { err = "扇区表越界"; return null; }

            var offs = new uint[nsec + 1];
            for (uint i = 0; i <= nsec; i++) offs[i] = BitConverter.ToUInt32(raw, (int)i * 4);
            // The offset table uses key - 1, and sector i uses key + i.
            if ((flags & F_ENCRYPTED) != 0) Decrypt(offs, key - 1);

            int outLen = (int)(fsize > int.MaxValue ? int.MaxValue : fsize);
            int capacity = maxBytes > 0 ? Math.Min(outLen, maxBytes + 64) : outLen;
            var ms = new MemoryStream(capacity);
            for (uint i = 0; i < nsec; i++)
            {
                // Offsets must not decrease and must stay inside the raw block.
                if (offs[i] > offs[i + 1] || offs[i + 1] > (uint)raw.Length)
                { err = "扇区偏移异常"; return null; }
                int plen = (int)(offs[i + 1] - offs[i]);
                if (plen < 1) { err = "空扇区"; return null; }
                var part = new byte[plen];
                Buffer.BlockCopy(raw, (int)offs[i], part, 0, plen);
                if ((flags & F_ENCRYPTED) != 0) part = DecryptBytes(part, key + i);
                byte mask = part[0];
                var body = new byte[plen - 1];
                Buffer.BlockCopy(part, 1, body, 0, body.Length);
                // Only the last sector is short: 10000 - 8192 leaves 1808.
                int want = (int)Math.Min((long)_sectorSize, fsize - ms.Length);
                var chunk = plen >= want ? part : Inflate(mask, body, want);   // 压不小的扇区原样存放，没有压缩类型字节
                if (chunk == null) { err = "扇区压缩类型 " + mask + " 不支持"; return null; }
                ms.Write(chunk, 0, chunk.Length);
                // For head reads, decoding stops once enough bytes are collected.
                if (maxBytes > 0 && ms.Length >= maxBytes) break;
            }
            // Trim pads with zeros or cuts the result to the declared file size.
            return Trim(ms.ToArray(), outLen);
        }

        // ---------------------------------------------------------------
        // 解压
        // ---------------------------------------------------------------
        private static byte[] Inflate(byte mask, byte[] body, int expected)
        {
            // A type byte of 0 means the body is stored without compression.
            if (mask == 0) return body;
            if ((mask & COMPRESS_ZLIB) != 0)
            {
                int limit = expected > 0 ? expected : int.MaxValue;
                var d = Deflate(body, 0, limit);
                if (d == null) d = Deflate(body, 2, limit);     // 带 2 字节 zlib 头也顶
                if (d == null) return null;
                if (expected > 0 && d.Length < expected) Array.Resize(ref d, expected);  // 截断的扇区补 0
                if (expected <= 0) return d;
                return Trim(d, expected);
            }
            return null;
        }

        private static byte[] Deflate(byte[] body, int skip, int limit)
        {
            try
            {
                if (body.Length <= skip) return null;
                using (var ms = new MemoryStream(body, skip, body.Length - skip))
                using (var z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var o = new MemoryStream())
                {
                    var buf = new byte[64 * 1024];
                    int n;
                    // Output is cut at limit, so a stream longer than declared cannot grow the
                    // result.
                    while (o.Length < limit && (n = z.Read(buf, 0, buf.Length)) > 0)
                        o.Write(buf, 0, (int)Math.Min((long)n, limit - o.Length));
                    return o.ToArray();
                }
            }
            catch { return null; }
        }

        private static byte[] DecryptBytes(byte[] b, uint key)
        {
            // Trailing bytes that do not fill a whole word are copied without decryption.
            int n = b.Length / 4;
            var w = new uint[n];
            for (int i = 0; i < n; i++) w[i] = BitConverter.ToUInt32(b, i * 4);
            Decrypt(w, key);
            var o = new byte[b.Length];
            for (int i = 0; i < n; i++) BitConverter.GetBytes(w[i]).CopyTo(o, i * 4);
            for (int i = n * 4; i < b.Length; i++) o[i] = b[i];
            return o;
        }

        /// <summary>
        /// Returns b itself when the length already matches; otherwise a new array that is
        /// zero-padded or truncated.
        /// </summary>
        private static byte[] Trim(byte[] b, int len)
        {
            if (b.Length == len) return b;
            var r = new byte[len];
            Buffer.BlockCopy(b, 0, r, 0, Math.Min(len, b.Length));
            return r;
        }

        // MPQ 常量
        internal const uint F_EXISTS = 0x80000000u, F_IMPLODE = 0x00000100u, F_COMPRESS = 0x00000200u, F_ENCRYPTED = 0x00010000u,
                            F_FIXKEY = 0x00020000u, F_SINGLE = 0x01000000u, FREE = 0xFFFFFFFFu;
        private const byte COMPRESS_ZLIB = 0x02;
    }
}
