/*
 * Registers a sequence writer in a newly prepared Firebird queue database: two external UDF
 * declarations, a procedure that uses them, and an after-insert trigger on LOGSQL that writes each
 * new row's ID, wrapped in RECNUM tags, to a local marker file. InstallAsync goes ahead only for a
 * brand-new server whose database and marker files exist and whose LOGSQL is empty. It then runs
 * the statements from Statements in one transaction over a loopback connection. Firebird errors
 * come back as a single ProvisionException.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Net;

namespace OblaRo.Provision;

public static class ServerSequenceWriter
{
    public static async Task InstallAsync(
        ProvisionRequest request, ProvisionPaths paths, string markerPath,
        CancellationToken cancellation = default)
    {
        // Only Server mode with no existing database names goes ahead; anything else is treated as
        // existing data.
        if (request.Mode != "Server" || paths.ExistingDatabaseNames.Count != 0)
            throw Existing();
        var marker = ValidateMarkerPath(markerPath);
        ProvisionValidation.AssertNoReparse(paths.LogDatabase);
        if (!Path.IsPathFullyQualified(paths.LogDatabase) ||
            !File.Exists(paths.LogDatabase) || new FileInfo(paths.LogDatabase).Length == 0)
            throw new ProvisionException("SequenceWriterDatabaseMissing",
                "Prepare the new server queue database before registering its sequence writer.");
        if (!File.Exists(marker))
            throw new ProvisionException("SequenceMarkerMissing",
                "Create the new server's initial sequence file before registering its writer.");
        // Pooling is off so the session is not reused, and NoDatabaseTriggers stops database-level
        // triggers from firing on connect.
        var connectionString = new FbConnectionStringBuilder
        {
            DataSource = IPAddress.Loopback.ToString(), Port = request.LocalPort,
            Database = paths.LogDatabase, UserID = request.User, Password = request.Password,
            Charset = "UTF8", Dialect = 3, Pooling = false, ConnectionTimeout = 15,
            NoDatabaseTriggers = true
        }.ConnectionString;
        await using var connection = new FbConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellation);
            await using var transaction = connection.BeginTransaction();
            try
            {
                // Any non-null ID in LOGSQL means the server is not new, so the method stops
                // before any definitions are created.
                await using (var command = new FbCommand(
                    "SELECT FIRST 1 ID FROM LOGSQL", connection, transaction))
                {
                    command.CommandTimeout = 15;
                    var existing = await command.ExecuteScalarAsync(cancellation);
                    if (existing is not null and not DBNull)
                        throw Existing();
                }
                // The order matters: the UDFs must be declared before the procedure that calls
                // them, and the procedure must exist before the trigger that executes it.
                foreach (var statement in Statements(marker))
                {
                    await using var command = new FbCommand(statement, connection, transaction);
                    command.CommandTimeout = 15;
                    await command.ExecuteNonQueryAsync(cancellation);
                }
                // Cancellation is checked once before commit; the commit itself gets
                // CancellationToken.None so it is not interrupted midway.
                cancellation.ThrowIfCancellationRequested();
                await transaction.CommitAsync(CancellationToken.None);
            }
            catch
            {
                // Rollback errors are swallowed so the original exception is rethrown;
                // non-Firebird exceptions, such as Existing or cancellation, pass the outer catch
                // unchanged.
                try { await transaction.RollbackAsync(CancellationToken.None); }
                catch (FbException) { }
                throw;
            }
        }
        catch (FbException)
        {
            // Only FbException from connecting, querying or creating definitions is mapped here.
            throw new ProvisionException("SequenceWriterInstallationFailed",
                "The new server sequence writer could not be registered. Check the approved UDF and existing definition names; existing definitions were not replaced.");
        }
    }
    internal static string ValidateMarkerPath(string path)
    {
        // The path must have drive-letter form, and any colon after the drive is rejected. For
        // example, C:\q\seq.txt passes, while C:\q\seq.txt:s (a stream name) fails.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 255 ||
            path.Any(char.IsControl) || path.Length < 4 ||
            !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.IndexOf(':', 2) >= 0 || !Path.IsPathFullyQualified(path))
            throw InvalidPath();
        try
        {
            // GetFullPath collapses segments such as "..", so length and file name are checked
            // again on the result.
            path = Path.GetFullPath(path);
            if (path.Length > 255 ||
                string.IsNullOrEmpty(Path.GetFileName(path)) ||
                new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
            throw InvalidPath();
            ProvisionValidation.AssertNoReparse(path);
            // A directory with the marker's name is rejected, since the trigger writes to a file.
            if (Directory.Exists(path))
                throw InvalidPath();
            return path;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException
            or IOException or UnauthorizedAccessException or ProvisionException)
        {
            // The listed failures, including DriveInfo and reparse checks, all surface as the same
            // InvalidPath error.
            throw InvalidPath();
        }
    }
    internal static string[] Statements(string markerPath)
    {
        // The path is validated again here and its single quotes are doubled for the SQL literal,
        // so C:\o'k.txt becomes C:\o''k.txt.
        var marker = ValidateMarkerPath(markerPath).Replace("'", "''", StringComparison.Ordinal);
        return ["DECLARE EXTERNAL FUNCTION FILE_CREATE CSTRING(1024) CHARACTER SET NONE RETURNS INTEGER BY VALUE ENTRY_POINT 'File_create' MODULE_NAME 'udf_file'",
            "DECLARE EXTERNAL FUNCTION FILE_WRITE CSTRING(1024) CHARACTER SET NONE, CSTRING(1024) CHARACTER SET NONE RETURNS INTEGER BY VALUE ENTRY_POINT 'File_write' MODULE_NAME 'udf_file'",
            "CREATE PROCEDURE FILEWRITE (DESTFILE VARCHAR(255) CHARACTER SET NONE,\nSTRWRITE VARCHAR(1024) CHARACTER SET NONE)\nAS\nDECLARE VARIABLE RES INTEGER;\nBEGIN\n  RES = -100;\n  RES = FILE_CREATE(DESTFILE);\n  IF (RES <> 0) THEN\n  BEGIN\n    SUSPEND;\n    EXIT;\n  END\n  RES = FILE_WRITE(DESTFILE, STRWRITE);\n  IF (RES <> 0) THEN\n  BEGIN\n    SUSPEND;\n    EXIT;\n  END\nEND",
            "CREATE TRIGGER LOGSQL_BI FOR LOGSQL ACTIVE AFTER INSERT POSITION 1 AS BEGIN EXECUTE PROCEDURE FILEWRITE('" + marker + "','<RECNUM>'||TRIM(NEW.ID)||'</RECNUM>'); END"];
    }
    private static ProvisionException Existing()
    { return new("SequenceWriterExistingData", "Register the sequence writer only while creating a completely new server; existing databases and definitions are preserved."); }
    private static ProvisionException InvalidPath()
    { return new("SequenceMarkerPath", "The server sequence file must use a local absolute path without redirects or alternate data streams."); }
}
