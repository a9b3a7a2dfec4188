using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace OblaRo.Connection.Tests;

/// <summary>
/// Fresh DB, DBSALE and LOGSERVER databases on the local Firebird server (127.0.0.1, SYSDBA; the
/// password comes from FIREBIRD_PASSWORD, default masterkey), built from the shipped schema
/// scripts the way the installer helper runs them, and dropped again on dispose.
/// </summary>
public sealed class FirebirdDatabases : IAsyncLifetime
{
    /// <summary>
    /// Each setting can be overridden from the environment. Otherwise the local server defaults are
    /// used.
    /// </summary>
    public static readonly string User = Environment.GetEnvironmentVariable("FIREBIRD_USER") ?? "SYSDBA";
    public static readonly string Password = Environment.GetEnvironmentVariable("FIREBIRD_PASSWORD") ?? "masterkey";
    public static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("FIREBIRD_PORT"), out var port) ? port : 3050;
    /// <summary>
    /// A unique folder per instance keeps test classes that run in parallel from sharing database
    /// files.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "oblaro-fb-" + Guid.NewGuid().ToString("N")[..12]);

    public FirebirdAddress Main { get; private set; } = null!;
    public FirebirdAddress Sales { get; private set; } = null!;
    public FirebirdAddress Log { get; private set; } = null!;
    public FirebirdSessionCredentials Credentials { get; } = new(User, Password);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(folder);
        // The server process writes the files, so the folder must be open to it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder, (UnixFileMode)0x1FF);
        Main = await CreateAsync("DB");
        Sales = await CreateAsync("DBSALE");
        Log = await CreateAsync("LOGSERVER");
    }

    /// <summary>
    /// Pooling is off so that no idle attachment stays open on a database that dispose later drops.
    /// </summary>
    public static string ConnectionString(FirebirdAddress address) => new FbConnectionStringBuilder
    {
        DataSource = address.Host, Port = address.Port, Database = address.Database, UserID = User, Password = Password,
        Dialect = 3, Charset = "UTF8", Pooling = false, ConnectionTimeout = 15
    }.ConnectionString;

    async Task<FirebirdAddress> CreateAsync(string name)
    {
        var address = new FirebirdAddress("127.0.0.1", Port, Path.Combine(folder, name + ".fdb"));
        // 8192-byte pages with forced writes. Because overwrite is false, creation fails if the
        // file already exists.
        await FbConnection.CreateDatabaseAsync(ConnectionString(address), 8192, true, false);
        await using var db = new FbConnection(ConnectionString(address));
        await db.OpenAsync();
        var script = new FbScript(await File.ReadAllTextAsync(Path.Combine(Templates, name + ".schema.sql")));
        script.Parse();
        foreach (var statement in script.Results)
        {
            var text = statement.Text.Trim();
            // These are isql client directives, not statements the server can run. Each statement
            // below commits on its own, so script COMMITs are also skipped.
            if (Regex.IsMatch(text, @"\A(?:SET\s+SQL\s+DIALECT|SET\s+TERM|SET\s+AUTODDL|COMMIT)\b", RegexOptions.IgnoreCase)) continue;
            // Each statement gets its own committed transaction, so objects created by DDL exist
            // before later statements refer to them.
            await using var tx = await db.BeginTransactionAsync();
            await using var command = new FbCommand(text, db, tx);
            await command.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        return address;
    }

    /// <summary>The installer bundle's templates folder, found upward from the test binaries.</summary>
    static string Templates
    {
        get
        {
            // Walks from the test binaries up to the file system root. The first ancestor holding
            // the bundle templates wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "OblaRo.Provision", "bundle", "templates");
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("The schema templates were not found.");
        }
    }

    /// <summary>Runs SQL with parameters @p0, @p1, ... on a database and commits.</summary>
    public static async Task ExecuteAsync(FirebirdAddress address, string sql, params object?[] values)
    {
        await using var db = new FbConnection(ConnectionString(address));
        await db.OpenAsync();
        await using var command = new FbCommand(sql, db);
        // A null value is sent as DBNull so the parameter still exists and binds SQL NULL.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    public static async Task<object?> ScalarAsync(FirebirdAddress address, string sql, params object?[] values)
    {
        await using var db = new FbConnection(ConnectionString(address));
        await db.OpenAsync();
        await using var command = new FbCommand(sql, db);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        var value = await command.ExecuteScalarAsync();
        // Returns null for both no row and a NULL column, so callers need not test for DBNull.
        return value is DBNull ? null : value;
    }

    public async Task DisposeAsync()
    {
        // Skips databases that were never created when InitializeAsync failed partway.
        foreach (var address in new[] { Main, Sales, Log }.Where(x => x is not null))
        {
            // Drop failures are swallowed so that the remaining databases and the folder are still
            // removed.
            try { await FbConnection.DropDatabaseAsync(ConnectionString(address)); } catch (FbException) { }
        }
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
