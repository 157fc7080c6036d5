/*
 * Looks among processes that share this process's name for one other than itself that has a main
 * window, restores that window if it is minimised and brings it to the foreground. It acts on the
 * first such process found and then stops. If none has a window, it does nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CastleBattle
{
    // A second start raises the launcher that already runs instead of opening
    // another window.
    internal static class Native
    {
        /// <summary>
        /// 9 is SW_RESTORE, the ShowWindow command that un-minimises a window.
        /// </summary>
        private const int Restore = 9;

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        public static void BringForward()
        {
            Process me = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(me.ProcessName))
            {
                IntPtr w = p.MainWindowHandle;
                // A process whose main window is not created yet, or is hidden, has a zero handle
                // and is passed over.
                if (p.Id == me.Id || w == IntPtr.Zero) continue;
                if (IsIconic(w)) ShowWindow(w, Restore);
                SetForegroundWindow(w);
                return;
            }
        }
    }
}
