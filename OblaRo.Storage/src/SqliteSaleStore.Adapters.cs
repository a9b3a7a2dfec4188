/*
 * Part of the SQLite sale store that wraps store operations behind narrower interfaces. The
 * deferred-close adapter reads a register together with its background close state and advances
 * that state with guarded updates. The local receipt reader runs a synchronous lookup on the
 * thread pool. A few private records carry device and guest-cancel data, and the static helpers
 * turn saved receipt output into status text.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;
public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore
, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Reads the stored outcome for one sale and output channel outside any transaction; any result
    /// that is not a string becomes an empty string.
    /// </summary>
    private static string ReceiptOutcome(ReceiptOutputChannel channel, ref CommercialState c) =>
        Scalar(c.db, null, "SELECT outcome FROM commercial_paid_output_work WHERE sale_id=$id AND channel=$channel",
            ("$id", c.saleId.ToString()), ("$channel", (int)channel)) as string ?? "";
    private sealed class DeferredCloseAdapter(SqliteSaleStore owner) : ICommercialRegisterJournal
    {
        public IDisposable AcquirePostingLease() => owner.AcquirePostingLease();
        public CommercialRegister ReadCommercialRegister(Guid id)
        {
            // A deferred transaction, so the register row and its close state are read together as
            // one consistent view.
            using var conn = owner.Open(); using var tx = conn.BeginTransaction(true);
            var value = SqliteSaleStore.ReadCommercialRegister(conn, tx, id);
            var state = Scalar(conn, tx, "SELECT state FROM commercial_deferred_close WHERE register_id=$id", ("$id", id.ToString()));
            // A register without a deferred-close row is treated as a conflict, not as a normal
            // register.
            if (value is null || state is null) throw new SaleConflictException("No saved background close is assigned.");
            // The register's own State is replaced by the deferred-close state, so callers see how
            // far the background close has progressed.
            return value with { State = (CommercialRegisterState)Convert.ToInt32(state) };
        }
        public CommercialRegisterClose ReadCommercialClose(Guid id) => owner.ReadCommercialClose(id);
        public bool IsCommercialCloseQueued(Guid id) => owner.IsCommercialCloseQueued(id);
        public void ChangeCommercialCloseState(Guid id, CommercialRegisterState expected, CommercialRegisterState next)
        {
            // Only two moves are allowed: Closing to CommitStarted, and CommitStarted to Closed.
            // Any other pair throws before the database is opened.
            if (expected != CommercialRegisterState.Closing || next != CommercialRegisterState.CommitStarted)
                if (expected != CommercialRegisterState.CommitStarted || next != CommercialRegisterState.Closed)
                    throw new ArgumentException("Invalid deferred register transition.");
            using var conn = owner.Open(); using var tx = conn.BeginTransaction();
            // Matching on state=$expected makes this a compare-and-set: if another writer already
            // moved the close, no row matches.
            using var cmd = Command(conn, tx, "UPDATE commercial_deferred_close SET state=$next WHERE register_id=$id AND state=$expected",
                ("$id", id.ToString()), ("$expected", (int)expected), ("$next", (int)next));
            // Zero rows means the close row is gone or its state changed; the exception skips
            // Commit, so disposing the transaction discards it.
            if (cmd.ExecuteNonQuery() != 1) throw new SaleConflictException("The background register close changed.");
            tx.Commit();
        }
    }
    private sealed record LocalDevicePayload(StationMaintenance Operation, StationDeviceSnapshot Snapshot);
    private sealed class LocalReceiptReader(SqliteSaleStore store, string targetId) : ILocalReceiptSource
    {
        public Task<ReturnReceipt?> ReadAsync(string reference, CancellationToken cancellation = default) =>
            Task.Run(() => store.ReadLocalReceipt(targetId, ReceiptReturn.Reference(reference), cancellation), cancellation);
    }
    private sealed record GuestCancelMember(SaleSnapshot Snapshot, string State);
    private sealed record GuestCancelPlan(
        SaleSnapshot Restored, IReadOnlyList<GuestCancelMember> Members, bool InsertOriginal);
    /// <summary>
    /// A recorded output state wins; the work string decides only when value is null or its state
    /// is none of the three listed. For example, a null value with work "Pending" gives "Queued ·
    /// Waiting for output". A Spooled output whose plan printed no paper, asked with paper set,
    /// gives "No receipt requested".
    /// </summary>
    internal static string ReceiptOutput(ReceiptOutput? value, string work, bool paper) => value?.State switch
    {
        ReceiptOutputState.Spooled => paper && !value.Plan.Paper ? "No receipt requested" : "Data accepted · Paper output not confirmed",
        ReceiptOutputState.Started => "Output not confirmed · Check printer before reprinting",
        ReceiptOutputState.Skipped => "Not requested by settings",
        _ => work switch
        {
            "Pending" => "Queued · Waiting for output",
            "Review" or "Ignored" => "Needs attention · See Events",
            "Completed" => "No new kitchen items",
            _ => "No output requested"
        }
    };
}
