/*
 * Reads a database upgrade plan from JSON, checks it against a fixed shape, and turns its additive
 * schema operations into Firebird or SQLite DDL text. Read deserializes the plan and calls
 * Validate before returning it. Validate rejects any plan whose migrations, targets, identifiers,
 * column types or keys fall outside the accepted rules. Sql and ColumnSql then build CREATE TABLE
 * or ALTER TABLE ADD statements with quoted, upper-cased identifiers. A separate result record
 * reports the outcome of one migration and whether it counts as ready.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OblaRo.DatabaseUpgrade;

public sealed record SchemaMigration(
    string Id,
    string Engine,
    string[] Roles,
    string[] Targets,
    string[] RequiredTables,
    MigrationOperation[] Operations)
{
    /// <summary>
    /// SHA-256 of this record's own JSON form, as lowercase hex, so changing any field changes it;
    /// JsonIgnore keeps the property out of that serialization.
    /// </summary>
    [JsonIgnore]
    public string Checksum => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this)))
        .ToLowerInvariant();
}

public sealed record MigrationPlan(
    string Mode,
    int RunnerVersion,
    bool BackwardCompatible,
    SchemaMigration[] Migrations)
{
    public static MigrationPlan Read(System.Text.Json.JsonElement value)
    {
        var plan = System.Text.Json.JsonSerializer.Deserialize<MigrationPlan>(value)
            ?? throw new InvalidDataException("Missing database plan.");
        plan.Validate();
        return plan;
    }

    public void Validate()
    {
        // Only a "Versioned" plan with RunnerVersion 1, BackwardCompatible true and 1 to 256
        // migrations is accepted.
        if (Mode != "Versioned" || RunnerVersion != 1 || !BackwardCompatible || Migrations is null
            || Migrations.Length is <= 0 or > 256)
            throw new InvalidDataException("Unsupported database plan.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Starts empty so the first Id always compares greater; each later Id must sort strictly
        // after the one before it by ordinal comparison, e.g. "000001-a" then "000002-b" passes,
        // but the reverse order throws.
        var previous = "";
        foreach (var migration in Migrations) {
            if (!Regex.IsMatch(migration.Id ?? "", "^[0-9]{6}-[a-z0-9-]{1,80}$") || !ids.Add(migration.Id)
                || string.CompareOrdinal(previous, migration.Id) >= 0)
                throw new InvalidDataException("Migrations must have unique ordered identities.");
            previous = migration.Id;
            // Allowed target names depend on the engine: Firebird and SQLite each have their own
            // fixed set.
            if (migration.Engine is not ("Firebird" or "SQLite") || migration.Roles is not { Length: > 0 }
                || !migration.Roles.All(x => x is "Server" or "Register")
                || migration.Targets is not { Length: > 0 }
                || !migration.Targets.All(x => migration.Engine == "Firebird"
                    ? x is "DB" or "DBSALE" or "LOGSERVER"
                    : x is "Commercial" or "Local" or "Numbering" or "HoldNumbers" or "Lottery" or "Sync"))
                throw new InvalidDataException("Invalid migration destination.");
            // RequiredTables may be empty but not null; each migration needs 1 to 128 operations.
            if (migration.RequiredTables is null || migration.Operations is not { Length: > 0 and <= 128 })
                throw new InvalidDataException("Invalid migration operations.");
            foreach (var table in migration.RequiredTables) Identifier(table);
            foreach (var operation in migration.Operations) {
                Identifier(operation.Table);
                if (operation.Table.Equals("GALAXY_SCHEMA_VERSION", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The migration journal is reserved.");
                // AddColumn must carry exactly one column and no primary key; CreateTable may have
                // up to 128 columns.
                if (operation.Kind is not ("CreateTable" or "AddColumn")
                    || operation.Columns is not { Length: > 0 and <= 128 }
                    || (operation.Kind == "AddColumn" && (operation.Columns.Length != 1
                        || operation.PrimaryKey is { Length: > 0 })))
                    throw new InvalidDataException("Only reviewed additive schema operations are supported.");
                // Names are compared upper-cased, matching Identifier, so "id" and "ID" count as
                // the same column.
                if (operation.Columns.Select(c => c.Name.ToUpperInvariant()).Distinct().Count() != operation.Columns.Length)
                    throw new InvalidDataException("Repeated column.");
                foreach (var column in operation.Columns) {
                    Identifier(column.Name);
                    // The generated SQL is discarded here; the call only throws for an unsupported
                    // type or out-of-range length.
                    ColumnSql(column, migration.Engine);
                }
                if (operation.PrimaryKey is not null)
                    foreach (var key in operation.PrimaryKey) {
                        Identifier(key);
                        // Each key must match a declared column ignoring case; Date and Timestamp
                        // columns are refused as keys because they default to NULL.
                        var column = operation.Columns.SingleOrDefault(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                        if (column is null or { Type: "Date" or "Timestamp" })
                            throw new InvalidDataException("Invalid primary key.");
                    }
            }
        }
    }
    public static string Identifier(string value)
    {
        // One to 31 characters, starting with a letter or underscore; the value is returned
        // upper-cased.
        if (!Regex.IsMatch(value ?? "", "^[A-Za-z_][A-Za-z0-9_]{0,30}$"))
            throw new InvalidDataException("Invalid schema identifier.");
        return value!.ToUpperInvariant();
    }
    /// <summary>
    /// Wraps the upper-cased identifier in double quotes, e.g. order_id becomes "ORDER_ID".
    /// </summary>
    public static string Q(string name) => "\"" + Identifier(name) + "\"";
    public static string ColumnSql(MigrationColumn column, string engine)
    {
        // Decimal needs Length 1 to 18 and Scale 0 to Length, e.g. Length 10 and Scale 2 give
        // DECIMAL(10,2); Text needs Length 1 to 4096 but becomes plain TEXT on SQLite.
        var sqlite = engine == "SQLite"; var type = column.Type switch {
            "Integer" => "INTEGER",
            "BigInteger" => "BIGINT",
            "Boolean" => sqlite ? "INTEGER" : "SMALLINT",
            "Decimal" when column.Length is >= 1 and <= 18 && column.Scale is >= 0 && column.Scale <= column.Length => $"DECIMAL({column.Length},{column.Scale})",
            "Text" when column.Length is >= 1 and <= 4096 => sqlite ? "TEXT" : $"VARCHAR({column.Length})",
            "Date" => "DATE",
            "Timestamp" => "TIMESTAMP",
            _ => throw new InvalidDataException("Unsupported column type.")
        };
        // Date and Timestamp stay nullable; Text defaults to an empty string and other types
        // default to 0, both NOT NULL, e.g. a Firebird Text column name with Length 40 gives
        // "NAME" VARCHAR(40) DEFAULT '' NOT NULL.
        var defaultSql = column.Type is "Date" or "Timestamp" ? " DEFAULT NULL" : (column.Type == "Text" ? " DEFAULT '' NOT NULL" : " DEFAULT 0 NOT NULL");
        return Q(column.Name) + " " + type + defaultSql;
    }
    /// <summary>
    /// Expects an operation that already passed Validate, since AddColumn reads Columns[0] without
    /// checks.
    /// </summary>
    public static string Sql(MigrationOperation operation, string engine)
    {
        if (operation.Kind == "AddColumn")
            return "ALTER TABLE " + Q(operation.Table) + " ADD " + ColumnSql(operation.Columns[0], engine);
        var parts = operation.Columns.Select(c => ColumnSql(c, engine)).ToList();
        if (operation.PrimaryKey is { Length: > 0 })
            parts.Add("PRIMARY KEY (" + string.Join(",", operation.PrimaryKey.Select(Q)) + ")");
        return "CREATE TABLE " + Q(operation.Table) + " (" + string.Join(",", parts) + ")";
    }
}

public sealed record ModifierExtraAddonsMigrationResult(
    string State,
    string OriginalDisposition,
    string TargetIdentity,
    string MigrationId,
    string Checksum,
    MigrationEvidence? Evidence)
{
    /// <summary>
    /// Three states count as ready: Applied, Adopted and AlreadyApplied.
    /// </summary>
    public bool Ready => State is "Applied" or "Adopted" or "AlreadyApplied";
    public bool BackupEvidenceAvailable => Evidence is not null;
}
