/*
 * Keeps a one-row SQLite table next to MSI.DAT holding three 0/1 flags and a command text.
 * EnsureCreated must run before Read or Write, because both throw "Local status is missing." when
 * row 1 is absent. Each call opens and closes its own connection through Open. Validate checks
 * values before any write and again after every read, mirroring the table's CHECK constraints.
 */
using Microsoft.Data.Sqlite;

namespace OblaRo.Remote;

public sealed class RemoteLocalStatus(string path)
{
    /// <summary>
    /// Puts the database in the MSI file's folder, so C:\OblaRo\MSI.DAT gives
    /// C:\OblaRo\LOCAL.sqlite.
    /// </summary>
    public static string PathForMsi(string msiPath)
    {
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(msiPath))!, "LOCAL.sqlite");
    }

    SqliteConnection Open(bool readOnly = false)
    {
        // The local-path check runs on every open, so a path that has become a link or moved to a
        // non-fixed drive since the last call is refused.
        RemoteMsiIdentity.AssertLocalPath(path);
        // With pooling off, the file is released as soon as the connection is disposed, and the
        // 1-second default timeout makes commands give up quickly on a busy database.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(path),
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 1
        }.ToString());
        // If Open fails, for example a read-only open of a file that does not exist, the
        // connection is disposed before the exception is rethrown.
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public void EnsureCreated(LocalStatus? initial = null)
    {
        // Without an argument, the row starts with all flags at 0 and an empty command.
        initial ??= new LocalStatus(0, 0, 0, "");
        Validate(initial);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR IGNORE leaves an existing row 1 untouched, so the initial values apply only on
        // first creation, and CHECK(ID=1) rejects any second row.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS STATUS (
    ID INTEGER PRIMARY KEY CHECK(ID=1),
    OBLARO INTEGER NOT NULL DEFAULT 0 CHECK(OBLARO IN (0,1)),
    NEWVERSION INTEGER NOT NULL DEFAULT 0 CHECK(NEWVERSION IN (0,1)),
    SCANNER INTEGER NOT NULL DEFAULT 0 CHECK(SCANNER IN (0,1)),
    CMD TEXT NOT NULL DEFAULT '' CHECK(length(CMD)<=4096));
INSERT OR IGNORE INTO STATUS(ID,OBLARO,NEWVERSION,SCANNER,CMD) VALUES(1,$pos,$version,$scanner,$command);
""";
        Parameters(command, initial);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    public LocalStatus Read()
    {
        using var connection = Open(true);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT OBLARO,NEWVERSION,SCANNER,CMD FROM STATUS WHERE ID=1";
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidDataException("Local status is missing.");
        var value = new LocalStatus(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetString(3));
        Validate(value);
        return value;
    }

    public void Write(LocalStatus status)
    {
        Validate(status);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "UPDATE STATUS SET OBLARO=$pos,NEWVERSION=$version,SCANNER=$scanner,CMD=$command WHERE ID=1";
        Parameters(command, status);
        // Zero rows updated means the row was never created. The throw skips Commit, so the
        // transaction is rolled back when it is disposed.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("Local status is missing.");
        transaction.Commit();
    }

    static void Validate(LocalStatus value)
    {
        // Rejects, for example, LocalStatus(2, 0, 0, "") and any command containing a NUL
        // character, before SQLite sees the value.
        if (value.OblaRo is < 0 or > 1 || value.NewVersion is < 0 or > 1 || value.Scanner is < 0 or > 1 ||
            value.Command is null || value.Command.Length > 4096 || value.Command.Contains('\0'))
            throw new InvalidDataException("Invalid local status.");
    }

    static void Parameters(SqliteCommand command, LocalStatus value)
    {
        command.Parameters.AddWithValue("$pos", value.OblaRo);
        command.Parameters.AddWithValue("$version", value.NewVersion);
        command.Parameters.AddWithValue("$scanner", value.Scanner);
        command.Parameters.AddWithValue("$command", value.Command);
    }
}
