using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Markdig;
using Serilog;

namespace Desktop.WinForms;

/// <summary>
/// Displays GitHub-flavored Markdown as formatted content with its source included.
/// </summary>
public sealed class MarkdownDocumentForm : SharedFileDocumentForm
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseSoftlineBreakAsHardlineBreak()
        .DisableHtml()
        .Build();

    private readonly RichTextBox _preview;
    private readonly TextBox _source;

    public MarkdownDocumentForm(string path, Action<Exception, string> exceptionReporter) : base(path, exceptionReporter, "Markdown")
    {
        _preview = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = true, BackColor = Color.White, ForeColor = Color.FromArgb(32, 33, 36), Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.None, WordWrap = true };
        _source = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 10F) };

        var tabs = CreateTabs();
        var formattedTab = new TabPage("Formatted");
        var actions = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        actions.Items.Add(new ToolStripButton("Export to PDF", null, (_, _) => ExportPdf()));
        formattedTab.Controls.Add(_preview);
        formattedTab.Controls.Add(actions);
        var rawTab = new TabPage("Raw Markdown");
        rawTab.Controls.Add(_source);
        tabs.TabPages.AddRange([formattedTab, rawTab]);
        AddPropertiesTab(tabs, "File properties");
        Controls.Add(tabs);
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var text = await Task.Run(() => File.ReadAllText(FilePath));
            // The Markdown text is normalised to CRLF because a multiline TextBox shows only CRLF
            // as a line break.
            _source.Text = NormalizeNewlines(text);

            // Markdig produces a UTF-8 XHTML fragment. Rendering that fragment natively gives us
            // terminal-font code, tables, lists, URLs, and blockquotes without embedding a browser.
            var html = Markdig.Markdown.ToHtml(text, Pipeline);
            // The Markdig output can hold several top-level elements, and XDocument needs a single
            // root. The fragment is therefore wrapped before parsing. Output that is not
            // well-formed XML throws here and is reported as an open failure.
            var fragment = XDocument.Parse("<root>" + html + "</root>", LoadOptions.PreserveWhitespace);
            // The colour table gives index 1 for body text, index 2 for the code background (used
            // by \highlight2) and index 3 for blockquote grey. Index 0 is the automatic colour.
            // The font table gives \f0 Segoe UI and \f1 Consolas. \fs20 sets a 10 pt size, because
            // RTF sizes are in half-points.
            var rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Segoe UI;}{\\f1 Consolas;}}{\\colortbl;\\red32\\green33\\blue36;\\red245\\green246\\blue248;\\red100\\green100\\blue100;}\\viewkind4\\uc1\\pard\\f0\\fs20\\cf1 ");
            foreach (var node in fragment.Root?.Nodes() ?? [])
                AppendMarkdownNode(rtf, node);
            rtf.Append('}');
            _preview.Rtf = rtf.ToString();
        }
        catch (Exception exception)
        {
            HandleFailure(exception, "Open Markdown document");
        }
    }

    private static void AppendMarkdownNode(StringBuilder rtf, XNode node)
    {
        if (node is XText text)
        {
            // Markdig writes a newline after each <br />, which the "br" case already draws, so
            // that newline is skipped. Text nodes that are only newlines are dropped. These are
            // the newlines between block elements, and the \par controls already separate those
            // blocks. A space between two inline elements is kept.
            var value = text.PreviousNode is XElement { Name.LocalName: "br" } ? text.Value.TrimStart('\n') : text.Value;
            if (value.Trim('\n').Length > 0) AppendRtfText(rtf, value);
            return;
        }
        if (node is not XElement element) return;
        switch (element.Name.LocalName)
        {
            // Markdig's XHTML uses resource-independent h1-h6 elements. Keep them visually distinct
            // and preserve their text without reading a browser stylesheet.
            case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                // Subtracting '0' turns the tag digit into a number, so "h3" gives 3. The size is
                // 40 - 3 * level half-points with a floor of 24, so h1 gives 37, h2 gives 34, and
                // h6 gives 22, which is raised to 24.
                var level = element.Name.LocalName[1] - '0';
                rtf.Append($"\\par\\sb180\\sa100\\b\\fs{Math.Max(24, 40 - level * 3)} ");
                AppendChildren(rtf, element);
                // This resets bold, size and spacing so the heading formatting does not carry into
                // the text that follows.
                rtf.Append("\\b0\\fs20\\sb0\\sa0\\par ");
                break;
            case "p":
                rtf.Append("\\par ");
                AppendChildren(rtf, element);
                rtf.Append("\\par ");
                break;
            case "strong" or "b":
                rtf.Append("{\\b ");
                AppendChildren(rtf, element);
                rtf.Append('}');
                break;
            case "em" or "i":
                rtf.Append("{\\i ");
                AppendChildren(rtf, element);
                rtf.Append('}');
                break;
            case "del" or "s":
                rtf.Append("{\\strike ");
                AppendChildren(rtf, element);
                rtf.Append('}');
                break;
            case "code":
                rtf.Append("{\\f1\\fs18\\highlight2 ");
                AppendChildren(rtf, element);
                rtf.Append('}');
                break;
            case "pre":
                rtf.Append("\\par\\li240{\\f1\\fs18\\highlight2 ");
                AppendChildren(rtf, element);
                rtf.Append("}\\par\\li0 ");
                break;
            case "blockquote":
                rtf.Append("\\par\\li360\\cf3 ");
                AppendChildren(rtf, element);
                rtf.Append("\\li0\\cf1\\par ");
                break;
            case "ul" or "ol":
                AppendList(rtf, element, element.Name.LocalName == "ol");
                // The indents are reset after the paragraph mark that ends the last item, so the
                // item keeps its hanging indent and following content does not inherit it.
                rtf.Append("\\par\\li0\\fi0 ");
                break;
            case "li":
                AppendChildren(rtf, element);
                break;
            case "br":
                rtf.Append("\\line ");
                break;
            case "hr":
                rtf.Append("\\par\\brdrb\\brdrs\\brdrw10\\brsp20\\par ");
                break;
            case "table" or "thead" or "tbody":
                AppendChildren(rtf, element);
                break;
            case "tr":
                rtf.Append("\\par ");
                var firstCell = true;
                foreach (var cell in element.Elements())
                {
                    // Cells are separated by tabs rather than real RTF table rows, so columns line
                    // up only at the default tab stops.
                    if (!firstCell) rtf.Append("\\tab ");
                    if (cell.Name.LocalName == "th") rtf.Append("\\b ");
                    AppendChildren(rtf, cell);
                    if (cell.Name.LocalName == "th") rtf.Append("\\b0 ");
                    firstCell = false;
                }
                rtf.Append("\\par ");
                break;
            case "a":
                AppendChildren(rtf, element);
                // A link keeps its visible text and adds the target in brackets, because the RTF
                // preview holds no hyperlink fields and the PDF is static.
                if (element.Attribute("href") is { } href && !string.IsNullOrWhiteSpace(href.Value))
                {
                    rtf.Append(" (");
                    AppendRtfText(rtf, href.Value);
                    rtf.Append(')');
                }
                break;
            case "img":
                if (element.Attribute("alt") is { } alt && !string.IsNullOrWhiteSpace(alt.Value))
                    AppendRtfText(rtf, "[Image: " + alt.Value + "]");
                break;
            default:
                AppendChildren(rtf, element);
                break;
        }
    }

    private static void AppendList(StringBuilder rtf, XElement list, bool ordered)
    {
        var number = 1;
        foreach (var item in list.Elements("li"))
        {
            // The first-line indent of -240 hangs the bullet or number to the left of the item
            // text, which sits at 360 twips.
            rtf.Append("\\par\\li360\\fi-240 ");
            if (ordered) rtf.Append(number++).Append(". ");
            else rtf.Append("\\bullet\\tab ");
            foreach (var child in item.Nodes())
            {
                // Loose list items wrap their text in a p element. Handling it here avoids the
                // extra leading \par that the "p" case would add after the bullet.
                if (child is XElement { Name.LocalName: "p" } paragraph)
                {
                    AppendChildren(rtf, paragraph);
                    rtf.Append("\\par ");
                }
                else
                {
                    AppendMarkdownNode(rtf, child);
                }
            }
        }
    }

    private static void AppendChildren(StringBuilder rtf, XElement element)
    {
        foreach (var child in element.Nodes()) AppendMarkdownNode(rtf, child);
    }

    private static void AppendRtfText(StringBuilder rtf, string value)
    {
        foreach (var character in value)
        {
            switch (character)
            {
                case '\r': break;
                case '\\': rtf.Append("\\\\"); break;
                case '{': rtf.Append("\\{"); break;
                case '}': rtf.Append("\\}"); break;
                case '\n': rtf.Append("\\line "); break;
                case '\t': rtf.Append("\\tab "); break;
                default:
                    // Other control characters are discarded because RTF has no text meaning for
                    // them.
                    if (character < 32) break;
                    if (character > 126) rtf.Append("\\u").Append((short)character).Append('?');
                    else rtf.Append(character);
                    break;
            }
        }
    }

    private void ExportPdf()
    {
        string? temporaryPath = null;
        try
        {
            var outputFolder = GetDownloadsFolder();
            Directory.CreateDirectory(outputFolder);

            var safeName = SafeFileName(Path.GetFileNameWithoutExtension(FilePath));
            // Let Print to PDF write to a private temporary file, then place the finished PDF in
            // Downloads using a non-destructive filename. This prevents an existing PDF from being
            // overwritten if the printer driver receives the destination directly.
            temporaryPath = Path.Combine(outputFolder, $".{Guid.NewGuid():N}.pdf");
            // The output depends on this specific built-in printer. The check gives a clear
            // message instead of a generic print failure.
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(name => name.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Microsoft Print to PDF is not installed. Enable that Windows printer to export this document.");

            using var document = new PrintDocument
            {
                // Use the broadly available Microsoft API rather than the Windows 11 22H2 preview
                // API, which requires a newer runtime/platform target and pulls in MSIX tooling.
                PrinterSettings = new PrinterSettings { PrinterName = "Microsoft Print to PDF" },
                PrintController = new StandardPrintController()
            };
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException("Microsoft Print to PDF is not available.");
            // PrintToFile together with PrintFileName makes the PDF driver write straight to the
            // given path without showing a save dialog.
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = temporaryPath;
            // Margins are in hundredths of an inch, so the page has 0.5 in at the left and right
            // and 0.55 in at the top and bottom.
            document.DefaultPageSettings.Margins = new Margins(50, 50, 55, 55);
            // This index is captured by the page handler and carries the position over from one
            // page to the next.
            var characterIndex = 0;

            document.PrintPage += (_, eventArgs) =>
            {
                var graphics = eventArgs.Graphics ?? throw new InvalidOperationException("The PDF printer did not provide a drawing surface.");
                var hdc = graphics.GetHdc();
                // FormatRange measures from the top-left of the physical page, not from the graphics
                // origin after the printer's hard-clip rectangle has been applied. Use the page
                // margins for Render and the complete page bounds for Page; otherwise the first line
                // lands on the left page margin instead of the intended left margin.
                var format = new FormatRange
                {
                    Hdc = hdc,
                    HdcTarget = hdc,
                    Render = ToTwips(eventArgs.MarginBounds),
                    Page = ToTwips(eventArgs.PageBounds),
                    Characters = new CharacterRange { Minimum = characterIndex, Maximum = _preview.TextLength }
                };
                try
                {
                    // EM_FORMATRANGE with wParam 1 draws the range and returns the index of the
                    // first character that did not fit, so the next page starts from there. When
                    // the returned index reaches TextLength, no page follows.
                    characterIndex = SendMessage(_preview.Handle, EmFormatRange, new IntPtr(1), ref format);
                    eventArgs.HasMorePages = characterIndex < _preview.TextLength;
                }
                finally
                {
                    // Send lParam == nullptr to release Windows' private copy of the measured
                    // document, then release the GDI+ device context.
                    SendMessage(_preview.Handle, EmFormatRange, IntPtr.Zero, ref format);
                    // The HDC must be released on every path. While it is held, the Graphics
                    // object cannot be used and the print job cannot finish.
                    graphics.ReleaseHdc(hdc);
                }
            };
            document.Print();

            // Print can return without raising an error even when the driver wrote nothing. A
            // missing or zero-length file is therefore treated as a failed export.
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                throw new IOException("Windows did not create the expected PDF file.");

            var outputPath = Path.Combine(outputFolder, safeName + ".pdf");
            for (var index = 2; ; index++)
            {
                try
                {
                    // File.Move does not overwrite by default. If the name is taken, the
                    // IOException filter retries with "name (2).pdf", "name (3).pdf" and so on. An
                    // IOException for any other reason, where the target is absent, leaves the
                    // loop through the outer catch.
                    File.Move(temporaryPath, outputPath);
                    // Clearing the path hands the finished file to the user, so the finally block
                    // no longer deletes it.
                    temporaryPath = null;
                    break;
                }
                catch (IOException) when (File.Exists(outputPath))
                {
                    outputPath = Path.Combine(outputFolder, $"{safeName} ({index}).pdf");
                }
            }
            Log.Information("Exported Markdown document {MarkdownPath} to {PdfPath}", FilePath, outputPath);
        }
        catch (Exception exception)
        {
            HandleFailure(exception, "Export Markdown to PDF");
        }
        finally
        {
            // This runs after a failed print or move, and leaves no hidden temporary PDF in
            // Downloads.
            if (temporaryPath is not null && File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }

    private static string GetDownloadsFolder()
    {
        // Ask Windows for the active user's Downloads KnownFolder instead of inferring from the
        // user profile, so a redirected Downloads folder receives the export.
        var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        // A failing HRESULT is turned into an exception before the path pointer is read.
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out var path));
        try { return Marshal.PtrToStringUni(path) ?? throw new InvalidOperationException("Windows did not provide the current user's Downloads folder."); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    // EM_FORMATRANGE is 1081. MeasureString alone computes a byte span, so actually draw through
    // Windows' RTF formatter and stop when it consumes all characters.
    private const int EmFormatRange = 0x0439;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRectangle { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CharacterRange { public int Minimum, Maximum; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FormatRange
    {
        public IntPtr Hdc;
        public IntPtr HdcTarget;
        public NativeRectangle Render;
        public NativeRectangle Page;
        public CharacterRange Characters;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int SendMessage(IntPtr window, int message, IntPtr wParam, ref FormatRange lParam);

    /// <summary>
    /// For example, a 50 hundredths-of-an-inch margin becomes 720 twips, which is half an inch.
    /// </summary>
    private static NativeRectangle ToTwips(Rectangle bounds) => new()
    {
        // RichTextBox format rectangles are twips; PrintPageEventArgs gives hundredths of an inch.
        // 14.4 = 1440 twips per inch / 100 hundredths per inch.
        Left = (int)Math.Round(bounds.Left * 14.4),
        Top = (int)Math.Round(bounds.Top * 14.4),
        Right = (int)Math.Round(bounds.Right * 14.4),
        Bottom = (int)Math.Round(bounds.Bottom * 14.4)
    };

    private static string SafeFileName(string value)
    {
        // Characters that are invalid in a file name become underscores. A name that ends up blank
        // falls back to "Markdown".
        var safe = new string(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Markdown" : safe;
    }

    private static string NormalizeNewlines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
}
