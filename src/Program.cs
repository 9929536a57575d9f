/*
 * Entry point that picks a mode from the command line. Update checks and the update self-test are
 * handled first. No arguments, or a first argument naming an existing file or folder, opens the
 * window; any other first argument selects a console command by name. Console modes attach to the
 * parent console and swap Console.Out for the writer from ConOut before printing. Scan, clean and
 * dupes share one path (whitelist and stock index, then Scanner.Run, then the report). Commands
 * return 0 on success, 1 on failure and 2 on missing arguments as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MdxCheck
{
    internal static class Program
    {
        /// <summary>
        /// Passing -1 attaches to the parent process's console, so this windowed exe can print into
        /// the terminal that started it; callers ignore any error, which only leaves output unseen.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);

        // 命令行输出直接按控制台输出代码页写，取不到时退回 Console.OutputEncoding。
        [DllImport("kernel32.dll")] private static extern int GetConsoleOutputCP();

        private static StreamWriter ConOut()
        {
            // Zero means no code page; it stays 0 if the call throws, which sends the next step to
            // the fallback.
            int cp = 0; try { cp = GetConsoleOutputCP(); } catch { }
            Encoding enc;
            try { enc = cp > 0 ? Encoding.GetEncoding(cp) : Console.OutputEncoding; } catch { enc = Console.OutputEncoding; }
            // AutoFlush writes each line at once, so progress shows during long scans and nothing
            // is lost when a command returns without closing the writer.
            return new StreamWriter(Console.OpenStandardOutput(), enc) { AutoFlush = true };
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Saved before anything else because RunGui reads this field for the --no-update flag
            // and hands it to the background update check.
            _rawArgs = args;
            // 在最顶部安装 Storm 插桩，覆盖后面所有路径（GUI 加载地图 / --clean / --scan 等）。
            StormBridge.Install();
            // 剔除上次自更新留下的旧文件。
            Updater.CleanupOldFiles();
            // Flag matches case-insensitively at any position, so these update modes win over the
            // positional dispatch below.
            if (Flag(args, "--check-update") || Flag(args, "--检查更新")) // 只给结论，不开界面
            {
                try { AttachConsole(-1); } catch { }
                try { Console.SetOut(ConOut()); } catch { }
                Environment.ExitCode = Updater.CheckInteractively(null);
                return;
            }
            // UpdArg gives null when the option is absent and an empty string when it has no
            // value; the empty case reaches SelfTest as null.
            string selfTest = UpdArg(args, "--更新自测");
            if (selfTest != null) // 本地自测
            {
                try { AttachConsole(-1); } catch { }
                try { Console.SetOut(ConOut()); } catch { }
                Environment.ExitCode = Updater.SelfTest(selfTest.Length == 0 ? null : selfTest,
                                                        Flag(args, "--apply"));
                return;
            }
            // 默认运行 GUI（双击 exe、或直接拖地图到 exe 图标都走这里）
            if (args.Length == 0) { RunGui(""); return; }
            string first = args[0];
            // A dash-prefixed first argument is always read as an option, even if a file of that
            // name exists; any other existing path opens the window with it, which covers dropping
            // a map onto the exe.
            if (!first.StartsWith("-") && (File.Exists(first) || Directory.Exists(first)))
            { RunGui(first); return; }
            try { AttachConsole(-1); } catch { }
            try { Console.SetOut(ConOut()); } catch { }
            // Matching ignores case, so --SCAN picks CmdScan; an unknown mode falls through to the
            // usage text and leaves the exit code at 0.
            string mode = first.ToLowerInvariant();
            if (mode == "--scan")   { Environment.ExitCode = CmdScan(args);  return; }
            if (mode == "--clean")  { Environment.ExitCode = CmdClean(args); return; }
            if (mode == "--buildstock") { Environment.ExitCode = CmdBuildStock(args); return; }
            if (mode == "--hash")       { Environment.ExitCode = CmdHash(args); return; }
            if (mode == "--dupes")      { Environment.ExitCode = CmdDupes(args); return; }
            if (mode == "--mdxinfo")    { Environment.ExitCode = CmdMdxInfo(args); return; }
            if (mode == "--settex")     { Environment.ExitCode = CmdSetTex(args); return; }
            if (mode == "--uibounds")   // 诊断：构造主窗体后逐控件打印几何
            {
                Application.EnableVisualStyles();
                // Showing the form and pumping messages once lets layout run, so the dumped bounds
                // are real; with no message loop, the program ends right after the dump.
                var probe = new MainForm(""); probe.Show(); Application.DoEvents();
                Dump(probe, 0);
                return;
            }
            Console.WriteLine("用法：");
            Console.WriteLine("  资源清理器                                  打开界面");
            Console.WriteLine("  资源清理器 <地图.w3x>                       打开界面并载入该地图");
            Console.WriteLine("  --scan  <地图.w3x> [--whitelist <ini>] [--csv <out.csv>] [--quiet]");
            Console.WriteLine("  --clean <地图.w3x> [输出.w3x] [--unused|--delete <名单.txt>] [--whitelist <ini>] [--w2l <w2l.exe>] [--keep-lni]");
            Console.WriteLine("  --buildstock <索引.idx> [<游戏.mpq>…]     建/更新「游戏自带素材索引」（默认扫 E:\\Warcraft III Frozen Throne\\*.mpq）");
        }

        /// <summary>
        /// Prints the control tree depth-first with two spaces of indent per level; text longer
        /// than 18 characters is cut to its first 18, and null text prints as empty.
        /// </summary>
        private static void Dump(Control c, int depth)
        {
            string pad = new string(' ', depth * 2);
            Console.WriteLine("{0}{1} dock={2} bounds=({3},{4},{5}x{6}) text={7}", pad,
                c.GetType().Name, c.Dock, c.Left, c.Top, c.Width, c.Height, (c.Text ?? "").Length > 18 ? (c.Text ?? "").Substring(0, 18) : (c.Text ?? ""));
            foreach (Control x in c.Controls) Dump(x, depth + 1);
        }

        /// <summary>取 --key 的值；只给 --key 不跟值 → ""；没给 → null。</summary>
        private static string UpdArg(string[] a, string key)
        {
            // The first matching token wins. An exact match takes the next token unless it starts
            // with a dash, so "--更新自测 --apply" yields "" rather than "--apply". The "--key=value"
            // form returns everything after the equals sign. Both forms compare case-sensitively,
            // unlike Flag and Arg.
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == key)
                    return (i + 1 < a.Length && !a[i + 1].StartsWith("-")) ? a[i + 1] : "";
                if (a[i].StartsWith(key + "=", StringComparison.Ordinal))
                    return a[i].Substring(key.Length + 1);
            }
            return null;
        }

        private static string[] _rawArgs = new string[0];

        private static void RunGui(string mapPath)
        {
            // Visual styles and the text rendering default must be set before any window exists,
            // so they and UiScale.Init come before MainForm is built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UiScale.Init();
            try
            {
                var f = new MainForm(mapPath);
                // --no-update skips both the background check and hooking it to the form.
                if (!Flag(_rawArgs, "--no-update"))
                {
                    Updater.StartBackgroundCheck(_rawArgs);
                    Updater.AttachToForm(f);
                }
                Application.Run(f);
            }
            catch (Exception ex)
            {
                // A failure while building or running the form is written with its full stack
                // trace to last_error.txt in Cfg.Dir. A failed write is ignored, so the message
                // box still appears.
                var logPath = Path.Combine(Cfg.Dir, "last_error.txt");
                try { File.WriteAllText(logPath, DateTime.Now + "\r\n" + ex, new UTF8Encoding(false)); } catch { }
                MessageBox.Show("启动/运行出错：\r\n\r\n" + ex.Message + "\r\n\r\n详细信息已写入：\r\n" + logPath,
                    "地图资源清理器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the token after the first case-insensitive match. The loop stops before the last
        /// token, so a key given last with no value yields def. The next token is taken even when
        /// it starts with a dash, so "--csv --quiet" gives "--quiet".
        /// </summary>
        private static string Arg(string[] a, string key, string def)
        {
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i].Equals(key, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return def;
        }
        private static bool Flag(string[] a, string key) { return a.Any(x => x.Equals(key, StringComparison.OrdinalIgnoreCase)); }

        private static int CmdScan(string[] args)
        {
            // The map path must be the second token; the options after it may come in any order.
            if (args.Length < 2) { Console.WriteLine("--scan 需要地图路径"); return 2; }
            string map = args[1];
            var wl = LoadWhitelist(Arg(args, "--whitelist", ""));
            bool quiet = Flag(args, "--quiet");
            Console.WriteLine("扫描：" + map);
            var stock = LoadStock(Arg(args, "--stock", ""));   // 游戏自带素材索引
            // Quiet passes a null progress callback to Scanner.Run and also turns off the detailed
            // lists in PrintReport.
            var rep = Scanner.Run(map, wl, stock, quiet ? (Action<string>)null : (s => Console.WriteLine("  " + s)));
            if (!rep.Ok) { Console.WriteLine("失败：" + rep.Error); return 1; }
            PrintReport(rep, !quiet);
            string csv = Arg(args, "--csv", "");
            // The CSV is only written after a successful scan, and only when --csv has a value.
            if (csv.Length > 0) { ExportCsv(rep, csv); Console.WriteLine("已导出 CSV：" + csv); }
            return 0;
        }

        // 流程诊断用：--hash <文件> 打印这个文件的「字节数|SHA-1」
        private static int CmdHash(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("--hash 需要文件路径"); return 2; }
            byte[] all = File.ReadAllBytes(args[1]);
            // Only the first 4096 bytes, or the whole file if it is shorter, go to StockIndex.Key
            // along with the full length; the printed hash is the second '|'-separated field of
            // that key.
            int n = Math.Min(all.Length, 4096); byte[] head = new byte[n]; Array.Copy(all, head, n);
            Console.WriteLine(all.Length + "|" + StockIndex.Key(all.Length, head).Split('|')[1]);
            return 0;
        }

        /// <summary>读游戏自带素材索引：显式路径参数 > 配置项 stock > {程序目录}\stock.idx；没有就返回 null（反查不启用）。</summary>
        internal static StockIndex LoadStock(string p)
        {
            if (string.IsNullOrEmpty(p)) p = Cfg.Get("stock", Path.Combine(Cfg.Dir, "stock.idx"));
            // A null index is returned unchanged; every caller here passes it straight to
            // Scanner.Run.
            var s = StockIndex.Load(p);
            Console.WriteLine("游戏素材索引：" + p + (s == null ? "（没有，跳过无名块反查）" : "（" + s.Names + " 项）"));
            return s;
        }

        private static int CmdBuildStock(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("--buildstock 需要输出索引路径，例如 stock.idx"); return 2; }
            string outPath = args[1];
            var mpqs = new List<string>();
            // Every token after the output path is taken as an archive path, including
            // dash-prefixed ones.
            for (int i = 2; i < args.Length; i++) mpqs.Add(args[i]);
            // With no archives given, four archive names are tried in one fixed install folder,
            // then one archive in each of two other fixed folders; existing files are kept in that
            // order.
            if (mpqs.Count == 0)
            {
                string[] names = { "war3.mpq", "War3x.mpq", "War3xLocal.mpq", "war3patch.mpq" };
                foreach (string n in names)
                {
                    string p = Path.Combine(@"E:\Warcraft III Frozen Throne", n);
                    if (File.Exists(p)) mpqs.Add(p);
                }
                foreach (string p in new[] { @"D:\Warcraft III\war3.mpq", @"E:\Warcraft III\war3.mpq" })
                    if (File.Exists(p)) mpqs.Add(p);
            }
            if (mpqs.Count == 0) { Console.WriteLine("没找到游戏 mpq，请手动传路径"); return 1; }
            Console.WriteLine("建索引：" + mpqs.Count + " 个 mpq");
            var idx = new StockIndex();
            // All archives go into one index in list order before a single save.
            foreach (string m in mpqs) idx.AddArchive(m, s => Console.WriteLine("  " + s));
            idx.Save(outPath);
            // The size is whole KB, truncated, so a 2047-byte index prints as 1 KB.
            Console.WriteLine("完成 → " + outPath + "（" + idx.Names + " 项，" + (new FileInfo(outPath).Length / 1024) + " KB）");
            return 0;
        }

        private static Whitelist LoadWhitelist(string p)
        {
            if (string.IsNullOrEmpty(p)) p = Cfg.WhitelistPath;
            var w = Whitelist.Load(p);
            // A count of zero is reported as a missing or empty file, because both cases look the
            // same here.
            Console.WriteLine("白名单：" + p + "（" + w.Count + " 条" + (w.Count == 0 ? "，文件不存在或为空" : "") + "）");
            return w;
        }

        /// <summary>
        /// The summary and notes always print; with detail off the method stops there. Unused items
        /// are listed largest first, and the used sample shows at most 25 in report order.
        /// </summary>
        private static void PrintReport(CleanReport rep, bool detail)
        {
            Console.WriteLine();
            Console.WriteLine("包内块数 " + rep.BlockCount + "｜资源（模型/贴图）" + rep.Assets.Count(a => !a.Unnamed)
                + " 个｜无名块 " + rep.UnnamedCount);
            Console.WriteLine("判定：已使用 " + rep.CountUsed + "｜存疑 " + rep.CountWeak + "｜固定路径 " + rep.CountFixed
                + "｜白名单 " + rep.CountWhitelisted + "｜无法判定 " + rep.CountUnnamed
                + "｜未使用 " + rep.CountUnused + "（可省 " + Cleaner.Fmt(rep.BytesUnused) + "）");
            foreach (var n in rep.Notes) Console.WriteLine("注：" + n);
            if (!detail) return;
            Console.WriteLine();
            Console.WriteLine("---- 未使用（可删）----");
            foreach (var a in rep.Assets.Where(x => x.State == AssetState.Unused).OrderByDescending(x => x.Size))
                Console.WriteLine(string.Format("  {0,10}  {1,-6}  {2}", Cleaner.Fmt(a.Size), a.Kind, a.Name));
            Console.WriteLine();
            Console.WriteLine("---- 存疑（默认不删）----");
            foreach (var a in rep.Assets.Where(x => x.State == AssetState.Weak))
                Console.WriteLine("  " + a.Kind + "  " + a.Name + "  ← " + a.RefText + "  " + a.Note);
            Console.WriteLine();
            Console.WriteLine("---- 固定路径（导入到游戏自带路径，默认保留）----");
            foreach (var a in rep.Assets.Where(x => x.State == AssetState.Fixed))
                Console.WriteLine("  " + a.Kind + "  " + a.Name);
            Console.WriteLine();
            Console.WriteLine("---- 白名单保护 ----");
            foreach (var a in rep.Assets.Where(x => x.State == AssetState.Whitelisted))
                Console.WriteLine("  " + a.Name + "  " + a.Note);
            Console.WriteLine();
            Console.WriteLine("---- 命中样例（前 25 个已使用）----");
            foreach (var a in rep.Assets.Where(x => x.State == AssetState.Used).Take(25))
                Console.WriteLine("  " + a.Kind + "  " + a.Name + "  ← " + a.RefText);
        }

        private static void ExportCsv(CleanReport rep, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("状态,类型,大小(字节),包内路径,引用来源,备注");
            // Rows sort by the numeric order of the state, then by name.
            foreach (var a in rep.Assets.OrderBy(x => x.State).ThenBy(x => x.Name))
                sb.AppendLine(string.Join(",", Q(a.StateText), Q(a.Kind), a.Size, Q(a.Name), Q(a.RefText), Q(a.Note)));
            // UTF-8 with a byte-order mark, so spreadsheet tools can detect the encoding of the
            // Chinese headers.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        /// <summary>
        /// Quotes every text field and doubles inner quotes, so a"b becomes "a""b"; null becomes
        /// "". Sizes are written unquoted.
        /// </summary>
        private static string Q(string s) { return s == null ? "\"\"" : "\"" + s.Replace("\"", "\"\"") + "\""; }

        private static int CmdSetTex(string[] args)
        {
            if (args.Length < 5) { Console.WriteLine("--settex <in.mdx> <旧路径> <新路径> <out.mdx>"); return 2; }
            // A single case-insensitive mapping from the old texture path to the new one is passed
            // to MdxTex.Replace.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            map[args[2]] = args[3];
            byte[] ndata = File.ReadAllBytes(args[1]);
            int n; string note;
            byte[] o = MdxTex.Replace(ndata, map, out n, out note);
            // A null result means the rewrite failed, and note carries the reason.
            if (o == null) { Console.WriteLine("改写失败：" + note); return 1; }
            File.WriteAllBytes(args[4], o);
            // The output is read back by both MdxTex.ReadTextures and MdxModel.Parse, so the two
            // texture counts can be compared.
            string info2; var t2 = MdxTex.ReadTextures(o, out info2);
            var m2 = MdxModel.Parse(o);
            Console.WriteLine("替换 " + n + " 处；大小 " + ndata.Length + "→" + o.Length + " 字节（应该一样）；改写后贴图 " + t2.Count + " 张，解析得 " + m2.Textures.Count + " 张，内部名 " + m2.Name);
            foreach (var p in t2) Console.WriteLine("    " + p);
            // Exit code 1 when nothing was replaced, even though the output file has already been
            // written.
            return n > 0 ? 0 : 1;
        }

        private static int CmdMdxInfo(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("--mdxinfo 需要 .mdx 路径"); return 2; }
            byte[] b = File.ReadAllBytes(args[1]);
            // Any message from the reader comes back in info and is printed in parentheses only
            // when it is not empty.
            string info; var texs = MdxTex.ReadTextures(b, out info);
            var m = MdxModel.Parse(b);
            Console.WriteLine(args[1] + "\n  内部名：" + m.Name + "  版本 " + m.Version + "  大小 " + b.Length + " 字节");
            Console.WriteLine("  TEXS 贴图 " + texs.Count + " 张：" + (info.Length > 0 ? "（" + info + "）" : ""));
            foreach (var p in texs) Console.WriteLine("    " + p);
            return 0;
        }

        private static int CmdDupes(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("--dupes 需要地图路径"); return 2; }
            string map = args[1];
            var wl = LoadWhitelist(Arg(args, "--whitelist", ""));
            // Always uses the default stock index; there is no --stock option for this command.
            var stock = LoadStock("");
            var rep = Scanner.Run(map, wl, stock, null);
            if (!rep.Ok) { Console.WriteLine("扫描失败：" + rep.Error); return 1; }
            // The archive is opened separately to read file contents, and the finally block closes
            // it even if grouping throws.
            MpqArchive ar = MpqArchive.Open(map);
            if (ar == null) { Console.WriteLine("打不开地图包：" + MpqArchive.LastError); return 1; }
            var groups = new List<List<Asset>>();
            long scanned = 0;
            try
            {
                // Candidates are named, unencrypted assets of at least 64 bytes. Grouping by size
                // first means only files of equal length are hashed, and a size with a single file
                // is skipped.
                foreach (var byLen in rep.Assets.Where(a => !a.Unnamed && !a.Encrypted && a.Size >= 64).GroupBy(a => a.Size))
                {
                    if (byLen.Count() < 2) continue;
                    var byHash = new Dictionary<string, List<Asset>>(StringComparer.Ordinal);
                    foreach (var a in byLen)
                    {
                        // Files that throw or return null are skipped and never join a group.
                        byte[] d = null; try { d = ar.Read(a.Name, out _); } catch { }
                        if (d == null) continue;
                        scanned += d.Length;
                        string h = StockIndex.Sha1(d);
                        List<Asset> l; if (!byHash.TryGetValue(h, out l)) { l = new List<Asset>(); byHash[h] = l; }
                        l.Add(a);
                    }
                    // Only hash buckets with two or more members become duplicate groups.
                    foreach (var kv in byHash)
                        if (kv.Value.Count > 1) groups.Add(kv.Value);
                }
            }
            finally { ar.Close(); }
            long extra = 0, saved = 0, weakn = 0;
            var csv = new StringBuilder(); csv.AppendLine("类型,大小(字节),成员数,保留(建议),保留判定,可删的重复项,全部成员");
            foreach (var g in groups.OrderByDescending(x => x[0].Size))
            {
                // Prefers a member that is Used, Whitelisted or Fixed (true sorts first when
                // descending), then the shortest name; an Unused "a.blp" and a Used "dir\a.blp"
                // keep "dir\a.blp".
                var keep = g.OrderByDescending(x => x.State == AssetState.Used || x.State == AssetState.Whitelisted || x.State == AssetState.Fixed).ThenBy(x => x.Name.Length).First();
                var rest = g.Where(x => x != keep).ToList();
                // All members share one size, so the saving is keep.Size times the other members:
                // three copies of a 10 KB file add 2 to extra and 20 KB to saved.
                extra += rest.Count; saved += keep.Size * rest.Count;
                // Counts Weak members across the whole group, including the kept one.
                weakn += g.Count(x => x.State == AssetState.Weak);
                Console.WriteLine(string.Format("  {0}  {1,9}  ×{2}  留[{3}]（{4}）  可删 {5} 个：{6}",
                    keep.Kind, Cleaner.Fmt(keep.Size), g.Count, keep.Name, keep.StateText, rest.Count,
                    string.Join("、", rest.Select(x => x.Name + "(" + x.StateText + ")").ToArray())));
                csv.AppendLine(string.Join(",", Q(keep.Kind), keep.Size, g.Count, Q(keep.Name), Q(keep.StateText),
                    Q(string.Join(" | ", rest.Select(x => x.Name).ToArray())),
                    Q(string.Join(" | ", g.Select(x => x.Name + "(" + x.StateText + ")").ToArray()))));
            }
            string csvPath = Arg(args, "--csv", "");
            // The CSV rows are always built, but the file is written only when --csv has a value.
            if (csvPath.Length > 0) File.WriteAllText(csvPath, csv.ToString(), new UTF8Encoding(true));
            Console.WriteLine();
            Console.WriteLine("内容完全相同的组：" + groups.Count + " 组；可省 " + extra + " 个文件 / " + Cleaner.Fmt(saved) + "（其中「存疑」" + weakn + " 个）");
            Console.WriteLine("注意：这里只算「整文件字节完全相同」；同名不同图、或同一张图不同编码（BLP/TGA、不同 JPEG 质量）不算在内。");
            return 0;
        }

        private static int CmdClean(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("--clean 需要 <地图.w3x> [输出.w3x]（省略输出＝在源地图所在文件夹生成 _已清理副本.w3x，源图保留）"); return 2; }
            string map = args[1];
            // A third token is the output path unless it starts with a dash; otherwise
            // Cleaner.CopyPathFor derives one from the map path.
            string outp = args.Length >= 3 && !args[2].StartsWith("-") ? args[2] : Cleaner.CopyPathFor(map);   // 绝不默认覆盖源文件
            // Both paths are made full and compared ignoring case, so a relative or differently
            // cased spelling of the source is also refused.
            if (string.Equals(Path.GetFullPath(outp), Path.GetFullPath(map), StringComparison.OrdinalIgnoreCase))
            { Console.WriteLine("[错误] 输出不能覆盖源地图（源图必须保留）；换个名字，或省略输出参数自动生成副本。"); return 2; }
            var wl = LoadWhitelist(Arg(args, "--whitelist", ""));
            var deleteNames = new List<string>();
            string dlist = Arg(args, "--delete", "");
            if (dlist.Length > 0)
            {
                // Each line is trimmed of whitespace and then of surrounding quotes; blank lines
                // and lines starting with # are skipped. No scan runs in this mode, so the listed
                // names are deleted as given.
                foreach (var line in File.ReadAllLines(dlist, Encoding.UTF8))
                {
                    string name = line.Trim().Trim('"');
                    if (name.Length > 0 && !name.StartsWith("#")) deleteNames.Add(name);
                }
            }
            else
            {
                Console.WriteLine("判定未使用项…");
                var rep = Scanner.Run(map, wl, LoadStock(""), s => Console.WriteLine("  " + s));
                if (!rep.Ok) { Console.WriteLine("失败：" + rep.Error); return 1; }
                // Only the report's Deletable items are queued for removal.
                foreach (var a in rep.Deletable) deleteNames.Add(a.Name);
                Console.WriteLine("未使用 " + rep.CountUnused + " 项，将全部删除（省 " + Cleaner.Fmt(rep.BytesUnused) + "）");
            }
            // The w2l path comes from --w2l, then the "w2l" config value, then Cfg.GuessW2l when
            // both are empty.
            string w2l = Arg(args, "--w2l", Cfg.Get("w2l", ""));
            if (string.IsNullOrEmpty(w2l)) w2l = Cfg.GuessW2l();
            var res = Cleaner.Run(new CleanOptions
            {
                MapPath = map, OutPath = outp, W2lPath = w2l,
                DeleteNames = deleteNames, KeepLni = Flag(args, "--keep-lni"),
                Log = s => Console.WriteLine("  " + s),
            });
            if (!res.Ok) { Console.WriteLine("清理失败：" + res.Error); return 1; }
            Console.WriteLine("完成 → " + res.OutPath + "（删了 " + res.Removed + " 个文件）");
            return 0;
        }
    }
}
