/*
 * Validates schema metadata and throws InvalidDataException at the first rule it finds broken.
 * ValidateDatabase walks each table with its columns, keys, indexes, triggers and constraints,
 * then the standalone objects, using Identifier, Hash, Names and Unique on every name list. Name
 * comparison is ordinal, so names that differ only in case count as distinct.
 */
namespace OblaRo.DatabaseUpgrade;
internal static class SchemaReferenceRules
{
    /// <summary>
    /// Accepts 1 to 31 characters that start with a letter or underscore. "A1$" passes, while "1A"
    /// and any 32-character name fail. It returns its input so callers can validate inline.
    /// </summary>
    internal static string Identifier(string value)
    {
        if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z_][A-Za-z0-9_$]{0,30}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new System.IO.InvalidDataException("Invalid schema identifier.");
        }

        return value;
    }

    /// <summary>
    /// Validation runs before quoting, so the result never contains an embedded double quote.
    /// </summary>
    internal static string Quote(string value) => "\"" + Identifier(value) + "\"";

    /// <summary>
    /// Unlike Identifier, this passes a null value through, so a missing hash is allowed. Any other
    /// value must be exactly 64 hex digits in either case.
    /// </summary>
    internal static string Hash(string value)
    {
        if (value != null && !System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-fA-F0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            throw new System.IO.InvalidDataException("Invalid schema definition hash.");
        }

        return value;
    }

    /// <summary>
    /// An empty list passes. A null element fails inside Identifier.
    /// </summary>
    internal static void Names(System.Collections.Generic.IEnumerable<string> names)
    {
        if (names == null)
        {
            throw new System.IO.InvalidDataException("Schema names are missing.");
        }

        foreach (string name in names)
        {
            Identifier(name);
        }
    }

    /// <summary>
    /// The sequence is copied into an array so it is enumerated only once. ["A","a","A"] holds 3
    /// values but only 2 distinct ones, so it throws.
    /// </summary>
    internal static void Unique(System.Collections.Generic.IEnumerable<string> names)
    {
        string[] values = [.. names];
        if (values.Length != System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(values, System.StringComparer.Ordinal)))
        {
            throw new System.IO.InvalidDataException("Repeated schema identifier.");
        }
    }

    internal static void ValidateDatabase(SchemaDatabase? database)
    {
        // These null checks come first so the Select projections and loops below can dereference
        // the arrays.
        if (database is null || database.Target is not ("DB" or "DBSALE" or "LOGSERVER")
            || database.Tables == null || database.Tables.Length > 4096
            || database.Objects == null || database.Objects.Length > 32_768)
        {
            throw new System.IO.InvalidDataException("Invalid schema database.");
        }

        // Repeats are checked before each name is validated, so a duplicate is reported ahead of a
        // malformed name.
        Unique(System.Linq.Enumerable.Select(database.Tables, static x => x.Name));
        foreach (SchemaTable table in database.Tables)
        {
            Identifier(table.Name);
            // A table needs between 1 and 4096 columns. Its other lists may be empty but not null.
            if (table.Columns == null || table.Columns.Length == 0 || table.Columns.Length > 4096
                || table.PrimaryKeys == null || table.Indexes == null || table.Triggers == null || table.Constraints == null)
            {
                throw new System.IO.InvalidDataException("Incomplete table metadata.");
            }

            Unique(System.Linq.Enumerable.Select(table.Columns, static x => x.Name));
            foreach (SchemaColumn column in table.Columns)
            {
                Identifier(column.Name);
                Names(column.Dependencies);
                // Scale may be zero or negative only, so -2 passes and 2 fails.
                if (column.Position < 0 || column.FieldLength < 0 || column.Dimensions < 0
                    || column.FieldScale > 0 || column.DefaultSource?.Length > 65536 || column.ComputedSource?.Length > 1_048_576)
                {
                    throw new System.IO.InvalidDataException("Invalid field metadata.");
                }

                // A redacted default must arrive with its source removed.
                if (column.DefaultRedacted && column.DefaultSource != null)
                {
                    throw new System.IO.InvalidDataException("A protected default cannot include its value.");
                }

                if (column.CharacterSetName != null) Identifier(column.CharacterSetName);
                if (column.CollationName != null) Identifier(column.CollationName);
            }

            Unique(System.Linq.Enumerable.Select(table.PrimaryKeys, static x => x.Name));
            Unique(System.Linq.Enumerable.Select(table.Indexes, static x => x.Name));
            Unique(System.Linq.Enumerable.Select(table.Triggers, static x => x.Name));
            Unique(System.Linq.Enumerable.Select(table.Constraints, static x => x.Name));
            foreach (SchemaKey key in table.PrimaryKeys)
            {
                Identifier(key.Name);
                Names(key.Columns);
                Hash(key.DefinitionHash);
            }

            foreach (SchemaIndex index in table.Indexes)
            {
                Identifier(index.Name);
                Names(index.Columns);
                Hash(index.DefinitionHash);
            }

            foreach (SchemaTrigger trigger in table.Triggers)
            {
                Identifier(trigger.Name);
                Names(trigger.Columns);
                Hash(trigger.DefinitionHash);
            }

            foreach (SchemaConstraint constraint in table.Constraints)
            {
                Identifier(constraint.Name);
                Names(constraint.Columns);
                Names(constraint.ReferencedColumns);
                Hash(constraint.DefinitionHash);
                if (constraint.ReferencedTable != null) Identifier(constraint.ReferencedTable);
            }
        }

        // Objects are keyed by kind and name together, so a View and a Procedure may share a name,
        // but "View:X" appearing twice throws.
        Unique(System.Linq.Enumerable.Select(database.Objects, static x => x.Kind + ":" + x.Name));
        foreach (SchemaObject item in database.Objects)
        {
            Identifier(item.Name);
            Hash(item.DefinitionHash);
            Names(item.Dependencies);
            if (item.Kind is not ("Domain" or "View" or "Role" or "Procedure" or "Generator" or "Exception" or "Collation" or "Function" or "Index" or "Trigger" or "Constraint"))
            {
                throw new System.IO.InvalidDataException("Unknown schema object kind.");
            }
        }
    }
}
