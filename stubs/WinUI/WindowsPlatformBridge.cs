// Stand-in for the Windows shell behind IPlatformBridge; there is no Windows here. The headless host
// raises Hotkey, Dropped, DragHover and CtrlWheel as the OS would. A picker prints its title and reads
// the answer from standard input (paths separated by '|', an empty line cancels); the shell actions
// print what they would do.
using Calvefen.Services;

namespace Calvefen.WinUI;

public sealed class WindowsPlatformBridge : IPlatformBridge
{
    public event EventHandler<HotkeyEventArgs>? Hotkey;
    public event Action<IReadOnlyList<string>>? Dropped;
    public event Action<bool>? DragHover;
    public event Action<double>? CtrlWheel;

    public bool IsFullScreen { get; private set; }

    /// <summary>On Windows this adjusts the native handlers; there are none to change here.</summary>
    public static void ConfigureHandlers() { }

    public void Attach(Window window) { }
    public void SetFullScreen(bool on) => IsFullScreen = on;
    public void BringToFront() { }
    public Task<string?> PickFolderAsync() => Task.FromResult(Ask("Choose a folder").FirstOrDefault());
    public Task<IReadOnlyList<string>> PickPdfsAsync(bool multiple) => Task.FromResult<IReadOnlyList<string>>(Ask(multiple ? "Choose PDFs" : "Choose a PDF"));
    public Task<IReadOnlyList<string>> PickImagesAsync(bool multiple) => Task.FromResult<IReadOnlyList<string>>(Ask(multiple ? "Choose images" : "Choose an image"));
    public Task<string?> PickSavePathAsync(string suggestedFileName, string extension, string typeName) =>
        Task.FromResult(Ask($"Save {typeName} as ({suggestedFileName}{extension})").FirstOrDefault());
    public void ShowInExplorer(string path) => Console.WriteLine($"[show in folder] {path}");
    public void OpenFile(string path) => Console.WriteLine($"[open file] {path}");
    public void OpenUri(string uri) => Console.WriteLine($"[open link] {uri}");
    public Task RequestReviewAsync() { Console.WriteLine("[review asked]"); return Task.CompletedTask; }

    public void RaiseHotkey(HotkeyEventArgs e) => Hotkey?.Invoke(this, e);
    public void RaiseDrop(IReadOnlyList<string> paths) { DragHover?.Invoke(true); Dropped?.Invoke(paths); }
    public void RaiseCtrlWheel(double delta) => CtrlWheel?.Invoke(delta);

    static string[] Ask(string title)
    {
        Console.WriteLine($"[picker] {title}:");
        return (Console.ReadLine() ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFullPath).ToArray();
    }
}
