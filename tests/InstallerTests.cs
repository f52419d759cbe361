/*
 * Drives the built agent as a separate Mono process, each test with a fresh HOME, so installed
 * files, Mono's file-based registry under .mono/registry and the .schtasks file all land there and
 * can be read back. Message boxes are dismissed by sending Return through xdotool. Running agents
 * are found by scanning /proc for command lines that contain the HOME path, and killed in finally
 * so a failed test leaves none behind. Installer.IsRunning is called in-process to wait for an
 * agent to appear or go away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KasirPrintAgent.Tests
{
    // Runs the built exe under Mono with a HOME of its own. Needs a display (xvfb-run -s -noreset: a server reset
    // drops a program that is connecting), xdotool, and stubs/ on PATH.
    public class InstallerTests
    {
        /// <summary>
        /// The assembly under test; it is both the program launched and the reference for the
        /// installed copy's bytes.
        /// </summary>
        static readonly string Exe = typeof(Config).Assembly.Location;

        static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "kasir-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return home;
        }

        static Process Run(string home, string arg)
        {
            // The path is quoted so a space in it does not split the argument list.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arg);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            return Process.Start(psi);
        }

        // Presses the button of the program's message box until the program ends; true when the box was shown.
        static bool CloseMessage(Process p)
        {
            bool shown = false;
            // Up to 100 rounds of a 200 ms wait. Each round asks xdotool to find a visible window
            // with that title, focus it and press Return; exit code 0 means a window was found.
            for (int i = 0; i < 100 && !p.WaitForExit(200); i++)
            {
                Process x = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"Kasir Print Agent\" windowfocus --sync key Return") { UseShellExecute = false });
                x.WaitForExit();
                shown |= x.ExitCode == 0;
            }
            // False if no box was ever found or the program is still running after the last round.
            return shown && p.HasExited;
        }

        static int[] Agents(string home)
        {
            // Numeric /proc entries are process ids. A read that fails, for instance because the
            // process just ended, counts as no match. Only command lines naming a path under home
            // match, such as the installed copy; Run's own "mono Exe" processes do not.
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit)).Where(n =>
            {
                try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(home); } catch { return false; }
            }).Select(int.Parse).ToArray();
        }

        static void KillAgents(string home)
        {
            foreach (int pid in Agents(home))
            {
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
            // Waits up to 5 s for the agent to be reported gone; the result is not checked.
            for (int i = 0; i < 50 && Installer.IsRunning(); i++) Thread.Sleep(100);
        }

        static bool WaitRunning()
        {
            for (int i = 0; i < 150 && !Installer.IsRunning(); i++) Thread.Sleep(100);
            return Installer.IsRunning();
        }

        static string Registry(string home, string key)
        {
            // Mono keeps each key as a folder with a values.xml; a missing key reads as "", which
            // DoesNotContain accepts.
            string path = Path.Combine(home, ".mono/registry/CurrentUser", key, "values.xml");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static void Install(string home)
        {
            Process p = Run(home, "--install");
            Assert.True(CloseMessage(p));
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void Install_copies_registers_schedules_and_starts_the_agent()
        {
            string home = NewHome();
            try
            {
                Install(home);
                string exe = Path.Combine(home, ".local/share/KasirPrintAgent/KasirPrintAgent.exe");
                Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(exe));
                Assert.Contains("port=17800", File.ReadAllText(Path.Combine(home, ".local/share/KasirPrintAgent/config.ini")));
                // The quotes around the exe path appear as &quot; because values.xml escapes them.
                Assert.Contains("&quot;" + exe + "&quot; --run", Registry(home, "software/microsoft/windows/currentversion/run"));
                Assert.Contains("URL:Kasir Print Agent", Registry(home, "software/classes/kasirprint"));
                Assert.Contains("&quot;" + exe + "&quot; --start", Registry(home, "software/classes/kasirprint/shell/open/command"));
                // One line per task: name, a tab, then the quoted command run with --ensure.
                Assert.Equal("KasirPrintAgentWatchdog\t\"" + exe + "\" --ensure\n", File.ReadAllText(Path.Combine(home, ".schtasks")));
                Assert.True(WaitRunning());
            }
            finally { KillAgents(home); }
        }

        [Fact]
        public void Uninstall_removes_autostart_protocol_and_task()
        {
            string home = NewHome();
            try
            {
                Install(home);
                Process p = Run(home, "--uninstall");
                Assert.True(CloseMessage(p));
                Assert.Equal(0, p.ExitCode);
                Assert.DoesNotContain("KasirPrintAgent", Registry(home, "software/microsoft/windows/currentversion/run"));
                Assert.False(Directory.Exists(Path.Combine(home, ".mono/registry/CurrentUser/software/classes/kasirprint")));
                Assert.Equal("", File.ReadAllText(Path.Combine(home, ".schtasks")));
            }
            finally { KillAgents(home); }
        }

        [Fact]
        public void Start_and_ensure_start_the_installed_agent_once()
        {
            string home = NewHome();
            try
            {
                // Nothing is installed under this HOME yet, so --start must end without leaving an
                // agent.
                Assert.True(Run(home, "--start").WaitForExit(20000));
                Thread.Sleep(1000);
                Assert.Empty(Agents(home));

                string dir = Path.Combine(home, ".local/share/KasirPrintAgent");
                Directory.CreateDirectory(dir);
                // Copying the exe by hand installs it without --install and its message box.
                File.Copy(Exe, Path.Combine(dir, "KasirPrintAgent.exe"));
                Assert.True(Run(home, "--ensure").WaitForExit(20000));
                Assert.True(WaitRunning());
                // With an agent already running, neither --start nor --ensure may launch a second
                // one, as Assert.Single checks.
                Assert.True(Run(home, "--start").WaitForExit(20000));
                Assert.True(Run(home, "--ensure").WaitForExit(20000));
                Thread.Sleep(2000);
                Assert.Single(Agents(home));

                KillAgents(home);
                // After the agent is killed, --start must bring it back.
                Assert.True(Run(home, "--start").WaitForExit(20000));
                Assert.True(WaitRunning());
            }
            finally { KillAgents(home); }
        }

        [Fact]
        public void Stop_kills_other_agents_and_ends_normally()
        {
            string home = NewHome();
            // A copy of sleep under the agent's name runs for 60 s; --stop must end it within 5 s,
            // so the test passes only if --stop finds processes by that name.
            string fake = Path.Combine(home, "KasirPrintAgent");
            File.Copy("/bin/sleep", fake);
            // Makes the copy executable before it is started.
            Process.Start("chmod", "+x \"" + fake + "\"").WaitForExit();
            Process other = Process.Start(new ProcessStartInfo(fake, "60") { UseShellExecute = false });
            try
            {
                Process p = Run(home, "--stop");
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
                Assert.True(other.WaitForExit(5000));
            }
            finally { KillAgents(home); }
        }
    }
}
