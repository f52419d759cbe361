/*
 * Manages the agent's per-user installation and process lifetime. Install copies the running
 * executable to Program.ExePath, writes a default config, adds a Run entry that starts the agent
 * with --run at logon, registers a kasirprint URL scheme that launches --start, creates a
 * scheduled task that runs --ensure every minute, and then starts the agent. Uninstall removes the
 * registry entries and the task and kills the agent processes. Whether the agent is running is
 * judged only by whether a TCP connection to the configured loopback port succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace KasirPrintAgent
{
    static class Installer
    {
        /// <summary>
        /// Any program listening on that port counts as running; Config.Load also writes a default
        /// config file if none exists.
        /// </summary>
        public static bool IsRunning()
        {
            try
            {
                using (TcpClient t = new TcpClient())
                {
                    t.Connect(IPAddress.Loopback, Config.Load(Program.ConfigPath).Port);
                    return t.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing when the installed executable is missing or the port already answers;
        /// otherwise it launches a separate hidden process in --run mode.
        /// </summary>
        public static void StartAgent()
        {
            if (!File.Exists(Program.ExePath)) return;
            if (IsRunning()) return;
            ProcessStartInfo psi = new ProcessStartInfo(Program.ExePath, "--run");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            Process.Start(psi);
        }

        public static void StopAgent()
        {
            // Matches by process name, so every agent instance, including ones started from
            // elsewhere under the same file name, is killed; the current process is skipped so the
            // calling command can finish.
            Process[] ps = Process.GetProcessesByName("KasirPrintAgent");
            foreach (Process p in ps)
            {
                try { if (p.Id != Process.GetCurrentProcess().Id) p.Kill(); } catch { }
            }
        }

        public static void Install(bool showMessage)
        {
            Directory.CreateDirectory(Program.BaseDir);

            string current = Application.ExecutablePath;
            // Paths are compared case-insensitively; when already running from the installed
            // location, no copy is made.
            if (!string.Equals(current, Program.ExePath, StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored, but the overwriting Copy then throws if the file is
                // still locked, and Main shows that error.
                try { if (File.Exists(Program.ExePath)) File.Delete(Program.ExePath); } catch { }
                File.Copy(current, Program.ExePath, true);
            }

            // Config default
            if (!File.Exists(Program.ConfigPath)) new Config().Save(Program.ConfigPath);

            // Autostart HKCU
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (key != null) key.SetValue("KasirPrintAgent", "\"" + Program.ExePath + "\" --run");
            }

            // Register kasirprint:// protocol
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\kasirprint"))
            {
                if (k != null)
                {
                    // The default value plus an empty "URL Protocol" value make the key a URL
                    // scheme handler.
                    k.SetValue("", "URL:Kasir Print Agent");
                    k.SetValue("URL Protocol", "");
                    using (RegistryKey c = k.CreateSubKey(@"shell\open\command"))
                    {
                        if (c != null) c.SetValue("", "\"" + Program.ExePath + "\" --start");
                    }
                }
            }

            // Scheduled task watchdog
            try
            {
                // /sc minute /mo 1 runs the task every minute, /f replaces an existing task of
                // that name, and the escaped quotes keep a path with spaces intact inside /tr.
                string cmd = "/create /f /sc minute /mo 1 /tn KasirPrintAgentWatchdog /tr \"\\\"" + Program.ExePath + "\\\" --ensure\"";
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", cmd);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
            }
            catch { }

            // Runs even if schtasks failed, since that failure is swallowed above.
            StartAgent();

            if (showMessage)
            {
                MessageBox.Show("Agen cetak terpasang dan berjalan.\n\nStatus: http://127.0.0.1:" + Config.Load(Program.ConfigPath).Port + "/health\n\nKembali ke aplikasi kasir lalu klik \"Cek Status\".",
                    "Kasir Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public static void Uninstall(bool showMessage)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // Passing false means a missing value or key raises no error.
                    if (key != null) key.DeleteValue("KasirPrintAgent", false);
                }
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\kasirprint", false);
            }
            catch { }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/delete /f /tn KasirPrintAgentWatchdog");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Removing the task before StopAgent keeps the watchdog from restarting the agent
                // right after it is killed; the wait is capped at 3 seconds.
                Process.Start(psi).WaitForExit(3000);
            }
            catch { }

            // The data folder and config file are left in place, which is why the message shows
            // BaseDir.
            StopAgent();

            if (showMessage)
            {
                MessageBox.Show("Agen cetak dihentikan dan autostart dihapus.\nFolder data: " + Program.BaseDir,
                    "Kasir Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
