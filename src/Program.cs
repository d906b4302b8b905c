/*
 * Runs as a single-instance, administrator-only console tool that moves a Windows workstation from
 * an old domain to a new one in phases, rebooting between them. Main works through its
 * command-line switches, reads the current domain and sorts the machine into a SysRole, which
 * UpdateDomain then acts on. Old-domain machines are unjoined and rebooted. Workgroup machines get
 * a target domain from ChooseDomain, have their profile registry entries and folder permissions
 * remapped to new-domain accounts by UpdateProfiles, and are then joined and rebooted. Most paths
 * end in CloseApp, whose process exit triggers OnProcessExit to undo the NativeTools.TrayHide call
 * made at start-up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zenvatra
{
    class Program
    {
        /// <summary>
        /// Values start at 1, so if Main matches none of its three tests, MachineStatus keeps the
        /// default 0. UpdateDomain has no case for 0 and does nothing.
        /// </summary>
        private enum SysRole
        {
            NewDomain = 1,           //We are on the new domain
            Workgroup = 2,           //We are in a workgroup with computername the same of the domain
            OldDomain = 3,           //We are on the old domain
            UpdateSys = 4            //We are on the workgroup and need to updated some system paths
        };

        /// <summary>
        /// Used as the mutex name and in the help text. It is declared above singleton and static
        /// initializers run in textual order, so it is set first; a null name would create an
        /// unnamed mutex that a second instance could not see.
        /// </summary>
        static readonly String name = Assembly.GetExecutingAssembly().GetName().Name;
        /// <summary>
        /// Version string printed in the start-up banner.
        /// </summary>
        static readonly String ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        //Get assembly copyright string from property

        static readonly object[] comp = Assembly.GetEntryAssembly().GetCustomAttributes(
            typeof(AssemblyCompanyAttribute), true);

        static readonly object[] copy = Assembly.GetEntryAssembly().GetCustomAttributes(
            typeof(AssemblyCopyrightAttribute), true);

        /// <summary>
        /// The help switch reads desc[0], so the entry assembly must carry an
        /// AssemblyDescriptionAttribute.
        /// </summary>
        static readonly object[] desc = Assembly.GetEntryAssembly().GetCustomAttributes(
            typeof(AssemblyDescriptionAttribute), true);

        /// <summary>
        /// Full path of the running executable. path and filename are derived from it, so it must
        /// stay declared above them.
        /// </summary>
        static string codebase = Assembly.GetExecutingAssembly().Location;

        // Single process Mutex
        static System.Threading.Mutex singleton = new System.Threading.Mutex(true, name);

        /// <summary>
        /// Ends in a backslash so a file name can be appended directly, e.g. C:\Tools\ plus
        /// unins000.exe in UninstallApp.
        /// </summary>
        static string path = Path.GetDirectoryName(codebase) + @"\";
        static readonly string filename = Path.GetFileName(codebase);

        /// <summary>
        /// Tells DeleteMenu that SC_CLOSE is a command identifier rather than a menu position.
        /// </summary>
        const int MF_BYCOMMAND = 0;
        public const int SC_CLOSE = 0xF060;
        const int STD_OUTPUT_HANDLE = -11;
        const int MY_CODE_PAGE = 437;
        /// <summary>
        /// Passed to SetWindowPos in Main to place the console in the topmost band.
        /// </summary>
        const int HWND_TOPMOST = -1;
        const int HWND_TOP = 0;
        const int HWND_NOTOPMOST = -2;
        const int HWND_BOTTOM = 1;
        /// <summary>
        /// ShowWindow command values: 0 hides, 5 shows, 3 maximizes, 6 minimizes, 9 restores.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const int SW_MAXIMIZE = 3;
        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        //Default for Containers is to show the console
        static bool showConsole = true;

        //Command Line Options cmdsilent
        static bool cmdsilent = false;

        /// <summary>
        /// Set once in Main and read only by UpdateDomain.
        /// </summary>
        static SysRole MachineStatus;
        /// <summary>
        /// Lowercased. Main treats a value equal to the lowercased machine name as meaning the
        /// machine is in a workgroup.
        /// </summary>
        static string currentDomain;
        /// <summary>
        /// Filled only when currentDomain differs from the machine name. A non-null value is what
        /// selects OldDomain.
        /// </summary>
        static string shortDomain;
        /// <summary>
        /// CloseApp shows this window before exiting; Program only reads it.
        /// </summary>
        public static int Trayhwnd;
        /// <summary>
        /// CloseApp polls this until it is non-zero; Program only reads it.
        /// </summary>
        public static IntPtr bhandle;

        /// <summary>
        /// UninstallApp declares a local of the same name, so that method never touches this field.
        /// </summary>
        static ThreadStart p;

        /// <summary>
        /// Each window helper fetches the console handle afresh and passes the matching SW_ value
        /// to ShowWindow.
        /// </summary>
        private static void MinimizeConsoleWindow()
        {
            IntPtr hWnd = NativeTools.GetConsoleWindow();
            NativeTools.ShowWindow(hWnd, SW_MINIMIZE);
        }

        private static void RestoreConsoleWindow()
        {
            IntPtr hWnd = NativeTools.GetConsoleWindow();
            NativeTools.ShowWindow(hWnd, SW_RESTORE);
        }

        private static void MaximizeConsoleWindow()
        {
            IntPtr hWnd = NativeTools.GetConsoleWindow();
            NativeTools.ShowWindow(hWnd, SW_MAXIMIZE);
        }

        /// <summary>
        /// Never returns, because Environment.Exit ends the process. Code after any CloseApp call
        /// does not run, and the ProcessExit handler registered in Main runs during the exit.
        /// </summary>
        public static void CloseApp()
        {
            // Shows the window held in Trayhwnd again before leaving.
            NativeTools.ShowWindow((IntPtr)Trayhwnd, SW_SHOW);
            // Ending the process while the background form's window is still being created aborts
            // the runtime, so its handle is waited for first.
            SpinWait.SpinUntil(() => bhandle != IntPtr.Zero, 5000);
            Environment.Exit(0);
        }

        static void Main(string[] args)
        {
            CommandLineArguments cmdArgs = new CommandLineArguments(args);
            
            // Taken early so the silent switch can hide this window and SetWindowPos can pin it.
            IntPtr thisConsole = Process.GetCurrentProcess().MainWindowHandle;
            
            // Registered before any CloseApp call, so even the early exits below reach
            // OnProcessExit.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);

            NativeTools.noIdle();
            // A second copy finds the named mutex held by the first, so the zero-timeout wait
            // fails and it exits before any UI thread starts.
            if (!singleton.WaitOne(TimeSpan.Zero, true))
            {
                Environment.Exit(0);
            }

            // BackgroundForm runs its own message loop on a separate thread so Main can go on with
            // console work. CloseApp later waits on bhandle before ending the process.
            new Thread(() =>
            {
                Application.Run(new BackgroundForm());
            }).Start();

            NativeTools.TrayHide();
            // Flag value 1 is SWP_NOSIZE, so the console keeps its size while being moved to 0,0
            // and made topmost.
            NativeTools.SetWindowPos(thisConsole, new IntPtr(HWND_TOPMOST), 0, 0, 0, 0, 1);
            // Removing SC_CLOSE from the console's system menu leaves no close command there for
            // the user.
            NativeTools.DeleteMenu(NativeTools.GetSystemMenu(NativeTools.GetConsoleWindow(), false), Program.SC_CLOSE, MF_BYCOMMAND);
            
            // Loaded ahead of the later reads of Helper.userName, Helper.newdomains and
            // Helper.config.
            Helper.LoadDefaults();
            Helper.log.None("--Start--");
            Console.WriteLine("----------------------------------------------------------------------------");
            Helper.log.Info("Migration Administrator {0} ", ver);
            Console.WriteLine("----------------------------------------------------------------------------");
            
            // An OS name containing "Server" or "unknown" stops the run unless /server is passed,
            // so an unrecognized OS is treated like a server.
            if (OSVersionInfo.Name.Contains("Server") || OSVersionInfo.Name.Contains("unknown")) //Check if running on Server
            {
                if (!cmdArgs.ArgumentPassed("server"))
                {
                    Helper.log.Info("Cannot run on a Server");
                    CloseApp();
                }
            }

            //Only allow users in Administrator mode
            if (Helper.IsAdministrator())
            {
                Helper.log.Verbose("Running in Administrator Mode");
            }
            else
            {
                Console.WriteLine(".....");
                Helper.log.Verbose("Not in Administrator Mode Shutting down");
                // Waits 5000 ms before ending a run that lacks administrator rights.
                System.Threading.Thread.Sleep(5000);
                CloseApp();
            }

            // Normalizes the bitness suffix: a value printing as "Bit64" or "64Bit" both become
            // "64Bit".
            Helper.log.Info("System OS '{0}' {1}", OSVersionInfo.Name, OSVersionInfo.ProcessorBits.ToString().Replace("Bit", "") + "Bit");
            
            // Switches are checked in this order: uninstall/clean, help, silent, install, remove.
            // Uninstall, install and remove end the process; help only prints and lets the run
            // continue into the domain logic.
            if (cmdArgs.ArgumentPassed("uninstall") || cmdArgs.ArgumentPassed("clean"))
            {
                Helper.log.None("Cleaning system migration tool from system");
                UninstallApp();
                CloseApp();
            }
            
            if (cmdArgs.ArgumentPassed("?") || cmdArgs.ArgumentPassed("help"))
            {
                Helper.log.None(String.Format(((AssemblyDescriptionAttribute)desc[0]).Description));
                Helper.log.None(String.Format("{0} /debug", name + ".exe"));
            }

            // Comes after uninstall but before install and remove, so those two still wait for a
            // key even when silent.
            if (cmdArgs.ArgumentPassed("silent") || cmdArgs.ArgumentPassed("s"))
            {
                NativeTools.ShowWindow(thisConsole, SW_HIDE);
                Helper.silent = cmdsilent = true;
            }

            // Prepares the registry and creates the local service account if it is missing, then
            // exits without touching the domain.
            if (cmdArgs.ArgumentPassed("install") || cmdArgs.ArgumentPassed("i"))
            {
                Helper.CreateAutoReg();
                if (!Helper.userExists(Helper.userName))
                    Helper.CreateLocalUser();
                Console.Write("Press any key to Exit . . . ");
                Console.ReadKey(true);
                CloseApp();
            }

            if (cmdArgs.ArgumentPassed("remove") || cmdArgs.ArgumentPassed("r"))
            {
                Helper.log.Info("Cleaning up registry changes.");
                Helper.CleanupReg();
                Console.Write("Press any key to Exit . . . ");
                Console.ReadKey(true);
                CloseApp();
            }

            // Lowercased so it can be compared with the lowercased machine name below.
            currentDomain = DomainUtils.GetDomainName().ToLower();
            
            Helper.log.Info("Current Domain: {0}", currentDomain);

            // The NetBIOS domain is only queried when the machine appears domain-joined.
            if (currentDomain != Environment.MachineName.ToLower())
            {
                shortDomain = NetUtil.GetMachineNetBiosDomain();
            }
            
            //Migration Completed
            if (currentDomain == Environment.MachineName.ToLower())
            {
                // Example: machine PC01 reporting domain "pc01" is in a workgroup. Without the
                // service account it gets UpdateSys, which creates the account and reboots; with
                // the account it gets Workgroup, the join phase.
                if (!Helper.userExists(Helper.userName))
                {
                    MachineStatus = Program.SysRole.UpdateSys;
                }
                else
                {
                    MachineStatus = Program.SysRole.Workgroup;
                }
            }
            else if (Helper.InArray(currentDomain, Helper.newdomains)) //Migration Completed
            {
                // Reached only when the domain differs from the machine name; Helper.InArray tests
                // the lowercased name against Helper.newdomains.
                MachineStatus = Program.SysRole.NewDomain;
            }
            else if (shortDomain != null) //Has not migrated yet
            {
                // Any other domain whose NetBIOS name was returned counts as the old domain. If
                // shortDomain is null, MachineStatus stays 0.
                MachineStatus = Program.SysRole.OldDomain;
            }
           
            Helper.log.Debug("Current system mode: {0}", MachineStatus);
            // Main returns after this only when no branch called CloseApp.
            Program.UpdateDomain();
        }


        /// <summary>
        /// Performs the phase for MachineStatus. Every case ends in CloseApp, after a reboot
        /// request or a cleanup pause, so nothing runs after the switch.
        /// </summary>
        private static void UpdateDomain()
        {
            switch (MachineStatus)
            {
                case SysRole.Workgroup:
                    // Contains is a substring test, so with userName "mig" a logged-on user "mig2"
                    // also counts as the service account.
                    if (!Environment.UserName.Contains(Helper.userName))
                    { 
                        Helper.log.Warn("System is part of a Workgroup but the service account does not exsit {0}", Helper.domain);
                        // Registry state and the local account are put in place before joining; if
                        // the account cannot be created, the run ends here.
                        Helper.CreateAutoReg();
                        if (!Helper.userExists(Helper.userName))
                        {
                            if (Helper.CreateLocalUser() == false)
                            {
                                Helper.log.Warn("Unable to create '{0}' account please contact", Helper.userName);
                                xDialog.MsgBox.Show(String.Format("Unable to create '{0}' account please contact RENTEVIK IT Support", Helper.userName), "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                                CloseApp();
                            }
                        }
                        // ChooseDomain must run first because it sets Helper.domain, which
                        // JoinAdDomain receives. UpdateProfiles changes nothing in this branch,
                        // since the current user is not the service account.
                        Program.ChooseDomain();
                        Program.UpdateProfiles();
                        bool result = DomainUtils.JoinAdDomain(Helper.domain, Helper.userName, Helper.userPassword);
                        if (result)
                        {
                            Helper.log.Warn("System is now part of the {0}", Helper.domain);
                            // Registry cleanup happens only after a successful join and before the
                            // reboot request.
                            Helper.CleanupReg();
                            ControlSys.ExitWindows(RestartOptions.Reboot, true);
                            CloseApp();
                        }
                        else
                        {
                            xDialog.MsgBox.Show(String.Format("Unable to join '{0}' domain please contact RENTEVIK IT Support", Helper.domain), "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                            CloseApp();
                        }
                    }
                    else
                    {
                        // Running as the service account, profiles are remapped to new-domain
                        // accounts before the join.
                        Program.ChooseDomain();
                        Program.UpdateProfiles();
                        bool result = DomainUtils.JoinAdDomain(Helper.domain, Helper.userName, Helper.userPassword);
                        if (result)
                        {
                            Helper.log.Warn("System is now part of the {0}", Helper.domain);
                            Helper.log.Info("Cleaning up system registry.");
                            Helper.CleanupReg();
                            Console.WriteLine(".....");
                            // Pauses 5000 ms between cleanup and reboot.
                            System.Threading.Thread.Sleep(5000);
                            ControlSys.ExitWindows(RestartOptions.Reboot, true);
                            CloseApp();
                        }
                        else
                        {
                            xDialog.MsgBox.Show(String.Format("Unable to join '{0}' domain please contact RENTEVIK IT Support", Helper.domain), "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                            CloseApp();
                        }
                    }
                    break;
                case SysRole.NewDomain:
                    Helper.log.Info("Cleaning up registry and temp user.");
                    // The temporary account is deleted only if it exists, then the registry
                    // changes are removed; no reboot follows.
                    if (Helper.userExists(Helper.userName)) { Helper.DeleteUser(); }
                    Helper.CleanupReg();
                    Console.WriteLine(".....");
                    System.Threading.Thread.Sleep(5000);
                    CloseApp();
                    break;
                case SysRole.OldDomain:
                    // Shown even in silent mode; only the reboot notice below checks
                    // Helper.silent.
                    xDialog.MsgBox.Show("Your system is about to go through 'Phase 1' of the Computer Migration process.\r\n\r\nIf you have any questions or concerns please call the helpdesk before pressing the 'OK' button.", "RENTEVIK Computer Migration", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Shield, xDialog.MsgBox.AnimateStyle.FadeIn);
                    
                    Helper.CreateAutoReg();
                    
                    if (Helper.userExists(Helper.userName) == false)
                    {
                        if (Helper.CreateLocalUser() == false)
                        {
                            xDialog.MsgBox.Show(String.Format("Unable to create '{0}' account please contact RENTEVIK IT Support", Helper.userName), "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                            CloseApp();
                        }
                    }
                    
                    Helper.log.Info("Attempting to unjoined '{0}'......", currentDomain);
                    int status = DomainUtils.NetUnjoinDomain(Environment.MachineName.ToLower(), currentDomain + @"\" + Helper.userName, Helper.userPassword, DomainUtils.UnJoinOptions.NETSETUP_ACCT_DELETE);
                    if (status.Equals(0))
                    {
                        Helper.log.Info("Computer has been unjoined from '{0}' domain and will be rebooted", currentDomain);
                    }
                    else
                    {
                        //Second we try to force a unjoin if failed it means we are phyical on the domain
                        Helper.log.Warn("failed, forcing system to unjoin '{0}'.......", currentDomain);
                        // Retries without the flag. Only a positive status is treated as failure,
                        // so zero or a negative value lets the reboot go ahead.
                        int forcedStatus = DomainUtils.NetUnjoinDomain(Environment.MachineName.ToLower(), currentDomain + @"\" + Helper.userName, Helper.userPassword, DomainUtils.UnJoinOptions.NONE);
                        if (forcedStatus > 0)
                        {
                            xDialog.MsgBox.Show("Unable to unjoin domain please contact RENTEVIK IT Support (" + forcedStatus + ")", "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                            CloseApp();
                        }
                    }
                    
                    // Silent mode skips only this notice.
                    if(!Helper.silent)
                        xDialog.MsgBox.Show("This computer needs to be rebooted for the settings to take effect", "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Info, xDialog.MsgBox.AnimateStyle.FadeIn);
                    ControlSys.ExitWindows(RestartOptions.Reboot, true);
                    CloseApp();
                    break;
                case SysRole.UpdateSys:
                    Helper.log.Info("Updating system...");
                    // Same preparation as the old-domain phase, but with no unjoin: the machine is
                    // already out of a domain, so it only needs the account and a reboot.
                    Helper.CreateAutoReg();
                    
                    if (Helper.userExists(Helper.userName) == false)
                    {
                        if (Helper.CreateLocalUser() == false)
                        {
                            xDialog.MsgBox.Show(String.Format("Unable to create '{0}' account please contact RENTEVIK IT Support", Helper.userName), "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Error, xDialog.MsgBox.AnimateStyle.FadeIn);
                            CloseApp();
                        }
                    }
                    
                    if (!Helper.silent)
                        xDialog.MsgBox.Show("This computer has  will reboot for settings to take effect", "Information", xDialog.MsgBox.Buttons.OK, xDialog.MsgBox.BoxIcon.Shield, xDialog.MsgBox.AnimateStyle.FadeIn);

                    ControlSys.ExitWindows(RestartOptions.Reboot, true);
                    CloseApp();
                    break;
            }
        }

        /// <summary>
        /// Sets Helper.domain, which the join in UpdateDomain depends on.
        /// </summary>
        private static void ChooseDomain()
        {
            if (!Helper.silent)
            {
                // Yes selects the staff domain and No the student domain, matching the button
                // wording in the message.
                DialogResult result = xDialog.MsgBox.Show("Please choose the correct option!\r\n'Computer Migration Phase 2'\r\n If this workstation/computer is primarily used by Staff/Teachers please click the \"Staff Button\"\n\r If this workstation/computer is primarily used by students please click on the \"Student button\"\n\nNOTE:\r\nAny major issues, concerns, or questions, please use either mediums to let us know so we may assist you as needed:\r\n Email: helpdesk@rentevik.example or Helpdesk Ticket: http://helpdesk.rentevik.example (Please put K12 Domain in the subject) or call extention 1100 or 1200.\r\nThank you all for your patience and support", "RENTEVIK Migration", xDialog.MsgBox.Buttons.YesNo, xDialog.MsgBox.BoxIcon.Info, xDialog.MsgBox.AnimateStyle.FadeIn);

                switch (result)
                {
                    case DialogResult.Yes:
                        // Reads the "newdomain" entry of the "domain" config section.
                        Helper.domain = Helper.config.GetValue("domain", "newdomain");
                        break;
                    case DialogResult.No:
                        // Reads the "studomain" entry of the same section.
                        Helper.domain = Helper.config.GetValue("domain", "studomain");
                        break;
                    // A result other than Yes, No or Cancel leaves Helper.domain at its previous
                    // value, which is then logged as chosen.
                    case DialogResult.Cancel:
                        Helper.log.Info("User cancelled");
                        CloseApp();
                        break;
                }
                Helper.log.Info("User choose the '{0}' domain", Helper.domain);
            }
            else
            {
                Helper.log.Info("In slientmode default '{0}' set", Helper.defaultdomain);
                // Silent runs take Helper.defaultdomain with no prompt.
                Helper.domain = Helper.defaultdomain;
            }
        }

        /// <summary>
        /// Remaps each domain profile from its old-domain SID to the matching new-domain account:
        /// updates registry values, renames the profile key and resets folder permissions.
        /// </summary>
        private static void UpdateProfiles()
        {
            // Acts only under the service account; for any other user no profile is changed.
            if (Environment.UserName.Contains(Helper.userName))
            {
                Helper.log.Debug("Short Domain is {0}", shortDomain);
                // Opened writable because subkeys are both enumerated and renamed through this
                // key.
                RegistryKey ProfList = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList\", true);
                try
                {
                    foreach (string sub in ProfList.GetSubKeyNames())
                    {
                        // One subkey per profile, opened writable so its Sid and Guid values can
                        // be replaced.
                        RegistryKey row = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sub, true);

                        // Only profiles holding a Guid value are remapped. Value names are unique
                        // in a key, so the work below runs at most once per profile.
                        foreach (string s in row.GetValueNames())
                        {
                            // This local shadows the static path: here it is the profile folder.
                            // It stays empty when ProfileImagePath is missing, which then fails
                            // the Directory.Exists test.
                            string path = string.Empty;
                            if (row.GetValue("ProfileImagePath") != null)
                                path = row.GetValue("ProfileImagePath").ToString();

                            //Looking for the sid we need to convert to sam to look up on new domain
                            if (s == "Guid")
                            {
                                Dictionary<string, object> oldUser = null;
                                // Old domains are tried in order and the first one that resolves
                                // the SID wins.
                                foreach (var domain in Helper.olddomains)
                                {
                                    Helper.log.Verbose("{0} {1}", Helper.userName, domain);
                                    oldUser = adLDAP.DicUserInformation(Helper.userName, Helper.userPassword, domain, Helper.ConvertToSid(row.GetValue("Sid")));
                                    if (oldUser != null) { break; }
                                }

                                if (oldUser == null)
                                {
                                    Helper.log.Warn("Could not find any user matching the SID '{0}'", Helper.ConvertToSid(row.GetValue("Sid")));
                                }
                                else if (oldUser != null)
                                {
                                    foreach (KeyValuePair<string, object> r in oldUser)
                                    {
                                        Helper.log.Debug("{0} : {1}", r.Key, r.Value);
                                        // The new-account lookup and update run once for each
                                        // returned key whose name contains "objectsid".
                                        if (r.Key.Contains("objectsid"))
                                        {
                                            // Searches the server configured under "newdomain" by
                                            // account name. For example, an old account "jdoe"
                                            // found by SID is looked up as "jdoe" there.
                                            var newUser = adLDAP.DicUserInformation(Helper.userName, Helper.userPassword, Helper.config.GetValue("server", "newdomain"), oldUser["samaccountname"].ToString());
                                            if (newUser == null)
                                            {
                                                Helper.log.Warn("Could not find any user matching the name '{0}'", oldUser["samaccountname"].ToString());
                                            }
                                            else if (!Directory.Exists(path))
                                            {
                                                Helper.log.Warn("Folder '{0}' does not exsit skipping...", path);
                                            }
                                            else
                                            {
                                                string sid = newUser["objectsid"].ToString();
                                                string guid = newUser["objectguid"].ToString();

                                                Helper.log.Warn("Updating Registry Keys '{0}'", newUser["objectsid"]);
                                                // Sid is written as binary and Guid as a braced
                                                // string, the forms the profile entry stores them
                                                // in.
                                                row.SetValue("Sid", RegUtil.GetSidBinary(sid), RegistryValueKind.Binary);
                                                row.SetValue("Guid", "{" + guid + "}", RegistryValueKind.String);

                                                string oldSid = oldUser["objectsid"].ToString();
                                                string newSid = newUser["objectsid"].ToString();
                                                Helper.log.Debug("Renaming profile registry keys '{0}' to '{1}'", oldSid, newSid);
                                                // Renames the profile key from the old SID string to
                                                // the new one, so the key name matches the new Sid
                                                // value.
                                                RegUtil.RenameSubKey(ProfList, oldSid, newSid);

                                                Helper.log.Debug("Resetting  ACL '{0}'", path);
                                                // Old rights are removed, then the new SID is added,
                                                // and finally the permissions are pushed down
                                                // through the folder tree.
                                                UserPermission.RemoveUserRights(path, oldUser["objectsid"].ToString());
                                                Helper.log.Debug("Adding user permissions '{0}'", path);
                                                UserPermission.SetUserSecurity(path, newUser["objectsid"].ToString());
                                                Helper.log.Debug("Updating user folder ACL '{0}'", path);
                                                UserPermission.ReplaceAllPermissionsFromObject(path);
                                            }
                                        }

                                    }
                                }
                            }

                        }
                        row.Close();
                    }


                }
                finally
                {
                    // ProfList is disposed even if enumeration or an update throws.
                    if (ProfList != null)
                    {
                        ProfList.Dispose();
                    }
                }
                RestoreConsoleWindow();
                Helper.log.Info("All user folders and files have been migrated.");
            }
        }

        

        /// <summary>
        /// Runs on every process exit, including Environment.Exit from CloseApp, and calls
        /// NativeTools.TrayShow to undo the TrayHide call made in Main.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs e)
        {
            Helper.log.None("Process closed turn on taskbar and startmenu");
            NativeTools.TrayShow();
        }


        /// <summary>
        /// Starts the installer's uninstaller silently from the program directory.
        /// </summary>
        private static void UninstallApp()
        {
            Process uninstallapp = new Process();
            ProcessStartInfo info = new ProcessStartInfo();

            // Expects unins000.exe beside the running executable, in the same directory.
            info.FileName = Program.path + "unins000.exe";
            info.Arguments = "/silent";
            uninstallapp.StartInfo = info;

            ThreadStart p = new ThreadStart(() =>
            {
                uninstallapp.Start();
            });

            Thread t = new Thread(p);
            t.Start();
            // Waits only until the uninstaller has been started, not until it ends.
            t.Join();
        }
    }
}
