/*
 * Reports the version state of the POS executable named in a registration file. ReadConfigured
 * loads the registration from the given folder and passes its path to Read. Read checks the file
 * name and that the file exists, then reads its version metadata and returns a READY record, or a
 * Missing record carrying a state code. AddTo copies the record's fields into a status dictionary.
 */
using System.Diagnostics;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>
/// Server-issued POS application location.  The relay receives only the derived
/// executable identity below, never the local installation directory.
/// </summary>
public sealed record PosApplicationRegistration(string ExecutablePath);

public sealed record PosApplicationInventory(
    string Version,
    string ProductVersion,
    string ModifiedUtc,
    string State)
{
    public const string FileName = "OblaRo.JALTAVIK.exe";
    public const string RegistrationFile = "pos-application.json";

    public static PosApplicationInventory ReadConfigured(string folder)
    {
        var path = Path.Combine(folder, RegistrationFile);
        // No registration file yields NOT_CONFIGURED, and a registration that RemoteState.Read
        // returns as null yields INVALID_CONFIGURATION.
        if (!File.Exists(path)) return Missing("NOT_CONFIGURED");
        var registration = RemoteState.Read<PosApplicationRegistration>(path);
        return registration is null
            ? Missing("INVALID_CONFIGURATION")
            : Read(registration.ExecutablePath);
    }

    public static PosApplicationInventory Read(string executablePath)
    {
        try
        {
            RemoteMsiIdentity.AssertLocalPath(executablePath);
            // Only a path whose file name equals FileName, ignoring case, is read; any other name
            // counts as a configuration error.
            if (!Path.GetFileName(executablePath)
                    .Equals(FileName, StringComparison.OrdinalIgnoreCase))
                return Missing("INVALID_CONFIGURATION");
            if (!File.Exists(executablePath)) return Missing("NOT_FOUND");
            var info = FileVersionInfo.GetVersionInfo(executablePath);
            var version = Clean(info.FileVersion);
            // A missing, over-long, control-character or whitespace-only FileVersion comes back
            // empty from Clean, so it reports VERSION_UNAVAILABLE.
            if (version.Length == 0) return Missing("VERSION_UNAVAILABLE");
            return new(
                version,
                Clean(info.ProductVersion),
                File.GetLastWriteTimeUtc(executablePath).ToString("O"),
                "READY");
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or
               System.Security.SecurityException or System.ComponentModel.Win32Exception or
               NotSupportedException or InvalidDataException)
        {
            // Only the listed exception types become UNAVAILABLE; any other exception propagates
            // to the caller.
            return Missing("UNAVAILABLE");
        }
    }

    public void AddTo(IDictionary<string, string> status)
    {
        status["msipos_version"] = Version;
        status["msipos_fecha"] = ModifiedUtc;
        // The fixed name is reported rather than the configured path.
        status["pos_executable"] = FileName;
        status["pos_product_version"] = ProductVersion;
        status["pos_version_status"] = State;
    }

    private static PosApplicationInventory Missing(string state) => new("Unknown", "", "", state);

    /// <summary>
    /// Accepts 1 to 80 characters with no control characters, checked before trimming, so "  1.2.3
    /// " becomes "1.2.3" while null or a value containing a newline becomes empty.
    /// </summary>
    private static string Clean(string? value)
        => value is { Length: > 0 and <= 80 } &&
           !value.Any(char.IsControl)
            ? value.Trim()
            : "";
}
