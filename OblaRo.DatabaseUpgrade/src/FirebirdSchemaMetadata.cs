/*
 * Reads a Firebird database's user schema from its system tables into a SchemaDatabase model,
 * which is validated before it is returned. ReadAsync runs a series of catalog queries through
 * Rows on one connection and transaction. It then joins their rows in memory into tables, with
 * columns, keys, indexes, triggers and constraints, plus a sorted list of other objects. Each
 * definition is reduced to a SHA-256 hash by Hash, so two schemas can be compared by name and
 * hash. Column, parameter and domain defaults that SensitiveDefault flags are dropped or replaced
 * with a fixed placeholder before anything is hashed or stored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.DatabaseUpgrade;

public static class FirebirdSchemaMetadata
{
    /// <summary>
    /// Each query is awaited in turn on the caller's transaction, so all rows come from one
    /// snapshot; target is copied into the model as given.
    /// </summary>
    public static async Task<SchemaDatabase> ReadAsync(FbConnection db, FbTransaction tx, string target, CancellationToken cancellation = default)
    {
        var tables = await Rows(db, tx, "SELECT TRIM(RDB$RELATION_NAME), COALESCE(RDB$RELATION_TYPE,0), RDB$EXTERNAL_FILE, RDB$VIEW_SOURCE FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$RELATION_NAME", cancellation);
        // Column 14 takes the column's own default before the domain's, and column 18 is the
        // domain name, which the redaction of domain defaults uses further down.
        var fields = await Rows(db, tx, """
SELECT TRIM(rf.RDB$RELATION_NAME),TRIM(rf.RDB$FIELD_NAME),rf.RDB$FIELD_POSITION,
  f.RDB$FIELD_TYPE,f.RDB$FIELD_SUB_TYPE,f.RDB$FIELD_LENGTH,f.RDB$FIELD_PRECISION,COALESCE(f.RDB$FIELD_SCALE,0),
  f.RDB$CHARACTER_LENGTH,f.RDB$CHARACTER_SET_ID,COALESCE(rf.RDB$COLLATION_ID,f.RDB$COLLATION_ID),
  TRIM(cs.RDB$CHARACTER_SET_NAME),TRIM(co.RDB$COLLATION_NAME),COALESCE(rf.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0),
  COALESCE(rf.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),f.RDB$COMPUTED_SOURCE,
  CASE WHEN f.RDB$VALIDATION_BLR IS NULL THEN 0 ELSE 1 END,COALESCE(f.RDB$DIMENSIONS,0),TRIM(f.RDB$FIELD_NAME)
FROM RDB$RELATION_FIELDS rf JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME=rf.RDB$RELATION_NAME
JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=rf.RDB$FIELD_SOURCE
LEFT JOIN RDB$CHARACTER_SETS cs ON cs.RDB$CHARACTER_SET_ID=f.RDB$CHARACTER_SET_ID
LEFT JOIN RDB$COLLATIONS co ON co.RDB$CHARACTER_SET_ID=f.RDB$CHARACTER_SET_ID AND co.RDB$COLLATION_ID=COALESCE(rf.RDB$COLLATION_ID,f.RDB$COLLATION_ID,0)
WHERE COALESCE(r.RDB$SYSTEM_FLAG,0)=0 ORDER BY rf.RDB$RELATION_NAME,rf.RDB$FIELD_POSITION
""", cancellation);
        // Index rows are not limited to user tables here; only rows whose relation name matches a
        // table read above are ever used.
        var indexes = await Rows(db, tx, "SELECT TRIM(RDB$RELATION_NAME),TRIM(RDB$INDEX_NAME),COALESCE(RDB$UNIQUE_FLAG,0),COALESCE(RDB$INDEX_TYPE,0),COALESCE(RDB$INDEX_INACTIVE,0),RDB$EXPRESSION_SOURCE FROM RDB$INDICES ORDER BY RDB$RELATION_NAME,RDB$INDEX_NAME", cancellation);
        var segments = await Rows(db, tx, "SELECT TRIM(RDB$INDEX_NAME),TRIM(RDB$FIELD_NAME),RDB$FIELD_POSITION FROM RDB$INDEX_SEGMENTS ORDER BY RDB$INDEX_NAME,RDB$FIELD_POSITION", cancellation);
        // The left joins give one row per check-constraint trigger, so a constraint can appear on
        // several rows; the constraint mapping groups them back together by name.
        var constraints = await Rows(db, tx, """
SELECT TRIM(c.RDB$RELATION_NAME),TRIM(c.RDB$CONSTRAINT_NAME),TRIM(c.RDB$CONSTRAINT_TYPE),TRIM(c.RDB$INDEX_NAME),
  TRIM(p.RDB$RELATION_NAME),TRIM(p.RDB$INDEX_NAME),TRIM(rc.RDB$UPDATE_RULE),TRIM(rc.RDB$DELETE_RULE),
  TRIM(rc.RDB$MATCH_OPTION),TRIM(ck.RDB$TRIGGER_NAME),ct.RDB$TRIGGER_SOURCE
FROM RDB$RELATION_CONSTRAINTS c LEFT JOIN RDB$REF_CONSTRAINTS rc ON rc.RDB$CONSTRAINT_NAME=c.RDB$CONSTRAINT_NAME
LEFT JOIN RDB$RELATION_CONSTRAINTS p ON p.RDB$CONSTRAINT_NAME=rc.RDB$CONST_NAME_UQ
LEFT JOIN RDB$CHECK_CONSTRAINTS ck ON ck.RDB$CONSTRAINT_NAME=c.RDB$CONSTRAINT_NAME
LEFT JOIN RDB$TRIGGERS ct ON ct.RDB$TRIGGER_NAME=ck.RDB$TRIGGER_NAME
ORDER BY c.RDB$RELATION_NAME,c.RDB$CONSTRAINT_NAME
""", cancellation);
        var dependencies = await Rows(db, tx, "SELECT TRIM(RDB$DEPENDED_ON_NAME),TRIM(RDB$FIELD_NAME),TRIM(RDB$DEPENDENT_NAME),RDB$DEPENDENT_TYPE FROM RDB$DEPENDENCIES ORDER BY RDB$DEPENDED_ON_NAME,RDB$FIELD_NAME,RDB$DEPENDENT_NAME", cancellation);
        // Triggers with a null relation name are kept here; they become standalone Trigger
        // objects, not table triggers.
        var triggers = await Rows(db, tx, "SELECT TRIM(RDB$RELATION_NAME),TRIM(RDB$TRIGGER_NAME),RDB$TRIGGER_TYPE,COALESCE(RDB$TRIGGER_SEQUENCE,0),COALESCE(RDB$TRIGGER_INACTIVE,0),RDB$TRIGGER_SOURCE FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$TRIGGER_NAME", cancellation);
        // Returns an index's field names in segment position order, or an empty array when the
        // constraint has no index.
        string?[] Segs(string? indexName) => indexName is null ? [] : segments.Where(x => S(x, 0) == indexName).OrderBy(x => I(x, 2)).Select(x => S(x, 1)).ToArray();
        // Each child collection is built by scanning the full row lists for this table's name, so
        // the cost grows with table count times row count.
        var tableRows = tables.Select(r => new SchemaTable
        {
            Name = S(r, 0), RelationType = I(r, 1), IsView = r[3] is not null, ExternalFile = S(r, 2),
            Columns = [.. fields.Where(f => S(f, 0) == S(r, 0)).Select(f => { string columnName = S(f, 1); string? defaultSource = S(f, 14); bool redacted = SensitiveDefault(columnName, defaultSource); return new SchemaColumn
            {
                Name = columnName, Position = I(f, 2), FieldType = I(f, 3), FieldSubType = N(f, 4), FieldLength = I(f, 5),
                FieldPrecision = N(f, 6), FieldScale = I(f, 7), CharacterLength = N(f, 8), CharacterSetId = N(f, 9),
                CollationId = N(f, 10), CharacterSetName = S(f, 11), CollationName = S(f, 12), NotNull = I(f, 13) != 0,
                DefaultSource = redacted ? null : defaultSource, DefaultRedacted = redacted, ComputedSource = S(f, 15),
                HasCheck = I(f, 16) != 0, Dimensions = I(f, 17), Dependencies = [.. dependencies.Where(d => S(d, 0) == S(r, 0) && S(d, 1) == S(f, 1)).Select(d => S(d, 2)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)]
            }; })],
            PrimaryKeys = [.. constraints.Where(c => S(c, 0) == S(r, 0) && S(c, 2) == "PRIMARY KEY").Select(c => new SchemaKey { Name = S(c, 1), Columns = Segs(S(c, 3)), DefinitionHash = Hash(string.Join(",", Segs(S(c, 3))))! })],
            Indexes = [.. indexes.Where(i => S(i, 0) == S(r, 0)).Select(i => new SchemaIndex { Name = S(i, 1), Columns = Segs(S(i, 1)), Unique = I(i, 2) != 0, Descending = I(i, 3) != 0, Inactive = I(i, 4) != 0, Expression = S(i, 5), DefinitionHash = Hash(string.Join("|", string.Join(",", Segs(S(i, 1))), I(i, 2), I(i, 3), I(i, 4), S(i, 5) ?? ""))! })],
            Triggers = [.. triggers.Where(t => S(t, 0) == S(r, 0)).Select(t => new SchemaTrigger { Name = S(t, 1), TriggerType = I(t, 2), Position = I(t, 3), Inactive = I(t, 4) != 0, DefinitionHash = Hash(S(t, 5)), Columns = [.. dependencies.Where(d => S(d, 0) == S(r, 0) && S(d, 2) == S(t, 1) && S(d, 1) is not null).Select(d => S(d, 1)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)] })],
            Constraints = [.. constraints.Where(c => S(c, 0) == S(r, 0)).GroupBy(c => S(c, 1), StringComparer.Ordinal).Select(group => { object?[] first = group.First(); string? kind = S(first, 2); string?[] columns = kind == "NOT NULL" ? group.Select(row => S(row, 9)).Where(field => field is not null).Cast<string>().Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray() : Segs(S(first, 3)); return new SchemaConstraint { Name = S(first, 1), Kind = kind, Columns = columns, ReferencedTable = S(first, 4), ReferencedColumns = Segs(S(first, 5)), UpdateRule = S(first, 6), DeleteRule = S(first, 7), MatchOption = S(first, 8), DefinitionHash = Hash(string.Join("|", new[] { kind, string.Join(",", columns), S(first, 4) ?? "", string.Join(",", Segs(S(first, 5))), S(first, 6) ?? "", S(first, 7) ?? "", S(first, 8) ?? "" }.Concat(group.Select(row => S(row, 10) ?? "").Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)))) }; })]
        }).ToArray();
        bool SQL(object?[] f) => SensitiveDefault(S(f, 1), S(f, 14));
        // Names of domains backing any redacted column, so the domain's own default can be hidden
        // below.
        var hiddenDefault = fields.Where(SQL).Select(f => S(f, 18)).ToHashSet(StringComparer.Ordinal);
        var objects = new List<SchemaObject>();
        // Adds one object whose dependencies are every name it is recorded as depending on,
        // deduplicated and sorted ordinally.
        void Obj(string kind, string? name, string? definition)
        {
            objects.Add(new SchemaObject { Kind = kind, Name = name, DefinitionHash = Hash(definition), Dependencies = dependencies.Where(d => S(d, 2) == name).Select(d => S(d, 0)).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray() });
        }
        // Views are listed both as tables, with IsView set, and as View objects hashed from their
        // view source.
        foreach (var r in tables.Where(r => r[3] is not null))
            Obj("View", S(r, 0), S(r, 3));
        var paramRows = await Rows(db, tx, "SELECT TRIM(p.RDB$PROCEDURE_NAME),TRIM(p.RDB$PARAMETER_NAME),p.RDB$PARAMETER_NUMBER,p.RDB$PARAMETER_TYPE,\n  f.RDB$FIELD_TYPE,f.RDB$FIELD_SUB_TYPE,f.RDB$FIELD_LENGTH,f.RDB$FIELD_PRECISION,f.RDB$FIELD_SCALE,\n  f.RDB$CHARACTER_LENGTH,f.RDB$CHARACTER_SET_ID,COALESCE(p.RDB$COLLATION_ID,f.RDB$COLLATION_ID),\n  COALESCE(p.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0),COALESCE(p.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),\n  p.RDB$PARAMETER_MECHANISM,TRIM(p.RDB$FIELD_NAME),TRIM(p.RDB$RELATION_NAME)\nFROM RDB$PROCEDURE_PARAMETERS p JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=p.RDB$FIELD_SOURCE\nORDER BY p.RDB$PROCEDURE_NAME,p.RDB$PARAMETER_TYPE,p.RDB$PARAMETER_NUMBER", cancellation);
        // Parameter rows are changed in place before serialization, so the procedure hash covers
        // the placeholder and not the default.
        foreach (var p in paramRows)
            if (SensitiveDefault(S(p, 1), S(p, 13))) p[13] = "(protected default omitted)";
        var procedures = await Rows(db, tx, "SELECT TRIM(RDB$PROCEDURE_NAME),RDB$PROCEDURE_SOURCE FROM RDB$PROCEDURES WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$PROCEDURE_NAME", cancellation);
        // A procedure's hash covers a JSON document of its source plus its full parameter rows, so
        // a parameter type change also changes the hash.
        foreach (var row in procedures)
            Obj("Procedure", S(row, 0), JsonSerializer.Serialize(new { Source = S(row, 1), Parameters = paramRows.Where(p => S(p, 0) == S(row, 0)).ToArray() }));
        var funcRows = await Rows(db, tx, "SELECT TRIM(RDB$FUNCTION_NAME),RDB$ARGUMENT_POSITION,RDB$MECHANISM,RDB$FIELD_TYPE,RDB$FIELD_SCALE,RDB$FIELD_LENGTH,RDB$FIELD_SUB_TYPE,RDB$CHARACTER_SET_ID,RDB$FIELD_PRECISION,RDB$CHARACTER_LENGTH FROM RDB$FUNCTION_ARGUMENTS ORDER BY RDB$FUNCTION_NAME,RDB$ARGUMENT_POSITION", cancellation);
        var functions = await Rows(db, tx, "SELECT TRIM(RDB$FUNCTION_NAME),TRIM(RDB$MODULE_NAME),TRIM(RDB$ENTRYPOINT),RDB$RETURN_ARGUMENT FROM RDB$FUNCTIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$FUNCTION_NAME", cancellation);
        foreach (var row in functions)
            Obj("Function", S(row, 0), JsonSerializer.Serialize(new { Meta = row.Skip(1).ToArray(), Parameters = funcRows.Where(a => S(a, 0) == S(row, 0)).ToArray() }));
        // A generator's definition is its own name, so its hash reflects only the name and not the
        // generator's value.
        foreach (var row in await Rows(db, tx, "SELECT TRIM(RDB$GENERATOR_NAME) FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$GENERATOR_NAME", cancellation))
            Obj("Generator", S(row, 0), S(row, 0));
        foreach (var row in await Rows(db, tx, "SELECT TRIM(RDB$EXCEPTION_NAME),RDB$MESSAGE FROM RDB$EXCEPTIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$EXCEPTION_NAME", cancellation))
            Obj("Exception", S(row, 0), S(row, 1));
        // Domain names starting with RDB$ are excluded, which leaves only the domains declared by
        // name.
        foreach (var row in await Rows(db, tx, "SELECT TRIM(RDB$FIELD_NAME),RDB$FIELD_TYPE,RDB$FIELD_SUB_TYPE,RDB$FIELD_LENGTH,RDB$FIELD_PRECISION,RDB$FIELD_SCALE,RDB$CHARACTER_LENGTH,RDB$CHARACTER_SET_ID,RDB$COLLATION_ID,RDB$NULL_FLAG,RDB$DEFAULT_SOURCE,RDB$VALIDATION_SOURCE,RDB$COMPUTED_SOURCE FROM RDB$FIELDS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$FIELD_NAME NOT STARTING WITH 'RDB$' ORDER BY RDB$FIELD_NAME", cancellation))
        { if (hiddenDefault.Contains(S(row, 0))) row[10] = "(protected default omitted)"; Obj("Domain", S(row, 0), JsonSerializer.Serialize(row.Skip(1).ToArray())); }
        foreach (var row in await Rows(db, tx, "SELECT TRIM(RDB$ROLE_NAME) FROM RDB$ROLES WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 ORDER BY RDB$ROLE_NAME", cancellation)) Obj("Role", S(row, 0), S(row, 0));
        foreach (var row in await Rows(db, tx, "SELECT TRIM(c.RDB$COLLATION_NAME),TRIM(cs.RDB$CHARACTER_SET_NAME),c.RDB$COLLATION_ATTRIBUTES,TRIM(c.RDB$BASE_COLLATION_NAME),c.RDB$SPECIFIC_ATTRIBUTES FROM RDB$COLLATIONS c JOIN RDB$CHARACTER_SETS cs ON cs.RDB$CHARACTER_SET_ID=c.RDB$CHARACTER_SET_ID WHERE COALESCE(c.RDB$SYSTEM_FLAG,0)=0 ORDER BY c.RDB$COLLATION_NAME", cancellation))
            Obj("Collation", S(row, 0), JsonSerializer.Serialize(row.Skip(1).ToArray()));
        // Relation-less triggers are hashed from trigger type, sequence, inactive flag and source
        // joined with "|", with nulls as empty strings.
        foreach (var t in triggers.Where(t => S(t, 0) is null)) Obj("Trigger", S(t, 1), string.Join("|", t.Skip(2).Select(x => x?.ToString() ?? "")));
        // Objects are sorted by kind, then name, ordinally, so the output order does not depend on
        // query order or culture.
        var model = new SchemaDatabase { Target = target, Tables = tableRows, Objects = [.. objects.OrderBy(x => x.Kind, StringComparer.Ordinal).ThenBy(x => x.Name, StringComparer.Ordinal)] };
        SchemaReferenceRules.ValidateDatabase(model);
        return model;
    }
    /// <summary>
    /// Line endings are normalized to LF and the text is trimmed before hashing, so "abc\r\n" and
    /// "abc" give the same lowercase hex hash; null maps to null.
    /// </summary>
    public static string? Hash(string? value) => value is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Replace("\r\n", "\n").Trim()))).ToLowerInvariant();
    /// <summary>
    /// Flags a default when the name contains PWD, PASS, SECRET, TOKEN, API_KEY or PRIVATE_KEY in
    /// any case. A default that trims to '', 0 or NULL, with or without a leading DEFAULT, is not
    /// flagged. For example, column USER_PASSWORD with "DEFAULT 'x'" is flagged, but with "DEFAULT
    /// NULL" it is not. A non-null value needs a non-null name, since Regex.IsMatch rejects null
    /// input.
    /// </summary>
    private static bool SensitiveDefault(string? name, string? value) => value is not null && Regex.IsMatch(name!, "PWD|PASS|SECRET|TOKEN|API_KEY|PRIVATE_KEY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && !Regex.IsMatch(value.Trim(), @"\A(?:DEFAULT\s+)?(?:''|0|NULL)\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Trailing spaces are trimmed off because CHAR values come back padded to their declared
    /// length.
    /// </summary>
    private static string? S(object?[] row, int i) => row[i] is null ? null : Convert.ToString(row[i], CultureInfo.InvariantCulture)?.TrimEnd();
    /// <summary>
    /// A null value reads as 0, so absent flags and positions count as unset or false.
    /// </summary>
    private static int I(object?[] row, int i) => row[i] is null ? 0 : Convert.ToInt32(row[i], CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike I, a null value stays null, so an unset subtype, precision or character id stays
    /// distinguishable from zero.
    /// </summary>
    private static int? N(object?[] row, int i) => row[i] is null ? null : Convert.ToInt32(row[i], CultureInfo.InvariantCulture);
    private static async Task<List<object?[]>> Rows(FbConnection db, FbTransaction tx, string sql, CancellationToken cancellation)
    {
        // Each query has a 15-second timeout.
        using var command = new FbCommand(sql, db, tx) { CommandTimeout = 15 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        var rows = new List<object?[]>();
        while (await reader.ReadAsync(cancellation))
        {
            // The check runs before each add, so exactly 65536 rows succeed and reading a 65537th
            // row throws.
            if (rows.Count >= 65536) throw new InvalidDataException("Schema metadata exceeds the reference limit.");
            var row = new object?[reader.FieldCount]; for (int i=0;i<row.Length;i++) row[i]=reader.IsDBNull(i)?null:reader.GetValue(i); rows.Add(row);
        }
        return rows;
    }
}
