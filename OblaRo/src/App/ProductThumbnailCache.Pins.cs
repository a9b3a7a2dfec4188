/*
 * Reference-counts thumbnail files that are in use and trims the thumbnail folder without deleting
 * them. TryAcquire raises a per-path count for the main image and, when given, its small variant,
 * and returns a lease whose disposal lowers both counts. Prune works under the same lock: it
 * deletes the oldest unpinned images beyond a file-count or byte budget, then removes .preview
 * files that no longer have an image. TouchIfRecentlyUsed sets a file's write time to now, which
 * is the order Prune keeps files by.
 */
namespace OblaRo.App;

internal sealed class ProductThumbnailLease(string path, Action release, string preview = "",
    string smallPath = "", int width = 0, int smallWidth = 0) : IDisposable
{
    /// <summary>
    /// Swapped to null on the first Dispose, so the release callback runs at most once, even if
    /// Dispose is called repeatedly or from several threads.
    /// </summary>
    private Action? release = release;

    internal string Path { get; } = path;
    internal string Preview { get; } = preview;
    internal string SmallPath { get; } = smallPath;
    internal int Width { get; } = width;
    internal int SmallWidth { get; } = smallWidth;
    public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
}

internal sealed class ProductThumbnailPins
{
    private readonly object gate = new();
    /// <summary>
    /// Keyed by path, ignoring case; a key exists only while its count is at least 1.
    /// </summary>
    private readonly Dictionary<string, int> retained = new(StringComparer.OrdinalIgnoreCase);

    private void Release(string path)
    {
        lock (gate)
        {
            // A path with no entry is ignored, so an extra release cannot push a count below zero.
            if (!retained.TryGetValue(path, out int count))
                return;
            if (count == 1)
                retained.Remove(path);
            else
                retained[path] = count - 1;
        }
    }

    internal ProductThumbnailLease? TryAcquire(string path, string preview, string smallPath, int width, int smallWidth)
    {
        lock (gate)
        {
            // Existence is checked inside the lock, so Prune cannot delete the file between this
            // check and the increment.
            if (!File.Exists(path) || smallPath.Length > 0 && !File.Exists(smallPath))
                return null;
            retained[path] = retained.GetValueOrDefault(path) + 1;
            if (smallPath.Length > 0) retained[smallPath] = retained.GetValueOrDefault(smallPath) + 1;
            return new ProductThumbnailLease(path, () =>
            {
                Release(path);
                if (smallPath.Length > 0) Release(smallPath);
            }, preview, smallPath, width, smallWidth);
        }
    }

    internal void Prune(string folder, int maximumFiles = 256, long maximumBytes = 64L * 1024 * 1024)
    {
        lock (gate)
        {
            try
            {
                long total = 0;
                int count = 0;
                DirectoryInfo directory = new(folder);
                foreach (FileInfo item in directory.EnumerateFiles()
                    .Where(x => x.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                    || x.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.LastWriteTimeUtc))
                {
                    // Pinned files are skipped and count toward neither budget.
                    if (retained.ContainsKey(item.FullName))
                        continue;
                    FileInfo preview = new(Path.ChangeExtension(item.FullName, ".preview"));
                    total += item.Length + (preview.Exists ? preview.Length : 0);
                    // Files come newest first, so once the running total passes maximumBytes,
                    // every older unpinned file is deleted too; with the defaults, the 257th
                    // unpinned file is deleted even if bytes remain.
                    if (++count <= maximumFiles && total <= maximumBytes)
                        continue;
                    try { item.Delete(); } catch { }
                    // The preview is removed only when the image is really gone, because a failed
                    // delete is swallowed.
                    if (!File.Exists(item.FullName))
                        DeleteOrphanPreview(preview);
                }
                foreach (FileInfo preview in directory.EnumerateFiles("*.preview"))
                    DeleteOrphanPreview(preview);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
            }
        }
    }

    private static void DeleteOrphanPreview(FileInfo preview)
    {
        if (File.Exists(Path.ChangeExtension(preview.FullName, ".png"))
            || File.Exists(Path.ChangeExtension(preview.FullName, ".jpg")))
            return;
        try { preview.Delete(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

internal static class SafeCacheFile
{
    internal static void TouchIfRecentlyUsed(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Null when the file is missing, a link, or larger than maximumBytes.</summary>
    internal static string? ReadTextIfSafe(string path, int maximumBytes)
    {
        FileInfo file = new(path);
        if (!file.Exists || file.LinkTarget is not null || file.Length > maximumBytes) return null;
        return File.ReadAllText(path);
    }
}
