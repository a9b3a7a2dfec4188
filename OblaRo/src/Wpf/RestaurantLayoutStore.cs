/*
 * Reads and saves the restaurant floor layout as a JSON file beside the station journal, kept
 * apart from sale data. Each operation first checks that the data folder exists and that no
 * reparse point lies along the layout path. Save checks the edited area against the current
 * tables. Then, holding an exclusive lock file, it reads the stored document again, compares
 * revisions, writes a new revision to a temp file and swaps it in. A concurrent save from another
 * station therefore fails with SaleConflictException instead of overwriting.
 */
using OblaRo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OblaRo.Wpf;

// Layout is display geometry, not a sale. Keep it outside the 1.x sale schema.
internal sealed class RestaurantLayoutStore
{
    private readonly string _root;
    private readonly string _path;
    internal RestaurantLayoutStore(string commercialJournalPath)
    {
        if (string.IsNullOrWhiteSpace(commercialJournalPath))
            throw new ArgumentException("The station journal path is missing.",
                nameof(commercialJournalPath));
        var journal = Path.GetFullPath(commercialJournalPath);
        var directory = Path.GetDirectoryName(journal);
        // Bind to the station data directory captured here.
        _root = directory ??
            throw new ArgumentException("The station journal folder is missing.",
                nameof(commercialJournalPath));
        // The layout path is the journal path with its extension replaced, for example
        // sales.journal becomes sales.restaurant-layout.json.
        _path = Path.ChangeExtension(journal, ".restaurant-layout.json");
    }

    private static void RequireOrdinaryPath(string path)
    {
        // Walks from the path up through every ancestor, so a reparse point anywhere in the chain
        // is rejected; parts that do not exist yet are skipped.
        for (var current = path; !string.IsNullOrEmpty(current);
            current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("The restaurant layout must use a local ordinary path.");
        }
    }

    private void RequireWorkspace()
    {
        RequireOrdinaryPath(_root);
        if (!Directory.Exists(_root))
            throw new IOException("The station data folder is unavailable.");
        RequireOrdinaryPath(_path);
    }
    internal RestaurantLayoutDocument Read()
    {
        RequireWorkspace();
        // A missing file reads as an empty document with revision "new", so a first Save must pass
        // "new" as expectedRevision.
        if (!File.Exists(_path)) return new(1, "new", new());
        var size = new FileInfo(_path).Length;
        if (size > 2_000_000)
            throw new InvalidDataException("The saved floor layout is too large.");
        return RestaurantFloorLayout.Parse(File.ReadAllText(_path));
    }

    // Serializes read-modify-write across stations on the same data folder.
    internal RestaurantLayoutDocument Save(string areaId, string expectedRevision,
        RestaurantAreaLayout area, IReadOnlyList<RestaurantArea> areas,
        IReadOnlyList<RestaurantTable> tables)
    {
        RequireWorkspace();
        if (!areas.Any(x => x.Id == areaId))
            throw new SaleConflictException("This area changed. Reload Tables before saving.");
        var normalized = RestaurantFloorLayout.Copy(area);
        RestaurantFloorLayout.Validate(normalized);
        var expectedTables = tables.Where(x => x.AreaId == areaId).ToDictionary(x => x.Id);
        // The area's table ids must match the saved ids exactly, and each chair count must equal
        // the table's seat count. The dictionary lookup cannot miss because the set comparison
        // runs first.
        if (!expectedTables.Keys.ToHashSet().SetEquals(normalized.Tables.Select(x => x.Id)) ||
            normalized.Tables.Any(x => expectedTables[x.Id].Seats != x.Chairs.Length))
            throw new SaleConflictException(
                "The tables or seats changed. Reload this area before saving.");
        // The exclusive lock file owns the whole read-validate-replace sequence for every
        // station process using this same data folder path.
        var lockPath = _path + ".lock";
        RequireOrdinaryPath(lockPath);
        // FileShare.None makes a second opener get an IOException instead of waiting; the lock is
        // held until the method returns.
        using var mutex = new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var current = Read();
        if (current.Revision != expectedRevision)
            throw new SaleConflictException("The floor layout changed. Reload Tables before saving.");
        // Each save gets a fresh random revision and replaces only this area, keeping all other
        // areas.
        var next = new RestaurantLayoutDocument(1, Guid.NewGuid().ToString("N"),
            new Dictionary<string, RestaurantAreaLayout>(current.Areas) { [areaId] = normalized });
        RestaurantFloorLayout.Validate(next);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(next);
        if (bytes.Length > 2_000_000)
            throw new ArgumentException("The floor plan is too large. Remove unused objects before saving.");
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew with a random name never reuses an existing temp file, and Flush(true)
            // pushes the bytes to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // The path checks are repeated just before the temp file replaces the layout.
            RequireWorkspace();
            // The layout file is not a sale transaction and must not append to
            // the station sales/audit journal.
            if (File.Exists(_path))
                File.Replace(temp, _path, null);
            else
                File.Move(temp, _path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return next;
    }
}
