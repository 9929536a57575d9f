using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MdxCheck
{
    /// <summary>
    /// 自更新。更新源 = config.ini 的 update=（https 地址或本地路径；明文 http 只认本机地址），指向一份清单：
    ///   version=1.0.8
    ///   url=MapCleaner.exe      （相对清单所在位置，或完整地址）
    ///   sha1=新 exe 的 SHA-1
    /// 应用：下载 → 校验 SHA-1 → 正在运行的 exe 改名为 .old → 新 exe 放回原位；下次启动删掉 .old。
    /// 检查结论（退出码）：0 = 已是最新，1 = 有新版本，2 = 检查失败 / 没配置更新源。
    /// </summary>
    internal static class Updater
    {
        internal sealed class Manifest { public Version Version; public Uri Url; public string Sha1 = ""; }

        static string Exe { get { return Application.ExecutablePath; } }
        static string OldFile { get { return Exe + ".old"; } }
        static Version Current { get { return Norm(typeof(Updater).Assembly.GetName().Version); } }
        static Version Norm(Version v) { return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)); }
        static string V(Version v) { return v.ToString(v.Revision == 0 ? 3 : 4); }
        /// <summary>
        /// A null or empty argument falls back to update= in config.ini.
        /// </summary>
        static string Source(string s) { return string.IsNullOrEmpty(s) ? Cfg.Get("update", "") : s; }

        public static void CleanupOldFiles() { try { if (File.Exists(OldFile)) File.Delete(OldFile); } catch { } }

        static byte[] Fetch(Uri u)
        {
            // Both the manifest and the download go through here. Plain http is accepted only for
            // loopback; https and file paths pass.
            if (u.Scheme == Uri.UriSchemeHttp && !u.IsLoopback) throw new InvalidDataException("明文 http 不安全，更新源和下载地址要用 https 或本地路径：" + u);
            using (var wc = new WebClient()) return wc.DownloadData(u);
        }

        // 读清单；读不到 / 缺项抛异常
        static Manifest Load(string source)
        {
            Uri u;
            // A source that is not an absolute URI is taken as a local path relative to the
            // current directory.
            if (!Uri.TryCreate(source, UriKind.Absolute, out u)) u = new Uri(Path.GetFullPath(source));
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in Encoding.UTF8.GetString(Fetch(u)).Split('\r', '\n'))
            {
                int i = line.IndexOf('=');
                // The line is split at the first '='. A repeated key overwrites the earlier one,
                // and a line starting with '=' is skipped.
                if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            string v, url, sha;
            if (!kv.TryGetValue("version", out v) || !kv.TryGetValue("url", out url) || !kv.TryGetValue("sha1", out sha))
                throw new InvalidDataException("清单缺 version / url / sha1");
            // The url is resolved against the manifest's own URI, so an absolute url replaces it.
            // A bad version string throws here.
            return new Manifest { Version = Norm(new Version(v)), Url = new Uri(u, url), Sha1 = sha.ToLowerInvariant() };
        }

        // 下载并校验 SHA-1；不符返回 null
        static byte[] Download(Manifest m, out string err)
        {
            err = "";
            byte[] d;
            try { d = Fetch(m.Url); }
            catch (Exception e) { err = "下载失败：" + m.Url + " → " + e.Message; return null; }
            var h = StockIndex.Sha1(d);
            // The SHA-1 is compared as an exact string. Both sides are lowercase hex because the
            // manifest value was lowercased when it was loaded.
            if (h == m.Sha1) return d;
            err = "SHA-1 不符（清单 " + m.Sha1 + "，下载到的 " + h + "），拒绝更新";
            return null;
        }

        // 正在运行的 exe 挪成 .old，新 exe 放到原位
        static bool Put(byte[] data, out string err)
        {
            err = "";
            try
            {
                // The running exe is moved aside rather than overwritten. CleanupOldFiles deletes
                // the .old copy on the next start.
                if (File.Exists(OldFile)) File.Delete(OldFile);
                File.Move(Exe, OldFile);
                try { File.WriteAllBytes(Exe, data); }
                catch { File.Move(OldFile, Exe); throw; }
                return true;
            }
            catch (Exception e) { err = e.Message; return false; }
        }

        public static int CheckInteractively(string source)
        {
            source = Source(source);
            Console.WriteLine("当前版本：" + V(Current));
            if (source.Length == 0) { Console.WriteLine("没配置更新源（config.ini 的 update=），不检查"); return 2; }
            Manifest m;
            try { m = Load(source); }
            catch (Exception e) { Console.WriteLine("检查失败：" + source + " → " + e.Message); return 2; }
            Console.WriteLine("最新版本：" + V(m.Version));
            // Only a strictly newer version counts. An older manifest reports "up to date".
            if (m.Version > Current) { Console.WriteLine("结论：有新版本"); return 1; }
            Console.WriteLine("结论：已是最新"); return 0;
        }

        public static int SelfTest(string source, bool apply)
        {
            source = Source(source);
            Console.WriteLine("① 更新源：" + (source.Length == 0 ? "（没配置 config.ini 的 update=）" : source));
            if (source.Length == 0) return 2;
            Manifest m;
            try { m = Load(source); }
            catch (Exception e) { Console.WriteLine("② 读清单失败：" + e.Message); return 2; }
            Console.WriteLine("② 清单：版本 " + V(m.Version) + "，文件 " + m.Url + "，SHA-1 " + m.Sha1);
            bool newer = m.Version > Current;
            Console.WriteLine("③ 当前版本 " + V(Current) + (newer ? "：有新版本" : "：已是最新，不用更新"));
            if (!newer) return 0;
            string err;
            var data = Download(m, out err);
            if (data == null) { Console.WriteLine("④ " + err); return 2; }
            Console.WriteLine("④ 下载 " + data.Length + " 字节，SHA-1 校验通过");
            // Without --apply, the file is still downloaded and its hash checked, but nothing is
            // replaced.
            if (!apply) { Console.WriteLine("⑤ 没加 --apply，不替换"); return 0; }
            if (!Put(data, out err)) { Console.WriteLine("⑤ 替换失败：" + err); return 2; }
            Console.WriteLine("⑤ 已替换 " + Exe + "（旧文件 " + OldFile + " 下次启动时删除）");
            return 0;
        }

        // ---------------- 界面：后台检查，发现新版本就在窗口上问一句
        static Manifest _found;
        static Form _form;
        static string[] _args = new string[0];
        /// <summary>
        /// 0 or 1. Set once through Interlocked, so the prompt appears at most once even if the
        /// check and Shown race.
        /// </summary>
        static int _offered;

        public static void StartBackgroundCheck(string[] args)
        {
            _args = args;
            var src = Source(null);
            if (src.Length == 0) return;
            new Thread(() =>
            {
                // _found is set before Offer is called, so a later Shown event also sees it. All
                // errors in the background check are silent.
                try { var m = Load(src); if (m.Version > Current) { _found = m; Offer(); } } catch { }
            }) { IsBackground = true }.Start();
        }

        public static void AttachToForm(Form f) { _form = f; f.Shown += (s, e) => Offer(); }

        // 检查结果和窗口都就绪后才问（两边谁后到谁触发）
        static void Offer()
        {
            var f = _form; var m = _found;
            // BeginInvoke needs a window handle. If either side is not ready, the side that
            // arrives later calls Offer again.
            if (f == null || m == null || !f.IsHandleCreated) return;
            if (Interlocked.Exchange(ref _offered, 1) == 1) return;
            // The prompt runs on the UI thread, not on the checking thread.
            f.BeginInvoke((Action)(() =>
            {
                f.Text += "（有新版本 " + V(m.Version) + "）";
                if (MessageBox.Show(f, "发现新版本 " + V(m.Version) + "（当前 " + V(Current) + "）。现在更新并重启吗？",
                        "地图资源清理器", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                string err;
                var data = Download(m, out err);
                if (data == null || !Put(data, out err))
                { MessageBox.Show(f, "更新失败：" + err, "地图资源清理器", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // Restarts with the same arguments, each wrapped in double quotes, then exits so
                // the new exe takes over.
                Process.Start(Exe, string.Join(" ", _args.Select(a => "\"" + a + "\"").ToArray()));
                Application.Exit();
            }));
        }
    }
}
