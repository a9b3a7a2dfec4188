/*
 * Prepares one part of a queued commercial sale, either the header or its detail rows, inside a
 * locked Firebird transaction and hands it back uncommitted. A short read pass first checks
 * whether the target table exists and, for the header, whether its primary key is already present,
 * which marks a redelivery. A write transaction then reserves the queue marker table and every
 * table the work may touch. If a prior receipt for this part is found, the earlier rows are only
 * verified. Otherwise each row is adapted to the live columns, inserted under a row savepoint,
 * counted before and after, and summed into a marker row written in the same transaction.
 */
using System.Data.Common;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using static OblaRo.Connection.FirebirdSaleGateway;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
{
    /// <summary>
    /// Returns a ConfirmedQueueTransaction when this part was already received, or a
    /// PostingTransaction after new rows are written. Both carry the open connection and
    /// transaction, so on success the caller owns them; on failure the catch block disposes both
    /// before rethrowing.
    /// </summary>
    private async Task<ICommercialPostingTransaction> PrepareCommercialSaleAsync(CommercialSalePosting posting, FirebirdSaleWritePlan plan, CommercialSaleEnvelope? queued, SalePostingPart part, CancellationToken cancellation)
    {
        // The header part uses the main connection settings and the detail part uses the sales
        // settings.
        FbConnection connection = NewConnection(part == SalePostingPart.Main ? main : sales);
        FbTransaction? transaction = null;
        try
        {
            await connection.OpenAsync(cancellation);
            // The header goes to HEADSALE as a single row; details go to DETSALE, one row per plan
            // detail.
            string table = part == SalePostingPart.Main ? "HEADSALE" : "DETSALE";
            bool tableExists;
            // Becomes true only for the header part, and only when a row with the header's primary
            // key already exists at read time.
            bool redelivered = false;
            // The schema probes run before the locking transaction starts, so the write pass reads
            // fields and keys again rather than reusing these results.
            await using (FbTransaction? readTransaction = ReadTransaction(connection))
            {
                tableExists = await FirebirdQueueReceivePolicy.TableExists(
                    connection,
                    readTransaction,
                    table,
                    cancellation);
                if (tableExists && part == SalePostingPart.Main)
                {
                    IReadOnlyList<FirebirdDestinationField> queueFields = await FirebirdCompatibleInsert.ReadFieldsAsync(
                        connection,
                        readTransaction,
                        table,
                        cancellation);
                    string[] primaryKey = await FirebirdQueueReceivePolicy.PrimaryKey(
                        connection,
                        readTransaction,
                        table,
                        cancellation);
                    // A CloseoutQueueApplyException from the duplicate check is discarded here,
                    // which leaves redelivered false and the header handled as new.
                    try
                    {
                        redelivered = await FirebirdQueueReceivePolicy.DuplicatePrimaryKey(
                            connection,
                            readTransaction,
                            plan.Header,
                            queueFields,
                            primaryKey,
                            cancellation);
                    }
                    catch (CloseoutQueueApplyException)
                    {
                    }
                }
            }

            // True only for a fresh header going into an existing table. Detail parts, redelivered
            // headers and missing tables reserve just the marker table and the target table.
            bool inventoryMayOmit = tableExists && part == SalePostingPart.Main && !redelivered;
            if (inventoryMayOmit)
            {
                await EnsureInventoryExceptionSchema(connection, cancellation);
            }

            // Tables listed here are reserved when the transaction starts, and every entry is
            // marked Protected. The marker table is always reserved for writing, so receipts for
            // the same part are serialized.
            Dictionary<string, FbTransactionBehavior> lockTables = new()
            {
                [SaleQueueMarker] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected
            };
            if (tableExists)
            {
                lockTables[table] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
            }
            // The inventory tables are reserved only when the plan has inventory lines. ITEMS is
            // reserved for reading, while ITEMS_BAL and GALAXY_SYNC_INV_OMIT are reserved for
            // writing.
            if (inventoryMayOmit && plan.Inventory.Count > 0)
            {
                lockTables["ITEMS"] = FbTransactionBehavior.LockRead
                    | FbTransactionBehavior.Protected;
                lockTables["ITEMS_BAL"] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
                lockTables["GALAXY_SYNC_INV_OMIT"] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
            }
            // EWICTRANS is reserved only when the snapshot has applied eWIC payments; those
            // payments are staged after the header insert below.
            if (inventoryMayOmit
                && EwicPayments.HasApplied(posting.Sale.Snapshot))
            {
                lockTables["EWICTRANS"] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
            }
            if (inventoryMayOmit
                && posting.Sale.Snapshot.Header.LegacyOrder is not null)
            {
                // NTABLE is reserved because a legacy order is consumed before the header insert.
                lockTables["NTABLE"] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
            }
            // A null customer or an Id of zero or less skips the DETFACLI reservation.
            if (inventoryMayOmit
                && posting.Sale.Snapshot.Header.Customer?.Id is > 0)
            {
                lockTables["DETFACLI"] = FbTransactionBehavior.LockWrite
                    | FbTransactionBehavior.Protected;
            }
            // SCREDIT is reserved only if a tender is store credit, matching ApplySaleStoreCredit
            // below.
            if (inventoryMayOmit && posting.Sale.Tenders.Any(x => x.Kind == TenderKind.StoreCredit))
            {
                lockTables["SCREDIT"] = FbTransactionBehavior.LockWrite
                | FbTransactionBehavior.Protected;
            }
            // Read committed with record versions and Wait, so a conflicting lock is waited on for
            // up to five seconds rather than failing at once.
            transaction = connection.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted
                    | FbTransactionBehavior.RecVersion
                    | FbTransactionBehavior.Write
                    | FbTransactionBehavior.Wait,
                WaitTimeout = TimeSpan.FromSeconds(5),
                LockTables = lockTables
            });

            // A receipt found here means this queued part was received before. That path verifies
            // the earlier rows and writes nothing new, not even a marker.
            QueuedPartReceipt? prior = await ReadSaleQueueReceipt(connection, transaction, queued, part, cancellation);
            if (prior is not null)
            {
                // With no saved report, the whole plan is checked. It is adapted to the current
                // columns, keeping NUMINV for the header and NUMINV and NOLINE for details.
                if (prior.Report is null)
                {
                    IReadOnlyList<FirebirdDestinationField> oldFields = await FirebirdCompatibleInsert.ReadFieldsAsync(
                        connection,
                        transaction,
                        table,
                        cancellation);
                    FirebirdSaleWritePlan oldPlan = part == SalePostingPart.Main
                        ? plan with
                        {
                            Header = FirebirdCompatibleInsert.Adapt(plan.Header, oldFields, ["NUMINV"])
                        }
                        : plan with
                        {
                            Details = plan.Details
                                .Select(x => FirebirdCompatibleInsert.Adapt(x, oldFields, ["NUMINV", "NOLINE"]))
                                .ToArray()
                        };
                    await VerifySaleQueueRows(connection, transaction, oldPlan, posting.Receipt.Invoice, part, cancellation);
                }
                else if (prior.Report.WrittenRows is { Count: > 0 } rows)
                {
                    SaleSqlInsert[] original = part == SalePostingPart.Main
                        ? [plan.Header]
                        : plan.Details.ToArray();
                    if (rows.Any(row => row >= original.Length))
                    {
                        throw new SaleConflictException(
                            "The saved receive result no longer identifies its rows.");
                    }
                    IReadOnlyList<FirebirdDestinationField> oldFields = await FirebirdCompatibleInsert.ReadFieldsAsync(
                        connection,
                        transaction,
                        table,
                        cancellation);
                    // Each listed row is trimmed to the columns the table has now and grouped by
                    // its JSON form. For example, two identical detail lines form one group that
                    // needs at least two matching rows.
                    foreach (var group in rows.Select(index =>
                        {
                            SaleSqlInsert row = original[index];
                            return row with
                            {
                                Values = row.Values.Where(x => oldFields.Any(f => string.Equals(f.Name, x.Column, StringComparison.OrdinalIgnoreCase))).ToArray()
                            };
                        }).GroupBy(x => JsonSerializer.Serialize(x)))
                    {
                        // Fewer matches than the group size throws a conflict; extra matching rows
                        // are accepted.
                        if (await FirebirdQueueReceivePolicy.CountExact(connection, transaction, group.First(), cancellation)
                            < group.Count())
                        {
                            throw new SaleConflictException(
                                "Rows of the acknowledged receipt have changed or are missing.");
                        }
                    }
                }
                return new ConfirmedQueueTransaction(connection, transaction);
            }

            // The marker accumulates applied row indexes and omission entries, each entry with a
            // reason, table, field and count, starting from empty.
            FinancialApplyReport marker = FinancialApplyReport.Empty;
            SaleSqlInsert[] rowsToPost = part == SalePostingPart.Main
                ? [plan.Header]
                : plan.Details.ToArray();
            if (!tableExists)
            {
                // With no table, every row is written off in one TABLE_MISSING entry. For example,
                // three details give a count of 3, and the marker is still written below.
                marker = marker.Omit("TABLE_MISSING", table, "", rowsToPost.Length);
            }
            else
            {
                IReadOnlyList<FirebirdDestinationField> fields = await FirebirdCompatibleInsert.ReadFieldsAsync(
                    connection,
                    transaction,
                    table,
                    cancellation);
                string[] keys = await FirebirdQueueReceivePolicy.PrimaryKey(
                    connection,
                    transaction,
                    table,
                    cancellation);
                foreach (var (row, index) in rowsToPost.Select((row, index) => (row, index)))
                {
                    List<string> omitted = [];
                    SaleSqlInsert adapted;
                    try
                    {
                        // A row whose key already exists is skipped and counted once as
                        // DUPLICATE_PK, without adapting or inserting it.
                        if (await FirebirdQueueReceivePolicy.DuplicatePrimaryKey(
                                connection,
                                transaction,
                                row,
                                fields,
                                keys,
                                cancellation))
                        {
                            marker = marker.Omit("DUPLICATE_PK", table, "", 1);
                            continue;
                        }
                        // Reaching this point while redelivered is true means the header key seen
                        // in the read pass is gone now. The IOException asks the caller to retry
                        // rather than insert again.
                        if (redelivered)
                        {
                            throw new IOException(
                                "The receipt destination changed while receiving. Retry the same operation.");
                        }

                        // The primary key columns plus NUMINV, and NOLINE for details, are
                        // deduplicated and passed as base fields. Any other column that
                        // AdaptQueued drops is collected through omitted.Add.
                        string[] protectedFields = [
                            ..keys,
                            ..(part == SalePostingPart.Main ? new[] { "NUMINV" } : new[] { "NUMINV", "NOLINE" })
                        ];
                        string[] baseFields = protectedFields
                            .Distinct(StringComparer.Ordinal)
                            .ToArray();
                        adapted = FirebirdCompatibleInsert.AdaptQueued(
                            row,
                            fields,
                            omitted.Add,
                            baseFields);
                    }
                    catch (CloseoutQueueApplyException exception) when (exception.Stage == "Schema")
                    {
                        // Only Schema-stage failures skip the row as INVALID_VALUE naming the
                        // field; failures at other stages go to the outer catch.
                        marker = marker.Omit("INVALID_VALUE", table, exception.Field, 1);
                        continue;
                    }
                    // The savepoint is opened before any write, so a row data failure below rolls
                    // back only this row's inserts and side effects.
                    await FirebirdQueueReceivePolicy.RowSavepoint(connection, transaction, false, cancellation);
                    try
                    {
                        // The count of exact matches before the insert is compared with the count
                        // after it, to prove that exactly one copy was added.
                        int before = await FirebirdQueueReceivePolicy.CountExact(
                            connection,
                            transaction,
                            adapted,
                            cancellation);
                        switch (part)
                        {
                            case SalePostingPart.Main:
                                var header = posting.Sale.Snapshot.Header;
                                // The station must match exactly one row, and the cashier must
                                // match exactly one employee with POS=1. The cashier query is
                                // skipped when the station count is not 1.
                                int station = await Count(connection, transaction, "SELECT COUNT(*) FROM STATION WHERE ID=@value",
                                    header.Station, cancellation);
                                int cashier = station == 1
                                    ? await Count(connection, transaction, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",
                                        header.Cashier, cancellation)
                                    : 0;
                                if (station != 1 || cashier != 1)
                                {
                                    throw new InvalidOperationException(
                                        "The receipt's station or cashier is no longer enabled.");
                                }

                                // The legacy order is consumed within the same savepoint, so it is
                                // undone if the row fails.
                                if (header.LegacyOrder is { } namedOrder)
                                {
                                    await ConsumeNamedOrder(connection, transaction, namedOrder, cancellation);
                                }
                                if (plan.Inventory.Count > 0)
                                {
                                    await FirebirdBalanceProcedures.ValidateAsync(
                                        connection,
                                        transaction,
                                        "ITEM_QTY_LESS",
                                        cancellation);
                                }
                                // Item ids are deduplicated and sorted before locking, so every
                                // caller locks them in the same order. The result carries the
                                // balances read and the ids to omit.
                                InventoryLock inventoryBefore = await LockInventory(
                                    connection,
                                    transaction,
                                    plan.Inventory.Select(x => x.ItemId).Distinct().OrderBy(x => x).ToArray(),
                                    cancellation);
                                // All tender, cash and reward checks and locks, along with the
                                // store-credit change, run before the header insert.
                                await ValidateConfiguredTender(connection, transaction, posting, cancellation);
                                await ValidateDepartmentCash(connection, transaction, posting, cancellation);
                                await LockSaleRewards(connection, transaction, posting, cancellation);
                                decimal? saleAccountBalance = await LockSaleCustomerAccount(connection, transaction, posting, cancellation);
                                await ApplySaleStoreCredit(connection, transaction, posting, cancellation);
                                await Insert(connection, transaction, adapted, cancellation);
                                // A null eWIC list yields no operations; only payments in the
                                // Applied state are staged.
                                foreach (EwicPaymentOperation operation in header.EwicPayments?
                                    .Where(x => x.State == EwicPaymentState.Applied) ?? [])
                                {
                                    await StageEwic(connection, transaction,
                                        EwicRows(operation, header.Station), cancellation);
                                }
                                // The customer account balance is written only when
                                // LockSaleCustomerAccount returned a value.
                                if (saleAccountBalance is not null)
                                {
                                    await SetSaleAccountBalance(connection, transaction, posting, saleAccountBalance.Value, cancellation);
                                }
                                // Omitted items are recorded against the queued envelope, together
                                // with the full inventory plan.
                                if (inventoryBefore.Omitted.Count > 0)
                                {
                                    await FirebirdInventoryOmissions.RecordAsync(
                                        connection,
                                        transaction,
                                        queued,
                                        plan.Inventory,
                                        inventoryBefore.Omitted,
                                        cancellation);
                                }
                                // Kit components and omitted items are left out of the balance update;
                                // they are only used above for locks and omission records.
                                await FirebirdBalanceProcedures.ExecuteInventoryAsync(
                                    connection,
                                    transaction,
                                    plan.Inventory.Where(x => !x.IsKitComponent && !inventoryBefore.Omitted.Contains(x.ItemId)).ToArray(),
                                    inventoryBefore.Balances,
                                    cancellation);
                                break;
                            default:
                                // Detail rows have no side effects; each one is a plain insert.
                                await Insert(connection, transaction, adapted, cancellation);
                                break;
                        }
                        int after = await FirebirdQueueReceivePolicy.CountExact(
                            connection,
                            transaction,
                            adapted,
                            cancellation);
                        // For example, a before count of 0 must become exactly 1. A count of 0 or
                        // 2 afterwards throws a conflict, which the outer catch turns into a full
                        // rollback.
                        if (after != before + 1)
                        {
                            throw new SaleConflictException(
                                "The destination did not retain the received row exactly once.");
                        }
                        // The row is recorded by its index in rowsToPost, and each column
                        // AdaptQueued dropped is then added as an INVALID_VALUE entry of its own.
                        marker = marker.Applied(index, adapted);
                        foreach (string field in omitted)
                        {
                            marker = marker.Omit("INVALID_VALUE", table, field, 1);
                        }
                    }
                    catch (FbException ex) when (FirebirdQueueReceivePolicy.IsRowDataFailure(ex))
                    {
                        // The row is rolled back to its savepoint and counted as INVALID_VALUE
                        // with no field name. Other database errors still fail the whole part.
                        await FirebirdQueueReceivePolicy.RowSavepoint(connection, transaction, true, cancellation);
                        marker = marker.Omit("INVALID_VALUE", table, "", 1);
                    }
                }
            }
            // The marker is written in the same transaction as the rows, so they commit or roll
            // back together.
            await InsertSaleQueueMarker(
                connection,
                transaction,
                queued,
                part,
                cancellation,
                marker);
            // Returned uncommitted; committing or rolling back is left to the caller.
            return new PostingTransaction(connection, transaction);
        }
        catch (Exception exception)
        {
            // Disposing the uncommitted transaction rolls it back. A failure during that step is
            // kept and rethrown once the connection is closed, in place of the original exception.
            object? rollbackFailure = null;
            try
            {
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }
            catch (Exception exception2)
            {
                rollbackFailure = exception2;
            }

            await connection.DisposeAsync();
            if (rollbackFailure is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)rollbackFailure).Throw();
            }
            // Server errors reach the caller as an IOException; every other exception is rethrown
            // with its original stack trace.
            if (exception is FbException)
            {
                throw new IOException(
                    "The receipt could not be prepared on the server. The saved payment is preserved for retry.");
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }
}
