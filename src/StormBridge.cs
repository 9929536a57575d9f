using System;
using System.Runtime.InteropServices;

namespace MdxCheck
{
    /// <summary>
    /// StormLib 插桩：自研读取器找不到 / 解不开的文件（PKWare、Huffman、bzip2 扇区，怪表）交给 StormLib 读。
    /// 没有 stormlib.dll 时一律返回 null，不影响自研读取器。
    /// </summary>
    internal static class StormBridge
    {
        /// <summary>
        /// The archive path is marshaled with CharSet.Auto, which is wide on Windows. Names inside
        /// the archive go as ANSI.
        /// </summary>
        [DllImport("stormlib.dll", CharSet = CharSet.Auto)] [return: MarshalAs(UnmanagedType.I1)]
        static extern bool SFileOpenArchive(string name, uint priority, uint flags, out IntPtr mpq);
        [DllImport("stormlib.dll", CharSet = CharSet.Ansi)] [return: MarshalAs(UnmanagedType.I1)]
        static extern bool SFileOpenFileEx(IntPtr mpq, string name, uint scope, out IntPtr file);
        [DllImport("stormlib.dll")] static extern uint SFileGetFileSize(IntPtr file, IntPtr high);
        [DllImport("stormlib.dll")] [return: MarshalAs(UnmanagedType.I1)]
        static extern bool SFileReadFile(IntPtr file, byte[] buf, uint toRead, out uint read, IntPtr overlapped);
        [DllImport("stormlib.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool SFileCloseFile(IntPtr file);
        [DllImport("stormlib.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool SFileCloseArchive(IntPtr mpq);

        const uint READ_ONLY = 0x100;

        public static void Install()
        {
            Native.Ensure();
            // The fallback always asks for the whole file.
            MpqArchive.StormFallback = (path, name) => Read(path, name, 0);
        }

        /// <summary>用 StormLib 读文件开头 max 字节；读不了返回 null。</summary>
        public static byte[] TryHead(string mpqPath, string name, int max) { return Read(mpqPath, name, max); }

        // max = 0 读整个文件
        static byte[] Read(string mpqPath, string name, int max)
        {
            IntPtr mpq = IntPtr.Zero, f = IntPtr.Zero;
            try
            {
                // Every call opens and closes the archive again, so no handle outlives a read.
                if (!SFileOpenArchive(mpqPath, 0, READ_ONLY, out mpq)) return null;
                // Names inside the archive are passed with backslashes; forward slashes are
                // converted first.
                if (!SFileOpenFileEx(mpq, name.Replace('/', '\\'), 0, out f)) return null;
                uint size = SFileGetFileSize(f, IntPtr.Zero);
                // An all-ones size is treated as failure. The high size word is never requested.
                if (size == 0xFFFFFFFFu) return null;
                // With max 4096, a 10000-byte file reads 4096 bytes and a 100-byte file reads 100.
                uint want = max > 0 ? Math.Min(size, (uint)max) : size;
                var buf = new byte[want];
                uint got;
                if (!SFileReadFile(f, buf, want, out got, IntPtr.Zero) && got != want) return null;
                return buf;
            }
            catch { return null; }   // 没有 stormlib.dll / 入口不对
            finally
            {
                // The file is closed before the archive. Errors here are swallowed so nothing
                // escapes the finally block.
                try { if (f != IntPtr.Zero) SFileCloseFile(f); if (mpq != IntPtr.Zero) SFileCloseArchive(mpq); } catch { }
            }
        }
    }
}
