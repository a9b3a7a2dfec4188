/*
 * Saves and reloads an installation profile for each installation file path in app preferences as
 * JSON, and formats a verification report as text. Load returns InstallationDefaults.Profile when
 * nothing is stored, the JSON can't be parsed, the stored fingerprint differs, or Resolve throws
 * one of the listed exceptions. Save stamps the profile with the current UTC time and also stores
 * the path under its own key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using OblaRo.Connection;

namespace OblaRo.App;

internal static class JaltaVikProfiles
{
    /// <summary>
    /// The full path is upper-cased before hashing, so different casings or relative forms of one
    /// path share a key.
    /// </summary>
    static string Key(string path) => "jaltavik-" + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));

    public static VerifiedInstallationProfile Load(MsiInstallation source)
    {
        var json = Preferences.Default.Get(Key(source.FilePath), "");
        if (json.Length == 0) return InstallationDefaults.Profile(source);
        VerifiedInstallationProfile? profile;
        try { profile = JsonSerializer.Deserialize<VerifiedInstallationProfile>(json); }
        catch (JsonException) { return InstallationDefaults.Profile(source); }
        // A profile saved for the same path but a different fingerprint is dropped.
        if (profile?.Fingerprint != source.Fingerprint) return InstallationDefaults.Profile(source);
        try { profile.Resolve(source); return profile; }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or ArgumentException)
        { return InstallationDefaults.Profile(source); }
    }

    public static void Save(MsiInstallation source, string user, IReadOnlyList<FirebirdTarget> targets)
    {
        Preferences.Default.Set(Key(source.FilePath), JsonSerializer.Serialize(new VerifiedInstallationProfile(
            source.Fingerprint, user, targets) { VerifiedAtUtc = DateTimeOffset.UtcNow }));
        Preferences.Default.Set("msi-path", source.FilePath);
    }

    public static string Describe(FirebirdVerification report)
    {
        var lines = string.Join("\n", report.Results.Select(x => (x.Success ? "✓  " :
            x.Required ? "✕  " : "—  ") + x.Name + ": " + UserFacingMessages.Text(x.Message)));
        // The note is added only when continuing is allowed but at least one result failed.
        return lines + (report.CanContinue && report.Results.Any(x => !x.Success) ?
            "\nThe working databases are available. Unavailable remote connections remain unverified." : "");
    }
}
