/*
 * Holds the result of scanning a map's resources. Each Asset records one block's name, size, flags
 * and the references found for it, and turns its flags and state into display text. CleanReport
 * gathers the assets and per-state totals. The counters are only filled in by Tally, so call it
 * after every asset's State has been set. Deletable always reflects the current states.
 */
using System.Collections.Generic;
using System.Linq;

namespace MdxCheck
{
    // 判定结果（顺序即导出 CSV 时的排序）
    internal enum AssetState { Used, Weak, Whitelisted, Unnamed, Fixed, Encrypted, Unused }

    // =====================================================================
    //  资源条目
    // =====================================================================
    internal sealed class Asset
    {
        public string Name = "";
        public string Norm = "";
        /// <summary>
        /// Starts at -1 and keeps that value until a block index is written into it.
        /// </summary>
        public int Block = -1;
        public long Size;
        public bool Unnamed;
        public bool Encrypted;
        public bool NoDelete;
        public bool FromStock;
        public bool IsModel;
        public bool IsTexture;
        public string Hint = "";
        public List<string> Refs = new List<string>();
        public List<string> WeakRefs = new List<string>();
        /// <summary>
        /// Defaults to Unused, so an asset whose state is never changed is counted as unused by
        /// Tally and is returned by Deletable.
        /// </summary>
        public AssetState State = AssetState.Unused;
        public string Note = "";
        public bool Selected;

        public bool IsAsset => IsModel || IsTexture;

        /// <summary>
        /// Checks the flags in a fixed order, so Unnamed takes precedence: an unnamed block that
        /// also has IsModel set still reports the unnamed-block label.
        /// </summary>
        public string Kind
        {
            get
            {
                if (Unnamed) return "无名块";
                if (IsModel) return "模型";
                if (IsTexture) return "贴图";
                return "其它";
            }
        }

        /// <summary>
        /// The default branch covers Unused as well as any value outside the listed cases.
        /// </summary>
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case AssetState.Used:        return "已使用";
                    case AssetState.Weak:        return "存疑";
                    case AssetState.Whitelisted: return "白名单";
                    case AssetState.Unnamed:     return "无法判定";
                    case AssetState.Fixed:       return "固定路径";
                    case AssetState.Encrypted:   return "加密块";
                    default:                     return "未使用";
                }
            }
        }

        /// <summary>
        /// Strong references are listed as they are and weak ones are wrapped in parentheses,
        /// joined by two spaces. For example, Refs [a] and WeakRefs [b] give "a  (b)". A weak
        /// reference that is also a strong one is skipped because it is already in the list.
        /// </summary>
        public string RefText
        {
            get
            {
                var all = new List<string>();
                all.AddRange(Refs);
                foreach (var w in WeakRefs)
                    if (!all.Contains(w)) all.Add("(" + w + ")");
                return string.Join("  ", all.ToArray());
            }
        }
    }

    // =====================================================================
    //  扫描报告
    // =====================================================================
    internal sealed class CleanReport
    {
        public bool Ok;
        public string MapPath = "";
        public string Error = "";
        public int BlockCount;
        public int NamedCount;
        public int UnnamedCount;
        public int EncryptedCount;
        public List<Asset> Assets = new List<Asset>();
        public List<string> Notes = new List<string>();

        public int CountUsed;
        public int CountWeak;
        public int CountUnused;
        public int CountWhitelisted;
        public int CountUnnamed;
        public int CountFixed;
        public int CountEncrypted;
        public long BytesUnused;
        public long BytesFixed;

        /// <summary>
        /// Builds a new list on each access, holding only assets whose state is Unused.
        /// </summary>
        public List<Asset> Deletable => Assets.Where(a => a.State == AssetState.Unused).ToList();

        /// <summary>
        /// Zeroes the counters and then recounts from Assets, so calling it again after states
        /// change gives fresh totals.
        /// </summary>
        public void Tally()
        {
            CountUsed = CountWeak = CountUnused = CountWhitelisted = CountUnnamed = 0;
            CountFixed = CountEncrypted = 0;
            BytesUnused = 0;
            foreach (var a in Assets)
            {
                switch (a.State)
                {
                    case AssetState.Used:        CountUsed++; break;
                    case AssetState.Weak:        CountWeak++; break;
                    case AssetState.Whitelisted: CountWhitelisted++; break;
                    case AssetState.Fixed:       CountFixed++; break;
                    case AssetState.Encrypted:   CountEncrypted++; break;
                    case AssetState.Unnamed:     CountUnnamed++; break;
                    // Unused and any unlisted state land here, and only these assets add their
                    // Size to BytesUnused.
                    default:                     CountUnused++; BytesUnused += a.Size; break;
                }
            }
        }
    }
}
