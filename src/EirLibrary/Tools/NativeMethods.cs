/*
 * Declares P/Invoke signatures for three user32.dll window functions: bringing a window forward,
 * showing it asynchronously, and testing whether it is minimized.
 */
using System;
using System.Runtime.InteropServices;

namespace EirLibrary.Tools
{
    static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
    }
}
