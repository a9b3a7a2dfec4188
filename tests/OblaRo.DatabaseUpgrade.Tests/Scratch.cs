using System.Runtime.InteropServices;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.DatabaseUpgrade.Tests;

/// <summary>
/// A temp folder that the local Firebird server (another OS user) can write into, and databases
/// created in it on the loopback server. OBLARO_TEST_FIREBIRD_PORT / _PASSWORD override 3050 /
/// masterkey.
/// </summary>
public sealed class Scratch : IDisposable
{
    [DllImport("libc")] private static extern uint umask(uint mask);
    static Scratch()
    {
        // Folders created by the code under test must stay writable for the server's backup service.
        if (!OperatingSystem.IsWindows()) umask(0);
        // As the till does at start: WIN1252 connections need the code pages before the client's
        // first connection.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "oblaro-upgrade-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string ConnectionString(string path) => new FbConnectionStringBuilder
    {
        DataSource = "127.0.0.1",
        Port = int.Parse(Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_PORT") ?? "3050"),
        Database = path,
        UserID = "SYSDBA",
        Password = Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_PASSWORD") ?? "masterkey",
        Charset = "UTF8",
        Dialect = 3,
        Pooling = false
    }.ConnectionString;

    /// <summary>Creates a Firebird database running the given DDL; returns its target.</summary>
    public MigrationTarget Firebird(string name, params string[] ddl)
    {
        var path = Path.Combine(Root, name + ".fdb");
        var connection = ConnectionString(path);
        FbConnection.CreateDatabase(connection, 8192, true, false);
        using var db = new FbConnection(connection);
        db.Open();
        foreach (var sql in ddl)
        {
            using var command = new FbCommand(sql, db);
            command.ExecuteNonQuery();
        }
        return new MigrationTarget(name, "Firebird", path.ToUpperInvariant(), connection);
    }

    public static object? Scalar(MigrationTarget target, string sql)
    {
        using var db = new FbConnection(target.ConnectionString);
        db.Open();
        using var command = new FbCommand(sql, db);
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
