using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaRo.App;

// Last-known upgrade status for the login screen, read from the per-install
// update folder.
internal sealed partial record LoginUpgradeStatus(
    string State, string Detail, DateTimeOffset StartedAt, string CommandId, string Job, bool CanHandoff)
{
    // Per-install ProgramData folder named by the hash of the install root.
    internal static string Folder(string installRoot) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OblaRoUpdates", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant())))
            .ToLowerInvariant());
    internal static LoginUpgradeStatus Read(string installRoot, DateTimeOffset now) =>
        ReadFolder(Folder(installRoot), now);
    private static bool ValidId(string? value) =>
        value is not null && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,128}$");

    private static JsonDocument? ReadJson(string path)
    {
        // Files over 16 KiB are ignored rather than parsed; a malformed file still throws from
        // Parse.
        if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
        return JsonDocument.Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// True when another process holds the file open: an exclusive open failing with sharing
    /// violation code 32 means it is in use.
    /// </summary>
    private static bool Owned(string path)
    {
        try
        {
            using var lck = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            // The exclusive open succeeded, so no other process holds the file; the handle is
            // released on return.
            return false;
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 32) { return true; }
    }
}
