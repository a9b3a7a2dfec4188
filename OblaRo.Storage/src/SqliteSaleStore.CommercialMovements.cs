/*
 * Enforces and records cash-register movements for a commercial station inside SQLite
 * transactions. When the commercial_station row with id 1 is absent, the sale-change guard only
 * runs the pending-order check, and event linking does nothing. Otherwise, sales, cash-outs and
 * similar movements must fall under the open register of the same station, and each movement is
 * linked to that register by a row in commercial_register_event. Opening-cash changes and
 * cash-outs are idempotent by operation id: a replay with identical serialized details returns the
 * saved result, and a replay with different details throws. Reports join those event rows back to
 * their source tables in link order.
 */
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Called with the sale before and after a change. The pending-order check runs first, so it
    /// applies even when the station is not commercial.
    /// </summary>
    private static void RequireCommercialMovement(
        SqliteConnection db,
        SqliteTransaction tx,
        SaleSnapshot previous,
        SaleSnapshot next)
    {
        RequireNoPendingOrderSave(db, tx, next.Header.Station);
        // No commercial_station row with id 1 means the station is not commercial, so the
        // register, cashier and invoice checks are skipped.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is null)
        {
            return;
        }

        var register = ReadCommercialRegister(db, tx);
        // A missing register makes the null-conditional state differ from Open, so it fails here
        // too. The register must also belong to the sale's station.
        if (register?.State != CommercialRegisterState.Open ||
            register.Number.Station != next.Header.Station)
        {
            throw new SaleConflictException(
                "Open the station's register before changing the sale.");
        }
        if (previous.Header.Cashier != next.Header.Cashier)
        {
            throw new SaleConflictException(
                "A sale cannot change cashiers during an operation.");
        }
        // With null Tenders the comparison is false, so only a received amount above zero or a
        // settled status requires an invoice. The receipt must match this register's closeout and
        // target. A receipt from an earlier closeout is rejected.
        if (next.Header.Tenders?.Received > 0m ||
            next.Header.Status is "CashSettled" or "TenderSettled")
        {
            var receipt = ReadCommercialReceipt(db, tx, next.Header.SaleId);
            if (receipt is null ||
                receipt.Closeout != register.Number.Closeout ||
                receipt.TargetId != register.Number.TargetId)
            {
                throw new SaleConflictException(
                    "Assign this register's invoice before accepting the payment.");
            }
        }
    }

    /// <summary>
    /// Links a movement, identified by kind and event id, to the currently open register exactly
    /// once. A new link also bumps the register revision. The caller owns the transaction and
    /// commits it.
    /// </summary>
    private static void AttachCommercialEvent(
        SqliteConnection db,
        SqliteTransaction tx,
        string kind,
        string eventId)
    {
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is null)
        {
            return;
        }
        var register = ReadCommercialRegister(db, tx)
            ?? throw new SaleConflictException(
                "The station register is not open.");
        if (register.State != CommercialRegisterState.Open)
        {
            throw new SaleConflictException(
                "The station register is not open.");
        }
        // If the pair is already linked, the link must point to this register. A repeat then
        // returns without a second revision bump, so replays leave the revision unchanged.
        if (Scalar(db, tx,
            "SELECT register_id FROM commercial_register_event WHERE kind=$kind AND event_id=$event",
            ("$kind", kind), ("$event", eventId)) is string registerId)
        {
            if (registerId != register.Number.RegisterId.ToString())
            {
                throw new SaleConflictException(
                    "This movement belongs to another register.");
            }
            return;
        }
        Execute(db, tx,
            "INSERT INTO commercial_register_event VALUES($register,$kind,$event)",
            ("$register", register.Number.RegisterId.ToString()),
            ("$kind", kind),
            ("$event", eventId));
        // The checked increment throws on overflow instead of wrapping. The current register is
        // passed along with the updated one.
        SaveCommercialRegister(
            db,
            tx,
            register,
            register with { Revision = checked(register.Revision + 1) });
    }

    /// <summary>
    /// Changes the opening cash of an open register under optimistic concurrency. The operation id
    /// makes a retry return the first result.
    /// </summary>
    public CommercialRegister ChangeCommercialOpening(OpeningCashCommand request)
    {
        PracticeRegisterRules.ValidateAmount(request.Amount);
        if (request.OperationId == Guid.Empty || request.RegisterId is null)
        {
            throw new ArgumentException(
                "An opening operation and register are required.");
        }
        using var db = Open();
        using var tx = db.BeginTransaction();
        // Replay lookup: a stored row means this operation already ran.
        using (var replay = Command(db, tx,
            "SELECT request,payload FROM commercial_opening_change WHERE operation_id=$op",
            ("$op", request.OperationId.ToString())))
        using (var reader = replay.ExecuteReader())
        {
            if (reader.Read())
            {
                // The whole request is compared as JSON, so any differing field counts as a
                // conflict, including ExpectedRevision or Amount.
                if (reader.GetString(0) !=
                    JsonSerializer.Serialize(request))
                {
                    throw new SaleConflictException(
                        "This opening change already has different details.");
                }
                var saved = JsonSerializer
                    .Deserialize<CommercialRegister>(reader.GetString(1))!;
                // The reader is closed before committing, so no reader stays open on the
                // transaction.
                reader.Close();
                tx.Commit();
                return saved;
            }
        }
        // Reads the register named in the request, not just the current one, so a closed register
        // can be found and then rejected below.
        var current = ReadCommercialRegister(db, tx, request.RegisterId);
        RequireCommercialCashier(
            db,
            tx,
            request.Station,
            request.Cashier);
        // Example: a request expecting revision 4 against a register now at revision 5 fails. The
        // caller must reload and resend with 5.
        if (current?.State != CommercialRegisterState.Open ||
            current.Revision != request.ExpectedRevision ||
            current.Number.Station != request.Station)
        {
            throw new SaleConflictException(
                "The opening amount changed. Reload the register.");
        }
        // On success the revision goes from the expected value to one more, for example 4 to 5.
        var result = current with
        {
            OpeningCash = request.Amount,
            Revision = checked(current.Revision + 1)
        };
        SaveCommercialRegister(db, tx, current, result);
        // Both the request and the resulting register are stored, so a replay can compare the
        // first and return the second.
        Execute(db, tx,
            "INSERT INTO commercial_opening_change VALUES($op,$id,$request,$payload)",
            ("$op", request.OperationId.ToString()),
            ("$id", current.Number.RegisterId.ToString()),
            ("$request", JsonSerializer.Serialize(request)),
            ("$payload", JsonSerializer.Serialize(result)));
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Records cash taken out of the open register, idempotent by operation id.
    /// </summary>
    public CashOutRecord RecordCommercialCashOut(CashOutRequest request)
    {
        // The validated request replaces the input. Replay comparison and storage both use this
        // returned form.
        request = CashOutRules.Validate(request);
        using var db = Open();
        using var tx = db.BeginTransaction();
        if (Scalar(db, tx,
            "SELECT payload FROM commercial_cash_out WHERE operation_id=$op",
            ("$op", request.OperationId.ToString())) is string existing)
        {
            var current = JsonSerializer
                .Deserialize<CashOutRecord>(existing)!;
            // Compares the stored request with the new one as JSON. Any difference throws instead
            // of returning the old record.
            if (JsonSerializer.Serialize(current.Request) !=
                JsonSerializer.Serialize(request))
            {
                throw new SaleConflictException(
                    "This cash-out was saved with different details.");
            }
            // The transaction only read here, so committing just ends it.
            tx.Commit();
            return current;
        }
        var register = ReadCommercialRegister(db, tx);
        if (register?.State != CommercialRegisterState.Open ||
            register.Number.Station != request.Station ||
            request.Cashier < 1)
        {
            throw new SaleConflictException(
                "Open this station's register before recording a cash-out.");
        }
        RequireCommercialCashier(
            db,
            tx,
            request.Station,
            request.Cashier);
        // The timestamp is taken once. Its UTC ticks go into a column for range queries, and the
        // same value is inside the payload.
        var record = new CashOutRecord(request, DateTimeOffset.UtcNow);
        Execute(db, tx,
            "INSERT INTO commercial_cash_out VALUES($op,$station,$cashier,$ticks,$payload)",
            ("$op", request.OperationId.ToString()),
            ("$station", request.Station),
            ("$cashier", request.Cashier),
            ("$ticks", record.At.UtcDateTime.Ticks),
            ("$payload", JsonSerializer.Serialize(record)));
        // Links the cash-out to the register in the same transaction, so the row and its link are
        // committed together.
        AttachCommercialEvent(
            db,
            tx,
            "cashout",
            request.OperationId.ToString());
        tx.Commit();
        return record;
    }

    /// <summary>
    /// Returns one station's cash-outs in the half-open range from inclusive to until exclusive,
    /// compared on UTC ticks. They are ordered by time, then by operation id.
    /// </summary>
    private static IReadOnlyList<CashOutRecord> ReadCommercialCashOut(
        SqliteConnection db,
        SqliteTransaction tx,
        int station,
        DateTimeOffset from,
        DateTimeOffset until)
    {
        using var command = Command(db, tx,
            "SELECT operation_id,cashier,occurred_ticks,payload FROM commercial_cash_out WHERE station=$station AND occurred_ticks >= $from AND occurred_ticks < $until ORDER BY occurred_ticks,operation_id",
            ("$station", station),
            ("$from", from.UtcDateTime.Ticks),
            ("$until", until.UtcDateTime.Ticks));
        using var reader = command.ExecuteReader();
        var result = new List<CashOutRecord>();
        while (reader.Read())
        {
            var item = DecodeCashOut(reader.GetString(3));
            // Each payload must agree with its indexed columns: operation id, station, cashier and
            // ticks. A mismatch throws instead of returning inconsistent data.
            if (item.Request.OperationId.ToString() !=
                    reader.GetString(0) ||
                item.Request.Station != station ||
                item.Request.Cashier != reader.GetInt32(1) ||
                item.At.UtcDateTime.Ticks != reader.GetInt64(2))
            {
                throw new InvalidDataException(
                    "The commercial cash-out metadata changed.");
            }
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// A non-open register returns the report frozen at close. An open one is built live from its
    /// linked events.
    /// </summary>
    public CommercialRegisterReport ReadCommercialReport(Guid id)
    {
        using var db = Open();
        // Read-only work, so a deferred transaction is used. Commit just ends it.
        using var tx = db.BeginTransaction(deferred: true);
        var register = ReadCommercialRegister(db, tx, id)
            ?? throw new SaleConflictException(
                "The register session is missing.");
        if (register.State != CommercialRegisterState.Open)
        {
            var close = ReadCommercialClose(db, tx, id);
            tx.Commit();
            return close.Report;
        }
        var result = ReadCommercialReport(db, tx, register);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Rebuilds an open register's journal from commercial_register_event. Sales, audits, cash-outs
    /// and holds each appear in the order they were linked, by rowid. Any linked event whose source
    /// row is gone throws.
    /// </summary>
    private static CommercialRegisterReport ReadCommercialReport(
        SqliteConnection db,
        SqliteTransaction tx,
        CommercialRegister register)
    {
        var sales = new List<SaleSnapshot>();
        var audit = new List<SaleAuditEvent>();
        var outs = new List<CashOutRecord>();
        var holds = new List<SuspendedSale>();
        var id = register.Number.RegisterId.ToString();
        // The LEFT JOIN keeps a linked sale with no posting. Its null target_id is then caught
        // below, rather than the sale being silently dropped.
        using (var command = Command(db, tx, """
            SELECT e.event_id,p.target_id,p.state,p.revision,p.payload,p.payload_hash
            FROM commercial_register_event e LEFT JOIN commercial_sale_posting p ON p.sale_id=e.event_id
            WHERE e.register_id=$id AND e.kind='sale' ORDER BY e.rowid
            """, ("$id", id)))
        using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
            if (reader.IsDBNull(1))
            {
                throw new InvalidDataException(
                    "A commercial receipt is missing.");
            }
            var posting = DecodePosting(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt64(3),
                reader.GetString(4),
                reader.GetString(5));
            // Each posted receipt must carry this register's closeout and target. Otherwise the
            // report would mix registers.
            if (posting.Receipt.Closeout != register.Number.Closeout ||
                posting.Receipt.TargetId != register.Number.TargetId)
            {
                throw new InvalidDataException(
                    "A receipt belongs to another register.");
            }
            sales.Add(posting.Sale.Snapshot);
        }
        using (var command = Command(db, tx, """
            SELECT a.payload FROM commercial_register_event e LEFT JOIN sale_audit a ON a.event_id=e.event_id
            WHERE e.register_id=$id AND e.kind='audit' ORDER BY e.rowid
            """, ("$id", id)))
        using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
            // A null payload means the audit row is missing. The throw inside the conditional
            // expression stops the read.
            audit.Add(JsonSerializer.Deserialize<SaleAuditEvent>(
                reader.IsDBNull(0)
                    ? throw new InvalidDataException("Missing register audit.")
                    : reader.GetString(0))!);
        }
        using (var command = Command(db, tx, """
            SELECT a.payload FROM commercial_register_event e LEFT JOIN commercial_cash_out a ON a.operation_id=e.event_id
            WHERE e.register_id=$id AND e.kind='cashout' ORDER BY e.rowid
            """, ("$id", id)))
        using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
            // Same missing-row rule for linked cash-outs.
            outs.Add(JsonSerializer.Deserialize<CashOutRecord>(
                reader.IsDBNull(0)
                    ? throw new InvalidDataException("Missing register cash-out.")
                    : reader.GetString(0))!);
        }
        using (var command = Command(db, tx, """
            SELECT s.hold_id,s.name,s.reference,s.station,s.cashier,s.saved_at,s.item_count,s.total
            FROM commercial_register_event e LEFT JOIN suspended_sale s ON s.hold_id=e.event_id
            WHERE e.register_id=$id AND e.kind='hold' ORDER BY e.rowid
            """, ("$id", id)))
        using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
            // Hold summaries are read from the suspended_sale columns directly, not from a JSON
            // payload.
            holds.Add(reader.IsDBNull(0)
                    ? throw new InvalidDataException("Missing register suspension.")
                    : HoldSummary(reader));
        }
        // Account payments and paid-outs are read in full, not only pending ones, because the
        // report covers the whole session.
        var accountPayments = ReadAccountPayments(
            db,
            tx,
            register.Number.RegisterId,
            pendingOnly: false);
        var paidOuts = ReadPaidOuts(
            db,
            tx,
            register.Number.RegisterId,
            pendingOnly: false,
            recentOnly: false);
        var result = new CommercialRegisterReport(
            register,
            new RegisterJournal(
                sales.AsReadOnly(),
                audit.AsReadOnly(),
                outs.AsReadOnly()),
            holds.AsReadOnly())
        {
            // Empty lists become null, so a register without these movements shows neither
            // property.
            AccountPayments = accountPayments.Count == 0
                ? null
                : accountPayments,
            PaidOuts = paidOuts.Count == 0 ? null : paidOuts
        };
        // The assembled report is validated before it is returned, so a caller never receives one
        // that fails the register rules.
        CommercialRegisterRules.Validate(result);
        return result;
    }

    /// <summary>
    /// Lists every register session, newest first, by rowid descending.
    /// </summary>
    public IReadOnlyList<CommercialRegister> ListCommercialRegisters()
    {
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        var result = new List<CommercialRegister>();
        using (var command = Command(db, tx,
            "SELECT id,station,state,revision,payload FROM commercial_register ORDER BY rowid DESC"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) result.Add(DecodeCommercialRegister(reader));
        }
        tx.Commit();
        return result.AsReadOnly();
    }

    /// <summary>
    /// Unqueued close: passes no client id or department names, never closes locally, and takes no
    /// posting lease here.
    /// </summary>
    public CommercialRegisterClose FreezeCommercialClose(
        Guid operationId,
        Guid registerId,
        long revision,
        int cashier,
        decimal counted) =>
        FreezeCommercialCloseCore(
            operationId,
            registerId,
            revision,
            cashier,
            counted,
            clientId: null,
            names: null,
            closeLocally: false);

    /// <summary>
    /// Queued close for a paired station. It needs a valid client identity and department names.
    /// </summary>
    public CommercialRegisterClose FreezeQueuedCommercialClose(
        Guid operationId,
        Guid registerId,
        long revision,
        int cashier,
        decimal counted,
        string clientId,
        CloseoutDepartmentNames names,
        bool closeLocally = false)
    {
        // The identity is checked before the lease is acquired, so a bad identity never takes the
        // lease.
        if (!CommercialCloseoutQueueRules.IsIdentity(clientId))
        {
            throw new ArgumentException(
                "A paired station identity is required.");
        }
        // The lease is held until the core call returns or throws. The null check on names comes
        // after acquisition, so a null names still releases the lease through using.
        using var lease = AcquirePostingLease();
        ArgumentNullException.ThrowIfNull(names);
        return FreezeCommercialCloseCore(
            operationId,
            registerId,
            revision,
            cashier,
            counted,
            clientId,
            names,
            closeLocally);
    }
}
