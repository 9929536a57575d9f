using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MdxCheck
{
    // MDX 二进制模型："MDLX" + 若干块（4 字节标签 + uint32 长度 + 数据）
    //   VERS = uint32 版本；MODL 开头 char[80] 内部名；TEXS = 每条 268 字节（uint32 可替换 ID + char[260] 路径 + uint32 标志）
    internal sealed class MdxModel
    {
        internal sealed class Tex
        {
            public uint ReplaceableId;
            public string Path = "";
            public int Offset;          // 路径字段在文件里的位置（改写用）
        }

        public const int TexSize = 268, PathSize = 260;
        public string Name = "";
        public uint Version;
        public bool Truncated;          // 有块超出了数据末尾
        public bool HasTexs;
        public string Error = "";       // 不是 MDX 时的说明（此时 Truncated 也为真，调用方退回字节扫描）
        public List<Tex> Textures = new List<Tex>();

        // 不是 MDX（例如文本 .mdl）：返回空模型，Error 写明原因
        public static MdxModel Parse(byte[] b)
        {
            // Fewer than 4 bytes or a missing MDLX magic give an empty model with Truncated set
            // and Error filled in.
            if (b == null || b.Length < 4 || Encoding.ASCII.GetString(b, 0, 4) != "MDLX")
                return new MdxModel { Truncated = true, Error = "不是 MDX 模型（没有 MDLX 头）" };
            var m = new MdxModel();
            int p = 4;
            // At least 8 bytes of chunk header must remain; a shorter tail is ignored.
            while (p + 8 <= b.Length)
            {
                string tag = Encoding.ASCII.GetString(b, p, 4);
                // Kept as long so that start + size cannot overflow int; end is clamped to the
                // data length.
                long size = BitConverter.ToUInt32(b, p + 4);
                int start = p + 8;
                int end = (int)Math.Min(b.Length, start + size);
                if (start + size > b.Length) m.Truncated = true;
                if (tag == "VERS" && end - start >= 4) m.Version = BitConverter.ToUInt32(b, start);
                else if (tag == "MODL") m.Name = Str(b, start, Math.Min(80, end - start));
                else if (tag == "TEXS")
                {
                    m.HasTexs = true;
                    // Only whole 268-byte records are read. Offset skips the 4-byte replaceable ID
                    // and points at the path field.
                    for (int r = start; r + TexSize <= end; r += TexSize)
                        m.Textures.Add(new Tex { ReplaceableId = BitConverter.ToUInt32(b, r), Path = Str(b, r + 4, PathSize), Offset = r + 4 });
                }
                // A chunk running past the end is still parsed up to the data end, then parsing
                // stops.
                if (m.Truncated) break;
                p = end;
            }
            return m;
        }

        /// <summary>
        /// Reads up to len bytes, stopping at the first zero byte, and decodes them as UTF-8.
        /// </summary>
        static string Str(byte[] b, int at, int len)
        {
            int n = 0;
            while (n < len && b[at + n] != 0) n++;
            return Encoding.UTF8.GetString(b, at, n);
        }
    }

    // MDX 贴图表的读取与原地改写（路径字段定长 260，改写后文件大小不变）
    internal static class MdxTex
    {
        public static List<string> ReadTextures(byte[] b, out string info)
        {
            var m = MdxModel.Parse(b);
            if (m.Error.Length > 0) { info = m.Error; return new List<string>(); }
            var notes = new List<string>();
            if (!m.HasTexs) notes.Add("没有 TEXS 贴图表");
            if (m.Truncated) notes.Add("模型被截断，贴图表可能不全");
            var rep = m.Textures.Where(t => t.ReplaceableId != 0).Select(t => t.ReplaceableId.ToString()).ToArray();
            if (rep.Length > 0) notes.Add("可替换贴图 " + rep.Length + " 张（ID " + string.Join("、", rep) + "）");
            info = string.Join("；", notes.ToArray());
            // Entries with an empty path, typically replaceable textures, are left out of the
            // list.
            return m.Textures.Where(t => t.Path.Length > 0).Select(t => t.Path).ToList();
        }

        /// <summary>
        /// Returns null for non-MDX data or an overlong path; otherwise a modified copy. Lookup is
        /// on the whole path, case-insensitive.
        /// </summary>
        public static byte[] Replace(byte[] data, Dictionary<string, string> map, out int n, out string note)
        {
            n = 0; note = "";
            var m = MdxModel.Parse(data);
            if (m.Error.Length > 0) { note = m.Error; return null; }
            var dict = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            var o = (byte[])data.Clone();
            foreach (var t in m.Textures)
            {
                string np;
                if (!dict.TryGetValue(t.Path, out np)) continue;
                var nb = Encoding.UTF8.GetBytes(np);
                // One byte of the 260 is kept for the terminating zero, so 259 is the limit. A
                // single overlong path makes the whole call return null.
                if (nb.Length >= MdxModel.PathSize) { note = "新路径太长（最多 " + (MdxModel.PathSize - 1) + " 字节）：" + np; return null; }
                // The whole field is zeroed so that no tail of a longer old path survives behind
                // the new one.
                Array.Clear(o, t.Offset, MdxModel.PathSize);
                Buffer.BlockCopy(nb, 0, o, t.Offset, nb.Length);
                n++;
            }
            if (n == 0) note = "模型里没有要替换的贴图路径";
            // The copy is returned even when nothing matched; n and note tell the caller.
            return o;
        }
    }
}
