/*
 * Unit tests that call the program's helpers directly rather than through a Host. They cover
 * switch parsing, the logger's level filter and log file, auto-logon registry values, renaming
 * registry keys, SID binary conversion, and directory lookups against stub data. The registry
 * tests write to HKEY_LOCAL_MACHINE on the machine running the tests. The nested DirectoryLookups
 * class points WINHOST_DIR at the stub directory in its constructor, which xUnit runs before each
 * of its tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using Xunit;

namespace Zenvatra.Tests
{
    public class RuleTests
    {
        [Fact]
        public void SwitchesMatchAfterSlashOrDashIgnoringCase()
        {
            // A switch needs a leading slash or dash and matches without regard to case. "server"
            // has no prefix, so it is not a switch. "i" is not found because only whole names
            // match, not prefixes of "install".
            var args = new CommandLineArguments(new[] { "/Install", "-S", "/?", "server" });
            Assert.True(args.ArgumentPassed("install"));
            Assert.True(args.ArgumentPassed("s"));
            Assert.True(args.ArgumentPassed("?"));
            Assert.False(args.ArgumentPassed("server"));
            Assert.False(args.ArgumentPassed("i"));
        }

        [Fact]
        public void LoggerWritesLevelsWithinTheConfiguredOneToTheLogFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The logger takes its folder and file name from these static fields and writes to
                // logfilename plus ".log". The finally block resets them so that later tests do
                // not log into this folder, which it then deletes.
                ConLogger.logpath = dir;
                ConLogger.logfilename = "migration";
                // At Warn level, Error, Warn and None are written while Info and Debug are
                // dropped. A None message given no arguments is written as it stands, so its
                // braces survive.
                var log = new ConsoleLogger(ServerLogLevel.Warn);
                log.Error("error {0}", 1);
                log.Warn("warn");
                log.Info("info");
                log.Debug("debug {0}", 2);
                log.None("none {braces}");
                string text = File.ReadAllText(Path.Combine(dir, "migration.log"));
                Assert.Contains("error 1", text);
                Assert.Contains("warn", text);
                Assert.Contains("none {braces}", text);
                Assert.DoesNotContain("info", text);
                Assert.DoesNotContain("debug", text);
            }
            finally
            {
                ConLogger.logpath = ConLogger.logfilename = string.Empty;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AutoLoginIsSetThenRemoved()
        {
            const string winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // Writes real Winlogon values. DelAutoLogin must set AutoAdminLogon to "0" and delete
            // both the user name and the password values.
            Assert.True(RegUtil.SetAutoLogin("migadmin", "secret"));
            using (var key = Registry.LocalMachine.OpenSubKey(winlogon))
            {
                Assert.Equal("1", key.GetValue("AutoAdminLogon"));
                Assert.Equal("migadmin", key.GetValue("DefaultUserName"));
                Assert.Equal("secret", key.GetValue("DefaultPassword"));
            }
            Assert.True(RegUtil.DelAutoLogin());
            using (var key = Registry.LocalMachine.OpenSubKey(winlogon))
            {
                Assert.Equal("0", key.GetValue("AutoAdminLogon"));
                Assert.Null(key.GetValue("DefaultUserName"));
                Assert.Null(key.GetValue("DefaultPassword"));
            }
        }

        [Fact]
        public void RenameSubKeyKeepsValuesTheirKindsAndSubkeys()
        {
            // A fresh key with a GUID name keeps runs from colliding with one another.
            using (var parent = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZenvatraTests\" + Guid.NewGuid().ToString("N")))
            {
                using (var old = parent.CreateSubKey("old"))
                {
                    old.SetValue("Sid", new byte[] { 1, 5, 0 }, RegistryValueKind.Binary);
                    old.SetValue("Flags", 7, RegistryValueKind.DWord);
                    old.SetValue("ProfileImagePath", @"%SystemDrive%\Users\jdoe", RegistryValueKind.ExpandString);
                    using (var sub = old.CreateSubKey("Child"))
                        sub.SetValue("Name", "inner");
                }
                // The rename must carry over every value with its kind, plus the subkeys, and then
                // remove the old key. For example, Flags must stay a DWord 7 rather than become a
                // string.
                Assert.True(RegUtil.RenameSubKey(parent, "old", "new"));
                Assert.Null(parent.OpenSubKey("old"));
                using (var renamed = parent.OpenSubKey("new"))
                {
                    Assert.Equal(new byte[] { 1, 5, 0 }, renamed.GetValue("Sid"));
                    Assert.Equal(RegistryValueKind.DWord, renamed.GetValueKind("Flags"));
                    Assert.Equal(7, renamed.GetValue("Flags"));
                    Assert.Equal(RegistryValueKind.ExpandString, renamed.GetValueKind("ProfileImagePath"));
                    Assert.Equal("inner", renamed.OpenSubKey("Child").GetValue("Name"));
                }
            }
        }

        [Fact]
        public void SidBinaryRoundTrips()
        {
            const string sid = "S-1-5-21-1234567890-1987654321-2109876543-2301";
            // The bytes GetSidBinary returns must read back, from offset 0, as the same SID
            // string.
            Assert.Equal(sid, new SecurityIdentifier(RegUtil.GetSidBinary(sid), 0).ToString());
        }

        public class DirectoryLookups
        {
            public DirectoryLookups()
            {
                Environment.SetEnvironmentVariable("WINHOST_DIR", Path.Combine(Host.Repo, "stubs", "winhost"));
            }

            /// <summary>
            /// Each row finds a user by a different key: a SID, a GUID, a mail address or an
            /// account name. It then searches again by the found object's SID and by its GUID, and
            /// both searches must lead to the same account.
            /// </summary>
            [Theory]
            [InlineData("old.example", "S-1-5-21-1111111111-2222222222-333333333-1201", "jdoe")]
            [InlineData("dc1.staff.new.example", "9a8b7c6d-0002-4e5f-a1b2-000000002302", "asmith")]
            [InlineData("dc1.staff.new.example", "jdoe@staff.new.example", "jdoe")]
            [InlineData("students.new.example", "bking", "bking")]
            public void UserFoundBySidGuidMailOrName(string server, string search, string sam)
            {
                var user = adLDAP.DicUserInformation("migadmin", "M1gr@tion!", server, search);
                Assert.Equal(sam, user["samaccountname"]);
                var found = adLDAP.DicUserInformation("migadmin", "M1gr@tion!", server, user["objectsid"].ToString());
                Assert.Equal(user["objectguid"], found["objectguid"]);
                Assert.Equal(sam, adLDAP.DicUserInformation("migadmin", "M1gr@tion!", server, user["objectguid"].ToString())["samaccountname"]);
            }

            [Fact]
            public void NoUserOrRefusedBindAnswersNull()
            {
                // An unknown name, an unknown SID and a wrong password all return null rather than
                // throwing.
                Assert.Null(adLDAP.DicUserInformation("migadmin", "M1gr@tion!", "old.example", "nobody"));
                Assert.Null(adLDAP.DicUserInformation("migadmin", "M1gr@tion!", "old.example", "S-1-5-21-9-9-9-1001"));
                Assert.Null(adLDAP.DicUserInformation("migadmin", "wrong", "old.example", "jdoe"));
            }

            [Fact]
            public void SearchByMailShowsTheUserWithItsGuid()
            {
                // Reads the GUID by account name first, so the output check does not have to
                // hard-code it.
                var guid = adLDAP.DicUserInformation("migadmin", "M1gr@tion!", "dc1.staff.new.example", "jdoe")["objectguid"];
                var output = new StringWriter();
                var console = Console.Out;
                // SearchUserName prints to the console, so its output is captured in a
                // StringWriter, and the finally block restores the console even if the wait fails.
                // Running the search on a task with a 20000 ms limit turns a hang into a failed
                // test.
                Console.SetOut(output);
                try
                {
                    // A search that misses shows a message box, which would wait for an answer.
                    Assert.True(System.Threading.Tasks.Task.Run(() => adLDAP.SearchUserName("migadmin", "M1gr@tion!", "dc1.staff.new.example", "jdoe@staff.new.example")).Wait(20000));
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains("objectGUID. : " + guid, output.ToString());
            }
        }
    }
}
