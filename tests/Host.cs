using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvatra.Tests
{
    /// <summary>
    /// A machine for one test: a copy of the built program and of the seed host state in a
    /// temporary folder, the program run in it as a process, its dialogs answered with xdotool.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Root = Path.Combine(Path.GetTempPath(), "zenvatra-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        public Host(string domain)
        {
            Copy(Path.Combine(Repo, "src", "bin", "Debug", "net48"), App);
            Copy(Path.Combine(Repo, "stubs", "winhost"), State);
            File.WriteAllText(StatePath("domain"), domain);
            Directory.CreateDirectory(Path.Combine(Root, "home"));
        }

        public string App { get { return Path.Combine(Root, "app"); } }
        public string State { get { return Path.Combine(Root, "host"); } }
        public string StatePath(string name) { return Path.Combine(State, name); }

        public string Output { get { lock (output) return output.ToString(); } }

        public string Events
        {
            get { return File.Exists(StatePath("events.log")) ? File.ReadAllText(StatePath("events.log")) : ""; }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Starts the program with these switches as USER on a terminal of its own (script), so
        /// that it waits for a key as at a console; "nobody" runs it as a user who isn't root.
        /// </summary>
        public void Start(string user, params string[] args)
        {
            string command = "mono " + Path.Combine(App, "Zenvatra.exe") + " " + string.Join(" ", args);
            if (user == "nobody")
            {
                command = "setpriv --reuid=65534 --regid=65534 --clear-groups " + command;
                Process.Start("chmod", "-R a+rwX " + Root).WaitForExit();
            }
            var info = new ProcessStartInfo("script", "-qfec \"" + command + "\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root
            };
            info.EnvironmentVariables["WINHOST_DIR"] = State;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = StatePath("registry");
            info.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
            info.EnvironmentVariables["USER"] = user;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = new Process { StartInfo = info };
            process.Start();
            foreach (var reader in new[] { process.StandardOutput, process.StandardError })
            {
                new Thread(() =>
                {
                    int c;
                    while ((c = reader.Read()) >= 0)
                        lock (output) output.Append((char)c);
                }) { IsBackground = true }.Start();
            }
        }

        public void PressKey()
        {
            process.StandardInput.Write("x");
            process.StandardInput.Flush();
        }

        private static string XDoTool(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text.Trim();
        }

        /// <summary>The X window whose title matches, waited for up to 30 seconds; null if none comes.</summary>
        public string FindWindow(string title, int seconds = 30)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(250))
            {
                string found = XDoTool("search --name \"" + title + "\"").Split('\n').FirstOrDefault(w => w.Length > 0);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Presses Return (the default button) or Escape in the dialog with that title.</summary>
        public void Answer(string title, string key = "Return")
        {
            string window = FindWindow("^" + title + "$");
            Assert.True(window != null, "no dialog '" + title + "'\n" + Output);
            Thread.Sleep(500);
            XDoTool("windowfocus " + window);
            XDoTool("key --window " + window + " " + key);
        }

        /// <summary>Clicks the "X" at the bottom right of the full-screen background form.</summary>
        public void ClickClose()
        {
            string window = FindWindow("^Desktop$");
            Assert.NotNull(window);
            Thread.Sleep(1000);
            string[] geometry = XDoTool("getwindowgeometry " + window).Split('\n').Last().Split(':')[1].Trim().Split('x');
            XDoTool(string.Format("mousemove --window {0} {1} {2} click 1", window, int.Parse(geometry[0]) - 18, int.Parse(geometry[1]) - 20));
        }

        public bool WaitForExit(int seconds = 30)
        {
            return process.WaitForExit(seconds * 1000);
        }

        /// <summary>Waits until the output holds the text.</summary>
        public void WaitForOutput(string text, int seconds = 30)
        {
            for (var watch = Stopwatch.StartNew(); !Output.Contains(text); Thread.Sleep(200))
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "no '" + text + "' in\n" + Output);
        }

        private string KeyFolder(string key)
        {
            return Path.Combine(StatePath("registry"), "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        }

        /// <summary>A value of an HKLM key as Mono's registry files hold it, null when absent.</summary>
        public string RegValue(string key, string name)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            if (!File.Exists(file))
                return null;
            var value = XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        public bool RegKeyExists(string key)
        {
            return Directory.Exists(KeyFolder(key));
        }

        /// <summary>Writes an HKLM key with values given as (name, Mono type, text).</summary>
        public void WriteKey(string key, params string[][] values)
        {
            Directory.CreateDirectory(KeyFolder(key));
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v[0]), new XAttribute("type", v[1]), v[2])))
                .Save(Path.Combine(KeyFolder(key), "values.xml"));
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                Process.Start("pkill", "-KILL -f \"" + App + "\"").WaitForExit();
                process.WaitForExit(5000);
            }
            Directory.Delete(Root, true);
        }
    }
}
