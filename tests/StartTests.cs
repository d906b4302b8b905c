/*
 * Checks how the program starts and stops: the banner and OS line, debug output to both the
 * console and the log file, hiding the taskbar while the program runs, the help text, and refusal
 * on a server or an unreadable OS unless /server is given. It also covers refusal for a user who
 * is not an administrator, and the confirmation asked when the window's close button is clicked.
 * The close test starts in the old domain with /install so that the program stays open at its exit
 * prompt.
 */
using System.IO;
using Xunit;

namespace Zenvatra.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsBannerLogsAtConfiguredLevelAndHidesTheTaskbarWhileRunning()
        {
            using (var host = new Host("staff.new.example"))
            {
                host.Start("root");
                Assert.NotNull(host.FindWindow("^Desktop$"));
                Assert.True(host.WaitForExit());
                Assert.Contains("Migration Administrator 1.0.0.0", host.Output);
                Assert.Matches("System OS 'Microsoft Windows 10 Pro' (32|64)Bit", host.Output);
                // debug=5 in config.ini: Debug messages are written, to the console and the log.
                Assert.Contains("Current system mode: NewDomain", host.Output);
                Assert.Contains("Current system mode: NewDomain", File.ReadAllText(Path.Combine(host.App, "Zenvatra.log")));
                // keep-awake must be followed directly by taskbar hidden, with taskbar shown at
                // some later point, so the taskbar comes back before the run ends.
                Assert.Matches("keep-awake .*\ntaskbar hidden\n(.*\n)*taskbar shown", host.Events);
            }
        }

        [Fact]
        public void HelpPrintsTheDescriptionAndUsage()
        {
            using (var host = new Host("staff.new.example"))
            {
                host.Start("root", "/?");
                Assert.True(host.WaitForExit());
                Assert.Contains("Moves a workstation from the old domain to the new one", host.Output);
                Assert.Contains("Zenvatra.exe /debug", host.Output);
            }
        }

        [Theory]
        [InlineData("Microsoft Windows Server 2019 Standard")]
        [InlineData(null)]
        public void ServerOrUnreadableOsIsRefusedUnlessServerSwitch(string caption)
        {
            // Both hosts get the same OS state, so the /server switch is the only difference
            // between them. A null caption deletes the os file, leaving the OS unreadable.
            using (var host = new Host("staff.new.example"))
            using (var allowed = new Host("staff.new.example"))
            {
                foreach (var h in new[] { host, allowed })
                {
                    if (caption == null)
                        File.Delete(h.StatePath("os"));
                    else
                        File.WriteAllText(h.StatePath("os"), caption);
                }
                host.Start("root");
                Assert.True(host.WaitForExit());
                Assert.Contains("Cannot run on a Server", host.Output);
                // With no "Current Domain" line, the refusal is shown to come before the domain is
                // read.
                Assert.DoesNotContain("Current Domain", host.Output);

                allowed.Start("root", "/server");
                Assert.True(allowed.WaitForExit());
                Assert.DoesNotContain("Cannot run on a Server", allowed.Output);
                Assert.Contains("Current Domain: staff.new.example", allowed.Output);
            }
        }

        [Fact]
        public void NonAdministratorIsRefused()
        {
            using (var host = new Host("staff.new.example"))
            {
                // A user who is not an administrator is stopped before the domain is read.
                host.Start("nobody");
                Assert.True(host.WaitForExit());
                Assert.Contains("Not in Administrator Mode Shutting down", host.Output);
                Assert.DoesNotContain("Current Domain", host.Output);
            }
        }

        [Fact]
        public void CloseButtonAsksAndOnlyOkStopsTheProgram()
        {
            using (var host = new Host("old.example"))
            {
                host.Start("root", "/install");
                host.WaitForOutput("Press any key to Exit");
                // The first close is answered with Escape, and the program must still be running
                // three units later. The second close takes the default answer and ends the
                // program, and taskbar shown is the last event.
                host.ClickClose();
                host.Answer("WARNING", "Escape");
                Assert.False(host.WaitForExit(3));
                host.ClickClose();
                host.Answer("WARNING");
                Assert.True(host.WaitForExit());
                Assert.EndsWith("taskbar shown\n", host.Events);
            }
        }
    }
}
