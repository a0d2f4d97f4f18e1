/*
 * Runs the PDF tools: ToolsView shows a card per ToolKind plus recent documents, and swaps its
 * content for a ToolPage when a card is tapped or files arrive from outside. A ToolPage wraps a
 * ToolPanel from Panels.Create: it gathers input files with their page counts, keeps an output
 * folder and name, and on Run asks the panel to validate, to check the free tier and then to do
 * the work on a background thread. Protected PDFs prompt for a password and are retried, both when
 * counting pages and during a run.
 */
using Calvefen.Engine;
using Calvefen.Services;

namespace Calvefen.Pages;

/// <summary>A request for Pro: why it opened and, where a run waits for it, how to resume that run.</summary>
public sealed record ProRequest(string? Reason = null, Action? Resume = null);

/// <summary>One input file of a tool.</summary>
public sealed record FileEntry(string Path, int Pages)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string BaseName => System.IO.Path.GetFileNameWithoutExtension(Path);
}

/// <summary>A tool's card: Multi takes several files, Ordered lets them be moved, Images takes images instead of PDFs.</summary>
public sealed record ToolInfo(ToolKind Kind, string Glyph, bool Multi = false, bool Ordered = false, bool Images = false)
{
    /// <summary>
    /// Title and description come from localisation keys made of T_ or D_ and the kind's name.
    /// </summary>
    public string Title => L.T("T_" + Kind);
    public string Description => L.T("D_" + Kind);
}

/// <summary>The tools home (a card per tool, the recent documents) and the open tool.</summary>
public sealed class ToolsView : ContentView
{
    readonly IHost _host;
    readonly SignaturePad _pad;
    readonly View _home;
    readonly VerticalStackLayout _recent = new() { Spacing = 6 };

    public ToolsView(IHost host, SignaturePad pad)
    {
        (_host, _pad) = (host, pad);
        var cards = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        foreach (var kind in Enum.GetValues<ToolKind>())
        {
            // A panel is created per kind only to read its Info; opening the tool later makes a
            // new one.
            var info = Panels.Create(kind, host, pad).Info;
            var card = Ui.Card(Ui.Column(Ui.Glyph(info.Glyph, 22, Theme.Accent), Ui.Text(info.Title, 16, Theme.Text, FontAttributes.Bold), Ui.Text(info.Description, 13, Theme.TextDim)));
            (card.WidthRequest, card.Margin) = (230, new Thickness(0, 0, 12, 12));
            var tap = Ui.Button("", () => ShowTool(kind, null), "Tool_" + kind);
            // The near-transparent button lies over the card in the same grid cell and takes the
            // tap for the whole card.
            tap.Opacity = 0.01;
            cards.Add(new Grid { card, tap });
        }
        _home = new ScrollView { Content = new VerticalStackLayout { Padding = new Thickness(32), Spacing = 14, Children = {
            Ui.Text(L.T("NAV_TOOLS"), 26, Theme.Text, FontAttributes.Bold), cards, Ui.Text(L.T("RECENT"), 18, Theme.Text, FontAttributes.Bold), _recent } } };
        Content = _home;
    }

    public ToolPage? CurrentTool { get; private set; }

    /// <summary>The open tool's own view (the Sign tool's SignView).</summary>
    public View? CurrentSub => CurrentTool?.Options;

    public void BuildRecent()
    {
        _recent.Clear();
        // At most 8 recent paths that still exist; missing files are skipped here, not removed
        // from the settings.
        foreach (var path in Settings.Current.Recent.Where(File.Exists).Take(8))
            _recent.Add(Ui.Button(Path.GetFileName(path), () => _host.OpenDocument(path)));
        if (_recent.Count == 0) _recent.Add(Ui.Text(L.T("NO_RECENT"), 14, Theme.TextDim));
    }

    public void ShowTool(ToolKind kind, IReadOnlyList<string>? files)
    {
        // Each opening builds a fresh panel and page, so no files or options carry over; Home is
        // the back action.
        Content = CurrentTool = new ToolPage(_host, Panels.Create(kind, _host, _pad), Home);
        // Files handed in from outside are added without waiting.
        if (files != null) _ = CurrentTool.AddAsync(files);
    }

    void Home()
    {
        CurrentTool = null;
        Content = _home;
        // Rebuilt on every return, so documents opened meanwhile show up.
        BuildRecent();
    }

    /// <summary>Escape goes back home from a tool.</summary>
    public bool HandleKey(HotkeyEventArgs e)
    {
        // True tells the caller the key was used; Escape on the home screen is left to others.
        if (e.Key != "Escape" || CurrentTool == null) return false;
        Home();
        return true;
    }
}

/// <summary>A tool at work: its files, its options, the output and the run.</summary>
public sealed class ToolPage : ScrollView
{
    readonly IHost _host;
    readonly ToolPanel _panel;
    readonly List<FileEntry> _files = [];
    readonly VerticalStackLayout _list = new() { Spacing = 4 };
    readonly Label _folder = Ui.Text("", 14, Theme.TextDim), _status = Ui.Text("", 14, Theme.Text);
    readonly Entry _name = Ui.Entry(L.T("OUTPUT_NAME"), "OutputName");
    readonly HorizontalStackLayout _result = Ui.Row();
    /// <summary>
    /// Output folder, from the picker or from the first added file's folder.
    /// </summary>
    string? _folderPath;
    /// <summary>
    /// Replaced at each run, so Cancel signals only the latest run.
    /// </summary>
    CancellationTokenSource? _cts;

    public ToolPage(IHost host, ToolPanel panel, Action back)
    {
        (_host, _panel) = (host, panel);
        Options = panel.BuildOptions();
        var info = panel.Info;
        Content = new VerticalStackLayout { Padding = new Thickness(32), Spacing = 12, Children = {
            Ui.Row(Ui.Button(L.T("BACK"), back, "Back"), Ui.Text(info.Title, 24, Theme.Text, FontAttributes.Bold)),
            Ui.Text(info.Description, 14, Theme.TextDim),
            Ui.Button(L.T(info.Images ? "ADD_IMAGES" : "ADD_PDFS"), async () => await AddAsync(info.Images
                ? await PlatformBridge.Current.PickImagesAsync(info.Multi) : await PlatformBridge.Current.PickPdfsAsync(info.Multi)), "AddFiles"),
            _list, Options,
            Ui.Row(Ui.Text(L.T("OUTPUT_FOLDER"), 14, Theme.Text), _folder, Ui.Button(L.T("CHANGE"), async () =>
            {
                if (await PlatformBridge.Current.PickFolderAsync() is { } f) _folder.Text = _folderPath = f;
            }, "PickFolder")),
            _name,
            Ui.Row(Ui.Button(L.T("RUN"), () => _ = RunAsync(), "Run", true), Ui.Button(L.T("CANCEL"), () => _cts?.Cancel(), "CancelRun")),
            _status, _result } };
    }

    public View Options { get; }

    /// <summary>Adds files, folders expanded to their PDFs; wrong types and missing files are skipped with a toast.</summary>
    public async Task AddAsync(IReadOnlyList<string> paths)
    {
        // A folder gives its own *.pdf files, sorted, without subfolders; other paths pass through
        // as they are.
        var all = paths.SelectMany<string, string>(p => Directory.Exists(p) ? Directory.GetFiles(p, "*.pdf").Order() : [p]).ToList();
        // Keeps existing files of the tool's type, so PDFs from a folder fail for an image tool.
        // With [a.pdf, notes.txt], one of two fits and the toast reports 1 skipped.
        var fit = all.Where(p => File.Exists(p) && (_panel.Info.Images ? ImagesToPdf.IsImage(p) : p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))).ToList();
        if (fit.Count < all.Count) _host.Toast(L.F("SKIPPED", all.Count - fit.Count));
        if (fit.Count == 0) return;
        // A single-file tool replaces its file with the first one that fits.
        if (!_panel.Info.Multi) { _files.Clear(); fit = fit.Take(1).ToList(); }
        foreach (var p in fit)
            if ((_panel.Info.Images ? 1 : await CountPagesAsync(_host, p)) is var pages and > 0) _files.Add(new FileEntry(p, pages));
        // The folder follows the first file only while none has been chosen.
        if (_folderPath == null && _files.Count > 0) _folder.Text = _folderPath = Path.GetDirectoryName(_files[0].Path);
        FilesChanged();
    }

    /// <summary>A PDF's page count, asking for its password where needed; 0 (after a toast if unreadable) when it can't be had.</summary>
    public static async Task<int> CountPagesAsync(IHost host, string path)
    {
        // Retries after each password given; declining returns 0 without a toast, while any other
        // failure toasts and returns 0.
        while (true)
            try { return await EnginePlatform.Renderer!.CountPagesAsync(path, PasswordBook.Session.Get(path), default); }
            catch (PdfPasswordException ex) { if (!await host.AskPasswordAsync(path, ex.HadPassword)) return 0; }
            catch (Exception) { host.Toast(L.F("CANT_OPEN", Path.GetFileName(path))); return 0; }
    }

    void FilesChanged()
    {
        _list.Clear();
        for (int i = 0; i < _files.Count; i++)
        {
            // A copy of i for the closures below; capturing the loop variable would give them its
            // final value.
            int at = i;
            var f = _files[i];
            var row = Ui.Row(Ui.Text(_panel.Info.Images ? f.Name : $"{f.Name} · {L.F("PAGES_N", f.Pages)}", 14, Theme.Text));
            if (_panel.Info.Ordered)
            {
                row.Add(Ui.Button("↑", () => Move(at, at - 1), "Up" + i));
                row.Add(Ui.Button("↓", () => Move(at, at + 1), "Down" + i));
            }
            // Removing rebuilds the whole list so indexes and button ids line up again.
            row.Add(Ui.Button("✕", () => { _files.RemoveAt(at); FilesChanged(); }, "Remove" + i));
            _list.Add(row);
        }
        // The suggestion replaces whatever is in the name box on every change.
        _name.Text = _panel.SuggestName(_files) ?? "";
        _panel.FilesChanged(_files);
    }

    void Move(int from, int to)
    {
        // Moving the first file up or the last one down does nothing.
        if (to < 0 || to >= _files.Count) return;
        (_files[from], _files[to]) = (_files[to], _files[from]);
        FilesChanged();
    }

    /// <summary>Validate, then the free tier (the Pro sheet resumes the run once Pro is owned), then the run.</summary>
    async Task RunAsync()
    {
        // Validate returns a message to toast, or null when the files are fine.
        if (_panel.Validate(_files) is { } problem) { _host.Toast(problem); return; }
        // The panel gets a copy of the list and a resume action bound to it, so a run resumed
        // after a purchase uses the files as they were when Run was pressed.
        var pro = _panel.CheckPro(_files.ToList(), files => _ = RunWithAsync(files));
        if (pro != null) _host.ShowPro(pro);
        else await RunWithAsync(_files.ToList());
    }

    async Task RunWithAsync(IReadOnlyList<FileEntry> files)
    {
        // A blank name falls back to the panel's suggestion, then to "output"; the folder is set
        // once any file has been added.
        var output = new OutputPlan(_folderPath!, string.IsNullOrWhiteSpace(_name.Text) ? _panel.SuggestName(files) ?? "output" : _name.Text.Trim());
        _result.Clear();
        _cts = new CancellationTokenSource();
        // Created on the UI thread, so reports update the label there; 0.42 shows as 42.
        var progress = new Progress<double>(v => _status.Text = L.F("RUNNING", (int)(v * 100)));
        ToolResult result;
        while (true)
        {
            _status.Text = L.F("RUNNING", 0);
            try
            {
                // Task.Run keeps the panel's work off the UI thread.
                result = await Task.Run(() => _panel.RunAsync(files, output, progress, _cts.Token));
                break;
            }
            // A protected input asks for its password and the run starts again; cancelling stops it.
            catch (PdfPasswordException ex)
            {
                // With a password the whole run starts again from 0; declining ends it as
                // cancelled.
                if (await _host.AskPasswordAsync(ex.File, ex.HadPassword)) continue;
                result = ToolResult.Fail(L.T("CANCELLED"));
                break;
            }
            catch (Exception ex) { result = ToolResult.Fail(ex is OperationCanceledException ? L.T("CANCELLED") : ex.Message); break; }
        }
        // The outcome shows both in the status line and as a toast.
        _status.Text = result.Message;
        _host.Toast(result.Message);
        // Only the first output file gets Open and Show buttons.
        if (result.Success && result.Files.Count > 0)
        {
            var first = result.Files[0];
            _result.Add(Ui.Button(L.T("OPEN"), () =>
            {
                // PDF outputs open in the app, other files with the system's handler.
                if (first.EndsWith(".pdf")) _host.OpenDocument(first);
                else PlatformBridge.Current.OpenFile(first);
            }, "OpenResult"));
            _result.Add(Ui.Button(L.T("SHOW_IN_FOLDER"), () => PlatformBridge.Current.ShowInExplorer(first), "ShowResult"));
        }
    }
}
