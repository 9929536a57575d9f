using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MdxCheck
{
    // 游戏自带素材索引：游戏 MPQ（war3.mpq 等）里每个模型/贴图的「大小|前 4KB 的 SHA-1」→ 名字
    // 文件格式：UTF-8 文本，一行一项「键<Tab>包内路径」
    internal sealed class StockIndex
    {
        /// <summary>
        /// One fingerprint can map to several names, because identical content can sit under more
        /// than one path.
        /// </summary>
        readonly Dictionary<string, List<string>> _byKey = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Names compare case-insensitively, and each name is kept once across all archives and
        /// index lines.
        /// </summary>
        readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int Names { get { return _names.Count; } }

        public static string Sha1(byte[] b)
        {
            using (var h = System.Security.Cryptography.SHA1.Create())
                return string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        // 内容指纹：大小 + 前 4KB
        public static string Key(long size, byte[] head) { return size + "|" + Sha1(head); }

        void Add(string key, string name)
        {
            name = Scanner.NormalizePath(name);
            // The first key registered for a name wins. A later archive or index line with the
            // same name is dropped, even if its key differs.
            if (!_names.Add(name)) return;
            List<string> l;
            if (!_byKey.TryGetValue(key, out l)) { l = new List<string>(); _byKey[key] = l; }
            l.Add(name);
        }

        public void AddArchive(string mpqPath, Action<string> log)
        {
            var ar = MpqArchive.Open(mpqPath);
            if (ar == null) { log(mpqPath + "：打不开（" + MpqArchive.LastError + "）"); return; }
            try
            {
                string err;
                var lf = ar.Read("(listfile)", out err);
                if (lf == null) { log(mpqPath + "：读不到 (listfile)，跳过"); return; }
                int n = 0;
                // The listfile is split on CR, LF and ';'. Empty pieces have no extension, so the
                // asset-extension filter skips them.
                foreach (var raw in Encoding.UTF8.GetString(lf).Split('\r', '\n', ';'))
                {
                    var name = raw.Trim();
                    if (!Whitelist.AssetExt.Contains(Path.GetExtension(name).ToLowerInvariant())) continue;
                    var d = ar.Read(name, out err);
                    if (d == null) continue;
                    // Files shorter than 4 KB are hashed whole. A 100-byte file gives "100|" plus
                    // the SHA-1 of all 100 bytes.
                    var head = new byte[Math.Min(d.Length, 4096)];
                    Array.Copy(d, head, head.Length);
                    Add(Key(d.Length, head), name);
                    n++;
                }
                log(Path.GetFileName(mpqPath) + "：收录 " + n + " 项");
            }
            finally { ar.Close(); }
        }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var kv in _byKey) foreach (var n in kv.Value) sb.Append(kv.Key).Append('\t').Append(n).Append('\n');
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        public static StockIndex Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var s = new StockIndex();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int t = line.IndexOf('\t');
                // Only the first tab splits the line. Lines with no tab, or with an empty key, are
                // ignored.
                if (t > 0) s.Add(line.Substring(0, t), line.Substring(t + 1));
            }
            return s;
        }

        public List<string> Lookup(long size, byte[] head4k)
        {
            List<string> l;
            // This returns the stored list itself, so changing it changes the index.
            return _byKey.TryGetValue(Key(size, head4k), out l) ? l : null;
        }

        public bool HasName(string name) { return _names.Contains(Scanner.NormalizePath(name)); }
    }
}
