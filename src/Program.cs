/*
 * Sends a ticket file to a named Windows printer in one of two ways, chosen by Main from the
 * command-line flag. In raw mode SendRaw passes the file's bytes through the print spooler
 * unchanged. In GDI mode SendGdi draws the text line by line in a monospaced font, and lines that
 * are marked or look like headings or totals come out bold. Each path returns an exit code: 0 for
 * success, 1 to 4 for raw failures (1 is also used for usage and missing-file errors), and 5 for
 * any GDI exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Text;

/// <summary>
/// Print calls go straight to winspool.drv, so there is no page layout and the printer gets exactly
/// the bytes it is sent.
/// </summary>
public class Program {
    // ==========================================
    // RAW PRINT API (Bypasses Windows Graphic Engine)
    // ==========================================
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 Level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFO pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

    /// <summary>
    /// The three string fields line up with document info level 1, which is why StartDocPrinter is
    /// called with Level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class DOCINFO {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
    }

    /// <summary>
    /// Calls must run in this order: open, start document, start page, write, end page, end
    /// document, close. The nested finally blocks undo each step that succeeded, even when a later
    /// step returns early.
    /// </summary>
    public static int SendRaw(string printerName, byte[] bytes) {
        IntPtr hPrinter;
        if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero)) {
            Console.Error.WriteLine("Cannot open printer: " + Marshal.GetLastWin32Error());
            return 1;
        }
        try {
            // A RAW data type tells the spooler to forward the bytes without conversion, and a
            // null pOutputFile sends the job to the printer itself.
            DOCINFO di = new DOCINFO {
                pDocName = "FenroDex Ticket",
                pDataType = "RAW"
            };
            if (!StartDocPrinter(hPrinter, 1, di)) {
                Console.Error.WriteLine("Cannot start document: " + Marshal.GetLastWin32Error());
                return 2;
            }
            try {
                if (!StartPagePrinter(hPrinter)) {
                    Console.Error.WriteLine("Cannot start page: " + Marshal.GetLastWin32Error());
                    return 3;
                }
                // WritePrinter takes an unmanaged pointer, so the managed array is copied into a
                // block that the finally below always frees.
                IntPtr pBytes = Marshal.AllocCoTaskMem(bytes.Length);
                try {
                    Marshal.Copy(bytes, 0, pBytes, bytes.Length);
                    int written;
                    if (!WritePrinter(hPrinter, pBytes, bytes.Length, out written)) {
                        Console.Error.WriteLine("Cannot write to printer: " + Marshal.GetLastWin32Error());
                        return 4;
                    }
                } finally {
                    Marshal.FreeCoTaskMem(pBytes);
                }
                // This is reached only after a successful write. On a write failure the return
                // skips it, but EndDocPrinter and ClosePrinter still run.
                EndPagePrinter(hPrinter);
            } finally {
                EndDocPrinter(hPrinter);
            }
        } finally {
            ClosePrinter(hPrinter);
        }
        return 0;
    }

    // ==========================================
    // GDI PRINT API (Bold + Fine margins)
    // ==========================================
    public static int SendGdi(string printerName, string text, float fontSize) {
        try {
            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = printerName;
            // StandardPrintController prints without the progress dialog that Windows Forms shows
            // by default.
            pd.PrintController = new StandardPrintController();

            // "\r\n" is listed first so a CRLF pair counts as one break instead of leaving an
            // empty line between the two characters.
            string[] lines = text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // The handler captures the index, so its value would carry over if PrintPage were
            // raised again.
            int lineIdx = 0;

            pd.PrintPage += delegate(object sender, PrintPageEventArgs e) {
                // Fallback 8.5pt if none provided
                Font font = new Font("Lucida Console", fontSize > 0 ? fontSize : 8.5f, FontStyle.Regular);
                Font boldFont = new Font("Lucida Console", fontSize > 0 ? fontSize : 8.5f, FontStyle.Bold);
                float y = 5;
                // Every line moves down by the font's height plus 1.5 page units. Drawing starts
                // at x = 2 and y = 5.
                float lineHeight = font.GetHeight(e.Graphics) + 1.5f; // Tighter compact spacing

                while (lineIdx < lines.Length) {
                    string currentLine = lines[lineIdx];
                    // "[B]Total due" is bold because of its tag, "SUBTOTAL 12.00" because it
                    // contains TOTAL, and "=== Sales" because it contains "=== " with the trailing
                    // space.
                    bool isBold = currentLine.StartsWith("[B]") || currentLine.Contains("TOTAL") || currentLine.Contains("=== ");
                    Font usedFont = isBold ? boldFont : font;

                    // Clean tags for rendering
                    string cleanLine = currentLine.Replace("[B]", "").Replace("[/B]", "");

                    e.Graphics.DrawString(cleanLine, usedFont, Brushes.Black, 2, y);
                    y += lineHeight;
                    lineIdx++;
                    // A line that would run past the bottom margin goes to the next page.
                    if (y + lineHeight > e.MarginBounds.Bottom) break;
                }
                // Lines left over make another page, which starts at the carried-over lineIdx.
                e.HasMorePages = lineIdx < lines.Length;
            };
            // Print raises PrintPage for each page and returns after the last; any exception from
            // setup or drawing lands in the catch and yields exit code 5.
            pd.Print();
            return 0;
        }
        catch (Exception ex) {
            Console.Error.WriteLine("GDI Print Error: " + ex.Message);
            return 5;
        }
    }

    // Entry Point
    public static int Main(string[] args) {
        if (args.Length < 2) {
            Console.WriteLine("Usage: eons-print.exe [--gdi|--raw] <printer_name> <file_path> [fontSize]");
            return 1;
        }

        bool useGdi = false;
        int offset = 0;

        // A first argument other than these flags keeps offset at 0 and selects raw mode. So "P
        // t.txt" prints t.txt raw to printer P, while "--gdi P t.txt 9" prints it as text at 9
        // points.
        if (args[0] == "--gdi") { useGdi = true; offset = 1; }
        else if (args[0] == "--raw") { useGdi = false; offset = 1; }

        if (args.Length < offset + 2) {
            Console.WriteLine("Usage: eons-print.exe [--gdi|--raw] <printer_name> <file_path> [fontSize]");
            return 1;
        }

        string printerName = args[offset];
        string filePath = args[offset + 1];

        if (!File.Exists(filePath)) {
            Console.Error.WriteLine("File not found: " + filePath);
            return 1;
        }

        if (useGdi) {
            string text = File.ReadAllText(filePath, Encoding.UTF8);
            // A font size is read only when an argument follows the file path.
            float fontSize = args.Length > offset + 2 ? float.Parse(args[offset + 2], CultureInfo.InvariantCulture) : 8.5f; // Default fine GDI font size
            return SendGdi(printerName, text, fontSize);
        }
        else {
            // Raw mode reads the file as bytes, so any printer control codes inside it reach the
            // printer untouched.
            byte[] bytes = File.ReadAllBytes(filePath);
            return SendRaw(printerName, bytes);
        }
    }
}
