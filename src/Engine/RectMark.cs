namespace Calvefen.Engine;

/// <summary>
/// A solid rectangle mark drawn as a filled shape over a page area. Carries no
/// text of its own; <see cref="Fill"/> is an ARGB color packed into a uint in
/// <c>0xAARRGGBB</c> form.
/// </summary>
public sealed record RectMark(
    int PageIndex,
    VRect Box,
    uint Fill) : PageMark(PageIndex, Box);
