/*
 * Decides whether a resource path is covered by a whitelist read from text. Parse splits the text
 * into lines, skips blank and comment lines, and passes each remaining line to Add. Add lowercases
 * the entry, converts slashes to backslashes and files it as a glob, a file or a directory. Match
 * tests a name against globs, then directories, then files. Text writes the normalized entries
 * back under header comments that Parse skips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MdxCheck
{
    // =====================================================================
    //  白名单
    // =====================================================================
    internal sealed class Whitelist
    {
        public static readonly string[] AssetExt = { ".mdx", ".mdl", ".blp", ".tga", ".dds" };

        /// <summary>
        /// Entries with * or ? become globs. An entry becomes a file if it ends in an asset
        /// extension or has a dot, not at its start, after its last backslash. Otherwise it becomes
        /// a directory with trailing backslashes removed. For example, "UI\Feedback" becomes the
        /// directory ui\feedback, and "*.tga" becomes a glob.
        /// </summary>
        public void Add(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return;
            var s = entry.Trim().Trim('"');
            if (s.Length == 0) return;
            var low = s.ToLowerInvariant().Replace('/', '\\').TrimStart('\\');
            if (s.IndexOf('*') >= 0 || s.IndexOf('?') >= 0) { _globs.Add(low); Raw.Add(entry.Trim()); return; }
            if (HasAssetExt(low) || (low.IndexOf('.') > 0 && low.LastIndexOf('\\') < low.LastIndexOf('.'))) _files.Add(low);
            else _dirs.Add(low.TrimEnd('\\'));
            Raw.Add(entry.Trim());
        }

        static bool HasAssetExt(string n)
        {
            foreach (var e in AssetExt) if (n.EndsWith(e)) return true;
            return false;
        }

        /// <summary>
        /// Globs are tested against both the full path and the base name, so "*.blp" matches at any
        /// depth. A directory matches itself and anything below it: ui\feedback matches
        /// ui\feedback\x.blp but not ui\feedbackx. A file entry without a backslash matches that
        /// base name in any folder.
        /// </summary>
        public bool Match(string name)
        {
            if (Count == 0 || string.IsNullOrEmpty(name)) return false;
            var s = name.ToLowerInvariant().Replace('/', '\\');
            var baseName = s.Substring(s.LastIndexOf('\\') + 1);
            foreach (var g in _globs) if (Glob(g, s) || Glob(g, baseName)) return true;
            foreach (var d in _dirs) if (s == d || s.StartsWith(d + "\\", StringComparison.Ordinal)) return true;
            foreach (var f in _files)
            {
                if (s == f) return true;
                if (f.IndexOf('\\') < 0 && baseName == f) return true;
            }
            return false;
        }

        /// <summary>
        /// '?' matches any one character and '*' matches any run of characters. On a mismatch it
        /// goes back to the last star and lets it take one more character. Tracing "a*c" against
        /// "abc": a matches, the star is recorded, c fails against b, the star takes b, then c
        /// matches, giving true.
        /// </summary>
        static bool Glob(string pat, string s)
        {
            int p = 0, i = 0, star = -1, mark = 0;
            while (i < s.Length)
            {
                if (p < pat.Length && (pat[p] == '?' || pat[p] == s[i])) { p++; i++; continue; }
                if (p < pat.Length && pat[p] == '*') { star = p++; mark = i; }
                else if (star >= 0) { p = star + 1; i = ++mark; }
                else return false;
            }
            while (p < pat.Length && pat[p] == '*') p++;
            return p == pat.Length;
        }

        readonly List<string> _dirs = new List<string>();
        readonly List<string> _files = new List<string>();
        readonly List<string> _globs = new List<string>();
        /// <summary>
        /// Holds each accepted entry as trimmed original text. Text does not use it.
        /// </summary>
        public List<string> Raw = new List<string>();

        public int Count { get { return _dirs.Count + _files.Count + _globs.Count; } }
        public bool IsEmpty { get { return Count == 0; } }

        public static Whitelist Load(string path)
        {
            // A missing or unset path gives an empty whitelist, for which Match always returns
            // false.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new Whitelist();
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        public static Whitelist Parse(string text)
        {
            var wl = new Whitelist();
            if (string.IsNullOrEmpty(text)) return wl;
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // Comment prefixes are checked after trimming, and "#" is accepted as well as the
                // two prefixes named in the header.
                if (line.Length == 0 || line.StartsWith("--") || line.StartsWith("//") || line.StartsWith("#")) continue;
                wl.Add(line);
            }
            return wl;
        }

        /// <summary>
        /// Writes entries grouped as directories, files, then globs, in lowercase. The original
        /// order and case are lost.
        /// </summary>
        public string Text()
        {
            var sb = new StringBuilder();
            sb.AppendLine("-- 白名单：一行一项；大小写不敏感；支持 * 通配符（目录写 UI\\Feedback 即整目录）");
            sb.AppendLine("-- 注释用 -- 或 // 开头");
            foreach (var d in _dirs) sb.AppendLine(d);
            foreach (var f in _files) sb.AppendLine(f);
            foreach (var g in _globs) sb.AppendLine(g);
            return sb.ToString();
        }
    }
}
