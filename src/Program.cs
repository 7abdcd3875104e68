/*
 * Checks for a file argument, sets up console logging, runs the Markdown document window on the
 * file's full path until it closes, then flushes the log. The window's failures go to
 * ReportException, which logs each one and shows it in an error box.
 */
using Serilog;

namespace Desktop.WinForms;

/// <summary>
/// Opens the Markdown file named on the command line in a document window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: mono Program.exe <markdown-file>");
            // Exit code 2 marks a missing argument, returned before any logger exists.
            return 2;
        }
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        try
        {
            Application.EnableVisualStyles();
            Application.Run(new MarkdownDocumentForm(Path.GetFullPath(args[0]), ReportException));
            return 0;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static void ReportException(Exception exception, string operation)
    {
        Log.Error(exception, "{Operation} failed", operation);
        MessageBox.Show($"{operation} failed.\n\n{exception.Message}", operation, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
