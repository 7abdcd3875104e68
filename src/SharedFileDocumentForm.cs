namespace Desktop.WinForms;

/// <summary>
/// A document window for one file on disk: its tabs, its file properties and the reporting of its failures.
/// </summary>
public abstract class SharedFileDocumentForm : Form
{
    private readonly Action<Exception, string> _exceptionReporter;
    private readonly string _documentKind;

    protected SharedFileDocumentForm(string path, Action<Exception, string> exceptionReporter, string documentKind)
    {
        FilePath = path;
        _exceptionReporter = exceptionReporter;
        _documentKind = documentKind;
        Text = $"{Path.GetFileName(path)} - {documentKind}";
        Size = new Size(1000, 750);
        StartPosition = FormStartPosition.CenterScreen;
    }

    protected string FilePath { get; }

    protected TabControl CreateTabs() => new() { Dock = DockStyle.Fill };

    protected void AddPropertiesTab(TabControl tabs, string title)
    {
        var file = new FileInfo(FilePath);
        var properties = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        properties.Columns.Add("Property", 160);
        properties.Columns.Add("Value", 600);
        properties.Items.Add(new ListViewItem(["Name", file.Name]));
        properties.Items.Add(new ListViewItem(["Kind", _documentKind]));
        properties.Items.Add(new ListViewItem(["Folder", file.DirectoryName ?? ""]));
        // A file that is missing has no size or dates; its open failure is reported when it loads.
        if (file.Exists)
        {
            properties.Items.Add(new ListViewItem(["Size", $"{file.Length} bytes"]));
            properties.Items.Add(new ListViewItem(["Created", file.CreationTime.ToString("G")]));
            properties.Items.Add(new ListViewItem(["Modified", file.LastWriteTime.ToString("G")]));
        }
        var tab = new TabPage(title);
        tab.Controls.Add(properties);
        tabs.TabPages.Add(tab);
    }

    protected void HandleFailure(Exception exception, string operation) => _exceptionReporter(exception, operation);
}
