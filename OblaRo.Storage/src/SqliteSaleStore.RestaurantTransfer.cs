using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal,
    ICatalogItemJournal,
    ICommercialCloseoutOutbox,
    ICommercialRegisterJournal,
    ISaleArchiveStore,
    ISaleStore,
    ISuspendedSaleStore,
    IRegisterJournalReader,
    ICompletedSaleReader,
    ISaleAuditReader,
    ISaleFinalizationReader,
    INamedOrderStore,
    ILocalCashOutStore,
    ILocalReceiptReturnStore,
    IPracticeRegisterStore,
    ICommercialDeferredCloses,
    ICommercialDeferredDetails,
    ICommercialSaleJournal,
    ICommercialDeferredReceipts,
    IEwicHistoryReader,
    IKioskDailyOrderNumbers,
    INamedKitchenOrderStore,
    ILegacyNamedOrderStore,
    IOriginalSuspensionStore,
    IPaidOutJournal,
    ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader,
    IReceiptDocumentStore,
    ICommercialRecoveryJournal,
    IRestaurantSaleStore,
    IRestaurantGuestPaymentStore,
    IRestaurantGuestSelectionStore,
    IRestaurantSplitStore,
    ICommercialSaleOutbox
{
    public SaleSnapshot TransferRestaurantItems(
        SaleSnapshot previous,
        RestaurantSplitSelection selection,
        RestaurantSplitDestination destination)
    {
        // A selection with no check, line or guest means a quick sale is being attached to a
        // guest. That path uses its own validation.
        if (selection.Check is null && selection.LineId is null && selection.Guest is null)
            return AddQuickSaleToRestaurantGuest(previous, destination);
        RestaurantRules.RequireEditable(previous);
        // Exactly one of a line or a guest group must be chosen. Guest numbers must lie in 0..99,
        // and this rule also applies to the destination guest.
        if ((selection.LineId is null) == (selection.Guest is null) ||
            selection.Guest is < 0 or > 99 || destination.Guest is < 0 or > 99)
            throw new ArgumentException("Select a product or one Host/Guest group.");
        // Exactly one destination kind is allowed: the current check, an existing check or a new
        // table. For example, Current plus Check counts 2 and is rejected.
        int movements = (destination.Current ? 1 : 0) +
            (destination.Check is null ? 0 : 1) + (destination.NewTable is null ? 0 : 1);
        if (movements != 1) throw new ArgumentException("Choose one destination check.");
        string? name = string.IsNullOrWhiteSpace(destination.Name)
            ? null : RestaurantRules.Name(destination.Name, "check");
        // A name is only accepted when a new table check is being created.
        if (name is not null && destination.NewTable is null)
            throw new ArgumentException("A name is only needed for a new check.");
        // The move itself is SplitRestaurantGuest's (SqliteSaleStore.RestaurantSplit.cs), written for the
        // current check model; the transfer below is kept from an earlier model and not built.
        return SaveRestaurantCursor(previous, SplitRestaurantGuest(previous.Header.Station, previous, selection, destination, name));
#if LEGACY_RESTAURANT_TRANSFER
        return ChangeRestaurantMetadata(previous, "restaurant-transfer",
            JsonSerializer.Serialize(new { selection, destination }),
            (db, tx) => {
                SaleSnapshot? otherPrevious = destination.Check is null ? null : ReadActive(db, tx,
                    destination.Check.Value.ToString());
                if (destination.Check is not null)
                    RestaurantRules.RequireTransferPeer(previous, otherPrevious);
                Guid[] moved = selection.LineId is { } id
                    ? [id]
                    : RestaurantRules.Group(previous, selection.Guest!.Value).Select(x => x.LineId).ToArray();
                string? destinationSale = destination.Check?.ToString();
                if (destination.NewTable is not null) {
                    destinationSale = CreateRestaurantCheck(db, tx, previous, name,
                        destination.NewTable.Value, null, false);
                    // A newly created check is queued for sync at once, so it is delivered even if
                    // no lines end up moving.
                    EnqueueSyncOrder(db, tx, "Sale", Guid.Parse(destinationSale));
                } else if (destination.Current && destination.Guest is null)
                    return previous;
                else if (destination.Current) {
                    destinationSale = previous.Header.SaleId.ToString();
                    // Moving within the current check keeps only lines that RestaurantRules counts
                    // as unassigned, including lines in transit. An empty result returns the check
                    // unchanged.
                    moved = RestaurantRules.UnassignedIncludingTransit(previous, moved).ToArray();
                }
                if (moved.Length == 0) return previous;
                // A new table has no stored row yet, so its starting snapshot is built in memory.
                // It copies operator, admin, station, language, service date and void state from
                // the source, with no lines.
                SaleSnapshot destinationPrevious = destination.NewTable is null
                    ? ReadActive(db, tx, destinationSale!)
                    : new(new SaleHeader(Guid.Parse(destinationSale!), null,
                        StructuralClone(previous.Header.Operator)) {
                        Admin = StructuralClone(previous.Header.Admin), Station = previous.Header.Station,
                        Status = "Open", Lang = previous.Header.Lang, RestaurantServiceDate = previous.Header.RestaurantServiceDate,
                        RestaurantVoid = previous.Header.RestaurantVoid
                    }, []);
                if (destinationPrevious.Header.Status != "Open" || destinationPrevious.Header.CompletedAt is not null)
                    throw new InvalidOperationException("The target restaurant check is paid.");
                if (otherPrevious is not null && (
                    otherPrevious.Header.Station != previous.Header.Station ||
                    otherPrevious.Header.RestaurantServiceDate != previous.Header.RestaurantServiceDate ||
                    otherPrevious.Header.RestaurantVoid != previous.Header.RestaurantVoid))
                    throw new ArgumentException("Restaurant checks belong to different shifts.");
                // The Host check compares the given guest to the destination check's Host. It
                // assumes the peer's Restaurant header is present.
                if (destination.Guest is not null && otherPrevious is not null &&
                    otherPrevious.Header.Restaurant!.Host != destination.Guest.Value)
                    throw new ArgumentException("Checks in one table use one Host.");
                foreach (DetailLine line in previous.Lines)
                    if (moved.Contains(line.LineId)) RestaurantRules.RequireMovableLine(previous, line);
                // A destination that already has Later or Now finalization accepts only lines of
                // that same finalization.
                if (destinationPrevious.Header.Restaurant is { Finalization: not RestaurantFinalization.None } &&
                    moved.Any(lineId => RestaurantRules.FinalizationForLine(previous, lineId) !=
                        destinationPrevious.Header.Restaurant.Finalization))
                    throw new ArgumentException("Move Later and Now lines separately.");
                if (otherPrevious is not null)
                    foreach (DetailLine line in otherPrevious.Lines) RestaurantRules.RequireMovableLine(otherPrevious, line);
                ArchiveAbuseProof(db, tx, "Restaurant transfer", moved[0], $"{previous.Header.SaleId}:{moved.Length}");
                // Exactly one operation row for this order's "change-guest" key must exist. The
                // update re-marks it ("suggested", or "closed" once a split exists), and any other
                // count aborts the whole transfer.
                using (SqliteCommand revert = Command(db, tx,
                    "UPDATE restaurant_operation SET lines=$value WHERE operation_key=$key",
                    ("$value", previous.Header.RestaurantSplit is null ? "suggested" : "closed"),
                    ("$key", OrderOperationKey(previous, "change-guest"))))
                    if (revert.ExecuteNonQuery() != 1)
                        throw new OblaRo.Core.SaleConflictException("Another revertible restaurant change is already active.");
                // Moved lines take the destination's next revision while still stored under the
                // source sale_id. The header_revision guard makes a line changed since the source
                // was read fail with a conflict instead of moving silently.
                using (SqliteCommand update = Command(db, tx,
                    "UPDATE sale_detail SET header_revision=$next WHERE sale_id=$sale AND line_id=$line AND header_revision=$revision AND (state=0 AND num_lin=0)"))
                    foreach (Guid line in moved) {
                        update.Parameters.Clear();
                        update.Parameters.AddWithValue("$next", destinationPrevious.Header.Revision + 1);
                        update.Parameters.AddWithValue("$sale", previous.Header.SaleId.ToString());
                        update.Parameters.AddWithValue("$line", line.ToString());
                        update.Parameters.AddWithValue("$revision", previous.Header.Revision);
                        if (update.ExecuteNonQuery() != 1)
                            throw new OblaRo.Core.SaleConflictException("A restaurant line changed before Revert; refresh and try again.");
                    }
                // Destination lines are re-sorted by Created so moved lines land in their original
                // time order among the target's own lines.
                ApplySnapshot(db, tx, destinationPrevious, destinationPrevious with {
                    Lines = destinationPrevious.Lines.Concat(previous.Lines.Where(x => moved.Contains(x.LineId)))
                        .OrderBy(x => x.Created).ToArray(), Header = destinationPrevious.Header with { Revision = destinationPrevious.Header.Revision + 1 }
                });
                SaleSnapshot remaining = previous with { Lines = [.. previous.Lines.Where(x => !moved.Contains(x.LineId))],
                    Header = previous.Header with { Revision = previous.Header.Revision + 1 } };
                // A source check left with no lines is completed with writeFinal false when it
                // qualifies for retirement. Otherwise it is saved empty at the next revision.
                if (remaining.Lines.Count == 0) {
                    if (EmptyRestaurantCheckCanBeRetired(remaining))
                        CompleteSale(db, tx, CompletedSale(remaining, false), writeFinal: false,
                            operationKey: OrderOperationKey(remaining, "restaurant-check-merge"),
                            finalizationOptions: new("restaurant-empty"),
                            recoveryOptions: new("empty-check"));
                    else ApplySnapshot(db, tx, previous, remaining);
                }
                else ApplySnapshot(db, tx, previous, remaining);
                OutboxRecoveryProof(db, tx);
                // The result holds only the moved lines, in selection order, with the source's
                // next revision. Single throws if a moved id is absent from the source lines.
                return previous with { Lines = moved.Select(x => previous.Lines.Single(y => y.LineId == x)).ToArray(),
                    Header = previous.Header with { Revision = previous.Header.Revision + 1 } };
            });
#endif
    }

    SaleSnapshot AddQuickSaleToRestaurantGuest(SaleSnapshot previous, RestaurantSplitDestination destination)
    {
        RestaurantRules.RequireSplittable(previous);
        // A quick sale needs a guest in 0..99 and exactly one of an existing check or a new table.
        // It must not target the current check or carry a name.
        if (destination.Current || destination.Guest is not { } guest ||
            guest is < 0 or > 99 ||
            (destination.Check is null) == (destination.NewTable is null) ||
            !string.IsNullOrWhiteSpace(destination.Name))
            throw new ArgumentException("Choose a table and its Host or Guest.");
        // As above: AddQuickSaleToRestaurantTable (SqliteSaleStore.RestaurantSplit.cs) does this move.
        return SaveRestaurantCursor(previous, AddQuickSaleToRestaurantTable(previous.Header.Station, previous, destination, guest));
#if LEGACY_RESTAURANT_TRANSFER
        return ChangeRestaurantMetadata(previous, "restaurant-quick-sale-guest",
            JsonSerializer.Serialize(destination), (db, tx) => {
                // With no existing check, the target is loaded with a null id and returned after
                // the new check is created. Only the existing-check path is matched against
                // station, shift and Host.
                SaleSnapshot target = LoadForMetadataChange(db, tx, destination.Check is null ? null : destination.Check.Value.ToString());
                if (destination.Check is null) {
                    string created = CreateRestaurantCheck(db, tx, previous, null,
                        destination.NewTable!.Value, guest, false);
                    EnqueueSyncOrder(db, tx, "Sale", Guid.Parse(created));
                    return target;
                }
                if (target.Header.Station != previous.Header.Station ||
                    target.Header.RestaurantServiceDate != previous.Header.RestaurantServiceDate ||
                    target.Header.RestaurantVoid != previous.Header.RestaurantVoid ||
                    target.Header.Status != "Open" || target.Header.CompletedAt is not null ||
                    target.Header.Restaurant?.Host is not { } existingHost || existingHost != guest)
                    throw new ArgumentException("Use an open same-table check with this Guest's Host.");
                return target;
            });
#endif
    }

    public SaleSnapshot FinishRestaurantSplit(SaleSnapshot previous)
    {
        if (previous.Header.Status != "Open" || previous.Header.CompletedAt is not null)
            throw new SaleConflictException("Finish the active payment before changing split checks.");
        string key = OrderOperationKey(previous, "restaurant-finish-split");
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        using (SqliteCommand command = Command(db, tx,
            "SELECT arguments,request_payload,current_sale_id FROM restaurant_operation WHERE operation_key=$key",
            ("$key", key)))
        using (SqliteDataReader row = command.ExecuteReader())
            if (row.Read()) {
                // A replay with the same key succeeds only if the first call stored empty
                // arguments and an identical snapshot. It then returns the check recorded then, so
                // repeating a finish does not retire checks twice.
                if (row.GetString(0).Length != 0 || !SameSnapshot(row.GetString(1), previous))
                    throw new SaleConflictException("This split completion already has different original contents.");
                string currentId = row.GetString(2);
                // The reader is closed before ReadActive runs another command on the same
                // connection.
                row.Close();
                SaleSnapshot resolved = ReadActive(db, tx, currentId);
                tx.Commit();
                return resolved;
            }

        VerifyOrderSource(db, tx, previous);
        if (previous.Header.Order is not null) RequireOrderOwner(db, tx, previous);
        var candidates = new List<(string SaleId, long Version, SaleSnapshot Snapshot)>();
        var deferred = new List<(string SaleId, Exception Error)>();
        using (SqliteCommand command = Command(db, tx, """
            SELECT order_id,version,payload,summary FROM named_order
            WHERE station=$station AND state='Saved' ORDER BY order_id
            """, ("$station", previous.Header.Station)))
        using (SqliteDataReader row = command.ExecuteReader())
            while (row.Read()) {
                try {
                    var saved = JsonSerializer.Deserialize<SaleSnapshot>(row.GetString(2))!;
                    var projection = JsonSerializer.Deserialize<NamedOrderSummary>(row.GetString(3))!;
                    // A saved order is only a retirement candidate when payload, summary and row
                    // agree on id, version and station. Any mismatch is deferred to review rather
                    // than cancelled.
                    if (saved?.Header?.Order is not { } owner
                        || projection is null || owner.Id == Guid.Empty || owner.Version < 1
                        || saved.Header.Station != previous.Header.Station
                        || projection.Station != previous.Header.Station
                        || row.GetString(0) != owner.Id.ToString()
                        || owner.Version != row.GetInt64(1)
                        || projection.Order != owner)
                        deferred.Add((row.GetString(0), new InvalidDataException("The saved empty-check identity could not be verified.")));
                    else if (CanRetireEmptyRestaurantCheck(saved))
                        candidates.Add((row.GetString(0), row.GetInt64(1), saved));
                } catch (Exception error) when (error is JsonException or InvalidDataException or NotSupportedException)
                { deferred.Add((row.GetString(0), error)); }
            }
        bool complete = CanRetireEmptyRestaurantCheck(previous);
        IEnumerable<DetailLine> candidateLines = candidates.SelectMany(x => x.Snapshot.Lines);
        IReadOnlyList<DetailLine> combinedLines = complete ? previous.Lines : [];
        Guid[] lineIds = candidateLines.Concat(combinedLines).Select(x => x.LineId).Distinct().ToArray();
        HashSet<Guid> protectedIds;
        // If kitchen-sent ids cannot be read, every line is treated as protected and a review is
        // saved. Nothing already sent is retired on a read failure.
        try { protectedIds = ReadRestaurantKitchenSentLineIds(previous.Header.Station, lineIds).ToHashSet(); }
        catch (Exception error) when (error is JsonException or InvalidDataException or NotSupportedException) {
            protectedIds = [.. lineIds];
            SavePaidWorkReview(db, tx, "Restaurant empty-check review", key,
                previous.Header.SaleId.ToString(), error);
        }
        // A saved check is cancelled only if none of its lines were sent to the kitchen. The
        // current check completes only under the same condition.
        var cancels = candidates.Where(x => x.Snapshot.Lines.All(line => !protectedIds.Contains(line.LineId)))
            .ToArray();
        complete &= combinedLines.All(line => !protectedIds.Contains(line.LineId));
        foreach (var item in deferred) SavePaidWorkReview(db, tx, "Restaurant empty-check review",
            key, item.SaleId, item.Error);
        // The version and state guard makes a saved check changed after it was read abort the
        // whole transaction.
        foreach (var cancel in cancels)
            if (Execute(db, tx, """
                UPDATE named_order SET state='Cancelled',owner_sale_id=NULL
                WHERE station=$station AND order_id=$id AND version=$version AND state='Saved'
                """, ("$station", previous.Header.Station), ("$id", cancel.SaleId),
                ("$version", cancel.Version)) != 1)
                throw new SaleConflictException("An empty check changed before split completion.");
        SaleSnapshot successor;
        if (complete) {
            if (previous.Header.Order is not null)
                PersistOrder(db, tx, previous, NamedOrderRules.Summary(previous, DateTimeOffset.UtcNow), "Cancelled");
            successor = EmptyOrderCursor(db, tx, previous);
        } else {
            successor = previous with { Header = previous.Header with { Revision = previous.Header.Revision + 1 } };
            ApplySnapshot(db, tx, previous, successor);
        }
        // The key is recorded with empty arguments so later replays match the check in this
        // transaction and return its successor.
        Execute(db, tx, """
            INSERT INTO restaurant_operation(operation_key,arguments,request_payload,current_sale_id)
            VALUES($key,'',$request,$current)
            """, ("$key", key), ("$request", JsonSerializer.Serialize(previous)),
            ("$current", successor.Header.SaleId.ToString()));
        tx.Commit();
        return successor;
    }

    static bool CanRetireEmptyRestaurantCheck(SaleSnapshot snapshot)
    {
        // Retirement needs an open, unsplit check with no loyalty, no tip and unique non-empty
        // line ids. Every line must have Borrador 1 and all zero amounts. Empty Lines qualifies if
        // the editable check passes.
        if (snapshot.Header is null || snapshot.Lines is null || snapshot.Header.Restaurant is null ||
            snapshot.Header.Status != "Open" || snapshot.Header.CompletedAt is not null ||
            snapshot.Header.RestaurantSplit is not null || snapshot.Header.Loyalty is not null ||
            snapshot.Header.OrderTip != 0 || snapshot.Lines.Select(x => x.LineId).Distinct().Count() != snapshot.Lines.Count ||
            snapshot.Lines.Any(x => x.LineId == Guid.Empty || x.Borrador != 1 ||
                x.Priceext != 0 || x.Vpriceext != 0 || x.Aplvalue != 0 || x.Aplcant != 0))
            return false;
        // Editability failures count as "cannot retire" instead of being raised.
        try {
            RestaurantRules.RequireEditable(snapshot);
            return true;
        } catch (Exception error) when (error is InvalidOperationException or ArgumentException or InvalidDataException)
        { return false; }
    }

    /// <summary>
    /// An Acknowledged delivery that has omissions reports as ProcessedWithOmissions. Other states use
    /// their enum name.
    /// </summary>
    static string QueueSummaryState(int state, bool omissions) =>
        (CloseoutDeliveryState)state == CloseoutDeliveryState.Acknowledged && omissions
            ? "ProcessedWithOmissions" : ((CloseoutDeliveryState)state).ToString();

    static void InitializeSaleOutbox(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_sale_route (
          sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_intent(sale_id),client_id TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS commercial_sale_outbox (
          sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),client_id TEXT NOT NULL,
          target_id TEXT NOT NULL,payload_hash TEXT NOT NULL,number TEXT NOT NULL,state INTEGER NOT NULL,
          revision INTEGER NOT NULL,attempts INTEGER NOT NULL,created_at TEXT NOT NULL,updated_at TEXT NOT NULL,
          acknowledgement TEXT,error_code TEXT NOT NULL DEFAULT '',error_table TEXT NOT NULL DEFAULT '',
          error_field TEXT NOT NULL DEFAULT '',error_stage TEXT NOT NULL DEFAULT '');
        CREATE INDEX IF NOT EXISTS commercial_sale_outbox_pending ON commercial_sale_outbox(state);
        CREATE INDEX IF NOT EXISTS commercial_sale_outbox_open ON commercial_sale_outbox(state) WHERE state NOT IN (2,4);
        """);

    static void FreezeSaleDelivery(SqliteConnection db, SqliteTransaction tx, CommercialSalePosting posting)
    {
        string? client = Scalar(db, tx, "SELECT client_id FROM commercial_sale_route WHERE sale_id=$id",
            ("$id", posting.SaleId.ToString())) as string;
        // A sale with no routed client is saved as a deferred receipt and not queued.
        if (client is null) { SaveDeferredReceipt(db, tx, posting); return; }
        EnqueueSyncOrder(db, tx, "Sale", posting.SaleId);
        CommercialSaleEnvelope envelope = CommercialSaleQueueRules.Create(posting, client);
        // New entries start at state 0, revision 1 and zero attempts. The sale_id primary key
        // rejects a second queue entry for the same sale.
        Execute(db, tx, """
            INSERT INTO commercial_sale_outbox(sale_id,client_id,target_id,payload_hash,number,state,revision,attempts,created_at,updated_at)
            VALUES($id,$client,$target,$hash,$number,0,1,0,$at,$at)
            """, ("$id", posting.SaleId.ToString()), ("$client", client),
            ("$target", envelope.TargetId), ("$hash", envelope.PayloadHash),
            ("$number", posting.Receipt.Invoice), ("$at", DateTimeOffset.UtcNow.ToString("O")));
    }

    public IDisposable AcquireSaleDeliveryLease()
    {
        // The lease is an exclusive lock file beside the database. A second holder fails to open
        // it until the stream is disposed.
        string database = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
        return new FileStream(database + ".sale-delivery.lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    public bool IsCommercialSaleQueued(Guid id)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        CommercialSaleDelivery? result = ReadSaleDelivery(db, tx, id);
        tx.Commit();
        return result is not null;
    }

    public CommercialSaleDelivery? ReadSaleDelivery(Guid id)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        CommercialSaleDelivery? result = ReadSaleDelivery(db, tx, id);
        tx.Commit();
        return result;
    }

    static CommercialSaleDelivery? ReadSaleDelivery(
        SqliteConnection db, SqliteTransaction tx, Guid id)
    {
        string client, target, hash;
        CloseoutDeliveryState state;
        long version;
        int attempts;
        CommercialSaleAcknowledgement? acknowledgement;
        using (SqliteCommand command = Command(db, tx,
            """
            SELECT client_id,target_id,payload_hash,state,revision,attempts,acknowledgement
            FROM commercial_sale_outbox WHERE sale_id=$id
            """, ("$id", id.ToString())))
        using (SqliteDataReader row = command.ExecuteReader())
        {
            if (!row.Read()) return null;
            client = row.GetString(0); target = row.GetString(1); hash = row.GetString(2);
            state = (CloseoutDeliveryState)row.GetInt32(3);
            version = row.GetInt64(4); attempts = row.GetInt32(5);
            acknowledgement = row.IsDBNull(6) ? null
                : JsonSerializer.Deserialize<CommercialSaleAcknowledgement>(row.GetString(6));
            // The reader is closed before ReadPosting reuses the connection.
            row.Close();
            CommercialSalePosting posting = ReadPosting(db, tx, id)
                ?? throw new InvalidDataException("The queued sale is missing.");
            CommercialSaleEnvelope envelope = CommercialSaleQueueRules.Create(posting, client);
            // The stored target and hash must match an envelope rebuilt from the current posting.
            // An acknowledgement must exist exactly when the state is Acknowledged or Ignored, and
            // Ignored exactly when the outcome is Ignored. The posting counts as Completed only when
            // Acknowledged. Any drift raises InvalidDataException.
            if (target != envelope.TargetId || hash != envelope.PayloadHash ||
                !Enum.IsDefined(state) || version < 1 || attempts < 0 ||
                acknowledgement is null != (state is not (CloseoutDeliveryState.Acknowledged or
                    CloseoutDeliveryState.Ignored)) ||
                acknowledgement is not null && (state == CloseoutDeliveryState.Ignored) !=
                    (acknowledgement.Outcome == SyncOperationOutcome.Ignored) ||
                posting.State != (state == CloseoutDeliveryState.Acknowledged
                    ? SalePostingState.Completed : SalePostingState.Ready))
                throw new InvalidDataException("The sale queue metadata changed.");
            if (acknowledgement is not null)
                CommercialSaleQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
            return new(envelope, state, version, attempts, acknowledgement);
        }
    }

    public IReadOnlyList<CommercialSaleDelivery> ReadPendingSaleDeliveries(
        int maximum = 10)
    {
        // Batches are limited to 1..100 entries.
        if (maximum is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction(deferred: true);
        // The null-forgiving operator assumes every pending Sale sync entry has an outbox row.
        CommercialSaleDelivery[] result = PendingSyncOrder(db, tx, "Sale", maximum)
            .Select(id => ReadSaleDelivery(db, tx, id)!).ToArray();
        tx.Commit();
        return result;
    }

    public CommercialSaleDelivery MarkSaleSending(Guid id, long revision)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        CommercialSaleDelivery delivery = ReadSaleDelivery(db, tx, id)
            ?? throw new SaleConflictException("The queued sale is missing.");
        // Only Pending or Sending entries at the expected revision may be marked. Sending is
        // allowed again so an interrupted send can be retried.
        if (delivery.Revision != revision ||
            delivery.State is not (CloseoutDeliveryState.Ready or CloseoutDeliveryState.Sending))
            throw new SaleConflictException("The sale delivery changed or requires review.");
        // Each mark bumps the revision and attempt count and clears the previous error fields. The
        // returned copy mirrors the stored row.
        Execute(db, tx, """
            UPDATE commercial_sale_outbox SET state=1,revision=revision+1,attempts=attempts+1,
              updated_at=$at,error_code='',error_table='',error_field='',error_stage=''
            WHERE sale_id=$id
            """, ("$id", id.ToString()), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        tx.Commit();
        return delivery with { State = CloseoutDeliveryState.Sending,
            Revision = revision + 1, Attempts = delivery.Attempts + 1 };
    }
}
