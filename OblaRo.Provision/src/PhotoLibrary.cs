/*
 * Checks and installs a bundled photo library made of a JSON manifest and a zip archive in the
 * bundle's templates folder. ReadAndVerifyAsync checks the file sizes, the manifest's shape and
 * limits, and the whole-archive SHA-256. It then checks every listed entry's name, size, hash,
 * image bytes and pixel dimensions, and rejects any archive entry the manifest does not list.
 * ValidateAsync runs only that check. SeedPhotosAsync runs it again, extracts each listed file
 * into an empty JPG folder beside the main database while re-hashing it, and then copies the
 * manifest there. Each failure throws the one ProvisionException built by Invalid.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Core;
namespace OblaRo.Provision;
public static class PhotoLibrary
{
    /// <summary>
    /// 536,870,912 bytes is 512 MiB. It caps both the archive file's size and the running sum of
    /// the listed entries' declared sizes.
    /// </summary>
    private const long MaximumArchiveBytes = 536_870_912;
    /// <summary>
    /// 256 KiB per image. It also bounds the byte array that ReadAndVerifyAsync allocates for each
    /// image.
    /// </summary>
    private const int MaximumPresentationBytes = 262_144;
    public static async Task ValidateAsync(ProvisionRequest request, CancellationToken cancellation = default) => await ReadAndVerifyAsync(request, cancellation);
    /// <summary>
    /// Extraction only targets a folder whose name starts with ".oblaro-new-", and the JPG
    /// subfolder must be missing or empty. Progress is reported every 25 files and after the last
    /// one, so 60 images report at 25, 50 and 60. The manifest is copied last with CreateNew, so an
    /// existing copy makes the call fail.
    /// </summary>
    public static async Task SeedPhotosAsync(ProvisionRequest request, ProvisionPaths paths, CancellationToken cancellation = default)
    { ProvisionProgress.Report("Photos", null, 0, 0); var manifest = await ReadAndVerifyAsync(request, cancellation); var directory = Path.GetDirectoryName(paths.MainDatabase)!; if (!Path.GetFileName(directory).StartsWith(".oblaro-new-", StringComparison.Ordinal)) throw Invalid(); var defaultDirectory = Path.Combine(directory, "JPG"); ProvisionValidation.AssertNoReparse(defaultDirectory); if (Directory.Exists(defaultDirectory) && Directory.EnumerateFileSystemEntries(defaultDirectory).Any()) throw Invalid(); Directory.CreateDirectory(defaultDirectory); var archive = Path.Combine(request.BundleDirectory, "templates", "photos.zip"); using var zip = System.IO.Compression.ZipFile.OpenRead(archive); var extracted = 0; foreach (var photo in manifest.Images) { await ExtractAsync(zip, photo.PresentationFile, photo.PresentationBytes, photo.PresentationSha256, defaultDirectory, cancellation); if (++extracted % 25 == 0 || extracted == manifest.Images.Length) ProvisionProgress.Report("Photos", null, extracted, manifest.Images.Length); } var destination = Path.Combine(defaultDirectory, "photos-manifest.json"); ProvisionValidation.AssertMissing(destination); await using var source = File.OpenRead(Path.Combine(request.BundleDirectory, "templates", "photos-manifest.json")); await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None); await source.CopyToAsync(output, cancellation); }
    /// <summary>
    /// JSON property names are matched without regard to case when this record is deserialized.
    /// </summary>
    private sealed record Manifest(int Version, int Count, string ArchiveSha256, long ArchiveBytes, Photo[] Images);
    private sealed record Photo(string SourceName, string PresentationFile, int Width, int Height, string Format, long PresentationBytes, string PresentationSha256);
    private static async Task<Manifest> ReadAndVerifyAsync(ProvisionRequest request, CancellationToken cancellation)
    {
        var templates = Path.Combine(request.BundleDirectory, "templates");
        var manifestPath = Path.Combine(templates, "photos-manifest.json");
        string archive = Path.Combine(templates, "photos.zip");
        ProvisionValidation.AssertNoReparse(manifestPath);
        ProvisionValidation.AssertNoReparse(archive);
        // The manifest must be between 1 byte and 8 MiB, and the archive between 1 byte and
        // MaximumArchiveBytes, before either is read.
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length is <= 0 or > 8_388_608 || !File.Exists(archive) || new FileInfo(archive).Length is <= 0 or > MaximumArchiveBytes) throw Invalid();
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, cancellation), new JsonDocumentOptions { MaxDepth = 8 });
        // Rejects any property, at any depth and in any case, whose name begins with "Original",
        // for example an "originalPath" inside an image object.
        if (HasOriginalProperties(document.RootElement)) throw Invalid();
        var manifest = JsonSerializer.Deserialize<Manifest>(document.RootElement, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, MaxDepth = 8 });
        // Images must hold between 1 and 10,000 entries and match Count exactly, and the declared
        // archive size must equal the size on disk.
        if (manifest is null || manifest.Version != 2 || manifest.Images is null || manifest.Count is < 1 or > 10_000 || manifest.Images.Length != manifest.Count || !Hash(manifest.ArchiveSha256) || manifest.ArchiveBytes != new FileInfo(archive).Length) throw Invalid();
        // The archive is hashed in full, and the hex is compared without regard to case before any
        // entry is opened.
        await using (var stream = File.OpenRead(archive)) if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation)).Equals(manifest.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // This count check, the duplicate-name check and the final unlisted-entry check together
        // tie archive entries to manifest images one to one.
        if (zip.Entries.Count != manifest.Count) throw Invalid();
        foreach (var photo in manifest.Images)
        {
            // Width may be at most 256 and height at most 170. The extension must agree with
            // Format: PNG needs ".png", and JPEG accepts ".jpg" or ".jpeg".
            if (!FileName(photo.SourceName) || !FileName(photo.PresentationFile) || photo.Width is < 1 or > 256 || photo.Height is < 1 or > 170 || photo.PresentationBytes is <= 0 or > MaximumPresentationBytes || !Hash(photo.PresentationSha256) || photo.Format is not ("JPEG" or "PNG") || (photo.Format == "PNG" ? Path.GetExtension(photo.PresentationFile).ToLowerInvariant() != ".png" : Path.GetExtension(photo.PresentationFile).ToLowerInvariant() is not ".jpg" and not ".jpeg")) throw Invalid();
            // Names are compared ignoring case, so "A.jpg" and "a.jpg" count as duplicates.
            if (!names.Add(photo.PresentationFile)) throw Invalid(); total = checked(total + photo.PresentationBytes); if (total > MaximumArchiveBytes) throw Invalid();
            // Because FileName forbids slashes, only entries at the archive's top level can be
            // found here.
            var entry = zip.GetEntry(photo.PresentationFile) ?? throw Invalid(); await VerifyEntryAsync(entry, photo.PresentationBytes, photo.PresentationSha256, cancellation);
            await using var image = entry.Open();
            // The entry is opened a second time. Reading exactly the declared length relies on
            // VerifyEntryAsync having already confirmed that length.
            var bytes = new byte[checked((int)photo.PresentationBytes)]; await image.ReadExactlyAsync(bytes, cancellation);
            CatalogItemImageRules.ValidateBytes("image" + Path.GetExtension(photo.PresentationFile), bytes);
            // The header dimensions must match the manifest, so a 256x170 entry listed as 256x160
            // fails.
            var dimensions = Dimensions(bytes); if (dimensions != (photo.Width, photo.Height)) throw Invalid();
        }
        // Any entry whose full name was not listed fails, including folder entries.
        if (zip.Entries.Any(entry => !names.Contains(entry.FullName))) throw Invalid();
        return manifest;
    }
    private static async Task VerifyEntryAsync(System.IO.Compression.ZipArchiveEntry entry, long bytes, string hash, CancellationToken cancellation)
    {
        // The upper 16 bits of ExternalAttributes carry Unix mode bits. A file type of 0xA000
        // marks a symbolic link, which is rejected.
        if (entry.Length != bytes || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw Invalid();
        await using var stream = entry.Open();
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[65_536]; long written = 0; int read;
        // Bytes are counted as they stream, so a stream longer than declared stops as soon as it
        // passes the limit.
        while ((read = await stream.ReadAsync(buffer, cancellation)) != 0) { written += read; if (written > bytes) throw Invalid(); digest.AppendData(buffer, 0, read); }
        if (written != bytes || !Convert.ToHexString(digest.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw Invalid();
    }
    private static async Task ExtractAsync(System.IO.Compression.ZipArchive archive, string name, long bytes, string hash, string target, CancellationToken cancellation)
    {
        var entry = archive.GetEntry(name) ?? throw Invalid();
        // Zip slashes become platform separators, and the full path must stay inside target.
        // Trimming a trailing backslash avoids a doubled separator in the prefix.
        var destination = Path.GetFullPath(Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar)));
        if (!destination.StartsWith(Path.GetFullPath(target).TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        ProvisionValidation.AssertMissing(destination);
        // CreateNew fails if the file appeared after AssertMissing.
        await using var input = entry.Open(); await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[65_536]; long written = 0; int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) != 0) { written += read; if (written > bytes) throw Invalid(); digest.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), cancellation); }
        if (written != bytes || !Convert.ToHexString(digest.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw Invalid();
    }
    /// <summary>
    /// For PNG, reads width and height from the first chunk's data. For JPEG, walks the marker
    /// segments up to the first frame header. The result is (width, height).
    /// </summary>
    public static (int Width, int Height) Dimensions(ReadOnlySpan<byte> data)
    {
        // 24 bytes cover the 8-byte signature, chunk length and type, and the two 4-byte
        // dimensions. The checked cast throws for values above int.MaxValue.
        if (data.Length >= 24 && data[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
            return checked(((int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4)), (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4))));
        // Anything that is not PNG must begin with the JPEG start marker FF D8.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) throw Invalid();
        var offset = 2;
        while (offset + 4 <= data.Length)
        {
            // Every segment starts with 0xFF, and any extra 0xFF fill bytes that follow are
            // skipped.
            if (data[offset++] != 0xFF) throw Invalid();
            while (offset < data.Length && data[offset] == 0xFF) offset++;
            if (offset >= data.Length) throw Invalid();
            var marker = data[offset++];
            // Reaching end-of-image or start-of-scan before a frame header ends the loop and
            // throws.
            if (marker is 0xD9 or 0xDA) break;
            // Standalone markers (TEM, RST0 to RST7 and SOI) have no length field.
            if (marker is 0x01 or >= 0xD0 and <= 0xD8) continue;
            if (offset + 2 > data.Length) throw Invalid();
            // The big-endian length counts its own two bytes, so offset plus length lands on the
            // next marker.
            var length = (ushort)((data[offset] << 8) | data[offset + 1]);
            if (length < 2 || offset + length > data.Length) throw Invalid();
            // C0 to CF are frame headers except C4 (DHT), C8 (JPG) and CC (DAC).
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                if (length < 8) throw Invalid();
                // The frame data is length (2), precision (1), height (2), width (2). For example,
                // 00 11 08 00 AA 01 00 gives height 170 and width 256.
                return ((data[offset + 5] << 8) | data[offset + 6], (data[offset + 3] << 8) | data[offset + 4]);
            }
            offset += length;
        }
        throw Invalid();
    }
    private static bool HasOriginalProperties(JsonElement element) => element.ValueKind switch { JsonValueKind.Object => element.EnumerateObject().Any(property => property.Name.StartsWith("Original", StringComparison.OrdinalIgnoreCase) || HasOriginalProperties(property.Value)), JsonValueKind.Array => element.EnumerateArray().Any(HasOriginalProperties), _ => false };
    /// <summary>
    /// Accepts a single name of 1 to 160 characters with no separators or reserved characters and
    /// no trailing space or dot.
    /// </summary>
    private static bool FileName(string? name) => name is { Length: > 0 and <= 160 } && name is not "." and not ".." && Path.GetFileName(name) == name && name.IndexOfAny(['\0', '\r', '\n', ':', '/', '\\', '<', '>', '"', '|', '?', '*']) < 0 && !name.EndsWith(' ') && !name.EndsWith('.');
    /// <summary>
    /// Requires exactly 64 hex digits in either case.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && Regex.IsMatch(value, "\\A[0-9A-Fa-f]{64}\\z");
    /// <summary>
    /// Every check shares this one error code, so a failure does not say which rule was broken.
    /// </summary>
    private static ProvisionException Invalid() => new("InvalidPhotoLibrary", "The installer photo library failed its name, size, dimension, or integrity checks.");
}
