/*
 * Runs a small HTTP/1.1 server on the loopback interface so a browser page can query the agent and
 * send receipt text to a printer. Start opens the listener and a background accept thread, and
 * each accepted connection goes to the thread pool. There, Handle reads the request line and
 * headers, checks the Origin header, routes on method and path, and writes one JSON response
 * before the connection closes. For POST /print the body is reduced to ASCII, wrapped in ESC/POS
 * bytes by BuildEscPos and passed to RawPrinter.Send. Config supplies the port and the default
 * printer, feed and cut, and query parameters can override them per request.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace KasirPrintAgent
{
    class AgentServer
    {
        /// <summary>
        /// Created in Start; Stop closes it, which is what unblocks the pending AcceptTcpClient
        /// call.
        /// </summary>
        TcpListener listener;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while AcceptLoop reads it on the
        /// accept thread.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Shared by every handler thread; the code here only reads it.
        /// </summary>
        Config cfg;

        public AgentServer(Config c) { cfg = c; }

        public void Start()
        {
            // Binding to IPAddress.Loopback means only processes on this machine can connect;
            // TcpListener.Start throws if another program already holds the port.
            listener = new TcpListener(IPAddress.Loopback, cfg.Port);
            listener.Start();
            running = true;
            Thread t = new Thread(AcceptLoop);
            // A background thread does not keep the process alive on its own, so the process
            // lifetime is set by RunAgent's sleep or message loop.
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            running = false;
            // Stopping the listener makes the blocked AcceptTcpClient throw; AcceptLoop catches
            // that, sees running is false and leaves the loop.
            try { if (listener != null) listener.Stop(); } catch { }
        }

        void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    // An accept failure while running is still true is swallowed and the loop
                    // simply tries again.
                    TcpClient client = listener.AcceptTcpClient();
                    // Each client is handled on a pool thread and passed as the work item's state,
                    // so a slow client never blocks further accepts.
                    ThreadPool.QueueUserWorkItem(delegate(object o) { Handle((TcpClient)o); }, client);
                }
                catch { if (!running) break; }
            }
        }

        void Handle(TcpClient client)
        {
            // Disposing the client closes the connection after exactly one response, which matches
            // the Connection: close header that Respond sends.
            using (client)
            {
                try
                {
                    // A read that stalls for 10 seconds throws, and the outer catch drops the
                    // connection without a response.
                    client.ReceiveTimeout = 10000;
                    NetworkStream ns = client.GetStream();

                    // For example, "POST /print?feed=2 HTTP/1.1" yields method POST and path
                    // "/print?feed=2"; the protocol part is ignored.
                    string line = ReadLine(ns);
                    if (line == null) return;
                    string[] parts = line.Split(' ');
                    // Split always returns at least one element, so an empty request line gives
                    // method "" and path "/", and the request falls through to 404.
                    string method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "GET";
                    string path = parts.Length > 1 ? parts[1] : "/";

                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    while (true)
                    {
                        string hl = ReadLine(ns);
                        if (hl == null || hl.Length == 0) break;
                        int c = hl.IndexOf(':');
                        // Names are trimmed and lowercased so lookups below are case-insensitive;
                        // a repeated header keeps its last value, and lines without a colon, or
                        // starting with one, are skipped.
                        if (c > 0) headers[hl.Substring(0, c).Trim().ToLowerInvariant()] = hl.Substring(c + 1).Trim();
                    }

                    string origin = headers.ContainsKey("origin") ? headers["origin"] : "";
                    if (method == "OPTIONS")
                    {
                        // The preflight is answered with 204 and the CORS headers only; no body is
                        // read and no route is checked.
                        Respond(ns, 204, "", origin, true);
                        return;
                    }

                    // Origin allowlist
                    if (!OriginAllowed(origin))
                    {
                        Respond(ns, 403, "{\"ok\":false,\"error\":\"origin ditolak\"}", origin, false);
                        return;
                    }

                    // Splits at the first '?', e.g. "/print?printer=POS+58&cut=0" gives pth
                    // "/print" and query "printer=POS+58&cut=0".
                    string pth = path;
                    string query = "";
                    int qi = path.IndexOf('?');
                    if (qi >= 0) { pth = path.Substring(0, qi); query = path.Substring(qi + 1); }
                    Dictionary<string, string> q = ParseQuery(query);

                    if (method == "GET" && pth == "/health")
                    {
                        // Numbers are inserted as they are, while the printer name goes through
                        // Json so quotes and backslashes in it cannot break the JSON.
                        string body = "{\"ok\":true,\"agent\":\"" + Program.AppName + "\",\"version\":\"" + Program.Version + "\",\"port\":" + cfg.Port +
                            ",\"printer\":\"" + Json(cfg.Printer) + "\",\"cut\":" + (cfg.Cut ? "true" : "false") + ",\"feed\":" + cfg.Feed + "}";
                        Respond(ns, 200, body, origin, false);
                        return;
                    }
                    if (method == "GET" && pth == "/printers")
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("{\"ok\":true,\"printers\":[");
                        bool first = true;
                        foreach (string p in PrinterSettings.InstalledPrinters)
                        {
                            if (!first) sb.Append(",");
                            sb.Append("\"" + Json(p) + "\"");
                            first = false;
                        }
                        // "default" is the empty string when the system default printer cannot be
                        // read.
                        sb.Append("],\"default\":\"" + Json(GetDefaultPrinter()) + "\"}");
                        Respond(ns, 200, sb.ToString(), origin, false);
                        return;
                    }
                    if (method == "POST" && pth == "/print")
                    {
                        int len = 0;
                        // A missing or unparsable Content-Length leaves len at 0, so the body is
                        // empty and only the init, feed and cut bytes are printed.
                        if (headers.ContainsKey("content-length")) int.TryParse(headers["content-length"], out len);
                        // ReadLine consumed bytes only up to the blank line, so the body starts at
                        // the stream's current position.
                        byte[] body = ReadBody(ns, len);
                        string raw = Encoding.UTF8.GetString(body);

                        // The printer is chosen in this order: a non-empty "printer" query value,
                        // then cfg.Printer, then the system default further down.
                        string printerName = (q.ContainsKey("printer") && q["printer"].Length > 0) ? q["printer"] : cfg.Printer;
                        int feed = cfg.Feed;
                        int qf;
                        // The override is not range-checked here; BuildEscPos clamps it, so
                        // feed=50 prints 10 line feeds.
                        if (q.ContainsKey("feed") && int.TryParse(q["feed"], out qf)) feed = qf;
                        bool cut = cfg.Cut;
                        // Only "0" or "false" in any case turns cutting off; any other value,
                        // including the empty value from a bare "cut", turns it on.
                        if (q.ContainsKey("cut")) cut = (q["cut"] != "0" && q["cut"].ToLowerInvariant() != "false");

                        // If no default printer exists either, the name stays empty and
                        // RawPrinter.Send throws, which becomes a 500 below.
                        if (printerName.Length == 0) printerName = GetDefaultPrinter();

                        try
                        {
                            byte[] escpos = BuildEscPos(raw, feed, cut);
                            RawPrinter.Send(printerName, escpos);
                            Respond(ns, 200, "{\"ok\":true,\"printer\":\"" + Json(printerName) + "\"}", origin, false);
                        }
                        catch (Exception ex)
                        {
                            // The exception text, including the spooler messages from RawPrinter,
                            // is returned to the caller as the error field.
                            Respond(ns, 500, "{\"ok\":false,\"error\":\"" + Json(ex.Message) + "\"}", origin, false);
                        }
                        return;
                    }
                    // Any other method and path pair, such as GET /print, ends here.
                    Respond(ns, 404, "{\"ok\":false,\"error\":\"not found\"}", origin, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Called from the tray menu on the UI thread; it uses only the configured settings and
        /// reports the outcome in a message box rather than over HTTP.
        /// </summary>
        public void TestPrint()
        {
            try
            {
                string text = "TES CETAK\nKasir Print Agent v" + Program.Version + "\n" +
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "\n" +
                    "--------------------------------\n" +
                    "Jika baris ini terbaca, agen OK.\n\n\n";
                byte[] data = BuildEscPos(text, cfg.Feed, cfg.Cut);
                RawPrinter.Send(cfg.Printer.Length > 0 ? cfg.Printer : GetDefaultPrinter(), data);
                MessageBox.Show("Perintah tes dikirim ke printer.", "Kasir Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Tes gagal: " + ex.Message, "Kasir Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static bool OriginAllowed(string origin)
        {
            // Non-empty origins must parse as absolute URIs; "null", as sent by sandboxed pages,
            // fails TryCreate and is rejected.
            if (string.IsNullOrEmpty(origin)) return true; // non-browser request
            Uri u;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out u)) return false;
            string host = u.Host.ToLowerInvariant();
            // Only the host is compared, so scheme and port are not checked; the leading dot in
            // the suffix requires a real subdomain boundary rather than any host ending in the
            // same letters.
            if (host == "kasir-web.example" || host.EndsWith(".kasir-web.example", StringComparison.Ordinal)) return true;
            if (host == "localhost" || host == "127.0.0.1") return true;
            return false;
        }

        static string GetDefaultPrinter()
        {
            try
            {
                // A new PrinterSettings starts out naming the system default printer; any failure
                // yields "" so callers can test the length.
                PrinterSettings ps = new PrinterSettings();
                return ps.PrinterName;
            }
            catch { return ""; }
        }

        // Simple ESC/POS: init, align left, text (dash falls back to ASCII), feeds, cut
        static byte[] BuildEscPos(string text, int feed, bool cut)
        {
            List<byte> b = new List<byte>();
            // init
            b.Add(0x1B); b.Add(0x40);
            // align left
            b.Add(0x1B); b.Add(0x61); b.Add(0x00);

            // Encode to CP437 after reducing to ASCII
            byte[] body = Encoding.GetEncoding(437).GetBytes(ToAscii(text));
            b.AddRange(body);

            // Clamps to 0–10, e.g. 25 becomes 10 and -3 becomes 0, even though Config accepts
            // values up to 19.
            int f = Math.Max(0, Math.Min(10, feed));
            for (int i = 0; i < f; i++) b.Add(0x0A);

            if (cut)
            {
                // GS V 65 0: feed & cut
                b.Add(0x1D); b.Add(0x56); b.Add(0x41); b.Add(0x00);
            }
            return b.ToArray();
        }

        /// <summary>
        /// Drops '\r' so CRLF text becomes LF only, keeps tabs, newlines and printable ASCII, maps
        /// the listed punctuation to ASCII, and turns everything else into '?'; null yields "".
        /// </summary>
        static string ToAscii(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\r') continue;
                if (c == '\n' || c == '\t' || (c >= 32 && c < 127)) sb.Append(c);
                else if (c == '–' || c == '—') sb.Append('-');
                else if (c == '‘' || c == '’') sb.Append('\'');
                else if (c == '“' || c == '”') sb.Append('"');
                else if (c == ' ') sb.Append(' ');
                else sb.Append('?');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the line end is consumed, which keeps the
        /// request body intact in the stream for ReadBody.
        /// </summary>
        static string ReadLine(NetworkStream ns)
        {
            List<byte> buf = new List<byte>();
            while (true)
            {
                int b = ns.ReadByte();
                if (b < 0)
                {
                    // Returns null only when the stream ends before any byte of the line; a
                    // partial last line is still returned.
                    return buf.Count > 0 ? Encoding.ASCII.GetString(buf.ToArray()) : null;
                }
                if (b == '\n') break;
                if (b != '\r') buf.Add((byte)b);
                // Stops once the line exceeds 8192 bytes, so one line cannot grow the buffer
                // without limit.
                if (buf.Count > 8192) break;
            }
            // ASCII decoding replaces bytes above 0x7F with '?'.
            return Encoding.ASCII.GetString(buf.ToArray());
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; if the peer closes early the
        /// array is shrunk to what actually arrived.
        /// </summary>
        static byte[] ReadBody(NetworkStream ns, int len)
        {
            if (len <= 0) return new byte[0];
            byte[] all = new byte[len];
            int read = 0;
            while (read < len)
            {
                int r = ns.Read(all, read, len - read);
                if (r <= 0) break;
                read += r;
            }
            if (read < len) Array.Resize(ref all, read);
            return all;
        }

        /// <summary>
        /// Example: "printer=POS+58&amp;cut" gives printer "POS 58" and cut "". '+' becomes a space
        /// only in values and before unescaping, so "%2B" still yields a literal '+'. A repeated
        /// key keeps its last value.
        /// </summary>
        static Dictionary<string, string> ParseQuery(string q)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(q)) return d;
            string[] pairs = q.Split('&');
            foreach (string p in pairs)
            {
                int i = p.IndexOf('=');
                if (i < 0) d[Uri.UnescapeDataString(p)] = "";
                else d[Uri.UnescapeDataString(p.Substring(0, i))] = Uri.UnescapeDataString(p.Substring(i + 1).Replace("+", " "));
            }
            return d;
        }

        static string Json(string s)
        {
            if (s == null) return "";
            // Backslashes are escaped first so the backslashes added for quotes are not doubled;
            // CR is removed and LF becomes \n.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        static void Respond(NetworkStream ns, int code, string body, string origin, bool preflight)
        {
            // Content-Length below counts UTF-8 bytes, not characters.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            // Any code not listed, such as 500, gets the text "Internal Server Error".
            string status = code == 200 ? "OK" : code == 204 ? "No Content" : code == 400 ? "Bad Request" : code == 403 ? "Forbidden" : code == 404 ? "Not Found" : "Internal Server Error";
            StringBuilder h = new StringBuilder();
            h.Append("HTTP/1.1 " + code + " " + status + "\r\n");
            h.Append("Content-Type: application/json; charset=utf-8\r\n");
            h.Append("Content-Length: " + data.Length + "\r\n");
            // The request's own origin is echoed back, with Vary: Origin, only when one was sent.
            if (!string.IsNullOrEmpty(origin))
            {
                h.Append("Access-Control-Allow-Origin: " + origin + "\r\n");
                h.Append("Vary: Origin\r\n");
            }
            h.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            h.Append("Access-Control-Allow-Headers: Content-Type, X-Token\r\n");
            // Tells the browser that a page may reach this loopback server in reply to its
            // private-network preflight.
            h.Append("Access-Control-Allow-Private-Network: true\r\n");
            h.Append("Cache-Control: no-store\r\n");
            h.Append("Connection: close\r\n");
            h.Append("\r\n");

            byte[] header = Encoding.ASCII.GetBytes(h.ToString());
            ns.Write(header, 0, header.Length);
            // A 204 never carries a body, even if one was passed in.
            if (code != 204 && data.Length > 0) ns.Write(data, 0, data.Length);
            ns.Flush();
        }
    }
}
