/*
 * Stores freehand strokes as point lists and computes their bounding box, padded by half the
 * stroke thickness on every side.
 */
namespace Calvefen.Engine;

/// <summary>
/// A freehand scribble in page coordinates (origin bottom-left), one or more
/// polylines.
/// </summary>
public sealed class Ink
{
    public List<List<(double X, double Y)>> Strokes { get; init; } = [];
    public double Thickness { get; init; } = 2.6;

    /// <summary>
    /// Also true when there are no strokes at all.
    /// </summary>
    public bool IsEmpty => Strokes.All(s => s.Count == 0);

    public (double X, double Bottom, double Width, double Height) Bounds()
    {
        var pts = Strokes.SelectMany(s => s).ToList();
        if (pts.Count == 0) return (0, 0, 1, 1);
        double half = Thickness / 2;
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        double maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
        // For X from 10 to 20 with thickness 2.6, this gives left 8.7 and width 12.6; each size is
        // at least 1.
        return (minX - half, minY - half,
                Math.Max(1, maxX - minX + Thickness), Math.Max(1, maxY - minY + Thickness));
    }
}
