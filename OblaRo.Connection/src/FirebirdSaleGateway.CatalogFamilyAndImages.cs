/*
 * Reads and writes catalog item families and item pictures, using a Firebird database and a local
 * picture folder. A family price save reads the source item and the selected items in one
 * transaction and compares them with the caller's saved "before" snapshot. It then treats the
 * change as already applied, rejects it as a conflict, or updates each item that differs and
 * commits. Picture operations first resolve the folder from the single SETUP row, optionally
 * checking that it matches the folder the caller expects, then read and validate the bytes and
 * pass them to SaveCatalogImageBytesAsync. An import writes the file before the database save and
 * deletes it only if the file write itself did not finish.
 */
namespace OblaRo.Connection;

using System.Data;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway,
    ICatalogItemGateway,
    ICommercialCloseGateway,
    ICommercialSaleGateway,
    IPaidOutGateway,
    ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway,
    IStationMaintenanceGateway
{
    public async Task<IReadOnlyList<CatalogItem>> ReadCatalogFamilyAsync(
        CatalogItem source, CancellationToken cancellation = default)
    {
        // An unsaved item (Id at or below zero) or an item with no FAMILY number yields an empty
        // list without opening a connection.
        if (source.Id <= 0 || source.Number("FAMILY") <= 0)
            return [];
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        // This transaction only reads; nothing is committed, and disposing it ends it.
        await using var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.RecVersion,
        });
        // The returned text is spliced into the WHERE clause as a condition, so only rows it
        // accepts are listed.
        string active = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
        // FIRST 1001 fetches one row past the limit so the loop can tell an oversized family from
        // a full one instead of silently cutting it short.
        await using var command = new FbCommand($@"
SELECT FIRST 1001 {CatalogColumns} FROM ITEMS
WHERE FAMILY=@family AND ID<>@id AND {active}
ORDER BY DESCRIP,ID", db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@family", FbDbType.Integer).Value = (int)source.Number("FAMILY");
        command.Parameters.Add("@id", FbDbType.Integer).Value = source.Id;
        var items = new List<CatalogItem>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            // With exactly 1,000 rows the loop ends normally; when a 1,001st row arrives, Count is
            // already 1,000 and the method throws.
            if (items.Count == 1_000)
                throw new InvalidOperationException("This family has more than 1,000 items. Review its classification before applying a group price change.");
            items.Add(ReadCatalogRecord(reader));
        }
        if (items.Select(x => x.Id).Distinct().Count() != items.Count)
            throw new SaleConflictException("The family contains duplicated item identities.");
        return items;
    }

    private static async Task<Dictionary<int, CatalogItem>> ReadCatalogSelectedFamily(
        FbConnection db, FbTransaction tx, CatalogItemChange change, CancellationToken cancellation)
    {
        int[] ids = change.FamilyPrices.Before.Select(x => x.Id).Append(change.Desired.Id).Order().ToArray();
        string[] parameters = ids.Select((_, i) => "@id" + i).ToArray();
        string columns = CatalogColumns;
        string active = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
        await using var command = new FbCommand($@"
SELECT {columns} FROM ITEMS
WHERE ID IN ({string.Join(",", parameters)}) AND {active}", db, tx)
        { CommandTimeout = 10 };
        for (int i = 0; i < ids.Length; i++)
            command.Parameters.Add(parameters[i], FbDbType.Integer).Value = ids[i];
        var items = new Dictionary<int, CatalogItem>();
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            CatalogItem item = ReadCatalogRecord(reader);
            // TryAdd detects a catalog row that appears twice for one ID.
            if (!items.TryAdd(item.Id, item))
                throw new SaleConflictException("A selected family item is duplicated in the catalog.");
        }
        // A row excluded by the active condition is missing here, so the count falls short and the
        // change is refused.
        if (items.Count != ids.Length)
            throw new SaleConflictException("A selected family item is no longer available.");
        return items;
    }

    /// <summary>
    /// Decides from current database values whether this save is already applied, still pending or
    /// conflicting. It calls prepared with the source Id only once it is about to finish
    /// successfully.
    /// </summary>
    private async Task<int> SaveCatalogFamilyPricesAsync(
        CatalogItemSave save, Action<int> prepared, CancellationToken cancellation)
    {
        CatalogItemChange change = save.Change;
        CatalogItem source = change.Desired;
        IReadOnlyList<CatalogItem> selected = change.FamilyPrices.Before;
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = CatalogTransaction(db, true, false, false);
            Dictionary<int, CatalogItem> current =
                await ReadCatalogSelectedFamily(db, tx, change, cancellation);
            // The source item must match the caller's copy exactly, because its values are copied
            // to every selected item.
            if (!SameValues(current[source.Id], source))
                throw new SaleConflictException("The source item changed. Review the saved group price update before continuing.");
            // If every selected item already equals what Apply would produce, an earlier attempt
            // was committed. The method reports success and rolls back without writing.
            if (selected.All(x => SameValues(
                current[x.Id], CatalogFamilyPriceRules.Apply(source, x))))
            {
                prepared(source.Id);
                await tx.RollbackAsync(cancellation);
                return source.Id;
            }
            // Otherwise each selected item must still match its snapshot, so the update never
            // overwrites values changed by someone else.
            if (!selected.All(x => SameValues(current[x.Id], x)))
                throw new SaleConflictException("A selected item changed. The group was not updated; review its saved selection.");
            // A save that already carries an AssignedId but is neither applied nor conflicting is
            // refused. The caller must clear it through CancelUnsentCatalogFamilyPricesAsync
            // first.
            if (save.AssignedId.HasValue)
                throw new SaleConflictException("The attempted group update is absent. Cancel the unsent operation before saving it again.");
            // The cashier is checked inside the same transaction as the writes.
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",
                    change.Cashier, cancellation) != 1)
                throw new SaleConflictException("The cashier is no longer enabled for the POS.");
            // One command is reused for every item; only @id changes. Each item receives the
            // source's COST, PRICE1, CASEQTY and CASECOST.
            await using var update = new FbCommand(@"
UPDATE ITEMS SET COST=@cost,PRICE1=@price,CASEQTY=@caseqty,CASECOST=@casecost
WHERE ID=@id", db, tx)
            { CommandTimeout = 5 };
            Decimal(update, "@cost", source.Number("COST"));
            Decimal(update, "@price", source.Number("PRICE1"));
            Decimal(update, "@caseqty", source.Number("CASEQTY"));
            Decimal(update, "@casecost", source.Number("CASECOST"));
            FbParameter id = update.Parameters.Add("@id", FbDbType.Integer);
            // Writes proceed in ascending Id order.
            foreach (CatalogItem item in selected.OrderBy(x => x.Id))
            {
                // Items that already hold the target values are skipped, so they are neither
                // written nor counted.
                if (SameValues(
                    item, CatalogFamilyPriceRules.Apply(source, item)))
                    continue;
                id.Value = item.Id;
                if (await ExecuteCatalogWriteAsync(update, cancellation) != 1)
                    throw new SaleConflictException("A family price update did not affect exactly one selected item.");
                // The credit price runs in the same transaction, so it commits or rolls back
                // together with the item row.
                await UpdateCreditPrice(db, tx, item.Id, source.Number("PRICE1"), cancellation);
            }
            // A local validation fault in the caller must never commit after a
            // successful database command returns.
            prepared(source.Id);
            // Cancellation is honoured up to this point. The commit itself is passed
            // CancellationToken.None so that, once started, it is not abandoned part way.
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
            return source.Id;
        }
        catch (FbException)
        {
            // Only Firebird errors, including a failed commit, are turned into IOException.
            // SaleConflictException and cancellation pass through unchanged.
            throw new IOException("The server did not confirm the family price update. Check the saved group before changing its items again.");
        }
    }

    /// <summary>
    /// Confirms that every selected item still has its original fingerprint, meaning the group
    /// update was not applied, before calling cancelled. Nothing is written, so the transaction is
    /// rolled back.
    /// </summary>
    private async Task CancelUnsentCatalogFamilyPricesAsync(
        CatalogItemSave save, Action cancelled, CancellationToken cancellation)
    {
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = CatalogTransaction(db, false, false, false);
            Dictionary<int, CatalogItem> current =
                await ReadCatalogSelectedFamily(db, tx, save.Change, cancellation);
            // Fingerprints are compared here rather than SameValues. Any selected item that
            // differs blocks the cancellation.
            if (save.Change.FamilyPrices.Before.Any(x =>
                CatalogItemRules.Fingerprint(current[x.Id]) != CatalogItemRules.Fingerprint(x)))
                throw new SaleConflictException("The selected items no longer have their original values. Check the group confirmation before cancelling.");
            // If cancelled throws, disposal still discards the transaction, which holds no writes.
            cancelled();
            await tx.RollbackAsync(cancellation);
            return;
        }
        catch (FbException)
        {
            throw new IOException("The unsent group price update could not be checked. Its saved selection was preserved.");
        }
    }

    public async Task<CatalogItemImageLibrary> ReadCatalogImageLibraryAsync(
        CancellationToken cancellation = default)
    {
        string directory = await CatalogImageDirectoryAsync(null, cancellation);
        // Task.Run keeps the file system scan off the calling thread. Its token only stops the
        // scan from starting, not a scan already running.
        string[] names = await Task.Run(() => Directory
            .EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
            .Where(path => !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(CatalogItemImageRules.IsSupportedName)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray(), cancellation);
        return new CatalogItemImageLibrary(directory, names);
    }

    public async Task<byte[]> ReadCatalogImageAsync(string name,
        CancellationToken cancellation = default, string? expectedDirectory = null)
    {
        // A null expectedDirectory skips the check that the configured folder is unchanged.
        string directory = await CatalogImageDirectoryAsync(expectedDirectory, cancellation);
        return await ReadCatalogImageFileAsync(directory, name, cancellation);
    }

    public async Task<CatalogItemImageSaved> SelectCatalogImageAsync(
        string name, string expectedDirectory, int station, int cashier,
        CancellationToken cancellation = default)
    {
        // Selecting reuses a file already in the library, so no file is written, only the database
        // copy.
        name = CatalogItemImageRules.NormalizeName(name);
        string directory = await CatalogImageDirectoryAsync(expectedDirectory, cancellation);
        byte[] bytes = await ReadCatalogImageFileAsync(directory, name, cancellation);
        return await SaveCatalogImageBytesAsync(name, bytes, directory, station, cashier, cancellation);
    }

    public async Task<CatalogItemImageSaved> ImportCatalogImageAsync(
        string originalName, Stream content, string expectedDirectory, int station,
        int cashier, CancellationToken cancellation = default)
    {
        string directory = await CatalogImageDirectoryAsync(expectedDirectory, cancellation);
        // Unsupported original names are replaced by a freshly generated upload name.
        string name = CatalogItemImageRules.IsSupportedName(originalName)
            ? CatalogItemImageRules.NormalizeName(originalName)
            : CatalogItemImageRules.NewUploadName(originalName);
        // The content is read within a size bound and validated before the database or the file
        // system is touched.
        byte[] bytes = await CatalogItemImageRules.ReadBoundedAsync(content, cancellation);
        CatalogItemImageRules.ValidateBytes(name, bytes);

        // The session is validated on its own connection, which is closed before any file I/O
        // begins.
        await using (var db = NewConnection(main))
        {
            await db.OpenAsync(cancellation);
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted |
                    FbTransactionBehavior.RecVersion,
            });
            await ValidateCatalogImageSessionAsync(db, tx, station, cashier, cancellation);
        }

        string path;
        FileStream output;
        // FileMode.CreateNew fails if the name is taken. On that collision a new upload name is
        // generated and the loop retries, while other IOExceptions, where no file exists,
        // propagate.
        while (true)
        {
            path = CatalogItemImageRules.ResolveFile(directory, name);
            try
            {
                output = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 64 * 1024, true);
                break;
            }
            catch (IOException) when (File.Exists(path))
            {
                name = CatalogItemImageRules.NewUploadName(originalName);
            }
        }
        // The flag separates the phases: until it is true, finally deletes the partial file;
        // afterwards, save failures are wrapped and the file is kept.
        bool committedToFile = false;
        try
        {
            // The stream is disposed before the database save, so the saved file is complete and
            // closed.
            await using (output)
            {
                await output.WriteAsync(bytes, cancellation);
                await output.FlushAsync(cancellation);
            }
            committedToFile = true;
            return await SaveCatalogImageBytesAsync(name, bytes, directory, station, cashier, cancellation);
        }
        catch (Exception ex) when (committedToFile)
        {
            // The when filter lets exceptions from the file write pass unwrapped, and finally then
            // removes the file.
            throw new IOException(
                $"The picture remains in the library as {name}. Its database copy was not confirmed. " +
                "Select that picture to retry before importing another copy.", ex);
        }
        finally
        {
            if (!committedToFile)
            {
                // Deletion is best effort, so the original exception is the one that surfaces.
                try { File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    private async Task<string> CatalogImageDirectoryAsync(string? expectedDirectory,
        CancellationToken cancellation)
    {
        // Picture folders are available only when Online is true.
        if (!Online)
            throw new InvalidOperationException("Item pictures require the original online catalog connection.");
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted |
                FbTransactionBehavior.RecVersion,
        });
        return await ReadCatalogImageDirectoryAsync(db, tx, expectedDirectory, cancellation);
    }

    private static async Task<string> ReadCatalogImageDirectoryAsync(FbConnection db,
        FbTransaction tx, string? expectedDirectory, CancellationToken cancellation)
    {
        // FIRST 2 reads one row past the expected single row so that a duplicate SETUP record is
        // detected.
        await using var command = new FbCommand("SELECT FIRST 2 IMAGE_PATH FROM SETUP", db, tx)
        { CommandTimeout = 5 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation))
            throw new InvalidOperationException("Store Setup is unavailable.");
        // A null path becomes empty, which the local and existence checks then reject.
        string directory = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim();
        if (await reader.ReadAsync(cancellation))
            throw new InvalidOperationException("Store Setup has more than one record.");
        bool available = await Task.Run(() =>
            LocalProductPhotoFile.IsLocal(directory) && Directory.Exists(directory), cancellation);
        if (!available)
            throw new InvalidOperationException("The picture folder configured in Store Setup is unavailable on this station.");
        directory = Path.GetFullPath(directory);
        // The comparison ignores case and trailing separators, so "D:\Photos\" matches
        // "d:\photos".
        if (expectedDirectory is not null && !string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), expectedDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Store Setup picture folder changed. Close and reopen the picture library.");
        return directory;
    }

    private static async Task<byte[]> ReadCatalogImageFileAsync(string directory, string name,
        CancellationToken cancellation)
    {
        string path = CatalogItemImageRules.ResolveFile(directory, name);
        var info = new FileInfo(path);
        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes. Empty files and reparse points are also
        // refused.
        if (!info.Exists || info.Length > 5 * 1024 * 1024 || info.Length == 0 ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Choose an existing picture up to 5 MB in the configured folder.");
        await using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        // The bytes are bounded again while reading, in case the file grew after the length check.
        byte[] bytes = await CatalogItemImageRules.ReadBoundedAsync(input, cancellation);
        CatalogItemImageRules.ValidateBytes(name, bytes);
        return bytes;
    }

    private static async Task ValidateCatalogImageSessionAsync(FbConnection db, FbTransaction tx,
        int station, int cashier, CancellationToken cancellation)
    {
        // Station and cashier must both be positive. The cashier must match exactly one EMPLOYEE
        // row with POS=1, and the station exactly one STATION row.
        if (station <= 0 || cashier <= 0 ||
            await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashier, cancellation) != 1 ||
            await Count(db, tx, "SELECT COUNT(*) FROM STATION WHERE ID=@value", station, cancellation) != 1)
            throw new InvalidOperationException("The cashier or station is no longer enabled for the POS.");
    }
}
