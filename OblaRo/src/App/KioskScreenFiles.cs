using System.Text.Json;
using OblaRo.Core;
using Microsoft.Maui.Storage;
#if WINDOWS
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
#endif

namespace OblaRo.App;

/// <summary>
/// Stores one station's screensaver settings and imported image under app data, and builds the
/// presentation object the screen consumes.
/// </summary>
internal sealed class KioskScreenFiles
{
    /// <summary>
    /// 20 × 1024 × 1024 bytes, the "20 MB" limit quoted in user messages.
    /// </summary>
    private const int MaxBytes = 20_971_520;
    private const string DefaultImage = "kiosk_screensaver_default.png";

    private readonly string folder;

    public KioskScreenFiles(int station) =>
        folder = Path.Combine(FileSystem.AppDataDirectory, "Kiosk", "Screensaver", $"station-{station}");

    private string SettingsPath => Path.Combine(folder, "settings.json");

    internal KioskScreenSettings Read()
    {
        try
        {
            // Missing or oversized settings fall back to defaults rather than reading an
            // unexpectedly large file.
            if (!File.Exists(SettingsPath) || new FileInfo(SettingsPath).Length > 4096)
                return new();
            var value = JsonSerializer.Deserialize<KioskScreenSettings>(File.ReadAllText(SettingsPath));
            // Out-of-range minutes or a malformed image name discard the whole file, so later path
            // and hash steps only see names in the stored format.
            return value is not null && value.IdleMinutes is >= 1 and <= 60 &&
                (value.Image.Length == 0 || ValidName(value.Image)) ? value : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Accepts only 64 hex characters plus ".img", the shape Import produces from a SHA-256 hash;
    /// this keeps the name inside the folder.
    /// </summary>
    private static bool ValidName(string name) => name.Length == 68 &&
        name.EndsWith(".img", StringComparison.Ordinal) &&
        name[..64].All(Uri.IsHexDigit);

    private static async Task<object> BuiltInPresentation(int idleMinutes)
    {
        try
        {
            await using var input = await FileSystem.OpenAppPackageFileAsync(DefaultImage);
            using var output = new MemoryStream(); await input.CopyToAsync(output);
            var bytes = output.ToArray();
            // An empty or too-large packaged image turns the screensaver off instead of sending an
            // oversized data URL.
            if (bytes.Length <= 0 || bytes.Length > MaxBytes)
                return new { enabled = false, image = "" };
            // Fixed dimensions here describe the packaged image, not the picture's decoded size.
            return new
            {
                enabled = true, image = "data:image/png;base64," + Convert.ToBase64String(bytes),
                width = 960, height = 1638, idleSeconds = idleMinutes * 60, touchToStart = true, fit = "cover"
            };
        }
        catch { return new { enabled = false, image = "" }; }
    }

    internal async Task<object> Presentation()
    {
        var settings = Read();
        // Disabled wins over any stored image; no file is read.
        if (!settings.Enabled) return new { enabled = false, image = "" };
        if (settings.Image.Length == 0)
            return await BuiltInPresentation(settings.IdleMinutes);
        try
        {
            var image = Path.Combine(folder, settings.Image);
            // Size is checked before reading so a swapped large file is never loaded into memory.
            if (!LocalProductPhotoFile.IsLocal(image) || new FileInfo(image).Length is <= 0 or > MaxBytes)
                return await BuiltInPresentation(settings.IdleMinutes);
            var bytes = await File.ReadAllBytesAsync(image);
            // The file name is its hash, so a changed or corrupted file fails this comparison and
            // the built-in image is shown instead.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                .Equals(settings.Image[..64], StringComparison.OrdinalIgnoreCase))
                return await BuiltInPresentation(settings.IdleMinutes);
            // Import admits only PNG or JPEG, so a first byte of 0x89 (PNG signature) versus
            // anything else is enough to pick the MIME type.
            var type = bytes[0] == 0x89 ? "png" : "jpeg";
            return new
            {
                enabled = true, image = $"data:image/{type};base64," + Convert.ToBase64String(bytes),
                width = settings.Width, height = settings.Height, idleSeconds = settings.IdleMinutes * 60, touchToStart = true, fit = "cover"
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return await BuiltInPresentation(settings.IdleMinutes); }
    }

    /// <summary>
    /// Validates a picked file and copies it into the station folder under its content hash;
    /// returns settings pointing at it with a one-minute idle that callers may override.
    /// </summary>
    internal async Task<KioskScreenSettings> Import(string path)
    {
        if (!LocalProductPhotoFile.IsLocal(path))
            throw new InvalidOperationException("Choose an image stored on this computer.");
        var length = new FileInfo(path).Length;
        if (length is <= 0 or > MaxBytes)
            throw new InvalidOperationException("Choose a PNG or JPG image up to 20 MB.");
        var bytes = await File.ReadAllBytesAsync(path);
        using var stream = new MemoryStream(bytes, writable: false);
#if WINDOWS
        using var source = stream.AsRandomAccessStream();
#endif
        // Decoding the bytes, not trusting the extension, decides whether the file is PNG or JPEG.
#if WINDOWS
        var decoder = await BitmapDecoder.CreateAsync(source);
        if (decoder.DecoderInformation.CodecId != BitmapDecoder.PngDecoderId &&
            decoder.DecoderInformation.CodecId != BitmapDecoder.JpegDecoderId)
            throw new InvalidOperationException("Choose a PNG or JPG image.");
#else
        throw new PlatformNotSupportedException("Checking a screen image needs Windows imaging.");
#endif
        // Multiplied as ulong so large dimensions cannot overflow; for example 6000 × 6000 is
        // exactly the 36,000,000 limit.
#if WINDOWS
        if (decoder.PixelWidth * (ulong)decoder.PixelHeight > 36_000_000)
            throw new InvalidOperationException("Choose an image up to 36 megapixels.");
#endif
        // Forces a full decode so a truncated or corrupt image fails here rather than on the kiosk
        // screen.
#if WINDOWS
        await decoder.GetPixelDataAsync();
#endif
        Directory.CreateDirectory(folder);
        var name = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() + ".img";
        var target = Path.Combine(folder, name);
        // Same content always gives the same name, so an existing file is reused rather than
        // rewritten.
        if (!File.Exists(target)) await File.WriteAllBytesAsync(target, bytes);
        // Oriented sizes account for EXIF rotation, so a portrait photo reports its displayed
        // width and height.
#if WINDOWS
        return new(true, name, (int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight, 1);
#endif
    }

    internal async Task Save(KioskScreenSettings settings)
    {
        if (settings.IdleMinutes is < 1 or > 60)
            throw new InvalidOperationException("Use an inactivity interval from 1 to 60 minutes.");
        // Same rules as Read, so anything saved will also load back.
        if (settings.Image.Length != 0 && !ValidName(settings.Image))
            throw new InvalidOperationException("Choose an image first.");
        Directory.CreateDirectory(folder);
        // Writing to a unique temporary file and then moving it replaces settings.json in one
        // step, so a failed write leaves the old settings intact.
        var temporary = Path.Combine(folder, "settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings));
            File.Move(temporary, SettingsPath, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
