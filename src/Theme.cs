namespace Calvefen;

/// <summary>The dark palette the pages draw with.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb("#15171B"), RailBg = Color.FromArgb("#0E1013"),
        Surface = Color.FromArgb("#1D2025"), Surface3 = Color.FromArgb("#2A2E35"), Stroke = Color.FromArgb("#3A3F47"),
        Text = Color.FromArgb("#ECEEF1"), TextDim = Color.FromArgb("#9AA1AB"),
        Accent = Color.FromArgb("#E5484D"), OnAccent = Colors.White;

    /// <summary>Puts the accent into the app resources that views bind to dynamically.</summary>
    public static void Apply()
    {
        if (Application.Current is { } app) app.Resources["AccentColor"] = Accent;
    }
}

/// <summary>Remembers the last start-up step reached, so a crash report can tell where it stopped.</summary>
public static class CrashLog
{
    public static string Last { get; private set; } = "";

    public static void Step(string step)
    {
        Last = step;
        System.Diagnostics.Trace.WriteLine("step: " + step);
    }
}
