using OblaRo.Core;

namespace OblaRo.App;

internal static class InstallationDefaults
{
    private const string Fallback = "C:\\OblaRo\\MSI.DAT";

    /// <summary>
    /// Reads installation.json from the application folder, paired with the given MSI path.
    /// </summary>
    internal static PreparedInstallation Draft(string msiPath) =>
        PreparedInstallation.Read(Path.Combine(AppContext.BaseDirectory, "installation.json"), msiPath);
}
