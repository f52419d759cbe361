/*
 * Entry point that chooses a mode from the first command-line argument and holds the constants and
 * per-user paths the other classes share. The install, uninstall, start, stop and ensure switches
 * delegate to Installer, and --run serves without any UI. With no argument, it offers to install
 * when the installed executable is missing; otherwise it serves in this process with a tray icon.
 * Any exception that escapes a mode is shown in an error message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace KasirPrintAgent
{
    static class Program
    {
        /// <summary>
        /// Also used as the data folder name and reported by /health.
        /// </summary>
        public const string AppName = "KasirPrintAgent";
        public const string Version = "1.0.0";
        public const int DefaultPort = 17800;

        /// <summary>
        /// Per-user folder under LocalApplicationData, so install needs no administrator rights; it
        /// is recomputed on each access.
        /// </summary>
        public static string BaseDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName); }
        }
        public static string ExePath { get { return Path.Combine(BaseDir, "KasirPrintAgent.exe"); } }
        public static string ConfigPath { get { return Path.Combine(BaseDir, "config.ini"); } }

        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is read, and it is matched case-insensitively.
            string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                if (arg == "--install") { Installer.Install(true); return; }
                if (arg == "--uninstall") { Installer.Uninstall(true); return; }
                if (arg == "--start") { Installer.StartAgent(); return; }
                if (arg == "--stop") { Installer.StopAgent(); return; }
                // The mode the scheduled task runs every minute.
                if (arg == "--ensure") { if (!Installer.IsRunning()) Installer.StartAgent(); return; }
                if (arg == "--run") { RunAgent(false); return; }

                // Default run (double click)
                if (!File.Exists(ExePath))
                {
                    var answer = MessageBox.Show("Pasang Agen Cetak Kasir di komputer ini?\n\nAgen ini membuat struk tercetak langsung ke printer thermal tanpa dialog browser.",
                        "Kasir Print Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (answer == DialogResult.Yes) Installer.Install(true);
                    return;
                }
                // No IsRunning check is made here, so if another instance holds the port,
                // server.Start throws and the catch below shows the error.
                RunAgent(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal: " + ex.Message, "Kasir Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static void RunAgent(bool tray)
        {
            // Settings are read once, so edits to config.ini take effect only after a restart.
            Config cfg = Config.Load(ConfigPath);
            var server = new AgentServer(cfg);
            server.Start();

            if (!tray)
            {
                // headless
                Thread.Sleep(Timeout.Infinite);
                return;
            }

            Application.EnableVisualStyles();
            var icon = new NotifyIcon();
            icon.Icon = SystemIcons.Application;
            icon.Text = "Kasir Print Agent - port " + cfg.Port;
            icon.Visible = true;
            icon.BalloonTipTitle = "Kasir Print Agent";
            icon.BalloonTipText = "Aktif di 127.0.0.1:" + cfg.Port;
            icon.ShowBalloonTip(2000);

            var menu = new ContextMenuStrip();
            var statusItem = menu.Items.Add("Status: aktif di port " + cfg.Port);
            statusItem.Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Buka Pengaturan Printer", null, (s, e) => OpenConfigFolder());
            menu.Items.Add("Tes Cetak", null, (s, e) => server.TestPrint());
            // Stops the listener and hides the icon before ending the message loop.
            menu.Items.Add("Matikan Agen", null, (s, e) => { server.Stop(); icon.Visible = false; Application.Exit(); });
            menu.Items.Add("Uninstall", null, (s, e) =>
            {
                if (MessageBox.Show("Hapus agen dari komputer ini?", "Kasir Print Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    icon.Visible = false;
                    // Uninstall kills the other agent processes but skips this one, which
                    // Application.Exit then ends.
                    Installer.Uninstall(true);
                    Application.Exit();
                }
            });
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += (s, e) => OpenConfigFolder();

            // Runs on every exit path, so the listener is stopped and the icon does not linger in
            // the tray.
            Application.ApplicationExit += delegate { icon.Visible = false; server.Stop(); };
            // A message loop with no form is needed for the tray icon and its menu events.
            Application.Run();
        }

        static void OpenConfigFolder()
        {
            try { Process.Start("explorer.exe", BaseDir); } catch { }
        }
    }
}
