/*
 * Turns a thumbnail path into an https address on a fixed host, or null when the file fails the
 * location, name, size or access checks.
 */
using OblaRo.Core;

namespace OblaRo.App;

// Catalogue thumbnails use a fixed host and a 64-character hex filename that
// must sit directly inside the given folder. Anything else yields no address.
internal static class LocalThumbnailAddress
{
    internal const string Host = "oblaro-photos.invalid";

    internal static string? Create(string folder, string file)
    {
        try
        {
            // Trailing separators are trimmed because GetDirectoryName returns none, so a folder
            // given with a closing separator still matches.
            var base0 = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(file);
            var name = Path.GetFileName(full);
            // Both extensions are four characters long, so the single length of 68 covers a 64-hex
            // name ending in .png or in .jpg.
            if (!string.Equals(Path.GetDirectoryName(full), base0, StringComparison.OrdinalIgnoreCase)
                || name.Length != 64 + ".png".Length
                || (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                || name[..64].AsSpan().ContainsAnyExcept("0123456789abcdefABCDEF")
                || !LocalProductPhotoFile.IsLocal(full))
                return null;
            var info = new FileInfo(full);
            return info.Exists && info.Length is > 0 and <= 180_000
                ? "https://" + Host + "/" + name
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException) { return null; }
    }
}
