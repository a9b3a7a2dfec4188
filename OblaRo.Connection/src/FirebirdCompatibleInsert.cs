/*
 * Reads a destination table's column metadata from the Firebird system tables and rebuilds a sale
 * insert so that it fits that table. ReadFieldsAsync returns the columns in their position order,
 * and Adapt then walks that list to build the output values. Along the way it drops computed
 * columns and source columns the table lacks, and it either leaves empty values to a database
 * default or fills in a per-type empty value. Identity columns are checked first and must be
 * present and non-empty. Every decision goes to SyncTransactionTrace, and every failure raises a
 * CloseoutQueueApplyException tagged "Schema".
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed record FirebirdDestinationField(
    string Name,
    int Type,
    int Subtype,
    int Scale,
    int Precision,
    int Length,
    bool Required,
    bool Computed,
    bool HasDefault);

public static partial class FirebirdCompatibleInsert
{
    public static async Task<IReadOnlyList<FirebirdDestinationField>> ReadFieldsAsync(
        FbConnection db,
        FbTransaction tx,
        string table,
        CancellationToken cancellation)
    {
        // Length prefers the character length over the byte length. The NOT NULL flag comes from
        // the column first, then from its domain. A non-null computed BLR marks a computed column.
        // A default on either the column or the domain counts as HasDefault.
        await using var c = new FbCommand(
@"SELECT TRIM(R.RDB$FIELD_NAME),F.RDB$FIELD_TYPE,COALESCE(F.RDB$FIELD_SUB_TYPE,0),
  COALESCE(F.RDB$FIELD_SCALE,0),COALESCE(F.RDB$FIELD_PRECISION,0),
  COALESCE(F.RDB$CHARACTER_LENGTH,F.RDB$FIELD_LENGTH),
  COALESCE(R.RDB$NULL_FLAG,F.RDB$NULL_FLAG,0),F.RDB$COMPUTED_BLR,
  CASE WHEN R.RDB$DEFAULT_VALUE IS NOT NULL OR F.RDB$DEFAULT_VALUE IS NOT NULL THEN 1 ELSE 0 END
FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE
WHERE R.RDB$RELATION_NAME=@table ORDER BY R.RDB$FIELD_POSITION", db, tx)
        { CommandTimeout = 10 };
        c.Parameters.Add("@table", FbDbType.VarChar, 63).Value = table;
        var fields = new List<FirebirdDestinationField>();
        var r = await c.ExecuteReaderAsync(cancellation);
        await using (r)
        {
            // Scale is stored as a negative number, so Math.Abs turns, for example, -2 into 2.
            while (await r.ReadAsync(cancellation))
                fields.Add(new(r.GetString(0), Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2)),
                    Math.Abs(Convert.ToInt32(r.GetValue(3))), Convert.ToInt32(r.GetValue(4)),
                    Convert.ToInt32(r.GetValue(5)), Convert.ToInt32(r.GetValue(6)) != 0,
                    !r.IsDBNull(7), Convert.ToInt32(r.GetValue(8)) != 0));
            // The table has at least one column if it exists, so an empty result is taken to mean
            // the table is absent.
            if (fields.Count == 0) throw Error(table, "", "The destination table does not exist.");
            return fields;
        }
    }

    /// <summary>
    /// Converts the values without normalizing them.
    /// </summary>
    public static SaleSqlInsert Adapt(
        SaleSqlInsert source,
        IReadOnlyList<FirebirdDestinationField> destination,
        params string[] identityFields) =>
        Adapt(source, destination, normalize: false, normalized: null, identityFields);

    /// <summary>
    /// Normalizes every value except the identity columns and passes no callback.
    /// </summary>
    public static SaleSqlInsert AdaptQueued(
        SaleSqlInsert source,
        IReadOnlyList<FirebirdDestinationField> destination,
        params string[] identityFields) =>
        Adapt(source, destination, normalize: true, normalized: null, identityFields);

    public static SaleSqlInsert AdaptQueued(
        SaleSqlInsert source,
        IReadOnlyList<FirebirdDestinationField> destination,
        Action<string>? normalized,
        params string[] identityFields) =>
        Adapt(source, destination, normalize: true, normalized, identityFields);

    private static SaleSqlInsert Adapt(
        SaleSqlInsert source,
        IReadOnlyList<FirebirdDestinationField> destination,
        bool normalize,
        Action<string>? normalized,
        string[] identityFields)
    {
        // ToDictionary throws if the same name appears twice, in the destination or in the source
        // values.
        var known = destination.ToDictionary(x => x.Name, StringComparer.Ordinal);
        var values = source.Values.ToDictionary(x => x.Column, StringComparer.Ordinal);
        // An identity column fails if the table lacks it, if it is computed, or if the source
        // value is missing or empty, so the row can never be keyed by a default.
        foreach (var identity in identityFields)
            if (!known.TryGetValue(identity, out var field) || field.Computed ||
                !values.TryGetValue(identity, out var value) || Empty(value.Value))
                throw Error(source.Table, identity, "A transaction identity cannot be omitted or filled with a default.");
        // These values are left out of the output only because the destination loop never visits
        // them; this loop only records the omission.
        foreach (var value in source.Values.Where(v => !known.ContainsKey(v.Column)))
            SyncTransactionTrace.Record("Schema", source.Table, value.Column, "OMITTED · FIELD ABSENT AT DESTINATION", "");
        var output = new List<SaleSqlValue>();
        foreach (var field in destination)
        {
            var provided = values.TryGetValue(field.Name, out var value);
            if (field.Computed) { if (provided) SyncTransactionTrace.Record("Schema", source.Table, field.Name, "OMITTED · COMPUTED BY DESTINATION", ""); continue; }
            // "Sentinel" covers both cases: a value that was not sent, and one that is null,
            // DBNull, or whitespace only.
            var sentinel = !provided || Empty(value!.Value);
            // Skipping the column leaves it out of the insert, so the database applies its own
            // default. Type codes 12, 13 and 35 never take this path and fall through to DBNull.
            if (sentinel && field.HasDefault && field.Type is not (12 or 13 or 35))
            { SyncTransactionTrace.Record("Schema", source.Table, field.Name, (provided ? "EMPTY/NULL" : "NOT RECEIVED") + " → DATABASE DEFAULT", ""); continue; }
            var missing = sentinel ? EmptyValue(source.Table, field) : value!.Value;
            // For example, an empty string sent for a numeric column that has no default becomes
            // 0m and is traced as "EMPTY/NULL → 0 · TYPE DEFAULT".
            if (sentinel) SyncTransactionTrace.Record("Schema", source.Table, field.Name, (provided ? "EMPTY/NULL" : "NOT RECEIVED") + " → " + (missing is DBNull ? "NULL" : missing is string ? "EMPTY TEXT" : missing is bool ? "FALSE" : "0") + " · TYPE DEFAULT", "");
            // Identity values are only converted, never normalized.
            output.Add(normalize && !identityFields.Contains(field.Name, StringComparer.Ordinal)
                ? NormalizeValue(source.Table, field, missing, normalized)
                : ConvertValue(source.Table, field, missing));
        }
        // This happens only when every destination column was computed or left to its default.
        if (output.Count == 0) throw Error(source.Table, "", "The transaction has no comparable destination fields.");
        var adapted = new SaleSqlInsert(source.Table, output);
        SyncTransactionTrace.Record("Prepared", source.Table, "", "Destination fields: " + destination.Count + ". Parameter values are not logged.", adapted.Sql);
        return adapted;
    }

    /// <summary>
    /// A whitespace-only string counts as empty, the same as null or DBNull.
    /// </summary>
    private static bool Empty(object? value) => value is null or DBNull || (value is string s && string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// A type code missing from this list makes the whole row fail rather than inserting a guessed
    /// value.
    /// </summary>
    private static object EmptyValue(string table, FirebirdDestinationField field) => field.Type switch
    {
        7 or 8 or 10 or 16 or 27 => 0m,
        23 => false,
        14 or 37 => "",
        261 when field.Subtype == 1 => "",
        261 => Array.Empty<byte>(),
        12 or 13 or 35 => DBNull.Value,
        _ => throw Error(table, field.Name, "The missing field type has no supported default.")
    };

    private static CloseoutQueueApplyException Error(string table, string field, string message) =>
        new(message, table, field, "Schema");
}
