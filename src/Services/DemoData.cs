using Calvefen.Engine;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Calvefen.Services;

/// <summary>The sample PDFs the screenshot start opens, made with PDFsharp in the app-data folder.</summary>
public static class DemoData
{
    static string Folder => Path.Combine(Settings.Folder, "demo");

    /// <summary>Starts the samples over.</summary>
    public static void Reset()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>
    /// The path of a sample, made on first use: a "report" whose text has the word "trail", a six-page
    /// "brochure", a two-page "contract", an image-only "scan"; null for any other name.
    /// </summary>
    public static string? Sample(string name)
    {
        string[][]? pages = name switch
        {
            "report" => [["Annual trail report", "The coastal trail grew by twelve kilometres this year.", "Volunteers cleared the ridge trail after the storms."],
                ["Visitors", "Most visitors walked the river trail in summer."], ["Budget", "Upkeep of every trail stayed within the plan."]],
            "brochure" => Enumerable.Range(1, 6).Select(i => new[] { $"Harbour guide {i}", "Boats, markets and walks along the old harbour." }).ToArray(),
            "contract" => [["Service agreement", "The provider delivers the work described in the annex.", "Payment is due within thirty days."],
                ["Signatures", "Client: ____________________", "Provider: ____________________"]],
            "scan" => [["Scanned letter", "Thank you for your order", "Delivery is planned for Monday"]],
            _ => null
        };
        if (pages == null) return null;
        var path = Path.Combine(Folder, name + ".pdf");
        if (File.Exists(path)) return path;
        using var doc = new PdfDocument();
        foreach (var lines in pages)
        {
            using var g = XGraphics.FromPdfPage(doc.AddPage());
            for (int i = 0; i < lines.Length; i++)
            {
                double size = i == 0 ? 22 : 13, y = 80 + i * 34;
                if (name != "scan") g.DrawString(lines[i], new XFont("Sans", size, i == 0 ? XFontStyleEx.Bold : XFontStyleEx.Regular), XBrushes.Black, 60, y);
                else
                {
                    // The scan holds its lines as pictures only, at 200 dpi.
                    var bmp = EnginePlatform.Text!.Render(lines[i], size * 200 / 72, 0xFF000000, i == 0);
                    using var image = XImage.FromStream(new MemoryStream(EnginePlatform.RequireCodec.EncodePng(bmp)));
                    g.DrawImage(image, 60, y - size, bmp.Width * 72 / 200.0, bmp.Height * 72 / 200.0);
                }
            }
        }
        OutputPath.Save(doc, path, null);
        return path;
    }
}
