/*
 * Adds to a destination Firebird table only those columns that a source database defines for it
 * but the destination lacks, so that replicated operations can be replayed. The public entry point
 * checks the configuration, skips the work when both targets resolve to the same database, and
 * serializes all callers through one process-wide gate before opening both connections. The inner
 * method compares column metadata and rejects any column it cannot add automatically. It then
 * issues the ALTER statements in one destination transaction and journals each attempt in a local
 * SQLite file as Prepared and then Committed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Sync;

// Adds only missing columns described by the peer's verified metadata;
// existing columns and rows are left alone.
public static class SyncAdditiveSchema
{
    /// <summary>
    /// Admits one schema addition at a time across every table and target pair handled in this
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task EnsureAsync(SyncRuntimeConfiguration configuration,
        string sourceTarget, string destinationTarget, string table, CancellationToken cancellation)
    {
        configuration.Validate();
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        // Matching identities mean the source and the destination are the same database, so there
        // is nothing to copy; this returns before waiting on the gate.
        if (SyncFirebird.Identity(configuration.Address(sourceTarget)) ==
            SyncFirebird.Identity(configuration.Address(destinationTarget))) return;
        await Gate.WaitAsync(cancellation);
        try {
            await using FbConnection source = SyncFirebird.Connection(configuration, sourceTarget);
            await source.OpenAsync(cancellation);
            await using FbConnection destination = SyncFirebird.Connection(configuration, destinationTarget);
            await destination.OpenAsync(cancellation);
            await EnsureAsync(source, destination, table,
                Path.Combine(configuration.WorkingDirectory!, "schema-additions.sqlite"), cancellation);
        } finally { Gate.Release(); }
    }

    /// <summary>
    /// The first two reads use separate read transactions as a cheap pre-check. Columns are read
    /// again under the proof transaction, and those results decide what is added.
    /// </summary>
    internal static async Task EnsureAsync(FbConnection source, FbConnection destination,
        string table, string journal, CancellationToken cancellation)
    {
        string name = SyncFirebird.Identifier(table);
        if (name.Length > 31) throw Review(name, "", "The table name exceeds Firebird 2.5 limits.");
        IReadOnlyList<SyncColumn> desired;
        {
            await using FbTransaction descriptions =
                SyncFirebird.Transaction(source, false, null, null);
            desired = await SyncFirebird.ColumnsAsync(source, descriptions, name, cancellation);
        }
        {
            await using FbTransaction descriptions =
                SyncFirebird.Transaction(destination, false, null, null);
            IReadOnlyList<SyncColumn> existing = await SyncFirebird.ColumnsAsync(
                destination, descriptions, name, cancellation);
            // Computed source columns are never added, so they do not count as missing; names must
            // match exactly.
            if (desired.All(column => column.Computed ||
                    existing.Any(current => current.Name == column.Name))) return;
        }
        await using FbTransaction proof =
            SyncFirebird.Transaction(destination, true, name, null);
        IReadOnlyList<SyncColumn> actual = await SyncFirebird.ColumnsAsync(destination, proof, name, cancellation);
        SyncColumn[] missing = desired.Where(column => !column.Computed &&
            actual.All(current => current.Name != column.Name)).ToArray();
        if (missing.Length == 0) return;
        if (missing.Length > 64) throw Review(name, "",
            "Too many missing fields for one automatic schema repair.");
        // Every definition is built before anything is changed or journaled, so one unsupported
        // column throws with the table untouched.
        string[] definitions = missing.Select(column => Definition(name, column)).ToArray();
        await using (FbTransaction descriptions =
            SyncFirebird.Transaction(source, false, null, null)) {
            foreach (SyncColumn field in missing) {
                // Counts index segments on the field plus dependencies of system-flagged triggers
                // on it; a nonzero total means the column carries an index or constraint that a
                // plain ADD cannot recreate.
                await using FbCommand command = SyncFirebird.Command(source, descriptions, """
SELECT (SELECT COUNT(*) FROM RDB$INDEX_SEGMENTS s
  JOIN RDB$INDICES i ON i.RDB$INDEX_NAME=s.RDB$INDEX_NAME
  WHERE i.RDB$RELATION_NAME=@table AND s.RDB$FIELD_NAME=@field)
  + (SELECT COUNT(*) FROM RDB$DEPENDENCIES d JOIN RDB$TRIGGERS t
  ON t.RDB$TRIGGER_NAME=d.RDB$DEPENDENT_NAME
  WHERE d.RDB$DEPENDED_ON_NAME=@table AND d.RDB$FIELD_NAME=@field
  AND d.RDB$DEPENDENT_TYPE=2 AND COALESCE(t.RDB$SYSTEM_FLAG,0)<>0)
FROM RDB$DATABASE
""");
                command.Parameters.Add("@table", FbDbType.VarChar).Value = name;
                command.Parameters.Add("@field", FbDbType.VarChar).Value = field.Name;
                if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellation)) > 0)
                    throw Review(name, field.Name,
                        "The missing field requires its index or constraint migration before replay.");
            }
        }
        // A NOT NULL column without a default can only be added to an empty table; FIRST 1 returns
        // no row, and so null, when the table has none.
        if (missing.Any(column => column.Required && !column.HasDefault)) {
            await using FbCommand command = SyncFirebird.Command(destination, proof,
                "SELECT FIRST 1 1 FROM " + SyncFirebird.Quote(name));
            if (await command.ExecuteScalarAsync(cancellation) != null)
                throw Review(name, missing.First(column => column.Required && !column.HasDefault).Name,
                    "A required missing field has no verified default for existing rows. Its data must be restored before applying the operation.");
        }
        // SHA-256 over the upper-cased database path and data source, the table and the
        // definitions. The same repair on the same destination always yields the same id, so the
        // Committed write updates the Prepared row.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            destination.Database.ToUpperInvariant() + "\n" + destination.DataSource.ToUpperInvariant()
            + "\n" + name + "\n" + string.Join("\n", definitions))));
        // Written before any ALTER, so a failure in the ALTERs or the commit leaves the row at
        // Prepared.
        Record(journal, fingerprint, name, definitions, "Prepared");
        foreach (string definition in definitions) {
            await using FbCommand command = SyncFirebird.Command(destination, proof,
                "ALTER TABLE " + SyncFirebird.Quote(name) + " ADD " + definition);
            await command.ExecuteNonQueryAsync(cancellation);
        }
        // All added columns become visible together, or none do if the commit fails.
        await proof.CommitAsync(cancellation);
        Record(journal, fingerprint, name, definitions, "Committed");
        SyncTransactionTrace.Record("Schema added", name, "", "Missing fields were added from verified peer metadata; existing columns and rows were preserved.", "");
    }

    /// <summary>
    /// Builds one ADD clause from source metadata and throws a review exception for anything
    /// outside the supported subset. For example, Type 8, Subtype 2, Precision 9, Scale 2 gives
    /// DECIMAL(9,2), while Type 8, Subtype 0, Scale 2 matches no arm and throws.
    /// </summary>
    internal static string Definition(string table, SyncColumn c)
    {
        string name = SyncFirebird.Identifier(c.Name);
        if (name.Length > 31 || c.Computed || c.HasValidation || c.IsArray)
            throw Review(table, name, "This missing field needs its versioned schema migration.");
        // Scaled exact numerics are accepted only with Subtype 1 or 2, a precision from 1 to 18,
        // and a scale no larger than the precision. Other 7, 8 or 16 cases need scale 0 and
        // subtype 0, or they fall through to null.
        string type = c.Type switch {
            7 or 8 or 16 when c.Subtype is 1 or 2 && c.Precision is >= 1 and <= 18 && c.Scale >= 0
                && c.Scale <= c.Precision => $"{(c.Subtype == 1 ? "NUMERIC" : "DECIMAL")}({c.Precision.ToString(CultureInfo.InvariantCulture)},{c.Scale.ToString(CultureInfo.InvariantCulture)})",
            7 when c.Scale == 0 && c.Subtype == 0 => "SMALLINT",
            8 when c.Scale == 0 && c.Subtype == 0 => "INTEGER",
            16 when c.Scale == 0 && c.Subtype == 0 => "BIGINT",
            10 => "FLOAT",
            27 => "DOUBLE PRECISION",
            12 => "DATE",
            13 => "TIME",
            35 => "TIMESTAMP",
            14 or 37 when c.Length is > 0 and <= 32765 =>
                (c.Type == 14 ? "CHAR" : "VARCHAR") + "(" + c.Length.ToString(CultureInfo.InvariantCulture) + ")",
            261 when c.Subtype is 0 or 1 => "BLOB SUB_TYPE " + c.Subtype.ToString(CultureInfo.InvariantCulture),
            _ => null } ?? throw Review(table, name, "The missing field type requires a reviewed migration.");
        // Text means CHAR, VARCHAR or a blob with Subtype 1, and each of these must carry a known
        // character set.
        bool text = c.Type is 14 or 37 || (c.Type == 261 && c.Subtype == 1);
        if (text) {
            if (string.IsNullOrWhiteSpace(c.CharacterSet))
                throw Review(table, name, "The missing text field has no verified character set.");
            type += " CHARACTER SET " + SyncFirebird.Identifier(c.CharacterSet);
        }
        string result = SyncFirebird.Quote(name) + " " + type;
        if (c.HasDefault) {
            string value = c.DefaultExpression!;
            // A default must be at most 1024 characters and be one of three forms: a signed
            // decimal such as -12.5, a quoted string without line breaks such as 'it''s', or NULL.
            // An expression such as CURRENT_DATE throws, and so does NULL on a required column.
            if (value.Length > 1024 || !Regex.IsMatch(value,
                    "\\A(?:[+-]?[0-9]+(?:\\.[0-9]+)?|'(?:[^'\\r\\n]|'')*'|NULL)\\z",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                || (c.Required && value.Equals("NULL", StringComparison.OrdinalIgnoreCase)))
                throw Review(table, name, "The missing field default requires a reviewed migration.");
            result += " DEFAULT " + value;
        }
        if (c.Required) result += " NOT NULL";
        // A collation is appended only to CHAR and VARCHAR, never to text blobs.
        if (text && c.Type != 261 && !string.IsNullOrWhiteSpace(c.Collation))
            result += " COLLATE " + SyncFirebird.Identifier(c.Collation);
        return result;
    }

    /// <summary>
    /// Attaches the table and field names so that callers can report which column blocked the
    /// repair.
    /// </summary>
    private static SyncReviewException Review(string table, string field, string message) =>
        new(message) { Table = table, Field = field };

    /// <summary>
    /// Opens a fresh unpooled SQLite connection on each call and creates the journal table if
    /// needed. On a repeated id, only state and updated change, so table_name and definitions keep
    /// the values from the first write.
    /// </summary>
    private static void Record(string path, string id, string table, string[] definitions, string state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        using SqliteConnection c = new(builder.ToString());
        c.Open();
        using SqliteCommand command = c.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS additions(id TEXT PRIMARY KEY, table_name TEXT NOT NULL, definitions TEXT NOT NULL, state TEXT NOT NULL, updated TEXT NOT NULL);";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO additions VALUES($id,$table,$definitions,$state,$time) ON CONFLICT(id) DO UPDATE SET state=excluded.state,updated=excluded.updated";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$table", table);
        // Stores a JSON array of SHA-256 hex digests, one per definition, rather than the DDL text
        // itself.
        command.Parameters.AddWithValue("$definitions", JsonSerializer.Serialize(
            definitions.Select(value => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))))));
        command.Parameters.AddWithValue("$state", state);
        // The UTC round-trip format keeps the offset and sub-second precision.
        command.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }
}
