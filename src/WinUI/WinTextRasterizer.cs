using Calvefen.Engine;
using SkiaSharp;

namespace Calvefen.WinUI;

/// <summary>Draws one line of text, on a transparent ground, with SkiaSharp.</summary>
public sealed class WinTextRasterizer : ITextRasterizer
{
    public Bitmap32 Render(string text, double sizePx, uint argb, bool bold)
    {
        // The font comes from its file, found as PDFsharp finds it (Skia has no font lookup here).
        using var face = SKTypeface.FromData(SKData.CreateCopy(new FontLibrary().GetFont(bold ? "Sans Bold" : "Sans")));
        using var font = new SKFont(face, (float)sizePx);
        using var paint = new SKPaint { Color = new SKColor(argb), IsAntialias = true };
        float width = font.MeasureText(text);
        var metrics = font.Metrics;
        using var bmp = new SKBitmap(new SKImageInfo(Math.Max(1, (int)Math.Ceiling(width)), Math.Max(1, (int)Math.Ceiling(metrics.Descent - metrics.Ascent)), SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawText(text, 0, -metrics.Ascent, font, paint);
        }
        return new Bitmap32(bmp.Width, bmp.Height, bmp.Bytes);
    }
}
