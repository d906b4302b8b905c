/*
 * Checks the maintenance switches /install and -i, /r and /uninstall, and also install when the
 * account store already holds a group with the account's name. RunToKey starts the program as root
 * with the given arguments, waits for its exit prompt and presses a key, which these switches need
 * before the program ends. /uninstall ends without that prompt. Results are read from the Run and
 * Winlogon keys, the accounts state file, the output and the events.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Zenvatra.Tests
{
    public class SwitchTests
    {
        /// <summary>
        /// The autostart entry is written under this key.
        /// </summary>
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        private static void RunToKey(Host host, params string[] args)
        {
            host.Start("root", args);
            host.WaitForOutput("Press any key to Exit");
            host.PressKey();
            Assert.True(host.WaitForExit());
        }

        [Fact]
        public void InstallSetsAutoStartAutoLogonAndCreatesTheAccountOnce()
        {
            using (var host = new Host("old.example"))
            {
                RunToKey(host, "/install");
                Assert.Contains("Zenvatra.exe", host.RegValue(Run, "Zenvatra"));
                Assert.Equal("1", host.RegValue(Winlogon, "AutoAdminLogon"));
                Assert.Equal("migadmin", host.RegValue(Winlogon, "DefaultUserName"));
                Assert.Equal("M1gr@tion!", host.RegValue(Winlogon, "DefaultPassword"));
                string accounts = File.ReadAllText(host.StatePath("accounts"));
                Assert.Contains("type=user\tname=migadmin\tpassword=M1gr@tion!", accounts);
                // Single fails if more than one line names the account, and that one line must
                // show the account as enabled.
                Assert.Contains("enabled=1", accounts.Split('\n').Single(l => l.Contains("name=migadmin")));
                // Install also adds the account to the Administrators group record.
                Assert.Contains("name=Administrators\tmembers=Administrator,migadmin", accounts);

                // A second install using the short switch must report that the account exists and
                // leave exactly one record for it.
                RunToKey(host, "-i");
                Assert.Contains("Username migadmin already exsits", host.Output);
                Assert.Single(File.ReadAllLines(host.StatePath("accounts")), l => l.Contains("name=migadmin"));
            }
        }

        [Fact]
        public void RemoveDeletesAutoStartAndAutoLogonAndHidesLastUser()
        {
            using (var host = new Host("old.example"))
            {
                // Seeds the entries that /install writes, so the test can check that /r removes
                // them.
                host.WriteKey(Run, new[] { "Zenvatra", "string", "Zenvatra.exe" });
                host.WriteKey(Winlogon, new[] { "AutoAdminLogon", "string", "1" }, new[] { "DefaultUserName", "string", "migadmin" },
                    new[] { "DefaultPassword", "string", "M1gr@tion!" });
                RunToKey(host, "/r");
                Assert.Null(host.RegValue(Run, "Zenvatra"));
                Assert.Equal("0", host.RegValue(Winlogon, "AutoAdminLogon"));
                Assert.Null(host.RegValue(Winlogon, "DefaultUserName"));
                Assert.Null(host.RegValue(Winlogon, "DefaultPassword"));
                // /r also sets DontDisplayLastUserName to "1", so the logon screen does not show
                // the last user.
                Assert.Equal("1", host.RegValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DontDisplayLastUserName"));
            }
        }

        [Fact]
        public void UninstallStartsTheUninstallerAndEnds()
        {
            using (var host = new Host("old.example"))
            {
                host.Start("root", "/uninstall");
                Assert.True(host.WaitForExit());
                Assert.Contains("Cleaning system migration tool from system", host.Output);
                // The uninstaller is started with /silent, and the program ends without reading
                // the domain.
                Assert.Contains("uninstaller started /silent", host.Events);
                Assert.DoesNotContain("Current Domain", host.Output);
            }
        }

        [Fact]
        public void InstallShowsTheErrorWhenTheAccountStoreRefusesTheName()
        {
            using (var host = new Host("old.example"))
            {
                // A group record that already uses the account's name makes creating the user
                // fail. The ERROR dialog comes before the exit prompt, and no user record is
                // written.
                File.AppendAllText(host.StatePath("accounts"), "type=group\tname=migadmin\tmembers=\n");
                host.Start("root", "/install");
                host.Answer("ERROR");
                host.WaitForOutput("Press any key to Exit");
                host.PressKey();
                Assert.True(host.WaitForExit());
                Assert.Contains("Create user failed: The account already exists.", host.Output);
                Assert.DoesNotContain("type=user\tname=migadmin", File.ReadAllText(host.StatePath("accounts")));
            }
        }
    }
}
