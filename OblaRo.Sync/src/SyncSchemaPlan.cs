using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// Parameter is null exactly when ExpressionValue carries a destination default expression instead
/// of a bound value.
/// </summary>
internal sealed record SyncResolvedField(SyncColumn Column, FbParameter? Parameter, string? ExpressionValue);

/// <summary>
/// Proves the concrete destination columns and supplied values before a conflict writer sees any SQL.
/// Unknown fields are omitted, computed columns are never written, and runtime values override definitions.
/// </summary>
internal sealed record SyncSchemaPlan(IReadOnlyList<SyncResolvedField> Fields, IReadOnlyList<SyncFieldDecision> Decisions)
{
    /// <summary>
    /// Decisions record every omission, retention and fallback so operators can see why a supplied
    /// field did or did not reach the destination.
    /// </summary>
    internal static SyncSchemaPlan Create(string table, bool insert, IReadOnlyDictionary<string, string> supplied,
        IReadOnlyList<SyncColumn> schema, IReadOnlyCollection<string>? requiredKeys = null,
        IReadOnlyCollection<string>? predicateFields = null)
    {
        var fields = new List<SyncResolvedField>(); var decisions = new List<SyncFieldDecision>();
        // ToDictionary throws if the schema lists a column name twice; lookups are case-sensitive,
        // so supplied names must match the destination spelling exactly.
        var known = schema.ToDictionary(static x => x.Name, StringComparer.Ordinal);

        // 0.0.0.196 verifies the complete ordered identity before interpreting any
        // receiver-owned value. An unknown/empty required key is destination drift,
        // not a default string that can accidentally match another row.
        foreach (var key in requiredKeys ?? [])
            if (!known.ContainsKey(key) || !supplied.TryGetValue(key, out var supplied_key) || string.IsNullOrWhiteSpace(supplied_key))
                throw new SyncReviewException("A synchronization identity cannot be omitted or filled with a default.") { Table = table, Field = key };

        // Supplied names missing from the destination are only reported here; they never become
        // fields, so the write proceeds with the compatible columns.
        foreach (var name in supplied.Keys.Where(x => !known.ContainsKey(x)))
            decisions.Add(new SyncFieldDecision(name, "OMITTED · FIELD ABSENT AT DESTINATION"));

        foreach (var column in schema)
        {
            var provided = supplied.TryGetValue(column.Name, out var value);
            // On update, an unsupplied column is left out of the field list entirely; on insert it
            // falls through to the empty-value handling below.
            if (!insert && !provided)
            {
                // The field was not part of the origin's prepared projection. It
                // must retain the destination's current value unless it is the
                // explicit predicate field, which later fails as row-not-found
                // instead of matching an arbitrary column value.
                if (!column.Computed &&
                    (predicateFields is null || !predicateFields.Contains(column.Name)))
                    decisions.Add(new SyncFieldDecision(column.Name, "NOT RECEIVED · EXISTING DESTINATION VALUE RETAINED"));
                continue;
            }
            if (column.Computed) { if (provided) decisions.Add(new SyncFieldDecision(column.Name, "OMITTED · COMPUTED BY DESTINATION")); continue; }
            // Protocol fields of STATION treat whitespace as a real value, so only null or ""
            // counts as empty there; every other column also treats "   " as empty.
            var important = (table == "STATION" &&
                StationDeviceSettings.Fields.Any(f => f.Column == column.Name && f.Protocol))
                ? string.IsNullOrEmpty(value) : string.IsNullOrWhiteSpace(value);
            // Firebird field type codes: 12 DATE, 13 TIME, 35 TIMESTAMP.
            if (important && column.HasDefault && column.Type is not (12 or 13 or 35))
            { decisions.Add(new SyncFieldDecision(column.Name, (provided ? "EMPTY/NULL" : "NOT RECEIVED") + " → DATABASE DEFAULT " + DefaultLabel(column))); if (!insert) fields.Add(new SyncResolvedField(column, null, column.DefaultExpression)); continue; }
            // Empty date, time and timestamp columns skip the database default and reach this
            // branch, where they become NULL.
            if (important)
            {
                // An empty value of a type outside this list stops the whole plan rather than
                // guessing a value, e.g. a binary blob with Subtype other than 1.
                string? emptyFallback = column.Type switch
                {
                    7 or 8 or 10 or 16 or 23 or 27 => "0",
                    14 or 37 => "",
                    261 when column.Subtype == 1 => "",
                    12 or 13 or 35 => null,
                    _ => throw new SyncReviewException("The empty field type has no supported fallback.") { Table = table, Field = column.Name },
                };
                // Parameter names follow the field count, so the first field is @v0 and the fifth
                // @v4, matching the order InsertSql emits them.
                var fallback = column.Parameter("@v" + fields.Count, emptyFallback, false, emptyFallback is null);
                // Type 23 gets the label FALSE even though its bound fallback is "0".
                decisions.Add(new SyncFieldDecision(column.Name, (provided ? "EMPTY/NULL" : "NOT RECEIVED") + " → " + (emptyFallback is null ? "NULL" : emptyFallback == "" ? "EMPTY TEXT" : column.Type == 23 ? "FALSE" : "0") + " · TYPE DEFAULT"));
                fields.Add(new SyncResolvedField(column, fallback, null));
                continue;
            }
            // A key is part of the operation's identity. [0.0.0.195] A PUT
            // parameter reproduces the origin's distinction between absent,
            // empty and padded CHAR text; EXECUTE PROCEDURE cannot be typed here.
            var parameter = requiredKeys is not null && requiredKeys.Contains(column.Name)
                ? column.Parameter("@v" + fields.Count, value, insert, value is null)
                // 0.0.0.192: every predicate parameter must come from the same
                // column definition, even when that value is an empty string.
                : predicateFields is not null && predicateFields.Contains(column.Name)
                ? column.Parameter("@v" + fields.Count, value, insert, value is null)
                : SyncValuePolicy.Parameter(column, "@v" + fields.Count, value, insert, value is null,
                    resolution => decisions.Add(new SyncFieldDecision(column.Name, resolution)));
            // Every field added here carries a parameter; only the database-default branch adds a
            // field without one, and only on update.
            fields.Add(new SyncResolvedField(column, parameter, null));
        }
        return new SyncSchemaPlan(fields, decisions);
    }

    /// <summary>
    /// Only NULL, plain signed decimals such as -1.5, and '' get a literal label; anything else is
    /// described generically.
    /// </summary>
    internal static string DefaultLabel(SyncColumn column)
    {
        var value = column.DefaultExpression;
        if (value.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "NULL";
        if (decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out _)) return value;
        if (value == "''") return "EMPTY TEXT";
        // Evaluate non-constant defaults at the destination. Do not replay the
        // origin definition or its client-local CURRENT_TIMESTAMP/CURRENT_USER.
        return "(DESTINATION DEFINITION)";
    }

    /// <summary>
    /// With no fields the statement uses DEFAULT VALUES. The parameter dereference relies on insert
    /// plans never holding an expression-only field.
    /// </summary>
    internal string InsertSql(string table) => Fields.Count == 0
        ? "INSERT INTO " + SyncFirebird.Quote(table) + " DEFAULT VALUES"
        : "INSERT INTO " + SyncFirebird.Quote(table) + " (" +
          string.Join(",", Fields.Select(x => SyncFirebird.Quote(x.Column.Name))) + ") VALUES (" +
          string.Join(",", Fields.Select(x => x.Parameter!.ParameterName)) + ")";

    /// <summary>
    /// Expression-only fields are skipped because their value is written into the SQL text, not
    /// bound.
    /// </summary>
    internal void AddParameters(FbCommand command)
    {
        foreach (var field in Fields)
            if (field.Parameter is not null) command.Parameters.Add(field.Parameter);
    }
}
