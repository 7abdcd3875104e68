/*
 * Drives MarkdownDocumentForm through its controls in a fresh temporary folder, with a reporter
 * that records failures in _reports instead of showing them. Open writes the Markdown and waits
 * for loading, Find walks the control tree, and Export clicks the toolbar button. Exported PDFs
 * are read back page by page with the external gs tool.
 */
using System.Diagnostics;
using Xunit;

namespace Desktop.WinForms.Tests;

public sealed class MarkdownDocumentFormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes with its contents.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly List<(Exception Exception, string Operation)> _reports = [];

    public MarkdownDocumentFormTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void FormattedTabRendersTheMarkdown()
    {
        // The C# literal \\\\ puts two backslashes in the Markdown, which the preview should show
        // as one; the last paragraph checks that a line break inside a paragraph survives.
        using var form = Open("notes.md", "# Title\n\nSome **bold** and *slanted* words, back\\\\slash and café.\n\nA [link](https://example.com/page) and ![a diagram](d.png).\n\nA **bold** *slanted* pair\nover two lines.\n");
        var preview = Find<RichTextBox>(form).Single();

        // \b bold\b0 is RTF switching bold on and off around the word, so emphasis reaches the
        // formatting and not just the text.
        Assert.Contains("\\b bold\\b0", preview.Rtf);
        Assert.Contains("Some bold and slanted words, back\\slash and café.", preview.Text);
        Assert.Contains("A link (https://example.com/page) and [Image: a diagram].", preview.Text);
        Assert.Contains("\nA bold slanted pair\nover two lines.\n", preview.Text);
        Assert.Empty(_reports);
    }

    [Fact]
    public void RawMarkdownTabShowsTheSourceWithNormalisedLineBreaks()
    {
        // The source mixes \n, \r\n and a lone \r, and each becomes \r\n in the TextBox.
        using var form = Open("notes.md", "# Title\nunix\r\nwindows\rold mac\n");

        Assert.Equal("# Title\r\nunix\r\nwindows\r\nold mac\r\n", Find<TextBox>(form).Single().Text);
    }

    [Fact]
    public void FilePropertiesTabShowsTheFileOnDisk()
    {
        using var form = Open("notes.md", "twelve bytes");
        var file = new FileInfo(Path.Combine(_folder, "notes.md"));
        var rows = Find<ListView>(form).Single().Items.Cast<ListViewItem>().ToDictionary(row => row.Text, row => row.SubItems[1].Text);

        Assert.Equal("notes.md", rows["Name"]);
        Assert.Equal("Markdown", rows["Kind"]);
        Assert.Equal(_folder, rows["Folder"]);
        // "twelve bytes" is 12 ASCII characters, so the file holds 12 bytes.
        Assert.Equal("12 bytes", rows["Size"]);
        Assert.Equal(file.CreationTime.ToString("G"), rows["Created"]);
        Assert.Equal(file.LastWriteTime.ToString("G"), rows["Modified"]);
    }

    [Fact]
    public void MissingFileIsReportedAsAnOpenFailure()
    {
        // A null markdown writes no file, so Open stops waiting as soon as the failure is
        // reported.
        using var form = Open("missing.md", null);

        var report = Assert.Single(_reports);
        Assert.IsType<FileNotFoundException>(report.Exception);
        Assert.Equal("Open Markdown document", report.Operation);
    }

    [Fact]
    public void ExportWritesNumberedPdfsHoldingEveryLineAcrossPages()
    {
        // Blank lines make 120 paragraphs, enough to need more than one page.
        var lines = Enumerable.Range(1, 120).Select(number => $"Line {number:000} of the long document").ToArray();
        using var form = Open("long notes.md", string.Join("\n\n", lines));
        var downloads = Path.Combine(_folder, "Downloads");
        Environment.SetEnvironmentVariable("XDG_DOWNLOAD_DIR", downloads);

        Export(form);
        Export(form);

        Assert.Empty(_reports);
        // The second export gets a (2) suffix instead of overwriting the first.
        Assert.Equal(["long notes (2).pdf", "long notes.pdf"], Directory.GetFiles(downloads).Select(Path.GetFileName).OrderBy(name => name));
        foreach (var pdf in Directory.GetFiles(downloads))
        {
            var pages = ReadPages(pdf);
            Assert.True(pages.Length > 1, $"{pdf} has {pages.Length} page(s)");
            // Blank lines are dropped, so every source line must appear once, in order, with none
            // lost or repeated at page breaks.
            var drawn = pages.SelectMany(page => page.Split('\n')).Select(line => line.Trim()).Where(line => line.Length > 0);
            Assert.Equal(lines, drawn);
        }
    }

    [Fact]
    public void FailedExportIsReportedAndLeavesNoFile()
    {
        using var form = Open("notes.md", "Some text");
        var downloads = Path.Combine(_folder, "Downloads");
        // A plain file named Downloads blocks creating the folder, so the export must fail.
        File.WriteAllText(downloads, "a file where the folder should be");
        Environment.SetEnvironmentVariable("XDG_DOWNLOAD_DIR", downloads);

        Export(form);

        var report = Assert.Single(_reports);
        Assert.Equal("Export Markdown to PDF", report.Operation);
        // Only the blocking file and the source may remain, so no partial PDF is left behind.
        Assert.Equal([downloads, Path.Combine(_folder, "notes.md")], Directory.GetFiles(_folder).OrderBy(path => path, StringComparer.Ordinal));
    }

    private MarkdownDocumentForm Open(string name, string? markdown)
    {
        var path = Path.Combine(_folder, name);
        if (markdown is not null) File.WriteAllText(path, markdown);
        // The form's load work returns to this thread through the Windows Forms message loop.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MarkdownDocumentForm(path, (exception, operation) => _reports.Add((exception, operation)));
        form.Show();
        var preview = Find<RichTextBox>(form).Single();
        // Pumps the message loop for up to 30 seconds so queued load work runs, stopping once the
        // preview has text or a failure is reported.
        for (var waited = Stopwatch.StartNew(); preview.TextLength == 0 && _reports.Count == 0 && waited.Elapsed < TimeSpan.FromSeconds(30);)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return form;
    }

    private static void Export(Form form) =>
        Find<ToolStrip>(form).Single().Items.Cast<ToolStripItem>().Single(item => item.Text == "Export to PDF").PerformClick();

    private static IEnumerable<T> Find<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(child => child is T match ? [match] : Find<T>(child));

    // ghostscript's txtwrite device writes the text of each page to its own file.
    private string[] ReadPages(string pdf)
    {
        // %03d numbers the page files, so ordering by name gives page order; deleting them
        // afterwards keeps one PDF's pages out of the next.
        var pattern = Path.Combine(_folder, "page%03d.txt");
        using var ghostscript = Process.Start(new ProcessStartInfo("gs", $"-q -dNOPAUSE -dBATCH -sDEVICE=txtwrite -sOutputFile=\"{pattern}\" \"{pdf}\"") { UseShellExecute = false })!;
        ghostscript.WaitForExit();
        var pages = Directory.GetFiles(_folder, "page*.txt").OrderBy(page => page).ToArray();
        var texts = pages.Select(File.ReadAllText).ToArray();
        foreach (var page in pages) File.Delete(page);
        return texts;
    }
}
