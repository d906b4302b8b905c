using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zenvatra
{
    /// <summary>
    /// Folder ACL changes for a re-linked profile. Failures are caught and logged, so one folder
    /// that cannot be changed does not stop the migration.
    /// </summary>
    public static class UserPermission
    {
        public static void RemoveUserRights(string path, string sid)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(path);
                DirectorySecurity security = folder.GetAccessControl();
                security.PurgeAccessRules(new SecurityIdentifier(sid));
                folder.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Helper.log.Error("RemoveUserRights: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Gives the SID full control of the folder, inherited by its subfolders and files.
        /// </summary>
        public static void SetUserSecurity(string path, string sid)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(path);
                DirectorySecurity security = folder.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                folder.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Helper.log.Error("SetUserSecurity: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Makes every subfolder and file inherit from the folder again, dropping their explicit
        /// rules.
        /// </summary>
        public static void ReplaceAllPermissionsFromObject(string path)
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
                {
                    DirectorySecurity security = Directory.GetAccessControl(dir);
                    ResetToInherited(security);
                    Directory.SetAccessControl(dir, security);
                }
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    FileSecurity security = File.GetAccessControl(file);
                    ResetToInherited(security);
                    File.SetAccessControl(file, security);
                }
            }
            catch (Exception ex)
            {
                Helper.log.Error("ReplaceAllPermissionsFromObject: {0}", ex.Message);
            }
        }

        private static void ResetToInherited(FileSystemSecurity security)
        {
            security.SetAccessRuleProtection(false, false);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                security.RemoveAccessRuleSpecific(rule);
            }
        }
    }
}
