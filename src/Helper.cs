/*
 * Holds settings read from config.ini in shared static fields and offers helpers for managing
 * local Windows accounts, checking Administrators membership, drawing a console progress bar,
 * querying Windows Security Center through WMI, and setting or clearing auto-start and auto-login
 * through RegUtil. LoadDefaults fills userName, userPassword, the domain fields and silent, and
 * replaces log. It must run before DeleteUser, CreateLocalUser or CreateAutoReg, which read those
 * fields. Account work uses two APIs: the WinNT DirectoryEntry provider and
 * System.DirectoryServices.AccountManagement principal contexts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Management;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Diagnostics;



namespace Zenvatra
{
    public static class Helper
    {
        /// <summary>
        /// Static initializers run in textual order, so config exists before loglevel reads from it
        /// further down.
        /// </summary>
        public static IniConfig config = new IniConfig(@"config.ini");
        private static string codebase = System.Reflection.Assembly.GetExecutingAssembly().Location;
        private static string path = Path.GetDirectoryName(codebase);
        private static readonly string filename = Path.GetFileName(codebase);
        public static string userName;
        public static string userPassword;
        public static string domain;
        public static string[] olddomains;
        public static string[] newdomains;
        public static bool silent;
        public static string defaultdomain;
        /// <summary>
        /// A Debug-level console logger, used only until LoadDefaults replaces it with one at the
        /// configured level.
        /// </summary>
        public static ServerLogger log = new ConsoleLogger(ServerLogLevel.Debug);
        /// <summary>
        /// Reads the "debug" value under "main". Convert.ToInt32 turns a null string into 0, but
        /// non-numeric text throws while the type is initialized.
        /// </summary>
        private static int loglevel = Convert.ToInt32(config.GetValue("debug", "main"));


        /// <summary>
        /// Both the log file name and the log name become the executable's name without its
        /// extension, so "Migrate.exe" gives "Migrate".
        /// </summary>
        public static void LoadDefaults()
        {
            log = new ConsoleLogger((ServerLogLevel)loglevel);
            ConLogger.logfilename = Path.GetFileNameWithoutExtension(filename);
            ConLogger.logname = Path.GetFileNameWithoutExtension(filename);
            userName = config.GetValue("user", "main");
            // The password is kept Base64-encoded in the config; invalid Base64 makes
            // Convert.FromBase64String throw FormatException here.
            userPassword = Base64Decode(config.GetValue("password", "main"));
            olddomains = config.GetValues("olddomains");
            domain = config.GetValue("domain", "newdomain");
            silent = ToBoolean(config.GetValue("silent", "main"));
            defaultdomain = config.GetValue("defaultdomain", "main");
            // Always two entries: the studomain domain first, then the newdomain domain, which is
            // the same value as domain.
            newdomains = new string[] { config.GetValue("domain", "studomain"), config.GetValue("domain", "newdomain") };
        }



        /// <summary>
        /// True only when the current process token carries the built-in Administrators role; under
        /// UAC an unelevated administrator gets false.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Exact, case-sensitive match through Array.IndexOf; a null values array throws
        /// ArgumentNullException.
        /// </summary>
        public static bool InArray(string str, string[] values)
        {
            if (Array.IndexOf(values, str) > -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Draws brackets at columns 0 and 32, fills green cells from column 1, pads gray through
        /// column 31, then writes the count at column 35. Each unit of progress is worth 30/tot
        /// cells, and the &lt; test rounds up: at 1 of 4, onechunk is 7.5, so i runs 0 to 7, giving
        /// green in columns 1–8 and gray in 9–31.
        /// </summary>
        public static void ProgressBar(int progress, int tot)
        {
            Console.CursorLeft = 0;
            Console.Write("[");
            Console.CursorLeft = 32;
            Console.Write("]");
            Console.CursorLeft = 1;
            float onechunk = 30.0f / tot;
            int position = 1;
            for (int i = 0; i < onechunk * progress; i++)
            {
                Console.BackgroundColor = ConsoleColor.Green;
                Console.CursorLeft = position++;
                Console.Write(" ");
            }

            for (int i = position; i <= 31; i++)
            {
                Console.BackgroundColor = ConsoleColor.Gray;
                Console.CursorLeft = position++;
                Console.Write(" ");
            }

            Console.CursorLeft = 35;
            // Resets the background so later console output isn't drawn in the bar's colour.
            Console.BackgroundColor = ConsoleColor.Black;
            Console.Write(progress + " of " + tot + "    ");
        }

        /// <summary>
        /// Case-insensitive; only "true", "t" and "1" give true, and unrecognised text gives false
        /// like the explicit false cases. A null value throws at ToLower.
        /// </summary>
        public static bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                    return true;
                case "t":
                    return true;
                case "1":
                    return true;
                case "0":
                    return false;
                case "false":
                    return false;
                case "f":
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// UTF-8 bytes to Base64. Base64Decode reverses it, so the two round-trip any string.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        /// <summary>
        /// Removes the local account named by userName through the WinNT provider. Find throws when
        /// the account is absent; that is caught, logged under "Account.Delete", and reported as
        /// false.
        /// </summary>
        public static bool DeleteUser()
        {
            try
            {
                using DirectoryEntry AD = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
                DirectoryEntry user = AD.Children.Find(userName, "user");
                AD.Children.Remove(user);
                user.Close();
                AD.Close();
                Helper.log.Info("Deleted Account " + userName);
                return true;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("deleting account {0} {1}", userName, ex.Message), "Account.Delete");
                return false;
            }
        }

        /// <summary>
        /// The parameter is not used. The check runs on the current user's authorization groups,
        /// which include nested ones, looking for one named exactly "Administrators".
        /// </summary>
        public static bool UserinGroup(string UserName)
        {
            var groups = UserPrincipal.Current.GetAuthorizationGroups();
            var group = groups.FirstOrDefault(principal => principal.Name == "Administrators");
            return group != null;
        }

        /// <summary>
        /// Sid must be a binary SID byte array, such as an objectSid property value; the result is
        /// the "S-1-..." string form.
        /// </summary>
        public static string ConvertToSid(Object Sid)
        {
            return new SecurityIdentifier((byte[])Sid, 0).ToString();
        }

        /// <summary>
        /// Copies the raw UTF-16 code units, two bytes per char, with no text encoding. GetString
        /// reverses this.
        /// </summary>
        public static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static string GetString(byte[] bytes)
        {
            // An odd byte count makes BlockCopy throw ArgumentException, because the count then
            // exceeds the char buffer.
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Resolves username as a domain account, then compares its sAMAccountName
        /// case-insensitively with every recursive member of the local Administrators group. If the
        /// domain lookup finds nobody, the loop never matches and the result is false.
        /// </summary>
        public static Boolean isAdmin(String username)
        {
            using (PrincipalContext machineContext = new PrincipalContext(ContextType.Machine, Environment.MachineName))
            using (PrincipalContext domainContext = new PrincipalContext(ContextType.Domain))
            {

                UserPrincipal user = UserPrincipal.FindByIdentity(domainContext, IdentityType.SamAccountName, username);

                GroupPrincipal group = GroupPrincipal.FindByIdentity(machineContext, "Administrators");
                foreach (UserPrincipal groupUser in group.GetMembers(true))
                {
                    if (user != null)
                    {
                        if (user.SamAccountName.ToUpper() == groupUser.SamAccountName.ToUpper())
                            return true; //If the users samAccountName is found in the group, return true
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Produces one "Name: value" line per key. When several products share a property name,
        /// NameValueCollection returns their values comma-joined under one key.
        /// </summary>
        public static string GetAntiVirusInfoString(string product = "AntiVirusProduct")
        {
            NameValueCollection col = GetAntiVirusInfo(product);

            string info = string.Empty;

            foreach (string k in col.AllKeys)
            {
                info = info + k + ": " + col[k] + Environment.NewLine;
            }

            return info;
        }

        public static NameValueCollection GetAntiVirusInfo(string product = "AntiVirusProduct")
        {
            // product is pasted into the WQL text, so a non-null name may hold only letters,
            // digits and underscores; any other name returns an empty collection without querying.
            if (product != null && !product.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                return new NameValueCollection();
            }

            using ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher(@"root\SecurityCenter2",
                        "SELECT * FROM " + product);
            NameValueCollection information = new NameValueCollection();
            using ManagementObjectCollection products = searcher.Get();
            foreach (ManagementObject virusChecker in products)
            {
                foreach (PropertyData data in virusChecker.Properties)
                {
                    // Null WMI property values are stored as null entries, not skipped.
                    information.Add(data.Name, data.Value?.ToString());
                }

            }
            return information;
        }


        /// <summary>
        /// Looks the name up among the machine's local accounts; any lookup failure is logged as a
        /// warning and reported as false.
        /// </summary>
        public static bool CheckLocalUser(string userName)
        {
            try
            {
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Machine, Environment.MachineName))

                using (UserPrincipal p = UserPrincipal.FindByIdentity(ctx, userName))
                if (p != null)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                log.Warn("CheckLocalUser: {0}", ex.Message);
                return false;
            }
        }

        public static bool userExists(string userName)
        {
            try
            {
                // Binds straight to the user's WinNT path; a missing account throws on access to
                // Name rather than yielding null.
                using (var de = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + userName + ",user"))
                {
                    string existingUser = de.Name;

                    // Case-sensitive comparison with the provider's stored name, so a name
                    // differing only in case returns false.
                    if (existingUser == userName)
                    {
                        log.Warn("Username {0} already exsits", userName);
                        return true;
                    }

                }
                return false;
            }
            catch (Exception ex)
            {
                // The "name could not be found" exception is the ordinary not-found case and is
                // not logged; other errors are logged.
                if(!ex.Message.Contains("name could not be found"))
                    log.Warn(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds to the named local group and checks that its schema class is "group", ignoring
        /// case. It then calls the ADSI Add method with a member path built from userName alone,
        /// with no machine prefix. Returns false for a non-group or any exception, and the finally
        /// block disposes the entry either way.
        /// </summary>
        public static bool AddUserToLocalGroup(string userName, string groupName)
        {
            DirectoryEntry directoryEntry = null;
            try
            {


                directoryEntry = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + groupName + ",group");
                if (directoryEntry == null || string.IsNullOrEmpty(directoryEntry.SchemaClassName)
                        || String.Compare(directoryEntry.SchemaClassName, "group", true,
                                System.Globalization.CultureInfo.CurrentUICulture) != 0)
                {
                    return false;
                }

                string groupMemberPath = "WinNT://" + userName + ",user";

                directoryEntry.Invoke("Add", groupMemberPath);
                directoryEntry.CommitChanges();

                log.Info("{0} was added to the {1} group", userName, groupName);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("AddUserToLocalGroup: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (directoryEntry != null)
                    directoryEntry.Dispose();
            }
        }

        /// <summary>
        /// Adds the user through the WinNT provider, sets FullName and the password, and commits.
        /// It then adds the user to Administrators when isAdmin is set, otherwise to Guests.
        /// Exceptions are only printed to the console, so the caller learns nothing of failure.
        /// </summary>
        public static void CreateUserAccount(string login, string password, string fullName, bool isAdmin)
        {
            try
            {
                DirectoryEntry AD = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
                DirectoryEntries users = AD.Children;
                DirectoryEntry newuser = users.Add(login, "user");
                newuser.Properties["FullName"].Add(fullName);
                newuser.Invoke("SetPassword", new object[] { password });
                newuser.CommitChanges();
                DirectoryEntry group;

                if (isAdmin)
                {
                    group = AD.Children.Find("Administrators", "group");
                    if (group != null) { group.Invoke("Add", new object[] { newuser.Path }); }
                }
                else
                {
                    group = AD.Children.Find("Guests", "group");
                    if (group != null) { group.Invoke("Add", new object[] { newuser.Path }); }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Creates the account from userName and userPassword, which LoadDefaults must have set,
        /// with a password that never expires. It then adds the account to Administrators. The true
        /// result covers creation only, since AddUserToLocalGroup logs its own failure.
        /// </summary>
        public static bool CreateLocalUser()
        {

            PrincipalContext pc = null;
            try
            {
                log.Info("CreateLocalUser: Creating user context");
                pc = new PrincipalContext(ContextType.Machine, Environment.MachineName);
            }
            catch (Exception x)
            {
                log.Error("CreateLocalUser: {0}", x.Message);
                // Shows the context-creation error in a dialog before returning false.
                xDialog.MsgBox.Show(x.Message, "Exception",
                                xDialog.MsgBox.Buttons.OK,
                                xDialog.MsgBox.BoxIcon.Shield, xDialog.MsgBox.AnimateStyle.FadeIn);
                return false;
            }

            UserPrincipal up = null;
            try
            {
                log.Info("Building User Information");
                up = new UserPrincipal(pc);
                up.Name = userName;
                up.DisplayName = "Migration Administrator";
                up.Description = "A user account for migrating the computer account to the school.example Domain";
                up.PasswordNeverExpires = true;
                up.SetPassword(userPassword);
                up.Enabled = true;
                log.Info("Creating New User {0}", userName);
                up.Save();
                log.Info("{0} was created", userName);
                // The principal and context are disposed before the group add, which opens its own
                // DirectoryEntry.
                up.Dispose();
                pc.Dispose();
                AddUserToLocalGroup(userName, "Administrators");
                return true;
            }
            catch (Exception e)
            {
                log.Error("Create user failed: {0}", e.Message);
                // up may still be null if the UserPrincipal constructor threw, hence the
                // null-conditional dispose.
                up?.Dispose();
                pc.Dispose();
                xDialog.MsgBox.Show("Failed to create user. " + e.Message, "ERROR",
                                    xDialog.MsgBox.Buttons.OK,
                                    xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                return false;
            }
        }

        /// <summary>
        /// Sends one synchronous ICMP echo with the default timeout; Ping.Send throws PingException
        /// when the request cannot be sent at all.
        /// </summary>
        public static void CheckLocalServers()
        {
            Ping pingSender = new Ping();
            PingReply reply = pingSender.Send("192.168.1.2");
        }

        /// <summary>
        /// Uses the credentials loaded by LoadDefaults. Each step is logged only when RegUtil
        /// reports success, and a failed auto-start does not stop the auto-login step.
        /// </summary>
        public static void CreateAutoReg()
        {
            if (RegUtil.SetAutoStart())
            {
                log.Info("AutoStart Set");
            }

            if (RegUtil.SetAutoLogin(userName, userPassword))
            {
                log.Info("AutoLogin Set");
            }
        }

        /// <summary>
        /// Undoes CreateAutoReg's registry entries and calls RegUtil.SetDisplayLastUser, logging
        /// each success on its own.
        /// </summary>
        public static void CleanupReg()
        {
            if (RegUtil.DelAutoStart())
            {
                log.Info("Removed Auto Start");
            }

            if (RegUtil.DelAutoLogin())
            {
                log.Info("Removed Auto Login");
            }

            if (RegUtil.SetDisplayLastUser())
            {
                log.Info("Removed Last Login");
            }
        }
    }

}
