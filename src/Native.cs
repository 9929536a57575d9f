using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MdxCheck
{
    internal static class Native
    {
        /// <summary>依赖 DLL 所在的目录</summary>
        public static string Dir
        {
            // Stays empty when no directory was found.
            get { return _dir; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        private static bool _done;
        private static string _dir = "";

        /// <summary>把 stormlib.dll + vcruntime140.dll 释放到固定目录并预加载。只释放一次，不重复写盘。</summary>
        public static void Ensure()
        {
            if (_done) return;
            // Set before any work, so a failed attempt is not retried on later calls.
            _done = true;
            try
            {
                // 1）exe 同目录已有 stormlib.dll 时直接用
                string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                if (File.Exists(Path.Combine(exeDir, "stormlib.dll")))
                {
                    _dir = exeDir;
                    SetDllDirectory(exeDir);
                    return;
                }

                // 2）exe 旁的“运行库”目录；没有就把依赖释放到那里，失败再退到 LocalAppData
                string nearby = Path.Combine(exeDir, "运行库");
                if (File.Exists(Path.Combine(nearby, "stormlib.dll")))
                {
                    Activate(nearby); return;
                }
                string[] tries = new[] { nearby, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MapCleaner", "运行库") };
                foreach (string root in tries)
                {
                    // Any exception here, such as an unwritable folder, moves on to the next root.
                    try
                    {
                        Directory.CreateDirectory(root);
                        // vcruntime140.dll is only extracted if stormlib.dll succeeded; if either
                        // resource is missing, the next root is tried.
                        if (Extract("stormlib.dll", Path.Combine(root, "stormlib.dll"))
                            && Extract("vcruntime140.dll", Path.Combine(root, "vcruntime140.dll")))
                        {
                            Activate(root); return;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void Activate(string dir)
        {
            _dir = dir;
            try { SetDllDirectory(dir); } catch { }
            // Loading by full path means later imports of stormlib.dll reuse this loaded module.
            try { LoadLibraryW(Path.Combine(dir, "stormlib.dll")); } catch { }
        }

        private static bool Extract(string resourceName, string targetPath)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (s == null) return false;
                // An existing file of the same length counts as already extracted; contents are
                // not compared.
                if (File.Exists(targetPath) && new FileInfo(targetPath).Length == s.Length) return true;
                using (FileStream fs = File.Create(targetPath)) s.CopyTo(fs);
            }
            return true;
        }
    }
}
