/*
 * Records a catalogue inventory adjustment in Firebird inside one transaction. It first checks
 * that the item, its stock and the cashier still match what the caller saw, then reserves an
 * adjustment group and inserts the ADJUST row. It then moves stock through a stored procedure,
 * updates the per-reason totals in ITEMS_ADJ and re-reads the stock before committing. A save that
 * already carries an assigned id only confirms that its row exists. Firebird errors surface as
 * IOException and failed checks as SaleConflictException.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway {
    /// <summary>
    /// Returns the NUMADJ receipt number, and calls prepared with that same number on both paths
    /// before returning.
    /// </summary>
    private async Task<int> SaveCatalogInventoryAsync(
        CatalogItemSave save,
        Action<int> prepared,
        CancellationToken cancellation)
    {
        var change = save.Change;
        var inventory = change.Inventory;
        var desired = change.Desired;
        await using var connection = NewConnection(main);
        try {
            await connection.OpenAsync(cancellation);
            await using var transaction = CatalogInventoryTransaction(connection, true);
            // A save that already has an id only verifies the earlier row, so the transaction is
            // rolled back because nothing was written.
            if (save.AssignedId is { } assignedId) {
                if (!await MatchInventoryAdjustment(connection, transaction, assignedId, change, cancellation)) {
                    throw new SaleConflictException(
                        "The attempted inventory adjustment is absent. Cancel the unsent operation before replacing it.");
                }
                prepared(assignedId);
                await transaction.RollbackAsync(cancellation);
                return assignedId;
            }
            // The item's fingerprint and current stock must equal what the change was built from.
            // A missing item also counts as a conflict, so the adjustment is never applied on top
            // of a different stock level.
            var remote = await ReadCatalogItem(connection, transaction, desired.Id, null, cancellation);
            if (remote is null
                || CatalogItemRules.Fingerprint(remote) != CatalogItemRules.Fingerprint(desired)
                || await ReadCatalogInventory(connection, transaction, desired.Id, cancellation) != inventory.Before) {
                throw new SaleConflictException(
                    "The item or its inventory changed. Cancel the unsent adjustment and review the current quantity.");
            }
            // Exactly one employee row with this id and POS=1 must exist.
            if (await Count(
                connection,
                transaction,
                "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",
                change.Cashier,
                cancellation) != 1) {
                throw new SaleConflictException("The cashier is no longer enabled for the POS.");
            }
            await using var reserve = new FbCommand("EXECUTE PROCEDURE AUTOSEQ('ADJUST')", connection, transaction) {
                CommandTimeout = 5
            };
            var group = Convert.ToInt32(await reserve.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture);
            // If the group already appears in ADJUST, the sequence is behind the stored history,
            // so the reserved number is refused rather than reused.
            if (group <= 0 || await Count(
                connection,
                transaction,
                "SELECT COUNT(*) FROM ADJUST WHERE GROUPADJ=@value",
                group,
                cancellation) != 0) {
                throw new SaleConflictException("The adjustment sequence conflicts with the existing inventory history.");
            }
            int savedId;
            await using (var write = new FbCommand(
                """
                INSERT INTO ADJUST(GROUPADJ,NTYPE,DATEX,TIMEX,IDITEM,QTYADJ,NUSER,ACTION,ACCOUNT,QTYOLD,COST,PRICE,SECTION,DIFF)
                VALUES(@group,@type,@day,@time,@item,@quantity,@cashier,@action,@account,@old,@cost,@price,0,0)
                RETURNING NUMADJ
                """,
                connection,
                transaction) { CommandTimeout = 5 }) {
                write.Parameters.Add("@group", FbDbType.Integer).Value = group;
                AddInventoryParameters(write, change);
                savedId = Convert.ToInt32(await write.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture);
            }
            if (savedId <= 0) {
                throw new SaleConflictException("The existing adjustment trigger did not assign a valid receipt number.");
            }
            // Direction only picks the stored procedure, and the same inventory.Quantity is passed
            // to either one.
            var procedure = inventory.Direction == InventoryDirection.Add ? "ITEM_QTY_ADD" : "ITEM_QTY_LESS";
            await using (var quantity = new FbCommand(
                $"EXECUTE PROCEDURE {procedure}(@item,@quantity)",
                connection,
                transaction) { CommandTimeout = 5 }) {
                quantity.Parameters.Add("@item", FbDbType.Integer).Value = desired.Id;
                Decimal(quantity, "@quantity", inventory.Quantity);
                await ExecuteCatalogWriteAsync(quantity, cancellation);
            }
            // Theft and store use have their own quantity and cost columns, and every other
            // reason, including General, goes to QGEN and TGEN.
            var columns = inventory.Reason switch {
                InventoryReason.Theft => (Stock: "QTHEFT", Cost: "TTHEFT"),
                InventoryReason.StoreUse => (Stock: "QUSE", Cost: "TUSE"),
                _ => (Stock: "QGEN", Cost: "TGEN")
            };
            // Only General subtractions are stored negative. For example, subtracting 3 units at
            // COST 2.50 as Theft adds 3 to QTHEFT and 7.50 to TTHEFT, while as General it adds -3
            // to QGEN and -7.50 to TGEN.
            var sign = inventory.Reason == InventoryReason.General
                && inventory.Direction == InventoryDirection.Subtract
                    ? -1
                    : 1;
            await using (var snapshot = new FbCommand(
                $"UPDATE ITEMS_ADJ SET {columns.Stock}={columns.Stock}+@quantity,{columns.Cost}={columns.Cost}+@cost WHERE ID=@item",
                connection,
                transaction) { CommandTimeout = 5 }) {
                snapshot.Parameters.Add("@item", FbDbType.Integer).Value = desired.Id;
                Decimal(snapshot, "@quantity", sign * inventory.Quantity);
                Decimal(snapshot, "@cost", sign * Pos01Calculator.Numeric(inventory.Quantity * desired.Number("COST"), 2));
                // The item must have exactly one ITEMS_ADJ row to update, and zero rows aborts the
                // whole adjustment.
                if (await ExecuteCatalogWriteAsync(snapshot, cancellation) != 1) {
                    throw new SaleConflictException("The catalogue stock snapshot is unavailable.");
                }
            }
            // Re-reading the stock confirms that the procedures left exactly the quantity
            // InventoryAdjustmentRules.After expects.
            if (await ReadCatalogInventory(connection, transaction, desired.Id, cancellation) != InventoryAdjustmentRules.After(desired, inventory)) {
                throw new SaleConflictException("The inventory procedures did not produce the expected adjustment.");
            }
            // The receipt number is reported before commit, so the caller already has it if the
            // commit goes unconfirmed, which is the case the IOException message asks them to
            // check.
            prepared(savedId);
            cancellation.ThrowIfCancellationRequested();
            // No token is passed here, so a cancellation arriving after the check above cannot
            // interrupt the commit itself.
            await transaction.CommitAsync();
            return savedId;
        } catch (FbException) {
            throw new IOException(
                "The server did not confirm the inventory adjustment. Check its saved receipt before adjusting again.");
        }
    }
}
