/*
 * Lets the user put marks on a PDF page shown at a fixed width. SignView shows the rendered page
 * under a transparent GraphicsView, turns a tap into page coordinates and appends a PageMark of
 * the chosen kind to Marks, which the Sign tool's run reads. Signatures come from SignaturePad, an
 * overlay that records pointer strokes, flips them to a bottom-left origin and hands an Ink to a
 * callback or stores it in the settings. SignView keeps the first signature and picked image it
 * gets and reuses them. LoadAsync must run first: until page sizes exist, taps and drawing do
 * nothing.
 */
using Calvefen.Engine;
using Calvefen.Services;

namespace Calvefen.Pages;

/// <summary>Draws by a callback.</summary>
sealed class Sketch(Action<ICanvas> draw) : IDrawable
{
    /// <summary>
    /// Ignores dirtyRect, so the callback redraws its whole content on every invalidate.
    /// </summary>
    public void Draw(ICanvas canvas, RectF dirtyRect) => draw(canvas);
}

/// <summary>The signature pad: draw with the pointer, clear, use or save; saved signatures live in the settings file.</summary>
public sealed class SignaturePad : Overlay
{
    /// <summary>
    /// Pad height in view units; Drawn subtracts Y from it to flip the origin to bottom-left.
    /// </summary>
    const float PadHeight = 160;
    readonly IHost _host;
    /// <summary>
    /// One list per stroke, in view coordinates with the origin top-left; a press starts a new list
    /// and drags extend the last one.
    /// </summary>
    readonly List<List<PointF>> _strokes = [];
    readonly GraphicsView _canvas;
    Action<Ink>? _onUse;

    public SignaturePad(IHost host)
    {
        _host = host;
        _canvas = new GraphicsView { AutomationId = "SignPad", WidthRequest = 410, HeightRequest = PadHeight, BackgroundColor = Colors.White };
        _canvas.Drawable = new Sketch(c =>
        {
            c.StrokeColor = Colors.Black;
            c.StrokeSize = 2.6f;
            // Joins consecutive points of each stroke, so a stroke of a single point draws
            // nothing.
            foreach (var s in _strokes) for (int i = 1; i < s.Count; i++) c.DrawLine(s[i - 1], s[i]);
        });
        _canvas.StartInteraction += (_, e) => { _strokes.Add([.. e.Touches]); _canvas.Invalidate(); };
        _canvas.DragInteraction += (_, e) => { _strokes[^1].AddRange(e.Touches); _canvas.Invalidate(); };
    }

    /// <summary>Shows the pad; onUse gets the signature in pad points, origin bottom-left.</summary>
    public void Open(Action<Ink> onUse)
    {
        _onUse = onUse;
        _strokes.Clear();
        // One button per saved signature, numbered from 1; tapping one uses it as is, without
        // drawing.
        var saved = Ui.Row(Settings.Current.Signatures.Select((ink, i) => (View)Ui.Button(L.F("SIGNATURE_N", i + 1), () => Use(ink), "Saved" + i)).ToArray());
        Show(Ui.Text(L.T("DRAW_SIGNATURE"), 18, Theme.Text, FontAttributes.Bold), _canvas, saved,
            Ui.Row(Ui.Button(L.T("CLEAR"), () => { _strokes.Clear(); _canvas.Invalidate(); }, "PadClear"), Ui.Button(L.T("CANCEL"), Close, "PadCancel"),
                Ui.Button(L.T("SAVE"), Save, "PadSave"), Ui.Button(L.T("USE"), () => { if (Drawn() is { } ink) Use(ink); }, "PadUse", true)));
    }

    /// <summary>
    /// Null when nothing was drawn. Otherwise Y is flipped against PadHeight: a point at (10, 150)
    /// becomes (10, 10), matching page space.
    /// </summary>
    Ink? Drawn() => _strokes.Count == 0 ? null
        : new Ink { Strokes = _strokes.Select(s => s.Select(p => ((double)p.X, (double)(PadHeight - p.Y))).ToList()).ToList() };

    void Use(Ink ink)
    {
        // Closes before the callback, so a callback that opens the pad again is not hidden
        // straight after.
        Close();
        _onUse?.Invoke(ink);
    }

    /// <summary>Keeps the drawn signature and uses it; past the free tier's count it opens the Pro sheet.</summary>
    void Save()
    {
        if (Drawn() is not { } ink) return;
        var settings = Settings.Current;
        // Panels.Pro gives a request once the saved count reaches the free limit, with Save itself
        // as the resume action; the strokes stay on the open pad, so the resumed call saves the
        // same drawing unless it was cleared.
        if (Panels.Pro(settings.Signatures.Count >= Limits.FreeSavedSignatures, L.F("PRO_SIGNATURES", Limits.FreeSavedSignatures), Save) is { } pro)
        {
            _host.ShowPro(pro);
            return;
        }
        settings.Signatures.Add(ink);
        settings.Save();
        Use(ink);
    }
}

/// <summary>The Sign tool's page: choose a mark, tap the page to place it, undo; the tool's run writes them into the PDF.</summary>
public sealed class SignView : VerticalStackLayout
{
    /// <summary>The width the page is shown at; taps are read against it.</summary>
    public const double ViewWidth = 600;
    /// <summary>
    /// Mark kinds, also the localisation keys of their choice buttons; PlaceAsync switches on these
    /// strings.
    /// </summary>
    static readonly string[] Kinds = ["M_SIGN", "M_TEXT", "M_DATE", "M_CHECK", "M_CROSS", "M_IMAGE", "M_BOX"];
    readonly IHost _host;
    readonly SignaturePad _pad;
    readonly Image _image = new() { WidthRequest = ViewWidth };
    readonly GraphicsView _overlay = new() { AutomationId = "SignPage", WidthRequest = ViewWidth };
    readonly Label _pageLabel = Ui.Text("", 14, Theme.Text);
    readonly Entry _text = Ui.Entry(L.T("MARK_TEXT"), "MarkText");
    string? _path;
    int _index;
    /// <summary>
    /// Page sizes in points, one per page; empty until LoadAsync fills them, which blocks showing,
    /// placing and drawing.
    /// </summary>
    IReadOnlyList<(double W, double H)> _sizes = [];
    string _kind = Kinds[0];
    /// <summary>
    /// The signature and picture are each obtained once, then reused for every later mark of their
    /// kind.
    /// </summary>
    Ink? _ink;
    (byte[] Png, double Aspect)? _picture;

    public SignView(IHost host, SignaturePad pad)
    {
        (_host, _pad, Spacing) = (host, pad, 10);
        _overlay.Drawable = new Sketch(Draw);
        _overlay.EndInteraction += (_, e) => { if (e.IsInsideBounds) _ = PlaceAsync(e.Touches[0]); };
        Add(Ui.Choice(Kinds.Select(k => (k, L.T(k))), _kind, k => _kind = k));
        // Undo drops the most recently added mark, which may belong to another page than the one
        // shown.
        Add(Ui.Row(_text, Ui.Button(L.T("UNDO"), () => { if (Marks.Count > 0) Marks.RemoveAt(Marks.Count - 1); _overlay.Invalidate(); }, "Undo"),
            Ui.Button("‹", () => Go(-1), "SignPrev"), _pageLabel, Ui.Button("›", () => Go(1), "SignNext")));
        // Both views share the grid cell, so the overlay lies over the page image and takes the
        // taps.
        Add(new Grid { _image, _overlay });
    }

    public List<PageMark> Marks { get; } = [];

    public async Task LoadAsync(string? path)
    {
        Marks.Clear();
        (_path, _index) = (path, 0);
        // A null path gives no sizes; PasswordBook.Session supplies any password already known for
        // the file.
        _sizes = path == null ? [] : await EnginePlatform.Renderer!.PageSizesAsync(path, PasswordBook.Session.Get(path), default);
        await ShowAsync();
    }

    async Task ShowAsync()
    {
        if (_path == null || _sizes.Count == 0) return;
        var (w, h) = _sizes[_index];
        _pageLabel.Text = L.F("PAGE_OF", _index + 1, _sizes.Count);
        // Keeps the page's aspect ratio at the fixed width: a 612 × 792 page is shown 600 × about
        // 776.
        _image.HeightRequest = _overlay.HeightRequest = ViewWidth * h / w;
        var png = await PageImages.PngAsync(_path, _index, (int)ViewWidth);
        // The factory makes a fresh MemoryStream over the same bytes each time the image asks for
        // one.
        _image.Source = ImageSource.FromStream(() => new MemoryStream(png));
        _overlay.Invalidate();
    }

    void Go(int by)
    {
        // With three pages, Go(1) on index 2 stays at 2; Math.Max keeps the upper bound at zero
        // when there are no sizes.
        _index = Math.Clamp(_index + by, 0, Math.Max(0, _sizes.Count - 1));
        _ = ShowAsync();
    }

    /// <summary>A point on the shown page (origin top-left, ViewWidth wide) in page space (points, origin bottom-left).</summary>
    public static (double X, double Y) ToPage(PointF p, double pageWidth, double pageHeight)
    {
        // s turns view units into points, and Y is flipped because the view grows downwards: for a
        // 612 × 792 page s is 1.02, and a tap at (300, 100) becomes (306, 690).
        double s = pageWidth / ViewWidth;
        return (p.X * s, pageHeight - p.Y * s);
    }

    /// <summary>Places the chosen mark centred where the page was tapped.</summary>
    async Task PlaceAsync(PointF at)
    {
        if (_sizes.Count == 0) return;
        var (w, h) = _sizes[_index];
        var (x, y) = ToPage(at, w, h);
        // A box of the given size in points centred on the tap; X and Y are its lower-left corner
        // in page space.
        VRect Box(double bw, double bh) => new(x - bw / 2, y - bh / 2, bw, bh);
        switch (_kind)
        {
            case "M_SIGN":
                // Without a signature the pad opens first; its callback stores the Ink and calls
                // PlaceAsync again at the same point, which then takes the path below.
                if (_ink == null) { _pad.Open(ink => { _ink = ink; _ = PlaceAsync(at); }); return; }
                var b = _ink.Bounds();
                // Scales the signature to 140 points wide, keeping proportions: an Ink 280 wide
                // and 80 high gives s = 0.5 and a 140 × 40 box. Points are moved relative to the
                // bounds' X and Bottom, and thickness scales too.
                double s = 140 / b.Width;
                var box = Box(140, b.Height * s);
                Marks.Add(new InkMark(_index, box, new Ink
                {
                    Thickness = _ink.Thickness * s,
                    Strokes = _ink.Strokes.Select(st => st.Select(p => (box.X + (p.X - b.X) * s, box.Y + (p.Y - b.Bottom) * s)).ToList()).ToList()
                }, 0xFF1A237E));
                break;
            case "M_TEXT" or "M_DATE":
                var text = _kind == "M_DATE" ? DateTime.Today.ToShortDateString() : _text.Text ?? "";
                // Date marks use today's date in the culture's short form; blank or
                // whitespace-only text places nothing.
                if (text.Trim().Length == 0) { _host.Toast(L.T("NO_TEXT")); return; }
                // Width is estimated from the character count: "Approved" gets 8 × 7.5 + 4 = 64
                // points, by 17 high.
                Marks.Add(new TextMark(_index, Box(text.Length * 7.5 + 4, 17), text, 13, 0xFF111111));
                break;
            case "M_CHECK" or "M_CROSS":
                Marks.Add(new CheckMark(_index, Box(16, 16), _kind == "M_CROSS", 0xFF1A237E));
                break;
            case "M_IMAGE":
                if (_picture == null)
                {
                    // Picks one image; cancelling places nothing. The image is stored as PNG with
                    // its height-to-width ratio.
                    if ((await PlatformBridge.Current.PickImagesAsync(false)).FirstOrDefault() is not { } file) return;
                    var bmp = EnginePlatform.RequireCodec.Decode(File.ReadAllBytes(file));
                    _picture = (EnginePlatform.RequireCodec.EncodePng(bmp), bmp.Height / (double)bmp.Width);
                }
                // 120 points wide, height from the ratio: a 400 × 300 image gives a 120 × 90 box.
                Marks.Add(new ImageMark(_index, Box(120, 120 * _picture.Value.Aspect), _picture.Value.Png));
                break;
            default:
                // M_BOX, and any other kind, places a 120 × 30 rectangle.
                Marks.Add(new RectMark(_index, Box(120, 30), 0xFF000000));
                break;
        }
        _overlay.Invalidate();
    }

    /// <summary>The marks on the shown page: their boxes, ink and text.</summary>
    void Draw(ICanvas c)
    {
        if (_sizes.Count == 0) return;
        // s turns points into view units, the inverse of ToPage; View maps a page point into the
        // view with Y flipped back.
        double s = ViewWidth / _sizes[_index].W, h = _sizes[_index].H;
        PointF View(double x, double y) => new((float)(x * s), (float)((h - y) * s));
        c.StrokeColor = Theme.Accent;
        foreach (var m in Marks.Where(m => m.PageIndex == _index))
        {
            // The box's top edge in page space is Y + Height, which becomes the rectangle's
            // top-left corner in the view.
            var r = new RectF(View(m.Box.X, m.Box.Y + m.Box.Height), new SizeF((float)(m.Box.Width * s), (float)(m.Box.Height * s)));
            c.DrawRectangle(r);
            // Text and ink marks add their content; other kinds show as their outline only.
            if (m is TextMark t) c.DrawString(t.Text, r, HorizontalAlignment.Left, VerticalAlignment.Top);
            if (m is InkMark ink)
                foreach (var st in ink.Ink.Strokes) for (int i = 1; i < st.Count; i++) c.DrawLine(View(st[i - 1].X, st[i - 1].Y), View(st[i].X, st[i].Y));
        }
    }

    /// <summary>For the screenshot start: a sample signature and the date on the first page.</summary>
    public void ShotDemo()
    {
        // A sample signature: one stroke of 40 points along a sine wave, X from 0 to 390.
        _ink = new Ink { Strokes = [Enumerable.Range(0, 40).Select(i => (i * 10.0, 60 + 30 * Math.Sin(i / 3.0))).ToList()] };
        // Needs the page sizes loaded. With _ink set, neither branch awaits, so each PlaceAsync
        // finishes before _kind changes for the next.
        foreach (var (kind, y) in new[] { ("M_SIGN", 640f), ("M_DATE", 690f) }) { _kind = kind; _ = PlaceAsync(new PointF(430, y)); }
    }
}
