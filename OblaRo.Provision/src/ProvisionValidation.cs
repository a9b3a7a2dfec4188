namespace OblaRo.Provision;

public static class ProvisionValidation
{
    public static ProvisionPaths Validate(ProvisionRequest request)
    {
        // Server mode allows station 0 to 99, while Register mode needs 1 to 99; both ports must
        // lie in 1 to 65535.
        if (request.Mode is not "Server" and not "Register" || request.SeedMode is not "Catalogs" and not "Minimal" || request.LocalPort is < 1 or > 65_535 || request.ServerPort is < 1 or > 65_535 || (request.Mode == "Server" ? request.Station is < 0 or > 99 : request.Station is < 1 or > 99))
            throw Invalid();
        foreach (var secret in new[] { request.User, request.Password })
            if (string.IsNullOrWhiteSpace(secret) || secret.Length > 128 || secret.IndexOfAny(['\0', '\r', '\n', '<', '>']) >= 0) throw Invalid();
        // An empty PartnerId passes; only null, over 100 characters, control characters or angle
        // brackets fail.
        if (request.PartnerId is null || request.PartnerId.Length > 100 || request.PartnerId.Any(c => char.IsControl(c) || c is '<' or '>')) throw Invalid();
        // Only Server mode checks these fields: an admin name of up to 30 characters, a PIN of 3
        // to 8 ASCII digits, and a store name that is required only for Minimal seeding and capped
        // at 40 when given.
        if (request.Mode == "Server" && (string.IsNullOrWhiteSpace(request.AdminName) ||
            request.SeedMode == "Minimal" && string.IsNullOrWhiteSpace(request.StoreName) ||
            request.AdminName.Length > 30 || request.StoreName?.Length > 40 ||
            request.AdminPin is not { Length: >= 3 and <= 8 } || request.AdminPin.Any(c => !char.IsAsciiDigit(c)))) throw Invalid();
        // With PreserveExisting a destination may already exist if no part of its path is a
        // reparse point; otherwise it must not exist at all.
        void CheckDestination(string path)
        {
            if (request.PreserveExisting) AssertNoReparse(path);
            else AssertMissing(path);
        }

        var programDirectory = LocalDirectory(request.ProgramDirectory);
        var directory = LocalDirectory(request.InstallationDirectory);
        var bundle = LocalDirectory(request.BundleDirectory);
        // The bundle must exist and may neither contain nor sit inside either target folder,
        // equality included.
        if (!Directory.Exists(bundle) || IsInside(bundle, directory) || IsInside(directory, bundle) || IsInside(bundle, programDirectory) || IsInside(programDirectory, bundle)) throw Invalid();
        if (request.Mode == "Register")
        {
            new OblaRo.Core.FirebirdAddress(request.ServerHost, request.ServerPort, request.ServerDatabaseDirectory).Validate();
            // Besides the address check, the remote database directory must be a drive path such
            // as C:\Data.
            if (!IsAbsoluteWindowsDirectory(request.ServerDatabaseDirectory)) throw Invalid();
        }
        if (!request.PreserveExisting) RejectExistingData(directory);
        // A separate program folder must also hold no MSI.DAT and no database files under Data.
        if (!request.PreserveExisting && !programDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase))
        {
            AssertMissing(Path.Combine(programDirectory, "MSI.DAT"));
            RejectExistingData(Path.Combine(programDirectory, "Data"));
        }
        CheckDestination(Path.Combine(programDirectory, "installation.json"));
        CheckDestination(Path.Combine(directory, "JPG"));
        CheckDestination(Path.Combine(directory, "script.sql"));

        var catalogPath = Path.Combine(directory, "DAT", "DATABLANK.FDB");
        var salePath = Path.Combine(directory, "DAT", "DATASALE.FDB");
        var eventPath = Path.Combine(directory, "DAT", "LOGSERVER.FDB");
        var targetId = new OblaRo.Connection.FirebirdSaleGateway(
            new OblaRo.Core.FirebirdAddress("127.0.0.1", request.LocalPort, catalogPath),
            new OblaRo.Core.FirebirdAddress("127.0.0.1", request.LocalPort, salePath),
            new OblaRo.Connection.FirebirdSessionCredentials(request.User, request.Password)).TargetId;
        // The name joins the gateway's target id and the station, so station 3 gives
        // pos01-commercial-{id}-3.sqlite.
        var localDatabase = Path.Combine(programDirectory, "Data", $"pos01-commercial-{targetId}-{request.Station}.sqlite");
        foreach (var path in new[] { catalogPath, salePath, eventPath, localDatabase, Path.Combine(directory, "MSI.DAT") })
        {
            // Paths over 240 characters fail, as does a directory standing where a file is
            // expected.
            if (path.Length > 240 || Directory.Exists(path)) throw Invalid();
            CheckDestination(path);
        }
        return new ProvisionPaths(directory, catalogPath, salePath, eventPath, localDatabase, Path.Combine(directory, "MSI.DAT"), "");
    }

    /// <summary>
    /// Appending a separator stops C:\Data2 from counting as inside C:\Data.
    /// </summary>
    private static bool IsInside(string path, string directory) =>
        path.Equals(directory, StringComparison.OrdinalIgnoreCase) || path.StartsWith(directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Needs a drive letter, colon and backslash, so "C:\X" is the shortest accepted form; a later
    /// colon, a "." or ".." segment, or a segment ending in a space or dot is refused.
    /// </summary>
    public static bool IsAbsoluteWindowsDirectory(string? path) => !string.IsNullOrWhiteSpace(path) && path.Length >= 4 && char.IsAsciiLetter(path[0]) &&
        path[1] == ':' && path[2] == '\\' && path.IndexOfAny(['\0', '\r', '\n', '<', '>', '"', '|', '*', '?']) < 0 && !path[2..].Contains(':') &&
        !path.Split('\\').Any(x => x is "." or ".." || x.EndsWith(' ') || x.EndsWith('.'));

    public static string LocalDirectory(string value)
    {
        if (!IsAbsoluteWindowsDirectory(value)) throw Invalid();
        // Trailing separators are trimmed so later Equals and IsInside comparisons line up.
        var full = Path.GetFullPath(value).TrimEnd('\\', '/');
        if (new DriveInfo(Path.GetPathRoot(full)!).DriveType != DriveType.Fixed) throw Invalid();
        AssertNoReparse(full);
        return full;
    }

    public static void AssertNoReparse(string path)
    {
        // Walks from the full path up to its root, checking every component that exists.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw Invalid();
    }

    public static void AssertMissing(string path)
    {
        AssertNoReparse(path);
        if (File.Exists(path) || Directory.Exists(path)) throw Existing();
    }

    private static void RejectExistingData(string directory)
    {
        AssertNoReparse(directory);
        if (!Directory.Exists(directory)) return;
        // Depth-first walk with an explicit stack; a reparse point anywhere aborts instead of
        // being followed.
        var queue = new Stack<string>([directory]);
        while (queue.Count > 0)
            foreach (var path in Directory.EnumerateFileSystemEntries(queue.Pop()))
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw Invalid();
                // Only MSI.DAT and .fdb, .sqlite or .sqlite3 files count as existing data; other
                // files pass.
                if (attributes.HasFlag(FileAttributes.Directory)) queue.Push(path);
                else if (Path.GetFileName(path).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(path).Equals(".fdb", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(path).Equals(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetExtension(path).Equals(".sqlite3", StringComparison.OrdinalIgnoreCase)) throw Existing();
            }
    }

    public static ProvisionException Invalid() => new("InvalidInput", "Check the installation folders and setup values.");
    public static ProvisionException Existing() => new("ExistingData", "The destination contains installation data. Choose a new empty data folder.");
}
