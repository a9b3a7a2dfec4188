/*
 * Builds an upgrade plan by comparing an expected schema snapshot with the actual one for the same
 * target. Existing structure is never altered: every difference becomes an issue. DDL is produced
 * only for missing plain tables, recognised journal tables and columns that can safely be added.
 * Create checks both snapshots and their targets, then walks the expected tables in ordinal name
 * order and the expected objects by kind and name. The comparison helpers and TryColumnSql, with
 * its literal-only TryDefault, feed Operations and Issues, and CanApply and IsCurrent summarise
 * the outcome.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace OblaRo.DatabaseUpgrade;

public sealed record SchemaReferencePlan
{
    public required string Target { get; init; }
    public SchemaDdlOperation[] Operations { get; init; } = [];
    public SchemaIssue[] Issues { get; init; } = [];
    /// <summary>
    /// An empty Issues array gives true, and a single issue flagged RequiresReview blocks the whole
    /// plan, however many operations it holds.
    /// </summary>
    public bool CanApply => !Issues.Any(x => x.RequiresReview);

    /// <summary>
    /// Informational issues alone, such as a wider field that was kept, still let a plan count as
    /// current.
    /// </summary>
    public bool IsCurrent => CanApply && Operations.Length == 0;

    public static SchemaReferencePlan Create(SchemaDatabase expected, SchemaDatabase actual)
    {
        SchemaReferenceRules.ValidateDatabase(expected);
        SchemaReferenceRules.ValidateDatabase(actual);
        // A target mismatch is thrown rather than recorded as an issue, so no plan is ever built
        // across two different targets.
        if (expected.Target != actual.Target)
            throw new InvalidDataException("Schema target identities differ.");

        var issues = new List<SchemaIssue>();
        var operations = new List<SchemaDdlOperation>();
        // ToDictionary throws on duplicate names, and names are matched case-sensitively, so FOO
        // and Foo are different tables here.
        var actualTables = actual.Tables.ToDictionary(x => x.Name, StringComparer.Ordinal);

        // Ordinal ordering keeps operations and issues in the same order whatever order the
        // snapshots list their tables in.
        foreach (var table in expected.Tables.OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            if (!actualTables.TryGetValue(table.Name, out var current))
            {
                // A missing table may be created only when it carries nothing beyond NOT NULL
                // constraints, or when it exactly matches one of the recognised journal layouts,
                // whose single primary key is appended below.
                bool journalTable = CanCreateConfigurationJournal(table);
                if (!PlainTable(table) || (HasTableDependencies(table) && !journalTable))
                {
                    issues.Add(new("MissingDependentTable", table.Name, null, "Missing table has constraints, computed fields, indexes, triggers or other dependencies; review is required.", true));
                    continue;
                }
                var columnDefinitions = new List<string>();
                bool blocked = false;
                // Columns are rendered with addingToPopulatedTable false because a new table has
                // no rows. Each failing column records its own issue, so one table can yield
                // several UnsupportedColumn issues.
                foreach (var column in table.Columns.OrderBy(x => x.Position))
                {
                    if (!TryColumnSql(column, false, out var columnSql, out var reason))
                    { issues.Add(new("UnsupportedColumn", table.Name, column.Name, reason, true)); blocked = true; }
                    else columnDefinitions.Add(columnSql);
                }
                if (journalTable)
                {
                    // Indexing [0] is safe because CanCreateConfigurationJournal demands exactly
                    // one primary key on one column, named PK_ plus the table name, over OP_ID or
                    // OBS_ID.
                    columnDefinitions.Add($"CONSTRAINT {SchemaReferenceRules.Quote(table.PrimaryKeys[0].Name)} PRIMARY KEY ({SchemaReferenceRules.Quote(table.PrimaryKeys[0].Columns[0])})");
                }
                // If any column failed, no CreateTable is emitted at all, so a table is never
                // created with only part of its columns.
                if (!blocked)
                    operations.Add(new("CreateTable", table.Name, null, $"CREATE TABLE {SchemaReferenceRules.Quote(table.Name)} ({string.Join(", ", columnDefinitions)})"));
                continue;
            }

            // A view, a different relation type or a different external file stops all further
            // comparison of this table, including its columns, keys and triggers.
            if (table.IsView != current.IsView || table.RelationType != current.RelationType || !string.Equals(table.ExternalFile, current.ExternalFile, StringComparison.Ordinal))
            {
                issues.Add(new("TableKindMismatch", table.Name, null, "Existing table kind differs; it will not be replaced.", true)); continue;
            }

            // Only expected columns are iterated, so extra columns found only in the actual table
            // raise no issue.
            var actualColumns = current.Columns.ToDictionary(x => x.Name, StringComparer.Ordinal);
            foreach (var column in table.Columns.OrderBy(x => x.Position))
            {
                // A column that already exists is only compared and is never altered.
                if (actualColumns.TryGetValue(column.Name, out var existing)) { CompareColumn(table.Name, column, existing, issues); continue; }
                // Adding is allowed only when both sides are plain tables and nothing on either
                // side is attached to the column. The one exception is a column on the
                // SETUP/STATION allow-list that CanAddConfigurationColumn accepts.
                if (!PlainTable(table) || !PlainTable(current) || ((ColumnHasDependencies(table, column) || ColumnHasDependencies(current, column)) && !CanAddConfigurationColumn(table, current, column)))
                {
                    issues.Add(new("MissingDependentColumn", table.Name, column.Name, "Missing column is attached to computed fields, constraints, indexes, triggers or unsupported table kinds; review is required.", true));
                    continue;
                }
                // Passing true means a NOT NULL column needs a non-null literal default, because
                // existing rows must receive a value.
                if (TryColumnSql(column, true, out var sql, out var reason))
                    operations.Add(new("AddColumn", table.Name, column.Name, $"ALTER TABLE {SchemaReferenceRules.Quote(table.Name)} ADD {sql}"));
                else issues.Add(new("UnsupportedColumn", table.Name, column.Name, reason, true));
            }
            // These comparisons run even when columns produced operations. They only add issues
            // and never produce DDL.
            CompareKeys(table, current, issues); CompareIndexes(table, current, issues); CompareTriggers(table, current, issues); CompareConstraints(table, current, issues);
        }

        // Keying on Kind:Name keeps same-named objects of different kinds apart. A duplicate key
        // throws, and objects that exist only in the actual snapshot are ignored.
        var actualObjects = actual.Objects.ToDictionary(x => x.Kind + ":" + x.Name, StringComparer.Ordinal);
        foreach (var obj in expected.Objects)
        {
            // Objects are never created or replaced. A missing object, a hash absent on either
            // side, or differing hashes each require review.
            if (!actualObjects.TryGetValue(obj.Kind + ":" + obj.Name, out var current))
                issues.Add(new("MissingObject", "", obj.Kind + ":" + obj.Name, "Reference object is missing; no raw definition is executed automatically.", true));
            else if (obj.DefinitionHash is null || current.DefinitionHash is null)
                issues.Add(new("ObjectDefinitionUnavailable", "", obj.Kind + ":" + obj.Name, "Object identity exists, but its complete definition has not been verified.", true));
            else if (!SameHash(obj.DefinitionHash, current.DefinitionHash))
                issues.Add(new("ObjectDefinitionMismatch", "", obj.Kind + ":" + obj.Name, "Existing object definition differs and is preserved for review.", true));
        }
        // Operations come out in ordinal table order and, within a table, in column position
        // order.
        return new() { Target = expected.Target, Operations = operations.ToArray(), Issues = issues.ToArray() };
    }

    private static bool PlainTable(SchemaTable table)
    {
        // Only a non-view with relation type 0 and no external file counts as plain.
        return !table.IsView && table.RelationType == 0 && string.IsNullOrEmpty(table.ExternalFile);
    }

    private static bool HasTableDependencies(SchemaTable table)
    {
        // Kind is trimmed before comparing, so a padded NOT NULL value is still treated as NOT
        // NULL. Any key, index, trigger, other constraint or column-level check, computed source,
        // dependency or dimension counts as a dependency.
        return table.PrimaryKeys.Length != 0 || table.Indexes.Length != 0 || table.Triggers.Length != 0 ||
            table.Constraints.Any(x => x.Kind.Trim() != "NOT NULL") || table.Columns.Any(x => x.HasCheck || !string.IsNullOrWhiteSpace(x.ComputedSource) || x.Dependencies.Length != 0 || x.Dimensions != 0);
    }

    private static bool CanAddConfigurationColumn(SchemaTable expected, SchemaTable actual, SchemaColumn column)
    {
        // Allowed names are matched ordinally against a space-separated list for each table. For
        // example, RESTCFG_REV qualifies for SETUP, while a name missing from the list returns
        // false at once.
        string compatible = expected.Name switch
        {
            "SETUP" => "RESTCFG_REV RESTCFG_DOC RESTCFG_HASH RESTCFG_OP RESTCFG_LOGREV",
            "STATION" => "QR_ENABLED QR_STORE QR_DEVICE QR_REV QR_NORBEVO QR_OPERATION QR_REQUEST_HEX QR_ENVELOPE_HEX QR_PAYLOAD_HASH QR_LOGREV RESTCFG_APPLIED_REV QR_APPLIED_REV RESTCFG_APPLIED_HASH QR_APPLIED_HASH RESTCFG_BASELINE_ID",
            _ => ""
        };
        // Only these journal fields may be added to otherwise identical
        // existing tables; every other field or dependency blocks apply.
        if (!compatible.Split(' ').Contains(column.Name, StringComparer.Ordinal) ||
            expected.Name != actual.Name || !column.NotNull || column.DefaultRedacted || column.HasCheck ||
            column.Dimensions != 0 || column.Dependencies.Length != 0 ||
            !string.IsNullOrWhiteSpace(column.ComputedSource))
            return false;
        // The same restrictions are applied to the expected and the actual copy of the table. A
        // table-level constraint with no columns blocks the add unless it is a CHECK, and CHECKs
        // are matched by hash below.
        foreach (var table in new[] { expected, actual })
        {
            if (table.Triggers.Length != 0 || table.PrimaryKeys.Any(k => k.Columns.Contains(column.Name, StringComparer.Ordinal)) ||
                table.Indexes.Any(i => i.Columns.Contains(column.Name, StringComparer.Ordinal) || !string.IsNullOrWhiteSpace(i.Expression)) ||
                table.Columns.Any(c => c.Dependencies.Contains(column.Name, StringComparer.Ordinal)) ||
                table.Constraints.Any(c => c.Kind.Trim() != "NOT NULL" && (c.Columns.Contains(column.Name, StringComparer.Ordinal) || (c.Columns.Length == 0 && c.Kind.Trim() != "CHECK"))))
            {
                return false;
            }
        }
        // CHECK constraints must pair up by hash in both directions, and a null hash fails. If
        // expected has one CHECK and actual has that one plus another, the second All returns
        // false. Tables with no CHECKs pass, because All on an empty set is true.
        return expected.Constraints.Where(c => c.Kind.Trim() == "CHECK").All(c => c.DefinitionHash is not null && actual.Constraints.Any(a => a.Kind.Trim() == "CHECK" && SameHash(a.DefinitionHash, c.DefinitionHash))) &&
            actual.Constraints.Where(c => c.Kind.Trim() == "CHECK").All(c => c.DefinitionHash is not null && expected.Constraints.Any(e => e.Kind.Trim() == "CHECK" && SameHash(e.DefinitionHash, c.DefinitionHash)));
    }

    private static bool CanCreateConfigurationJournal(SchemaTable table)
    {
        // Names outside these three get null and are never created automatically.
        string? expectedColumns = table.Name switch
        {
            "GP_REST_BASELINES" => "OBS_ID STATION CLIENT_ID TARGET_ID SERVER_TARGET_ID LOCAL_REV PAYLOAD_HASH PAYLOAD_HEX RECEIVED_AT",
            "GP_REST_CONFIG_OPS" => "OP_ID SETUP_ID EXPECTED_REV REVISION PAYLOAD_HASH PAYLOAD_HEX LOG_REV LOGSERVER_ID CREATED_AT PUBLISH_STATE ERROR_CODE BASELINE_ID BASELINE_HASH BASELINE_STATION ORIGIN_HASH",
            "GP_QR_CONFIG_OPS" => "OP_ID EXPECTED_REV REVISION PAYLOAD_HASH PAYLOAD_HEX LOG_REV LOGSERVER_ID CREATED_AT PUBLISH_STATE ERROR_CODE ORIGIN_HASH STATION REQUEST_ID REGISTER_HASH REGISTER_HEX",
            _ => null
        };
        if (expectedColumns is null) return false;
        // Column names are compared as sorted lists, so their order does not matter, but any
        // extra, missing or duplicated name fails. Exactly one primary key and one index are
        // required.
        if (!(PlainTable(table) &&
            table.Columns.Select(c => c.Name).Order(StringComparer.Ordinal).SequenceEqual(expectedColumns.Split(' ').Order(StringComparer.Ordinal)) &&
            table.Triggers.Length == 0 && !table.Columns.Any(c => c.HasCheck || c.Dimensions != 0 || !string.IsNullOrWhiteSpace(c.ComputedSource) || c.Dependencies.Length != 0) &&
            table.PrimaryKeys.Length == 1 && table.Indexes.Length == 1))
            return false;

        string key = table.Name == "GP_REST_BASELINES" ? "OBS_ID" : "OP_ID";
        SchemaKey primary = table.PrimaryKeys[0];
        SchemaIndex index = table.Indexes[0];
        // The only index must be the primary key's own: same name, unique, ascending, active, and
        // covering only the key column.
        if (primary.Name != "PK_" + table.Name || primary.Columns.Length != 1 || primary.Columns[0] != key ||
            index.Name != primary.Name || !index.Unique || index.Inactive || index.Descending ||
            !string.IsNullOrWhiteSpace(index.Expression) || index.Columns.Length != 1 || index.Columns[0] != key)
            return false;
        // Single cannot fail here, because the name comparison above guarantees the key column
        // appears exactly once.
        var column = table.Columns.Single(c => c.Name == key);
        // The key must be a type 37 field (emitted as VARCHAR by TryColumnSql) of 36 characters,
        // not null. Apart from NOT NULL, the only constraint allowed is the one matching PRIMARY
        // KEY.
        return column.FieldType == 37 && column.CharacterLength == 36 && column.NotNull &&
            table.Constraints.Count(c => c.Kind.Trim() == "PRIMARY KEY") == 1 &&
            table.Constraints.All(c => c.Kind.Trim() == "NOT NULL" ||
                (c.Kind.Trim() == "PRIMARY KEY" && c.Name == primary.Name && c.Columns.SequenceEqual(primary.Columns)));
    }

    private static bool ColumnHasDependencies(SchemaTable table, SchemaColumn column)
    {
        // This is stricter than CanAddConfigurationColumn. Any trigger on the table, and any
        // column-less non-NOT NULL constraint (CHECK included), marks every column as dependent.
        return column.HasCheck || column.Dimensions != 0 || !string.IsNullOrWhiteSpace(column.ComputedSource) ||
            column.Dependencies.Length != 0 ||
            table.PrimaryKeys.Any(key => key.Columns.Contains(column.Name, StringComparer.Ordinal)) ||
            table.Indexes.Any(index => index.Columns.Contains(column.Name, StringComparer.Ordinal) || !string.IsNullOrWhiteSpace(index.Expression)) ||
            table.Constraints.Any(constraint => constraint.Kind.Trim() != "NOT NULL" && (constraint.Columns.Length == 0 || constraint.Columns.Contains(column.Name, StringComparer.Ordinal))) ||
            table.Triggers.Length != 0 ||
            table.Columns.Any(other => other.Dependencies.Contains(column.Name, StringComparer.Ordinal));
    }

    private static void CompareColumn(string table, SchemaColumn expected, SchemaColumn actual, List<SchemaIssue> issues)
    {
        bool wider = false;
        // A null FieldSubType is treated as 0. If either default is redacted, both must be
        // redacted. Otherwise the defaults are compared after normalisation, where a NULL default
        // equals no default.
        bool same = expected.FieldType == actual.FieldType && (expected.FieldSubType ?? 0) == (actual.FieldSubType ?? 0) &&
            expected.FieldScale == actual.FieldScale && expected.NotNull == actual.NotNull &&
            expected.HasCheck == actual.HasCheck && expected.Dimensions == actual.Dimensions &&
            (expected.DefaultRedacted || actual.DefaultRedacted ? expected.DefaultRedacted && actual.DefaultRedacted : SameSql(expected.DefaultSource, actual.DefaultSource, true)) &&
            SameSql(expected.ComputedSource, actual.ComputedSource, false);
        // For type 14 and 37 fields (CHAR and VARCHAR in TryColumnSql), the actual field may be
        // longer. Expected 20 characters against actual 40 still matches and sets wider. An
        // expected length that is null or 0 always mismatches.
        if (same && expected.FieldType is 14 or 37)
        {
            same = SameCharacterSet(expected, actual) && SameCollation(expected, actual) &&
                expected.CharacterLength is > 0 && actual.CharacterLength >= expected.CharacterLength && actual.FieldLength >= expected.FieldLength;
            wider = same && (actual.CharacterLength > expected.CharacterLength || actual.FieldLength > expected.FieldLength);
        }
        else if (same && expected.FieldType == 261)
            same = SameCharacterSet(expected, actual) && SameCollation(expected, actual);
        else if (same)
        {
            // Other non-blob types need the same storage length. Blob fields (type 261) skip
            // length and precision, and only charset and collation are checked for them.
            same = actual.FieldLength == expected.FieldLength;
            if (expected.FieldSubType is 1 or 2)
            {
                // NUMERIC and DECIMAL may widen only within the same storage length and scale. For
                // example, precision 5 against 9, both stored in 4 bytes, passes and sets wider.
                bool compatibleDecimal = same && expected.FieldPrecision is > 0 &&
                    actual.FieldPrecision >= expected.FieldPrecision;
                same = compatibleDecimal;
                wider = compatibleDecimal && actual.FieldPrecision > expected.FieldPrecision;
            }
            else same = same && actual.FieldPrecision == expected.FieldPrecision;
        }
        // Returning early means a mismatched column never also gets the informational issues
        // below.
        if (!same)
        {
            issues.Add(new("ColumnDefinitionMismatch", table, expected.Name, "Existing field type, length, precision, scale, charset, collation, nullability, default or computed definition differs; no existing field is altered.", true));
            return;
        }
        // A matching column can receive both informational issues at once, and neither blocks
        // CanApply.
        if (wider)
            issues.Add(new("WiderFieldPreserved", table, expected.Name, "Existing compatible wider field is retained without narrowing or rewriting data.", false));
        if (expected.DefaultRedacted)
            issues.Add(new("ProtectedDefaultPreserved", table, expected.Name, "Protected default values were not compared, copied or logged; the existing value is preserved. Other field metadata matched.", false));
    }

    private static bool SameCharacterSet(SchemaColumn left, SchemaColumn right)
    {
        // Names are compared case-insensitively when both are present. If either name is null, the
        // numeric ids decide instead.
        return left.CharacterSetName is null || right.CharacterSetName is null
            ? left.CharacterSetId == right.CharacterSetId : string.Equals(left.CharacterSetName, right.CharacterSetName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameCollation(SchemaColumn left, SchemaColumn right)
    {
        return left.CollationName is null || right.CollationName is null
            ? left.CollationId == right.CollationId : string.Equals(left.CollationName, right.CollationName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameHash(string left, string right)
    {
        // Case-insensitive comparison lets hashes written in upper and lower case hex match.
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool GeneratedName(string name)
    {
        // Names such as INTEG_12, RDB$PRIMARY5 or RDB$INDEX_3 match. The name must end in digits,
        // and nothing may follow them.
        return Regex.IsMatch(name, "^(?:INTEG_|RDB\\$(?:PRIMARY|FOREIGN|INDEX_?))[0-9]+$", RegexOptions.CultureInvariant);
    }

    private static bool SameNameOrGenerated(string left, string right)
    {
        // A name matching this pattern on either side is treated as equal, so expected PK_X and
        // actual INTEG_45 pair up, and matching then rests on columns and the other attributes.
        return left == right || GeneratedName(left) || GeneratedName(right);
    }

    private static void CompareKeys(SchemaTable expected, SchemaTable actual, List<SchemaIssue> issues)
    {
        foreach (var key in expected.PrimaryKeys)
            if (actual.PrimaryKeys.FirstOrDefault(x => SameNameOrGenerated(key.Name, x.Name) && key.Columns.SequenceEqual(x.Columns)) is null)
                issues.Add(new("PrimaryKeyMismatch", expected.Name, key.Name, "Reference primary key is missing or differs; existing keys remain unchanged.", true));
    }

    private static void CompareIndexes(SchemaTable expected, SchemaTable actual, List<SchemaIssue> issues)
    {
        foreach (var index in expected.Indexes)
            if (actual.Indexes.FirstOrDefault(x => SameNameOrGenerated(index.Name, x.Name) && index.Columns.SequenceEqual(x.Columns) && index.Unique == x.Unique && index.Descending == x.Descending && index.Inactive == x.Inactive && SameSql(index.Expression, x.Expression, false)) is null)
                issues.Add(new("IndexMismatch", expected.Name, index.Name, "Reference index is missing or differs; no index is replaced.", true));
    }

    private static void CompareTriggers(SchemaTable expected, SchemaTable actual, List<SchemaIssue> issues)
    {
        foreach (var trigger in expected.Triggers)
        {
            // Trigger names are matched exactly. SingleOrDefault throws if the actual table holds
            // two triggers with the same name.
            var current = actual.Triggers.SingleOrDefault(x => x.Name == trigger.Name);
            if (current is null || trigger.TriggerType != current.TriggerType || trigger.Position != current.Position || trigger.Inactive != current.Inactive ||
                trigger.DefinitionHash is null || current.DefinitionHash is null || !SameHash(trigger.DefinitionHash, current.DefinitionHash))
                issues.Add(new("TriggerMismatch", expected.Name, trigger.Name, "Reference trigger is missing or differs; no trigger body is executed or replaced.", true));
        }
    }

    private static void CompareConstraints(SchemaTable expected, SchemaTable actual, List<SchemaIssue> issues)
    {
        // NOT NULL constraints are skipped here because CompareColumn already compares each
        // column's NotNull flag.
        foreach (var c in expected.Constraints.Where(x => x.Kind.Trim() != "NOT NULL"))
        {
            var found = actual.Constraints.FirstOrDefault(x => SameNameOrGenerated(c.Name, x.Name) && c.Kind.Trim() == x.Kind.Trim() && c.Columns.SequenceEqual(x.Columns) && c.ReferencedTable == x.ReferencedTable && c.ReferencedColumns.SequenceEqual(x.ReferencedColumns) && c.UpdateRule == x.UpdateRule && c.DeleteRule == x.DeleteRule && c.MatchOption == x.MatchOption);
            // Structural matching is not enough for a CHECK: its definition hash must also be
            // present on both sides and equal.
            if (found is null || (c.Kind.Trim() == "CHECK" && (c.DefinitionHash is null || found.DefinitionHash is null || !SameHash(c.DefinitionHash, found.DefinitionHash))))
                issues.Add(new("ConstraintMismatch", expected.Name, c.Name, "Reference constraint is missing or differs; no existing constraint is changed.", true));
        }
    }

    internal static bool TryColumnSql(SchemaColumn column, bool addingToPopulatedTable, out string sql, out string reason)
    {
        // The generic reason is kept whenever a structural test below fails without setting a more
        // specific one.
        sql = ""; reason = "Unsupported field definition; review is required.";
        if (column.DefaultRedacted) { reason = "A protected default is unavailable by design; this field must not be created with a guessed default."; return false; }
        if (column.HasCheck || column.Dimensions != 0 || column.Dependencies.Length != 0 ||
            !string.IsNullOrWhiteSpace(column.ComputedSource)) return false;
        // Fixed-size types must have their usual storage length; for example, type 8 requires 4.
        // Character types map to 0 here, so their length is checked further down.
        int expectedLength = column.FieldType switch { 7 => 2, 8 or 10 or 12 or 13 => 4, 16 or 27 or 35 or 261 => 8, _ => 0 };
        if (expectedLength != 0 && column.FieldLength != expectedLength) return false;
        string core = "", charsetClause = "";
        int subtype = column.FieldSubType ?? 0;
        if (column.FieldType is 7 or 8 or 16)
        {
            if (subtype is 1 or 2)
            {
                // FieldScale is stored as a negative number, so -2 means two decimals. Precision
                // is capped at 4, 9 or 18 for types 7, 8 and 16.
                int maxPrecision = column.FieldType == 7 ? 4 : column.FieldType == 8 ? 9 : 18;
                if (column.FieldPrecision is null or <= 0 || column.FieldPrecision > maxPrecision || column.FieldScale < -18 || -column.FieldScale > column.FieldPrecision) return false;
                // The precision must fit the storage type. NUMERIC(9,2) must be type 8 and renders
                // as NUMERIC(9,2), while DECIMAL(4,2) must also be type 8, not 7.
                int physicalType = column.FieldPrecision > 9 ? 16 : subtype != 2 && column.FieldPrecision <= 4 ? 7 : 8;
                if (physicalType != column.FieldType) return false;
                core = $"{(subtype == 1 ? "NUMERIC" : "DECIMAL")}(" + column.FieldPrecision.Value.ToString(CultureInfo.InvariantCulture) + "," + (-column.FieldScale).ToString(CultureInfo.InvariantCulture) + ")";
            }
            else
            {
                if (subtype != 0 || column.FieldScale != 0) return false;
                core = column.FieldType == 7 ? "SMALLINT" : column.FieldType == 8 ? "INTEGER" : "BIGINT";
            }
        }
        else if (column.FieldType is 14 or 37)
        {
            // The character length must be between 1 and 32765 and fit within FieldLength, and a
            // charset name is required. The collation goes at the end of the output, after any
            // default and NOT NULL.
            if (subtype != 0 || column.FieldScale != 0 || column.CharacterLength is not > 0 or > 32765 ||
                column.FieldLength < column.CharacterLength || string.IsNullOrEmpty(column.CharacterSetName)) return false;
            core = $"{(column.FieldType == 14 ? "CHAR" : "VARCHAR")}(" + column.CharacterLength.Value.ToString(CultureInfo.InvariantCulture) + ") CHARACTER SET " +
                SchemaReferenceRules.Quote(column.CharacterSetName);
            if (!string.IsNullOrEmpty(column.CollationName))
                charsetClause = " COLLATE " + SchemaReferenceRules.Quote(column.CollationName);
        }
        else if (column.FieldType == 261)
        {
            // Only blob subtypes 0 and 1 are rendered, and subtype 1 must name its charset.
            if (subtype is not (0 or 1)) return false;
            core = "BLOB SUB_TYPE " + subtype.ToString(CultureInfo.InvariantCulture);
            if (subtype == 1)
            {
                if (string.IsNullOrEmpty(column.CharacterSetName)) return false;
                core += " CHARACTER SET " + SchemaReferenceRules.Quote(column.CharacterSetName);
            }
            // A BLOB collation other than the charset default cannot be
            // reproduced and must be reviewed instead of ignored.
            if (!string.IsNullOrEmpty(column.CollationName) &&
                (column.CollationId != 0 ||
                 !string.Equals(column.CollationName, column.CharacterSetName, StringComparison.OrdinalIgnoreCase)))
                return false;
        }
        else
        {
            if (subtype != 0 || column.FieldScale != 0) return false;
            // Any other type maps to an empty core string and is rejected.
            core = column.FieldType switch { 10 => "FLOAT", 27 => "DOUBLE PRECISION", 12 => "DATE", 13 => "TIME", 35 => "TIMESTAMP", _ => "" };
            if (core.Length == 0) return false;
        }
        if (!TryDefault(column, out var defaultClause)) { reason = "Default expression is not a supported literal or matching temporal value; it will not be executed."; return false; }
        // For example, a NOT NULL INTEGER field with no default cannot be added to an existing
        // table.
        if (addingToPopulatedTable && column.NotNull && (defaultClause.Length == 0 || defaultClause == " DEFAULT NULL")) { reason = "A required column without a safe non-null default cannot be added to existing rows."; return false; }
        // The output is in this order: quoted name, type with any charset, default, NOT NULL, then
        // the collation.
        sql = SchemaReferenceRules.Quote(column.Name) + " " + core + defaultClause + (column.NotNull ? " NOT NULL" : "") + charsetClause;
        reason = ""; return true;
    }

    private static bool TryDefault(SchemaColumn column, out string sql)
    {
        sql = "";
        // An absent default succeeds with an empty clause. Date, time and timestamp fields accept
        // only an absent or NULL default, because every other value falls through to false.
        if (string.IsNullOrWhiteSpace(column.DefaultSource)) return true;
        // A leading DEFAULT keyword is stripped so that only the literal itself is checked and
        // emitted.
        string value = Regex.Replace(column.DefaultSource.Trim(), "^DEFAULT\\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        if (value.Equals("NULL", StringComparison.OrdinalIgnoreCase)) { if (column.NotNull) return false; sql = " DEFAULT NULL"; return true; }
        // Only plain decimal literals with an optional sign and fraction are accepted; exponents
        // and expressions are rejected. The text is emitted exactly as written, so +5 stays +5.
        if (column.FieldType is 7 or 8 or 10 or 16 or 27 && Regex.IsMatch(value, "^[+-]?[0-9]+(?:\\.[0-9]+)?$", RegexOptions.CultureInvariant) && decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
        {
            int subtype = column.FieldSubType ?? 0;
            if (column.FieldType is 7 or 8 or 16)
            {
                // Integer fields need a whole number within the storage range, so 40000 fails for
                // type 7.
                if (subtype == 0 && (number != decimal.Truncate(number) ||
                    (column.FieldType == 7 && (number < short.MinValue || number > short.MaxValue)) ||
                    (column.FieldType == 8 && (number < int.MinValue || number > int.MaxValue)) ||
                    (column.FieldType == 16 && (number < long.MinValue || number > long.MaxValue))))
                    return false;
                if (subtype is 1 or 2)
                {
                    decimal factor = 1m;
                    // The factor is 10 raised to the number of integer digits. For NUMERIC(5,2) it
                    // is 1000, so 999.99 passes, while 1000 and 1.234 fail.
                    for (int i = 0; i < column.FieldPrecision - (-column.FieldScale); i++) factor *= 10m;
                    if (number <= -factor || number >= factor || decimal.Round(number, -column.FieldScale) != number) return false;
                }
            }
            sql = " DEFAULT " + value; return true;
        }
        // A quoted literal is allowed, with embedded quotes doubled and no control characters or
        // line breaks. Text blobs accept the same form without a length check.
        if ((column.FieldType is 14 or 37 || (column.FieldType == 261 && column.FieldSubType == 1)) && Regex.IsMatch(value, "^'(?:[^'\\r\\n\\x00-\\x1f]|'')*'$", RegexOptions.CultureInvariant))
        {
            // The length is measured on the unescaped content, so 'it''s' counts as 4 characters.
            if (column.FieldType is 14 or 37 && value[1..^1].Replace("''", "'").Length > column.CharacterLength) return false;
            sql = " DEFAULT " + value; return true;
        }
        return false;
    }

    private static bool SameSql(string? left, string? right, bool defaultExpression)
    {
        string L = Normalize(left, defaultExpression), R = Normalize(right, defaultExpression);
        // For defaults, an explicit NULL and no default compare equal.
        if (defaultExpression) { if (L == "NULL") L = ""; if (R == "NULL") R = ""; }
        return L == R;
    }

    private static string Normalize(string? value, bool defaultExpression)
    {
        // Normalisation trims the text, strips a leading DEFAULT for defaults, collapses
        // whitespace runs outside quotes to one space and upper-cases unquoted text. Space is
        // collapsed but not removed, so a+b and a + b still differ.
        if (string.IsNullOrWhiteSpace(value)) return "";
        value = value.Trim();
        if (defaultExpression) value = Regex.Replace(value, "^DEFAULT\\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        var sb = new System.Text.StringBuilder(); char quote = '\0'; bool pendingSpace = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c is '"' or '\'')
            {
                // Inside a quote, a doubled quote of the same kind is kept as an escape and the
                // quote stays open. The other quote character inside a quote falls through as a
                // literal. Pending space is flushed before an opening quote.
                if (quote == 0 || quote == c) { if (pendingSpace && sb.Length > 0) sb.Append(' '); pendingSpace = false; sb.Append(c); if (quote == c && i + 1 < value.Length && value[i + 1] == c) { sb.Append(value[++i]); continue; } quote = quote == c ? '\0' : c; continue; }
            }
            if (quote == 0 && char.IsWhiteSpace(c)) { pendingSpace = true; continue; }
            if (pendingSpace && sb.Length > 0) sb.Append(' ');
            pendingSpace = false;
            // Quoted text keeps its case, so 'Ab' and 'AB' stay different, while coalesce( x ,1)
            // becomes COALESCE( X ,1).
            sb.Append(quote == 0 ? char.ToUpperInvariant(c) : c);
        }
        return sb.ToString();
    }
}
