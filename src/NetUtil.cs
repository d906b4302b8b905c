/*
 * Reads the workgroup or domain name through netapi32 NetWkstaGetInfo at information level 100,
 * whose layout WKSTA_INFO_100 copies field by field. GetMachineNetBiosDomain returns null on a
 * nonzero status. Otherwise it frees the API-allocated buffer in finally, after the strings have
 * been copied out.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvatra
{
    public static class NetUtil
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WKSTA_INFO_100
        {
            public int wki100_platform_id;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wki100_computername;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string wki100_langroup;
            public int wki100_ver_major;
            public int wki100_ver_minor;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetWkstaGetInfo(string servername, int level, out IntPtr bufptr);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// The NetBIOS name of the domain or workgroup this machine belongs to, or null when
        /// the workstation information cannot be read.
        /// </summary>
        public static string GetMachineNetBiosDomain()
        {
            IntPtr buffer;
            if (NetWkstaGetInfo(null, 100, out buffer) != 0)
                return null;
            try
            {
                // PtrToStructure copies the LPWStr fields into managed strings, so the returned
                // name stays valid after the buffer is freed.
                WKSTA_INFO_100 info = (WKSTA_INFO_100)Marshal.PtrToStructure(buffer, typeof(WKSTA_INFO_100));
                return info.wki100_langroup;
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
        }
    }
}
