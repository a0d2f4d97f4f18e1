namespace Calvefen.Engine;

/// <summary>One markup the user laid on a page.  Everything is geometry in
/// page space, so the model is pure data, testable without a UI or a PDF.</summary>
public abstract record PageMark(int PageIndex, VRect Box);
/// <summary>
/// Box is held alongside the ink, which carries its own bounds.
/// </summary>
public sealed record InkMark(int PageIndex, VRect Box, Ink Ink, uint Color) : PageMark(PageIndex, Box);
public sealed record TextMark(
    int PageIndex, VRect Box, string Text, double FontSize, uint Color,
    bool Bold = false, string Family = "Sans") : PageMark(PageIndex, Box);
/// <summary>
/// The image is kept as raw bytes; the record compares the array by reference, not content.
/// </summary>
public sealed record ImageMark(int PageIndex, VRect Box, byte[] Image) : PageMark(PageIndex, Box);
public sealed record CheckMark(int PageIndex, VRect Box, bool Cross, uint Color) : PageMark(PageIndex, Box);
