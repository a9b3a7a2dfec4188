/*
 * Replays a table's retained legacy queue changes against its initial catalog snapshot to test
 * whether they reproduce it, and blocks inserts that would duplicate a modifier association.
 * Callers pick identity fields with ChooseKeys, build a SyncCatalogState from the snapshot rows,
 * call Replay for each queued change in order, then ask EqualsSnapshot whether the replayed rows
 * equal the originals. Rows are stored under a string built from their identity fields, and every
 * value comparison goes through one canonical text form. SyncRestaurantAssociationIdentity queries
 * the database for a row with the same two-field identity before an insert.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

internal sealed class SyncCatalogState
{
    private readonly string table;
    private readonly IReadOnlyList<SyncColumn> columns;
    private readonly Dictionary<string, int> positions;
    /// <summary>
    /// Column positions of the identity fields, in the order Key joins them.
    /// </summary>
    private readonly int[] keys;
    /// <summary>
    /// Working copy that Replay edits; Replay only reads Original.
    /// </summary>
    private readonly Dictionary<string, object?[]> state;
    /// <summary>
    /// Running total of rows scanned by Replay; it is never reset, so the scan budget covers every
    /// change replayed on this instance.
    /// </summary>
    private long comparisons;
    internal Dictionary<string, object?[]> Original { get; }

    /// <summary>
    /// Uses the first column alone as identity when its values are unique across the rows,
    /// otherwise all columns together.
    /// </summary>
    internal static string[] ChooseKeys(
        IReadOnlyList<SyncColumn> columns,
        IReadOnlyList<object?[]> rows)
    {
        if (columns.Count == 0)
        {
            throw new SyncReviewException(
                "The initial catalog has no writable fields.");
        }

        // For first-column values 1, 2, 2 only two of three are distinct, so all names are
        // returned; with no rows 0 equals 0 and the first column is chosen.
        return rows.Select(x => Canonical(x[0]))
            .Distinct(StringComparer.Ordinal).Count() == rows.Count
            ? [columns[0].Name]
            : columns.Select(x => x.Name).ToArray();
    }

    internal SyncCatalogState(
        string table,
        IReadOnlyList<SyncColumn> columns,
        string[] keyFields,
        IReadOnlyList<object?[]> rows)
    {
        this.table = table;
        this.columns = columns;
        positions = columns
            .Select((c, i) => (c.Name, i))
            .ToDictionary(x => x.Name, x => x.i);
        // Every key field must name a column, or the dictionary lookup throws.
        keys = keyFields.Select(x => positions[x]).ToArray();
        Original = new Dictionary<string, object?[]>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!Original.TryAdd(Key(row), row))
            {
                throw new SyncReviewException(
                    "An initial catalog has ambiguous row identities. No duplicate was removed or overwritten.")
                {
                    Table = table
                };
            }
        }
        // Copies the entries so Replay can add and remove keys without changing Original; row
        // arrays stay shared, which is why updates copy a row before editing it.
        state = new(Original, StringComparer.Ordinal);
    }

    internal void Replay(SyncQueueChange change)
    {
        var tags = SyncLegacyPayload.Tags(change.Xml);
        var schema = columns.ToDictionary(x => x.Name, StringComparer.Ordinal);
        // Payload fields the current columns lack are traced and then ignored by the rest of
        // Replay.
        foreach (var field in tags.Keys.Where(x => x != "WHERE" &&
                     !schema.ContainsKey(x)))
        {
            SyncTransactionTrace.Record("Schema", table, field,
                "Historical field no longer exists in the source snapshot; omitted from verification.");
        }
        if (change.Action == "INSERT")
        {
            if (tags.ContainsKey("WHERE"))
            {
                throw new SyncReviewException(
                    "An initial INSERT payload contains a WHERE clause.")
                {
                    Table = table
                };
            }
            // Only the identity positions are filled, which is all Key reads, so the original row
            // with the same identity can be found.
            var identity = new object?[columns.Count];
            foreach (var i in keys)
            {
                identity[i] = columns[i].Parameter(
                    "@key", tags.GetValueOrDefault(columns[i].Name), false)
                    .Value;
            }
            Original.TryGetValue(Key(identity), out var historical);
            // A column missing from the payload keeps the historical row's value when one exists;
            // otherwise the payload value is parsed, with true passed to Parameter here but false
            // for keys and updates.
            var row = columns.Select((c, i) => !tags.ContainsKey(c.Name) &&
                historical != null
                    ? historical[i]
                    : c.Parameter(
                        "@x", tags.GetValueOrDefault(c.Name), true)
                        .Value).ToArray();
            // An insert replaces any current row with the same identity instead of failing.
            state[Key(row)] = row;
            return;
        }
        if (change.Action is not ("UPDATE" or "DELETE"))
        {
            throw new SyncReviewException(
                "The retained queue contains an unsupported action.")
            {
                Table = table
            };
        }
        if (change.Action == "UPDATE" &&
            !tags.Keys.Any(x => x != "WHERE"))
        {
            throw new SyncReviewException(
                "A retained UPDATE has no fields.")
            { Table = table };
        }
        if (change.Action == "DELETE" && tags.Keys.Any(x => x != "WHERE"))
        {
            throw new SyncReviewException(
                "A retained DELETE contains unexpected fields.")
            {
                Table = table
            };
        }
        // For this table a bare DELETE empties the whole working state.
        if (change.Action == "DELETE" && table == "MIXMATCH" &&
            tags.Count == 0)
        {
            state.Clear();
            return;
        }
        IReadOnlyList<SyncCondition> conditions;
        try
        {
            conditions = SyncLegacyPayload.Conditions(tags, table, schema);
        }
        catch (SyncMissingPredicateFieldException ex)
        {
            // A WHERE field that no longer exists makes the whole change unreplayable, so it is
            // skipped rather than failing verification.
            SyncTransactionTrace.Record("Skipped", table, ex.Field,
                "Historical WHERE field no longer exists; operation excluded from snapshot replay.");
            return;
        }
        // Maps column position to the value each condition requires.
        var predicate = conditions.ToDictionary(
            x => positions[x.Field], x => x.Parameter.Value);
        IEnumerable<KeyValuePair<string, object?[]>> matches;
        // When the conditions cover every identity field, one dictionary lookup finds the only
        // possible match.
        if (keys.All(predicate.ContainsKey))
        {
            var lookup = new object?[columns.Count];
            foreach (var condition in predicate)
            {
                lookup[condition.Key] = condition.Value;
            }
            var lookupKey = Key(lookup);
            matches = state.TryGetValue(lookupKey, out var found)
                ? new[] { new KeyValuePair<string, object?[]>(
                    lookupKey, found) }
                : [];
        }
        else
        {
            // With 20,000 rows, 500 scanning changes reach exactly 10,000,000 and pass; the 501st
            // brings the total to 10,020,000 and throws.
            comparisons += state.Count;
            if (comparisons > 10_000_000)
            {
                throw new SyncReviewException(
                    "Initial queue verification exceeds its bounded scan budget. Review the catalog identities before continuing.")
                {
                    Table = table
                };
            }
            // Copies the entries so rows can be removed and re-added while iterating.
            matches = state.ToArray();
        }
        foreach (var pair in matches)
        {
            // The lookup used only identity fields, so every condition is checked again here.
            if (!predicate.All(x => SameValue(pair.Value[x.Key], x.Value))) continue;
            state.Remove(pair.Key);
            if (change.Action == "DELETE") continue;
            var row = pair.Value.ToArray();
            foreach (var field in tags.Where(x =>
                         x.Key != "WHERE" && schema.ContainsKey(x.Key)))
            {
                row[positions[field.Key]] = schema[field.Key]
                    .Parameter("@x", field.Value, false).Value;
            }
            // An updated row whose new identity collides with another row throws rather than
            // overwriting it.
            if (!state.TryAdd(Key(row), row))
            {
                throw new SyncReviewException(
                    "A retained queue update creates an ambiguous catalog identity.")
                {
                    Table = table
                };
            }
        }
    }

    /// <summary>
    /// Equal only when both hold the same keys and each row matches column by column in canonical
    /// form.
    /// </summary>
    internal bool EqualsSnapshot() => state.Count == Original.Count &&
        state.All(x => Original.TryGetValue(x.Key, out var row) &&
            SameRow(row, x.Value));

    /// <summary>
    /// Each part is prefixed with its length, so "S12" becomes "3:S12" and two parts cannot run
    /// together into the same text as a different pair.
    /// </summary>
    private string Key(object?[] row)
    {
        var builder = new StringBuilder();
        foreach (var i in keys)
        {
            var part = Canonical(row[i]);
            builder.Append(part.Length).Append(':').Append(part);
        }
        return builder.ToString();
    }

    internal static bool SameRow(object?[] left, object?[] right) =>
        left.Length == right.Length && left.Zip(right)
            .All(x => SameValue(x.First, x.Second));

    internal static bool SameValue(object? left, object? right) =>
        Canonical(left) == Canonical(right);

    /// <summary>
    /// Type letters keep values of different kinds from comparing equal.
    /// </summary>
    private static string Canonical(object? value) => value switch
    {
        null or DBNull => "N",
        byte[] x => "B" + Convert.ToHexString(SHA256.HashData(x)),
        string x => "S" + x.TrimEnd(),
        DateTime x => "D" + x.Ticks.ToString(CultureInfo.InvariantCulture),
        TimeSpan x => "T" + x.Ticks.ToString(CultureInfo.InvariantCulture),
        bool x => x ? "V1" : "V0",
        _ => "V" + Convert.ToDecimal(value, CultureInfo.InvariantCulture)
            .ToString("G29", CultureInfo.InvariantCulture)
    };
}

internal static class SyncRestaurantAssociationIdentity
{
    /// <summary>
    /// Throws when an ITEMS_MODI or TOMODIFIER row with the same two identity values already
    /// exists; other tables return without a query.
    /// </summary>
    internal static async Task RejectDuplicateAsync(FbConnection db,
        FbTransaction tx, string table, IReadOnlyList<SyncColumn> schema,
        IReadOnlyDictionary<string, string> values, CancellationToken ct)
    {
        var identity = table switch
        {
            "ITEMS_MODI" => new[] { "IDITEM", "IDMODIFIER" },
            "TOMODIFIER" => new[] { "CODMENU", "IDMENU" },
            _ => Array.Empty<string>()
        };
        if (identity.Length == 0) return;
        await using var command = SyncFirebird.Command(db, tx, "");
        var predicates = new List<string>();
        var rejected = new List<string>();
        foreach (var field in identity)
        {
            var column = schema.SingleOrDefault(c => c.Name == field &&
                !c.Computed);
            // Each identity field must match one non-computed column with an accepted type code
            // and scale 0.
            if (column == null || column.Type is not (7 or 8 or 16) ||
                column.Scale != 0)
            {
                throw new SyncReviewException(
                    "The modifier association identity is missing or not an integer. No row was inserted.")
                {
                    Table = table,
                    Field = field
                };
            }
            if (!values.TryGetValue(field, out var value) ||
                !long.TryParse(value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var numeric) || numeric <= 0)
            {
                throw new SyncReviewException(
                    "The modifier association requires both original positive identity values. No row was inserted.")
                {
                    Table = table,
                    Field = field
                };
            }
            // Parameters are numbered @k0, @k1 in identity order to pair with the predicates.
            var parameter = column.Parameter("@k" + predicates.Count, value,
                false);
            command.Parameters.Add(parameter);
            predicates.Add($"{SyncFirebird.Quote(field)}=" +
                parameter.ParameterName);
            // Holds the parsed numbers for the message, so "007" shows as 7.
            rejected.Add($"{field}={numeric}");
        }
        command.CommandText = $"SELECT COUNT(*) FROM {
            SyncFirebird.Quote(table)} WHERE {string.Join(" AND ", predicates)}";
        // Any matching row rejects the insert; the second identity field is reported.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(ct),
                CultureInfo.InvariantCulture) > 0)
        {
            throw new SyncReviewException(
                "The modifier association already exists (" +
                string.Join(", ", rejected) +
                "). Existing fields were preserved; this INSERT was ignored.")
            {
                Table = table,
                Field = identity[1]
            };
        }
    }
}
