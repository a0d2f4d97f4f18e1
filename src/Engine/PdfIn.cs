using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Calvefen.Engine;

/// <summary>Opens PDFs with PDFsharp, using the password book's password for the file.</summary>
public static class PdfIn
{
    /// <summary>
    /// Opens a file to change and save it. PDFsharp changes an encrypted file only with its owner password;
    /// with the user password (or none, for restrictions only) the pages and info go into a new document.
    /// </summary>
    public static PdfDocument Modify(string file, PasswordBook? passwords = null)
    {
        passwords ??= PasswordBook.Session;
        try { return Open(file, PdfDocumentOpenMode.Modify, passwords); }
        catch (PdfPasswordException)
        {
            using var src = Import(file, passwords, false);
            var doc = new PdfDocument();
            foreach (var page in src.Pages) doc.AddPage(page);
            (doc.Info.Title, doc.Info.Author, doc.Info.Subject, doc.Info.Keywords) = (src.Info.Title, src.Info.Author, src.Info.Subject, src.Info.Keywords);
            return doc;
        }
    }

    /// <summary>Opens a file to copy its pages; with sessionFallback, a book without the file's password lends the session's.</summary>
    public static PdfDocument Import(string file, PasswordBook? passwords = null, bool sessionFallback = true)
    {
        var book = passwords ?? PasswordBook.Session;
        return Open(file, PdfDocumentOpenMode.Import, sessionFallback && book.Get(file) == null ? PasswordBook.Session : book);
    }

    static PdfDocument Open(string file, PdfDocumentOpenMode mode, PasswordBook book)
    {
        var pw = book.Get(file);
        bool asked = false;
        try
        {
            // The provider is asked again while a password is refused; aborting makes Open return null.
            return PdfReader.Open(file, mode, args =>
            {
                if (asked || pw == null) args.Abort = true;
                else args.Password = pw;
                asked = true;
            }) ?? throw new PdfPasswordException(file, pw != null);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException and not PdfPasswordException)
        {
            throw new PdfUnreadableException(file, ex);
        }
    }
}

/// <summary>Writes a finished document.</summary>
public static class OutputPath
{
    /// <summary>
    /// Runs before on the document, sets the creator and writes through a temporary file in the output's
    /// folder, so the output may be the file the document was read from.
    /// </summary>
    public static void Save(PdfDocument doc, string output, Action<PdfDocument>? before)
    {
        before?.Invoke(doc);
        doc.Info.Creator = PdfOps.Creator;
        var dir = Path.GetDirectoryName(Path.GetFullPath(output))!;
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, $".{Guid.NewGuid():N}.tmp");
        try
        {
            doc.Save(temp);
            File.Move(temp, output, true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>A path in folder named name+extension that no file holds yet ("name (2).pdf" and on).</summary>
    public static string Unique(string folder, string name, string extension)
    {
        var path = Path.Combine(folder, name + extension);
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}){extension}");
        return path;
    }
}
