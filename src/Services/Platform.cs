using System.Text.Json;
using Calvefen.Engine;
using Calvefen.WinUI;

namespace Calvefen.Services;

/// <summary>The app's platform bridge, and the files the OS hands the app (file activation).</summary>
public static class PlatformBridge
{
    static readonly List<string> _pending = [];

    public static IPlatformBridge Current { get; set; } = null!;

    /// <summary>Files the OS opened with the app; held for TakePendingFiles while no page listens.</summary>
    public static event Action<IReadOnlyList<string>>? FilesActivated;

    public static void Activate(IReadOnlyList<string> files)
    {
        if (FilesActivated is { } handler) handler(files);
        else lock (_pending) _pending.AddRange(files);
    }

    public static IReadOnlyList<string> TakePendingFiles()
    {
        lock (_pending) { var files = _pending.ToList(); _pending.Clear(); return files; }
    }
}

/// <summary>A key press the bridge reports (Windows key names: Escape, Number1, Left, ...).</summary>
public sealed class HotkeyEventArgs(string key, bool ctrl, bool inTextBox = false) : EventArgs
{
    public string Key { get; } = key;
    public bool Ctrl { get; } = ctrl;
    public bool InTextBox { get; } = inTextBox;
    public bool Handled { get; set; }
}

/// <summary>Whether Pro is owned, as the Store says at launch and after a purchase.</summary>
public static class ProManager
{
    public static IStoreService Store { get; set; } = new WinStoreService();
    public static bool IsPro { get; private set; }
    public static event Action? Changed;

    public static async Task RefreshAtLaunchAsync()
    {
        try { Set(await Store.IsProOwnedAsync()); }
        catch (Exception ex) { CrashLog.Step("licence read failed: " + ex.Message); }
    }

    public static async Task<(bool ok, string message)> PurchaseAsync(string storeId)
    {
        var result = await Store.PurchaseAsync(storeId);
        if (result.ok) Set(await Store.IsProOwnedAsync());
        return result;
    }

    static void Set(bool pro)
    {
        if (pro == IsPro) return;
        IsPro = pro;
        Changed?.Invoke();
    }
}

/// <summary>The settings file (language, recent documents, saved signatures) in the user's app-data folder.</summary>
public sealed class Settings
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    static Settings? _current;
    static string? _from;

    public string? Language { get; set; }
    public List<string> Recent { get; set; } = [];
    public List<Ink> Signatures { get; set; } = [];

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calvefen");
    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Read once per settings path; a missing or damaged file gives the defaults.</summary>
    public static Settings Current
    {
        get
        {
            if (_from != FilePath)
            {
                _from = FilePath;
                try { _current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_from), Json); }
                catch (Exception) { _current = null; }
                _current ??= new Settings();
            }
            return _current!;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Puts a document first in the recent list (at most 12 kept).</summary>
    public void AddRecent(string path)
    {
        Recent.Remove(path);
        Recent.Insert(0, path);
        if (Recent.Count > 12) Recent.RemoveRange(12, Recent.Count - 12);
        Save();
    }
}

/// <summary>The screenshot start: `--shot PAGE` on the command line opens that page on demo files.</summary>
public static class ShotRig
{
    public static string Page { get; set; } = Arg(Environment.GetCommandLineArgs());
    public static bool Active => Page.Length > 0;

    static string Arg(string[] args) => Array.IndexOf(args, "--shot") is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
}
