using System.Text.RegularExpressions;

namespace OblaRo.Provision;

/// <summary>
/// Applies pure database-service decisions without touching the operating system.
/// </summary>
public static class RuntimePolicy
{
    /// <summary>
    /// First-use password used before the administrator selects a private password.
    /// </summary>
    public const string DefaultPassword = "masterkey";

    /// <summary>
    /// Installer tasks selected when preparing a clean install.
    /// </summary>
    public const string FreshInstallTasks = "UseServiceTask,AutoStartTask,CopyFbClientAsGds32Task";

    /// <summary>
    /// Normalizes a Windows engine file version to the engine version.
    /// </summary>
    public static string NormalizeEngineVersion(string fileVersion)
    {
        // Accepts an optional "WI-V" prefix, case-insensitive, then three or four numeric parts,
        // e.g. "WI-V2.5.9.27139" gives "2.5.9.27139"; anything else returns "".
        var match = Regex.Match(
            fileVersion?.Trim() ?? "",
            @"^(?:WI-V)?(?<version>\d+\.\d+\.\d+(?:\.\d+)?)$",
            RegexOptions.IgnoreCase);

        return match.Success ? match.Groups["version"].Value : "";
    }

    /// <summary>
    /// Returns whether the requested password differs from the shared default.
    /// </summary>
    public static bool RequiresInitialPasswordChange(ProvisionRequest request)
    {
        return !request.Password.Equals(DefaultPassword, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns whether a clean folder is immediately available for a new database service.
    /// </summary>
    public static bool IsAvailableInstallationDirectory(string path)
    {
        ProvisionValidation.LocalDirectory(path);
        // A path that is an existing file is never usable; an existing folder qualifies only when
        // empty.
        return !File.Exists(path)
            && (!Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any());
    }

    /// <summary>
    /// Uses the selected folder or adds a stable numeric suffix until it is clean.
    /// </summary>
    public static string SelectInstallationDirectory(string preferred)
    {
        var baseDirectory = ProvisionValidation.LocalDirectory(preferred);
        // Tries the base folder, then "-2" up to "-100", e.g. "C:\Db" then "C:\Db-2"; the same
        // inputs always give the same choice.
        for (var attempt = 1; attempt <= 100; attempt++)
        {
            var candidate = attempt == 1 ? baseDirectory : $"{baseDirectory}-{attempt}";
            if (IsAvailableInstallationDirectory(candidate))
            {
                return candidate;
            }
        }

        throw new ProvisionException(
            "RuntimeLocationUnavailable",
            "A new database service folder could not be prepared.");
    }

    /// <summary>
    /// Determines whether the request must install the private database service.
    /// Existing instances prevent the default port and SYSDBA credentials from
    /// being applied to an operator-selected service.
    /// </summary>
    public static bool RequiresInstallation(ProvisionRequest request, RuntimeInventory inventory)
    {
        // Any existing instance or engine means reuse, never install: it must be running, report a
        // 2.5.x version and already hold the port, otherwise nothing is changed.
        if (inventory.HasInstalledInstance || inventory.Engines.Count > 0)
        {
            if (!inventory.PortOccupied
                || !inventory.Engines.Any(x => x.Running && x.Version.StartsWith("2.5.", StringComparison.Ordinal)))
            {
                throw new ProvisionException(
                    "ExistingRuntimeUnavailable",
                    "The existing database service must be running and compatible. It was not changed.");
            }

            return false;
        }

        // Reached only with no engines, so a listener here belongs to something else and would
        // clash with a new service.
        if (inventory.PortOccupied)
        {
            throw new ProvisionException("PortInUse", "The selected local database port is already in use.");
        }

        // A fresh install only supports the default port 3050; other ports need a verified
        // existing service.
        if (request.LocalPort != 3050)
        {
            throw new ProvisionException(
                "CustomPortRequiresService",
                "A custom local port requires an existing verified database service.");
        }

        // A new service accepts only SYSDBA, with either the default password or a replacement of
        // exactly eight characters; every password character must be printable ASCII from '!' to
        // '~', so spaces and non-ASCII fail.
        if (!request.User.Equals("SYSDBA", StringComparison.OrdinalIgnoreCase)
            || RequiresInitialPasswordChange(request) && request.Password.Length != 8
            || request.Password.Any(c => c is < '!' or > '~'))
        {
            throw new ProvisionException(
                "NewRuntimeCredentials",
                "Use SYSDBA with the default database password or an eight-character password without spaces.");
        }

        return true;
    }
}
