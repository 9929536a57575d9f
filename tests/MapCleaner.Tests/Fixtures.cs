using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using MdxCheck;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapCleaner.Tests
{
    // 测试用 MPQ 写包器：v1 头、扇区 4096；文件原样存 / 加密 / bzip2 扇区 / 给定存储字节和标志；可不进 (listfile)（= 无名块）
    internal sealed class MapMaker
    {
        /// <summary>
        /// Stored replaces the body bytes as given; Data.Length is still written as the unpacked
        /// size.
        /// </summary>
        sealed class Entry { public string Name; public byte[] Data, Stored; public bool Encrypt, Bzip2, Listed; public uint Flags; }
        readonly List<Entry> _files = new List<Entry>();
        /// <summary>
        /// Must be a power of two, because slots are masked with HashSize - 1. It must exceed the
        /// file count plus one for the listfile, or the probe loop never ends.
        /// </summary>
        public int HashSize = 64;

        public MapMaker Add(string name, byte[] data, bool encrypt = false, bool bzip2 = false, bool listed = true, uint flags = 0, byte[] stored = null)
        {
            _files.Add(new Entry { Name = name, Data = data, Encrypt = encrypt, Bzip2 = bzip2, Listed = listed, Flags = flags, Stored = stored });
            return this;
        }
        public MapMaker Add(string name, string text) { return Add(name, Encoding.UTF8.GetBytes(text)); }

        // war3map.imp：版本 1、条数、每条标志 13 + 路径 + 0
        public MapMaker Imp(params string[] paths)
        {
            var ms = new MemoryStream();
            ms.Write(BitConverter.GetBytes(1), 0, 4); ms.Write(BitConverter.GetBytes(paths.Length), 0, 4);
            foreach (var p in paths) { ms.WriteByte(13); var b = Encoding.UTF8.GetBytes(p + "\0"); ms.Write(b, 0, b.Length); }
            return Add("war3map.imp", ms.ToArray());
        }

        /// <summary>
        /// Reads MpqArchive's private static Crypt method through reflection, so renaming it breaks
        /// every fixture.
        /// </summary>
        static readonly uint[] Crypt = (uint[])typeof(MpqArchive).GetMethod("Crypt", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        static byte[] Encrypt(byte[] b, uint key)
        {
            var o = (byte[])b.Clone();
            uint s2 = 0xEEEEEEEEu;
            // Only whole 4-byte words are encrypted; 1 to 3 trailing bytes stay plain.
            for (int i = 0; i + 4 <= o.Length; i += 4)
            {
                uint w = BitConverter.ToUInt32(o, i);
                s2 += Crypt[0x400 + (int)(key & 0xFF)];
                BitConverter.GetBytes(w ^ (key + s2)).CopyTo(o, i);
                key = ((~key << 21) + 0x11111111u) | (key >> 11);
                // The second state word is advanced from the plaintext word.
                s2 = w + s2 + (s2 << 5) + 3;
            }
            return o;
        }

        static byte[] Bz2Sectors(byte[] d)
        {
            var secs = new List<byte[]>();
            for (int i = 0; i < d.Length; i += 4096)
            {
                var ms = new MemoryStream();
                // Each sector is a 0x10 compression byte followed by its own bzip2 stream.
                ms.WriteByte(0x10);
                // Disposing the bzip2 stream finishes it without closing ms.
                using (var z = new BZip2OutputStream(ms) { IsStreamOwner = false }) z.Write(d, i, Math.Min(4096, d.Length - i));
                secs.Add(ms.ToArray());
            }
            var o = new MemoryStream();
            // The offset table has count + 1 entries and is counted from the file start. Two
            // sectors put the first at 12, and the last entry equals the total length.
            int pos = 4 * (secs.Count + 1);
            foreach (var s in secs) { o.Write(BitConverter.GetBytes(pos), 0, 4); pos += s.Length; }
            o.Write(BitConverter.GetBytes(pos), 0, 4);
            foreach (var s in secs) o.Write(s, 0, s.Length);
            return o.ToArray();
        }

        static byte[] Words(uint[] w, uint key)
        {
            var b = new byte[w.Length * 4];
            for (int i = 0; i < w.Length; i++) BitConverter.GetBytes(w[i]).CopyTo(b, i * 4);
            return Encrypt(b, key);
        }

        public string Save(string path)
        {
            var all = _files.ToList();
            // The listfile goes last and names only Listed files, not itself.
            all.Add(new Entry { Name = "(listfile)", Data = Encoding.UTF8.GetBytes(string.Join("\r\n", _files.Where(f => f.Listed).Select(f => f.Name))) });
            var body = new MemoryStream();
            var block = new uint[all.Count * 4];
            var hash = Enumerable.Repeat(0xFFFFFFFFu, HashSize * 4).ToArray();
            for (int i = 0; i < all.Count; i++)
            {
                var f = all[i];
                byte[] stored = f.Stored ?? (f.Bzip2 ? Bz2Sectors(f.Data) : f.Data);
                uint flags = 0x80000000u | f.Flags | (f.Bzip2 ? 0x200u : 0) | (f.Encrypt ? 0x10000u : 0);
                // The key is hashed from the bare file name with hash type 3. It covers all stored
                // bytes, including any sector table.
                if (f.Encrypt) stored = Encrypt(stored, MpqArchive.Hash(f.Name.Substring(f.Name.LastIndexOf('\\') + 1), 3));
                // Offsets count from the archive start; the body begins after the 32-byte header.
                block[i * 4] = (uint)(32 + body.Length); block[i * 4 + 1] = (uint)stored.Length;
                block[i * 4 + 2] = (uint)f.Data.Length; block[i * 4 + 3] = flags;
                body.Write(stored, 0, stored.Length);
                // Linear probing. A block index of 0xFFFFFFFF marks an empty slot.
                uint slot = MpqArchive.Hash(f.Name, 0) & (uint)(HashSize - 1);
                while (hash[slot * 4 + 3] != 0xFFFFFFFFu) slot = (slot + 1) & (uint)(HashSize - 1);
                hash[slot * 4] = MpqArchive.Hash(f.Name, 1); hash[slot * 4 + 1] = MpqArchive.Hash(f.Name, 2);
                hash[slot * 4 + 2] = 0; hash[slot * 4 + 3] = (uint)i;
            }
            // Layout: 32-byte header, body, hash table (HashSize × 16), block table (count × 16).
            uint hpos = (uint)(32 + body.Length), bpos = hpos + (uint)HashSize * 16;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("MPQ\x1a")); w.Write(32u); w.Write(bpos + (uint)all.Count * 16);
                // Format version 0. Sector shift 3 gives 512 << 3 = 4096-byte sectors.
                w.Write((ushort)0); w.Write((ushort)3); w.Write(hpos); w.Write(bpos); w.Write((uint)HashSize); w.Write((uint)all.Count);
                w.Write(body.ToArray());
                // Both tables are encrypted with keys hashed from their fixed names.
                w.Write(Words(hash, MpqArchive.Hash("(hash table)", 3)));
                w.Write(Words(block, MpqArchive.Hash("(block table)", 3)));
            }
            return path;
        }

        // ---------------- 素材
        // MDX：MDLX + VERS + MODL（内部名 char[80]）+ TEXS（每条 ID + char[260] + 标志）
        public static byte[] Mdx(string name, params string[] texs)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("MDLX"));
            w.Write(Encoding.ASCII.GetBytes("VERS")); w.Write(4u); w.Write(800u);
            // MODL size 116 = 80-byte name + 36 further bytes.
            w.Write(Encoding.ASCII.GetBytes("MODL")); w.Write(116u); w.Write(Fixed(name, 80)); w.Write(new byte[36]);
            // Each TEXS entry is 268 bytes = 4 ID + 260 path + 4 flags.
            w.Write(Encoding.ASCII.GetBytes("TEXS")); w.Write((uint)(268 * texs.Length));
            foreach (var t in texs)   // "#2" = 可替换贴图 ID 2
            {
                w.Write(t.StartsWith("#") ? uint.Parse(t.Substring(1)) : 0u);
                w.Write(Fixed(t.StartsWith("#") ? "" : t, 260)); w.Write(0u);
            }
            return ms.ToArray();
        }
        /// <summary>
        /// Zero-padded. A string longer than n throws.
        /// </summary>
        static byte[] Fixed(string s, int n) { var b = new byte[n]; Encoding.ASCII.GetBytes(s).CopyTo(b, 0); return b; }

        // BLP1 调色板贴图 8×8：头 156 字节、调色板 1024、索引 64
        public static byte[] Blp(byte seed)
        {
            var b = new byte[156 + 1024 + 64];
            Encoding.ASCII.GetBytes("BLP1").CopyTo(b, 0);
            BitConverter.GetBytes(1).CopyTo(b, 4); BitConverter.GetBytes(8).CopyTo(b, 12); BitConverter.GetBytes(8).CopyTo(b, 16);
            // Points past header and palette to 1180, with 64 index bytes.
            BitConverter.GetBytes(156 + 1024).CopyTo(b, 28); BitConverter.GetBytes(64).CopyTo(b, 92);
            // The seed shifts the palette, so Blp(1), Blp(2) and Blp(3) differ in content.
            for (int i = 0; i < 1024; i++) b[156 + i] = (byte)(i * 7 + seed);
            for (int i = 0; i < 64; i++) b[1180 + i] = (byte)(i % 16);
            return b;
        }

        public static string Temp()
        {
            // Eight hex characters of a fresh GUID; the directories are never removed.
            var d = Path.Combine(Path.GetTempPath(), "mct_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }
    }

    // 按用户的方式启动程序：把 MapCleaner.exe 复制到独立目录（config.ini / 白名单 / 自更新都在那儿），用 mono 跑
    internal static class Prog
    {
        public static string Repo
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d.FullName;
            }
        }
        public static string W2l { get { return Path.Combine(Repo, "stubs", "w2l"); } }

        public static string Install()
        {
            var dir = MapMaker.Temp();
            var exe = typeof(Scanner).Assembly.Location;
            File.Copy(exe, Path.Combine(dir, "MapCleaner.exe"));
            // The .config file must sit next to the test assembly.
            File.Copy(exe + ".config", Path.Combine(dir, "MapCleaner.exe.config"));
            return Path.Combine(dir, "MapCleaner.exe");
        }

        public static int Run(string exe, out string output, params string[] args)
        {
            // Each argument is wrapped in quotes. Only stdout is captured.
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            // Makes mono write UTF-8, so Chinese output can be matched.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var p = Process.Start(psi))
            {
                // Stdout is read to the end before waiting, so a full pipe cannot stall the child.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        /// <summary>
        /// Installs a fresh copy each call and discards the exit code.
        /// </summary>
        public static string Run(params string[] args) { string o; Run(Install(), out o, args); return o; }
    }
}
