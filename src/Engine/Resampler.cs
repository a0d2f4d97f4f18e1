/*
 * Resizes a Bitmap32, using coverage-weighted averaging when both axes shrink and bilinear
 * interpolation when either axis grows. Resize clamps the target size to at least 1 and returns
 * the same source instance when the size is unchanged; otherwise it builds a new buffer. Both
 * paths fill output rows in parallel, and each row writes only its own bytes.
 */
namespace Calvefen.Engine;

/// <summary>
/// Image resampling: area-averaged downscaling and bilinear upscaling.
/// </summary>
public static class Resampler
{
    public static Bitmap32 Resize(Bitmap32 src, int width, int height)
    {
        // Clamping zero or negative sizes to 1 keeps buffer sizes and scale divisions valid.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width == src.Width && height == src.Height)
        {
            return src;
        }
        // If any axis grows, the whole resize goes to Bilinear, so 100x100 to 200x50 is
        // interpolated on both axes rather than averaged.
        if (width > src.Width || height > src.Height)
        {
            return Bilinear(src, width, height);
        }
        return Shrink(src, width, height);
    }

    /// <summary>
    /// Area-weighted downscale. For each output pixel it walks the source rows and
    /// columns its footprint covers and accumulates coverage-weighted,
    /// alpha-premultiplied colour values, then divides the colour back out by the
    /// accumulated alpha and stores the average alpha.
    /// </summary>
    private static Bitmap32 Shrink(Bitmap32 s, int w, int h)
    {
        var dst = new byte[w * h * 4];
        // Each output pixel covers xScale by yScale source pixels; shrinking a width of 10 to 4
        // gives 2.5, so output x=1 spans source 2.5 to 5.0.
        var xScale = s.Width / (double)w;
        var yScale = s.Height / (double)h;
        var src = s.Pixels;
        Parallel.For(0, h, y =>
        {
            var yStart = y * yScale;
            var yStop = yStart + yScale;
            for (var x = 0; x < w; x++)
            {
                var xStart = x * xScale;
                var xStop = xStart + xScale;
                double sumB = 0, sumG = 0, sumR = 0, sumA = 0, area = 0;
                for (var sy = (int)yStart; sy < Math.Min(s.Height, (int)Math.Ceiling(yStop)); sy++)
                {
                    // The overlap is the part of row sy that lies inside the footprint; for the
                    // span 2.5–5.0, row 2 adds 0.5 and rows 3 and 4 each add 1.
                    var yOverlap = Math.Min(yStop, sy + 1) - Math.Max(yStart, sy);
                    if (yOverlap <= 0)
                    {
                        continue;
                    }
                    var row = sy * s.Width;
                    for (var sx = (int)xStart; sx < Math.Min(s.Width, (int)Math.Ceiling(xStop)); sx++)
                    {
                        var xOverlap = Math.Min(xStop, sx + 1) - Math.Max(xStart, sx);
                        if (xOverlap <= 0)
                        {
                            continue;
                        }
                        var f = xOverlap * yOverlap;
                        var idx = (row + sx) * 4;
                        // Weighting colour by alpha as well as coverage keeps the colour of
                        // transparent pixels out of the average.
                        var a = src[idx + 3] * f;
                        sumB += src[idx] * a;
                        sumG += src[idx + 1] * a;
                        sumR += src[idx + 2] * a;
                        sumA += a;
                        area += f;
                    }
                }
                var di = (y * w + x) * 4;
                // Dividing by summed alpha undoes the alpha weighting for colour, while alpha
                // itself is averaged over the covered area; a fully transparent footprint leaves
                // colour and alpha at 0.
                if (sumA > 0)
                {
                    dst[di] = (byte)Math.Round(sumB / sumA);
                    dst[di + 1] = (byte)Math.Round(sumG / sumA);
                    dst[di + 2] = (byte)Math.Round(sumR / sumA);
                    dst[di + 3] = (byte)Math.Round(sumA / area);
                }
                else
                {
                    dst[di + 3] = area > 0 ? (byte)Math.Round(sumA / area) : (byte)0;
                }
            }
        });
        return new Bitmap32(w, h, dst);
    }

    private static Bitmap32 Bilinear(Bitmap32 s, int w, int h)
    {
        var dst = new byte[w * h * 4];
        var src = s.Pixels;
        // Endpoints map onto endpoints, so a width of 3 scaled to 5 steps by 0.5; Math.Max avoids
        // dividing by zero when w is 1.
        var xScale = (double)(s.Width - 1) / Math.Max(1, w - 1);
        var yScale = (double)(s.Height - 1) / Math.Max(1, h - 1);
        Parallel.For(0, h, y =>
        {
            var fy = y * yScale;
            var y0 = (int)fy;
            // Clamping the neighbour keeps the last row in range, and its weight is 0 there.
            var y1 = Math.Min(s.Height - 1, y0 + 1);
            var wy = fy - y0;
            for (var x = 0; x < w; x++)
            {
                var fx = x * xScale;
                var x0 = (int)fx;
                var x1 = Math.Min(s.Width - 1, x0 + 1);
                var wx = fx - x0;
                var i00 = (y0 * s.Width + x0) * 4;
                var i10 = (y0 * s.Width + x1) * 4;
                var i01 = (y1 * s.Width + x0) * 4;
                var i11 = (y1 * s.Width + x1) * 4;
                var o = (y * w + x) * 4;
                // Every channel, alpha included, is interpolated separately with no alpha
                // weighting, unlike Shrink.
                for (var k = 0; k < 4; k++)
                {
                    var top = src[i00 + k] + (src[i10 + k] - src[i00 + k]) * wx;
                    var bottom = src[i01 + k] + (src[i11 + k] - src[i01 + k]) * wx;
                    dst[o + k] = (byte)Math.Round(top + (bottom - top) * wy);
                }
            }
        });
        return new Bitmap32(w, h, dst);
    }
}
