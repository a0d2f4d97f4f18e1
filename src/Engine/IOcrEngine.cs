namespace Calvefen.Engine;

/// <summary>Text recognition behind a common contract.</summary>
public interface IOcrEngine
{
    IReadOnlyList<string> Languages { get; }

    /// <summary>Largest image side the engine accepts.</summary>
    int MaxDimension { get; }

    /// <summary>
    /// Callers should keep the image within MaxDimension on both sides.
    /// </summary>
    Task<IReadOnlyList<OcrLine>> RecognizeAsync(Bitmap32 image, string language, CancellationToken ct);
}
