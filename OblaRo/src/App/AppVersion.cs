/*
 * Works out the app's version number and build once, when the type is first used. The running
 * executable's FileVersion wins, then assembly attributes; Number and Build rely on
 * ExecutableVersion being declared, and so set, before them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace OblaRo.App;

internal static class AppVersion {
    static readonly Assembly Assembly = typeof(AppVersion).Assembly;

    // Prefer the executable's FileVersion when it can be read.
    static readonly Version? ExecutableVersion = ReadExecutableVersion();

    /// <summary>
    /// Returns null when there is no process path, the FileVersion does not parse, or reading fails
    /// with an IO, access or argument error.
    /// </summary>
    static Version? ReadExecutableVersion() {
        try {
            var path = Environment.ProcessPath;
            return path is not null && Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var version)
                ? version : null;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Only the attribute fallback is split at '+', so "1.2.3+abc" gives "1.2.3".
    /// </summary>
    public static string Number { get; } = ExecutableVersion?.ToString() ??
        (Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? Assembly.GetName().Version?.ToString(4) ?? "Unknown").Split('+')[0];

    /// <summary>
    /// Revision is -1 for a version with fewer than four parts, so "1.2.3" gives Build "0".
    /// </summary>
    public static string Build { get; } = ExecutableVersion is not null
        ? Math.Max(0, ExecutableVersion.Revision).ToString(CultureInfo.InvariantCulture)
        : Version.TryParse(Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
            out var version) ? Math.Max(0, version.Revision).ToString(CultureInfo.InvariantCulture)
        : "Unknown";
    public static string Label => "v" + Number;
    public static string Details => "Version " + Number + " · Build " + Build;
}
