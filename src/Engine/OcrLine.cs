namespace Calvefen.Engine;

/// <summary>One recognised word and its bounding box.</summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>One recognised line of text.</summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words);
