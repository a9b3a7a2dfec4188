/*
 * Keeps local copies of the customer-screen special photos in step with the specials list and
 * returns that list with each image path mapped through the supplied path function. The list, the
 * photo bytes and the path mapping all come from delegates given to the constructor, so the class
 * itself never opens a database. RefreshAsync keeps two case-insensitive caches across calls:
 * names already found valid, and names waiting out a retry delay. Each call downloads at most one
 * photo, so repeated calls fill in missing pictures one at a time.
 */
using System.IO;
using OblaRo.Core;

namespace OblaRo.CustomerScreen;

internal sealed partial class CustomerScreenPhotoRefresh
{
    private readonly string directory;
    private readonly Func<CancellationToken, Task<IReadOnlyList<CustomerScreenSpecial>>> readSpecials;
    private readonly Func<string, CancellationToken, Task<byte[]?>> readPhoto;
    private readonly Func<string, string> photoPath;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Names last seen as valid, with a file length and tick pair; wasValid reads this before
    /// ValidAsync runs to tell whether a picture newly appeared.
    /// </summary>
    private readonly Dictionary<string, (long Length, long Ticks)> valid =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Earliest UTC time at which a failed name may be downloaded again.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> retry =
        new(StringComparer.OrdinalIgnoreCase);

    public CustomerScreenPhotoRefresh(string directory,
                                      Func<CancellationToken,
                                          Task<IReadOnlyList<CustomerScreenSpecial>>> readSpecials,
                                      Func<string, CancellationToken, Task<byte[]?>> readPhoto,
                                      Func<string, string> photoPath)
    {
        this.directory = directory;
        this.readSpecials = readSpecials;
        this.readPhoto = readPhoto;
        this.photoPath = photoPath;
    }

    internal async Task<(IReadOnlyList<CustomerScreenSpecial> Specials, bool ImagesChanged)> RefreshAsync(CancellationToken cancellation)
    {
        // The gate holds calls to one at a time, because both dictionaries are changed without
        // locks.
        await gate.WaitAsync(cancellation);
        try
        {
            var values = (await readSpecials(cancellation)).Take(50).ToArray();
            // Names are trimmed, filtered and deduplicated ignoring case, so "A.jpg" and " a.JPG"
            // count as one download.
            var names = values.Select(x => x.ImagePath.Trim())
                              .Where(CatalogItemImageRules.IsSupportedName)
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .ToArray();
            // Removing names that are no longer listed keeps both caches bounded by the current
            // specials.
            foreach (var name in valid.Keys.Except(names, StringComparer.OrdinalIgnoreCase).ToArray())
            {
                valid.Remove(name);
            }
            foreach (var name in retry.Keys.Except(names, StringComparer.OrdinalIgnoreCase).ToArray())
            {
                retry.Remove(name);
            }

            var changed = false;
            foreach (var name in names)
            {
                cancellation.ThrowIfCancellationRequested();
                var wasValid = valid.ContainsKey(name);
                if (await ValidAsync(name, cancellation)) { if (!wasValid) { changed = true; } retry.Remove(name); continue; }
                // A name still inside its one-minute delay is skipped, and the loop moves on to
                // the next name.
                if (retry.TryGetValue(name, out var retryAt) && DateTimeOffset.UtcNow < retryAt) { continue; }
                // The delay is set before the download, so a failure or a null result also waits a
                // minute.
                retry[name] = DateTimeOffset.UtcNow.AddMinutes(1);
                // Without an existing local directory no download is possible this call, so the
                // loop stops.
                if (!Directory.Exists(directory) || !LocalProductPhotoFile.IsLocal(directory)) { break; }
                try
                {
                    var bytes = await readPhoto(name, cancellation);
                    if (bytes is not null)
                    {
                        await LocalCatalogImageStore.SaveAsync(directory, name, bytes, cancellation);
                        if (await ValidAsync(name, cancellation)) { changed = true; retry.Remove(name); }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }
                // Only one download per call: with names A valid, B delayed and C missing, C is
                // fetched and nothing after it.
                break;
            }

            return (values.Select(x => x with { ImagePath = photoPath(x.ImagePath) }).ToArray(), changed);
        }
        finally { gate.Release(); }
    }
}
