namespace Calvefen.Engine;

/// <summary>
/// Process-wide registry of the platform services the engine uses.
/// </summary>
public static class EnginePlatform
{
    public static IImageCodec? Codec { get; set; }

    public static ITextRasterizer? Text { get; set; }
    public static IPageRenderer? Renderer { get; set; }
    public static IOcrEngine? Ocr { get; set; }
    /// <summary>
    /// Throws rather than returning null so callers fail early when no codec was registered.
    /// </summary>
    internal static IImageCodec RequireCodec
    {
        get => Codec ?? throw new InvalidOperationException("No image codec on this platform.");
    }
}
