// Stand-in for the MAUI platform head (Windows), which can't run here: a dispatcher pumped on one thread,
// a window with a do-nothing handler, and the OS's input delivered as text commands. No job logic lives here.
using System.Diagnostics;
using System.Globalization;
using Calvefen.Services;
using Calvefen.WinUI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Calvefen.Host;

public sealed class HeadlessDispatcher : IDispatcher
{
    readonly object _lock = new();
    readonly AutoResetEvent _signal = new(false);
    readonly PriorityQueue<Action, (TimeSpan Due, long Seq)> _queue = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _seq;
    TimeSpan _lastWork;

    /// <summary>How long since an action last ran.</summary>
    public TimeSpan Idle => _clock.Elapsed - _lastWork;
    public void Touch() => _lastWork = _clock.Elapsed;

    public Thread Thread { get; } = Thread.CurrentThread;
    public bool IsDispatchRequired => Thread.CurrentThread != Thread;
    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);
    /// <summary>
    /// Queued actions run only while RunUntil is pumping on this thread, and this method always
    /// returns true. The MAUI Windows dispatcher runs work from the UI thread's message loop by
    /// itself and returns false when its queue refuses the work.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_lock) _queue.Enqueue(action, (_clock.Elapsed + delay, _seq++));
        _signal.Set();
        return true;
    }
    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs due actions until cond holds (true) or timeout passes (false).</summary>
    public bool RunUntil(Func<bool> cond, TimeSpan timeout)
    {
        var end = _clock.Elapsed + timeout;
        while (!cond())
        {
            var now = _clock.Elapsed;
            if (now >= end) return false;
            Action? next = null;
            var wait = end - now;
            lock (_lock)
                if (_queue.TryPeek(out _, out var k))
                {
                    if (k.Due <= now) next = _queue.Dequeue();
                    else if (k.Due - now < wait) wait = k.Due - now;
                }
            if (next != null) { next(); _lastWork = _clock.Elapsed; }
            // Short waits, so a condition on time (Idle) is seen soon.
            else _signal.WaitOne(wait < TimeSpan.FromMilliseconds(50) ? wait : TimeSpan.FromMilliseconds(50));
        }
        return true;
    }

    sealed class Timer(HeadlessDispatcher d) : IDispatcherTimer
    {
        int _gen;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start() { if (IsRunning) return; IsRunning = true; Schedule(++_gen); }
        public void Stop() { IsRunning = false; _gen++; }
        void Schedule(int gen) => d.DispatchDelayed(Interval, () =>
        {
            if (!IsRunning || gen != _gen) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && gen == _gen) Schedule(gen);
        });
    }
}

sealed class DispatcherProvider(HeadlessDispatcher d) : IDispatcherProvider
{
    /// <summary>
    /// Returns the one dispatcher on every thread, whereas MAUI returns null on a thread that has
    /// no dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => d;
}

sealed class SyncContext(HeadlessDispatcher d) : SynchronizationContext
{
    public override void Post(SendOrPostCallback cb, object? state) => d.Dispatch(() => cb(state));
    public override SynchronizationContext CreateCopy() => this;
}

/// <summary>Lets elements find a MauiContext (Shell content, animations).</summary>
sealed class WindowHandler(IMauiContext ctx) : IElementHandler
{
    public object PlatformView => this;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; } = ctx;
    public void SetMauiContext(IMauiContext c) => MauiContext = c;
    public void SetVirtualView(IElement v) => VirtualView = v;
    /// <summary>
    /// UpdateValue and Invoke do nothing, and PlatformView is the handler itself. A MAUI handler
    /// maps property changes and commands onto a native view.
    /// </summary>
    public void UpdateValue(string p) { }
    public void Invoke(string c, object? a = null) { }
    public void DisconnectHandler() => VirtualView = null;
}

sealed class Ticker(IDispatcher d) : ITicker
{
    IDispatcherTimer? _t;
    public bool IsRunning => _t?.IsRunning == true;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public void Start()
    {
        if (_t == null) { _t = d.CreateTimer(); _t.Tick += (_, _) => Fire?.Invoke(); }
        _t.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
        _t.Start();
    }
    public void Stop() => _t?.Stop();
}

sealed class Services(IServiceProvider inner, IAnimationManager animations) : IServiceProvider
{
    public object? GetService(Type t) => t == typeof(IAnimationManager) ? animations : inner.GetService(t);
}

/// <summary>The app started as the Windows head starts it, with commands standing in for the user and the OS.</summary>
public sealed class HeadlessApp
{
    public readonly HeadlessDispatcher Dispatcher = new();
    public readonly Window Window;
    public readonly WindowsPlatformBridge Bridge;
    public TextWriter Out = Console.Out;
    readonly int _busy = Busy();
    Size _size = new(1280, 800);

    public HeadlessApp()
    {
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(new DispatcherProvider(Dispatcher));
        SynchronizationContext.SetSynchronizationContext(new SyncContext(Dispatcher));
        var mauiApp = MauiProgram.CreateMauiApp();
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        var ctx = new MauiContext(new Services(mauiApp.Services, new AnimationManager(new Ticker(Dispatcher))));
        Window = (Window)((IApplication)app).CreateWindow(new ActivationState(ctx));
        Window.Handler = new WindowHandler(ctx);
        // A language switch puts a new Shell in the window; its page is made when it is attached.
        Window.ChildAdded += (_, e) => { if (e.Element is Shell) Realize(); };
        Bridge = (WindowsPlatformBridge)PlatformBridge.Current;
        Bridge.Attach(Window);
        Realize();
        Pump();
    }

    public Page Page => Window.Page is Shell { CurrentPage: { } p } ? p : Window.Page!;

    void Realize()
    {
        if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController c }) c.GetOrCreateContent();
        Layout();
    }

    /// <summary>Lays the page out at the window's size (no platform does it here).</summary>
    void Layout()
    {
        var page = (IView)Page;
        page.Measure(_size.Width, _size.Height);
        page.Arrange(new Rect(Point.Zero, _size));
    }

    /// <summary>Runs the dispatcher until it and the thread pool have been idle for a moment (at most max seconds).</summary>
    public void Pump(double max = 20)
    {
        Dispatcher.Touch();
        Dispatcher.RunUntil(() =>
        {
            if (Busy() > _busy) Dispatcher.Touch();
            return Dispatcher.Idle > TimeSpan.FromMilliseconds(400);
        }, TimeSpan.FromSeconds(max));
    }

    static int Busy()
    {
        ThreadPool.GetAvailableThreads(out var free, out _);
        ThreadPool.GetMaxThreads(out var max, out _);
        return max - free;
    }

    public void Run(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        string cmd = parts[0], arg = parts.Length > 1 ? parts[1] : "";
        var paths = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).ToList();
        switch (cmd)
        {
            case "": return;
            case "open": PlatformBridge.Activate(paths); break;
            case "drop": Bridge.RaiseDrop(paths); break;
            case "key":
                bool ctrl = arg.StartsWith("Ctrl+");
                Bridge.RaiseHotkey(new HotkeyEventArgs(ctrl ? arg[5..] : arg, ctrl));
                break;
            case "wheel": Bridge.RaiseCtrlWheel(double.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "tap": Find<Button>(arg, b => b.AutomationId == arg || b.Text == arg)?.SendClicked(); break;
            case "type":
                var (name, text) = arg.IndexOf(' ') is var i and > 0 ? (arg[..i], arg[(i + 1)..]) : (arg, "");
                if (Find<Entry>(name, e => e.AutomationId == name || e.Placeholder == name) is { } entry) entry.Text = text;
                break;
            case "drag":
                var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var points = words.Skip(1).Select(w => w.Split(',')).Select(p => new PointF(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
                if (Find<GraphicsView>(words[0], g => g.AutomationId == words[0]) is IGraphicsView view && points.Count > 0)
                {
                    view.StartInteraction([points[0]]);
                    foreach (var p in points.Skip(1)) view.DragInteraction([p]);
                    view.EndInteraction([points[^1]], true);
                }
                break;
            case "size":
                var wh = arg.Split(' ');
                _size = new Size(double.Parse(wh[0], CultureInfo.InvariantCulture), double.Parse(wh[1], CultureInfo.InvariantCulture));
                break;
            case "wait": Dispatcher.RunUntil(() => false, TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture))); break;
            case "screen": foreach (var t in Screen()) Out.WriteLine(t); break;
            default: Out.WriteLine($"unknown command: {cmd}"); break;
        }
        Pump();
        Layout();
    }

    /// <summary>The texts now visible, one a line, with AutomationIds after a '#'.</summary>
    public List<string> Screen()
    {
        var lines = new List<string>();
        foreach (var e in Visible(Page))
        {
            var (text, id) = e switch
            {
                Label l => (l.Text, l.AutomationId),
                Button b => (b.Text, b.AutomationId),
                Entry n => (string.IsNullOrEmpty(n.Text) ? $"[{n.Placeholder}]" : n.IsPassword ? "[***]" : $"[{n.Text}]", n.AutomationId),
                GraphicsView g => ("(drawing)", g.AutomationId),
                _ => (null, null),
            };
            // Icon-font glyphs (private use area) are left out.
            text = text == null || text.All(c => c >= '\uE000' && c <= '\uF8FF') ? null : text;
            if (text != null || (id != null && e is Button)) lines.Add(id == null ? text! : $"{text} #{id}".Trim());
        }
        return lines;
    }

    /// <summary>The element and its descendants, in tree order, leaving out what is hidden.</summary>
    static IEnumerable<Element> Visible(Element e)
    {
        if (e is VisualElement { IsVisible: false }) yield break;
        yield return e;
        foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            foreach (var d in Visible(child)) yield return d;
    }

    T? Find<T>(string name, Func<T, bool> match) where T : VisualElement
    {
        var found = Visible(Page).OfType<T>().FirstOrDefault(match);
        if (found == null) Out.WriteLine($"not on screen: {name}");
        return found;
    }
}
