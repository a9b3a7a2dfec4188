using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.Remote;

/// <summary>
/// Plain JSON state files (identity, health, registrations). A missing file reads as null, and so
/// does a file whose content is not the expected JSON; writes replace the file in one move.
/// </summary>
public static class RemoteState
{
    public static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)); }
        catch (JsonException) { return default; }
    }

    public static void Write<T>(string path, T value) =>
        ReplaceFile(path, JsonSerializer.SerializeToUtf8Bytes(value), false);

    /// <summary>
    /// Writes beside the target and moves over it, so a reader never sees half a file; with
    /// flush the bytes reach the disk before the move.
    /// </summary>
    internal static void ReplaceFile(string path, byte[] bytes, bool flush)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // The owner-only mode stands in for the Windows profile ACL where no ACL exists.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                if (flush) stream.Flush(true);
            }
            File.Move(temp, full, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>
/// JSON state files sealed with DPAPI for the account that runs the process (LocalSystem for the
/// agent, the signed-in user for the helper). A missing file or one that cannot be unsealed or
/// parsed reads as null. Where DPAPI does not exist the JSON is kept in an owner-only file.
/// </summary>
public static class RemoteProtectedFile
{
    static readonly byte[] Entropy = "OblaRo.Remote.ProtectedFile.v1"u8.ToArray();

    public static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        byte[]? clear = null;
        try
        {
            var sealedBytes = File.ReadAllBytes(path);
            clear = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser)
                : sealedBytes;
            return JsonSerializer.Deserialize<T>(clear);
        }
        catch (Exception error) when (error is CryptographicException or JsonException) { return default; }
        finally
        {
            if (clear is not null && OperatingSystem.IsWindows()) CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>With flush the sealed bytes are forced to disk before the file is replaced.</summary>
    public static void Write<T>(string path, T value, bool flush = false)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(value);
        if (!OperatingSystem.IsWindows())
        {
            RemoteState.ReplaceFile(path, clear, flush);
            return;
        }
        try { RemoteState.ReplaceFile(path, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser), flush); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }
}
