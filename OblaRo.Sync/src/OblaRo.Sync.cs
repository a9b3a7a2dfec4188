/*
 * Turns queued legacy replication records into Firebird commands that carry their values as
 * parameters. SyncLegacyPayload.Tags splits a payload of <FIELD>value</FIELD> tags, Conditions
 * parses the WHERE tag into equality tests, and SyncColumn.Parameter binds each text value to the
 * destination column's Firebird type. QueueCommand chooses INSERT, UPDATE or DELETE from the
 * action and returns a command that the caller then owns. SyncInsertIdentity reads a table's
 * primary key and checks whether an INSERT's key already exists. A value that does not fit its
 * field raises a SyncReviewException naming the table or field instead of being changed.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using OblaRo.Core;
namespace OblaRo.Sync;

/// <summary>
/// Column metadata from the destination, where Type is Firebird's numeric field type code;
/// Parameter relies on those codes, for example 7/8/16 for exact integers, 14/37 for CHAR/VARCHAR
/// and 261 for BLOB.
/// </summary>
internal sealed record SyncColumn(
    string Name, int Type, int Subtype, int Scale, int Precision, int Length,
    bool Required, bool Computed, string? DefaultSource = null,
    string? CharacterSet = null, string? Collation = null, bool HasValidation = false,
    bool IsArray = false)
{
    bool MatchesProtocolField(StationDeviceField f) => f.Column == Name && f.Protocol;
    internal bool HasDefault => !string.IsNullOrWhiteSpace(DefaultSource);
    /// <summary>
    /// Removes the DEFAULT keyword from the stored default clause. For example, "  DEFAULT 0" trims
    /// to "DEFAULT 0", which is longer than 7 characters and has whitespace at index 7, so the
    /// result is "0". A clause without that keyword-then-space form raises a review exception.
    /// </summary>
    internal string DefaultExpression =>
        HasDefault && DefaultSource!.TrimStart().Length > 7 && DefaultSource.TrimStart().StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase) && char.IsWhiteSpace(DefaultSource.TrimStart()[7])
            ? DefaultSource.Trim()[7..].Trim()
            : throw new SyncReviewException("The destination default definition requires review.") { Field = Name };
    /// <summary>
    /// Binds the legacy text of a value to this column's Firebird type: numbers in the invariant
    /// culture, dates as MM/dd/yyyy [HH:mm:ss], booleans as 1/0. A value that does not fit the
    /// field exactly (too long, too many decimals, out of range, not parseable) goes to review
    /// instead of being converted or truncated. Null, or isNull, binds NULL.
    /// </summary>
    internal FbParameter Parameter(string name, string? value, bool insert, bool isNull = false)
    {
        var parameter = new FbParameter { ParameterName = name };
        SyncReviewException Invalid() => new("A synchronization value does not fit its destination field.") { Field = Name };
        // A null has no value to parse, so it binds as VARCHAR for character columns and as TEXT
        // for every other type.
        if (isNull || value is null) { parameter.FbDbType = Type is 14 or 37 ? FbDbType.VarChar : FbDbType.Text; parameter.Value = DBNull.Value; return parameter; }
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        switch (Type)
        {
            // Exact numerics accept only an optional sign and a decimal point: no exponent and no
            // group separators. The value is scaled by 10^Scale, and the result must be a whole
            // number within the storage type's range. For example, with Scale 2, "12.34" gives
            // 1234 and is accepted, while "12.345" gives 1234.5 and goes to review.
            case 7 or 8 or 16:
            {
                if (!decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, invariant, out var number)) throw Invalid();
                var scaled = number * Pow10(Scale);
                // The bound is compared with Math.Abs against MaxValue, so each type's minimum
                // itself (for example -32768 for type 7) is also sent to review.
                var limit = Type switch { 7 => (decimal)short.MaxValue, 8 => int.MaxValue, _ => long.MaxValue };
                if (scaled != decimal.Truncate(scaled) || Math.Abs(scaled) > limit) throw Invalid();
                if (Scale > 0) { parameter.FbDbType = FbDbType.Decimal; parameter.Value = number; }
                else { parameter.FbDbType = Type switch { 7 => FbDbType.SmallInt, 8 => FbDbType.Integer, _ => FbDbType.BigInt }; parameter.Value = Type switch { 7 => (object)(short)number, 8 => (int)number, _ => (long)number }; }
                return parameter;
            }
            case 10 or 27:
                // NumberStyles.Float also accepts an exponent, for example "1E3". Type 10 still
                // receives a double value.
                if (!double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, invariant, out var real)) throw Invalid();
                parameter.FbDbType = Type == 10 ? FbDbType.Float : FbDbType.Double; parameter.Value = real; return parameter;
            case 12 or 35:
                if (!DateTime.TryParse(value.Trim(), invariant, System.Globalization.DateTimeStyles.None, out var date)) throw Invalid();
                // A DATE column keeps only the date part of the parsed value. A TIMESTAMP keeps
                // both date and time.
                parameter.FbDbType = Type == 12 ? FbDbType.Date : FbDbType.TimeStamp; parameter.Value = Type == 12 ? date.Date : date; return parameter;
            case 13:
                // The time must lie within one day, from 00:00 up to but not including 24:00.
                // Negative values are rejected, and so are values of a day or more.
                if (!TimeSpan.TryParse(value.Trim(), invariant, out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)) throw Invalid();
                parameter.FbDbType = FbDbType.Time; parameter.Value = time; return parameter;
            case 23:
                parameter.FbDbType = FbDbType.Boolean;
                // The match is case-sensitive after trimming, so "true" or "yes" goes to review.
                parameter.Value = value.Trim() switch { "1" or "TRUE" or "T" => true, "0" or "FALSE" or "F" => false, _ => throw Invalid() };
                return parameter;
            case 14 or 37:
                // The length is counted in UTF-16 characters of the untrimmed text. Longer text is
                // rejected, not cut.
                if (value.Length > Length) throw Invalid();
                parameter.FbDbType = Type == 14 ? FbDbType.Char : FbDbType.VarChar; parameter.Size = Length; parameter.Value = value; return parameter;
            // Only text BLOBs (subtype 1) are bound. They have no length check.
            case 261 when Subtype == 1:
                parameter.FbDbType = FbDbType.Text; parameter.Value = value; return parameter;
            default:
                // Binary and array content has no legacy text representation.
                throw new SyncReviewException("The destination field type is not supported by synchronization.") { Field = Name };
        }
    }
    /// <summary>
    /// Returns 10^exponent by repeated multiplication. A negative exponent returns 0, which makes
    /// every scaled value 0 in the range check above.
    /// </summary>
    static decimal Pow10(int exponent)
    {
        decimal value = 1;
        if (exponent < 0) return 0;
        for (var i = 0; i < exponent; i++) value *= 10;
        return value;
    }
}
/// <summary>
/// An IOException that also records the table, field and queue id of the record that needs review.
/// These are set with init, as the derived type below does.
/// </summary>
internal class SyncReviewException(string message) : IOException(message) { internal string Table { get; init; } = ""; internal string Field { get; init; } = ""; internal long? QueueId { get; init; } }
internal sealed class SyncMissingPredicateFieldException : SyncReviewException
{
    /// <summary>
    /// Used when a WHERE clause names a column the destination lacks. Conditions raises it only
    /// after the whole clause has parsed.
    /// </summary>
    internal SyncMissingPredicateFieldException(string table, string field) : base("Operation skipped: a WHERE field does not exist at the destination. No business row was changed.")
    {
        Table = table;
        Field = field;
    }
}
internal static class SyncInsertIdentity
{
    /// <summary>
    /// Reads the primary key columns from the Firebird system tables, in the key's field order. A
    /// table without a primary key gives an empty array.
    /// </summary>
    internal static async Task<string[]> PrimaryKey(FbConnection db, FbTransaction? tx, string table, CancellationToken ct)
    {
        await using var command = SyncFirebird.Command(db, tx,
            """
            SELECT TRIM(s.RDB$FIELD_NAME) FROM RDB$RELATION_CONSTRAINTS c
            JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=c.RDB$INDEX_NAME
            WHERE c.RDB$RELATION_NAME=@table AND c.RDB$CONSTRAINT_TYPE='PRIMARY KEY'
            ORDER BY s.RDB$FIELD_POSITION
            """);
        command.Parameters.Add("@table", FbDbType.VarChar, 63).Value = SyncFirebird.Identifier(table);
        var keys = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) keys.Add(SyncFirebird.Identifier(reader.GetString(0)));
        return keys.ToArray();
    }
    internal static async Task<bool> Exists(FbConnection db, FbTransaction? tx, string table,
        IReadOnlyList<SyncColumn> schema, IReadOnlyList<string> keys, IReadOnlyDictionary<string, string?> values, CancellationToken ct)
    {
        // With no key there is nothing to match on, so the row is treated as absent.
        if (keys.Count == 0) return false;
        await using var command = SyncFirebird.Command(db, tx, "");
        var predicates = new List<string>();
        foreach (var key in keys)
        {
            // SingleOrDefault throws if the schema lists the same name twice. A computed key
            // column counts as missing.
            var column = schema.SingleOrDefault(c => c.Name == key && !c.Computed);
            if (column == null || !values.TryGetValue(key, out var text) || string.IsNullOrWhiteSpace(text))
                throw new SyncReviewException("Operation ignored: an INSERT primary key is missing.") { Table = table, Field = key };
            var parameter = column.Parameter("@k" + predicates.Count, text, false, false);
            command.Parameters.Add(parameter);
            predicates.Add(SyncFirebird.Quote(key) + "=" + parameter.ParameterName);
        }
        command.CommandText = "SELECT FIRST 1 1 FROM " + SyncFirebird.Quote(table) + " WHERE " + string.Join(" AND ", predicates);
        // ExecuteScalar returns null when no row matches, which gives false.
        return await command.ExecuteScalarAsync(ct) != null;
    }
}
internal static class SyncLegacyPayload
{
    /// <summary>
    /// The limit is counted in characters: 2 * 1024 * 1024 = 2,097,152.
    /// </summary>
    internal const int MaximumText = 2 * 1024 * 1024;
    /// <summary>
    /// Parses whitespace-separated &lt;NAME&gt;value&lt;/NAME&gt; pairs into a dictionary that
    /// matches names case-sensitively. Values are upper-cased except SNPAX, and character entities
    /// are decoded. For example, "&lt;QTY&gt;5&lt;/QTY&gt; &lt;NAME&gt;a&amp;amp;b&lt;/NAME&gt;"
    /// gives QTY="5" and NAME="A&amp;B".
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Tags(string payload)
    {
        if (payload.Length > MaximumText || payload.Contains('\0')) throw new SyncReviewException("Invalid synchronization payload size or encoding.");
        var text = payload.Trim();
        // A payload wrapped as '<...>' in single quotes is unwrapped first.
        if (text.StartsWith("'<", StringComparison.Ordinal) && text.EndsWith(">'", StringComparison.Ordinal)) text = text[1..^1];
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < text.Length;)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i == text.Length) break;
            if (text[i] != '<') throw new SyncReviewException("The synchronization payload contains text outside its field tags.");
            // The first '>' ends the tag name.
            var close = text.IndexOf('>', i + 1);
            if (close < 0) throw new SyncReviewException("An opening synchronization tag is incomplete.");
            var name = SyncFirebird.Identifier(text[(i + 1)..close]);
            var end = "</" + name + ">";
            // The closing tag is matched case-insensitively. The value is all text up to its first
            // occurrence, so any inner tags stay part of the value.
            var next = text.IndexOf(end, close + 1, StringComparison.OrdinalIgnoreCase);
            var snapshot = name == "SNPAX";
            // Case is changed and entities are decoded only after the tag boundaries are fixed, so
            // a decoded "&lt;/X&gt;" cannot end a field. Reaching 1024 fields, a repeated name or
            // a missing closing tag each raise a review exception.
            if (next < 0 || result.Count >= 1024 || !result.TryAdd(name, Decode(snapshot ? text[(close + 1)..next] : text[(close + 1)..next].ToUpperInvariant(), snapshot)))
                throw new SyncReviewException("A synchronization field is duplicated or its closing tag is missing.") { Field = name };
            i = next + end.Length;
        }
        return result;
    }
    /// <summary>
    /// Replaces the five named XML entities and decimal or hex character references. Matching
    /// ignores case, and the regex gives up after one second.
    /// </summary>
    static string Decode(string text, bool preserveCase = false) => System.Text.RegularExpressions.Regex.Replace(text, "&(AMP|LT|GT|QUOT|APOS|#[0-9]+|#X[0-9A-F]+);", match =>
    {
        var entity = match.Groups[1].Value.ToUpperInvariant();
        var named = entity switch { "AMP" => "&", "LT" => "<", "GT" => ">", "QUOT" => "\"", "APOS" => "'", _ => null };
        if (named != null) return named;
        // Decimal references allow digits only. An overflowing number, a surrogate, a value above
        // U+10FFFF or NUL is rejected.
        if (!int.TryParse(entity.StartsWith("#X", StringComparison.Ordinal) ? entity[2..] : entity[1..],
            entity.StartsWith("#X", StringComparison.Ordinal) ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value) || !Rune.IsValid(value) || value == 0)
            throw new SyncReviewException("A synchronization field contains an invalid character entity.");
        var character = char.ConvertFromUtf32(value);
        // Decoded characters are upper-cased like the surrounding text, so "&#x61;" becomes "A"
        // unless the field preserves case.
        return preserveCase ? character : character.ToUpperInvariant();
    }, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Builds the command for one queued record and returns it undisposed, so the caller must
    /// dispose it. If building fails, the catch block below disposes it. The planned callback
    /// receives the schema plan only for INSERT and UPDATE, after the command text is set.
    /// </summary>
    internal static FbCommand QueueCommand(FbConnection connection, FbTransaction? transaction,
        string table, string action, string xml, IReadOnlyList<SyncColumn> schema, IReadOnlyCollection<string>? requiredKeys = null,
        Action<SyncSchemaPlan>? planned = null)
    {
        table = SyncFirebird.Identifier(table);
        // These tables are refused before the payload is even parsed.
        if (table is "LOGSERVER" or "LOGSQL" or "SEQ") throw new SyncReviewException("The replication queue cannot modify synchronization positions or sequences.");
        var tags = Tags(xml);
        // The trace records only field names with numbered placeholders, never the received
        // values.
        SyncTransactionTrace.Record("XML received", table, "", "Field structure received; values are represented by parameters.",
            string.Join("\n", tags.Keys.Select((name, i) => "<" + name + ">@value" + i + "</" + name + ">")));
        // ToDictionary throws if the schema contains the same column name twice.
        var columns = schema.ToDictionary(x => x.Name, StringComparer.Ordinal);
        var command = SyncFirebird.Command(connection, transaction, "");
        try
        {
            switch (action.Trim().ToUpperInvariant())
            {
                case "INSERT":
                {
                    if (tags.ContainsKey("WHERE")) throw new SyncReviewException("An INSERT synchronization record must not contain a WHERE clause.");
                    var plan = SyncSchemaPlan.Create(table, true, tags.Where(x => x.Key != "WHERE")
                        .ToDictionary(x => x.Key, x => x.Value), schema, requiredKeys);
                    plan.AddParameters(command);
                    command.CommandText = plan.InsertSql(table);
                    planned?.Invoke(plan);
                    return command;
                }
                case "UPDATE":
                {
                    if (!tags.Keys.Any(x => x != "WHERE")) throw new SyncReviewException("An UPDATE synchronization record has no fields.");
                    // The WHERE clause is parsed before the plan is built, so a malformed or
                    // unknown predicate stops the record first. Its field names, together with any
                    // required keys and without repeats, go to the plan.
                    var conditions = Conditions(tags, table, columns);
                    var fieldsOnly = tags.Where(x => x.Key != "WHERE").ToDictionary(x => x.Key, x => x.Value);
                    var plan = SyncSchemaPlan.Create(table, false, fieldsOnly, schema, null,
                        conditions.Select(x => x.Field).Concat(requiredKeys ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray());
                    plan.AddParameters(command);
                    // Where parses the clause again and adds its own @w parameters after the
                    // plan's parameters. The conditions from the earlier call are used only for
                    // their field names.
                    var predicate = Where(tags, table, columns, command);
                    // If the plan has no fields left to set, the command only counts the rows the
                    // predicate matches and does not write. A field without a parameter uses its
                    // expression value in the SET list.
                    command.CommandText = plan.Fields.Count == 0
                        ? "SELECT COUNT(*) FROM " + SyncFirebird.Quote(table) + predicate
                        : "UPDATE " + SyncFirebird.Quote(table) + " SET " +
                            string.Join(",", plan.Fields.Select(x => SyncFirebird.Quote(x.Column.Name) + "=" + (x.Parameter?.ParameterName ?? x.ExpressionValue))) + predicate;
                    planned?.Invoke(plan);
                    return command;
                }
                case "DELETE":
                {
                    if (tags.Keys.Any(x => x != "WHERE")) throw new SyncReviewException("A DELETE synchronization record contains unexpected fields.");
                    // Only MIXMATCH may be deleted without a WHERE tag. An empty payload for it
                    // removes every row of the table. Any other table gets a WHERE clause, and a
                    // missing one raises a review exception.
                    command.CommandText = "DELETE FROM " + SyncFirebird.Quote(table) +
                        (table == "MIXMATCH" && tags.Count == 0 ? "" : Where(tags, table, columns, command));
                    return command;
                }
                default:
                    throw new SyncReviewException("The synchronization queue action is not INSERT, UPDATE or DELETE.");
            }
        }
        catch
        {
            command.Dispose();
            throw;
        }
    }
    static string Where(IReadOnlyDictionary<string, string> tags, string table, IReadOnlyDictionary<string, SyncColumn> columns, FbCommand command)
    {
        var conditions = Conditions(tags, table, columns);
        var predicates = new List<string>();
        foreach (var condition in conditions)
        {
            var name = "@w" + predicates.Count;
            condition.Parameter.ParameterName = name;
            command.Parameters.Add(condition.Parameter);
            predicates.Add(SyncFirebird.Quote(condition.Field) + "=" + name);
        }
        return " WHERE " + string.Join(" AND ", predicates);
    }
    internal static IReadOnlyList<SyncCondition> Conditions(IReadOnlyDictionary<string, string> tags, string table, IReadOnlyDictionary<string, SyncColumn> columns)
    {
        if (!tags.TryGetValue("WHERE", out var where) || string.IsNullOrWhiteSpace(where))
            throw new SyncReviewException("A synchronization UPDATE or DELETE is missing its WHERE clause.");
        var tokens = new SyncSqlTokens(where);
        // The tag's text must itself start with the WHERE keyword.
        tokens.Expect("WHERE");
        var predicates = new List<SyncCondition>();
        var found = new List<(SyncColumn Column, string Value)>();
        string? missing = null;
        var count = 0;
        do
        {
            var name = tokens.Identifier();
            if (tokens.Take("."))
            {
                if (name != table) throw new SyncReviewException("The synchronization WHERE clause refers to a different table.");
                name = tokens.Identifier();
            }
            columns.TryGetValue(name, out var schema);
            // Only the first unknown field is remembered. Parsing continues so that syntax errors
            // in the rest of the clause are reported before the missing field.
            if (schema == null && missing == null) missing = name;
            tokens.Expect("=");
            var literal = tokens.Literal(schema is null or { Type: 14 or 37 });
            if (literal.IsNull) throw new SyncReviewException("A synchronization equality predicate cannot compare NULL.");
            if (schema != null) found.Add((schema, literal.Value));
            // The check runs after each predicate, so a 33rd predicate raises the exception.
            if (++count > 32) throw new SyncReviewException("The synchronization predicate contains too many fields.");
        } while (tokens.Take("AND"));
        tokens.End();
        // No parameter has been built yet, so an unknown field is reported before any value is
        // checked against its type.
        if (missing != null) throw new SyncMissingPredicateFieldException(table, missing);
        foreach (var condition in found)
            predicates.Add(new(condition.Column.Name, condition.Column.Parameter("@w" + predicates.Count, condition.Value, false, false)));
        return predicates;
    }
}
