/*
 * Reads and changes the local Windows machine's name and domain membership through the WMI
 * Win32_ComputerSystem class, and finds a domain's NetBIOS name in Active Directory over LDAP.
 * GetComputerName, GetDomainName and GetNetbiosDomainName log failures through Helper.log and
 * return an empty string instead of throwing. JoinAdDomain and RenameComputer report success as a
 * bool taken from the WMI ReturnValue. RenameComputer calls GetDomainName first to qualify its
 * user name, so a change to that lookup changes the rename credentials. NetJoinDomain and
 * NetUnjoinDomain are declared for direct netapi32 calls beside the WMI route.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.DirectoryServices;

namespace Zenvatra
{
    public static class DomainUtils
    {
        /// <summary>
        /// These are bit values passed as FJoinOptions. They are powers of two, so they combine
        /// with |, e.g. NETSETUP_JOIN_DOMAIN | NETSETUP_ACCT_CREATE gives 1 + 2 = 3, the value
        /// JoinAdDomain sends.
        /// </summary>
        public enum JoinOptions : int
        {
            NETSETUP_JOIN_DOMAIN = 1,
            NETSETUP_ACCT_CREATE = 2,
            NETSETUP_ACCT_DELETE = 4,
            NETSETUP_WIN9X_UPGRADE = 16,
            NETSETUP_DOMAIN_JOIN_IF_JOINED = 32,
            NETSETUP_JOIN_UNSECURE = 64,
            NETSETUP_MACHINE_PWD_PASSED = 128,
            NETSETUP_DEFER_SPN_SET = 256,
        }

        /// <summary>
        /// NONE passes no flags, and NETSETUP_ACCT_DELETE reuses the value 4 from JoinOptions.
        /// </summary>
        public enum UnJoinOptions : int
        {
            NONE=0,
            NETSETUP_ACCT_DELETE = 4
        }

        /// <summary>
        /// The members take implicit values from emerg = 0 up to debug = 7, with none = 8 last, so
        /// a numeric comparison orders them from most to least severe.
        /// </summary>
        public enum Severity
        {
            emerg,
	        alert,
            crit,
	        err,
	        warning,
	        notice,
	        info,
	        debug,
            none
        }

        /// <summary>
        /// SetLastError = true lets a caller read the Win32 error through Marshal.GetLastWin32Error
        /// straight after the call. The int result is the status code that the native function
        /// returns.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetJoinDomain(String lpServer, String lpDomain, String lpAccountOU, String lpAccount, String lpPassword, DomainUtils.JoinOptions NameType);

        /// <summary>
        /// CharSet.Auto resolves to Unicode on Windows NT-family systems, which matches the
        /// explicit Unicode marshalling of NetJoinDomain.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int NetUnjoinDomain(string lpServer, string lpAccount, string lpPassword, DomainUtils.UnJoinOptions fUnjoinOptions);

        /// <summary>
        /// Returns the Name of the first non-null Win32_ComputerSystem instance. If opening or
        /// querying the WMI class throws, the exception is logged and an empty string is returned.
        /// </summary>
        public static string GetComputerName()
        {

            String workstationName = "";
            ManagementClass computerSystemClass;
            ManagementObjectCollection moc;
            try
            {
                computerSystemClass = new ManagementClass("Win32_ComputerSystem");
                moc = computerSystemClass.GetInstances();
            }
            catch (ManagementException e)
            {
                Helper.log.Error("Caught management exception looking up WMI - name not available. ({0})", e.Message);
                return (workstationName);
            }
            catch (Exception e)
            {
                Helper.log.Error("Caught unexpected exception looking up WMI - name not available. ({0})", e.Message);
                return (workstationName);
            }


            // The loop stops at the first non-null instance; if no instance comes back, the empty
            // initial value is returned.
            foreach (ManagementObject mo in moc)
            {
                if (mo != null)
                {
                    workstationName = mo["Name"].ToString();
                    break;
                }
            }
            return (workstationName);
            

        }

        /// <summary>
        /// Turns a DNS domain name into its NetBIOS name by searching the crossRef objects one
        /// level below CN=Partitions in the configuration partition. It returns an empty string
        /// when no entry matches, or when any step throws, in which case the message is logged.
        /// </summary>
        public static string GetNetbiosDomainName(string dnsDomainName)
        {
            string netbiosName = string.Empty;
            try
            {
            DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
            // The configurationNamingContext attribute of RootDSE holds the distinguished name of
            // the configuration partition, which contains the Partitions container that the search
            // below reads.
            string configNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString();

			DirectoryEntry crossReferenceEntry = new DirectoryEntry("LDAP://cn=Partitions," +  configNamingContext);


			// Set the SearchScope to OneLevel.
			DirectorySearcher crossReferenceSearcher = new DirectorySearcher(crossReferenceEntry);
			crossReferenceSearcher.SearchScope = SearchScope.OneLevel;

			// Only load the netBIOSName property.
			crossReferenceSearcher.PropertiesToLoad.Add("netbiosname");

			// Set the search filter.
			crossReferenceSearcher.Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", dnsDomainName);

			// Search.
			SearchResult searchResult = crossReferenceSearcher.FindOne();
            // FindOne returns null when no crossRef matches, which leaves the empty default in
            // place. The netBIOSName=* term in the filter means only entries that carry the
            // attribute can be found.
            if (searchResult != null)
            {
                netbiosName = searchResult.Properties["netbiosname"][0].ToString();
            }
            }
			catch (Exception e)
            {
                Helper.log.Error("GetNetbiosDomainName '{0}'", e.Message);
            }
			return netbiosName;
        }

        /// <summary>
        /// Binds straight to the local Win32_ComputerSystem instance, keyed by the machine name,
        /// and returns its Workgroup, or an empty string when that property is null. Unlike the
        /// other lookups it catches nothing, so WMI errors reach the caller.
        /// </summary>
        static string GetWorkGroup()
        {
            ManagementObject computerSystem = new ManagementObject(String.Format("Win32_ComputerSystem.Name='{0}'", Environment.MachineName));
            Object objdomain = computerSystem["Workgroup"];
            if (objdomain != null)
                Helper.log.Debug("GetWorkGroup {0}", objdomain);
            return (objdomain == null ? "" : objdomain.ToString());
        }

        /// <summary>
        /// Returns the domain when Win32_ComputerSystem reports partofdomain as true, and the local
        /// machine name otherwise, so a machine outside a domain still yields a usable account
        /// qualifier. An empty string comes back only when the WMI query throws.
        /// </summary>
        public static string GetDomainName()
        {
            String domainName = "";

            ManagementClass computerSystemClass;
            ManagementObjectCollection moc;
            try
            {
                computerSystemClass = new ManagementClass("Win32_ComputerSystem");
                moc = computerSystemClass.GetInstances();
            }
            catch (ManagementException e)
            {
                Helper.log.Error("Caught management exception on getting domain name: {0}", e.Message);
                return domainName;
            }
            catch (Exception e)
            {
                Helper.log.Error("Caught unexpected exception on getting domain name: {0}", e.Message);
                return domainName;
            }
            // The loop has no break, so if several non-null instances were returned, the value
            // from the last one would be kept.
            foreach (ManagementObject mo in moc)
            {
                if (mo != null)
                {
                    if ((bool)mo["partofdomain"])
                    {
                        domainName = mo["domain"].ToString();
                        Helper.log.Info("System is part of domain '{0}'", domainName);
                    }
                    else
                    {
                        domainName = System.Environment.MachineName;
                    }
                }
            }
            return domainName;
        }

        /// <summary>
        /// Joins the local computer to NewDomain through WMI JoinDomainOrWorkgroup, creating the
        /// computer account, and returns true only for a ReturnValue of 0. A ManagementException
        /// yields false; any other exception propagates after the finally block disposes the WMI
        /// object.
        /// </summary>
        public static bool JoinAdDomain(String NewDomain,
                                String UserName,
                                String Password)
        {
            Helper.log.Info("Joining computer '{0}' to {1} ...", Environment.MachineName, NewDomain);
            ManagementObject computerSystem = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + Environment.MachineName + "'"));
            try
            {
                // "Joins a computer to a domain or unjoins a computer from its domain to the workgroup.

                try
                {
                    ManagementBaseObject inp = computerSystem.GetMethodParameters("JoinDomainOrWorkgroup");
                    inp["Name"] = NewDomain;
                    inp["Password"] = Password;
                    // The account is qualified with the target domain, e.g. domain CORP and user
                    // admin give CORP\admin.
                    inp["UserName"] = NewDomain + @"\" + UserName;
                    // The cast to int is needed because the WMI parameter is numeric; the combined
                    // flags evaluate to 3.
                    inp["FJoinOptions"] = (int)(JoinOptions.NETSETUP_JOIN_DOMAIN | JoinOptions.NETSETUP_ACCT_CREATE);

                    Helper.log.Info("Joining machine to domain '{0}'...",inp["Name"]);

                    ManagementBaseObject res = computerSystem.InvokeMethod("JoinDomainOrWorkgroup", inp, null);
                    Helper.log.Info("JoinDomainOrWorkgroup return code: '{0}'", res["ReturnValue"]);

                    // ReturnValue is unboxed as uint because the WMI method returns a uint32, and
                    // any nonzero code counts as failure.
                    if ( (uint)(res.Properties["ReturnValue"].Value) != 0 )
                    {
                        Helper.log.Error("JoinDomainOrWorkgroup failed with return code: '{0}'", res["ReturnValue"]);
                        return false;
                    }

                }
                catch (ManagementException me)
                {
                    Helper.log.Error("Unable to join domain '{0}'",NewDomain,me);
                    return false;
                }
                return true;
            }
            finally
            {
                if (computerSystem != null) { computerSystem.Dispose(); }
            }
        }

        /// <summary>
        /// Moves the computer into a workgroup named Migration by passing positional arguments to
        /// JoinDomainOrWorkgroup, with the remaining three left null. The return code is only
        /// logged, and any exception is logged and swallowed, so callers get no success signal.
        /// </summary>
        public static void JoinWorkgroup()
        {
            using (ManagementObject computerSystem = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + Environment.MachineName + "'")))
            {
                 try
                {
                    object[] methodArgs = new Object[] { "Migration", null, null, null };
                    object objReturnValue = computerSystem.InvokeMethod("JoinDomainOrWorkgroup", methodArgs);

                    Helper.log.Info("JoinDomainOrWorkgroup return code: '{0}'", objReturnValue);

                }
                catch (Exception ex)
                {
                    Helper.log.Error( "Unable join Workgroup '{0}'" , ex.Message); 
                }
            } // End Using
        }

        /// <summary>
        /// Renames the local computer through the WMI Rename method and returns true only for a
        /// ReturnValue of 0, or false on a ManagementException. UserName is prefixed with the
        /// result of GetDomainName, so on a machine outside a domain the prefix is the current
        /// machine name, e.g. PC1 and admin give PC1\admin.
        /// </summary>
        public static bool RenameComputer(string NewName, String UserName, String Password)
        {
            // This lookup runs before the WMI object is created. If it fails it returns an empty
            // string, and the user name becomes \admin.
            string domainName = GetDomainName();

            using (ManagementObject computerSystem = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + Environment.MachineName + "'")))
                {

            try
                {
                    ManagementBaseObject inp = computerSystem.GetMethodParameters("Rename");
                    inp["Name"] = NewName;
                    inp["Password"] = Password;
                    inp["UserName"] = domainName + @"\" + UserName;
                    ManagementBaseObject res = computerSystem.InvokeMethod("Rename", inp, null);

                    Helper.log.Info("Machine Rename return code: '{0}'", res["ReturnValue"]);

                    if ( (uint)(res.Properties["ReturnValue"].Value) != 0 )
                    {
                        Helper.log.Error("Unable to change Machine Name from '{0}' to '{1}'", Environment.MachineName, NewName);
                        return false;
                    }
                    return true;
                }
                catch (ManagementException me)
                {
                    Helper.log.Error("Unable to rename computer '{0}'", NewName, me.Message);
                    return false;
                }
          }
        }
    }
}
