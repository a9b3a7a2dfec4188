/*
 * Builds the list of databases an upgrade may change on this computer, from the verified profile's
 * topology and the migration plan filtered to the context's role. Firebird targets DB, DBSALE and
 * LOGSERVER are included only when a Firebird migration names them, and each must be hosted
 * locally; SQLite files are included only when a SQLite migration names them and the file exists.
 * Every path goes through LocalPath, and each target's Identity is its uppercased local file path.
 */
using OblaRo.Core;

namespace OblaRo.DatabaseUpgrade;
public sealed record InstalledDatabaseContext(MsiInstallation Installation, VerifiedInstallationProfile Profile,
    string Role, string User, string Password, string SyncDirectory)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, including
    /// Password.
    /// </summary>
    public override string ToString() => "Verified database upgrade context";
}
public static class InstalledDatabases
{
    /// <summary>
    /// Expands the path, rejects UNC paths, then checks the path and each existing ancestor for a
    /// reparse point.
    /// </summary>
    public static string LocalPath(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Path.IsPathFullyQualified(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Database upgrades require a local path.");
        // For C:\A\b.fdb this checks C:\A\b.fdb, C:\A and C:\; GetDirectoryName of the root
        // returns null, which ends the loop.
        for (string? c = full; !string.IsNullOrEmpty(c); c = Path.GetDirectoryName(c))
            if ((File.Exists(c) || Directory.Exists(c))
                && (File.GetAttributes(c) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                throw new InvalidDataException("Database upgrade paths cannot contain links.");
        return full;
    }
    /// <summary>
    /// A socket server is "Server"; otherwise both remote database names must be set for
    /// "Register", else the role is unknown and this throws.
    /// </summary>
    public static string Role(MsiConfiguration config) => config.SocketServer ? "Server"
        : string.IsNullOrWhiteSpace(config.RemoteDatabase) || string.IsNullOrWhiteSpace(config.RemoteSalesDatabase)
            ? throw new InvalidDataException("The saved server/register role is not available.") : "Register";
    /// <summary>
    /// Accepts "localhost", this machine's name, a loopback IP or an IP bound to a local interface;
    /// any other name, even one resolving here, counts as remote.
    /// </summary>
    public static bool LocalHost(string host) => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        || System.Net.IPAddress.TryParse(host, out var address) && (System.Net.IPAddress.IsLoopback(address)
            || System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address))));
    public static IReadOnlyList<MigrationTarget> Resolve(string installRoot, InstalledDatabaseContext context,
        MigrationPlan plan)
    {
        var root = LocalPath(installRoot);
        var topology = context.Profile.Resolve(context.Installation);
        // Role filtering is applied once here and governs both Firebird and SQLite targets.
        var applicable = plan.Migrations.Where(m => m.Roles.Contains(context.Role)).ToArray();
        var result = new List<MigrationTarget>();
        foreach (var target in topology.Where(t => t.Name is "DB" or "DBSALE" or "LOGSERVER"))
        {
            // Targets without a Firebird migration are skipped before any connection, so remote
            // ones don't throw.
            if (!applicable.Any(m => m.Engine == "Firebird" && m.Targets.Contains(target.Name))) continue;
            if (!LocalHost(target.Address.Host)) throw new InvalidDataException("Shared database changes must run on their server: " + target.Name);
            var builder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder { DataSource = target.Address.Host,
                Port = target.Address.Port, Database = target.Address.Database, UserID = context.User, Password = context.Password,
                Charset = "WIN1252", Pooling = false, ConnectionTimeout = 15, Dialect = 3 };
            var cs = builder.ToString();
            using var c = new FirebirdSql.Data.FirebirdClient.FbConnection(cs); c.Open();
            using var command = new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT MON$DATABASE_NAME FROM MON$DATABASE", c)
            { CommandTimeout = 15 };
            // Uses the file the server reports having open rather than the configured name, then
            // requires it to be a local, existing file.
            var path = Convert.ToString(command.ExecuteScalar())?.Trim() ?? throw new InvalidDataException("Cannot identify the local database.");
            path = LocalPath(path);
            if (!File.Exists(path)) throw new InvalidDataException("The Firebird file must exist on this computer.");
            // Uppercasing makes paths differing only in letter case yield the same Identity.
            result.Add(new(target.Name, "Firebird", path.ToUpperInvariant(), cs));
        }
        // Single throws if DB or DBSALE is missing or repeated, even when no Firebird migration
        // applies.
        var db = topology.Single(t => t.Name == "DB").Address;
        var sale = topology.Single(t => t.Name == "DBSALE").Address;
        // The gateway is used here only for TargetId, which names the per-sale SQLite files.
        var sales = new OblaRo.Connection.FirebirdSaleGateway(db, sale, new OblaRo.Connection.FirebirdSessionCredentials(context.User, context.Password));
        var data = Path.Combine(root, "Data");
        var station = context.Installation.Configuration.Station;
        void Sqlite(string name, string path)
        {
            // A missing file or one with no matching migration is skipped silently.
            if (!applicable.Any(m => m.Engine == "SQLite" && m.Targets.Contains(name)) || !File.Exists(path)) return;
            path = LocalPath(path);
            result.Add(new(name, "SQLite", path.ToUpperInvariant(), new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            { DataSource = path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 15 }.ToString()));
        }
        Sqlite("Commercial", Path.Combine(data, $"pos01-commercial-{sales.TargetId}-{station}.sqlite"));
        Sqlite("Lottery", Path.Combine(data, $"lottery-{sales.TargetId}.sqlite"));
        Sqlite("Numbering", Path.Combine(data, "commercial-numbers.sqlite"));
        Sqlite("HoldNumbers", Path.Combine(data, "pos01-hold-reference-sequence.sqlite"));
        Sqlite("Local", Path.Combine(Path.GetDirectoryName(context.Installation.FilePath)!, "LOCAL.sqlite"));
        var sync = context.SyncDirectory;
        // A missing sync folder is skipped; only top-level *.sqlite files are taken, all under the
        // name "Sync".
        if (sync is not null && Directory.Exists(sync))
        {
            sync = LocalPath(sync);
            foreach (var file in Directory.EnumerateFiles(sync, "*.sqlite", SearchOption.TopDirectoryOnly)) Sqlite("Sync", file);
        }
        return result;
    }
}
