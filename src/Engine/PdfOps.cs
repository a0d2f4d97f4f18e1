/*
 * Runs the app's PDF tools. Most operations open the source through PdfIn and write through
 * OutputPath.Save, which also sets Creator. Import copies pages into a new document (merge, split,
 * organize), while Modify draws onto or changes the file's own pages (compress, stamp, marks, OCR,
 * info). ExportImagesAsync and OcrAsync render pages through EnginePlatform.Renderer with the
 * session's password, and image work goes through EnginePlatform.RequireCodec. The longer loops
 * check the token before each item and report progress from 0 to 1.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Calvefen.Engine;

/// <summary>The document operations the tools run. Page indexes are zero-based.</summary>
public static class PdfOps
{
    /// <summary>Written as the creator of every saved file.</summary>
    public static string Creator { get; set; } = "";

    /// <summary>The files' pages, in list order, into one PDF.</summary>
    public static void Merge(IReadOnlyList<string> files, string output, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var doc = new PdfDocument();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Each source is disposed once its pages have been added to doc. Progress after each
            // file is (i+1)/Count, so three files report 1/3, 2/3 and 1.
            using var src = PdfIn.Import(files[i]);
            foreach (var page in src.Pages) doc.AddPage(page);
            progress?.Report((i + 1.0) / files.Count);
        }
        // Saving comes only after the loop, so a cancelled merge writes nothing.
        OutputPath.Save(doc, output, null);
    }

    /// <summary>Reads "1-3, 5" into zero-based inclusive ranges; null when a part is not a range within 1..count.</summary>
    public static List<(int From, int To)>? ParseRanges(string text, int count)
    {
        var ranges = new List<(int, int)>();
        // Empty entries are dropped, so "1,,3" reads as "1,3". A text of only commas or blanks
        // yields no ranges and so null.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            int from, to;
            // A lone number is a one-page range. "-3" and "3-" split into an empty end that fails
            // to parse, giving null.
            if (ends.Length == 1 && int.TryParse(ends[0], out from)) to = from;
            else if (ends.Length != 2 || !int.TryParse(ends[0], out from) || !int.TryParse(ends[1], out to)) return null;
            // Example: "1-3, 5" with count 5 gives (0,2) and (4,4). "3-1" is null because to <
            // from. Overlapping or repeated ranges are kept as given.
            if (from < 1 || to < from || to > count) return null;
            ranges.Add((from - 1, to - 1));
        }
        return ranges.Count > 0 ? ranges : null;
    }

    /// <summary>One file per range in folder: name_3.pdf for one page, name_1-3.pdf for more.</summary>
    public static List<string> Split(string file, IReadOnlyList<(int From, int To)> ranges, string folder, string name,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var src = PdfIn.Import(file);
        var outputs = new List<string>();
        foreach (var (from, to) in ranges)
        {
            ct.ThrowIfCancellationRequested();
            using var part = new PdfDocument();
            // Ranges are read without checks here, so they must lie within the page count, as
            // ParseRanges ensures.
            for (int p = from; p <= to; p++) part.AddPage(src.Pages[p]);
            // Names use one-based numbers. If the name is taken, Unique adds a suffix, as in
            // "name_1-3 (2).pdf".
            var path = OutputPath.Unique(folder, from == to ? $"{name}_{from + 1}" : $"{name}_{from + 1}-{to + 1}", ".pdf");
            OutputPath.Save(part, path, null);
            outputs.Add(path);
            progress?.Report(outputs.Count / (double)ranges.Count);
        }
        return outputs;
    }

    /// <summary>The pages in the given order, each turned by its extra rotation (a multiple of 90 degrees).</summary>
    public static void Organize(string file, string output, IReadOnlyList<(int Page, int Rotate)> pages)
    {
        using var src = PdfIn.Import(file);
        using var doc = new PdfDocument();
        // A page may be listed more than once or left out; the output holds exactly the listed
        // pages.
        foreach (var (p, turn) in pages)
        {
            var page = doc.AddPage(src.Pages[p]);
            // The double modulo keeps negative turns in 0..359. For example, Rotate 90 with turn
            // -180 gives (-90 % 360 + 360) % 360 = 270.
            page.Rotate = ((page.Rotate + turn) % 360 + 360) % 360;
        }
        OutputPath.Save(doc, output, null);
    }

    /// <summary>Re-encodes the images smaller for the level and compresses the streams; gives the sizes before and after.</summary>
    public static (long Before, long After) Compress(string file, string output, CompressLevel level,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        long before = new FileInfo(file).Length;
        // The level sets the longest side in pixels and the JPEG quality. Any level other than
        // Light or Balanced gets (1000, 40).
        var (side, quality) = level switch { CompressLevel.Light => (2400, 80), CompressLevel.Balanced => (1600, 62), _ => (1000, 40) };
        using var doc = PdfIn.Modify(file);
        // This takes every object in the file that is a dictionary with a stream and /Subtype
        // /Image.
        var images = doc.Internals.GetAllObjects().OfType<PdfDictionary>()
            .Where(d => d.Stream != null && Name(d, "/Subtype") == "/Image").ToList();
        for (int i = 0; i < images.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            Shrink(images[i], side, quality);
            progress?.Report((i + 1.0) / images.Count);
        }
        // Content-stream compression is switched on just before writing.
        OutputPath.Save(doc, output, d => d.Options.CompressContentStreams = true);
        // The size before was read first, so output may be the same path as file.
        return (before, new FileInfo(output).Length);
    }

    /// <summary>
    /// Gives "" when the key is absent or holds something other than a name.
    /// </summary>
    static string Name(PdfDictionary d, string key) => d.Elements[key] is PdfName n ? n.Value : "";

    /// <summary>
    /// An 8-bit RGB or gray image without a mask (JPEG, or Flate-packed samples) becomes a JPEG no larger
    /// than side pixels, when that is smaller than what is stored.
    /// </summary>
    static void Shrink(PdfDictionary image, int side, int quality)
    {
        var e = image.Elements;
        string filter = Name(image, "/Filter"), space = Name(image, "/ColorSpace");
        int w = e.GetInteger("/Width"), h = e.GetInteger("/Height");
        bool gray = space == "/DeviceGray";
        // Masked images, images with decode parameters, depths other than 8 bits, and colour
        // spaces other than DeviceRGB or DeviceGray are left as stored.
        if (e.ContainsKey("/SMask") || e.ContainsKey("/Mask") || e.ContainsKey("/DecodeParms")
            || e.GetInteger("/BitsPerComponent") != 8 || !gray && space != "/DeviceRGB") return;
        var codec = EnginePlatform.RequireCodec;
        Bitmap32 bmp;
        if (filter == "/DCTDecode") bmp = codec.Decode(image.Stream.Value, false);
        else if (filter is "/FlateDecode" or "")
        {
            var raw = image.Stream.UnfilteredValue;
            int n = gray ? 1 : 3;
            // Samples shorter than w*h*n bytes are left untouched rather than read past their end.
            if (raw.Length < w * h * n) return;
            var px = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
                (px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]) = (raw[i * n + n - 1], raw[i * n + n / 2], raw[i * n], 255);
            bmp = new Bitmap32(w, h, px);
        }
        else return;
        // Example: side 1600 on a 4000x3000 image gives 0.4, so 1600x1200. Smaller images keep
        // their size because the scale is capped at 1.
        double scale = Math.Min(1, side / (double)Math.Max(bmp.Width, bmp.Height));
        if (scale < 1) bmp = codec.Resize(bmp, (int)(bmp.Width * scale), (int)(bmp.Height * scale));
        var jpeg = codec.EncodeJpeg(bmp, quality, gray);
        // The image is replaced only if the new JPEG is smaller than the stored stream.
        if (jpeg.Length >= image.Stream.Length) return;
        image.Stream.Value = jpeg;
        // /ColorSpace stays as it was; the gray flag passed to EncodeJpeg keeps the JPEG's
        // channels matching it.
        e.SetName("/Filter", "/DCTDecode");
        e.SetInteger("/Width", bmp.Width);
        e.SetInteger("/Height", bmp.Height);
    }

    /// <summary>One image file per page (name_1.png and on) in folder, rendered at dpi.</summary>
    public static async Task<List<string>> ExportImagesAsync(string file, IReadOnlyList<int> pages, PictureFormat format, int dpi,
        string folder, string name, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var renderer = EnginePlatform.Renderer!;
        var password = PasswordBook.Session.Get(file);
        var sizes = await renderer.PageSizesAsync(file, password, ct);
        var outputs = new List<string>();
        foreach (int p in pages)
        {
            // The target width is page width in points / 72 * dpi. For example, 612 pt at 150 dpi
            // gives 1275 px.
            var bmp = await renderer.RenderAsync(file, password, p, (int)Math.Round(sizes[p].Item1 / 72 * dpi), ct);
            var png = format == PictureFormat.Png;
            var path = OutputPath.Unique(folder, $"{name}_{p + 1}", png ? ".png" : ".jpg");
            await File.WriteAllBytesAsync(path, png ? EnginePlatform.RequireCodec.EncodePng(bmp) : EnginePlatform.RequireCodec.EncodeJpeg(bmp, 90), ct);
            outputs.Add(path);
            progress?.Report(outputs.Count / (double)pages.Count);
        }
        return outputs;
    }

    /// <summary>
    /// Writes the template on the chosen pages (all when Pages is null) at the anchor, Margin points in from
    /// the edges. Tokens: {page} counts from StartNumber over the stamped pages, {total} is the last such
    /// number, {file} and {date} come from the options.
    /// </summary>
    public static void Stamp(string file, string output, TextStampOptions o)
    {
        using var doc = PdfIn.Modify(file);
        // Pages are stamped in document order whatever the order of o.Pages. Indexes outside
        // 0..PageCount-1 are never reached.
        var pages = Enumerable.Range(0, doc.PageCount).Where(i => o.Pages == null || o.Pages.Contains(i)).ToList();
        var font = new XFont("Sans", o.FontSize, o.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        var brush = new XSolidBrush(XColor.FromArgb(o.Color));
        int a = (int)o.Position;
        // The position's number gives the column (a % 3) and row (a / 3). For example, 5 gives
        // alignment 2 (Far) and line alignment 1 (Center).
        var format = new XStringFormat { Alignment = (XStringAlignment)(a % 3), LineAlignment = (XLineAlignment)(a / 3) };
        for (int k = 0; k < pages.Count; k++)
        {
            // Append draws on top of the page's existing content.
            using var g = XGraphics.FromPdfPage(doc.Pages[pages[k]], XGraphicsPdfPageOptions.Append);
            // With StartNumber 1 and four stamped pages, the third stamped page (k=2) reads "3"
            // and {total} reads "4".
            var text = o.Template.Replace("{page}", $"{o.StartNumber + k}").Replace("{total}", $"{o.StartNumber + pages.Count - 1}")
                .Replace("{file}", o.FileName).Replace("{date}", o.Date);
            g.DrawString(text, font, brush, new XRect(o.Margin, o.Margin, g.PageSize.Width - 2 * o.Margin, g.PageSize.Height - 2 * o.Margin), format);
        }
        OutputPath.Save(doc, output, null);
    }

    /// <summary>Draws the marks onto their pages; boxes and ink are in page space (points, origin bottom-left).</summary>
    public static void ApplyMarks(string file, string output, IReadOnlyList<PageMark> marks)
    {
        using var doc = PdfIn.Modify(file);
        // Grouping opens each page's graphics once for all of its marks.
        foreach (var onPage in marks.GroupBy(m => m.PageIndex))
        {
            using var g = XGraphics.FromPdfPage(doc.Pages[onPage.Key], XGraphicsPdfPageOptions.Append);
            double h = g.PageSize.Height;
            foreach (var mark in onPage)
            {
                // This flips from the bottom-left page origin to XGraphics' top-left one: top = h
                // - Y - Height. With h 842, Y 100 and height 50, the top is 692.
                var r = new XRect(mark.Box.X, h - mark.Box.Y - mark.Box.Height, mark.Box.Width, mark.Box.Height);
                switch (mark)
                {
                    case InkMark m:
                        var pen = new XPen(XColor.FromArgb(m.Color), m.Ink.Thickness) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };
                        // Strokes of a single point are skipped, since a line needs two. Every
                        // point is flipped the same way as the box.
                        foreach (var s in m.Ink.Strokes.Where(s => s.Count > 1)) g.DrawLines(pen, s.Select(p => new XPoint(p.X, h - p.Y)).ToArray());
                        break;
                    case TextMark m:
                        g.DrawString(m.Text, new XFont(m.Family, m.FontSize, m.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular),
                            new XSolidBrush(XColor.FromArgb(m.Color)), r, XStringFormats.TopLeft);
                        break;
                    case ImageMark m:
                        using (var image = XImage.FromStream(new MemoryStream(m.Image))) g.DrawImage(image, r);
                        break;
                    case CheckMark m:
                        // The pen is an eighth of the box height, but never thinner than 1.5.
                        var stroke = new XPen(XColor.FromArgb(m.Color), Math.Max(1.5, r.Height / 8)) { LineCap = XLineCap.Round };
                        if (m.Cross) { g.DrawLine(stroke, r.TopLeft, r.BottomRight); g.DrawLine(stroke, r.TopRight, r.BottomLeft); }
                        else g.DrawLines(stroke, [new(r.Left, r.Top + r.Height * 0.55), new(r.Left + r.Width * 0.38, r.Bottom), r.TopRight]);
                        break;
                    case RectMark m:
                        g.DrawRectangle(new XSolidBrush(XColor.FromArgb(m.Fill)), r);
                        break;
                }
            }
        }
        OutputPath.Save(doc, output, null);
    }

    /// <summary>
    /// Renders each page at about 300 dpi (within the engine's largest side), recognizes it and writes the
    /// words back as transparent text over their boxes, so the output can be searched.
    /// </summary>
    public static async Task OcrAsync(string file, string output, string language, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var ocr = EnginePlatform.Ocr!;
        var renderer = EnginePlatform.Renderer!;
        var password = PasswordBook.Session.Get(file);
        var sizes = await renderer.PageSizesAsync(file, password, ct);
        var found = new List<(IReadOnlyList<OcrLine> Lines, double Scale)>();
        for (int p = 0; p < sizes.Count; p++)
        {
            var (w, h) = sizes[p];
            // The scale is the smaller of 300 dpi and the engine's limit on the longer side. On a
            // 612x792 page with MaxDimension 2000, 2000/792 beats 300/72, so the width is about
            // 1545 px.
            var bmp = await renderer.RenderAsync(file, password, p, (int)(w * Math.Min(300 / 72.0, ocr.MaxDimension / Math.Max(w, h))), ct);
            // The stored scale is points per rendered pixel, used later to map word boxes back
            // onto the page.
            found.Add((await ocr.RecognizeAsync(bmp, language, ct), w / bmp.Width));
            // The +1 in the denominator holds back the last share of progress for the writing
            // step.
            progress?.Report((p + 1.0) / (sizes.Count + 1));
        }
        // All pages are recognized before the file is opened to be changed.
        using var doc = PdfIn.Modify(file);
        // Alpha 0 makes the drawn words invisible but still searchable.
        var clear = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
        for (int p = 0; p < found.Count; p++)
        {
            using var g = XGraphics.FromPdfPage(doc.Pages[p], XGraphicsPdfPageOptions.Append);
            double s = found[p].Scale;
            foreach (var word in found[p].Lines.SelectMany(l => l.Words))
                g.DrawString(word.Text, new XFont("Sans", Math.Max(1, word.Height * s)), clear,
                    new XRect(word.X * s, word.Y * s, word.Width * s, word.Height * s), XStringFormats.TopLeft);
        }
        OutputPath.Save(doc, output, null);
    }

    /// <summary>Title, author, subject and keywords, and the first page's size in points.</summary>
    public static (string[] Info, double Width, double Height) ReadInfo(string file)
    {
        using var doc = PdfIn.Import(file);
        var i = doc.Info;
        return ([i.Title, i.Author, i.Subject, i.Keywords], doc.Pages[0].Width.Point, doc.Pages[0].Height.Point);
    }

    public static void WriteInfo(string file, string output, IReadOnlyList<string> info)
    {
        using var doc = PdfIn.Modify(file);
        // info is read in the order title, author, subject, keywords, matching ReadInfo. It is set
        // in before, so it overrides whatever Modify carried over.
        OutputPath.Save(doc, output, d => (d.Info.Title, d.Info.Author, d.Info.Subject, d.Info.Keywords) = (info[0], info[1], info[2], info[3]));
    }
}
