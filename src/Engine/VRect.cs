namespace Calvefen.Engine;

/// <summary>A rectangle in points: left, top (or bottom, in page space), width and height.</summary>
public readonly record struct VRect(double X, double Y, double Width, double Height);
