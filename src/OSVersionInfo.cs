/*
 * Reports the operating system's name and bitness. Name queries WMI on every read and returns the
 * first instance's trimmed Caption; any failure is logged at debug level and gives "unknown".
 * ProcessorBits comes from Environment.Is64BitOperatingSystem.
 */
using System;
using System.Management;

namespace Zenvatra
{
    public static class OSVersionInfo
    {
        /// <summary>
        /// The OS caption from WMI Win32_OperatingSystem, such as "Microsoft Windows 10 Pro", or
        /// "unknown" when WMI cannot be read.
        /// </summary>
        public static string Name
        {
            get
            {
                try
                {
                    using (ManagementClass os = new ManagementClass("Win32_OperatingSystem"))
                    {
                        foreach (ManagementObject mo in os.GetInstances())
                        {
                            if (mo != null && mo["Caption"] != null)
                                return mo["Caption"].ToString().Trim();
                        }
                    }
                }
                catch (Exception e)
                {
                    Helper.log.Debug("OSVersionInfo: {0}", e.Message);
                }
                return "unknown";
            }
        }

        public static SoftwareArchitecture ProcessorBits
        {
            // This reflects the OS, not the process, so a 32-bit process on 64-bit Windows still
            // gives Bit64.
            get { return Environment.Is64BitOperatingSystem ? SoftwareArchitecture.Bit64 : SoftwareArchitecture.Bit32; }
        }
    }
}
