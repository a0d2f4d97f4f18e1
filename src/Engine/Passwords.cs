namespace Calvefen.Engine;

/// <summary>Passwords the user gave, per full path.</summary>
public sealed class PasswordBook
{
    readonly Dictionary<string, string> _byPath = new();

    /// <summary>The book the whole app shares while it runs.</summary>
    public static PasswordBook Session { get; } = new();

    public string? Get(string file) { lock (_byPath) return _byPath.GetValueOrDefault(Path.GetFullPath(file)); }

    public void Set(string file, string password) { lock (_byPath) _byPath[Path.GetFullPath(file)] = password; }
}

/// <summary>The file needs a password; hadPassword tells whether a known one was tried and refused.</summary>
public sealed class PdfPasswordException(string file, bool hadPassword)
    : Exception($"{Path.GetFileName(file)} needs a password.")
{
    public string File { get; } = file;
    public bool HadPassword { get; } = hadPassword;
}

/// <summary>The file is not a PDF that can be read.</summary>
public sealed class PdfUnreadableException(string file, Exception inner)
    : Exception($"{Path.GetFileName(file)} can't be read: {inner.Message}", inner)
{
    public string File { get; } = file;
}
