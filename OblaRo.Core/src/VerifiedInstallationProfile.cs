/*
 * Holds a verified installation's fingerprint, user and stored Firebird targets. Resolve rejects
 * an installation whose fingerprint differs by ordinal comparison; otherwise it builds the
 * connection plan from the installation's configuration and directory and applies the stored
 * targets as overrides.
 */
namespace OblaRo.Core;

public sealed record VerifiedInstallationProfile(string Fingerprint, string User,
    IReadOnlyList<FirebirdTarget> Targets)
{
    public DateTimeOffset? VerifiedAtUtc { get; init; }

    public IReadOnlyList<FirebirdTarget> Resolve(MsiInstallation installation)
    {
        if (!string.Equals(Fingerprint, installation.Fingerprint, StringComparison.Ordinal))
            throw new FormatException("MSI.DAT has changed. Review the installation settings.");
        return FirebirdConnectionPlan.ApplyOverrides(
            FirebirdConnectionPlan.Build(installation.Configuration, Path.GetDirectoryName(installation.FilePath), false),
            Targets);
    }
}
