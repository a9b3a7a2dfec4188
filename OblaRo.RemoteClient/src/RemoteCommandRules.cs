using System.Text.RegularExpressions;
using OblaRo.Remote;

namespace OblaRo.RemoteClient;

/// <summary>Relay command text, local flag changes and the pause between polls.</summary>
public static class RemoteCommandRules
{
    /// <summary>
    /// While a remote session is active the relay is asked again every 5 seconds, never past the
    /// session deadline and never sooner than 1 second; otherwise every 60 seconds plus the jitter
    /// (0 to 10) so stations do not poll together.
    /// </summary>
    public static int PollDelay(RemotePoll poll, DateTimeOffset now, int jitter)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        if (poll.active && poll.expiresAt is long until && until > nowMs)
            return (int)Math.Clamp((until - nowMs + 999) / 1000, 1, 5);
        return 60 + Math.Clamp(jitter, 0, 10);
    }

    /// <summary>
    /// "&lt;TAG&gt;value&lt;/TAG&gt;" gives (TAG, value) with an upper-case tag of letters; plain
    /// text of 1 to 254 characters without angle brackets or NUL is ("MESSAGE", text). Anything
    /// else is invalid.
    /// </summary>
    public static (string Kind, string Value) Parse(string text)
    {
        if (text is null || text.Length is 0 or > 254 || text.Contains('\0'))
            throw new InvalidDataException("Invalid remote command.");
        var tagged = Regex.Match(text, "^<([A-Z]{1,20})>([^<>]*)</\\1>$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (tagged.Success) return (tagged.Groups[1].Value, tagged.Groups[2].Value.Trim());
        if (text.Contains('<') || text.Contains('>')) throw new InvalidDataException("Invalid remote command.");
        return ("MESSAGE", text);
    }

    /// <summary>
    /// SCANNER 1/0 disables or enables the scanner; STATUS 1/0 disables or enables sign-in, and
    /// STATUS UPDATE (any case) asks for an update. Other values leave nothing changed and are
    /// invalid.
    /// </summary>
    public static RemoteFlags ApplyFlags(RemoteFlags flags, string kind, string value) => (kind, value.Trim().ToUpperInvariant()) switch
    {
        ("SCANNER", "1") => flags with { ScannerDisabled = true },
        ("SCANNER", "0") => flags with { ScannerDisabled = false },
        ("STATUS", "1") => flags with { LoginDisabled = true },
        ("STATUS", "0") => flags with { LoginDisabled = false },
        ("STATUS", "UPDATE") => flags with { UpdateRequested = true },
        _ => throw new InvalidDataException("Invalid remote flag.")
    };
}

/// <summary>Local actions of the earlier command processor (RemoteCommandProcessor).</summary>
public interface IRemoteEffects
{
    Task<(string Result, string Detail)> RestartAsync(CancellationToken token);
    Task<(string Result, string Detail)> RemoteDeskInstallAsync(CancellationToken token);
    Task<(string Result, string Detail)> VncInstallAsync(CancellationToken token);
    Task<(string Result, string Detail)> ConnectVncAsync(string address, CancellationToken token);
    RemoteFlags ReadFlags();
    void WriteFlags(RemoteFlags flags);
}
