/*
 * Holds the agent's settings and reads and writes them as a key=value text file. Load starts from
 * the field defaults, writes a default file when none exists, and then lets each recognised line
 * override its field. A value that fails its range check leaves the default in place, and any I/O
 * error returns whatever was parsed up to that point.
 */
using System;
using System.IO;
using System.Text;

namespace KasirPrintAgent
{
    class Config
    {
        public int Port = Program.DefaultPort;
        public string Printer = "";
        public int Feed = 4;
        public bool Cut = true;

        public static Config Load(string path)
        {
            Config c = new Config();
            try
            {
                if (!File.Exists(path)) { c.Save(path); return c; }
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = line.Trim();
                    // Blank lines and lines starting with '#' are skipped.
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int eq = t.IndexOf('=');
                    // Lines with no '=' or an empty key are ignored.
                    if (eq < 1) continue;
                    // Keys are case-insensitive, and a later line for the same key overrides an
                    // earlier one.
                    string k = t.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = t.Substring(eq + 1).Trim();
                    if (k == "port") { int p; if (int.TryParse(v, out p) && p > 0 && p < 65536) c.Port = p; }
                    else if (k == "printer") c.Printer = v;
                    else if (k == "feed") { int f; if (int.TryParse(v, out f) && f >= 0 && f < 20) c.Feed = f; }
                    else if (k == "cut") c.Cut = (v != "0" && v.ToLowerInvariant() != "false");
                }
            }
            catch { }
            return c;
        }

        public void Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Kasir Print Agent");
                sb.AppendLine("port=" + Port);
                sb.AppendLine("printer=" + Printer);
                sb.AppendLine("feed=" + Feed);
                // Written as 1 or 0, which Load reads back with the same meaning.
                sb.AppendLine("cut=" + (Cut ? "1" : "0"));
                File.WriteAllText(path, sb.ToString());
            }
            catch { }
        }
    }
}
