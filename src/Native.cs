/*
 * Finds the game's main window and brings it to the front through user32 calls; a zero handle
 * stands for no window.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Landador
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(int processId);
        public static IntPtr WowWindow()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("Wow"))
                {
                    // Refresh drops cached process data, so a window created after the process was
                    // first seen is still found; processes without a window are passed over.
                    p.Refresh();
                    if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
                }
            }
            catch (Exception) { }
            return IntPtr.Zero;
        }
        public static void Front(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            // A minimised window is restored first (show command 9), then activated; errors are
            // ignored.
            try { if (IsIconic(hWnd)) ShowWindow(hWnd, 9); SetForegroundWindow(hWnd); }
            catch (Exception) { }
        }
    }
}
