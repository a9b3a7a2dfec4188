using System.IO;
using OblaRo.Core;

namespace OblaRo.CustomerScreen;

internal sealed partial class CustomerScreenPhotoRefresh
{
    /// <summary>
    /// A picture is valid when its local file holds bytes that match its name's picture type. The
    /// file is read again only when its length or write time differ from the last valid check.
    /// </summary>
    private async Task<bool> ValidAsync(string name, CancellationToken cancellation)
    {
        var path = photoPath(name);
        if (!LocalProductPhotoFile.IsLocal(path) || !File.Exists(path))
        {
            valid.Remove(name);
            return false;
        }
        var file = new FileInfo(path);
        var stamp = (file.Length, file.LastWriteTimeUtc.Ticks);
        if (valid.TryGetValue(name, out var known) && known == stamp) return true;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            CatalogItemImageRules.ValidateBytes(name, await CatalogItemImageRules.ReadBoundedAsync(stream, cancellation));
            valid[name] = stamp;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            valid.Remove(name);
            return false;
        }
    }
}
