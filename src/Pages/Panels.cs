/*
 * Turns a tool kind into its panel and runs that tool. Each panel builds its options view and
 * keeps the chosen values in fields that its UI callbacks set and RunAsync reads. Validate returns
 * a message key's text, or null when the files and options can run. CheckPro returns a request
 * when a free limit is passed, and that request's resume reruns the tool with the same files.
 * RunAsync writes a new file, named by Out so no existing file is overwritten, and reports it
 * through Done.
 */
using Calvefen.Engine;
using Calvefen.Services;

namespace Calvefen.Pages;

/// <summary>Makes each tool's panel; helpers the panels share.</summary>
public static class Panels
{
    /// <summary>
    /// Page numbers and Watermark share StampPanel, told apart by kind. Only the Sign panel gets
    /// the pad. Any kind not listed here, Properties among them, gets PropertiesPanel.
    /// </summary>
    public static ToolPanel Create(ToolKind kind, IHost host, SignaturePad pad) => kind switch
    {
        ToolKind.Merge => new MergePanel(host),
        ToolKind.Split => new SplitPanel(host),
        ToolKind.Organize => new OrganizePanel(host),
        ToolKind.Compress => new CompressPanel(host),
        ToolKind.Sign => new SignPanel(host, pad),
        ToolKind.ImagesToPdf => new ImagesPanel(host),
        ToolKind.PdfToImages => new ExportPanel(host),
        ToolKind.PageNumbers or ToolKind.Watermark => new StampPanel(host, kind),
        ToolKind.Protect => new ProtectPanel(host),
        ToolKind.Unlock => new UnlockPanel(host),
        ToolKind.Ocr => new OcrPanel(host),
        ToolKind.ExtractText => new ExtractPanel(host),
        _ => new PropertiesPanel(host),
    };

    /// <summary>A new file in the output folder, named as planned.</summary>
    public static string Out(OutputPlan o, string extension = ".pdf") => OutputPath.Unique(o.Folder, o.FileName, extension);

    /// <summary>
    /// One file gives SAVED with that file's name. Any other count, zero included, gives SAVED_N
    /// with the count, so a split into three files reports 3.
    /// </summary>
    public static ToolResult Done(IReadOnlyList<string> files) =>
        new(files, files.Count == 1 ? L.F("SAVED", Path.GetFileName(files[0])) : L.F("SAVED_N", files.Count));

    /// <summary>
    /// Text that does not parse as an int, such as empty, null or "12.5", gives fallback. Negative
    /// numbers parse and are returned as they are.
    /// </summary>
    public static int Number(Entry e, int fallback) => int.TryParse(e.Text, out var n) ? n : fallback;

    /// <summary>Null within the free tier or with Pro; else a request whose Resume runs the tool.</summary>
    public static ProRequest? Pro(bool over, string reason, Action resume) => over && !ProManager.IsPro ? new ProRequest(reason, resume) : null;
}

sealed class MergePanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Merge, Glyphs.Merge, true, true))
{
    public override View BuildOptions() => new ContentView();
    /// <summary>
    /// Merging needs at least two files.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => files.Count < 2 ? L.T("MERGE_TWO") : null;
    /// <summary>
    /// Passing Limits.FreeMergeFiles files asks for Pro, and the resume merges the same list.
    /// </summary>
    public override ProRequest? CheckPro(IReadOnlyList<FileEntry> files, Action<IReadOnlyList<FileEntry>> runWith) =>
        Panels.Pro(files.Count > Limits.FreeMergeFiles, L.F("PRO_MERGE", Limits.FreeMergeFiles), () => runWith(files));
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // The merge runs on the calling thread, and its result is wrapped in a task that has
        // already completed.
        PdfOps.Merge(files.Select(f => f.Path).ToList(), path, progress, ct);
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class SplitPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Split, Glyphs.Split))
{
    /// <summary>
    /// Starts true to match the choice's initial selection, so a split defaults to one file per
    /// page.
    /// </summary>
    bool _every = true;
    readonly Entry _ranges = Ui.Entry("1-3, 5", "Ranges");
    public override View BuildOptions() => Ui.Column(Ui.Choice([(true, L.T("EVERY_PAGE")), (false, L.T("RANGES"))], true, v => _every = v), _ranges);
    /// <summary>
    /// Ranges are checked against the first file's page count, and a null parse result means the
    /// text is bad. RunAsync relies on this check with the same text.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => base.Validate(files)
        ?? (_every || PdfOps.ParseRanges(_ranges.Text ?? "", files[0].Pages) != null ? null : L.T("BAD_RANGES"));
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        // Every page becomes one zero-based (i, i) pair, so three pages give (0,0), (1,1) and
        // (2,2).
        var ranges = _every ? Enumerable.Range(0, files[0].Pages).Select(i => (i, i)).ToList() : PdfOps.ParseRanges(_ranges.Text ?? "", files[0].Pages)!;
        return Task.FromResult(Panels.Done(PdfOps.Split(files[0].Path, ranges, output.Folder, output.FileName, progress, ct)));
    }
}

sealed class OrganizePanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Organize, Glyphs.Organize))
{
    /// <summary>
    /// Each entry holds a zero-based source page and a rotation of 0, 90, 180 or 270. The list's
    /// order is the output's page order.
    /// </summary>
    readonly List<(int Page, int Rotate)> _pages = [];
    readonly VerticalStackLayout _list = new() { Spacing = 4 };
    public override View BuildOptions() => _list;
    public override void FilesChanged(IReadOnlyList<FileEntry> files)
    {
        _pages.Clear();
        // A new file set discards every edit and starts from all of the first file's pages,
        // unrotated.
        if (files.Count > 0) _pages.AddRange(Enumerable.Range(0, files[0].Pages).Select(i => (i, 0)));
        Rebuild();
    }

    void Rebuild()
    {
        // The whole list is rebuilt after each edit, so every row's index and label match the
        // list.
        _list.Clear();
        for (int i = 0; i < _pages.Count; i++)
        {
            // A for loop's variable is shared by every closure, so each row copies its own index.
            int at = i;
            // Each button applies its change and then rebuilds. Its automation id is the id plus
            // the row index, such as "RotL0".
            Button Edit(string text, string id, Action change) => Ui.Button(text, () => { change(); Rebuild(); }, id + i);
            // Left adds 270 modulo 360, so 0 becomes 270; right turns 270 back to 0. Up swaps with
            // the row above and does nothing on the first row.
            _list.Add(Ui.Row(Ui.Text(L.F("PAGE_ROT", _pages[i].Page + 1, _pages[i].Rotate), 14, Theme.Text),
                Edit("↺", "RotL", () => _pages[at] = (_pages[at].Page, (_pages[at].Rotate + 270) % 360)),
                Edit("↻", "RotR", () => _pages[at] = (_pages[at].Page, (_pages[at].Rotate + 90) % 360)),
                Edit("↑", "PageUp", () => { if (at > 0) (_pages[at], _pages[at - 1]) = (_pages[at - 1], _pages[at]); }),
                Edit("✕", "PageDel", () => _pages.RemoveAt(at))));
        }
    }

    /// <summary>
    /// Deleting every row leaves nothing to write.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => base.Validate(files) ?? (_pages.Count == 0 ? L.T("NO_PAGES") : null);
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // ToList passes a copy of the order as it stands when the run starts.
        PdfOps.Organize(files[0].Path, path, _pages.ToList());
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class CompressPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Compress, Glyphs.Compress))
{
    CompressLevel _level = CompressLevel.Balanced;
    public override View BuildOptions() => Ui.Choice("LEVEL_", _level, v => _level = v);
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        var (before, after) = PdfOps.Compress(files[0].Path, path, _level, progress, ct);
        // Both sizes are rounded up in units of 1024, so 1500 gives 2 and 1024 gives 1.
        return Task.FromResult(new ToolResult([path], L.F("COMPRESSED", (before + 1023) / 1024, (after + 1023) / 1024)));
    }
}

sealed class SignPanel(IHost host, SignaturePad pad) : ToolPanel(host, new ToolInfo(ToolKind.Sign, Glyphs.Sign))
{
    readonly SignView _view = new(host, pad);
    public override View BuildOptions() => _view;
    /// <summary>
    /// The view loads the first file, or null when there is none. The task is not awaited, so
    /// FilesChanged returns at once.
    /// </summary>
    public override void FilesChanged(IReadOnlyList<FileEntry> files) => _ = _view.LoadAsync(files.FirstOrDefault()?.Path);
    /// <summary>
    /// At least one mark must be placed.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => base.Validate(files) ?? (_view.Marks.Count == 0 ? L.T("NO_MARKS") : null);
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // A copy of the marks is taken, so later edits in the view don't reach this run.
        PdfOps.ApplyMarks(files[0].Path, path, _view.Marks.ToList());
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class ImagesPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.ImagesToPdf, Glyphs.Pictures, true, true, true))
{
    Paper _paper = Paper.A4;
    public override View BuildOptions() => Ui.Choice("PAPER_", _paper, v => _paper = v);
    public override ProRequest? CheckPro(IReadOnlyList<FileEntry> files, Action<IReadOnlyList<FileEntry>> runWith) =>
        Panels.Pro(files.Count > Limits.FreeImages, L.F("PRO_IMAGES", Limits.FreeImages), () => runWith(files));
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // Images become pages in the order of the file list.
        ImagesToPdf.Convert(files.Select(f => f.Path).ToList(), path, _paper, progress, ct);
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class ExportPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.PdfToImages, Glyphs.Photo))
{
    PictureFormat _format = PictureFormat.Png;
    readonly Entry _dpi = Ui.Entry("DPI", "Dpi", "150");
    public override View BuildOptions() => Ui.Row(Ui.Choice("FORMAT_", _format, v => _format = v), Ui.Text("DPI", 14, Theme.Text), _dpi);
    /// <summary>
    /// The DPI must be a whole number from 36 to 600. Text that is not a number reads as 0 and
    /// fails.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => base.Validate(files) ?? (Panels.Number(_dpi, 0) is >= 36 and <= 600 ? null : L.T("BAD_DPI"));
    /// <summary>
    /// Pro is asked when the first file has more pages than the free limit or the DPI is above the
    /// free limit. One message names both limits.
    /// </summary>
    public override ProRequest? CheckPro(IReadOnlyList<FileEntry> files, Action<IReadOnlyList<FileEntry>> runWith) =>
        Panels.Pro(files[0].Pages > Limits.FreeExportPages || Panels.Number(_dpi, 0) > Limits.FreeExportDpi,
            L.F("PRO_EXPORT", Limits.FreeExportPages, Limits.FreeExportDpi), () => runWith(files));
    /// <summary>
    /// Every page is exported. The 150 fallback is not reached once Validate has passed.
    /// </summary>
    public override async Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct) =>
        Panels.Done(await PdfOps.ExportImagesAsync(files[0].Path, Enumerable.Range(0, files[0].Pages).ToList(), _format, Panels.Number(_dpi, 150),
            output.Folder, output.FileName, progress, ct));
}

/// <summary>Page numbers and Watermark: text stamped on every page.</summary>
sealed class StampPanel : ToolPanel
{
    /// <summary>
    /// Chooses between page numbers and watermark for defaults and for which options are shown.
    /// </summary>
    readonly bool _numbers;
    /// <summary>
    /// The start number is shown only for page numbers.
    /// </summary>
    readonly Entry _text, _size, _start = Ui.Entry(L.T("START_AT"), "StartNumber", "1");
    Anchor _anchor;
    /// <summary>
    /// The top byte is the opacity and the low three bytes are the colour, so 0x80E5484D is that
    /// red at 50%.
    /// </summary>
    uint _color;

    public StampPanel(IHost host, ToolKind kind) : base(host, new ToolInfo(kind, kind == ToolKind.PageNumbers ? Glyphs.Numbers : Glyphs.Stamp))
    {
        _numbers = kind == ToolKind.PageNumbers;
        _text = Ui.Entry(L.T("STAMP_TEXT"), "StampText", _numbers ? "{page} / {total}" : L.T("CONFIDENTIAL"));
        _size = Ui.Entry(L.T("FONT_SIZE"), "FontSize", _numbers ? "11" : "48");
        (_anchor, _color) = _numbers ? (Anchor.BottomCenter, 0xFF2B2B2Bu) : (Anchor.Center, 0x80E5484Du);
    }

    /// <summary>
    /// Each Anchor's integer value picks its arrow from the nine-glyph string, so the enum order
    /// reads as a 3×3 grid from top left.
    /// </summary>
    public override View BuildOptions() => Ui.Column(_text, Ui.Text(L.T("TOKENS"), 13, Theme.TextDim),
        Ui.Choice(Enum.GetValues<Anchor>().Select(a => (a, "↖↑↗←•→↙↓↘"[(int)a].ToString())), _anchor, v => _anchor = v),
        Ui.Row(_size, _numbers ? _start : Ui.Choice([(0x40u, "25%"), (0x80u, "50%"), (0xFFu, "100%")], _color >> 24, v => _color = v << 24 | _color & 0xFFFFFF)));

    /// <summary>
    /// Blank or whitespace-only text is refused.
    /// </summary>
    public override string? Validate(IReadOnlyList<FileEntry> files) => base.Validate(files) ?? (string.IsNullOrWhiteSpace(_text.Text) ? L.T("NO_TEXT") : null);

    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // The font size falls back to 11 for either kind. The date is today's, in the current
        // culture's short format.
        PdfOps.Stamp(files[0].Path, path, new TextStampOptions
        {
            Template = _text.Text!, Position = _anchor, FontSize = Panels.Number(_size, 11), Color = _color,
            StartNumber = Panels.Number(_start, 1), FileName = files[0].Name, Date = DateTime.Today.ToShortDateString()
        });
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class ProtectPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Protect, Glyphs.Lock))
{
    readonly Entry _open = Ui.Entry(L.T("OPEN_PASSWORD"), "OpenPassword"), _owner = Ui.Entry(L.T("OWNER_PASSWORD"), "OwnerPassword");
    /// <summary>
    /// In order: print, copy, edit and comment, each allowed until the user turns it off.
    /// </summary>
    readonly bool[] _allow = [true, true, true, true];

    public override View BuildOptions()
    {
        // Both entries are masked when the view is built.
        _open.IsPassword = _owner.IsPassword = true;
        var column = Ui.Column(_open, _owner);
        string[] keys = ["PRINT", "COPY", "EDIT", "COMMENT"];
        for (int i = 0; i < 4; i++)
        {
            int at = i;
            // Each choice writes its own slot through a per-iteration copy of the index.
            column.Add(Ui.Choice([(true, L.T(keys[i]) + " ✓"), (false, L.T(keys[i]) + " ✗")], true, v => _allow[at] = v));
        }
        return column;
    }

    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // A blank open password is passed as an empty string, and the owner entry's text is passed
        // as it is.
        Security.Protect(files[0].Path, path, _open.Text ?? "", _owner.Text, new Engine.Permissions(_allow[0], _allow[1], _allow[2], _allow[3]));
        return Task.FromResult(Panels.Done([path]));
    }
}

/// <summary>The password, where one is needed, is asked by the tool page when the file refuses to open.</summary>
sealed class UnlockPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Unlock, Glyphs.Unlock))
{
    public override View BuildOptions() => new ContentView();
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        Security.Unlock(files[0].Path, path);
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class OcrPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Ocr, Glyphs.Ocr))
{
    string _language = "eng";
    public override View BuildOptions()
    {
        var languages = EnginePlatform.Ocr!.Languages;
        // A language the OCR engine lacks is swapped for its first language. With no languages at
        // all, "eng" stays.
        if (!languages.Contains(_language) && languages.Count > 0) _language = languages[0];
        return Ui.Choice(languages.Select(l => (l, l)), _language, v => _language = v);
    }
    /// <summary>
    /// The limit is checked against the first file's page count.
    /// </summary>
    public override ProRequest? CheckPro(IReadOnlyList<FileEntry> files, Action<IReadOnlyList<FileEntry>> runWith) =>
        Panels.Pro(files[0].Pages > Limits.FreeOcrPages, L.F("PRO_OCR", Limits.FreeOcrPages), () => runWith(files));
    public override async Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        await PdfOps.OcrAsync(files[0].Path, path, _language, progress, ct);
        return Panels.Done([path]);
    }
}

sealed class ExtractPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.ExtractText, Glyphs.Text))
{
    public override View BuildOptions() => new ContentView();
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        // Text goes to a new .txt file in the output folder.
        var path = Panels.Out(output, ".txt");
        // The whole text is built in memory and then written at once.
        File.WriteAllText(path, TextIndex.ExtractText(files[0].Path, null, L.T("NO_TEXT_NOTE"), null, progress, ct));
        return Task.FromResult(Panels.Done([path]));
    }
}

sealed class PropertiesPanel(IHost host) : ToolPanel(host, new ToolInfo(ToolKind.Properties, Glyphs.Info))
{
    /// <summary>
    /// The four fields are in the order TITLE, AUTHOR, SUBJECT, KEYWORDS, which matches the indexes
    /// of ReadInfo's info and WriteInfo's list.
    /// </summary>
    readonly Entry[] _fields = new[] { "TITLE", "AUTHOR", "SUBJECT", "KEYWORDS" }.Select(k => Ui.Entry(L.T(k), k)).ToArray();
    readonly Label _facts = Ui.Text("", 14, Theme.TextDim);
    public override View BuildOptions() => Ui.Column([_facts, .. _fields]);
    public override void FilesChanged(IReadOnlyList<FileEntry> files)
    {
        // With no files, the fields keep what they show.
        if (files.Count == 0) return;
        var f = files[0];
        try
        {
            var (info, w, h) = PdfOps.ReadInfo(f.Path);
            // Each field's text is set from info at the same index.
            for (int i = 0; i < 4; i++) _fields[i].Text = info[i];
            // The size is rounded up in units of 1024, the same rounding the compress result uses.
            _facts.Text = L.F("FACTS", f.Pages, w, h, (new FileInfo(f.Path).Length + 1023) / 1024, L.T(Security.IsEncrypted(f.Path) ? "YES" : "NO"));
        }
        catch (Exception ex) { _facts.Text = ex.Message; }
    }
    public override Task<ToolResult> RunAsync(IReadOnlyList<FileEntry> files, OutputPlan output, IProgress<double> progress, CancellationToken ct)
    {
        var path = Panels.Out(output);
        // Empty entries are written as empty strings.
        PdfOps.WriteInfo(files[0].Path, path, _fields.Select(e => e.Text ?? "").ToList());
        return Task.FromResult(Panels.Done([path]));
    }
}
