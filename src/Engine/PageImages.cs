namespace Calvefen.Engine;

/// <summary>Page images (PNG) from EnginePlatform.Renderer, cached per path, page and width.</summary>
public static class PageImages
{
    static readonly Dictionary<(string Path, int Page, int Width), byte[]> _cache = new();

    public static async Task<byte[]> PngAsync(string path, int page, int widthPx, CancellationToken ct = default)
    {
        var key = (Path.GetFullPath(path), page, widthPx);
        lock (_cache) if (_cache.TryGetValue(key, out var hit)) return hit;
        var png = await EnginePlatform.Renderer!.RenderPngAsync(path, PasswordBook.Session.Get(path), page, widthPx, ct);
        lock (_cache)
        {
            // A small cache: it starts over once it holds 48 images.
            if (_cache.Count >= 48) _cache.Clear();
            _cache[key] = png;
        }
        return png;
    }

    /// <summary>Drops a path's images (its file or password changed) and tells the renderer.</summary>
    public static void Forget(string path)
    {
        var full = Path.GetFullPath(path);
        lock (_cache) foreach (var k in _cache.Keys.Where(k => k.Path == full).ToList()) _cache.Remove(k);
        EnginePlatform.Renderer?.Invalidate(path);
    }
}
