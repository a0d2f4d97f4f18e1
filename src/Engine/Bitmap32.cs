namespace Calvefen.Engine;

/// <summary>
/// A decoded raster: width * height * 4 bytes in B,G,R,A order.
/// </summary>
public sealed class Bitmap32
{
    /// <summary>
    /// The buffer is stored as given, not copied or checked against width * height * 4.
    /// </summary>
    public Bitmap32(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Pixels = bgra;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    /// <summary>
    /// Whether any pixel has an alpha value other than fully opaque.
    /// </summary>
    public bool HasAlpha()
    {
        // Index 3 is the first alpha byte; stepping by 4 visits only alpha bytes.
        for (var i = 3; i < Pixels.Length; i += 4)
        {
            if (Pixels[i] != 255)
            {
                return true;
            }
        }
        return false;
    }
}
