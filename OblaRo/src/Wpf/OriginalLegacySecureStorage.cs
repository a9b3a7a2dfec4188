/*
 * Reads one named value from a JSON dictionary file under local application data and unprotects it
 * with Windows data protection. ReadAsync returns null for an empty or over-long key, a file that
 * is missing, outside that folder, a reparse point or out of size range, and a missing, blank or
 * oversize entry. Parse, Base64 and unprotect errors are not caught here and reach the caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace OblaRo.Wpf;

internal static class OriginalLegacySecureStorage
{
    private const string ApplicationId = "com.oblaro.validation";

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        , "User Name", ApplicationId, "Settings", "securestorage.dat");

    internal static async Task<string?> ReadAsync(string key, CancellationToken cancellation)
    {
        // Keys must be 1 to 255 characters long.
        if (string.IsNullOrEmpty(key) || key.Length > 255)
            return null;
        string path = Path.GetFullPath(FilePath), root = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The resolved path must lie strictly inside the local application data folder, not equal
        // to it.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return null;
        FileInfo file = new(path);
        // Accepted files are 1 byte to 64 KB (65536 bytes).
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length is <= 0 or > 64 * 1024)
            return null;
        Dictionary<string, string>? values;
        await using (FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 4096, FileOptions.Asynchronous))
        {
            values = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(
                stream, cancellationToken: cancellation).ConfigureAwait(false);
        }
        if (values == null || !values.TryGetValue(key, out string? protectedBase64)
            || string.IsNullOrWhiteSpace(protectedBase64) || protectedBase64.Length > 16 * 1024)
            return null;
        cancellation.ThrowIfCancellationRequested();
        IBuffer protectedValue = CryptographicBuffer.DecodeFromBase64String(protectedBase64);
        DataProtectionProvider provider = new();
        IBuffer unprotected = await provider.UnprotectAsync(protectedValue);
        // UnprotectAsync takes no token, so cancellation is checked once it has finished and
        // before the text is returned.
        cancellation.ThrowIfCancellationRequested();
        return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotected);
    }
}
