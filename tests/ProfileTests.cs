/*
 * Checks profile relinking, which runs when the migration account logs on in a workgroup.
 * ProfileList keys named for users' old-domain SIDs must be renamed to their new-domain SIDs, with
 * the Sid and Guid values rewritten, before the program joins the default domain and asks for a
 * reboot. A user with no match stays as it was. A second test checks that the silent switch picks
 * the same default domain without showing a dialog.
 */
using System;
using System.IO;
using System.Security.Principal;
using Xunit;

namespace Zenvatra.Tests
{
    public class ProfileTests
    {
        private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        /// <summary>
        /// The two prefixes differ only in the domain part, and a user's relative identifier is
        /// appended to each.
        /// </summary>
        private const string OldSids = "S-1-5-21-1111111111-2222222222-333333333-";
        private const string NewSids = "S-1-5-21-1234567890-1987654321-2109876543-";

        /// <summary>
        /// Builds the binary form of a SID and Base64-encodes it, which is the form the assertion
        /// compares with the Sid value that host.RegValue returns.
        /// </summary>
        private static string SidValue(string sid)
        {
            var identifier = new SecurityIdentifier(sid);
            byte[] binary = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(binary, 0);
            return Convert.ToBase64String(binary);
        }

        [Fact]
        public void Phase2RelinksTheProfilesOfOldDomainUsersToTheNewDomain()
        {
            using (var host = new Host(""))
            {
                File.AppendAllText(host.StatePath("accounts"), PhaseTests.Account);
                host.Start("migadmin");
                host.Answer("RENTEVIK Migration");
                Assert.True(host.WaitForExit(60));

                foreach (string rid in new[] { "1201", "1202" })
                {
                    Assert.False(host.RegKeyExists(ProfileList + "\\" + OldSids + rid));
                    // Each new relative identifier is the old one plus 1100: 1201 becomes 2301 and
                    // 1202 becomes 2302. The expected Guid ends with those same digits.
                    string key = ProfileList + "\\" + NewSids + (int.Parse(rid) + 1100);
                    Assert.Equal(SidValue(NewSids + (int.Parse(rid) + 1100)), host.RegValue(key, "Sid"));
                    Assert.Equal("{9a8b7c6d-0002-4e5f-a1b2-00000000" + (int.Parse(rid) + 1100) + "}", host.RegValue(key, "Guid"));
                }
                // A user that the new domain does not know is reported, its old key is left in
                // place, and the migration still finishes.
                Assert.Contains("Could not find any user matching the name 'bking'", host.Output);
                Assert.True(host.RegKeyExists(ProfileList + "\\" + OldSids + "1203"));
                Assert.Contains("SetUserSecurity:", host.Output);
                Assert.Contains("All user folders and files have been migrated.", host.Output);
                Assert.Equal("staff.new.example", File.ReadAllText(host.StatePath("domain")));
                Assert.Matches("join staff.new.example\nreboot requested", host.Events);
            }
        }

        [Fact]
        public void SilentTakesTheDefaultDomainWithoutDialogs()
        {
            using (var host = new Host(""))
            {
                File.AppendAllText(host.StatePath("accounts"), PhaseTests.Account);
                // With /s no dialog is shown, so the test answers none.
                host.Start("migadmin", "/s");
                Assert.True(host.WaitForExit(60));
                Assert.Contains("In slientmode default 'staff.new.example' set", host.Output);
                Assert.Equal("staff.new.example", File.ReadAllText(host.StatePath("domain")));
                Assert.Matches("join staff.new.example\nreboot requested", host.Events);
            }
        }
    }
}
