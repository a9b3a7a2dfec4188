/*
 * Copies a POS installation's restaurant floor setup (areas, tables, setup state, gratuity tax
 * mask and floor-plan JSON) from its commercial journal into the isolated practice SQLite file,
 * once per practice workspace. ImportOnce checks the workspace, then either resumes an earlier
 * seed or calls ReadSource, which validates everything inside one read transaction on the source.
 * The rows go into the practice database in one transaction together with a single marker row in
 * wpf_restaurant_seed. FinishLayout then writes the layout file and flags the marker, so an
 * interrupted run can finish the file on the next call.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OblaRo.Wpf;

internal static class PracticeRestaurantMetadataSeed
{
    /// <summary>
    /// Does nothing for non-restaurant installations, and also returns without writing a marker
    /// when the practice copy already has its own restaurant configuration or layout file.
    /// </summary>
    internal static void ImportOnce(OriginalPosSession original, string practiceFile)
    {
        if (!original.Installation.Restaurant)
            return;

        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OblaRo.Wpf.Practice", original.Identity);
        // The practice file must be exactly root/practice.sqlite under this installation's
        // per-user folder, compared case-insensitively after full-path normalisation.
        if (!string.Equals(Path.GetFullPath(practiceFile), Path.Combine(root, "practice.sqlite"),
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("The restaurant copy must use the isolated practice journal.");
        Ordinary(practiceFile);
        string identityFile = Path.Combine(root, "workspace.identity");
        Ordinary(identityFile);
        if (File.ReadAllText(identityFile) != "OblaRo WPF isolated practice workspace v1")
            throw new IOException("The practice workspace identity changed.");

        string layoutFile = Path.Combine(root, "practice.restaurant-layout.json");
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = practiceFile,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using SqliteConnection target = new(builder.ToString());
        target.Open();
        // The CHECK(id=1) constraint limits the marker table to one row, so a practice database
        // can record at most one seed.
        Execute(target, null,
            "CREATE TABLE IF NOT EXISTS wpf_restaurant_seed (id INTEGER PRIMARY KEY CHECK(id=1),identity TEXT NOT NULL,layout TEXT NULL,layout_written INTEGER NOT NULL DEFAULT 0)");

        string? seededLayout = null;
        bool seeded = false;
        bool layoutWritten = false;
        using (SqliteCommand command = Command(target, null,
                   "SELECT identity,layout,layout_written FROM wpf_restaurant_seed WHERE id=1"))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            // An existing marker means the seed transaction committed earlier; it is only accepted
            // for the same installation identity.
            if (reader.Read())
            {
                if (reader.GetString(0) != original.Identity)
                    throw new SaleConflictException("The restaurant practice copy belongs to another installation.");
                seeded = true;
                seededLayout = reader.IsDBNull(1) ? null : reader.GetString(1);
                layoutWritten = reader.GetInt32(2) != 0;
            }
        }

        if (seeded)
        {
            // The marker commits before the layout file is written, so a failure in between leaves
            // layout_written at 0 and this branch writes the file from the stored layout text.
            if (!layoutWritten)
                FinishLayout(target, root, seededLayout);
            return;
        }

        // This first check runs before the source journal is touched, so practice data the user
        // already configured is never overwritten and no source read is needed.
        if (HasExistingConfiguration(target, null, original.Station) || File.Exists(layoutFile))
            return;

        Metadata? metadata = ReadSource(original);
        if (metadata is null)
            return;

        using (SqliteTransaction transaction = target.BeginTransaction())
        {
            // Repeated inside the transaction because another process may have seeded or
            // configured the station between the first check and here.
            if (HasExistingConfiguration(target, transaction, original.Station) ||
                Scalar(target, transaction, "SELECT 1 FROM wpf_restaurant_seed WHERE id=1") != null ||
                File.Exists(layoutFile))
                return;

            foreach (RestaurantArea area in metadata.Areas)
            {
                Execute(target, transaction,
                    "INSERT INTO restaurant_area(station,area_id,name) VALUES($s,$id,$name)",
                    ("$s", original.Station), ("$id", area.Id), ("$name", area.Name));
            }
            foreach (RestaurantTable table in metadata.Tables)
            {
                Execute(target, transaction,
                    "INSERT INTO restaurant_table(station,table_id,area_id,name,seats) VALUES($s,$id,$area,$name,$seats)",
                    ("$s", original.Station), ("$id", table.Id), ("$area", table.AreaId),
                    ("$name", table.Name), ("$seats", table.Seats));
            }
            Execute(target, transaction, "INSERT INTO restaurant_setup_state(station) VALUES($s)",
                ("$s", original.Station));
            if (metadata.TaxMask is int taxMask)
            {
                Execute(target, transaction,
                    "INSERT INTO restaurant_gratuity_settings(station,tax_mask) VALUES($s,$mask)",
                    ("$s", original.Station), ("$mask", taxMask));
            }
            // layout_written is left at its default of 0 until FinishLayout has put the file on
            // disk.
            Execute(target, transaction,
                "INSERT INTO wpf_restaurant_seed(id,identity,layout) VALUES(1,$identity,$layout)",
                ("$identity", original.Identity), ("$layout", metadata.Layout));
            transaction.Commit();
        }
        FinishLayout(target, root, metadata.Layout);
    }

    /// <summary>
    /// Must run after the marker row exists, since the UPDATE targets row 1 and would change
    /// nothing otherwise.
    /// </summary>
    private static void FinishLayout(SqliteConnection target, string root, string? layout)
    {
        MaterializeLayout(root, layout);
        Execute(target, null, "UPDATE wpf_restaurant_seed SET layout_written=1 WHERE id=1");
    }

    private static bool HasExistingConfiguration(SqliteConnection db, SqliteTransaction? tx, int station)
    {
        // UNION ALL with LIMIT 1 returns a row if any of the four restaurant tables has a row for
        // the station, and null only when all are empty.
        return Scalar(db, tx,
            "SELECT 1 FROM restaurant_area WHERE station=$s UNION ALL SELECT 1 FROM restaurant_table WHERE station=$s UNION ALL SELECT 1 FROM restaurant_setup_state WHERE station=$s UNION ALL SELECT 1 FROM restaurant_gratuity_settings WHERE station=$s LIMIT 1",
            ("$s", station)) != null;
    }

    /// <summary>
    /// Returns null when the journal file or its restaurant_area table is absent; throws when the
    /// descriptor or any metadata fails validation.
    /// </summary>
    private static Metadata? ReadSource(OriginalPosSession original)
    {
        // The source is checked both before reading and just before committing, so changes made to
        // it during the read are not returned as metadata.
        original.Source.EnsureUnchangedAsync(default).GetAwaiter().GetResult();
        string journal = original.RestaurantMetadataJournal;
        string dataDirectory = Path.Combine(OriginalConnectionProfile.ProgramDirectory, "Data");
        // The descriptor must name a file directly in the program's Data folder whose name starts
        // with the fixed prefix and ends with the station, e.g. station 3 requires a name ending
        // in "-3.sqlite".
        if (string.IsNullOrEmpty(journal) ||
            !string.Equals(Path.GetDirectoryName(Path.GetFullPath(journal)), dataDirectory,
                StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(journal).StartsWith("pos01-commercial-", StringComparison.Ordinal) ||
            !journal.EndsWith("-" + original.Station.ToString() + ".sqlite", StringComparison.Ordinal))
            throw new IOException("The authenticated restaurant journal descriptor is invalid.");

        Ordinary(journal);
        if (!File.Exists(journal))
            return null;

        using FileStream journalHold = new(journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The file is held open while its path and the SQLite side files are rechecked for reparse
        // points before SQLite opens it.
        Ordinary(journal);
        Ordinary(journal + "-wal");
        Ordinary(journal + "-shm");
        using SqliteConnection source = new(new SqliteConnectionStringBuilder
        {
            DataSource = journal,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        source.Open();
        // query_only on a read-only connection, plus a deferred transaction, gives every following
        // SELECT the same snapshot of the journal.
        Execute(source, null, "PRAGMA query_only=ON");
        using SqliteTransaction transaction = source.BeginTransaction(true);
        if (Scalar(source, transaction,
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='restaurant_area'") == null)
            return null;

        List<RestaurantArea> areas = new();
        List<RestaurantTable> tables = new();
        using (SqliteCommand command = Command(source, transaction,
                   "SELECT area_id,name FROM restaurant_area WHERE station=$s ORDER BY area_id",
                   ("$s", original.Station)))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                RestaurantArea area = new(reader.GetString(0), reader.GetString(1));
                // Limits: at most 200 areas, non-blank ids of up to 64 characters, and names that
                // RestaurantRules.Name leaves unchanged, so the original is copied only if already
                // in normalised form.
                if (areas.Count >= 200 || string.IsNullOrWhiteSpace(area.Id) || area.Id.Length > 64 ||
                    RestaurantRules.Name(area.Name, "area") != area.Name)
                    throw new InvalidDataException("The original restaurant area metadata is invalid.");
                areas.Add(area);
            }
        }

        using (SqliteCommand command = Command(source, transaction,
                   "SELECT table_id,area_id,name,seats FROM restaurant_table WHERE station=$s ORDER BY table_id",
                   ("$s", original.Station)))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                RestaurantTable table = new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetInt32(3));
                // Tables are capped at 10000, need a seat count from 1 to 99, and must point to an
                // area read above; any violation rejects the whole copy.
                if (tables.Count >= 10000 || string.IsNullOrWhiteSpace(table.Id) || table.Id.Length > 64 ||
                    !areas.Any(a => a.Id == table.AreaId) ||
                    table.Seats < 1 || table.Seats > 99 ||
                    RestaurantRules.Name(table.Name, "table") != table.Name)
                    throw new InvalidDataException("The original restaurant table metadata is invalid.");
                tables.Add(table);
            }
        }

        int? taxMask = null;
        if (Scalar(source, transaction,
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name='restaurant_gratuity_settings'") != null)
        {
            object? mask = Scalar(source, transaction,
                "SELECT tax_mask FROM restaurant_gratuity_settings WHERE station=$s", ("$s", original.Station));
            if (mask != null)
            {
                // The stored mask is checked together with the installation's gratuity percent
                // before it is copied.
                taxMask = Convert.ToInt32(mask);
                RestaurantGratuity.Validate(
                    new RestaurantGratuityPolicy(original.Installation.GratuityFeePercent, taxMask.Value));
            }
        }

        // The layout sits next to the journal, e.g. x-3.sqlite becomes x-3.restaurant-layout.json.
        string layoutFile = Path.ChangeExtension(journal, ".restaurant-layout.json");
        Ordinary(layoutFile);
        string? layout = null;
        if (File.Exists(layoutFile))
        {
            using FileStream stream = new(layoutFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 2000000L)
                throw new InvalidDataException("The original restaurant layout is too large.");
            using StreamReader reader = new(stream, Encoding.UTF8, true);
            layout = reader.ReadToEnd();
            // Each area in the plan must still exist, its set of table ids must equal the
            // configured tables for that area, and each table's chair count must match its seats;
            // areas without a plan entry are not checked.
            foreach (KeyValuePair<string, RestaurantAreaLayout> entry in RestaurantFloorLayout.Parse(layout).Areas)
            {
                if (!areas.Any(x => x.Id == entry.Key))
                    throw new SaleConflictException(
                        "The original floor plan contains a removed area. Save its layout before copying it.");
                Dictionary<string, RestaurantTable> expected =
                    tables.Where(x => x.AreaId == entry.Key).ToDictionary(x => x.Id);
                // expected[x.Id] cannot miss here, because the set comparison on the left already
                // passed.
                if (!expected.Keys.ToHashSet().SetEquals(entry.Value.Tables.Select(x => x.Id)) ||
                    entry.Value.Tables.Any(x => expected[x.Id].Seats != x.Chairs.Length))
                    throw new SaleConflictException(
                        "The original floor plan and table configuration differ. Save its layout before copying it.");
            }
        }

        original.Source.EnsureUnchangedAsync(default).GetAwaiter().GetResult();
        transaction.Commit();
        return new Metadata(areas.ToArray(), tables.ToArray(), taxMask, layout);
    }

    private static void MaterializeLayout(string root, string? layout)
    {
        if (layout == null)
            return;
        // Parsing again rejects layout text that is not valid before anything is written to disk.
        RestaurantFloorLayout.Parse(layout);
        string destination = Path.Combine(root, "practice.restaurant-layout.json");
        Ordinary(destination);
        if (File.Exists(destination))
            return;

        string lockFile = destination + ".lock";
        Ordinary(lockFile);
        // The exclusive lock file serialises writers across processes; the existence check is
        // repeated once the lock is held.
        using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            if (File.Exists(destination))
                return;
            // Writing to a uniquely named temporary file and then moving it means the destination
            // name only appears once the full content is flushed to disk.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(layout);
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                Ordinary(destination);
                // File.Move without overwrite throws if the destination has appeared, and the
                // finally block then removes the leftover temporary file.
                File.Move(temporary, destination);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Walks from the full path up through every parent to the root and throws if any existing
    /// element is a reparse point; elements that do not exist yet are skipped.
    /// </summary>
    private static void Ordinary(string path)
    {
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Restaurant metadata must use ordinary local paths.");
        }
    }

    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] values)
    {
        SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        // A null value is sent as DBNull.Value, so a missing layout is stored as SQL NULL.
        foreach ((string name, object? value) in values)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] values)
    {
        using SqliteCommand command = Command(db, tx, sql, values);
        return command.ExecuteScalar();
    }

    private static void Execute(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] values)
    {
        using SqliteCommand command = Command(db, tx, sql, values);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Validated snapshot of the source journal; TaxMask and Layout are null when the source has no
    /// gratuity row or layout file.
    /// </summary>
    private sealed record Metadata(RestaurantArea[] Areas, RestaurantTable[] Tables, int? TaxMask, string? Layout);
}
