/*
 * Saves one catalog item change to Firebird over this gateway's online connection. Barcode,
 * relation, inventory, family price and delete changes go to their own handlers, and plain item
 * inserts and updates are handled here in one transaction. That path reads the stored record,
 * treats a record that already matches the intended result as done, and checks for concurrent
 * edits. It then checks the cashier, references and taxes, takes a new ID from the sequence when
 * creating, writes every item field, and commits only after the prepared callback has the ID.
 * Firebird errors surface as IOException, so callers check the saved operation instead of blindly
 * saving again.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway,
    ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway,
    IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway,
    IStationMaintenanceGateway
{
    /// <summary>
    /// Returns the item's ID. The prepared callback receives that ID before the commit, or before
    /// the rollback when the save was already applied, so an exception thrown by the callback
    /// leaves the transaction uncommitted.
    /// </summary>
    public async Task<int> SaveCatalogItemAsync(
        CatalogItemSave save,
        Action<int> prepared,
        CancellationToken cancellation)
    {
        CatalogItemSaveRules.Validate(save);
        // Rejects a gateway that is offline or bound to a different target, and any save already
        // cancelled or completed.
        if (!Online || save.Change.TargetId != TargetId || save.Cancelled ||
            save.Completed)
            throw new SaleConflictException(
                "Use this catalog operation's original online connection.");
        // Only the first non-null specialised change in this order is handled, so a change
        // carrying both barcodes and relations saves only the barcodes.
        if (save.Change.Barcodes is not null)
            return await SaveCatalogBarcodesAsync(
                save, prepared, cancellation);
        if (save.Change.Relations is not null)
            return await SaveCatalogRelationsAsync(
                save, prepared, cancellation);
        if (save.Change.Inventory is not null)
            return await SaveCatalogInventoryAsync(
                save, prepared, cancellation);
        if (save.Change.FamilyPrices is not null)
            return await SaveCatalogFamilyPricesAsync(
                save, prepared, cancellation);
        if (save.Change.Delete)
            return await DeleteCatalogItemAsync(
                save, prepared, cancellation);
        await using FbConnection connection = NewConnection(main);
        try
        {
            await connection.OpenAsync(cancellation);
            // The flags tell CatalogTransaction whether an item is being created and whether
            // initial stock will be written.
            await using FbTransaction transaction = CatalogTransaction(
                connection, true, save.Change.Before is null,
                save.Change.InitialStock is not null);
            // Prefers an ID from an earlier attempt, then the edited item's ID, and uses 0 for a
            // new item that has no number yet. For example, a retry whose first attempt received
            // ID 57 reads item 57.
            var assigned = save.AssignedId ?? save.Change.Before?.Id ?? 0;
            // With no ID and a generated barcode there is nothing to look up. With no ID and a
            // typed barcode, the lookup goes by barcode to catch duplicates.
            CatalogItem? current = assigned == 0
                && save.Change.GenerateBarcode is not null
                ? null
                : await ReadCatalogItem(
                    connection, transaction, assigned,
                    assigned == 0
                        ? save.Change.Desired.Text("BARCODE")
                        : null,
                    cancellation);
            // A stored record whose fingerprint equals the result means an earlier attempt already
            // committed. The ID is reported and nothing is written, and initial stock is only
            // verified, not inserted again.
            if (current is not null && assigned > 0
                && CatalogItemRules.Fingerprint(current) ==
                CatalogItemRules.Fingerprint(save.Result))
            {
                if (save.Change.InitialStock is not null)
                    await VerifyCatalogInitialStock(
                        connection, transaction, assigned,
                        save.Change, cancellation);
                prepared(assigned);
                await transaction.RollbackAsync(cancellation);
                return assigned;
            }
            // When creating, any matching record is a conflict. A remembered AssignedId whose
            // record is absent means the earlier attempt never committed.
            if (save.Change.Before is null)
            {
                if (current is not null)
                    throw new SaleConflictException(
                        "This barcode or item number already belongs to a catalog item.");
                if (save.AssignedId is not null)
                    throw new SaleConflictException(
                        "The attempted item save is absent. Cancel the unsent operation before creating it again.");
            }
            else if (current is null || CatalogItemRules.Fingerprint(current)
                != CatalogItemRules.Fingerprint(save.Change.Before))
            {
                // An edit requires the stored record to still match the Before snapshot.
                throw new SaleConflictException(
                    "The item changed in another application. Keep the saved edit and review its current catalog record.");
            }
            var cashier = await Count(
                connection, transaction,
                "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",
                save.Change.Cashier, cancellation);
            // Exactly one enabled POS employee with this ID must exist.
            if (cashier != 1)
                throw new SaleConflictException(
                    "The cashier is no longer enabled for the POS.");
            await ValidateCatalogReferences(
                connection, transaction, save.Change.Desired, current,
                cancellation);
            await CheckCatalogTaxes(
                connection, transaction, save.Change.Taxes,
                cancellation);
            if (save.Change.Before is null)
            {
                await using var sequence = new FbCommand(
                    "EXECUTE PROCEDURE AUTOSEQ('ITEMS')", connection,
                    transaction)
                {
                    CommandTimeout = 5
                };
                // The sequence value must be positive and not already used by an item. Otherwise
                // creation stops rather than overwriting or colliding.
                object scalar = await sequence.ExecuteScalarAsync(
                    cancellation);
                assigned = Convert.ToInt32(
                    scalar, CultureInfo.InvariantCulture);
                if (assigned <= 0 || await ReadCatalogItem(
                    connection, transaction, assigned, null, cancellation)
                    is not null)
                    throw new SaleConflictException(
                        "The item sequence conflicts with the catalog. Review SEQ.ITEMS before creating another item.");
            }
            // Validation runs on the result carrying the final ID, so the written record includes
            // it.
            CatalogItem after = CatalogItemRules.ValidateChange(
                (save with { AssignedId = assigned }).Result, current,
                false);
            if (save.Change.Before is null)
            {
                // The barcode is checked again after validation because the final barcode may be
                // generated. It also must not appear as an alternate code in ITEMS_AUX.
                CatalogItem? code = await ReadCatalogItem(
                    connection, transaction, 0,
                    after.Text("BARCODE"), cancellation);
                if (code is not null)
                    throw new SaleConflictException(
                        "This barcode already belongs to a catalog item. Enter a different barcode.");
                await using var alternate = new FbCommand(
                    "SELECT COUNT(*) FROM ITEMS_AUX WHERE BARCODE=@code",
                    connection, transaction)
                { CommandTimeout = 5 };
                alternate.Parameters.Add(
                    "@code", FbDbType.VarChar, 16).Value =
                    after.Text("BARCODE");
                if (Convert.ToInt32(await alternate.ExecuteScalarAsync(
                    cancellation),
                    CultureInfo.InvariantCulture) != 0)
                    throw new SaleConflictException(
                        "This barcode is already an alternate code for another catalog item. Enter a different barcode.");
            }
            // UPDATE sets every field except ID. ID is appended last to bind the WHERE clause,
            // while INSERT binds all fields including ID.
            var fields = CatalogItemRules.Fields.Where(x => x.Name != "ID")
                .ToArray();
            var sql = save.Change.Before is null
                ? $"INSERT INTO ITEMS({CatalogColumns}) VALUES({string.Join(",", CatalogItemRules.Fields.Select(x => "@" + x.Name))})"
                : $"UPDATE ITEMS SET {string.Join(",", fields.Select(x => "\"" + x.Name + "\"=@" + x.Name))} WHERE ID=@ID";
            await using var command = new FbCommand(sql, connection,
                transaction)
            { CommandTimeout = 5 };
            foreach (CatalogItemField field in save.Change.Before is null
                ? CatalogItemRules.Fields
                : fields.Append(CatalogItemRules.Fields.Single(x => x.Name == "ID")))
                AddCatalogValue(command, field, after.Text(field.Name));
            // Any row count other than 1 aborts before stock, price or commit.
            if (await ExecuteCatalogWriteAsync(
                command, cancellation) != 1)
                throw new SaleConflictException(
                    "The catalog did not accept exactly one item.");
            if (save.Change.InitialStock is not null)
                await InsertCatalogInitialStock(
                    connection, transaction, assigned, save.Change,
                    cancellation);
            // The credit price follows PRICE1 whenever that column is among the written fields.
            if (fields.Any(x => x.Name == "PRICE1"))
                await UpdateCreditPrice(connection, transaction, assigned,
                    after.Number("PRICE1"), cancellation);
            prepared(assigned);
            // A cancellation after the callback still prevents the commit. The commit itself takes
            // no token, so it cannot be interrupted partway.
            cancellation.ThrowIfCancellationRequested();
            await transaction.CommitAsync();
            return assigned;
        }
        catch (FbException)
        {
            // Only Firebird errors are converted; SaleConflictException and cancellation propagate
            // unchanged.
            throw new IOException(
                "The server did not confirm the catalog save. Check the saved operation before saving another item.");
        }
    }
}
