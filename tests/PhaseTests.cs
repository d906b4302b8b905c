/*
 * Runs the migration program end to end through the Host fixture and checks what it does in each
 * starting state: in the old domain, in a workgroup with or without the migration account, when
 * the new domain refuses the join, and once joined to the new domain. Each test builds a Host for
 * a starting domain, seeds its state files or registry, starts the program as a given user, and
 * answers the expected dialogs by window title in the order the program raises them. It then
 * checks the console output, the recorded events, the registry values and the state files. Tests
 * named for a workgroup pass an empty domain.
 */
using System.IO;
using Xunit;

namespace Zenvatra.Tests
{
    public class PhaseTests
    {
        /// <summary>
        /// Auto-logon values live under this key, and the phases set them and clear them.
        /// </summary>
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        /// <summary>
        /// One tab-separated account record ending in a newline. Tests append it to the accounts
        /// state file so that the migration account already exists when the program starts.
        /// </summary>
        internal const string Account = "type=user\tname=migadmin\tpassword=M1gr@tion!\tfullname=Migration Administrator\tdescription=\tenabled=1\n";

        [Theory]
        [InlineData(true, "unjoin old.example (computer account deleted)")]
        [InlineData(false, "unjoin old.example (local only)")]
        public void Phase1SetsUpTheAccountUnjoinsAndReboots(bool oldDomainReachable, string unjoin)
        {
            using (var host = new Host("old.example"))
            {
                // Deleting the old domain's directory file makes that domain unreachable. The
                // expected unjoin event then changes from deleting the computer account to a
                // local-only unjoin.
                if (!oldDomainReachable)
                    File.Delete(host.StatePath("directory/old.example"));
                host.Start("root");
                host.Answer("RENTEVIK Computer Migration");
                host.Answer("Information");
                Assert.True(host.WaitForExit());
                Assert.Contains("Current system mode: OldDomain", host.Output);
                Assert.Equal("1", host.RegValue(Winlogon, "AutoAdminLogon"));
                Assert.Contains("name=migadmin", File.ReadAllText(host.StatePath("accounts")));
                // The pattern needs account creation first, then any number of lines, then the
                // unjoin, with the reboot request on the very next line. Assert.Matches reads the
                // text as a regular expression, so the parentheses are escaped: "(local only)"
                // becomes "\(local only\)".
                Assert.Matches("account created migadmin\n(.*\n)*" + unjoin.Replace("(", "\\(").Replace(")", "\\)") + "\nreboot requested", host.Events);
                // An empty domain file shows that no new domain was chosen in this phase.
                Assert.Equal("", File.ReadAllText(host.StatePath("domain")));
            }
        }

        [Fact]
        public void WorkgroupWithoutTheAccountSetsItUpAndReboots()
        {
            // No account is on file, so the program sets it up and reboots, and only the
            // Information dialog needs an answer.
            using (var host = new Host(""))
            {
                host.Start("root");
                host.Answer("Information");
                Assert.True(host.WaitForExit());
                Assert.Contains("Current system mode: UpdateSys", host.Output);
                Assert.Equal("migadmin", host.RegValue(Winlogon, "DefaultUserName"));
                Assert.Matches("account created migadmin\n(.*\n)*reboot requested", host.Events);
            }
        }

        [Theory]
        [InlineData("Return", "staff.new.example")]
        [InlineData("Escape", "students.new.example")]
        public void WorkgroupJoinsTheChosenDomainAndReboots(string key, string domain)
        {
            using (var host = new Host(""))
            {
                File.AppendAllText(host.StatePath("accounts"), Account);
                host.Start("root");
                // Return accepts the dialog's default and Escape takes the other choice, so the
                // two rows between them cover both domains.
                host.Answer("RENTEVIK Migration", key);
                Assert.True(host.WaitForExit());
                Assert.Contains("User choose the '" + domain + "' domain", host.Output);
                Assert.Equal(domain, File.ReadAllText(host.StatePath("domain")));
                // Joining turns auto-logon back off.
                Assert.Equal("0", host.RegValue(Winlogon, "AutoAdminLogon"));
                Assert.Matches("join " + domain + "\nreboot requested", host.Events);
            }
        }

        [Fact]
        public void WorkgroupJoinRefusedByTheDomainShowsTheErrorAndStays()
        {
            using (var host = new Host(""))
            {
                File.AppendAllText(host.StatePath("accounts"), Account);
                string staff = host.StatePath("directory/staff.new.example");
                // Changing the account's password in the staff domain's directory file makes that
                // domain refuse the join.
                File.WriteAllText(staff, File.ReadAllText(staff).Replace("password=M1gr@tion!", "password=Changed1"));
                host.Start("root");
                // The first dialog takes the default domain, and the Information dialog that
                // follows is dismissed before the run ends.
                host.Answer("RENTEVIK Migration");
                host.Answer("Information");
                Assert.True(host.WaitForExit());
                Assert.Contains("JoinDomainOrWorkgroup failed with return code: '1326'", host.Output);
                Assert.Equal("", File.ReadAllText(host.StatePath("domain")));
                Assert.DoesNotContain("reboot requested", host.Events);
            }
        }

        [Fact]
        public void Phase3DeletesTheAccountAndCleansUp()
        {
            using (var host = new Host("staff.new.example"))
            {
                File.AppendAllText(host.StatePath("accounts"), Account);
                // Seeds auto-logon with a stored password, so the test can check that this phase
                // turns auto-logon off and deletes the password value.
                host.WriteKey(Winlogon, new[] { "AutoAdminLogon", "string", "1" }, new[] { "DefaultPassword", "string", "M1gr@tion!" });
                host.Start("root");
                Assert.True(host.WaitForExit());
                Assert.Contains("Current system mode: NewDomain", host.Output);
                Assert.DoesNotContain("name=migadmin", File.ReadAllText(host.StatePath("accounts")));
                Assert.Contains("account deleted migadmin", host.Events);
                Assert.Equal("0", host.RegValue(Winlogon, "AutoAdminLogon"));
                Assert.Null(host.RegValue(Winlogon, "DefaultPassword"));
                // Cleanup in the new domain ends without asking for a reboot.
                Assert.DoesNotContain("reboot requested", host.Events);
            }
        }
    }
}
