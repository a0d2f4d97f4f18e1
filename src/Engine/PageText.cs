namespace Calvefen.Engine;

/// <summary>One extracted word with its bounding box in view space (origin top-left).</summary>
public sealed record WordBox(string Text, VRect Box);

/// <summary>
/// Extracted text for one page. Boxes are in view space: origin at the page's
/// top-left corner, y growing downward, in points.
/// </summary>
public sealed class PageText
{
    public int Index { get; init; }

    /// <summary>View-space width of the page in points (respects CropBox rotation/offset).</summary>
    public double Width { get; init; }

    /// <summary>View-space height of the page in points.</summary>
    public double Height { get; init; }

    /// <summary>
    /// Never null when left unset; defaults to an empty list.
    /// </summary>
    public IReadOnlyList<WordBox> Words { get; init; } = Array.Empty<WordBox>();

    /// <summary>Character count of extracted text (drives the scanned-page hint).</summary>
    public int Letters { get; init; }

    /// <summary>
    /// Fewer than 8 letters marks the page as a likely scan, so 7 counts as image-only and 8 does
    /// not; an empty or zero-letter page is always image-only.
    /// </summary>
    public bool IsImageOnly => Letters < 8;
}
