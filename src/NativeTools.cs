using System;
using System.Runtime.InteropServices;

namespace Zenvatra
{
    public static class NativeTools
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32")]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern bool DeleteMenu(IntPtr hMenu, int uPosition, int uFlags);

        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Keeps the system and the display awake for as long as this process runs, so a phase is
        /// not cut off by sleep.
        /// </summary>
        public static void noIdle()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }

        /// <summary>
        /// Hides the taskbar and records its handle in Program.Trayhwnd, which CloseApp shows
        /// again.
        /// </summary>
        public static void TrayHide()
        {
            IntPtr hwnd = FindWindow("Shell_TrayWnd", null);
            Program.Trayhwnd = hwnd.ToInt32();
            ShowWindow(hwnd, SW_HIDE);
        }

        public static void TrayShow()
        {
            ShowWindow(FindWindow("Shell_TrayWnd", null), SW_SHOW);
        }
    }
}
