/*
 * Saves image bytes into a local folder under a name resolved by CatalogItemImageRules and returns
 * the final path. The bytes are validated first, and the folder and any existing target must pass
 * LocalProductPhotoFile.IsLocal. An existing file whose contents still validate is kept and
 * returned. Otherwise the bytes go to a temporary file in the same folder, the checks are
 * repeated, and the temporary file is moved over the target.
 */
namespace OblaRo.Core;

/// <summary>
/// Synchronous validation stays explicit before I/O. This helper owns bounded local
/// filesystem reads/writes and never contacts Backoffice.
/// </summary>
public static class LocalCatalogImageStore
{
    public static async Task<string> SaveAsync(
        string directory,
        string name,
        byte[] bytes,
        CancellationToken cancellation = default)
    {
        CatalogItemImageRules.ValidateBytes(name, bytes);
        var target = CatalogItemImageRules.ResolveFile(directory, name);
        // Because && binds tighter than ||, the locality check on the target only applies when the
        // target file already exists.
        if (!LocalProductPhotoFile.IsLocal(directory)
            || !Directory.Exists(directory)
            || File.Exists(target)
            && !LocalProductPhotoFile.IsLocal(target))
        {
            throw new IOException("The configured local picture folder is unavailable.");
        }
        if (File.Exists(target))
        {
            var existing = new FileInfo(target);
            // Only files from 1 byte to 5,242,880 bytes are read back for checking; an empty or
            // larger file skips this and is overwritten below.
            if (existing.Length is > 0 and <= 5_242_880)
            {
                var existingBytes = await File.ReadAllBytesAsync(target, cancellation);
                try
                {
                    CatalogItemImageRules.ValidateBytes(name, existingBytes);
                    // A valid existing file wins, so the new bytes are not written even if they
                    // differ from it.
                    return target;
                }
                catch (InvalidOperationException)
                {
                    // Replace only the complete invalid bytes below; the final
                    // filename is not replaced until the new file has been written.
                }
            }
        }

        // The GUID makes the temporary name unique, so concurrent saves into one folder do not
        // share a file.
        var temporary = Path.Combine(
            directory,
            $".photo-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The checks run again after the awaited write because the folder or target may have
            // changed while it ran.
            if (!LocalProductPhotoFile.IsLocal(directory)
                || File.Exists(target)
                && !LocalProductPhotoFile.IsLocal(target))
            {
                throw new IOException("The picture destination changed.");
            }
            File.Move(temporary, target, overwrite: true);
            return target;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed or cancelled save.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
