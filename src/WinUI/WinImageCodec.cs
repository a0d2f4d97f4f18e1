/*
 * Turns encoded images into Bitmap32 buffers of B,G,R,A bytes and back, with SkiaSharp doing the
 * decoding and encoding. Decode asks Skia for exactly that pixel layout and, when the file carries
 * an EXIF orientation, redraws the pixels upright through Orient. The encoders copy a Bitmap32's
 * bytes into a new Skia bitmap with ToSkia. Resizing is passed on to Resampler.
 */
using System.Runtime.InteropServices;
using Calvefen.Engine;
using SkiaSharp;

namespace Calvefen.WinUI;

/// <summary>Image decoding and encoding on SkiaSharp; pixels are B,G,R,A, not premultiplied.</summary>
public sealed class WinImageCodec : IImageCodec
{
    public Bitmap32 Decode(byte[] data, bool applyOrientation = true)
    {
        using var codec = SKCodec.Create(new MemoryStream(data)) ?? throw new InvalidDataException("Not an image this codec reads.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var raw = SKBitmap.Decode(codec, info);
        // The Bitmap32 is built from raw.Bytes while raw is still alive. With orientation off, or
        // with the image already upright, the stored pixels are returned as they are.
        if (!applyOrientation || codec.EncodedOrigin == SKEncodedOrigin.TopLeft) return new Bitmap32(raw.Width, raw.Height, raw.Bytes);
        using var shown = Orient(raw, codec.EncodedOrigin);
        return new Bitmap32(shown.Width, shown.Height, shown.Bytes);
    }

    /// <summary>Alpha is laid over white first, as JPEG has none.</summary>
    public byte[] EncodeJpeg(Bitmap32 image, int quality, bool grayscale = false)
    {
        var src = image.Pixels;
        int n = image.Width * image.Height;
        var px = new byte[grayscale ? n : n * 4];
        for (int i = 0; i < n; i++)
        {
            int a = src[i * 4 + 3];
            // Lays a channel over white. With a = 128 a black channel (0) gives (0 + 255 × 127) /
            // 255 = 127, and with a = 255 any channel comes out unchanged.
            int Over(int c) => (c * a + 255 * (255 - a)) / 255;
            int b = Over(src[i * 4]), g = Over(src[i * 4 + 1]), r = Over(src[i * 4 + 2]);
            // Luma weights of 0.299, 0.587 and 0.114, kept in thousandths; r = g = b = 100 gives
            // (29900 + 58700 + 11400) / 1000 = 100.
            if (grayscale) px[i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
            else (px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]) = ((byte)b, (byte)g, (byte)r, 255);
        }
        using var bmp = ToSkia(image.Width, image.Height, px, grayscale ? SKColorType.Gray8 : SKColorType.Bgra8888, SKAlphaType.Opaque);
        return bmp.Encode(SKEncodedImageFormat.Jpeg, quality).ToArray();
    }

    public byte[] EncodePng(Bitmap32 image)
    {
        using var bmp = ToSkia(image.Width, image.Height, image.Pixels, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    public Bitmap32 Resize(Bitmap32 image, int width, int height) => Resampler.Resize(image, width, height);

    static SKBitmap ToSkia(int w, int h, byte[] px, SKColorType type, SKAlphaType alpha)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, type, alpha));
        // Copies px.Length bytes from the start of the pixel memory, so px must be laid out row
        // after row in the given colour type's pixel size.
        Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        return bmp;
    }

    /// <summary>Turns and mirrors the pixels as the stored EXIF orientation says.</summary>
    static SKBitmap Orient(SKBitmap src, SKEncodedOrigin origin)
    {
        // LeftTop and the origins after it (EXIF 5 to 8) turn the image by a quarter, so the
        // output swaps width and height.
        bool swap = origin >= SKEncodedOrigin.LeftTop;
        var dst = new SKBitmap(new SKImageInfo(swap ? src.Height : src.Width, swap ? src.Width : src.Height, src.ColorType, src.AlphaType));
        float w = dst.Width, h = dst.Height;
        // Maps a source pixel to its place in the upright image.
        var m = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, w, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, w, -1, 0, h, 0, 0, 1),
            _ => new SKMatrix(0, 1, 0, -1, 0, h, 0, 0, 1),
        };
        using var canvas = new SKCanvas(dst);
        // For RightTop on a 4000 × 3000 source, the output is 3000 wide and the matrix sends (x,
        // y) to (3000 − y, x), so the source's top-left corner lands at the top right: a quarter
        // turn clockwise. The default branch is LeftBottom, because TopLeft never reaches Orient.
        canvas.SetMatrix(m);
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }
}
