using System.Runtime.InteropServices;

namespace MdxCheck
{
    // 高 DPI：建第一个窗体前声明进程 DPI 感知（Mono 没有 user32，忽略）
    internal static class UiScale
    {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        /// <summary>
        /// This must run before the first window is created. A missing user32 is ignored.
        /// </summary>
        public static void Init() { try { SetProcessDPIAware(); } catch { } }
    }
}
