using System.Diagnostics;
using System.Globalization;
using Calvefen.Engine;

namespace Calvefen.WinUI;

/// <summary>Text recognition by the tesseract program (its TSV output read into lines of words).</summary>
public sealed class WinOcrEngine : IOcrEngine
{
    IReadOnlyList<string>? _languages;

    /// <summary>The installed language packs, as `tesseract --list-langs` prints them (osd left out).</summary>
    public IReadOnlyList<string> Languages => _languages ??= Task.Run(() => Tesseract("--list-langs", default)).Result
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Skip(1).Where(l => l != "osd").ToList();

    public int MaxDimension => 4096;

    public async Task<IReadOnlyList<OcrLine>> RecognizeAsync(Bitmap32 image, string language, CancellationToken ct)
    {
        var png = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(png, EnginePlatform.RequireCodec.EncodePng(image), ct);
        try { return ParseTsv(await Tesseract($"\"{png}\" stdout -l {language} tsv", ct)); }
        finally { File.Delete(png); }
    }

    /// <summary>
    /// Word rows (level 5: level page block par line word left top width height conf text) grouped by
    /// their block, paragraph and line numbers.
    /// </summary>
    public static IReadOnlyList<OcrLine> ParseTsv(string tsv) => tsv.Split('\n')
        .Select(l => l.TrimEnd('\r').Split('\t'))
        .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0)
        .GroupBy(c => (c[2], c[3], c[4]))
        .Select(g => new OcrLine(g.Select(c => new OcrWord(c[11].Trim(), N(c[6]), N(c[7]), N(c[8]), N(c[9]))).ToList()))
        .ToList();

    static double N(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    static async Task<string> Tesseract(string args, CancellationToken ct)
    {
        using var p = Process.Start(new ProcessStartInfo("tesseract", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        // The error stream carries notes (the resolution guess); it is read only so the program never blocks.
        var stderr = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + (await stderr).Trim());
        return await stdout;
    }
}
