/*
 * Sends a byte array unchanged to a Windows printer through the spooler's raw-data API. Send opens
 * the printer by name, starts a one-page document with datatype RAW so the driver passes the bytes
 * through, and writes them in a single call. It then ends the document and closes the handle in
 * nested finally blocks, so each stage that was opened is ended even when a later step throws.
 */
using System;
using System.Runtime.InteropServices;

namespace KasirPrintAgent
{
    static class RawPrinter
    {
        /// <summary>
        /// Unicode layout matches the W entry points; pOutputFile stays null, which sends output to
        /// the printer's own port instead of a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 di);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        public static void Send(string printerName, byte[] data)
        {
            // An empty or null name fails here, before the spooler is called.
            if (string.IsNullOrEmpty(printerName)) throw new Exception("Printer belum dipilih.");
            IntPtr hPrinter;
            // No handle exists on this path, so nothing needs closing.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                throw new Exception("Printer tidak bisa dibuka: " + printerName);

            try
            {
                DOC_INFO_1 di = new DOC_INFO_1();
                di.pDocName = "Kasir Print Agent";
                di.pDatatype = "RAW";
                // StartDocPrinter returns the job id, and 0 means failure.
                if (StartDocPrinter(hPrinter, 1, ref di) == 0) throw new Exception("StartDocPrinter gagal.");
                try
                {
                    if (!StartPagePrinter(hPrinter)) throw new Exception("StartPagePrinter gagal.");
                    int written;
                    // The whole array is passed in one call.
                    if (!WritePrinter(hPrinter, data, data.Length, out written)) throw new Exception("WritePrinter gagal.");
                    // Reached only on success; its return value is ignored.
                    EndPagePrinter(hPrinter);
                }
                finally
                {
                    // Ends the job even when the page steps threw, so no open job is left in the
                    // queue.
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                // Releases the handle on every path after a successful OpenPrinter.
                ClosePrinter(hPrinter);
            }
        }
    }
}
