/*
 * Provides three startup-screen helpers that share no state. The first maps a status tone to the
 * colours for ink, symbol, border and background. The second decides whether a running sync worker
 * is the same build as the packaged one by comparing a fixed set of files by length and SHA-256.
 * The third turns the platform's reported network access into a station health label, an
 * explanation and a tone.
 */
using System.Security.Cryptography;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>Status colours used by the startup splash.</summary>
sealed class StartupSplashPalette(PosAppearance appearance, Color accent)
{
    internal readonly record struct StatusColors(Color Ink, Color Symbol, Color Border, Color Background);
    internal PosAppearance Appearance { get; } = appearance;
    internal Color Accent { get; } = accent;

    /// <summary>
    /// While checking, the symbol always uses the accent and the background becomes a 10% tint of
    /// it over the panel. Otherwise an unknown tone falls back to the muted colour over the plain
    /// panel. The ink is whatever Readable picks against that background, with the text colour as
    /// the alternative. The border is 95% opaque while checking and 40% otherwise.
    /// </summary>
    internal StatusColors For(string tone, bool checking)
    {
        Color symbol = checking ? Accent : tone switch
        {
            "good" => Color.FromArgb("#24C984"), "error" => Color.FromArgb("#F85B69"), "warning" => Color.FromArgb("#F4C542"),
            _ => Color.FromArgb(Appearance.Muted) };
        Color panel = Color.FromArgb(Appearance.PanelBottom);
        Color background = checking ? AppearanceContrast.Over(symbol.WithAlpha(.10f), panel) : panel;
        return new(AppearanceContrast.Readable(symbol, background, background, Color.FromArgb(Appearance.Text)), symbol,
            symbol.WithAlpha(checking ? .95f : .40f), background);
    }
}

static class StartupSyncWorkerIdentity
{
    /// <summary>
    /// Returns true only when the role is one of the two accepted names, both paths end in that
    /// role's .exe, and every listed file in both directories passes the checks. Any other role or
    /// a blank running path returns false at once.
    /// </summary>
    internal static bool Matches(string runningPath, string packagedPath, string role)
    {
        if (role is not "ssocket" and not "sclient" || string.IsNullOrWhiteSpace(runningPath)) return false;
        try
        {
            string running = Path.GetFullPath(runningPath), packaged = Path.GetFullPath(packagedPath);
            if (!Path.GetFileName(running).Equals(role + ".exe", StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(packaged).Equals(role + ".exe", StringComparison.OrdinalIgnoreCase)) return false;
            string left = Path.GetDirectoryName(running)!, right = Path.GetDirectoryName(packaged)!;
            // A file missing from either directory throws when it is opened, and the catch below
            // turns that into false.
            foreach (string file in new[] { role + ".exe", role + ".dll", role + ".deps.json", role + ".runtimeconfig.json",
                "OblaRo.Core.dll", "OblaRo.Storage.dll", "OblaRo.Connection.dll", "OblaRo.Sync.dll" })
            using (var a = File.OpenRead(Path.Combine(left, file)))
            using (var b = File.OpenRead(Path.Combine(right, file)))
            {
                // Empty files and files over 16,777,216 bytes are rejected. The length comparison
                // short-circuits so hashing only runs on files of equal length.
                if (a.Length == 0 || a.Length != b.Length || a.Length > 16 * 1024 * 1024 ||
                    !CryptographicOperations.FixedTimeEquals(SHA256.HashData(a), SHA256.HashData(b))) return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }
}

static class StationConnectionHealth
{
    internal static StationHealth Internet()
    {
        try
        {
            // Only full Internet access counts as Good, and every other state is a Warning. If
            // reading the connectivity throws, the catch below reports Unknown.
            return Connectivity.Current.NetworkAccess switch
            {
                NetworkAccess.Internet => new("Online", "Windows reports Internet access. Individual services may still be unavailable.", StationHealthTone.Good),
                NetworkAccess.Local => new("Local", "Only the local network is available. Internet access is unavailable.", StationHealthTone.Warning),
                NetworkAccess.ConstrainedInternet => new("Limited", "Internet access is limited or requires a network sign-in.", StationHealthTone.Warning),
                NetworkAccess.None => new("Offline", "No network connection is available. Saved operations remain local.", StationHealthTone.Warning),
                _ => new("Unknown", "Windows has not reported the connection status.", StationHealthTone.Warning)
            };
        }
        catch (Exception) { return new("Unknown", "The connection status is unavailable.", StationHealthTone.Warning); }
    }
}
