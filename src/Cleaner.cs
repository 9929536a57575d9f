/*
 * Produces a cleaned copy of a map archive by calling the external w2l converter. Run checks its
 * inputs and copies the map into a new temp work directory. It converts that copy to an lni
 * project, deletes the listed files under resource and removes matching imp.ini lines. It then
 * packs the project back to obj format, checks that the result opens and contains war3map.j, and
 * copies it to OutPath. A failing step returns a CleanResult with Error set and Ok false, and
 * exceptions are caught and returned the same way. Cfg keeps a lazily loaded key=value file beside
 * the executable, and CopyPathFor picks an output name that does not clash with existing files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MdxCheck
{
    /// <summary>
    /// 一键清理：w2l 转 Lni → 删选中的资源文件 → w2l 打回 obj 格式 .w3x。
    /// 源图只复制到临时目录再转换，绝不写源图；结果复制到输出路径。
    /// </summary>
    internal sealed class CleanOptions
    {
        public string MapPath = "";          // 源 .w3x
        public string OutPath = "";          // 输出（另存为）
        public List<string> DeleteNames = new List<string>(); // 要删的资源（包内路径，不带开头斜杠）
        public string W2lPath = "";          // w2l.exe
        public bool KeepLni = false;         // 完工后保留临时 lni 工程目录
        /// <summary>
        /// The default is a no-op, so Run can call the logger without checking for null.
        /// </summary>
        public Action<string> Log = s => { }; // 进度日志
    }

    internal sealed class CleanResult
    {
        /// <summary>
        /// Set to true only after the packed map has passed the check and been copied to OutPath.
        /// </summary>
        public bool Ok = false;
        public string Error = "";
        public int Removed = 0;
        public string OutPath = "";
        public string WorkDir = "";
    }

    internal static class Cleaner
    {
        public static CleanResult Run(CleanOptions o)
        {
            var r = new CleanResult();
            var log = o.Log;
            try
            {
                // All three checks run before any directory is created, so a bad configuration
                // leaves nothing behind in Temp.
                if (!File.Exists(o.MapPath)) { r.Error = "找不到地图：" + o.MapPath; return r; }
                if (string.IsNullOrEmpty(o.W2lPath) || !File.Exists(o.W2lPath))
                { r.Error = "没配置 w2l.exe（w3x2lni 的转换器）。请在设置里指定，例如：\n" +
                            "D:\\地图制作\\w3x2lni_zhCN_v2.7.3\\w2l.exe"; return r; }
                if (string.IsNullOrEmpty(o.OutPath)) { r.Error = "没指定输出文件"; return r; }

                // ---------- 工作目录（放在 Temp，不污染原图目录）----------
                var work = Path.Combine(Path.GetTempPath(),
                                        "MapClean_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // The "N" GUID format is 32 hex digits with no hyphens, and the name keeps the
                // first eight of them.
                Directory.CreateDirectory(work);
                r.WorkDir = work;

                var copyName = Path.GetFileName(o.MapPath);
                var copyPath = Path.Combine(work, copyName);
                log("复制地图到临时目录…");
                // Only this copy is handed to w2l, so the source map is never opened for writing.
                File.Copy(o.MapPath, copyPath, true);

                // ---------- w2l 转成 Lni 工程 ----------
                log("① w2l " + copyName + " lni（转换中，大图要等一会儿）…");
                if (!RunW2l(o, work, "lni", copyPath, log)) { r.Error = "w2l 转 Lni 失败"; return r; }

                // w2l 的 lni 输出目录：<work>\<基名>
                var stem = Path.GetFileNameWithoutExtension(o.MapPath);
                // The stem comes from the source path, which matches the copy's name because the
                // copy keeps the same file name.
                var lni = Path.Combine(work, stem);
                if (!Directory.Exists(lni)) { r.Error = "没找到 Lni 目录：" + lni; return r; }

                // ---------- 按清单删 resource ----------
                var resRoot = Path.Combine(lni, "resource");
                // Keys are paths relative to resource, with backslashes, compared
                // case-insensitively. This lets names from the delete list match regardless of
                // case or slash style.
                var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(resRoot))
                    foreach (var fp in Directory.EnumerateFiles(resRoot, "*", SearchOption.AllDirectories))
                        files[Rel(resRoot, fp)] = fp;

                int removed = 0;
                long saved = 0;
                foreach (var name in o.DeleteNames)
                {
                    // For example, "/units/foo.mdx" becomes "units\foo.mdx", which is the key
                    // shape that Rel produces.
                    var key = name.Replace('/', '\\').TrimStart('\\');
                    if (!files.TryGetValue(key, out var full)) { log("  （跳过，Lni 里没有）" + name); continue; }
                    try
                    {
                        // The length is read first because the file no longer exists after Delete.
                        saved += new FileInfo(full).Length;
                        File.Delete(full);
                        removed++;
                        // Removing the key means a name listed twice is logged as skipped the
                        // second time instead of being deleted again.
                        files.Remove(key);
                    }
                    catch (Exception ex) { log("  删不掉：" + name + " → " + ex.Message); }
                }
                log("② 已删除 " + removed + " 个文件（" + Fmt(saved) + "）");
                r.Removed = removed;

                // 同步 imp.ini：去掉已删除资源对应的导入条目。
                PruneImp(Path.Combine(lni, "table", "imp.ini"), o.DeleteNames, log);

                // ---------- w2l 打回 obj 格式 ----------
                log("③ w2l " + stem + " obj（重新打包）…");
                // The input is now the lni directory, not the map copy.
                if (!RunW2l(o, work, "obj", lni, log)) { r.Error = "w2l 打包失败"; return r; }

                // 产出在 work 下，文件名沿用原图名（<work>\<原图名>.w3x）
                var outW3x = Path.Combine(work, stem + ".w3x");
                // Expects <stem>.w3x in the work directory. Otherwise it accepts a .w3x only if
                // exactly one exists there, and treats zero or several as an error.
                if (!File.Exists(outW3x))
                {
                    // 兜底：找唯一的 .w3x
                    var any = Directory.GetFiles(work, "*.w3x");
                    if (any.Length == 1) outW3x = any[0];
                    else { r.Error = "没找到 w2l 打包出来的 .w3x"; return r; }
                }

                // ---------- 验收 ----------
                var check = MpqArchive.Open(outW3x);
                // A null from Open counts as failure, and LastError is reported as the reason.
                if (check == null) { r.Error = "打包出来的包打不开：" + MpqArchive.LastError; return r; }
                bool hasMain = check.Has("war3map.j");
                int blocks = check.BlockCount;
                check.Close();
                // This check runs before anything is written to OutPath, so a failed pack never
                // replaces an existing output file.
                if (!hasMain) { r.Error = "打包结果里没有 war3map.j，放弃（源图未受影响）"; return r; }

                // ---------- 出货 ----------
                var outDir = Path.GetDirectoryName(o.OutPath);
                // An empty directory part means OutPath is a bare file name, so no directory is
                // created.
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir)) Directory.CreateDirectory(outDir);
                File.Copy(outW3x, o.OutPath, true);
                log("④ 验收：war3map.j 在 ✓，包内块数 " + blocks + "，输出 " +
                    new FileInfo(o.OutPath).Length / 1024 / 1024 + " MB");
                r.OutPath = o.OutPath;
                r.Ok = true;

                // The work directory is removed only on success with KeepLni off, and errors
                // during removal are ignored. The early error returns above leave it in place.
                if (!o.KeepLni) { try { Directory.Delete(work, true); } catch { } r.WorkDir = ""; }
                else log("（保留 Lni 工程：" + lni + "）");
                return r;
            }
            catch (Exception ex) { r.Error = ex.ToString(); return r; }
        }

        /// <summary>
        /// Runs w2l as "&lt;format&gt; "&lt;input&gt;"" with the work directory as its current
        /// directory, logs the exit code and the end of its output, and reports success only for
        /// exit code 0.
        /// </summary>
        static bool RunW2l(CleanOptions o, string work, string format, string input, Action<string> log)
        {
            var psi = new ProcessStartInfo(o.W2lPath);
            psi.Arguments = " " + format + " \"" + input + "\"";
            psi.WorkingDirectory = work;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            try { psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8; } catch { }
            using (var p = Process.Start(psi))
            {
                var seTask = p.StandardError.ReadToEndAsync();   // 两路同时读，免得一路写满管道卡死
                var so = p.StandardOutput.ReadToEnd();
                var se = seTask.Result;
                p.WaitForExit();
                var tail = (so + " " + se).Trim();
                // Keeps only the last 400 characters of the combined output, and the log line
                // below flattens line breaks so it fits on one line.
                if (tail.Length > 400) tail = tail.Substring(tail.Length - 400);
                log("    w2l 退出码 " + p.ExitCode + (tail.Length > 0 ? "｜输出尾部：" + tail.Replace("\r", " ").Replace("\n", " ") : ""));
                return p.ExitCode == 0;
            }
        }

        /// <summary>
        /// Removes imp.ini lines whose path matches a deleted name, compared case-insensitively.
        /// Each line is trimmed, then loses a trailing comma and surrounding quotes, has doubled
        /// backslashes collapsed and forward slashes turned into backslashes. For example,
        /// "units\\foo.mdx", becomes units\foo.mdx. The file is rewritten as UTF-8 without BOM only
        /// if at least one line was dropped, and any failure is only logged.
        /// </summary>
        static void PruneImp(string impPath, List<string> names, Action<string> log)
        {
            if (!File.Exists(impPath)) return;
            try
            {
                var drop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in names)
                {
                    drop.Add(n);
                    drop.Add(n.Replace('\\', '/').Replace("//", "\\\\"));
                }
                var lines = File.ReadAllLines(impPath, Encoding.UTF8);
                var keep = new List<string>();
                int dropped = 0;
                foreach (var ln in lines)
                {
                    var s = ln.Trim().TrimEnd(',').Trim('"').Replace("\\\\", "\\").Replace('/', '\\');
                    if (drop.Contains(s)) { dropped++; continue; }
                    keep.Add(ln);
                }
                if (dropped > 0)
                {
                    File.WriteAllLines(impPath, keep.ToArray(), new UTF8Encoding(false));
                    log("③ 同步 table\\imp.ini：移出 " + dropped + " 条");
                }
            }
            catch (Exception ex) { log("  imp.ini 同步失败（不影响打包）：" + ex.Message); }
        }

        static string Rel(string root, string full)
        { var s = full.Length > root.Length ? full.Substring(root.Length) : full; return s.TrimStart('\\', '/').Replace('/', '\\'); }

        /// <summary>
        /// Divides by 1024 at most three times. For example, 1536 gives "1.5 KB", 1000 stays "1000
        /// B" and larger values stop at GB.
        /// </summary>
        internal static string Fmt(long bytes)
        {
            double b = bytes; string[] u = { "B", "KB", "MB", "GB" }; int i = 0;
            while (b >= 1024 && i < 3) { b /= 1024; i++; }
            return b.ToString(i == 0 ? "0" : "0.0") + " " + u[i];
        }

        // 源图旁写副本：地图名_已清理副本.w3x
        public static string CopyPathFor(string mapPath)
        {
            var dir = Path.GetDirectoryName(mapPath);
            var stem = Path.GetFileNameWithoutExtension(mapPath);
            // Strips an existing suffix first, so cleaning an already cleaned copy does not stack
            // suffixes.
            if (stem.EndsWith("_已清理副本", StringComparison.Ordinal)) stem = stem.Substring(0, stem.Length - "_已清理副本".Length);
            var p = Path.Combine(dir, stem + "_已清理副本.w3x");
            // If the name is taken, tries (2), (3) and so on until it finds a name that does not
            // exist yet.
            for (int i = 2; File.Exists(p); i++) p = Path.Combine(dir, stem + "_已清理副本(" + i + ").w3x");
            return p;
        }
    }

    // =====================================================================
    //  配置（config.ini）与 w2l 自动发现
    // =====================================================================
    internal static class Cfg
    {
        /// <summary>
        /// Stays null until the first Get or Set, which loads the file once.
        /// </summary>
        static Dictionary<string, string> _kv;

        public static string Dir => Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
        public static string ConfigPath => Path.Combine(Dir, "config.ini");
        public static string WhitelistPath => Path.Combine(Dir, "whiteList.ini");

        static void Load()
        {
            if (_kv != null) return;
            _kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(ConfigPath))
                    foreach (var line in File.ReadAllLines(ConfigPath, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        // Splits at the first '='. Lines with no '=' or that start with '=' are
                        // ignored, and a later duplicate key overwrites an earlier one.
                        if (i > 0) _kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
            }
            catch { }
        }
        /// <summary>
        /// An empty stored value counts as missing and returns def.
        /// </summary>
        public static string Get(string key, string def)
        { Load(); return _kv.TryGetValue(key, out var v) && v.Length > 0 ? v : def; }
        /// <summary>
        /// Each call rewrites the whole file from the dictionary, so unparsed lines and comments in
        /// config.ini are not kept. Write errors are ignored.
        /// </summary>
        public static void Set(string key, string val)
        { Load(); _kv[key] = val; Save(); }
        static void Save()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in _kv) sb.AppendLine(kv.Key + "=" + kv.Value);
                File.WriteAllText(ConfigPath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        // 试着猜一个常见位置（不会去扫盘，只看几个常见路径）
        public static string GuessW2l()
        {
            var cand = new List<string>
            {
                @"D:\地图制作\w3x2lni_zhCN_v2.7.3\w2l.exe",
                @"D:\地图制作\w3x2lni_zhCN_v2.5.2\w2l.exe",
                @"E:\Warcraft III Frozen Throne\w3x2lni_zhCN_v2.7.3\w2l.exe",
                @"E:\Warcraft III Frozen Throne\w3x2lni_zhCN_v2.5.2\w2l.exe",
            };
            // Checks a fixed list of candidates in order and returns the first one that exists, or
            // an empty string if none does.
            foreach (var c in cand) { try { if (File.Exists(c)) return c; } catch { } }
            return "";
        }
    }
}
