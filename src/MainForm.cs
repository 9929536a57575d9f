using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MdxCheck
{
    // 主窗体：选地图 → 扫描 → 勾选 → 清理出副本；选中贴图/模型行时预览
    internal sealed class MainForm : Form
    {
        internal readonly TextBox MapBox = new TextBox(), W2lBox = new TextBox();
        internal readonly TextBox LogBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 150 };
        internal readonly TextBox InfoBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 140 };
        internal readonly Button OpenBtn = Btn("打开…"), ScanBtn = Btn("扫描"), W2lBtn = Btn("浏览…"), CleanBtn = Btn("清理勾选项");
        internal readonly CheckBox KeepLni = new CheckBox { Text = "保留 Lni", Dock = DockStyle.Right, Width = 90 };
        internal readonly ListView List = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill };
        internal readonly PictureBox Preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        internal readonly Label Summary = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        internal CleanReport Report;     // 最近一次扫描结果
        /// <summary>
        /// Guards the single background job: Scan, Clean and AddToWhitelist return early while it
        /// is set. It is set and cleared on the UI thread.
        /// </summary>
        internal bool Busy;

        public MainForm(string mapPath)
        {
            // Only three parts of the assembly version are shown.
            Text = "地图资源清理器 v" + GetType().Assembly.GetName().Version.ToString(3);
            Size = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen;
            foreach (var c in new[] { "状态", "类型", "大小", "包内路径", "引用来源", "备注" }) List.Columns.Add(c, c == "包内路径" || c == "备注" ? 260 : 80);
            List.ContextMenuStrip = new ContextMenuStrip();
            List.ContextMenuStrip.Items.Add("加入白名单并重新扫描", null, (s, e) => AddToWhitelist());

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(List);
            split.Panel2.Controls.Add(Preview);
            split.Panel2.Controls.Add(InfoBox);
            // Docking lays out the last-added control first, so the fill split is added first to
            // take the space left by the bars, and the map row, added last, ends up topmost.
            Controls.Add(split);
            Controls.Add(LogBox);
            Controls.Add(Summary);
            Controls.Add(Row(W2lBox, Lbl("w2l："), W2lBtn, KeepLni, CleanBtn));
            Controls.Add(Row(MapBox, Lbl("地图："), OpenBtn, ScanBtn));
            // Set in Load because the final width is not known earlier. SplitterDistance throws
            // when out of range, which is ignored.
            Load += (s, e) => { try { split.SplitterDistance = split.Width * 2 / 3; } catch { } };

            MapBox.Text = mapPath ?? "";
            W2lBox.Text = Cfg.Get("w2l", Cfg.GuessW2l());
            // Saved whenever focus leaves the box, so a typed path persists without pressing
            // Clean.
            W2lBox.Leave += (s, e) => Cfg.Set("w2l", W2lBox.Text.Trim());
            // Picking a map starts a scan right away.
            OpenBtn.Click += (s, e) => { var p = Pick("魔兽地图 (*.w3x;*.w3m)|*.w3x;*.w3m|所有文件|*.*"); if (p != null) { MapBox.Text = p; Scan(); } };
            ScanBtn.Click += (s, e) => Scan();
            W2lBtn.Click += (s, e) => { var p = Pick("w2l.exe|w2l.exe|所有文件|*.*"); if (p != null) { W2lBox.Text = p; Cfg.Set("w2l", p); } };
            CleanBtn.Click += (s, e) => Clean();
            // 无名块 / 加密块（NoDelete）勾不上
            List.ItemChecked += (s, e) =>
            {
                var a = (Asset)e.Item.Tag;
                // Unchecking here raises ItemChecked again with Checked false, which takes the
                // else branch and leaves Selected false.
                if (a.NoDelete && e.Item.Checked) e.Item.Checked = false;
                else a.Selected = e.Item.Checked;
            };
            List.SelectedIndexChanged += (s, e) => ShowPreview();
            // Scanning waits for Shown so that the window handle exists for the BeginInvoke calls
            // in Log and Work.
            Shown += (s, e) => { if (MapBox.Text.Length > 0) Scan(); };
        }

        static Button Btn(string t) { return new Button { Text = t, Dock = DockStyle.Right, Width = 90 }; }
        static Label Lbl(string t) { return new Label { Text = t, Dock = DockStyle.Left, Width = 50, TextAlign = ContentAlignment.MiddleLeft }; }
        static Panel Row(Control fill, params Control[] edges)
        {
            var p = new Panel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(3) };
            fill.Dock = DockStyle.Fill;
            p.Controls.Add(fill);
            foreach (var c in edges) p.Controls.Add(c);
            return p;
        }
        static string Pick(string filter)
        {
            using (var d = new OpenFileDialog { Filter = filter })
                return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
        }

        void Log(string s)
        {
            // Scanner and Cleaner call this from the worker thread, so the call is marshalled to
            // the UI thread.
            if (InvokeRequired) { BeginInvoke((Action<string>)Log, s); return; }
            LogBox.AppendText(s + Environment.NewLine);
        }

        // 后台干活，完了回到界面线程
        void Work<T>(Func<T> job, Action<T> done)
        {
            Busy = true;
            // done runs on the UI thread, and Busy is cleared before it so done may start another
            // job.
            new Thread(() => { var r = job(); BeginInvoke((Action)(() => { Busy = false; done(r); })); }) { IsBackground = true }.Start();
        }

        internal void Scan()
        {
            string map = MapBox.Text.Trim();
            if (Busy || map.Length == 0) return;
            // The old preview image is disposed before it is dropped; everything from the last
            // scan is reset.
            Report = null; List.Items.Clear(); Preview.Image?.Dispose(); Preview.Image = null; InfoBox.Text = ""; LogBox.Clear();
            Summary.Text = "扫描中…";
            Log("扫描：" + map);
            var wl = Whitelist.Load(Cfg.WhitelistPath);
            Work(() => Scanner.Run(map, wl, Program.LoadStock(""), Log), Fill);
        }

        void Fill(CleanReport rep)
        {
            Report = rep;
            if (!rep.Ok) { Summary.Text = "扫描失败：" + rep.Error; Log(Summary.Text); return; }
            foreach (var n in rep.Notes) Log("注：" + n);
            List.BeginUpdate();
            // Sorted by state, then name. Every Unused asset starts checked.
            foreach (var a in rep.Assets.OrderBy(x => x.State).ThenBy(x => x.Name))
            {
                a.Selected = a.State == AssetState.Unused;   // 未使用默认勾选，存疑不勾
                List.Items.Add(new ListViewItem(new[] { a.StateText, a.Kind + (a.FromStock ? "（游戏自带）" : ""), Cleaner.Fmt(a.Size), a.Name, a.RefText,
                    a.Hint.Length > 0 ? a.Note + "  " + a.Hint : a.Note }) { Tag = a, Checked = a.Selected });
            }
            List.EndUpdate();
            Summary.Text = string.Format("包内块数 {0}｜资源 {1} 个｜无名块 {2}｜已使用 {3}｜存疑 {4}｜固定路径 {5}｜白名单 {6}｜无法判定 {7}｜未使用 {8}（可省 {9}）",
                rep.BlockCount, rep.Assets.Count(a => !a.Unnamed), rep.UnnamedCount, rep.CountUsed, rep.CountWeak, rep.CountFixed,
                rep.CountWhitelisted, rep.CountUnnamed, rep.CountUnused, Cleaner.Fmt(rep.BytesUnused));
        }

        Asset Current { get { return List.SelectedItems.Count == 0 ? null : (Asset)List.SelectedItems[0].Tag; } }

        void ShowPreview()
        {
            var a = Current;
            if (a == null || Report == null) return;
            Preview.Image?.Dispose(); Preview.Image = null;
            byte[] d = null; string err = "";
            // The archive is opened and closed per selection, so the map file is not held open
            // between previews.
            var ar = MpqArchive.Open(Report.MapPath);
            if (ar == null) { InfoBox.Text = "打不开地图包：" + MpqArchive.LastError; return; }
            try
            {
                if (!a.Unnamed) d = ar.Read(a.Name, out err);
                if (d == null) d = ar.ReadBlock(a.Block, out err);   // 无名块 / 借来的名字：按块号读
            }
            finally { ar.Close(); }
            if (d == null) { InfoBox.Text = a.Name + "：读不出来 " + err; return; }
            if (a.IsTexture)
            {
                Preview.Image = BlpDecode.Decode(d, a.Name);
                InfoBox.Text = a.Name + (Preview.Image == null ? "：无法显示这张贴图" : "  " + Preview.Image.Width + "×" + Preview.Image.Height);
            }
            else if (a.IsModel)
            {
                var m = MdxModel.Parse(d);
                // Entries with a nonzero replaceable ID show the ID instead of their path.
                InfoBox.Text = m.Error.Length > 0 ? a.Name + "：" + m.Error : "内部名：" + m.Name + Environment.NewLine + "贴图 " + m.Textures.Count + " 张：" + Environment.NewLine
                    + string.Join(Environment.NewLine, m.Textures.Select(t => t.ReplaceableId != 0 ? "（可替换贴图 " + t.ReplaceableId + "）" : t.Path).ToArray());
            }
        }

        void AddToWhitelist()
        {
            var a = Current;
            if (a == null || Busy) return;
            var wl = Whitelist.Load(Cfg.WhitelistPath);
            wl.Add(a.Name);
            File.WriteAllText(Cfg.WhitelistPath, wl.Text(), new UTF8Encoding(false));
            // Logged after Scan because Scan clears the log box; logged before, the message would
            // vanish.
            Scan();
            Log("已加入白名单：" + a.Name + " → " + Cfg.WhitelistPath);
        }

        internal void Clean()
        {
            // Works from the last successful scan: the map is Report.MapPath, not the current text
            // of MapBox.
            if (Busy || Report == null || !Report.Ok) return;
            var o = new CleanOptions
            {
                MapPath = Report.MapPath, OutPath = Cleaner.CopyPathFor(Report.MapPath), W2lPath = W2lBox.Text.Trim(),
                DeleteNames = Report.Assets.Where(x => x.Selected).Select(x => x.Name).ToList(), KeepLni = KeepLni.Checked, Log = Log,
            };
            Cfg.Set("w2l", o.W2lPath);
            Log("清理：删除勾选的 " + o.DeleteNames.Count + " 项 → " + o.OutPath);
            Work(() => Cleaner.Run(o), r =>
            {
                string msg = r.Ok ? "完成 → " + r.OutPath + "（删了 " + r.Removed + " 个文件）" : "清理失败：" + r.Error;
                Log(msg);
                MessageBox.Show(this, msg, "地图资源清理器", MessageBoxButtons.OK, r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            });
        }
    }
}
