/*
 * Answers page counts, page sizes and page images for PDF files by handing each file's bytes to
 * PDFtoImage. Every call goes through Run. Run reads a file once into _files, keyed by its full
 * path, and reuses those bytes until Invalidate drops them. It also turns PDFium's exceptions into
 * the engine's PdfPasswordException and PdfUnreadableException.
 */
using Calvefen.Engine;
using PDFtoImage;
using PDFtoImage.Exceptions;
using SkiaSharp;

namespace Calvefen.WinUI;

/// <summary>Renders pages with PDFium (PDFtoImage); a file is read once until Invalidate.</summary>
public sealed class WinPdfRenderer : IPageRenderer
{
    /// <summary>
    /// Filled and read by Run on thread-pool threads, so every access holds its lock.
    /// </summary>
    readonly Dictionary<string, byte[]> _files = new();

    public Task<int> CountPagesAsync(string path, string? password, CancellationToken ct) =>
        Run(path, password, ct, pdf => Conversion.GetPageCount(pdf, password));

    public Task<IReadOnlyList<(double, double)>> PageSizesAsync(string path, string? password, CancellationToken ct) =>
        Run(path, password, ct, pdf => (IReadOnlyList<(double, double)>)Conversion.GetPageSizes(pdf, password)
            .Select(s => ((double)s.Width, (double)s.Height)).ToList());

    public Task<Bitmap32> RenderAsync(string path, string? password, int pageIndex, int widthPx, CancellationToken ct) =>
        Run(path, password, ct, pdf => { using var b = Render(pdf, password, pageIndex, widthPx); return new Bitmap32(b.Width, b.Height, b.Bytes); });

    public Task<byte[]> RenderPngAsync(string path, string? password, int pageIndex, int widthPx, CancellationToken ct) =>
        Run(path, password, ct, pdf => { using var b = Render(pdf, password, pageIndex, widthPx); return b.Encode(SKEncodedImageFormat.Png, 100).ToArray(); });

    public void Invalidate(string path) { lock (_files) _files.Remove(Path.GetFullPath(path)); }

    /// <summary>
    /// The page comes out widthPx pixels wide, with its height set by the aspect ratio, annotations
    /// drawn, on white.
    /// </summary>
    static SKBitmap Render(byte[] pdf, string? password, int page, int widthPx) =>
        Conversion.ToImage(pdf, page, password, new RenderOptions(Width: widthPx, WithAspectRatio: true, WithAnnotations: true, BackgroundColor: SKColors.White));

    /// <summary>Runs work on the file's bytes off the UI thread, turning PDFium's errors into the engine's.</summary>
    Task<T> Run<T>(string path, string? password, CancellationToken ct, Func<byte[], T> work) => Task.Run(() =>
    {
        var full = Path.GetFullPath(path);
        byte[] pdf;
        // The lock also covers the read, so two calls for a new file read it only once.
        lock (_files) if (!_files.TryGetValue(full, out pdf!)) _files[full] = pdf = File.ReadAllBytes(full);
        // password != null passes on whether any password was given at all.
        try { return work(pdf); }
        catch (PdfPasswordProtectedException) { throw new PdfPasswordException(path, password != null); }
        catch (PdfException ex) { throw new PdfUnreadableException(path, ex); }
    }, ct);
}
