using OblaRo.Core;

namespace OblaRo.App;

internal static class InstallationDefaults
{
    /// <summary>Where MSI.DAT is looked for when neither OBLARO_MSI_PATH nor the saved "msi-path" names it.</summary>
    internal const string MsiPath = "C:\\OblaRo\\MSI.DAT";

    /// <summary>
    /// The unverified profile of an installation with none saved: the database user the setup pages offer
    /// (SYSDBA) and the Firebird targets MSI.DAT itself names.
    /// </summary>
    internal static VerifiedInstallationProfile Profile(MsiInstallation source) => new(source.Fingerprint, "SYSDBA",
        FirebirdConnectionPlan.Build(source.Configuration, Path.GetDirectoryName(source.FilePath)!, false));

    /// <summary>
    /// Reads installation.json from the application folder, paired with the given MSI path.
    /// </summary>
    internal static PreparedInstallation? Draft(string msiPath) =>
        PreparedInstallation.Read(Path.Combine(AppContext.BaseDirectory, "installation.json"), msiPath);
}
