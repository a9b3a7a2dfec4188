/*
 * Chooses the Firebird connection targets for an MSI.DAT installation and finds the default path
 * of that file. Resolve tries three sources in turn: a profile saved in the user settings under a
 * key derived from the installation path, then a profile embedded in installation.json in the
 * program directory, and finally a plan built from the installation's own configuration. A stored
 * profile is used only when its fingerprint equals the installation's current one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal static class OriginalConnectionProfile
{
    public static string ProgramDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OblaRo");

    public static IReadOnlyList<FirebirdTarget> Resolve(MsiInstallation source, OriginalUserSettings settings)
    {
        // The full path is upper-cased before SHA-256 hashing, so C:\OblaRo\MSI.DAT and
        // c:\oblaro\msi.dat give the same 64-hex-digit key.
        string profileKey = "jaltavik-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(source.FilePath).ToUpperInvariant())));
        string? saved = settings.Get(profileKey);
        if (!string.IsNullOrEmpty(saved))
        {
            VerifiedInstallationProfile? profile = JsonSerializer.Deserialize<VerifiedInstallationProfile>(saved);
            // A null profile or a stale fingerprint falls through to the next source instead of
            // failing.
            if (profile?.Fingerprint == source.Fingerprint)
                return profile.Resolve(source);
        }

        string file = Path.Combine(ProgramDirectory, "installation.json");
        // Empty files and files over 32768 bytes are skipped before parsing.
        if (File.Exists(file) && new FileInfo(file).Length is > 0 and <= 32 * 1024)
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
            if (document.RootElement.TryGetProperty("MsiPath", out JsonElement pathValue)
                && pathValue.GetString() is { } msiPath
                && string.Equals(Path.GetFullPath(msiPath), source.FilePath, StringComparison.OrdinalIgnoreCase)
                && document.RootElement.TryGetProperty("Profile", out JsonElement profileValue)
                && JsonSerializer.Deserialize<VerifiedInstallationProfile>(profileValue) is { } safe
                && safe.Fingerprint == source.Fingerprint)
                return safe.Resolve(source);
        }

        // Reached only when no stored profile matched; relative locations resolve against the
        // folder holding the installation file.
        return FirebirdConnectionPlan.Build(
            source.Configuration,
            Path.GetDirectoryName(source.FilePath)!);
    }

    public static string DefaultMsiPath()
    {
        try
        {
            // A saved path must pass ValidPath and exist on disk, otherwise installation.json is
            // tried.
            if (OriginalUserSettings.Read(ProgramDirectory).Get("msi-path") is { } saved
                && ValidPath(saved) && File.Exists(saved))
                return Path.GetFullPath(saved);

            string file = Path.Combine(ProgramDirectory, "installation.json");
            if (File.Exists(file) && new FileInfo(file).Length is > 0 and <= 32 * 1024)
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                // Unlike the saved setting, this path is not checked for existence.
                return document.RootElement.TryGetProperty("MsiPath", out JsonElement value)
                    && value.GetString() is { } path && ValidPath(path)
                    ? Path.GetFullPath(path)
                    : @"C:\OblaRo\MSI.DAT";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or BadImageFormatException)
        {
            // Settings are only a convenience for locating a read-only installation file.
        }

        return @"C:\OblaRo\MSI.DAT";
    }

    /// <summary>
    /// The file-name test ignores case, so msi.dat passes; paths starting with two backslashes are
    /// rejected.
    /// </summary>
    private static bool ValidPath(string path)
        => !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\")
        && Path.GetFileName(path).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase);
}
