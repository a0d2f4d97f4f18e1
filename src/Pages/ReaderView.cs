/*
 * Shows one rendered page of a PDF at a time, with zoom and a side list of search hits. Opening
 * counts the pages, which brings up any password prompt, and starts reading the document's text in
 * the background; both the search and the image-only hint await that work. Each render takes a
 * token, so only the newest request updates the image. Search results are also dropped when the
 * query has changed meanwhile.
 */
using Calvefen.Engine;
using Calvefen.Services;

namespace Calvefen.Pages;

/// <summary>The reader: one page at a time, zoom, and search over the document's text.</summary>
public sealed class ReaderView : Grid
{
    /// <summary>
    /// The render width at 100%, so a zoom of 1.5 renders 1350 px.
    /// </summary>
    const double BaseWidth = 900;
    readonly IHost _host;
    readonly Image _image = new() { Aspect = Aspect.AspectFit };
    readonly Label _page = Ui.Text(L.T("READER_EMPTY"), 14, Theme.Text), _hint = Ui.Text(L.T("OCR_HINT"), 13, Theme.TextDim), _found = Ui.Text("", 13, Theme.TextDim);
    readonly Entry _search = Ui.Entry(L.T("SEARCH"), "Search");
    readonly VerticalStackLayout _hits = new() { Spacing = 4 };
    string? _path;
    int _index, _count, _shown;
    double _zoom = 1;
    /// <summary>
    /// Starts as an empty list that has already completed, so a search before any document is open
    /// finds nothing.
    /// </summary>
    Task<List<PageText>> _text = Task.FromResult(new List<PageText>());

    public ReaderView(IHost host)
    {
        _host = host;
        _page.AutomationId = "PageLabel";
        _hint.IsVisible = false;
        // Each keystroke starts a search, and SearchAsync drops results for any query that is no
        // longer current.
        _search.TextChanged += (_, e) => _ = SearchAsync(e.NewTextValue ?? "");
        RowDefinitions = [new(GridLength.Auto), new(GridLength.Star)];
        ColumnDefinitions = [new(GridLength.Star), new(320)];
        Padding = new Thickness(16);
        this.Add(Ui.Row(Ui.Button(L.T("OPEN"), async () =>
        {
            if ((await PlatformBridge.Current.PickPdfsAsync(false)).FirstOrDefault() is { } f) await OpenAsync(f, 0);
        }, "ReaderOpen"), Ui.Button("‹", () => Go(_index - 1), "PrevPage"), _page, Ui.Button("›", () => Go(_index + 1), "NextPage"),
            Ui.Button("−", () => CtrlWheel(-1), "ZoomOut"), Ui.Button("+", () => CtrlWheel(1), "ZoomIn")), 0, 0);
        this.Add(new ScrollView { Content = Ui.Column(_hint, _image), Orientation = ScrollOrientation.Both }, 0, 1);
        this.Add(Ui.Column(_search, _found, new ScrollView { Content = _hits, HeightRequest = 600 }), 1, 1);
    }

    /// <summary>Opens a document (asking for its password where needed) and goes to page (zero-based).</summary>
    public async Task OpenAsync(string path, int page)
    {
        int count = await ToolPage.CountPagesAsync(_host, path);
        // A count of 0 leaves the current document and page as they are.
        if (count == 0) return;
        (_path, _count, _index) = (path, count, Math.Clamp(page, 0, count - 1));
        Settings.Current.AddRecent(path);
        // Text is read on a background thread so the first page can show before it finishes.
        _text = Task.Run(() =>
        {
            using var doc = TextIndex.Open(path);
            return Enumerable.Range(0, doc.NumberOfPages).Select(i => TextIndex.ReadPage(doc, i)).ToList();
        });
        // Clearing the query triggers a search against the new document's text.
        _search.Text = "";
        await ShowAsync();
    }

    async Task ShowAsync()
    {
        if (_path == null) return;
        // A newer call raises _shown, so this render's result is dropped when pages are turned
        // quickly.
        int token = ++_shown;
        _page.Text = L.F("PAGE_OF", _index + 1, _count) + $" · {Math.Round(_zoom * 100)}%";
        var png = await PageImages.PngAsync(_path, _index, (int)(BaseWidth * _zoom));
        if (token != _shown) return;
        _image.WidthRequest = BaseWidth * _zoom;
        _image.Source = ImageSource.FromStream(() => new MemoryStream(png));
        // The hint shows when the page has no text layer. A failure reading the text hides it.
        try { var pages = await _text; _hint.IsVisible = token == _shown && pages[_index].IsImageOnly; }
        catch (Exception) { _hint.IsVisible = false; }
    }

    void Go(int page)
    {
        if (_path == null) return;
        _index = Math.Clamp(page, 0, _count - 1);
        _ = ShowAsync();
    }

    /// <summary>Zooms in (delta above 0) or out by a quarter, within 25% to 400%.</summary>
    public void CtrlWheel(double delta)
    {
        // Each step multiplies or divides by 1.25, so 1 goes to 1.25 and then 1.5625, clamped from
        // 0.25 to 4.
        _zoom = Math.Clamp(delta > 0 ? _zoom * 1.25 : _zoom / 1.25, 0.25, 4);
        _ = ShowAsync();
    }

    /// <summary>Page keys: Left/Right and PageUp/PageDown turn pages, Home and End go to the first and last.</summary>
    public bool HandleKey(HotkeyEventArgs e)
    {
        if (_path == null || e.Ctrl || e.InTextBox) return false;
        int to = e.Key switch { "Left" or "PageUp" => _index - 1, "Right" or "PageDown" => _index + 1, "Home" => 0, "End" => _count - 1, _ => -1 };
        // -1 marks an unmapped key, but Left or PageUp on the first page also gives -1; those keys
        // are still handled, and Go clamps them to 0.
        if (to < 0 && e.Key is not ("Left" or "PageUp")) return false;
        Go(to);
        return true;
    }

    /// <summary>The screenshot start's search.</summary>
    public void ShotSearch(string query) => _search.Text = query;

    async Task SearchAsync(string query)
    {
        List<SearchHit> hits;
        try { hits = TextIndex.Search(await _text, query, 500); }
        catch (Exception) { hits = []; }
        // A newer query has started meanwhile.
        if (query != (_search.Text ?? "")) return;
        _hits.Clear();
        _found.Text = query.Trim().Length == 0 ? "" : L.F("HITS_N", hits.Count);
        // Up to 500 hits are counted, but only the first 100 get buttons.
        for (int i = 0; i < hits.Count && i < 100; i++)
        {
            var hit = hits[i];
            // Pages are zero-based, so the label adds 1.
            _hits.Add(Ui.Button(L.F("HIT", hit.Page + 1, hit.Context), () => Go(hit.Page), "Hit" + i));
        }
    }
}
