/*
 * Declares the image, PDF-page and text-drawing contracts the engine codes against. They meet on
 * Bitmap32, so pixels from IPageRenderer or ITextRasterizer can be passed straight to IImageCodec
 * to resize or encode.
 */
namespace Calvefen.Engine;

/// <summary>Decodes, encodes and resizes images.</summary>
public interface IImageCodec
{
    Bitmap32 Decode(byte[] data, bool applyOrientation = true);
    byte[] EncodeJpeg(Bitmap32 image, int quality, bool grayscale = false);
    byte[] EncodePng(Bitmap32 image);
    Bitmap32 Resize(Bitmap32 image, int width, int height);
}

/// <summary>Renders PDF pages to pixels.</summary>
public interface IPageRenderer
{
    /// <summary>
    /// Every PDF call takes the path and an optional password, so callers must pass whatever
    /// password they hold for that file on each call.
    /// </summary>
    Task<int> CountPagesAsync(string path, string? password, CancellationToken ct);
    Task<IReadOnlyList<(double, double)>> PageSizesAsync(string path, string? password, CancellationToken ct);
    Task<Bitmap32> RenderAsync(string path, string? password, int pageIndex, int widthPx, CancellationToken ct);
    Task<byte[]> RenderPngAsync(string path, string? password, int pageIndex, int widthPx, CancellationToken ct);
    void Invalidate(string path);
}

/// <summary>Draws a line of text into a bitmap.</summary>
public interface ITextRasterizer
{
    Bitmap32 Render(string text, double sizePx, uint argb, bool bold);
}
