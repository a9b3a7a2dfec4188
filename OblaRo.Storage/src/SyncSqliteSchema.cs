/*
 * Changes the SQLite schema of sync journal tables in place, each call inside its own transaction.
 * Two entry points swap one literal constraint in a table's stored CREATE statement by rebuilding
 * the table. The rebuild copies every row, rowid included, into a renamed copy, drops the
 * original, renames the copy back and reruns the saved index and trigger SQL. A third entry point
 * adds an acknowledgement column. Every change first checks whether it is still needed, so running
 * it again leaves the schema as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public static class SyncSqliteSchema
{
    public static void RemoveBusinessNumberUniqueness(
        SqliteConnection db,
        string table)
    {
        // Table names are joined into the SQL text rather than bound, so only these two names are
        // accepted.
        if (table is not ("sale_inbox" or "closeout_inbox"))
            throw new ArgumentException("Unsupported sync inbox.");
        // The empty replacement removes the leading comma with the UNIQUE clause, so the column
        // list stays valid.
        RebuildKnownConstraint(
            db, table, ", UNIQUE(target_id,number)", "");
    }

    public static void AllowIgnoredCloseouts(SqliteConnection db)
    {
        // Widens the allowed state range so rows can store state 4.
        RebuildKnownConstraint(
            db,
            "commercial_closeout_outbox",
            "CHECK(state BETWEEN 0 AND 3)",
            "CHECK(state BETWEEN 0 AND 4)");
    }

    private static void RebuildKnownConstraint(
        SqliteConnection db,
        string table,
        string oldConstraint,
        string newConstraint)
    {
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            "SELECT sql FROM sqlite_master WHERE type='table'" +
            " AND name=$name";
        command.Parameters.AddWithValue("$name", table);
        var sql = command.ExecuteScalar() as string;
        // When the table is missing or its SQL lacks the old text, it is already upgraded, so the
        // empty transaction commits and the call does nothing.
        if (sql is null || !sql.Contains(
            oldConstraint, StringComparison.Ordinal))
        {
            tx.Commit();
            return;
        }

        // Index and trigger SQL is read before the drop, because dropping the table deletes them.
        // Automatic indexes have NULL sql and come back with the table definition.
        command.CommandText =
            "SELECT sql FROM sqlite_master WHERE tbl_name=$name" +
            " AND type IN ('index','trigger') AND sql IS NOT NULL";
        var dependents = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                dependents.Add(reader.GetString(0));
        command.Parameters.Clear();
        var next = table + "_terminal_upgrade";
        // This keeps the text from the first parenthesis on. For example, "CREATE TABLE
        // sale_inbox(…, UNIQUE(target_id,number))" becomes "CREATE TABLE
        // sale_inbox_terminal_upgrade(…)".
        var definitionIndex = sql.IndexOf('(');
        if (definitionIndex < 0)
            throw new InvalidDataException(
                "The synchronization journal schema is invalid.");
        command.CommandText = "CREATE TABLE " + next + " " +
            sql[definitionIndex..].Replace(
                oldConstraint, newConstraint,
                StringComparison.Ordinal);
        command.ExecuteNonQuery();
        command.CommandText = "PRAGMA table_info(" + table + ")";
        var columns = new List<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                columns.Add("\"" + reader.GetString(1).Replace(
                    "\"", "\"\"") + "\"");
        var names = string.Join(",", columns);
        // Copying rowid explicitly keeps each row's rowid unchanged in the rebuilt table.
        command.CommandText =
            $"INSERT INTO {next}(rowid,{names}) SELECT rowid,{names} " +
            $"FROM {table}";
        command.ExecuteNonQuery();
        command.CommandText =
            $"DROP TABLE {table}; ALTER TABLE {next} RENAME TO {table};";
        command.ExecuteNonQuery();
        // The saved statements name the original table, so they run only after the rename restores
        // that name.
        foreach (var operation in dependents)
        {
            command.CommandText = operation;
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public static void AddReceiptColumn(SqliteConnection db, string table)
    {
        if (table is not ("catalog_inbox" or "catalog_outbox"))
            throw new ArgumentException("Unsupported sync catalog journal.");
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // ALTER TABLE ADD COLUMN fails on an existing name, so the column is added only when
        // table_info doesn't list it.
        command.CommandText = "PRAGMA table_info(" + table + ")";
        var found = false;
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                if (reader.GetString(1) == "acknowledgement")
                    found = true;
        if (!found)
        {
            command.CommandText = "ALTER TABLE " + table +
                " ADD COLUMN acknowledgement TEXT";
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
