using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MdxCheck
{
    // 扫描决策器：MPQ + 脚本/物编引用 + MDX 解析 → 三类
    internal static class Scanner
    {
        public static CleanReport Run(string mapPath, Whitelist wl, Action<string> log)
        {
            return Run(mapPath, wl, null, log);
        }

        // stock = 游戏自带素材索引；null = 没有索引，退回按目录前缀判断
        public static CleanReport Run(string mapPath, Whitelist wl, StockIndex stock, Action<string> log)
        {
            var rep = new CleanReport { MapPath = mapPath };
            if (log == null) log = delegate(string s) { };

            var mpq = MpqArchive.Open(mapPath);
            if (mpq == null)
            {
                rep.Error = "打不开地图包：" + MpqArchive.LastError;
                return rep;
            }
            try
            {
                ScanCore(mpq, rep, wl, stock, log);
                rep.Ok = true;
                return rep;
            }
            catch (Exception e)
            {
                rep.Error = e.Message + "\n@" + e.StackTrace;
                return rep;
            }
            finally
            {
                try { mpq.Close(); } catch { }
            }
        }

        // ------------------------------------------------------------ 核心
        private static void ScanCore(MpqArchive mpq, CleanReport rep, Whitelist wl, StockIndex stock, Action<string> log)
        {
            rep.BlockCount = mpq.BlockCount;

            // 1) listfile + war3map.imp 里的"名字候选"（只当参考，不定存亡）
            string how;
            var nameCand = new List<string>();
            var refCand = new List<RefHit>();
            byte[] lf = null;
            byte[] imp = null;
            how = "";
            try { lf = mpq.Read("(listfile)", out how); }
            catch (Exception e) { rep.Notes.Add("读 (listfile) 失败：" + e.Message); }
            if (lf != null) nameCand.AddRange(SplitLines(lf));
            else rep.Notes.Add("读 (listfile) 失败：" + how);
            try { imp = mpq.Read("war3map.imp", out how); }
            catch (Exception e) { rep.Notes.Add("读 war3map.imp 失败：" + e.Message); }
            if (imp != null) nameCand.AddRange(ExtractPaths(imp));
            else rep.Notes.Add("读 war3map.imp 失败：" + how);

            var scannedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scannedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dataFiles = new List<string>();
            foreach (var df in DataFiles)
                if (scannedSet.Add(df)) dataFiles.Add(df);

            // listfile 里的数据类文件（名字各地图不一样）必须也扫一遍
            // ——否则引用它们的资源会被误判成「孤儿」而删掉
            var extraData = new List<string>();
            foreach (var cand in nameCand)
            {
                var n = cand.Trim().Trim('"', '\'', '\0').Replace('/', '\\').TrimStart('\\');
                if (n.Length == 0) continue;
                if (!scannedSet.Add(n)) continue;
                var ext = Path.GetExtension(n).ToLowerInvariant();
                if (ExtraExt.Contains(ext)) extraData.Add(n);
            }
            foreach (var f in dataFiles)
                ScanDataFile(mpq, f, scannedFiles, nameCand, refCand, log);
            foreach (var f in extraData)
                if (!DataFiles.Contains(f, StringComparer.OrdinalIgnoreCase))
                    ScanDataFile(mpq, f, scannedFiles, nameCand, refCand, log);

            // 2) 包的真相：能对上名字的命名块
            var assets = new List<Asset>();
            var byNorm = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
            var byBase = new Dictionary<string, List<Asset>>(StringComparer.OrdinalIgnoreCase);

            var named = new HashSet<int>();
            int namedCount = 0;
            var namedAssetByBlock = new Dictionary<int, Asset>();

            foreach (var raw in nameCand)
            {
                var n = raw.Trim().Trim('"', '\'', '\0');
                if (n.Length < 4) continue;
                n = NormalizePath(n);
                if (n.Length < 4) continue;
                int blk = -1;
                string matched = null;
                foreach (var v in Variants(n))
                {
                    blk = mpq.FindBlock(v);
                    if (blk < 0)
                    {
                        var bs = v.Replace('\\', '/');
                        if (!bs.Equals(v, StringComparison.Ordinal)) blk = mpq.FindBlock(bs);
                    }
                    if (blk >= 0) { matched = v; break; }
                }
                if (blk < 0) continue;
                if (named.Contains(blk))
                {
                    // 同一块又对上一个候选 —— 挑大写字母多的那个当显示名
                    Asset existing;
                    if (namedAssetByBlock.TryGetValue(blk, out existing))
                    {
                        if (UpCount(matched) > UpCount(existing.Name))
                        {
                            existing.Name = matched;
                            existing.Norm = matched.ToLowerInvariant();
                        }
                    }
                    continue;
                }
                var ext = Path.GetExtension(matched).ToLowerInvariant();
                // 不是资源扩展名：记下块号（不算无名块），但不当资源
                if (!Whitelist.AssetExt.Contains(ext)) { named.Add(blk); continue; }
                long sz;
                uint fl;
                if (!mpq.BlockInfo(blk, out sz, out fl)) continue;
                named.Add(blk);
                bool mdx = ext == ".mdx" || ext == ".mdl";
                bool tex = ext == ".blp" || ext == ".tga" || ext == ".dds";
                var a = new Asset
                {
                    Name = matched,
                    Norm = matched.ToLowerInvariant(),
                    Size = sz,
                    Block = blk,
                    IsModel = mdx,
                    IsTexture = tex,
                };
                assets.Add(a);
                namedAssetByBlock[blk] = a;
                if (!byNorm.ContainsKey(a.Norm)) byNorm[a.Norm] = a;
                var bname = a.Norm.Substring(a.Norm.LastIndexOf('\\') + 1);
                List<Asset> lst;
                if (!byBase.TryGetValue(bname, out lst)) { lst = new List<Asset>(); byBase[bname] = lst; }
                lst.Add(a);
                namedCount++;
            }

            // 加密块计数
            int encryptedCount = 0;

            // 2.5) 【无名块】：包里的块没有文件名（保护工具会改名），列出来保护住
            //      用【文件头】区分类型 —— TGA 没有文件头特征，TGA 类的无名块认不出
            int unnamedCount = 0;
            for (int i = 0; i < rep.BlockCount; i++)
            {
                if (named.Contains(i)) continue;
                long sz;
                uint fl;
                if (!mpq.BlockInfo(i, out sz, out fl)) continue;
                if (sz < 8) continue;
                if ((fl & MpqArchive.F_ENCRYPTED) != 0)
                {
                    // 【加密块】：列出来让人看得见
                    encryptedCount++;
                    assets.Add(new Asset { Name = "（加密块 #" + i + "）", Norm = "（加密块 #" + i + "）", Size = sz, Block = i,
                        Unnamed = true, Encrypted = true, NoDelete = true, State = AssetState.Encrypted,
                        Note = "加密块（作者做了素材保护）：不知道文件名也解不开内容，本工具不删；确实不需要请自己用其它工具手动删" });
                    continue;
                }
                var head = mpq.ReadBlockHead(i, 32);
                if (head == null || head.Length < 4) continue;
                var mag = Encoding.ASCII.GetString(head, 0, 4);
                string ext = mag == "MDLX" ? ".mdx" : (mag == "BLP1" || mag == "BLP2") ? ".blp"
                            : (mag == "DDS ") ? ".dds" : null;
                if (ext == null) continue;
                unnamedCount++;
                var u = new Asset
                {
                    Name = "（无名块 #" + i + "）" + ext,
                    Norm = "（无名块 #" + i + "）" + ext,
                    Size = sz,
                    Block = i,
                    Unnamed = true,
                    NoDelete = true,
                    IsModel = ext == ".mdx",
                    IsTexture = ext != ".mdx",
                    State = AssetState.Unnamed,
                    Note = "包里的无名块：读不出文件名，本工具删不掉（要删请用其它工具）",
                };
                assets.Add(u);
            }

            // 2.6) 【游戏反查】：无名块用内容特征+大小到「游戏自带素材索引」里查；
            //      查到了就借用那个名字 → 走正常引用图判定
            int recognized = 0;
            if (stock != null)
            {
                foreach (var a in assets)
                {
                    if (!a.Unnamed || a.Encrypted) continue;
                    byte[] head4k = null;
                    try { head4k = mpq.ReadBlockHead(a.Block, 4096); } catch { }
                    if (head4k == null || head4k.Length == 0) continue;
                    if (head4k.Length > 4096) Array.Resize(ref head4k, 4096);
                    var names = stock.Lookup(a.Size, head4k);
                    if (names == null || names.Count == 0) continue;
                    // 取第一个对上的名字
                    a.Unnamed = false;
                    a.FromStock = true;          // 按「游戏自带」显示
                    a.NoDelete = false;          // 有了名字就可以删
                    a.Name = names[0];
                    a.Norm = names[0].ToLowerInvariant();
                    a.Note = "内容与游戏自带素材完全相同（从游戏 MPQ 反查到的名字）";
                    a.State = AssetState.Unused;
                    AddToIndexes(a, byNorm, byBase);   // 挂进名字索引！否则下面的引用图命中不了它
                    recognized++;
                }
                if (recognized > 0)
                    log("从游戏自带素材索引反查到名字的无名块：" + recognized + " 个");
            }

            // 2.6.1) 【同名邻居】：无名块与某个【已命名资源】的【内容指纹】相同 →
            //        借它的名字，标成「存疑」，默认不勾选，由人来决定删不删
            int namedByNeighbor = 0;
            {
                // key = 前 4KB 头 + 文件大小
                var headByKey = new Dictionary<string, string>(StringComparer.Ordinal);  // 头key => 候选名
                foreach (var a in assets)
                {
                    if (a.Unnamed) continue;
                    var key = HeadKey(mpq, a.Block, a.Size);
                    if (key != null && !headByKey.ContainsKey(key))
                        headByKey[key] = a.Name;
                }
                foreach (var a in assets)
                {
                    if (!a.Unnamed || a.Encrypted) continue;
                    var key = HeadKey(mpq, a.Block, a.Size);
                    if (key == null) continue;
                    string candName;
                    if (!headByKey.TryGetValue(key, out candName)) continue;
                    a.Unnamed = false;
                    a.NoDelete = false;                          // 有了名字就可以删
                    a.Name = candName;
                    a.Norm = candName.ToLowerInvariant();
                    a.Note = "内容与已命名的资源 " + candName + " 完全相同（像是保护工具写的重复副本）：已借它的名字，默认不删";
                    a.State = AssetState.Weak;
                    a.WeakRefs.Add("内容与 " + candName + " 相同");
                    AddToIndexes(a, byNorm, byBase);
                    namedByNeighbor++;
                }
                if (namedByNeighbor > 0)
                    log("无名块与已命名资源内容相同→借名字（存疑、默认不删）：" + namedByNeighbor + " 个");
            }

            // 汇总一次（接收上面 2.5 / 2.6 / 2.6.1 的改动）
            rep.Assets = assets;
            rep.NamedCount = assets.Count(x => !x.Unnamed);
            rep.UnnamedCount = assets.Count(x => x.Unnamed && !x.Encrypted);
            rep.EncryptedCount = assets.Count(x => x.Encrypted);
            namedCount = rep.NamedCount;
            unnamedCount = rep.UnnamedCount;
            log(string.Format("包内块数 {0}；认出名字的资源 {1} 个；无名块 {2} 个；引用候选 {3} 条",
                rep.BlockCount, namedCount, unnamedCount, refCand.Count));

            // 3) 引用图遍历：从脚本/物编 + 模型内部贴图表 出发
            var blkToAsset = new Dictionary<int, Asset>();
            foreach (var a in assets)
                if (!a.Unnamed) blkToAsset[a.Block] = a;

            var q = new Queue<Asset>();
            var enqueued = new HashSet<int>();

            int hitExact = 0, hitFuzzy = 0;
            var unresolved = new List<string>();

            foreach (var rc in refCand)
            {
                var raw = rc.Path;
                Asset hit; bool weak; string why;
                if (!Resolve(raw, byNorm, byBase, out hit, out weak, out why))
                {
                    if (unresolved.Count < 60) unresolved.Add(raw + "（来自 " + rc.Source + "）");
                    continue;
                }
                var src = rc.Source;
                if (weak)
                {
                    hitFuzzy++;
                    if (!hit.WeakRefs.Contains(src)) hit.WeakRefs.Add(src);
                    if (hit.State == AssetState.Unused) { hit.State = AssetState.Weak; hit.Note = why; }
                }
                else
                {
                    hitExact++;
                    if (!hit.Refs.Contains(src)) hit.Refs.Add(src);
                    if (hit.State != AssetState.Used) { hit.State = AssetState.Used; hit.Note = ""; }
                    if (hit.IsModel && enqueued.Add(hit.Block)) q.Enqueue(hit);
                }
            }
            if (unresolved.Count > 0) log("未解析的引用候选：" + string.Join("｜", unresolved.ToArray()));

            // BFS：模型内部贴图表里的贴图保护住
            while (q.Count > 0)
            {
                var m = q.Dequeue();
                string mname;
                foreach (var tn in ModelTextures(mpq, m, out mname, log))
                {
                    Asset hit; bool weak; string why;
                    if (!Resolve(tn, byNorm, byBase, out hit, out weak, out why)) continue;
                    var src = m.Name;
                    if (weak)
                    {
                        if (!hit.WeakRefs.Contains(src)) hit.WeakRefs.Add(src);
                        if (hit.State == AssetState.Unused) { hit.State = AssetState.Weak; hit.Note = why; }
                    }
                    else
                    {
                        if (!hit.Refs.Contains(src)) hit.Refs.Add(src);
                        if (hit.State != AssetState.Used) { hit.State = AssetState.Used; hit.Note = ""; }
                        if (hit.IsModel && enqueued.Add(hit.Block)) q.Enqueue(hit);
                    }
                }
            }
            log(string.Format("引用图：明确命中 {0} 次 / 模糊命中 {1} 次", hitExact, hitFuzzy));

            int namedModels = 0, protectedByNamed = 0;
            foreach (var a in assets)
            {
                if (!a.Unnamed) continue;
                if (!a.IsModel) continue;
                if (a.Size > 16 * 1024 * 1024) continue;
                namedModels++;
                string mname;
                foreach (var tn in ModelTextures(mpq, a, out mname, log))
                {
                    Asset hit; bool weak; string why;
                    if (!Resolve(tn, byNorm, byBase, out hit, out weak, out why)) continue;
                    if (hit.State == AssetState.Unused || hit.State == AssetState.Fixed)
                    {
                        hit.State = AssetState.Used;
                        hit.Note = "被读不出名字的模型（" + a.Name + "）引用";
                        protectedByNamed++;
                    }
                    if (!hit.Refs.Contains(a.Name)) hit.Refs.Add(a.Name);
                }
                if (mname.Length > 0) a.Hint = "模型内部名：" + mname;
            }

            if (namedModels > 0)
                log("无名模型 " + namedModels + " 个（默认保留）；据其引用保护了贴图 " + protectedByNamed + " 张");

            // 5) 游戏自带素材路径保护
            int nStock = 0, nStockOverride = 0;
            foreach (var a in assets)
            {
                if (a.Unnamed || a.FromStock) continue;   // 反查到的块内容与游戏的一模一样，删了也不丢东西
                if (a.State != AssetState.Unused) continue;
                var kind = StockKind(a, stock);
                if (kind == 0) continue;
                a.State = AssetState.Fixed;
                if (kind == 1)
                {
                    a.Note = "确实是游戏自带素材路径（导入同名文件即覆盖，引擎会直接加载）";
                    nStockOverride++;
                }
                else
                {
                    a.Note = "在游戏自带目录下（但不是已知的自带文件名，可能是自定义素材放这儿）：默认保留；确认没用可手动勾选删除";
                }
                nStock++;
            }
            if (nStock > 0) log("固定路径保护：" + nStock + " 项（其中确认覆盖自带素材 " + nStockOverride + " 项）");

            // 6) 惯例保护：资源名规则（暗图标 / 模型肖像）
            ApplyConventions(assets, byNorm, byBase, log);

            // 7) 白名单
            int wlHits = 0;
            foreach (var a in assets)
            {
                if (a.Unnamed) continue;
                if (!wl.Match(a.Name)) continue;
                wlHits++;
                if (a.State == AssetState.Unused || a.State == AssetState.Weak)
                {
                    a.Note = (a.State == AssetState.Weak ? "存疑·" : "") + "白名单保护";
                    a.State = AssetState.Whitelisted;
                }
            }
            if (wlHits > 0) log("白名单命中 " + wlHits + " 项");

            // 7.8) 【加密资源】：有文件名、但文件头不像正常模型/贴图的资源 = 被加密了。
            //      作者做的素材保护：内容解不开、本工具没法校验、也不该误删它。
            //      无名块不参与（它们本来就是按文件头认出来的）
            int encN = 0;
            foreach (var a in assets)
            {
                if (a.Encrypted || a.Unnamed || a.Block < 0) continue;            // 无名块不参与（见上）
                if (!a.IsModel && !a.IsTexture) continue;
                byte[] head = null;
                try { head = mpq.ReadBlockHead(a.Block, 64); } catch { }
                if (head == null && !string.IsNullOrEmpty(a.Name)) head = StormBridge.TryHead(mpq.Path, a.Name, 64);
                if (HeadLooksPlain(head, a.IsModel)) continue;
                var magic = (head != null && head.Length >= 4) ? Encoding.ASCII.GetString(head, 0, 4) : "?";
                encN++;
                a.Encrypted = true;
                a.NoDelete = true;
                a.State = AssetState.Encrypted;
                a.Note = "加密资源（文件头 " + magic + "）：作者做了素材保护，内容解不开、无法校验；本工具不删，确实不需要请手动确认";
            }
            if (encN > 0)
            {
                rep.EncryptedCount = assets.Count(x => x.Encrypted);
                log("内容被加密的资源 " + encN + " 个（已归入「加密块」分类，默认不勾选）");
            }

            // 8) 汇总
            rep.Tally();
            if (rep.UnnamedCount > 0)
                rep.Notes.Add("有 " + rep.UnnamedCount + " 个模型/贴图在包里读不出文件名（被保护工具改过名），已单列「无法判定」：默认不删，"
                    + "而且**本工具删不掉**（没有文件名就无法从 Lni 里定位）；TGA 没有文件头特征，这类无名 TGA 会漏检。");
            if (rep.EncryptedCount > 0)
                rep.Notes.Add("另有 " + rep.EncryptedCount + " 个**加密块**（作者做了素材保护）："
                    + "不知道文件名也解不开内容，本工具不删，只能由作者自己用其它工具手动处理。");
            if (rep.CountWeak > 0)
                rep.Notes.Add("「存疑」= 只在脚本/物编里按文件名模糊匹配到、或与已命名资源内容重复，建议人工确认后再删（默认不勾选）。");
        }

        // 文件头是否像未加密的模型/贴图（读不到头时不算加密）
        private static bool HeadLooksPlain(byte[] h, bool model)
        {
            if (h == null || h.Length < 16) return true;
            var mag = Encoding.ASCII.GetString(h, 0, 4);
            if (model)
            {
                if (mag == "MDLX") return true;
                // MDL 文本模型：头里有 Version
                var s = Encoding.ASCII.GetString(h);
                return s.IndexOf("Version", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (mag == "BLP1" || mag == "BLP2" || mag == "DDS ") return true;
            if (h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) return true;   // PNG
            if (h[0] == 0xFF && h[1] == 0xD8) return true;                                   // JPEG
            if (h[0] == 0x42 && h[1] == 0x4D) return true;                                   // BMP
            // TGA：h[2] = 图像类型，12、13 = 宽度 (1..8192)，14、15 = 高度
            int it = h[2];
            int tw = h[12] | (h[13] << 8), th = h[14] | (h[15] << 8);
            if ((it == 0 || it == 1 || it == 2 || it == 3 || it == 9 || it == 10 || it == 11)
                && tw > 0 && tw <= 8192 && th > 0 && th <= 8192)
                return true;
            return false;
        }

        private static void ScanDataFile(MpqArchive mpq, string name, HashSet<string> scanned,
                                         List<string> nameCand, List<RefHit> refCand, Action<string> log)
        {
            // 已扫过的文件不再扫
            if (!scanned.Add(name)) return;
            string how;
            byte[] b;
            try { b = mpq.Read(name, out how); }
            catch (Exception e) { log("读不了（跳过）：" + name + " → " + e.Message); return; }
            if (b == null || b.Length == 0) return;
            if (b.Length > 96 * 1024 * 1024) { log("跳过（过大）：" + name); return; }
            var paths = ExtractPaths(b);
            if (paths.Count == 0)
            {
                if (log != null) log("  " + name + "：" + b.Length + " 字节，无路径候选");
                return;
            }
            if (log != null) log("  " + name + "：" + b.Length + " 字节，路径候选 " + paths.Count + " 条");
            nameCand.AddRange(paths);
            foreach (var p in paths) refCand.Add(new RefHit(p, name));
        }

        // ------------------------------------------------------------ MDX 内部贴图表
        // 返回 = 该模型自己声称引用的贴图名（不含可替换贴图）
        private static List<string> ModelTextures(MpqArchive mpq, Asset m, out string modelName, Action<string> log)
        {
            modelName = "";
            var res = new List<string>();
            string how;
            byte[] data = null;
            try
            {
                // 无名块 / 占位名：用块号取数据
                if (m.Block >= 0 && (m.Unnamed || m.Name.Length == 0 || m.Name[0] == '（'))
                    data = mpq.ReadBlock(m.Block, out how);
                else
                    data = mpq.Read(m.Name, out how);
                if (data == null && m.Block >= 0) data = mpq.ReadBlock(m.Block, out how);
            }
            catch (Exception e) { log("读不了模型：" + m.Name + " → " + e.Message); return res; }
            if (data == null) return res;
            try
            {
                var mdx = MdxModel.Parse(data);
                modelName = mdx.Name == null ? "" : mdx.Name.Trim();
                foreach (var t in mdx.Textures)
                    if (t.ReplaceableId == 0 && !string.IsNullOrEmpty(t.Path))
                    {
                        var path = t.Path.Trim();
                        if (path.Length >= 4) res.Add(path);
                    }
                // 模型被截断、贴图表没解析出来：退回字节扫描
                if (res.Count == 0 && mdx.Truncated)
                    res.AddRange(ExtractPaths(data));
            }
            catch { res.AddRange(ExtractPaths(data)); }
            return res;
        }

        // ------------------------------------------------------------ 消歧与预处理
        // 大写字母数：用来给同一数据块的多个同名候选挑"最像原名"的（例如 ZarunArrow 优于 zarunarrow）
        private static int UpCount(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            foreach (var ch in s) if (char.IsUpper(ch)) n++;
            return n;
        }

        // 游戏自带素材目录（MPQ 内根路径，小写）
        private static readonly string[] StockRoots = {
            "ui", "terrainart", "textures", "doodads", "replaceabletextures", "environment",
            "abilities", "units", "buildings", "objects", "sound", "fonts"
        };

        // 游戏自带的文件名候选：小地图、预览图，或者在自带素材目录下
        internal static bool IsStockPath(string norm)
        {
            if (string.IsNullOrEmpty(norm)) return false;
            if (norm == "war3mapmap.blp" || norm.StartsWith("war3mappreview.")) return true;
            int k = norm.IndexOf('\\');
            var root = k < 0 ? norm : norm.Substring(0, k);
            foreach (var r in StockRoots) if (r == root) return true;
            return false;
        }

        // 这份素材是不是游戏自带的：
        //   1 = 确实是游戏内置资源的名字
        //   2 = 只是在自带目录下
        //   0 = 不是
        internal static int StockKind(Asset a, StockIndex stock)
        {
            // 小地图 / 预览图：名字本身就是证据
            if (a.Norm == "war3mapmap.blp" || a.Norm.StartsWith("war3mappreview.")) return 1;
            if (stock != null)
            {
                if (!stock.HasName(a.Name)) return IsStockPath(a.Norm) ? 2 : 0;
                return 1;
            }
            if (!IsStockPath(a.Norm)) return 0;
            return 2;      // 没有索引时：目录前缀命中就算存疑
        }

        // 资源名规则：成对资源按约定一起活 —— 按钮的暗图标（btn→disbtn）/ 模型的肖像（xxx→xxx_portrait）
        private static void ApplyConventions(List<Asset> assets, Dictionary<string, Asset> byNorm,
                                             Dictionary<string, List<Asset>> byBase, Action<string> log)
        {
            int n = 0;
            foreach (var a in assets.ToList())
            {
                if (a.State != AssetState.Used || a.Unnamed) continue;
                var nm = a.Norm;                                         // 已是正规化形式（正斜杠→反斜杠）
                var last = nm.Substring(nm.LastIndexOf('\\') + 1);      // 文件名（不含目录）

                // 按钮图标：commandbuttons\btnxxx → commandbuttonsdisabled\disbtnxxx
                if (nm.Contains("commandbuttons\\") && !last.StartsWith("dis") && last.StartsWith("btn"))
                {
                    int k = nm.LastIndexOf("commandbuttons\\");
                    var disName = nm.Substring(0, k) + "commandbuttonsdisabled\\dis" + last;
                    Asset d;
                    if (byNorm.TryGetValue(disName, out d) && d.State == AssetState.Unused)
                    {
                        d.State = AssetState.Used; d.Note = "配套暗图标（" + a.Name + "）";
                        n++;
                    }
                }

                // 模型肖像：xxx.mdx → xxx_portrait.mdx
                if (a.IsModel && nm.EndsWith(".mdx") && !last.Contains("_portrait"))
                {
                    var portraitName = nm.Substring(0, nm.Length - 4) + "_portrait.mdx";
                    Asset p;
                    if (byNorm.TryGetValue(portraitName, out p) && p.State == AssetState.Unused)
                    {
                        p.State = AssetState.Used; p.Note = "模型肖像（" + a.Name + "）";
                        n++;
                    }
                }
            }
            if (n > 0) log("惯例保护：暗图标/肖像 共 " + n + " 项");
        }

        // 索引登记：借到名字的块也进索引（让引用能命中它）
        private static void AddToIndexes(Asset a, Dictionary<string, Asset> byNorm,
                                         Dictionary<string, List<Asset>> byBase)
        {
            if (!byNorm.ContainsKey(a.Norm)) byNorm[a.Norm] = a;
            var bname = a.Norm.Substring(a.Norm.LastIndexOf('\\') + 1);
            List<Asset> lst;
            if (!byBase.TryGetValue(bname, out lst)) { lst = new List<Asset>(); byBase[bname] = lst; }
            lst.Add(a);
        }

        // 内容指纹 = 「大小 + 前 4KB」。
        //   不单用「大小」：大小相同的不同内容很常见 → 会误判。
        private static string HeadKey(MpqArchive mpq, int block, long size)
        {
            try
            {
                var h = mpq.ReadBlockHead(block, 4096);
                if (h == null || h.Length == 0) return null;
                if (h.Length > 4096) Array.Resize(ref h, 4096);
                return StockIndex.Key(size, h);
            }
            catch { return null; }
        }

        private static bool Resolve(string raw, Dictionary<string, Asset> byNorm,
                                    Dictionary<string, List<Asset>> byBase,
                                    out Asset hit, out bool weak, out string why)
        {
            hit = null; weak = false; why = "";
            if (string.IsNullOrEmpty(raw)) return false;
            var n = raw.Trim().Trim('"', '\'', '\0');
            n = NormalizePath(n);
            if (n.Length < 4) return false;
            Asset a;
            // 单扩展名 + 按扩展名的格式变体顺序
            foreach (var v in Variants(n))
                if (byNorm.TryGetValue(v, out a)) { hit = a; return true; }

            // 路径前面粘着无关文字（空格分隔）：最多剥掉 4 段前缀再试
            var trimmed = n;
            for (int ci = 0; ci < 4; ci++)
            {
                var sp = trimmed.IndexOf(' ');
                if (sp < 0) break;
                trimmed = trimmed.Substring(sp + 1);
                foreach (var v in Variants(trimmed))
                    if (byNorm.TryGetValue(v, out a)) { hit = a; return true; }
            }

            // 只按文件名匹配：别的目录下同名文件
            var bname = n.ToLowerInvariant();
            bname = bname.Substring(bname.LastIndexOf('\\') + 1);
            List<Asset> lst;
            if (byBase.TryGetValue(bname, out lst) && lst.Count > 0)
            {
                hit = lst[0]; weak = true;
                why = lst.Count > 1 ? ("同名 " + lst.Count + " 个，按同名匹配") : "只按文件名匹配";
                return true;
            }
            return false;
        }

        // 正规化：正斜杠→反斜杠、合并重复反斜杠、去掉开头的反斜杠
        internal static string NormalizePath(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('/', '\\');
            while (s.IndexOf("\\\\", StringComparison.Ordinal) >= 0) s = s.Replace("\\\\", "\\");
            return s.TrimStart('\\');
        }
        private static IEnumerable<string> Variants(string n)
        {
            var l = n.ToLowerInvariant();
            yield return n;                 // 原样大小写在前：查找不分大小写，命中时留住原名
            if (l.EndsWith(".mdl")) yield return l.Substring(0, l.Length - 4) + ".mdx";
            if (l.EndsWith(".mdx")) yield return l.Substring(0, l.Length - 4) + ".mdl";
            if (l.EndsWith(".tga")) { yield return l.Substring(0, l.Length - 4) + ".blp";
                                      yield return l.Substring(0, l.Length - 4) + ".dds"; }
            if (l.EndsWith(".blp")) { yield return l.Substring(0, l.Length - 4) + ".tga";
                                      yield return l.Substring(0, l.Length - 4) + ".dds"; }
            if (l.EndsWith(".dds")) { yield return l.Substring(0, l.Length - 4) + ".blp";
                                      yield return l.Substring(0, l.Length - 4) + ".tga"; }
        }

        // ------------------------------------------------------------ 路径候选抽取
        // 从二进制里抽可读路径字符串：按可打印 ASCII 连续段切开，再在段里找资源扩展名
        internal static List<string> ExtractPaths(byte[] b)
        {
            var res = new List<string>();
            var sb = new StringBuilder();
            int len = b.Length;
            for (int i = 0; i < len; i++)
            {
                byte c = b[i];
                if (c >= 32 && c < 127)
                {
                    if (sb.Length >= 512 && !IsPathChar((char)c)) FlushRun(sb, res);   // 长段在非路径字符处切开，不丢字
                    sb.Append((char)c);
                }
                else FlushRun(sb, res);
            }
            FlushRun(sb, res);
            return res;
        }

        private static void FlushRun(StringBuilder sb, List<string> res)
        {
            if (sb.Length >= 4) ScanRunForPaths(sb.ToString(), res);
            sb.Length = 0;
        }

        // 同一 run 里可能多个扩展名连写（".mdx ..._portrait.mdx ArtSource\\..._portrait.mdx"）
        private static readonly string[] TargetExt = { ".mdx", ".mdl", ".blp", ".tga", ".dds" };
        private static void ScanRunForPaths(string run, List<string> res)
        {
            string low = run.ToLowerInvariant();
            int j = 0, last = 0;                // last = 上一个命中的结尾，往回找路径时不越过它
            while (j < low.Length)
            {
                int from = -1; string foundExt = null;
                foreach (var ex in TargetExt)
                {
                    int i2 = low.IndexOf(ex, j, StringComparison.Ordinal);
                    if (i2 >= 0 && (from < 0 || i2 < from)) { from = i2; foundExt = ex; }
                }
                if (from < 0) break;
                int p = from + foundExt.Length;
                // 扩展名后面紧跟路径字符（空格除外：空格隔开的是下一条路径）= 误中 → 跳过并接着找
                if (p < run.Length && run[p] != ' ' && IsPathChar(run[p])) { j = p; continue; }
                int s = from;
                while (s > last && from - s < 200 && IsPathChar(run[s - 1])) s--;
                var cand = run.Substring(s, p - s).Trim();
                if (cand.Length > foundExt.Length) res.Add(cand);
                j = last = p;
            }
        }

        private static bool IsPathChar(char c)
        {
            if (char.IsLetterOrDigit(c)) return true;
            return c == '_' || c == '-' || c == '.' || c == '\\' || c == '/' || c == ' ';
        }

        private static IEnumerable<string> SplitLines(byte[] b)
        {
            var s = Encoding.UTF8.GetString(b);
            var lines = s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var ln in lines)
            {
                var t = ln.Trim();
                if (t.Length > 0) yield return t;
            }
        }

        // 要扫其路径的"地图数据文件"：脚本、触发器、物编、地形/装饰物、字符串表等
        private static readonly string[] DataFiles = {
            "war3map.j", "war3map.lua", "war3map.wct",
            "war3map.wtg", "war3map.w3u", "war3map.w3a", "war3map.w3t", "war3map.w3b", "war3map.w3d", "war3map.w3h", "war3map.w3q", "war3map.w3c", "war3map.w3s",  // 触发器/物编
            "war3map.w3i", "war3map.w3r", "war3map.w3e",
            "war3map.doo", "war3mapUnits.doo", "war3map.wts",
            "war3mapSkin.txt", "war3mapMisc.txt", "war3mapExtra.txt"
        };
        // listfile 里这些扩展名的文件也当数据文件扫
        private static readonly string[] ExtraExt = { ".txt", ".ini", ".fdf", ".lua", ".j", ".slk", ".wts" };
    }
}
