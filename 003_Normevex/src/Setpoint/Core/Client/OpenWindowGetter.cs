using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Setpoint.Core.Client
{
    /// <summary>
    /// Lists the visible top-level windows of the desktop that have a title, by handle.
    /// </summary>
    public static class OpenWindowGetter
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        public static IDictionary<IntPtr, string> GetOpenWindows()
        {
            var shellWindow = GetShellWindow();
            var windows = new Dictionary<IntPtr, string>();

            EnumWindows((hWnd, lParam) =>
            {
                if (hWnd == shellWindow || !IsWindowVisible(hWnd))
                {
                    return true;
                }

                var length = GetWindowTextLength(hWnd);
                if (length == 0)
                {
                    return true;
                }

                var title = new StringBuilder(length + 1);
                GetWindowText(hWnd, title, title.Capacity);
                windows[hWnd] = title.ToString();
                return true;
            }, IntPtr.Zero);

            return windows;
        }
    }
}
