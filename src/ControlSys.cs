/*
 * Shuts down, restarts or logs off Windows through user32 ExitWindowsEx. ExitWindows first opens
 * this process's access token, looks up the shutdown privilege's LUID and enables it in the token,
 * because ExitWindowsEx refuses to shut down or restart without it. Only then does it send the
 * request. A failure at any step is logged with its Win32 error code and gives false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zenvatra
{
    public static class ControlSys
    {
        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x8;
        private const int SE_PRIVILEGE_ENABLED = 0x2;
        private const int EWX_FORCE = 0x4;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Mirrors TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES entry, and Count = 1 below says
        /// so. Pack = 1 keeps the 8-byte Luid at offset 4, right after Count, where default packing
        /// would move it to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TokPriv1Luid NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int uFlags, int dwReason);

        /// <summary>
        /// Enables the shutdown privilege for this process, then asks Windows to log off, shut
        /// down or restart; force closes programs without asking them.
        /// </summary>
        public static bool ExitWindows(RestartOptions how, bool force)
        {
            IntPtr token;
            TokPriv1Luid tp = new TokPriv1Luid { Count = 1, Attr = SE_PRIVILEGE_ENABLED };
            // The three calls run in order and stop at the first failure, so GetLastWin32Error
            // below reports the call that failed. BufferLength 0 and the null pointers ask for no
            // copy of the previous state.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)
                || !LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out tp.Luid)
                || !AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                Helper.log.Error("ExitWindows: shutdown privilege not granted ({0})", Marshal.GetLastWin32Error());
                return false;
            }
            // The RestartOptions value is the action flag, and EWX_FORCE is ORed in when force is
            // set; Reboot with force gives 2 | 4 = 6.
            if (!ExitWindowsEx((int)how | (force ? EWX_FORCE : 0), 0))
            {
                Helper.log.Error("ExitWindows: {0} failed ({1})", how, Marshal.GetLastWin32Error());
                return false;
            }
            return true;
        }
    }
}
