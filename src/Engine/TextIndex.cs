/*
 * Opens PDFs through PdfPig with any password remembered for the file, and turns failures into
 * PdfPasswordException or PdfUnreadableException. Reads a page either as word boxes with Y
 * measured from the top, or as plain text; each read falls back to a simpler extractor if the
 * richer one throws. Search works on PageText lists from ReadPage and matches in Fold's
 * lower-case, diacritic-free form, so query and words must both go through Fold. Page indices are
 * zero-based here and shifted by one for PdfPig's GetPage.
 */
using System.Globalization;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Calvefen.Engine;

public static class TextIndex
{
    /// <summary>Opens with the remembered password, if any.</summary>
    public static PdfDocument Open(string file, PasswordBook? passwords = null)
    {
        // Without an explicit book, the shared PasswordBook.Session is consulted.
        passwords ??= PasswordBook.Session;
        var pw = passwords.Get(file);
        try
        {
            // Lenient parsing and skipping missing fonts let damaged files open instead of
            // throwing.
            var options = new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true };
            if (pw is not null) options.Password = pw;
            return PdfDocument.Open(file, options);
        }
        catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                                   || ex.GetType().Name.Contains("Password", StringComparison.Ordinal))
        {
            // The filter checks both the message and the type name. hadPassword records whether a
            // remembered password was supplied, so a wrong password can be told apart from a
            // missing one.
            throw new PdfPasswordException(file, hadPassword: pw is not null);
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not UnauthorizedAccessException
                                   and not IOException)
        {
            // File-system errors pass through unchanged; any other parse failure is wrapped as
            // unreadable.
            throw new PdfUnreadableException(file, ex);
        }
    }

    /// <summary>Words with Y measured from the top.</summary>
    public static PageText ReadPage(PdfDocument doc, int index)
    {
        // PdfPig pages are one-based.
        var page = doc.GetPage(index + 1);
        double h = page.Height;
        var words = new List<WordBox>();
        IEnumerable<Word> ws;
        try { ws = page.GetWords(NearestNeighbourWordExtractor.Instance); }
        catch { ws = page.GetWords(); }
        foreach (var w in ws)
        {
            string t = w.Text;
            if (string.IsNullOrWhiteSpace(t)) continue;
            var bb = w.BoundingBox;
            // PDF Y grows upward, so top = h - bb.Top flips it; on an 842-high page a word whose
            // top is at 800 gets Y 42. Negative sizes are clamped to zero.
            words.Add(new WordBox(t, new VRect(bb.Left, h - bb.Top, Math.Max(0, bb.Right - bb.Left), Math.Max(0, bb.Top - bb.Bottom))));
        }
        return new PageText { Index = index, Width = page.Width, Height = page.Height, Words = words, Letters = page.Letters.Count };
    }

    public static string PageTextOf(PdfDocument doc, int index)
    {
        var page = doc.GetPage(index + 1);
        try { return ContentOrderTextExtractor.GetText(page, false).Trim(); }
        catch { return string.Join(" ", page.GetWords().Select(w => w.Text)); }
    }

    /// <summary>Plain text of the selected pages (null = all). A page with no
    /// text layer gets <paramref name="noTextNote"/>.</summary>
    public static string ExtractText(string file, IReadOnlyList<int>? pages, string noTextNote,
        PasswordBook? passwords = null, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        using var doc = Open(file, passwords);
        // Null selects every page, 0 to NumberOfPages - 1.
        var sel = pages ?? Enumerable.Range(0, doc.NumberOfPages).ToList();
        var sb = new StringBuilder();
        for (int i = 0; i < sel.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            int p = sel[i];
            // Out-of-range indices are skipped silently, with no separator and no progress report.
            if (p < 0 || p >= doc.NumberOfPages) continue;
            var page = doc.GetPage(p + 1);
            string t;
            try { t = ContentOrderTextExtractor.GetText(page, false); }
            catch { t = string.Join(" ", page.GetWords().Select(w => w.Text)); }
            if (sb.Length > 0) sb.Append("\r\n\r\n");
            // CRLF is first collapsed to LF so existing CRLF is not doubled, then every LF becomes
            // CRLF. A whitespace-only page gets the note.
            sb.Append(string.IsNullOrWhiteSpace(t) ? noTextNote : t.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd());
            // Fraction of the selection done, e.g. the 3rd of 4 pages reports 0.75.
            progress?.Report((i + 1.0) / sel.Count);
        }
        return sb.ToString();
    }

    /// <summary>Whole-document, diacritic/case-insensitive search.</summary>
    public static List<SearchHit> Search(IReadOnlyList<PageText> pages, string query, int max = 2000)
    {
        var hits = new List<SearchHit>();
        // An empty or whitespace query yields no hits.
        string q = Fold(query.Trim());
        if (q.Length == 0) return hits;
        foreach (var p in pages)
        {
            // Match in folded space, but remember which source word each folded
            // character came from, so the highlight is exact.
            var sb = new StringBuilder();
            var owner = new List<int>();
            for (int i = 0; i < p.Words.Count; i++)
            {
                // Separator spaces are owned by -1, so they never add a word to a hit.
                if (sb.Length > 0) { sb.Append(' '); owner.Add(-1); }
                string f = Fold(p.Words[i].Text);
                sb.Append(f);
                for (int k = 0; k < f.Length; k++) owner.Add(i);
            }
            string hay = sb.ToString();
            int at = hay.IndexOf(q, StringComparison.Ordinal);
            while (at >= 0)
            {
                var set = new SortedSet<int>();
                // Collects the distinct words any matched character came from. Folding can
                // lengthen a word (a ligature becomes two letters), which is why ownership is
                // tracked per folded character.
                for (int j = at; j < at + q.Length && j < owner.Count; j++)
                    if (owner[j] >= 0) set.Add(owner[j]);
                if (set.Count > 0)
                {
                    var boxes = set.Select(i => p.Words[i].Box).ToList();
                    // Context runs up to four words either side, e.g. a match on words 2–3 shows
                    // words 0 to 7, clamped to the page.
                    int b0 = Math.Max(0, set.Min - 4), b1 = Math.Min(p.Words.Count - 1, set.Max + 4);
                    string ctx = string.Join(" ", Enumerable.Range(b0, b1 - b0 + 1).Select(i => p.Words[i].Text));
                    hits.Add(new SearchHit(p.Index, boxes, ctx));
                    // The cap counts hits across all pages, not per page.
                    if (hits.Count >= max) return hits;
                }
                // The next search starts after the whole match, so overlapping matches are not
                // reported: "aa" in "aaa" gives one hit.
                at = hay.IndexOf(q, at + Math.Max(1, q.Length), StringComparison.Ordinal);
            }
        }
        return hits;
    }

    /// <summary>Lower-cases and strips diacritics (and expands the ﬁ/ﬂ/ﬀ ligatures).</summary>
    public static string Fold(string s)
    {
        // Ligatures are expanded before normalizing, since FormD leaves them as single characters.
        string t = s.Replace("\ufb01", "fi").Replace("\ufb02", "fl").Replace("\ufb00", "ff");
        // FormD splits accented letters into base plus combining mark and the marks are dropped,
        // so "É" becomes "e"; FormC then recomposes what remains.
        string d = t.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char ch in d)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (cat == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
