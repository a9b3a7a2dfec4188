namespace OblaRo.Core;

/// <summary>
/// Names and contents of catalog pictures (ITEM_IMAGE.NAMEFILE and the local picture folder): a
/// plain file name of up to 25 characters with a picture extension, and 1 byte to 5 MiB of data
/// whose signature matches that extension.
/// </summary>
public static class CatalogItemImageRules
{
    public const int MaximumBytes = 5 * 1024 * 1024;
    public const int MaximumNameLength = 25;
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];

    public static bool IsSupportedName(string? name)
    {
        var value = name?.Trim() ?? "";
        return value.Length is > 0 and <= MaximumNameLength
            && value.IndexOfAny(['/', '\\', ':']) < 0 && !value.Any(char.IsControl)
            && !value.StartsWith('.') && Path.GetFileNameWithoutExtension(value).Trim().Length > 0
            && Extensions.Contains(Path.GetExtension(value), StringComparer.OrdinalIgnoreCase);
    }

    public static string NormalizeName(string name) =>
        IsSupportedName(name) ? name.Trim() : throw new ArgumentException("Use a picture file name of up to 25 characters ending in .jpg, .jpeg, .png, .bmp or .gif.");

    /// <summary>A fresh name for an upload whose own name is unusable; the extension is kept when supported.</summary>
    public static string NewUploadName(string originalName)
    {
        var extension = Path.GetExtension(originalName?.Trim() ?? "").ToLowerInvariant();
        if (!Extensions.Contains(extension)) extension = ".png";
        return "IMG" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant() + extension;
    }

    /// <summary>The picture's path inside the folder; the name cannot leave the folder.</summary>
    public static string ResolveFile(string directory, string name)
    {
        var root = Path.GetFullPath(directory);
        var path = Path.GetFullPath(Path.Combine(root, NormalizeName(name)));
        if (!string.Equals(Path.GetDirectoryName(path), root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The picture name leaves the picture folder.");
        return path;
    }

    public static void ValidateBytes(string name, byte[] bytes)
    {
        if (bytes is null || bytes.Length is < 1 or > MaximumBytes)
            throw new InvalidOperationException("A picture must hold 1 byte to 5 MB.");
        var extension = Path.GetExtension(NormalizeName(name)).ToLowerInvariant();
        bool Starts(params byte[] signature) => bytes.Length >= signature.Length && bytes.AsSpan(0, signature.Length).SequenceEqual(signature);
        var matches = extension switch
        {
            ".png" => Starts(0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A),
            ".jpg" or ".jpeg" => Starts(0xFF, 0xD8, 0xFF),
            ".bmp" => Starts(0x42, 0x4D),
            _ => Starts(0x47, 0x49, 0x46, 0x38)
        };
        if (!matches) throw new InvalidOperationException("The picture contents do not match its file type.");
    }

    /// <summary>Reads a picture stream, refusing more than 5 MB.</summary>
    public static async Task<byte[]> ReadBoundedAsync(Stream content, CancellationToken cancellation = default)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await content.ReadAsync(chunk, cancellation)) > 0)
        {
            if (buffer.Length + read > MaximumBytes) throw new InvalidOperationException("A picture must hold 1 byte to 5 MB.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}

/// <summary>Product pictures are read only from local disks: no network share, device path or URL.</summary>
public static class LocalProductPhotoFile
{
    public static bool IsLocal(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path)
        && !path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith("//", StringComparison.Ordinal)
        && !path.Contains("://", StringComparison.Ordinal);
}
