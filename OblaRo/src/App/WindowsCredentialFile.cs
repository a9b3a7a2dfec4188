#if WINDOWS
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
#endif

namespace OblaRo.App;

internal static class WindowsCredentialFile
{
    internal static string FilePath(string key) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "Connections", key + ".protected");

    internal static async Task<string?> ReadAsync(string key)
    {
        var path = FilePath(key); if (!File.Exists(path)) return null;
#if WINDOWS
        var input = CryptographicBuffer.CreateFromByteArray(await File.ReadAllBytesAsync(path));
        // Unprotect needs no descriptor; the protected blob carries its own.
        var output = await new DataProtectionProvider().UnprotectAsync(input);
        return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, output);
#else
        throw new PlatformNotSupportedException("Protected connection files need Windows data protection.");
#endif
    }

    internal static async Task WriteAsync(string key, string value)
    {
#if WINDOWS
        var input = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);
        // LOCAL=user ties decryption to the current Windows user on this machine.
        var protectedBuffer = await new DataProtectionProvider("LOCAL=user").ProtectAsync(input);
        CryptographicBuffer.CopyToByteArray(protectedBuffer, out var bytes);
#else
        byte[] bytes = await Task.FromException<byte[]>(new PlatformNotSupportedException("Protected connection files need Windows data protection."));
#endif
        var destination = FilePath(key); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temporary name with CreateNew keeps concurrent writers from sharing a file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Flushed to disk before the move so the replaced file is never partially written.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await stream.WriteAsync(bytes); stream.Flush(true); }
            File.Move(temporary, destination, true);
        }
        finally
        { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
