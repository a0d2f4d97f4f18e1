using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;

namespace Calvefen.Engine;

/// <summary>
/// Which operations a reader still allows on a protected file.
/// </summary>
public sealed record Permissions(
    bool Print = true,
    bool Copy = true,
    bool Edit = true,
    bool Comment = true);

/// <summary>Password access control, end to end.</summary>
public static class Security
{
    /// <summary>
    /// Encrypt with AES-256 (PDF2.0).  An empty <paramref name="openPassword"/>
    /// still applies the permission restrictions: readers open the file but
    /// honour the rights.  A random owner password is generated when none is
    /// given so that the user can never silently lift the restrictions.
    /// </summary>
    public static void Protect(string file, string output,
        string openPassword, string? ownerPassword, Permissions rights,
        PasswordBook? passwords = null)
    {
        using var doc = PdfIn.Modify(file, passwords);
        OutputPath.Save(doc, output, d =>
        {
            PdfSecuritySettings s = d.SecuritySettings;
            s.UserPassword  = openPassword ?? "";
            // Without a known owner password the restrictions below cannot be lifted by the user.
            s.OwnerPassword = string.IsNullOrEmpty(ownerPassword)
                ? RandomPassword() : ownerPassword;
            s.PermitPrint             = rights.Print;
            s.PermitFullQualityPrint  = rights.Print;
            s.PermitExtractContent    = rights.Copy;
            s.PermitModifyDocument    = rights.Edit;
            s.PermitAssembleDocument  = rights.Edit;
            // Form filling stays allowed if either editing or commenting is granted.
            s.PermitFormsFill         = rights.Edit || rights.Comment;
            s.PermitAnnotations       = rights.Comment;
            // Called last so the AES-256 handler is set after the passwords and rights above.
            d.SecurityHandler.SetEncryptionToV5();
        });
    }

    /// <summary>Remove every password and restriction (the file must already be
    /// openable with the rights it grants).</summary>
    public static void Unlock(string file, string output, PasswordBook? passwords = null)
    {
        using var doc = PdfIn.Modify(file, passwords);
        // The file must already open with the supplied passwords; only then can encryption be
        // stripped.
        doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        OutputPath.Save(doc, output, null);
    }

    /// <summary>True when the file demands a password to open.</summary>
    public static bool NeedsPassword(string file)
    {
        // Only a password failure means "needs a password"; any other read error reports false.
        try { using var _ = PdfIn.Import(file, new PasswordBook(), false); return false; }
        catch (PdfPasswordException) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// True when the last 4 KiB or the first 4 KiB of the file contain an
    /// "/Encrypt" entry.
    /// </summary>
    public static bool IsEncrypted(string file)
    {
        try
        {
            using FileStream fs = File.OpenRead(file);
            long len = fs.Length;
            foreach (var offset in new[] { Math.Max(0, len - 4096), 0L })
            {
                fs.Position = offset;
                // Near the end only the tail is read; on files under 4 KiB both passes read the
                // whole file from offset 0.
                var chunk = new byte[(int)Math.Min(4096, len - offset)];
                int n = fs.Read(chunk, 0, chunk.Length);
                // Latin-1 maps each byte to one char, so arbitrary binary data never breaks the
                // ordinal search.
                if (System.Text.Encoding.Latin1.GetString(chunk, 0, n).Contains("/Encrypt", StringComparison.Ordinal)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// 24 random bytes give a 32-character base64 string with no padding.
    /// </summary>
    private static string RandomPassword()
    {
        Span<byte> bytes = stackalloc byte[24];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }
}
