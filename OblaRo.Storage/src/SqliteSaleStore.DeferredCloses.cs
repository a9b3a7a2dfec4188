/*
 * Reads completed sales, audit events and whole register journals for one station over a time
 * window, hands a settled cash sale over to the archive while installing the station's next sale,
 * and keeps two queues of deferred commercial work: register closes and receipt details. Most
 * public methods open their own connection, often inside one transaction, and pass the connection
 * and transaction down to private static helpers built on Command, Execute and Scalar, so every
 * query in a call sees the same data. Time windows are compared as UTC tick counts, with the start
 * inclusive and the end exclusive. Both deferred tables are keyed by register or sale id and
 * filled with INSERT OR IGNORE, so scheduling the same item twice keeps the first row.
 */
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox,
    ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader,
    ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore,
    ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails,
    ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal,
    ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal,
    IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore,
    ICommercialSaleOutbox
{
    public IReadOnlyList<SaleAuditEvent> ReadAudit(int station, DateTimeOffset from, DateTimeOffset until)
    {
        // The window is half-open, so equal endpoints could never match a row and are rejected
        // along with reversed ones.
        if (until <= from) throw new ArgumentException("The report end must follow its start.");
        using var db = Open();
        return ReadAudit(db, null, station, from, until);
    }

    private static IReadOnlyList<SaleAuditEvent> ReadAudit(SqliteConnection db, SqliteTransaction? tx,
        int station, DateTimeOffset from, DateTimeOffset until)
    {
        // Offsets are removed before comparing, so 10:00+02:00 and 08:00Z give the same ticks;
        // event_id breaks ties between events stored in the same tick so the order stays stable.
        using var c = Command(db, tx, "SELECT payload FROM sale_audit WHERE station=$station AND occurred_ticks >= $from AND occurred_ticks < $until ORDER BY occurred_ticks,event_id",
            ("$station", station), ("$from", from.UtcDateTime.Ticks), ("$until", until.UtcDateTime.Ticks));
        using var r = c.ExecuteReader();
        var result = new List<SaleAuditEvent>();
        while (r.Read())
            result.Add(JsonSerializer.Deserialize<SaleAuditEvent>(r.GetString(0)) ?? throw new InvalidDataException("Invalid register audit event."));
        return result;
    }

    public IReadOnlyList<SaleSnapshot> ReadCompleted(int station, DateTimeOffset from, DateTimeOffset until)
    {
        if (until <= from) throw new ArgumentException("The report end must follow its start.");
        using var db = Open();
        IndexExistingArchives(db);
        // A deferred transaction takes no write lock, yet the archive query and the active-sale
        // lookup inside ReadCompleted still read one consistent state.
        using var tx = db.BeginTransaction(deferred: true);
        var sales = ReadCompleted(db, tx, station, from, until);
        tx.Commit();
        return sales;
    }

    public RegisterJournal ReadJournal(int station, DateTimeOffset from, DateTimeOffset until)
    {
        if (until <= from) throw new ArgumentException("The report end must follow its start.");
        using var db = Open();
        IndexExistingArchives(db);
        using var tx = db.BeginTransaction(deferred: true);
        var sales = ReadCompleted(db, tx, station, from, until);
        var audit = ReadAudit(db, tx, station, from, until);
        // A row with id 1 in commercial_station picks the commercial cash-out reader; otherwise
        // the local cash-out reader is used.
        var cash = Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is null
            ? ReadCashOut(db, tx, station, from, until)
            : ReadCommercialCashOut(db, tx, station, from, until);
        var accountPayments = ReadAccountPayments(db, tx, station, from, until);
        var paidOuts = ReadPaidOutPeriod(db, tx, station, from, until);
        tx.Commit();
        // Empty account payment and paid-out lists are left null rather than set to empty
        // collections.
        return new RegisterJournal(sales, audit, cash)
        { AccountPayments = accountPayments.Count == 0 ? null : accountPayments,
            PaidOuts = paidOuts.Count == 0 ? null : paidOuts };
    }

    /// <summary>
    /// Merges archived sales with the station's live sale, which stays in sale_header until
    /// StartNextCashSale archives it, so a settled sale that has not been rolled over still appears
    /// in reports.
    /// </summary>
    private static IReadOnlyList<SaleSnapshot> ReadCompleted(SqliteConnection db, SqliteTransaction tx, int station,
        DateTimeOffset from, DateTimeOffset until)
    {
        var result = new List<SaleSnapshot>();
        using (var c = Command(db, tx, """
            SELECT a.payload,f.source_hash,f.payload_hash,f.payload
            FROM cash_sale_archive a JOIN completed_sale_index i ON i.sale_id=a.sale_id
            LEFT JOIN sale_finalization f ON f.sale_id=a.sale_id
            WHERE i.station=$station AND i.completed_ticks >= $from AND i.completed_ticks < $until
            ORDER BY i.completed_ticks DESC,a.sale_id
            """, ("$station", station), ("$from", from.UtcDateTime.Ticks), ("$until", until.UtcDateTime.Ticks)))
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                var sale = JsonSerializer.Deserialize<SaleSnapshot>(r.GetString(0)) ?? throw new InvalidDataException("Invalid sale archive.");
                // A NULL source_hash from the LEFT JOIN means no finalization row, so the archived
                // sale is returned unchecked; otherwise the stored hashes and payload go to
                // VerifyFinalization.
                result.Add(r.IsDBNull(1) ? sale : VerifyFinalization(sale, r.GetString(1), r.GetString(2), r.GetString(3)));
            }
        var current = Scalar(db, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", station)) as string;
        if (current is not null)
        {
            var activeSnapshot = ReadActive(db, tx, current);
            // Only the two settled statuses count; an open or unpaid live sale never enters the
            // report.
            if (activeSnapshot.Header.Status is "CashSettled" or "TenderSettled")
            {
                var completed = CompletedSale.Read(activeSnapshot);
                if (completed.CompletedAt >= from && completed.CompletedAt < until)
                    result.Add(VerifiedCompleted(db, tx, activeSnapshot));
            }
        }
        // The live sale was appended after the SQL ordering, so the whole list is sorted again:
        // newest completion first, ties broken by SaleId.
        return result.OrderByDescending(x => CompletedSale.Read(x).CompletedAt).ThenBy(x => x.Header.SaleId).ToArray();
    }

    /// <summary>
    /// Archives a settled sale and makes next the station's live sale in one transaction; a retry
    /// after a committed call returns the live sale that replaced the archived one instead of
    /// writing again.
    /// </summary>
    public SaleSnapshot StartNextCashSale(SaleSnapshot settled, SaleSnapshot next)
    {
        var completed = CompletedSale.Read(settled);
        // next must be a fresh empty sale: a different id, the same station and cashier, revision
        // 0, status Open, no cash, no tenders and no lines.
        if (next.Header.SaleId == settled.Header.SaleId || next.Header.Station != settled.Header.Station ||
            next.Header.Cashier != settled.Header.Cashier || next.Header.Revision != 0 || next.Header.Status != "Open" ||
            next.Header.Cash is not null || next.Header.Tenders is not null || next.Lines.Count != 0)
            throw new ArgumentException("The next sale must be a new empty sale for this station and cashier.");

        using var db = Open();
        using var tx = db.BeginTransaction();
        var archived = Scalar(db, tx, "SELECT payload FROM cash_sale_archive WHERE sale_id=$id", ("$id", settled.Header.SaleId.ToString())) as string;
        var json = JsonSerializer.Serialize(settled);
        // An archive row already present means an earlier call committed, so this branch only
        // checks the content and reads back the current state.
        if (archived is not null)
        {
            if (!SameSnapshot(archived, settled)) throw new SaleConflictException("This archived sale has different content.");
            VerifiedCompleted(db, tx, settled);
            // next_sale_id points to the sale that replaced the archived one; its stored header
            // and lines are returned, including edits made since, rather than the caller's next.
            var nextId = (string?)Scalar(db, tx, "SELECT next_sale_id FROM cash_sale_archive WHERE sale_id=$id", ("$id", settled.Header.SaleId.ToString()));
            // If that successor is no longer in sale_header, the station has moved past it and the
            // retry is refused.
            var current = JsonSerializer.Deserialize<SaleHeader>(Scalar(db, tx, "SELECT payload FROM sale_header WHERE sale_id=$id",
                ("$id", nextId)) as string ?? throw new SaleConflictException("The station has already advanced to another sale."))
                ?? throw new InvalidDataException("Invalid current sale.");
            using var lines = Command(db, tx, "SELECT payload FROM sale_line WHERE sale_id=$id ORDER BY line_number,line_id", ("$id", nextId));
            var linesList = new List<DetailLine>();
            using (var r = lines.ExecuteReader()) while (r.Read()) linesList.Add(JsonSerializer.Deserialize<DetailLine>(r.GetString(0))
                ?? throw new InvalidDataException("Invalid current line."));
            tx.Commit();
            return new SaleSnapshot(current, linesList.AsReadOnly());
        }

        // The pattern also fails when no row exists, since a missing header yields null rather
        // than a long.
        if (Scalar(db, tx, "SELECT revision FROM sale_header WHERE sale_id=$id", ("$id", settled.Header.SaleId.ToString())) is not long revision || revision != settled.Header.Revision)
            throw new SaleConflictException("The active sale changed. Reload before continuing.");
        // The stored live sale and the caller's snapshot are compared as serialized JSON, so any
        // difference in lines or payments is a conflict.
        var activeJson = JsonSerializer.Serialize(ReadActive(db, tx, settled.Header.SaleId.ToString()));
        if (activeJson != json) throw new SaleConflictException("The completed transaction has different items or payments.");
        RequireCommercialPosted(db, tx, settled);
        FreezeCompleted(db, tx, settled);
        // The archive row and index are written before the live header and lines are deleted; all
        // of it shares one transaction, so a failure leaves the live sale untouched.
        Execute(db, tx, "INSERT INTO cash_sale_archive VALUES($id,$payload,$next)",
            ("$id", settled.Header.SaleId.ToString()), ("$payload", json), ("$next", next.Header.SaleId.ToString()));
        IndexCompleted(db, tx, settled);
        Execute(db, tx, "DELETE FROM sale_line WHERE sale_id=$id", ("$id", settled.Header.SaleId.ToString()));
        Execute(db, tx, "DELETE FROM sale_header WHERE sale_id=$id", ("$id", settled.Header.SaleId.ToString()));
        // The new header is stored at revision 0, matching the precondition checked on next above.
        Execute(db, tx, "INSERT INTO sale_header VALUES($id,$station,0,$payload)",
            ("$id", next.Header.SaleId.ToString()), ("$station", next.Header.Station),
            ("$payload", JsonSerializer.Serialize(next.Header)));
        tx.Commit();
        return next;
    }

    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = sql;
        // Null values are bound as DBNull so SQLite receives NULL.
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
        return command;
    }

    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    { using var c = Command(db, tx, sql, values); return c.ExecuteNonQuery(); }

    /// <summary>
    /// Returns null when the query yields no row; callers test for that with is null, as string or
    /// a type pattern.
    /// </summary>
    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    { using var c = Command(db, tx, sql, values); return c.ExecuteScalar(); }

    /// <summary>
    /// The saved text is parsed and serialized again so that both sides come from the same
    /// serializer; formatting or member order in the stored text cannot cause a false mismatch.
    /// </summary>
    private static bool SameSnapshot(string savedJson, SaleSnapshot current)
    {
        var saved = JsonSerializer.Deserialize<SaleSnapshot>(savedJson) ?? throw new InvalidDataException("Invalid saved sale.");
        return JsonSerializer.Serialize(saved) == JsonSerializer.Serialize(current);
    }

    /// <summary>
    /// register_id is the primary key, so a register has at most one deferred close; state keeps
    /// the register state at release time and decides readiness later.
    /// </summary>
    private static void InitializeDeferredCloses(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_deferred_close (
          register_id TEXT PRIMARY KEY REFERENCES commercial_register_close(register_id),
          target_id TEXT NOT NULL, state INTEGER NOT NULL, created_at TEXT NOT NULL);
        """);

    public CommercialRegisterClose FreezeDeferredCommercialClose(Guid operationId, Guid registerId, long revision,
        int cashier, decimal counted) => FreezeCommercialCloseCore(operationId, registerId, revision, cashier,
        counted, null, null, true);

    private static void SaveDeferredClose(SqliteConnection db, SqliteTransaction tx, CommercialRegisterClose close,
        CommercialRegisterState state)
    {
        // INSERT OR IGNORE keeps the first row and its original created_at if this runs twice.
        Execute(db, tx, "INSERT OR IGNORE INTO commercial_deferred_close VALUES($id,$target,$state,$at)",
            ("$id", close.Report.Register.Number.RegisterId.ToString()),
            ("$target", close.Report.Register.Number.TargetId), ("$state", (int)state),
            ("$at", DateTimeOffset.UtcNow.ToString("O")));
        // CommitStarted means the close's delivery outcome is unknown, so the event is marked
        // Review and says resending is off; a Closing register is marked Pending instead.
        SaveProcessingEvent(db, tx, close.Report.Register.Number.TargetId, new ReceiptPostingEvent(
            close.Report.Register.Number.RegisterId, close.Number, DateTimeOffset.UtcNow,
            state == CommercialRegisterState.CommitStarted ? "Review" : "Pending",
            state == CommercialRegisterState.CommitStarted
                ? "Register close confirmation is uncertain; automatic resend is disabled."
                : "Register close saved locally; background delivery follows its paid receipts.",
            "CLOSE_OUT", ""));
    }

    /// <summary>
    /// Moves a register in Closing or CommitStarted into DeferredLocalDeposit and records its close
    /// in the deferred queue, all in one transaction.
    /// </summary>
    public void ReleaseDeferredCloseLocally(Guid id)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var close = ReadCommercialClose(db, tx, id);
        // When a closeout delivery already exists for this close's operation, local release is
        // refused.
        if (ReadCloseoutDelivery(db, tx, close.OperationId) is not null)
            throw new SaleConflictException("SClient owns this register close.");
        var register = ReadCommercialRegister(db, tx, id) ?? throw new SaleConflictException("The register is missing.");
        // A register that is already released, or that the deferred freeze already closed with its
        // background row, is left as it is, which makes repeated calls harmless.
        if (register.State is CommercialRegisterState.DeferredLocalDeposit or CommercialRegisterState.Closed) { tx.Commit(); return; }
        // Any other state means the close has not been counted and saved yet.
        if (register.State is not (CommercialRegisterState.Closing or CommercialRegisterState.CommitStarted))
            throw new SaleConflictException("Count and save the register close before releasing it.");
        SaveDeferredClose(db, tx, close, register.State);
        // checked makes a revision overflow throw instead of wrapping to a negative number.
        SaveCommercialRegister(db, tx, register, register with
        { State = CommercialRegisterState.DeferredLocalDeposit, Revision = checked(register.Revision + 1L) });
        RetireCommercialCloseCursor(db, tx, register.Number.Station);
        tx.Commit();
    }

    /// <summary>
    /// Each access returns a new adapter around this store.
    /// </summary>
    public ICommercialRegisterJournal DeferredCloseJournal => new DeferredCloseAdapter(this);
    /// <summary>
    /// A close is ready only if it was released from Closing and every sale event of its register
    /// has a posting in Completed state. A sale with no posting row counts as unfinished through
    /// the LEFT JOIN NULL, so three sales with two completed keep the close waiting. At most ten
    /// are returned, oldest first by rowid.
    /// </summary>
    public IReadOnlyList<Guid> ReadReadyDeferredCloses(string targetId)
    {
        using var db = Open();
        using var c = Command(db, null, """
            SELECT d.register_id FROM commercial_deferred_close d
            WHERE d.target_id=$target AND d.state=$ready
              AND NOT EXISTS(SELECT 1 FROM commercial_register_event e
                LEFT JOIN commercial_sale_posting p ON p.sale_id=e.event_id
                WHERE e.register_id=d.register_id AND e.kind='sale' AND (p.state IS NULL OR p.state<>$done))
            ORDER BY d.rowid LIMIT 10
            """, ("$target", targetId), ("$ready", (int)CommercialRegisterState.Closing),
            ("$done", (int)SalePostingState.Completed));
        using var r = c.ExecuteReader();
        var result = new List<Guid>(); while (r.Read()) result.Add(Guid.Parse(r.GetString(0)));
        return result;
    }

    /// <summary>
    /// Only appends a processing event; the register and its deferred row keep their state.
    /// </summary>
    public void RecordDeferredCloseEvent(Guid id, string state, string reason)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var close = ReadCommercialClose(db, tx, id);
        SaveProcessingEvent(db, tx, close.Report.Register.Number.TargetId, new ReceiptPostingEvent(
            id, close.Number, DateTimeOffset.UtcNow, state, reason, "CLOSE_OUT", ""));
        tx.Commit();
    }


    /// <summary>
    /// One row per sale; the target_id index serves the per-target queue reads.
    /// </summary>
    private static void InitializeDeferredDetails(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_deferred_detail (
          sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),
          target_id TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS commercial_deferred_detail_target ON commercial_deferred_detail(target_id);
        """);

    public CommercialSalePosting DeferDetails(CommercialSalePosting posting)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var current = ReadPosting(db, tx, posting.SaleId) ?? throw new SaleConflictException("The saved receipt is missing.");
        // The stored posting must be MainCommitted, match the caller's copy by fingerprint and
        // have no sale delivery row yet.
        if (current.State != SalePostingState.MainCommitted || CommercialSaleRules.Fingerprint(current) != CommercialSaleRules.Fingerprint(posting)
            || ReadSaleDelivery(db, tx, posting.SaleId) is not null)
            throw new SaleConflictException("Confirm the receipt totals before scheduling its details.");
        // Validation runs on the stored copy, not on the caller's argument.
        CommercialSaleRules.Validate(current.Sale, current.Receipt);
        // A repeat call finds the row already present, inserts nothing and still returns the
        // stored posting.
        Execute(db, tx, "INSERT OR IGNORE INTO commercial_deferred_detail VALUES($id,$target,$at)",
            ("$id", current.SaleId.ToString()), ("$target", current.Receipt.TargetId),
            ("$at", DateTimeOffset.UtcNow.ToString("O")));
        tx.Commit();
        return current;
    }

    public bool HasDeferredDetails(Guid saleId)
    {
        using var db = Open(); using var tx = db.BeginTransaction(true);
        var result = HasDeferredDetails(db, tx, saleId);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// True only when the deferred row's target equals the posting's target and the posting is
    /// MainCommitted, DetailCommitStarted or Completed; otherwise the row does not count.
    /// </summary>
    private static bool HasDeferredDetails(SqliteConnection db, SqliteTransaction tx, Guid saleId) =>
        Scalar(db, tx, """
            SELECT 1 FROM commercial_deferred_detail d JOIN commercial_sale_posting p ON p.sale_id=d.sale_id
            WHERE d.sale_id=$id AND d.target_id=p.target_id AND p.state IN ($main,$started,$done)
            """, ("$id", saleId.ToString()), ("$main", (int)SalePostingState.MainCommitted),
            ("$started", (int)SalePostingState.DetailCommitStarted), ("$done", (int)SalePostingState.Completed)) is not null;

    public IReadOnlyList<CommercialSalePosting> ReadDeferredDetails(string targetId, int maximum = 20, bool includeReview = false)
    {
        // The bound keeps each batch between 1 and 100 rows.
        if (maximum is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(maximum));
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        // By default only MainCommitted postings without a paid handoff review row are returned.
        // With includeReview, DetailCommitStarted postings and reviewed ones are returned too, so
        // a sale whose detail commit started appears only in that mode.
        using var c = Command(db, tx, """
            SELECT p.sale_id,p.target_id,p.state,p.revision,p.payload,p.payload_hash
            FROM commercial_deferred_detail d JOIN commercial_sale_posting p ON p.sale_id=d.sale_id
            WHERE d.target_id=$target AND p.target_id=d.target_id AND (p.state=$main OR ($review=1 AND p.state=$started))
              AND ($review=1 OR NOT EXISTS(SELECT 1 FROM commercial_paid_handoff_review r WHERE r.sale_id=p.sale_id))
            ORDER BY d.rowid LIMIT $maximum
            """, ("$target", targetId), ("$main", (int)SalePostingState.MainCommitted),
            ("$started", (int)SalePostingState.DetailCommitStarted),
            ("$review", includeReview ? 1 : 0), ("$maximum", maximum));
        using var r = c.ExecuteReader();
        var result = new List<CommercialSalePosting>();
        // The column order of the SELECT matches DecodePosting's parameters: id, target, state,
        // revision, payload, hash.
        while (r.Read()) result.Add(DecodePosting(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetInt32(2),
            r.GetInt64(3), r.GetString(4), r.GetString(5)));
        tx.Commit();
        return result;
    }
}
