using System.Globalization;
using Calvefen.Services;

namespace Calvefen;

/// <summary>
/// UI strings, one resource per language (Strings/{code}.txt, KEY=text lines, \n for a line break),
/// English beneath the others for any key a translation lacks. The choice is kept in the settings file.
/// </summary>
public static class L
{
    public static readonly string[] Languages = ["en", "zh-Hant"];
    static (string Code, Dictionary<string, string> Map)? _cache;

    /// <summary>The saved language, else Traditional Chinese for a Chinese (Taiwan, Hong Kong, Macau) system, else English.</summary>
    public static string Code => Settings.Current.Language is { } c && Languages.Contains(c) ? c
        : CultureInfo.CurrentUICulture.Name is var n && (n.StartsWith("zh-Hant") || n is "zh-TW" or "zh-HK" or "zh-MO") ? "zh-Hant" : "en";

    public static bool IsRtl => CultureInfo.GetCultureInfo(Code).TextInfo.IsRightToLeft;

    public static string T(string key)
    {
        var code = Code;
        if (_cache?.Code != code) _cache = (code, Load(code));
        return _cache.Value.Map.GetValueOrDefault(key, key);
    }

    public static string F(string key, params object[] args) => string.Format(T(key), args);

    public static void SetLanguage(string code)
    {
        Settings.Current.Language = code;
        Settings.Current.Save();
    }

    static Dictionary<string, string> Load(string code)
    {
        var map = code == "en" ? new Dictionary<string, string>() : Load("en");
        using var s = new StreamReader(typeof(L).Assembly.GetManifestResourceStream(code)!);
        while (s.ReadLine() is { } line)
            if (line.IndexOf('=') is var i and > 0) map[line[..i]] = line[(i + 1)..].Replace("\\n", "\n");
        return map;
    }
}
