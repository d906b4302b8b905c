/*
 * Makes registry changes under HKEY_LOCAL_MACHINE: a Run entry that starts this exe at logon,
 * automatic logon for a given account, hiding the last user name, and the matching removals. It
 * also reads current-user values, converts SID text to binary form, and renames a key by a
 * recursive copy followed by a delete. The methods that write catch every exception, log it
 * through Helper.log and return false.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace Zenvatra
{
    /// <summary>
    /// Registry changes for the migration. Each bool says whether the change was made.
    /// </summary>
    public static class RegUtil
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string PoliciesSystemKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// The full path of the running assembly. SetAutoStart writes it in quotes, so a path with
        /// spaces is not split at the first space.
        /// </summary>
        private static readonly string codebase = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// The assembly name is the Run value's name, so SetAutoStart overwrites one entry and
        /// DelAutoStart finds that same entry.
        /// </summary>
        private static readonly string appname = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Starts this exe when anyone logs on, so the next phase runs after the reboot.
        /// </summary>
        public static bool SetAutoStart()
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when missing. Writing
                // under HKEY_LOCAL_MACHINE needs administrator rights, and a refusal throws and
                // ends in false.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
                {
                    key.SetValue(appname, "\"" + codebase + "\"", RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception ex)
            {
                Helper.log.Error("SetAutoStart: {0}", ex.Message);
                return false;
            }
        }

        public static bool DelAutoStart()
        {
            return DeleteValues(RunKey, appname);
        }

        public static bool SetAutoLogin(string user, string password)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WinlogonKey))
                {
                    // Winlogon reads these values at startup: AutoAdminLogon "1" logs on as
                    // DefaultUserName with DefaultPassword, which is stored as plain text. The
                    // machine name as DefaultDomainName makes it a local account.
                    key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
                    key.SetValue("DefaultUserName", user, RegistryValueKind.String);
                    key.SetValue("DefaultPassword", password, RegistryValueKind.String);
                    key.SetValue("DefaultDomainName", Environment.MachineName, RegistryValueKind.String);
                }
                return true;
            }
            catch (Exception ex)
            {
                Helper.log.Error("SetAutoLogin: {0}", ex.Message);
                return false;
            }
        }

        public static bool DelAutoLogin()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WinlogonKey, true))
                {
                    if (key == null)
                        return false;
                    // AutoAdminLogon is set to "0" rather than deleted. The result of DeleteValues
                    // is ignored, so true means automatic logon is off even when no credential
                    // values were present.
                    key.SetValue("AutoAdminLogon", "0", RegistryValueKind.String);
                }
                DeleteValues(WinlogonKey, "DefaultUserName", "DefaultPassword", "DefaultDomainName");
                return true;
            }
            catch (Exception ex)
            {
                Helper.log.Error("DelAutoLogin: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets DontDisplayLastUserName, so the logon screen no longer offers the migration
        /// account.
        /// </summary>
        public static bool SetDisplayLastUser()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PoliciesSystemKey))
                {
                    key.SetValue("DontDisplayLastUserName", 1, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception ex)
            {
                Helper.log.Error("SetDisplayLastUser: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A string value under the current user's hive, or null when the key or value is absent.
        /// </summary>
        public static string GetUserStringValue(string keyName, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                // "as string" gives null for a value of another kind, such as a DWORD, as well as
                // for a missing one.
                return key == null ? null : key.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// The binary form of a SID given as "S-1-5-…" text, as the ProfileList Sid value holds it.
        /// </summary>
        public static byte[] GetSidBinary(string sid)
        {
            // Throws ArgumentException for text that is not a valid SID, and nothing here catches
            // it.
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            // BinaryLength is 8 bytes plus 4 per sub-authority; S-1-5-21-a-b-c-d has five
            // sub-authorities, giving 28 bytes.
            byte[] binary = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binary, 0);
            return binary;
        }

        /// <summary>
        /// Copies the subkey with all its values, their kinds and its subkeys under the new name,
        /// then deletes the old one.
        /// </summary>
        public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            try
            {
                using (RegistryKey source = parentKey.OpenSubKey(subKeyName))
                {
                    if (source == null)
                        return false;
                    // CreateSubKey opens the target if it already exists, so the copy merges into
                    // it and overwrites same-named values.
                    using (RegistryKey destination = parentKey.CreateSubKey(newSubKeyName))
                        CopyKey(source, destination);
                }
                // The old key is deleted only after the copy finishes without an exception. A
                // failure partway leaves both keys, with the new one partly filled.
                parentKey.DeleteSubKeyTree(subKeyName);
                return true;
            }
            catch (Exception ex)
            {
                Helper.log.Error("RenameSubKey: {0}", ex.Message);
                return false;
            }
        }

        private static void CopyKey(RegistryKey source, RegistryKey destination)
        {
            foreach (string valueName in source.GetValueNames())
            {
                destination.SetValue(valueName,
                    source.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    source.GetValueKind(valueName));
            }
            foreach (string subKeyName in source.GetSubKeyNames())
            {
                using (RegistryKey sourceSub = source.OpenSubKey(subKeyName))
                using (RegistryKey destinationSub = destination.CreateSubKey(subKeyName))
                {
                    CopyKey(sourceSub, destinationSub);
                }
            }
        }

        /// <summary>
        /// True when at least one of the values was there and has been deleted.
        /// </summary>
        private static bool DeleteValues(string keyName, params string[] valueNames)
        {
            try
            {
                bool deleted = false;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    if (key == null)
                        return false;
                    foreach (string valueName in valueNames)
                    {
                        // This check comes first because DeleteValue throws for a missing name.
                        // Absent names are skipped, so if none of three names is present the
                        // result is false.
                        if (key.GetValue(valueName) != null)
                        {
                            key.DeleteValue(valueName);
                            deleted = true;
                        }
                    }
                }
                return deleted;
            }
            catch (Exception ex)
            {
                Helper.log.Error("DeleteValues: {0}", ex.Message);
                return false;
            }
        }
    }
}
