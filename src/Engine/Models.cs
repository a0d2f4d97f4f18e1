using System.Text.Json.Serialization;

namespace Calvefen.Engine;

/// <summary>Page size choice for new pages.</summary>
public enum Paper
{
    A4,
    Letter,
    /// <summary>Page size follows the image.</summary>
    Fit
}

/// <summary>9-point choice for watermarks and page numbers.</summary>
public enum Anchor
{
    TopLeft, TopCenter, TopRight,
    MiddleLeft, Center, MiddleRight,
    BottomLeft, BottomCenter, BottomRight
}

/// <summary>Target size for Compress to PDF.</summary>
public enum CompressLevel
{
    /// <summary>
    /// Explicit values keep the numbers stable if they are stored or compared.
    /// </summary>
    Light = 0,
    Balanced = 1,
    Strong = 2
}

/// <summary>Format for page/PDF image export.</summary>
public enum PictureFormat
{
    Jpeg,
    Png
}
