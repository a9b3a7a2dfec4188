/*
 * Prepares, without committing, the database writes for one part of a sale: the header part goes
 * to the main endpoint and the detail part to the sales endpoint. The method checks that the
 * receipt belongs to this connection, that the gateway is online, that any sale queue is bound
 * correctly and that the posting is in the right state. It then builds a write plan and either
 * hands off to the queued path or opens a connection, reserves the tables it will touch and
 * validates and writes the rows. The open transaction is returned for the caller to finish, and on
 * any failure both the transaction and the connection are disposed.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway,
    ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway,
    IStationMaintenanceGateway
{
    /// <summary>Starts posting one part of a sale, through the sale queue when one is given.</summary>
    public async Task<ICommercialPostingTransaction> BeginPostingAsync(SalePosting posting, SalePostingPart part,
        CommercialSaleQueueContext queued, CancellationToken cancellation)
    {
        // A receipt prepared against another target is refused before any connection is opened.
        if (posting.Receipt.TargetId != TargetId)
            throw new SaleConflictException("The receipt belongs to another database connection.");
        if (!Online)
            throw new InvalidOperationException("Offline replication must be connected before sending commercial receipts.");
        // The queue rule works both ways: a queue context needs a queued server target, a matching
        // target and an operation id equal to the sale id, and a gateway with a queued server
        // target refuses direct posting.
        if (queued is not null) {
            CommercialSaleQueueRules.Validate(queued);
            if (queuedServerTarget is null || queued.TargetId != TargetId || queued.OperationId != posting.SaleId)
                throw new SaleConflictException("The sale queue is not bound to this server.");
        }
        else if (queuedServerTarget is not null) throw new SaleConflictException("Use the authenticated sale queue for this connection.");
        // Main needs Ready and the detail part needs MainCommitted, so details can only be posted
        // after the main part has been committed.
        var expected = part is SalePostingPart.Main ? SalePostingState.Ready : SalePostingState.MainCommitted;
        if (posting.State != expected) throw new SaleConflictException("The receipt is not ready for this database operation.");
        var plan = FirebirdSaleWritePlan.Create(posting);
        if (queued is not null)
            return await BeginQueuedPostingAsync(posting, part, queued, plan, cancellation);
        FirebirdAddress endpoint = part is SalePostingPart.Main ? main : sales;
        var connection = NewConnection(endpoint);
        FbTransaction? transaction = null;
        try {
            await connection.OpenAsync(cancellation);
            // The inventory exception schema is ensured on the open connection before the
            // transaction starts and its table reservations take effect.
            if (part is SalePostingPart.Main && plan.Inventory.Count > 0)
                await EnsureInventoryExceptionSchema(connection, cancellation);
            var table = part == SalePostingPart.Main ? "HEADSALE" : "DETSALE";
            // Tables reserved with Protected LockWrite make competing writers wait, and
            // reservations are fixed when the transaction starts, so every conditional table is
            // collected before BeginTransaction.
            var tables = new Dictionary<string, FbTransactionBehavior> {[table] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected};
            if (queued is not null) tables[SaleQueueMarker] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            if (part is SalePostingPart.Main && plan.Inventory.Count > 0) {
                // The item tables are reserved only when the plan has inventory lines, and ITEMS
                // is only read.
                tables["ITEMS"] = FbTransactionBehavior.LockRead | FbTransactionBehavior.Protected;
                tables["ITEMS_BAL"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
                tables["GALAXY_SYNC_INV_OMIT"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            }
            // The eWIC, named order, customer detail and store credit tables are each added only
            // when the main part of this sale uses that feature.
            if (part is SalePostingPart.Main && EwicPayments.HasApplied(posting.Sale.Snapshot))
                tables["EWICTRANS"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            if (part is SalePostingPart.Main && posting.Sale.Snapshot.Header.LegacyOrder is not null)
                tables["NTABLE"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            if (part is SalePostingPart.Main && posting.Sale.Snapshot.Header.Customer?.Id is > 0)
                tables["DETFACLI"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            if (part is SalePostingPart.Main && posting.Sale.Tenders.Any(x => x.Kind is TenderKind.StoreCredit))
                tables["SCREDIT"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected;
            // With Wait and a 5 second timeout, a conflicting lock holds this call for up to 5
            // seconds and then fails as an FbException, which the catch below turns into an
            // IOException.
            var options = new FbTransactionOptions {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
                    | FbTransactionBehavior.Write | FbTransactionBehavior.Wait,
                WaitTimeout = TimeSpan.FromSeconds(5),
                LockTables = tables
            };
            transaction = connection.BeginTransaction(options);
            if (queued is not null) {
                // Queued data can come from a different Legacy release without schema/code synchronization.
                var fields = await FirebirdCompatibleInsert.ReadFieldsAsync(connection, transaction, table, cancellation);
                plan = part is SalePostingPart.Main ? plan with {Header = FirebirdCompatibleInsert.Adapt(plan.Header, fields, "NUMINV")}
                    : plan with {Details = plan.Details.Select(x => FirebirdCompatibleInsert.Adapt(x, fields)).ToArray()};
            }
            if (queued is not null &&
                await ReadSaleQueueMarker(connection, transaction, queued, part, cancellation) is not null) {
                await VerifySaleQueueRows(connection, transaction, plan, posting.Receipt.Invoice, part, cancellation);
                return new ConfirmedQueueTransaction(connection, transaction);
            }
            // Any existing row with this invoice number in the target table stops the posting with
            // SaleConflictException before anything is written.
            if (await Count(connection, transaction, $"SELECT COUNT(*) FROM {table} WHERE NUMINV=@value", posting.Receipt.Invoice,
                    cancellation) != 0)
                throw new SaleConflictException($"This invoice already exists in {table}. Its contents were preserved; the payment was not resent.");
            if (part is SalePostingPart.Main) {
                var header = posting.Sale.Snapshot.Header;
                // Exactly one SETUP row with NOUPDATE null or 0 must exist; zero or several such
                // rows raise the exception.
                if (queued is null &&
                    await Count(connection, transaction, "SELECT COUNT(*) FROM SETUP WHERE COALESCE(NOUPDATE,0)=@value", 0, cancellation) != 1)
                    throw new InvalidOperationException("The installation uses deferred posting. Finish its synchronization setup before sending this receipt.");
                // The station must exist once and the cashier must exist once with POS=1;
                // otherwise the receipt is refused.
                if (await Count(connection, transaction, "SELECT COUNT(*) FROM STATION WHERE ID=@value", header.Station, cancellation) != 1 ||
                    await Count(connection, transaction, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", header.Cashier, cancellation) != 1)
                    throw new InvalidOperationException("The receipt's station or cashier is no longer enabled.");
                if (header.LegacyOrder is not null)
                    await ConsumeNamedOrder(connection, transaction, header.LegacyOrder, cancellation);
                // The stock procedure is checked only when there are inventory lines to apply.
                if (plan.Inventory.Count > 0) await FirebirdBalanceProcedures.ValidateAsync(connection, transaction, "ITEM_QTY_LESS", cancellation);
                // Item ids are deduplicated and sorted, so [7, 3, 7] becomes [3, 7], and postings
                // that touch the same items lock them in the same order.
                var inventoryIds = plan.Inventory.Select(x => x.ItemId).Distinct().OrderBy(x => x).ToArray();
                // The result supplies the prior balances and the set of omitted ids that the stock
                // update further down relies on.
                var inventoryBefore = await LockInventory(connection, transaction, inventoryIds, cancellation);
                // The tender, department cash, reward, account and store credit steps run before
                // the header insert, and a failure in any of them disposes the uncommitted
                // transaction.
                await ValidateConfiguredTender(connection, transaction, posting, cancellation);
                await ValidateDepartmentCash(connection, transaction, posting, cancellation);
                await LockSaleRewards(connection, transaction, posting, cancellation);
                var account = await LockSaleCustomerAccount(connection, transaction, posting, cancellation);
                await ApplySaleStoreCredit(connection, transaction, posting, cancellation);
                await Insert(connection, transaction, plan.Header, cancellation);
                // Only eWIC payments in the Applied state are staged, and a null payment list
                // stages nothing.
                foreach (var ewic in posting.Sale.Snapshot.Header.EwicPayments?.Where(x => x.State is EwicPaymentState.Applied)
                    ?? Array.Empty<EwicPaymentOperation>())
                    await StageEwic(connection, transaction, EwicRows(ewic, header.Station), cancellation);
                // The account balance is written only when the account lock returned an account.
                if (account is not null) await SetSaleAccountBalance(connection, transaction, posting, account.Value, cancellation);
                // Omitted items are recorded so their lines can be left out of the balance update
                // below.
                if (inventoryBefore.Omitted.Count > 0) {
                    if (queued is not null)
                        await FirebirdInventoryOmissions.RecordAsync(connection, transaction, queued, plan.Inventory, inventoryBefore.Omitted, cancellation);
                    else
                        await FirebirdInventoryOmissions.RecordAsync(connection, transaction, posting, plan.Inventory, inventoryBefore.Omitted, cancellation);
                }
                // Only lines with a positive quantity and a stock row change stock balances here.
                await FirebirdBalanceProcedures.ExecuteInventoryAsync(connection, transaction, plan.Inventory.Where(x => x.Quantity > 0 && !inventoryBefore.Omitted.Contains(x.ItemId)).ToArray(),
                    inventoryBefore.Balances, cancellation);
            }
            else foreach (var detail in plan.Details) await Insert(connection, transaction, detail, cancellation);
            if (queued is not null) {
                await VerifySaleQueueRows(connection, transaction, plan, posting.Receipt.Invoice, part, cancellation);
                await InsertSaleQueueMarker(connection, transaction, queued, part, cancellation);
            }
            // The transaction stays open, and committing or disposing it is left to the returned
            // object's owner.
            return new PostingTransaction(connection, transaction);
        }
        catch (FbException) {
            // The transaction is disposed before the connection, and the finally block disposes
            // the connection even if disposing the transaction throws.
            try {
                if (transaction is not null) await transaction.DisposeAsync();
            }
            finally {
                await connection.DisposeAsync();
            }
            // Database errors are reported as an IOException that does not carry the original
            // exception, while other exceptions keep their type.
            throw new IOException("The receipt could not be prepared on the server. The saved payment is preserved for retry.");
        }
        catch (Exception) {
            // Conflicts, validation failures and cancellation get the same cleanup and are
            // rethrown unchanged.
            try {
                if (transaction is not null) await transaction.DisposeAsync();
            }
            finally {
                await connection.DisposeAsync();
            }
            throw;
        }
    }
}
