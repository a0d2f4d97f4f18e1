/*
 * Builds the app's main screen: a navigation rail, a content grid that swaps the tools, reader and
 * settings views, and overlay layers stacked above them. It routes platform input to whichever
 * section or overlay is active. That input covers hotkeys, drag-and-drop, Ctrl+wheel, file
 * activation and Pro status changes. Handlers are attached when the page loads and detached on
 * unload, or when a newer MainPage is built. Static fields carry state across page rebuilds: the
 * section the next page opens on, and a flag so the launch licence refresh runs once per process.
 * Child views call back through the IHost methods to navigate, confirm, prompt, toast or ask for
 * passwords.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Calvefen.Engine;
using Calvefen.Pages;
using Calvefen.Services;
using Calvefen.WinUI;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;

namespace Calvefen;

public partial class MainPage : ContentPage, IHost
{
    /// <summary>
    /// Rail width in pixels when the window is at least 900 wide; RailNarrow is used below that.
    /// </summary>
    const int RailWide = 210;
    const int RailNarrow = 64;

    /// <summary>
    /// Static so a rebuilt page, for example after a language change, does not start a second
    /// licence refresh.
    /// </summary>
    static bool _licenseRead;
    /// <summary>
    /// Section the next constructed MainPage opens on. The constructor resets it to Tools right
    /// after use, so only one rebuild inherits a different value.
    /// </summary>
    static Section _startSection = Section.Tools;
    /// <summary>
    /// Latest constructed page. A newer page unsubscribes this one so the shared PlatformBridge and
    /// ProManager events are not handled twice.
    /// </summary>
    static MainPage? _current;

    readonly Border _rail;
    readonly Label _brandText;
    readonly Grid _content;
    readonly ToolsView _tools;
    readonly ReaderView _reader;
    /// <summary>
    /// Created lazily by Navigate on the first visit to Settings.
    /// </summary>
    SettingsView? _settings;
    readonly ProSheet _pro;
    readonly ConfirmView _confirm;
    readonly PromptView _prompt;
    readonly SignaturePad _pad;
    readonly Border _toast;
    readonly Label _toastText;
    readonly Grid _dropHint;
    readonly Dictionary<Section, RailItem> _nav = new();
    readonly RailItem _navPro;
    Section _section;
    /// <summary>
    /// Null until the first ApplyRailWidth call, so that call always applies a layout.
    /// </summary>
    bool? _wideRail;
    /// <summary>
    /// Makes Subscribe and Unsubscribe idempotent, since Loaded, Unloaded and a newer page's
    /// constructor can call them in any order.
    /// </summary>
    bool _subscribed;
    /// <summary>
    /// Incremented by each Toast call, so an older toast's delayed fade cannot hide a newer
    /// message.
    /// </summary>
    int _toastToken;

    public MainPage()
    {
        CrashLog.Step("MainPage");
        InitializeComponent();
        // Detaches the previous page before this one takes its place as _current.
        _current?.Unsubscribe();
        _current = this;
        if (Application.Current != null) Application.Current.UserAppTheme = AppTheme.Dark;
        Theme.Apply();
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Root.FlowDirection = FlowDirection;

        var mark = new Border { WidthRequest = 34, HeightRequest = 34, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = Ui.Glyph("\uEA90", 16, Theme.OnAccent),
            VerticalOptions = LayoutOptions.Center };
        // Dynamic resource, so the mark follows later changes to the AccentColor resource.
        mark.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentColor");

        _brandText = new Label { Text = L.T("BRAND_SHORT"), FontSize = 16, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text, VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2, Margin = new Thickness(10, 0, 0, 0) };

        var brand = new Grid {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            Padding = new Thickness(16, 20, 12, 20) };
        brand.Add(mark, 0, 0);
        brand.Add(_brandText, 1, 0);

        var nav = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(10, 0) };
        AddNav(nav, Section.Tools, "Nav_Tools", "\uE90F", L.T("NAV_TOOLS"));
        AddNav(nav, Section.Reader, "Nav_Reader", "\uE736", L.T("NAV_READER"));
        AddNav(nav, Section.Settings, "Nav_Settings", "\uE713", L.T("NAV_SETTINGS"));

        // Kept out of _nav, so it is never marked active or resized by the section loop. It opens
        // the Pro sheet instead of navigating.
        _navPro = new RailItem("Nav_Pro", "\uE734", ProLabel(), () =>
            ShowPro(new ProRequest()));

        var navPro = new VerticalStackLayout { Padding = new Thickness(10, 0, 10, 16) };
        navPro.Add(_navPro.View);

        var railGrid = new Grid {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        railGrid.Add(brand, 0, 0);
        railGrid.Add(nav, 0, 1);
        railGrid.Add(navPro, 0, 2);

        _rail = new Border { Content = railGrid,
            BackgroundColor = Theme.RailBg, StrokeThickness = 0, WidthRequest = RailWide };

        _pro = new ProSheet();
        _confirm = new ConfirmView();
        _prompt = new PromptView();
        _pad = new SignaturePad(this);
        _tools = new ToolsView(this, _pad);
        _reader = new ReaderView(this);
        // Tools and reader live in the same cell; Navigate toggles their visibility, and the
        // settings view joins them on demand.
        _content = new Grid { BackgroundColor = Theme.Bg };
        _content.Add(_tools);
        _content.Add(_reader);
        _reader.IsVisible = false;

        var main = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        main.Add(_rail, 0, 0);
        main.Add(_content, 1, 0);

        _toastText = new Label { AutomationId = "Toast", FontSize = 14, TextColor = Theme.Text,
            LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center };
        _toast = new Border { Content = _toastText, BackgroundColor = Theme.Surface3,
            Stroke = new SolidColorBrush(Theme.Stroke), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(18, 12),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(16, 0, 16, 28), MaximumWidthRequest = 560,
            InputTransparent = true, IsVisible = false };

        var hint = Ui.Text(L.T("DROP_HINT"), 22, Theme.Text, FontAttributes.Bold);
        hint.HorizontalTextAlignment = TextAlignment.Center;
        _dropHint = new Grid { BackgroundColor = Color.FromArgb("#D9111316"),
            InputTransparent = true, IsVisible = false,
            Children = {
                new Border { Margin = new Thickness(18),
                    Stroke = new SolidColorBrush(Theme.Accent), StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 6, 4 },
                    StrokeShape = new RoundRectangle { CornerRadius = 18 },
                    BackgroundColor = Colors.Transparent },
                new VerticalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Children = { Ui.Glyph("\uE898", 54, Theme.Accent), hint } }
            } };

        // Add order is z-order: later children draw on top, so the toast is topmost. The drop hint
        // and toast are input-transparent so they never block clicks.
        Root.Add(main);
        Root.Add(_dropHint);
        Root.Add(_pad);
        Root.Add(_confirm);
        Root.Add(_prompt);
        Root.Add(_pro);
        Root.Add(_toast);

        // Runs on every resize, but ApplyRailWidth does work only when the 900 threshold is
        // crossed.
        SizeChanged += (_, _) => ApplyRailWidth();
        Loaded += OnLoaded;
        Unloaded += (_, _) => Unsubscribe();
        Navigate(_startSection);
        // Reset after use, so a later ordinary construction starts on Tools again.
        _startSection = Section.Tools;
        CrashLog.Step("MainPage built");
    }

    void OnLoaded(object? sender, EventArgs e)
    {
        CrashLog.Step("MainPage loaded");
        Subscribe();
        // Files handed over before the page existed, such as a file opened at launch, are handled
        // as soon as it loads.
        var pending = PlatformBridge.TakePendingFiles();
        if (pending.Count > 0) OnFilesActivated(pending);
        // The licence refresh is deferred by 500 ms and not awaited, so loading is not held up by
        // it.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), () =>
        {
            if (_licenseRead) return;
            _licenseRead = true;
            _ = ProManager.RefreshAtLaunchAsync();
        });
        if (ShotRig.Active) ApplyShotPage(ShotRig.Page);
    }

    void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        PlatformBridge.Current.Hotkey += OnHotkey;
        PlatformBridge.Current.Dropped += OnDropped;
        PlatformBridge.Current.DragHover += OnDragHover;
        PlatformBridge.Current.CtrlWheel += OnCtrlWheel;
        PlatformBridge.FilesActivated += OnFilesActivated;
        ProManager.Changed += OnProChanged;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        PlatformBridge.Current.Hotkey -= OnHotkey;
        PlatformBridge.Current.Dropped -= OnDropped;
        PlatformBridge.Current.DragHover -= OnDragHover;
        PlatformBridge.Current.CtrlWheel -= OnCtrlWheel;
        PlatformBridge.FilesActivated -= OnFilesActivated;
        ProManager.Changed -= OnProChanged;
    }

    void AddNav(VerticalStackLayout host, Section section, string id, string glyph, string text)
    {
        var item = new RailItem(id, glyph, text, () => Navigate(section));
        _nav[section] = item;
        host.Add(item.View);
    }

    static string ProLabel() => ProManager.IsPro ? L.T("PRO_STATE_ACTIVE_SHORT") : L.T("GET_PRO");

    /// <summary>
    /// Example: at width 1200 the rail is 210 wide with the brand text shown. Shrinking to 850
    /// switches to 64 and hides the text. Going from 850 to 700 changes nothing, because _wideRail
    /// already equals false.
    /// </summary>
    void ApplyRailWidth()
    {
        bool wide = Width >= 900;
        if (_wideRail == wide) return;
        _wideRail = wide;
        _rail.WidthRequest = wide ? RailWide : RailNarrow;
        _brandText.IsVisible = wide;
        foreach (var it in _nav.Values) it.SetWide(wide);
        _navPro.SetWide(wide);
    }

    /// <summary>
    /// Updates visibility of all content views and the active state of each rail item. Overlays are
    /// left untouched.
    /// </summary>
    public void Navigate(Section section)
    {
        _section = section;
        _tools.IsVisible = section == Section.Tools;
        _reader.IsVisible = section == Section.Reader;
        if (section == Section.Settings && _settings == null)
        {
            _settings = new SettingsView(this, SetLanguage);
            _content.Add(_settings);
        }
        if (_settings != null) _settings.IsVisible = section == Section.Settings;
        // The recent list is rebuilt on every visit to Tools, not only the first.
        if (section == Section.Tools) _tools.BuildRecent();
        foreach (var (s, item) in _nav) item.SetActive(s == section);
    }

    public void ShowPro(ProRequest request) => _pro.Open(request);

    public void Confirm(string message, string yesText, Action onYes) => _confirm.Open(message, yesText, onYes);

    public void Prompt(string title, Action<string> onOk, bool secret = false, string initial = "") =>
        _prompt.Open(title, onOk, secret, initial);

    /// <summary>
    /// Example: toast A takes token 1 and toast B arrives 1 s later with token 2. When A wakes
    /// about 2.9 s in, it sees token 2 and returns, leaving B to fade out on its own schedule.
    /// </summary>
    public async void Toast(string text)
    {
        int token = ++_toastToken;
        _toastText.Text = text;
        _toast.Opacity = 0;
        _toast.IsVisible = true;
        await _toast.FadeTo(1, 140);
        await Task.Delay(2800);
        if (token != _toastToken) return;
        await _toast.FadeTo(0, 220);
        // Rechecked after the fade-out, since a new toast may have started during those 220 ms.
        if (token == _toastToken) _toast.IsVisible = false;
    }

    public void OpenDocument(string path, int page = 0) { Navigate(Section.Reader); _ = _reader.OpenAsync(path, page); }

    public void OpenTool(ToolKind tool, IReadOnlyList<string>? files = null)
    {
        Navigate(Section.Tools);
        _tools.ShowTool(tool, files);
    }

    /// <summary>
    /// Completes with false if the prompt is cancelled. If text is entered, it completes with true
    /// only when that text is non-empty. Either path removes the Cancelled handler, so repeated
    /// requests do not pile up handlers.
    /// </summary>
    public Task<bool> AskPasswordAsync(string path, bool wrong)
    {
        var tcs = new TaskCompletionSource<bool>();
        Action? handler = null;
        handler = () => { _prompt.Cancelled -= handler; tcs.TrySetResult(false); };
        _prompt.Cancelled += handler;
        _prompt.Open(L.F(wrong ? "PASSWORD_WRONG" : "PASSWORD_NEEDED", Path.GetFileName(path)),
            pw =>
            {
                _prompt.Cancelled -= handler;
                // Stores the entered value for this path, even an empty one, and calls
                // PageImages.Forget for the path before the caller retries.
                PasswordBook.Session.Set(path, pw);
                PageImages.Forget(path);
                tcs.TrySetResult(!string.IsNullOrEmpty(pw));
            }, secret: true);
        return tcs.Task;
    }

    void OnProChanged() => _navPro.SetText(ProLabel());

    void OnDragHover(bool on) => _dropHint.IsVisible = on;

    void OnCtrlWheel(double delta)
    {
        // Ctrl+wheel is ignored outside the reader.
        if (_section == Section.Reader) _reader.CtrlWheel(delta);
    }

    /// <summary>
    /// Drops are ignored while any overlay is open. With a tool open in Tools, every path goes to
    /// that tool unfiltered.
    /// </summary>
    void OnDropped(IReadOnlyList<string> paths)
    {
        _dropHint.IsVisible = false;
        if (_pro.IsVisible || _confirm.IsVisible || _prompt.IsVisible || _pad.IsVisible) return;
        if (_section == Section.Tools && _tools.CurrentTool != null)
        {
            _ = _tools.CurrentTool.AddAsync(paths);
            return;
        }
        // Only paths that exist count. Example: one PDF plus two PNGs falls through to the images
        // branch and the PDF is not used. Two PDFs plus images go to Merge and the images are
        // dropped.
        var pdfs = paths.Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p)).ToList();
        var images = paths.Where(p => ImagesToPdf.IsImage(p) && File.Exists(p)).ToList();
        if (pdfs.Count == 1 && images.Count == 0) OpenDocument(pdfs[0]);
        else if (pdfs.Count > 1) OpenTool(ToolKind.Merge, pdfs);
        else if (images.Count > 0) OpenTool(ToolKind.ImagesToPdf, images);
        else if (paths.Any(Directory.Exists)) OpenTool(ToolKind.Merge, paths);
        else Toast(L.T("NOT_PDFS"));
    }

    /// <summary>
    /// The first existing PDF wins and any further files are ignored. Images are not checked for
    /// existence here. If there is neither a PDF nor an image, nothing happens and no toast is
    /// shown.
    /// </summary>
    void OnFilesActivated(IReadOnlyList<string> files)
    {
        var pdf = files.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f));
        if (pdf != null) { OpenDocument(pdf); return; }
        var images = files.Where(ImagesToPdf.IsImage).ToList();
        if (images.Count > 0) OpenTool(ToolKind.ImagesToPdf, images);
    }

    void OnHotkey(object? sender, HotkeyEventArgs e)
    {
        // While an overlay is open, keys never reach the sections. Escape closes one overlay in
        // the order prompt, confirm, pad, Pro sheet.
        if (_pro.IsVisible || _confirm.IsVisible || _prompt.IsVisible || _pad.IsVisible)
        {
            if (e.Key == "Escape")
            {
                if (_prompt.IsVisible) _prompt.Close();
                else if (_confirm.IsVisible) _confirm.Close();
                else if (_pad.IsVisible) _pad.Close();
                else _pro.Close();
                e.Handled = true;
            }
            // Other keys return here without being marked handled.
            return;
        }
        // Ctrl+1, 2 and 3 switch sections, except while a text box has focus.
        if (e.Ctrl && !e.InTextBox)
        {
            switch (e.Key)
            {
                case "Number1": Navigate(Section.Tools); e.Handled = true; return;
                case "Number2": Navigate(Section.Reader); e.Handled = true; return;
                case "Number3": Navigate(Section.Settings); e.Handled = true; return;
            }
        }
        // Remaining keys go to the visible section's view. Settings gets none, so the key stays
        // unhandled.
        e.Handled = _section switch
        {
            Section.Tools => _tools.HandleKey(e),
            Section.Reader => _reader.HandleKey(e),
            _ => false
        };
    }

    /// <summary>
    /// Sets the language and, if a window exists, replaces its page with a new AppShell. Setting
    /// _startSection first makes the next constructed MainPage open on Settings. Without a window,
    /// only the language is changed.
    /// </summary>
    void SetLanguage(string code)
    {
        L.SetLanguage(code);
        if (Application.Current?.Windows.FirstOrDefault() is { } win)
        {
            _startSection = Section.Settings;
            win.Page = new AppShell();
        }
    }

    /// <summary>
    /// Resets the demo data, then after 1200 ms opens a sample chosen by the lower-cased name.
    /// Unknown names, or a missing sample, do nothing.
    /// </summary>
    void ApplyShotPage(string name)
    {
        var page = name.ToLowerInvariant();
        DemoData.Reset();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1200), () =>
        {
            switch (page)
            {
                case "reader":
                    if (DemoData.Sample("report") is { } r) OpenDocument(r, 1);
                    break;
                case "search":
                    if (DemoData.Sample("report") is { } sq)
                    {
                        OpenDocument(sq);
                        // A second delay of 3 s gives the document time to open before the search
                        // runs.
                        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3), () => _reader.ShotSearch("trail"));
                    }
                    break;
                case "organize":
                    if (DemoData.Sample("brochure") is { } o) OpenTool(ToolKind.Organize, new[] { o });
                    break;
                case "sign":
                    if (DemoData.Sample("contract") is { } cn) OpenTool(ToolKind.Sign, new[] { cn });
                    break;
                case "signdemo":
                    // The follow-up is scheduled even when the sample is missing; ShotDemo runs
                    // only if the current sub-view is a SignView by then.
                    if (DemoData.Sample("contract") is { } sd) OpenTool(ToolKind.Sign, new[] { sd });
                    Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3), () =>
                    {
                        if (_tools.CurrentSub is SignView sv) sv.ShotDemo();
                    });
                    break;
                case "compress":
                    if (DemoData.Sample("report") is { } cp) OpenTool(ToolKind.Compress, new[] { cp });
                    break;
                case "merge":
                    var m1 = DemoData.Sample("report");
                    var m2 = DemoData.Sample("brochure");
                    var m3 = DemoData.Sample("contract");
                    // Merge runs only when all three samples are present.
                    if (m1 != null && m2 != null && m3 != null)
                        OpenTool(ToolKind.Merge, new[] { m1, m2, m3 });
                    break;
                case "ocr":
                    if (DemoData.Sample("scan") is { } ocr) OpenTool(ToolKind.Ocr, new[] { ocr });
                    break;
                case "protect":
                    if (DemoData.Sample("report") is { } pr) OpenTool(ToolKind.Protect, new[] { pr });
                    break;
                case "split":
                    if (DemoData.Sample("brochure") is { } sp) OpenTool(ToolKind.Split, new[] { sp });
                    break;
                case "numbers":
                    if (DemoData.Sample("report") is { } nb) OpenTool(ToolKind.PageNumbers, new[] { nb });
                    break;
                case "export":
                    if (DemoData.Sample("brochure") is { } ex) OpenTool(ToolKind.PdfToImages, new[] { ex });
                    break;
                case "settings":
                    Navigate(Section.Settings);
                    break;
                case "pro":
                    ShowPro(new ProRequest());
                    break;
            }
        });
    }
}
