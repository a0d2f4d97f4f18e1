using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Calvefen.Engine;

/// <summary>Images into PDF pages.</summary>
public static class ImagesToPdf
{
    static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp"];

    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// One page per image, its orientation applied. On A4 or Letter, turned to the image's shape, the image
    /// is fitted within a 36 pt margin and centred; Fit makes the page the image's size at 96 dpi.
    /// </summary>
    public static void Convert(IReadOnlyList<string> images, string output, Paper paper, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var codec = EnginePlatform.RequireCodec;
        using var doc = new PdfDocument();
        for (int i = 0; i < images.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var bmp = codec.Decode(File.ReadAllBytes(images[i]));
            using var image = XImage.FromStream(new MemoryStream(bmp.HasAlpha() ? codec.EncodePng(bmp) : codec.EncodeJpeg(bmp, 92)));
            double iw = bmp.Width * 0.75, ih = bmp.Height * 0.75;
            var (pw, ph) = paper switch { Paper.A4 => (595.0, 842.0), Paper.Letter => (612.0, 792.0), _ => (iw, ih) };
            if (paper != Paper.Fit && iw > ih) (pw, ph) = (ph, pw);
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(pw);
            page.Height = XUnit.FromPoint(ph);
            double margin = paper == Paper.Fit ? 0 : 36, s = Math.Min((pw - 2 * margin) / iw, (ph - 2 * margin) / ih);
            using (var g = XGraphics.FromPdfPage(page)) g.DrawImage(image, (pw - iw * s) / 2, (ph - ih * s) / 2, iw * s, ih * s);
            progress?.Report((i + 1.0) / images.Count);
        }
        OutputPath.Save(doc, output, null);
    }
}
