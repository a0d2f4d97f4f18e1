namespace Calvefen.Engine;

/// <summary>
/// A text stamp's option record. <see cref="Template"/> is the raw text before
/// token replacement; <see cref="Position"/> is the anchor on the page;
/// <see cref="FontSize"/>, <c>Bold</c> and <c>Color</c> style the text;
/// <see cref="Margin"/> is the distance in points from the anchored edge.
/// </summary>
public sealed record TextStampOptions
{
    public string Template { get; init; } = "{page}";

    public Anchor Position { get; init; } = Anchor.BottomCenter;

    public double FontSize { get; init; } = 11;

    public bool Bold { get; init; }

    /// <summary>
    /// Packed as 0xAARRGGBB like RectMark.Fill, so the leading FF makes the default fully opaque.
    /// </summary>
    public uint Color { get; init; } = 0xFF2B2B2B;

    public double Margin { get; init; } = 28;

    /// <summary>
    /// The number given to the first stamped page.
    /// </summary>
    public int StartNumber { get; init; } = 1;

    /// <summary>
    /// Left null when not set, since it has no initializer; any code reading it must handle that
    /// case.
    /// </summary>
    public IReadOnlyCollection<int> Pages { get; init; }

    public string FileName { get; init; } = "";

    public string Date { get; init; } = "";
}
