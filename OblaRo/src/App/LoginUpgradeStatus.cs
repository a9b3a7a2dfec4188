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
    internal static LoginUpgradeStatus? Read(string installRoot, DateTimeOffset now) =>
        ReadFolder(Folder(installRoot), now);

    /// <summary>
    /// Null while no update owner holds update.lock or pending.json names no valid job and
    /// command; otherwise the pending request's fields, with its start time defaulting to now.
    /// </summary>
    private static LoginUpgradeStatus? ReadFolder(string folder, DateTimeOffset now)
    {
        var owner = Path.Combine(folder, "update.lock");
        if (!File.Exists(owner) || !Owned(owner)) return null;
        using var pending = ReadJson(Path.Combine(folder, "pending.json"));
        if (pending is null) return null;
        var root = pending.RootElement;
        string? Text(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var job = Text(nameof(Job));
        var command = Text(nameof(CommandId));
        if (!ValidId(job) || !ValidId(command)) return null;
        var started = root.TryGetProperty(nameof(StartedAt), out var at) && at.ValueKind == JsonValueKind.String
            && at.TryGetDateTimeOffset(out var value) ? value : now;
        return new(Text(nameof(State)) ?? "", Text(nameof(Detail)) ?? "", started, command!, job!,
            root.TryGetProperty(nameof(CanHandoff), out var handoff) && handoff.ValueKind == JsonValueKind.True);
    }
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
