/*
 * Exercises the agent end to end over real TCP sockets: each test writes an ini into a fresh temp
 * folder, starts a server on a port of its own, sends hand-built HTTP/1.1 requests and checks
 * status lines, CORS headers and JSON bodies. Print tests note the printer file's length before a
 * request and compare only the bytes appended after that offset, so earlier jobs in the same file
 * do not matter. Every started server is stopped in a finally block, so its port is released even
 * when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace KasirPrintAgent.Tests
{
    // The HTTP jobs, joined as Program.RunAgent joins them: Config.Load of a config.ini, then AgentServer.Start.
    // The print tests need stubs/printer.sh (queue Kasir58, default, writing to /tmp/Kasir58.bin) and libwinspool.drv.so.
    public class AgentServerTests
    {
        /// <summary>
        /// Shared by all print tests and only ever grows, which is why reads go by offset rather
        /// than by whole file.
        /// </summary>
        const string PrinterFile = "/tmp/Kasir58.bin";

        static AgentServer StartAgent(string ini)
        {
            // A GUID folder per call gives each agent its own config.ini, so one test's settings
            // cannot leak into another.
            string path = Path.Combine(Path.GetTempPath(), "kasir-" + Guid.NewGuid().ToString("N"), "config.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ini);
            AgentServer server = new AgentServer(Config.Load(path));
            server.Start();
            return server;
        }

        /// <summary>
        /// Content-Length is sent on every request, 0 for an empty body, and Origin only when
        /// given, so callers can test the no-Origin case. ReadToEnd returns only when the server
        /// closes the connection, so this relies on the agent closing after each reply.
        /// </summary>
        static string Send(int port, string method, string path, string origin = null, string body = "")
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            string request = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + (origin != null ? "Origin: " + origin + "\r\n" : "") +
                "Content-Length: " + data.Length + "\r\n\r\n";
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream ns = client.GetStream();
                byte[] head = Encoding.ASCII.GetBytes(request);
                ns.Write(head, 0, head.Length);
                ns.Write(data, 0, data.Length);
                return new StreamReader(ns).ReadToEnd();
            }
        }

        static byte[] Printed(long from, int count)
        {
            // Polls up to 150 times at 100 ms (about 15 s) until the file holds at least
            // from+count bytes.
            for (int i = 0; i < 150 && (!File.Exists(PrinterFile) || new FileInfo(PrinterFile).Length < from + count); i++) Thread.Sleep(100);
            // The extra pause lets any trailing bytes land too, so the Skip below returns
            // everything after the offset and Assert.Equal catches surplus output, not just a
            // matching prefix.
            Thread.Sleep(300);
            return File.ReadAllBytes(PrinterFile).Skip((int)from).ToArray();
        }

        static long PrinterLength()
        {
            // A missing file counts as length 0, so the first job's offset is the start of the
            // file.
            return File.Exists(PrinterFile) ? new FileInfo(PrinterFile).Length : 0;
        }

        [Fact]
        public void Health_answers_on_the_configured_port_with_the_config()
        {
            // cut=0 must come back as "cut":false and feed=3 as "feed":3 in the health JSON.
            AgentServer server = StartAgent("port=17811\nprinter=Kasir58\nfeed=3\ncut=0\n");
            try
            {
                string r = Send(17811, "GET", "/health");
                Assert.StartsWith("HTTP/1.1 200 OK", r);
                Assert.EndsWith("{\"ok\":true,\"agent\":\"KasirPrintAgent\",\"version\":\"1.0.0\",\"port\":17811,\"printer\":\"Kasir58\",\"cut\":false,\"feed\":3}", r);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Config_defaults_ranges_and_comments()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kasir-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "config.ini");
            Config c = Config.Load(path);
            // Loading a path that does not exist is expected to create the folder and write the
            // defaults; "\r" is stripped so the check holds for either line ending.
            Assert.Equal("# Kasir Print Agent\nport=17800\nprinter=\nfeed=4\ncut=1\n", File.ReadAllText(path).Replace("\r", ""));
            Assert.Equal(new object[] { 17800, "", 4, true }, new object[] { c.Port, c.Printer, c.Feed, c.Cut });

            // Checks that a commented "# port=1" is ignored, blank lines are skipped, keys match
            // regardless of case and spaces around keys and values are trimmed, and that feed=0 is
            // accepted.
            File.WriteAllText(path, "# port=1\n\n  Port = 18001 \nprinter = Kasir58\nfeed=0\ncut=0\n");
            c = Config.Load(path);
            Assert.Equal(new object[] { 18001, "Kasir58", 0, false }, new object[] { c.Port, c.Printer, c.Feed, c.Cut });

            // Every bad value falls back to the default: "abc", 70000 and 0 leave port at 17800;
            // "x", 20 and -1 leave feed at 4; "false" turns cut off.
            File.WriteAllText(path, "port=abc\nport=70000\nport=0\nfeed=x\nfeed=20\nfeed=-1\ncut=false\n");
            c = Config.Load(path);
            Assert.Equal(new object[] { 17800, 4, false }, new object[] { c.Port, c.Feed, c.Cut });
        }

        [Fact]
        public void Browser_rules_preflight_origins_and_unknown_path()
        {
            AgentServer server = StartAgent("port=17812\n");
            try
            {
                // A preflight is answered with 204 even from an origin that a GET would reject.
                string r = Send(17812, "OPTIONS", "/print", "https://evil.example");
                Assert.StartsWith("HTTP/1.1 204 No Content", r);
                Assert.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n", r);
                Assert.Contains("Access-Control-Allow-Headers: Content-Type, X-Token\r\n", r);

                // "notkasir-web.example" checks that a host merely ending in the allowed name is
                // refused; the literal "null" origin is refused too.
                foreach (string bad in new[] { "https://evil.example", "https://notkasir-web.example", "null" })
                {
                    r = Send(17812, "GET", "/health", bad);
                    Assert.StartsWith("HTTP/1.1 403 Forbidden", r);
                    Assert.EndsWith("{\"ok\":false,\"error\":\"origin ditolak\"}", r);
                }
                foreach (string good in new[] { "https://kasir-web.example", "https://toko.kasir-web.example", "http://localhost:3000", "http://127.0.0.1:8080" })
                {
                    r = Send(17812, "GET", "/health", good);
                    Assert.StartsWith("HTTP/1.1 200 OK", r);
                    Assert.Contains("Access-Control-Allow-Origin: " + good + "\r\n", r);
                }
                // A request with no Origin header at all is served.
                Assert.StartsWith("HTTP/1.1 200 OK", Send(17812, "GET", "/health"));
                Assert.StartsWith("HTTP/1.1 404 Not Found", Send(17812, "GET", "/nope"));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Printers_lists_the_cups_queues_and_the_default()
        {
            AgentServer server = StartAgent("port=17813\n");
            try
            {
                string r = Send(17813, "GET", "/printers");
                Assert.StartsWith("HTTP/1.1 200 OK", r);
                // Kasir58 must appear in the list, possibly after other queue names.
                Assert.Matches("\"printers\":\\[(\"[^\"]*\",)*\"Kasir58\"", r);
                Assert.EndsWith("\"default\":\"Kasir58\"}", r);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Print_sends_escpos_with_query_overrides_and_the_default_printer()
        {
            // The configured printer does not exist, so success depends on the query's printer
            // overriding it; the second agent has no printer and must fall back to the default
            // queue.
            AgentServer server = StartAgent("port=17814\nprinter=TidakAda\nfeed=5\ncut=1\n");
            AgentServer plain = StartAgent("port=17815\nfeed=1\ncut=1\n");
            try
            {
                long before = PrinterLength();
                // Query feed=2 and cut=0 override the config's feed=5 and cut=1.
                string r = Send(17814, "POST", "/print?printer=Kasir58&feed=2&cut=0", "https://kasir-web.example", "Total \u2013 Rp 10.000 \u201CLunas\u201D \u2018ok\u2019 \u00E9\r\n");
                Assert.EndsWith("{\"ok\":true,\"printer\":\"Kasir58\"}", r);
                // Expected: ESC @ and ESC a 0, then the text with the dash and curly quotes made
                // ASCII, "é" as "?", CRLF as LF, then two feed LFs and no cut bytes.
                byte[] expected = new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x00 }.Concat(Encoding.ASCII.GetBytes("Total - Rp 10.000 \"Lunas\" 'ok' ?\n\n\n")).ToArray();
                Assert.Equal(expected, Printed(before, expected.Length));

                before = PrinterLength();
                r = Send(17815, "POST", "/print", null, "A");
                Assert.EndsWith("{\"ok\":true,\"printer\":\"Kasir58\"}", r);
                // 11 bytes: 5 setup bytes, 'A', one LF for feed=1, then the 4 cut bytes GS V 'A'
                // 0.
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x00, (byte)'A', 0x0A, 0x1D, 0x56, 0x41, 0x00 }, Printed(before, 11));
            }
            finally { server.Stop(); plain.Stop(); }
        }

        [Fact]
        public void Print_to_an_unknown_printer_answers_500()
        {
            AgentServer server = StartAgent("port=17816\n");
            try
            {
                // A printer that cannot be opened gives 500 with its name in the error.
                string r = Send(17816, "POST", "/print?printer=TidakAda", null, "A");
                Assert.StartsWith("HTTP/1.1 500 Internal Server Error", r);
                Assert.EndsWith("{\"ok\":false,\"error\":\"Printer tidak bisa dibuka: TidakAda\"}", r);
            }
            finally { server.Stop(); }
        }
    }
}
