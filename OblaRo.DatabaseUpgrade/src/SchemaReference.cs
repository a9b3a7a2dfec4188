/*
 * Loads a JSON schema reference that describes three databases, their tables, columns, keys,
 * indexes, triggers, constraints and objects, and rejects any document that does not fit the
 * expected format and release. Read deserializes the text strictly and then calls Validate, which
 * checks the header, requires the fixed set of database targets, and passes each database to
 * SchemaReferenceRules.ValidateDatabase. The records are init-only, and their arrays default to
 * empty, so array properties missing from the JSON stay empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace OblaRo.DatabaseUpgrade;

public sealed record SchemaReference
{
    public int Format { get; init; }
    public string Version { get; init; } = "";
    public SchemaDatabase[] Databases { get; init; } = Array.Empty<SchemaDatabase>();
    /// <summary>
    /// Returns an instance only after Validate has passed, so callers of Read never see an
    /// unchecked reference.
    /// </summary>
    public static SchemaReference Read(string json, string expectedVersion = "1.0.217.407")
    {
        // Null input, or text longer than 16,777,216 characters, is rejected before any parsing is
        // done.
        if (json is null || json.Length > 16777216) throw new InvalidDataException("Schema reference size is invalid.");
        // Property names must match exactly, any unknown member throws, and nesting deeper than 32
        // levels throws. A JSON literal null deserializes to null and is turned into an error.
        var value = JsonSerializer.Deserialize<SchemaReference>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 32 }) ?? throw new InvalidDataException("Schema reference is missing.");
        value.Validate(expectedVersion);
        return value;
    }
    public void Validate(string expectedVersion = "1.0.217.407")
    {
        if (Format != 1 || Version != expectedVersion || !System.Version.TryParse(Version, out var parsedVersion) || parsedVersion.ToString(4) != Version || Databases is not { Length: 3 }) throw new InvalidDataException("Unsupported schema reference format or release.");
        // There are exactly three entries, so the sorted targets must match one for one. A
        // duplicate such as DB, DB, LOGSERVER fails.
        if (!Databases.Select(x => x.Target).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(new[] { "DB", "DBSALE", "LOGSERVER" }, StringComparer.Ordinal)) throw new InvalidDataException("A schema reference must identify DB, DBSALE and LOGSERVER exactly once.");
        // Per-database rules run only after the header and target checks have passed.
        foreach (var database in Databases) SchemaReferenceRules.ValidateDatabase(database);
    }
}
public sealed record SchemaDatabase
{
    public string Target { get; init; } = "";
    public SchemaTable[] Tables { get; init; } = Array.Empty<SchemaTable>();
    public SchemaObject[] Objects { get; init; } = Array.Empty<SchemaObject>();
}
public sealed record SchemaTable
{
    public string Name { get; init; } = "";
    public SchemaColumn[] Columns { get; init; } = Array.Empty<SchemaColumn>();
    public SchemaKey[] PrimaryKeys { get; init; } = Array.Empty<SchemaKey>();
    public SchemaIndex[] Indexes { get; init; } = Array.Empty<SchemaIndex>();
    public SchemaTrigger[] Triggers { get; init; } = Array.Empty<SchemaTrigger>();
    public SchemaConstraint[] Constraints { get; init; } = Array.Empty<SchemaConstraint>();
    public bool IsView { get; init; }
    public int RelationType { get; init; }
    public string? ExternalFile { get; init; }
}
public sealed record SchemaColumn
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Position is read through SchemaOrdinalConverter instead of the default integer handling.
    /// </summary>
    [JsonConverter(typeof(SchemaOrdinalConverter))]
    public int Position { get; init; }
    public int FieldType { get; init; }
    public int? FieldSubType { get; init; }
    public int FieldLength { get; init; }
    public int? FieldPrecision { get; init; }
    public int FieldScale { get; init; }
    public int? CharacterLength { get; init; }
    public int? CharacterSetId { get; init; }
    public int? CollationId { get; init; }
    public string? CharacterSetName { get; init; }
    public string? CollationName { get; init; }
    public bool NotNull { get; init; }
    public string? DefaultSource { get; init; }
    public bool DefaultRedacted { get; init; }
    public string? ComputedSource { get; init; }
    public bool HasCheck { get; init; }
    public int Dimensions { get; init; }
    public string[] Dependencies { get; init; } = Array.Empty<string>();
}
