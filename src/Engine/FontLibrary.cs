using PdfSharp.Fonts;

namespace Calvefen.Engine;

/// <summary>
/// PDFsharp's font resolver over the system's fonts: the families the marks and stamps name
/// (Sans, Serif, Mono), each found as DejaVu (Linux) or its Windows counterpart.
/// </summary>
public sealed class FontLibrary : IFontResolver
{
    static readonly Dictionary<string, string[]> Faces = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sans"] = ["DejaVuSans.ttf", "arial.ttf"], ["Sans Bold"] = ["DejaVuSans-Bold.ttf", "arialbd.ttf"],
        ["Serif"] = ["DejaVuSerif.ttf", "times.ttf"], ["Serif Bold"] = ["DejaVuSerif-Bold.ttf", "timesbd.ttf"],
        ["Mono"] = ["DejaVuSansMono.ttf", "consola.ttf"], ["Mono Bold"] = ["DejaVuSansMono-Bold.ttf", "consolab.ttf"],
    };
    static readonly string[] Folders = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        "/usr/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")];

    public static void Install()
    {
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontLibrary();
    }

    /// <summary>Unknown families fall back to Sans.</summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var family = Faces.ContainsKey(familyName) ? familyName : "Sans";
        return new FontResolverInfo(bold ? family + " Bold" : family, false, italic);
    }

    public byte[]? GetFont(string faceName)
    {
        foreach (var file in Faces[faceName])
            foreach (var dir in Folders.Where(Directory.Exists))
                if (Directory.EnumerateFiles(dir, file, new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault() is { } path)
                    return File.ReadAllBytes(path);
        return null;
    }
}
