/*
 * Stores commercial sale postings in SQLite, moves them through their commit states, checks that a
 * paid commercial sale has been handed off, and serves a paged receipt browser over the ticket
 * table. Posting steps read the saved row, compare its fingerprint with the caller's copy, and
 * update only when the stored revision and state still match, so two writers cannot both advance
 * one posting. The receipt browser builds one SQL filter and uses it for the count, for the page
 * query and for the JALRERA consolidation scan, so all three see the same rows. Stored payloads
 * are checked against their columns and hashes before use, and a mismatch raises an exception.
 */
using System.Buffers;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Returns every posting for the target that is not Completed and has no commercial_sale_outbox
    /// row in state 4, oldest rowid first. The deferred transaction keeps all rows read from one
    /// consistent database state.
    /// </summary>
    public IReadOnlyList<CommercialSalePosting> ReadPendingPostings(string targetId)
    {
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction(true);
        using SqliteCommand command = Command(db, tx,
            "SELECT sale_id,target_id,state,revision,payload,payload_hash FROM commercial_sale_posting WHERE target_id=$target AND state<>$done " +
            "AND NOT EXISTS(SELECT 1 FROM commercial_sale_outbox q WHERE q.sale_id=commercial_sale_posting.sale_id AND q.state=4) ORDER BY rowid",
            ("$target", targetId), ("$done", (int)SalePostingState.Completed));
        // An empty list is returned when nothing matches; any row that fails decoding throws and
        // aborts the whole read.
        List<CommercialSalePosting> items = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
            items.Add(DecodePosting(Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt32(2), reader.GetInt64(3),
                reader.GetString(4), reader.GetString(5)));
        tx.Commit();
        return items.AsReadOnly();
    }

    /// <summary>
    /// Decodes a stored posting and checks that its JSON agrees with its own columns: sale id,
    /// target, state, revision and content hash. A row edited outside this code fails here instead
    /// of being posted.
    /// </summary>
    private static CommercialSalePosting DecodePosting(Guid id, string target, int state, long revision, string payload, string hash)
    {
        // A payload of JSON null deserializes to null, which is rejected the same way as malformed
        // JSON.
        CommercialSalePosting item = JsonSerializer.Deserialize<CommercialSalePosting>(payload) ?? throw new InvalidDataException("Invalid commercial posting.");
        if (!Enum.IsDefined(item.State) || item.SaleId != id || item.Receipt.TargetId != target || (int)item.State != state || item.Revision != revision || ContentHash(payload) != hash)
            throw new InvalidDataException("The commercial posting metadata or saved contents changed.");
        return item;
    }

    /// <summary>
    /// The main part moves Ready to MainCommitStarted; any other part moves MainCommitted to
    /// DetailCommitStarted, so the owner must be committed before the other part can start.
    /// </summary>
    public CommercialSalePosting StartCommit(CommercialSalePosting current, SalePostingPart part)
        => TransitionPosting(current, part == SalePostingPart.Main ? SalePostingState.Ready : SalePostingState.MainCommitted,
            part == SalePostingPart.Main ? SalePostingState.MainCommitStarted : SalePostingState.DetailCommitStarted);

    /// <summary>
    /// Confirming mirrors StartCommit: the main part goes from MainCommitStarted to MainCommitted, and
    /// any other part from DetailCommitStarted to Completed, the only step that reaches Completed.
    /// </summary>
    public CommercialSalePosting ConfirmCommit(CommercialSalePosting current, SalePostingPart part)
        => TransitionPosting(current, part == SalePostingPart.Main ? SalePostingState.MainCommitStarted : SalePostingState.DetailCommitStarted,
            part == SalePostingPart.Main ? SalePostingState.MainCommitted : SalePostingState.Completed);

    /// <summary>
    /// Rejects a caller copy in the wrong state before opening a connection; the inner overload
    /// checks the stored row again inside the write transaction.
    /// </summary>
    private CommercialSalePosting TransitionPosting(CommercialSalePosting previous, SalePostingState expected, SalePostingState state)
    {
        if (previous.State != expected) throw new SaleConflictException("The receipt is not ready for this posting step.");
        using SqliteConnection db = Open();
        using SqliteTransaction tx = db.BeginTransaction();
        // The transition and its checks run in one transaction, so nothing is saved when any check
        // or the update fails.
        CommercialSalePosting result = TransitionPosting(db, tx, previous, expected, state);
        tx.Commit();
        return result;
    }

    private static CommercialSalePosting TransitionPosting(SqliteConnection db, SqliteTransaction tx, CommercialSalePosting previous,
        SalePostingState expected, SalePostingState state)
    {
        // Loads the saved posting so it can be compared with the caller's copy, not just trusted.
        CommercialSalePosting saved = ReadPosting(db, tx, previous.SaleId) ?? throw new SaleConflictException("The commercial receipt is missing.");
        // Sales that have a delivery record are refused on this route.
        if (ReadSaleDelivery(db, tx, previous.SaleId) is not null)
            throw new SaleConflictException("This sale belongs to SClient. Its direct posting route cannot be used.");
        // Equal fingerprints mean the caller worked from the same contents that are stored; any
        // difference means another writer moved the posting first.
        if (previous.State != expected || CommercialSaleRules.Fingerprint(saved) != CommercialSaleRules.Fingerprint(previous))
            throw new SaleConflictException("Another operation changed the receipt posting state.");
        // Each step adds one to the revision, for example from 4 to 5; checked arithmetic throws
        // OverflowException instead of wrapping at long.MaxValue.
        CommercialSalePosting next = previous with { State = state, Revision = checked(previous.Revision + 1) };
        // The update matches only the old revision and expected state, so when a concurrent step
        // has already saved, zero rows change and a conflict is raised.
        if (Execute(db, tx, "UPDATE commercial_sale_posting SET state=$state,revision=$revision,payload=$payload,payload_hash=$hash WHERE sale_id=$sale AND revision=$previous AND state=$expected",
                ("$state", (int)state), ("$revision", next.Revision), ("$payload", JsonSerializer.Serialize(next)),
                ("$hash", CommercialSaleRules.Fingerprint(next)), ("$sale", next.SaleId.ToString()), ("$previous", previous.Revision), ("$expected", (int)expected)) != 1)
            throw new SaleConflictException("The receipt posting changed before saving.");
        return next;
    }

    /// <summary>
    /// Applies when the station is commercial or the sale has a commercial intent row; when neither
    /// row exists there is nothing to check and the method returns.
    /// </summary>
    private static void RequireCommercialPosted(SqliteConnection db, SqliteTransaction tx, SaleSnapshot settled)
    {
        Guid saleId = settled.Header.SaleId;
        if (Scalar(db, tx, "SELECT 1 FROM commercial_station WHERE id=1") is null && Scalar(db, tx, "SELECT 1 FROM commercial_sale_intent WHERE sale_id=$id",
                ("$id", saleId.ToString())) is null)
            return;
        // Compares the settled snapshot with the saved finalization by their serialized JSON, so
        // any field difference counts as a mismatch.
        SaleFinalization finalization = ReadFinalization(db, tx, saleId) ?? throw new SaleConflictException("The paid sale is missing its durable completed snapshot.");
        if (JsonSerializer.Serialize(finalization.Snapshot) != JsonSerializer.Serialize(settled))
            throw new SaleConflictException("The receipt differs from its saved completed transaction.");
        CommercialSaleRules.ValidateFinancialEvidence(finalization);
        // Declared outside the try block so the review record can still get the receipt when a
        // later step fails; it stays null when the receipt read itself failed.
        CommercialReceipt? intent = null;
        try
        {
            intent = ReadCommercialReceipt(db, tx, saleId) ?? throw new InvalidDataException(
                "The paid sale is missing its original commercial receipt identity.");
            CommercialSaleRules.ValidateReceipt(finalization.Snapshot.Header, intent);
            CommercialSalePosting posting = ReadPosting(db, tx, saleId) ?? throw new InvalidDataException("The paid receipt is missing its posting record.");
            // Only errors that IsHandoffMetadataFailure accepts are turned into a review record in
            // the same transaction; any other error goes to the caller.
            EnsurePaidReceiptHandoff(db, tx, posting, finalization, intent);
        }
        catch (Exception error) when (IsHandoffMetadataFailure(error))
        {
            SavePaidHandoffReview(db, tx, finalization, intent, error);
        }
    }

    /// <summary>Filters the canonical receipt documents without treating estimated transaction
    /// totals as fiscal evidence. Invoice requests that belong to the same immutable store
    /// connection as the local station sequence may omit its station prefix.</summary>
    public ReceiptBrowserPage ReadReceiptBrowser(int station, string targetId, string invoice, int page, DateOnly? date = null,
        decimal? amount = null, ReceiptDocumentKind? kind = null)
        => ReadReceiptBrowser(station, targetId, invoice, page, date, amount, kind, false);

    /// <summary>
    /// Validates every filter, builds one shared WHERE clause, counts the matching rows, then
    /// returns a page of at most 10 documents, newest first.
    /// </summary>
    public ReceiptBrowserPage ReadReceiptBrowser(int station, string targetId, string invoice, int page, DateOnly? date,
        decimal? amount, ReceiptDocumentKind? kind, bool consolidatePaidJalreraResponses)
    {
        // Stations run from 1 to 99 to match the two-digit invoice prefix.
        if (station is < 1 or > 99 || page < 0) throw new ArgumentException("Invalid receipt station or page.");
        // An empty target selects documents without a store connection; any other target must be
        // exactly 64 hex digits.
        if (targetId is null || (targetId.Length != 0 && (targetId.Length != 64 || targetId.Any(c => !Uri.IsHexDigit(c)))))
            throw new ArgumentException("Invalid receipt store connection.", nameof(targetId));
        if (kind is not (null or ReceiptDocumentKind.Sale or ReceiptDocumentKind.Cancellation or ReceiptDocumentKind.AccountPayment or ReceiptDocumentKind.JalreraResponse))
            throw new ArgumentException("Select a sale or cancellation receipt type.", nameof(kind));
        // The amount must already have at most two decimals: 12.345 rounds to 12.35 and is
        // rejected. The range limits are long.MinValue and long.MaxValue divided by 100, so the
        // cent conversion below cannot overflow.
        if (amount is { } exact && exact != decimal.Round(exact, 2, MidpointRounding.AwayFromZero)
            || amount is < -92233720368547758.08m or > 92233720368547758.07m)
            throw new ArgumentException("Enter an exact receipt amount with at most two decimal places.", nameof(amount));
        // DateOnly.MaxValue is refused because the filter needs the following day as its exclusive
        // upper bound.
        if (date == DateOnly.MaxValue) throw new ArgumentException("The receipt date must allow a complete day.", nameof(date));
        string exactInvoice = ReceiptBrowserInvoice(station, invoice);
        List<(string, object?)> parameters =
        [
            ("$station", station), ("$target", targetId),
            ("$sale", (int)ReceiptDocumentKind.Sale), ("$cancellation", (int)ReceiptDocumentKind.Cancellation),
            ("$account", (int)ReceiptDocumentKind.AccountPayment),
            ("$jalrera", (int)ReceiptDocumentKind.JalreraResponse)
        ];
        // With a store target, cancellations saved with an empty target are also shown, so those
        // receipts stay visible for the station.
        string filter = "station=$station AND " + (targetId.Length == 0 ? "target_id=$target"
            : "(target_id=$target OR (target_id='' AND typedoc=$cancellation))")
            + " AND typedoc IN ($sale,$cancellation,$account,$jalrera)";
        if (exactInvoice.Length > 0)
        {
            filter += " AND numfac=$invoice";
            parameters.Add(("$invoice", exactInvoice));
        }
        if (date is { } day)
        {
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // The chosen local calendar day becomes a half-open UTC tick range from its local
            // midnight to the next local midnight, so a day that gains or loses an hour at a clock
            // change is still covered exactly.
            DateTime minimum = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(TimeOnly.MinValue), zone);
            DateOnly tomorrow = day.AddDays(1);
            DateTime maximum = TimeZoneInfo.ConvertTimeToUtc(tomorrow.ToDateTime(TimeOnly.MinValue), zone);
            filter += " AND created_ticks>=$from AND created_ticks<$until";
            parameters.Add(("$from", minimum.Ticks));
            parameters.Add(("$until", maximum.Ticks));
        }
        if (amount is { } money)
        {
            filter += " AND total_cents=$amount";
            // Stored totals are whole cents, so 12.35 is matched as 1235.
            parameters.Add(("$amount", checked((long)(money * 100))));
        }
        if (kind is { } selected)
        {
            filter += " AND typedoc=$kind";
            parameters.Add(("$kind", (int)selected));
        }
        using SqliteConnection db = new(new SqliteConnectionStringBuilder(connectionString) { Mode = SqliteOpenMode.ReadOnly }.ToString());
        db.Open();
        using SqliteTransaction tx = db.BeginTransaction(true);
        if (targetId.Length > 0)
        {
            using SqliteCommand identityCommand = Command(db, tx, "SELECT target_id,station FROM commercial_station WHERE id=1");
            using SqliteDataReader identity = identityCommand.ExecuteReader();
            // A non-empty target must match the station identity row exactly, so a journal from
            // another store or station is refused instead of being shown.
            if (!identity.Read() || identity.GetString(0) != targetId || identity.GetInt32(1) != station)
                throw new SaleConflictException("This receipt journal belongs to a different store or station.");
        }
        // Hiding JALRERA responses only applies to the unfiltered list. Asking for JalreraResponse
        // explicitly still shows every response.
        if (consolidatePaidJalreraResponses && kind is null)
        {
            // Returns ids of responses already shown inside their sale receipt; they are passed as
            // one JSON array parameter and removed through json_each.
            IReadOnlyList<string> represented = ReadRepresentedJalreraResponses(db, tx, filter, parameters);
            if (represented.Count > 0)
            {
                filter += " AND document_id NOT IN (SELECT value FROM json_each($representedJalrera))";
                parameters.Add(("$representedJalrera", JsonSerializer.Serialize(represented)));
            }
        }
        // The count runs before the limit and offset parameters are added, so the total covers
        // every page.
        int total = Convert.ToInt32(Scalar(db, tx, "SELECT COUNT(*) FROM ticket WHERE " + filter, [.. parameters]),
            CultureInfo.InvariantCulture);
        parameters.Add(("$limit", 10));
        // The page number is widened to long before multiplying; page 2 skips 20 rows and returns
        // rows 21 to 30.
        parameters.Add(("$offset", page * 10L));
        List<ReceiptDocument> documents = new(10);
        using SqliteCommand command = Command(db, tx,
            "SELECT document_id,sale_id,payment_id,station,cashier,target_id,numfac,typedoc,\r\n"
            + "       created_ticks,total_cents,gticket,payload,payload_hash,entry_removed_at,entry_removal_kind\r\n"
            + "FROM ticket WHERE " + filter + " ORDER BY created_ticks DESC,document_id DESC LIMIT $limit OFFSET $offset",
            [.. parameters]);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) documents.Add(DecodeDocument(reader));
        tx.Commit();
        return new(documents.AsReadOnly(), total, 10);
    }

    /// <summary>Normalizes an operator-entered invoice number to the eight-digit
    /// serial prefixed with this station's two-digit number.</summary>
    private static string ReceiptBrowserInvoice(int station, string invoice)
    {
        // Blank input means no invoice filter; short numbers are zero-padded, so station 3 with
        // "123" becomes "03-00000123".
        ArgumentNullException.ThrowIfNull(invoice);
        string text = invoice.Trim();
        if (text.Length == 0) return "";
        // A ten-digit all-digit entry is first passed through ReceiptReturn.Reference; the result
        // must still pass the prefix and digit checks below.
        if (text.Length == 10 && text.All(char.IsAsciiDigit)) text = ReceiptReturn.Reference(text);
        string prefix = station.ToString("00", CultureInfo.InvariantCulture) + "-";
        // A full number with this station's prefix, such as "03-00000123", has the prefix removed;
        // a prefix for any other station is left in and then fails the digit check.
        if (text.Length == 11 && text.StartsWith(prefix, StringComparison.Ordinal)) text = text[3..];
        if (text.Length is < 1 or > 8 || text.Any(c => !char.IsAsciiDigit(c)))
            throw new ArgumentException("Enter an invoice number with 1 to 8 digits, or its full number for this station with or without the hyphen.", nameof(invoice));
        return prefix + text.PadLeft(8, '0');
    }

    /// <summary>Returns each exact-sale-owner JALRERA response only once and only when the sale's
    /// immutable finalization contains the same approved operation, coding/receipt identity and
    /// payment amount. Responses whose evidence cannot be read are skipped; no representation is inferred.</summary>
    private static IReadOnlyList<string> ReadRepresentedJalreraResponses(SqliteConnection db, SqliteTransaction tx,
        string filter, List<(string, object?)> parameters)
    {
        // Pages through matching JALRERA responses by keyset on sale id then document id, in
        // batches of 128. The owning sale row must also pass the same filter, because unqualified
        // columns inside the EXISTS subquery refer to that inner row.
        List<string> ids = [];
        string affinity = "", responseTie = "";
        // Responses arrive grouped by sale, so the sale receipt and snapshot are loaded once and
        // reused until the sale id changes.
        Guid? loadedSale = null;
        (ReceiptDocument? Receipt, SaleSnapshot? Snapshot) sale = (null, null);
        bool more;
        do
        {
            List<ReceiptDocument> responses = new(128);
            int fetched = 0;
            (string, object?)[] scan = [.. parameters,
                ("$afterSale", affinity), ("$afterDocument", responseTie), ("$batch", 128)];
            using (SqliteCommand command = Command(db, tx, "SELECT response.* FROM ticket AS response WHERE " + filter
                + " AND response.typedoc=$jalrera AND EXISTS(SELECT 1 FROM ticket AS represented_sale WHERE represented_sale.document_id=response.sale_id "
                + "AND represented_sale.typedoc=$sale AND " + filter + ") AND (response.sale_id>$afterSale OR "
                + "(response.sale_id=$afterSale AND response.document_id>$afterDocument)) ORDER BY response.sale_id,response.document_id LIMIT $batch", scan))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // The cursor comes from columns 1 and 0, the sale id and document id of the
                    // ordering, and is set before decoding, so a row that cannot be decoded still
                    // moves the scan forward.
                    fetched++;
                    affinity = reader.GetString(1);
                    responseTie = reader.GetString(0);
                    try { responses.Add(DecodeDocument(reader)); }
                    catch (Exception error) when (ReceiptConsolidationEvidenceUnavailable(error)) { }
                }
            foreach (ReceiptDocument response in responses)
            {
                try
                {
                    if (loadedSale != response.SaleId)
                    {
                        // The cached evidence is cleared first, so if the load throws, later
                        // responses of this sale see no evidence and are not hidden.
                        loadedSale = response.SaleId; sale = (null, null);
                        sale = (ReadDocument(db, tx, "ticket", response.SaleId), ReadFinalization(db, tx, response.SaleId)?.Snapshot);
                    }
                    if (sale.Receipt is { } receipt && sale.Snapshot is { } snapshot
                        && JalreraResponseRepresentedBySale(response, receipt, snapshot)) ids.Add(response.Id.ToString());
                }
                catch (Exception error) when (ReceiptConsolidationEvidenceUnavailable(error)) { }
            }
            // A short batch means the end was reached; a full batch of 128 triggers one more
            // query, which may come back empty.
            more = fetched == 128;
        } while (more);
        return ids;
    }

    /// <summary>
    /// These exception types count as unreadable evidence: the response is skipped, which leaves it
    /// visible in the list.
    /// </summary>
    private static bool ReceiptConsolidationEvidenceUnavailable(Exception error)
        => error is InvalidDataException or JsonException or SaleConflictException or InvalidOperationException or ArgumentException or NullReferenceException;

    /// <summary>True only for an exact, single JALRERA response receipted as part of its owned sale:
    /// the response Sale 3.1 coding/receipt identity and complete approved operation appear in the
    /// last immutable completed finalization and the sale's own total matches the supplied value.
    /// Malformed, incomplete or distinguishable evidence returns false rather than hiding a receipt.</summary>
    private static bool JalreraResponseRepresentedBySale(ReceiptDocument response, ReceiptDocument receipt, SaleSnapshot sale)
    {
        // Structural checks first: a sale receipt owned by its own id with no payment id, one
        // non-removed response for the same sale, and matching station, target, invoice and
        // cashier, with both totals above zero.
        if (response.Kind != ReceiptDocumentKind.JalreraResponse || receipt.Kind != ReceiptDocumentKind.Sale || response.EntryRemoved
            || receipt.EntryRemoved || response.Id == Guid.Empty || response.PaymentId is not { } paymentId
            || receipt.Id != receipt.SaleId || receipt.PaymentId is not null || receipt.SaleId != response.SaleId
            || sale.Header.SaleId != receipt.SaleId || sale.Header.Station != receipt.Station || receipt.Station != response.Station
            || receipt.TargetId != response.TargetId || receipt.Invoice != response.Invoice || receipt.Cashier != sale.Header.Cashier
            || receipt.Total <= 0m || response.Total <= 0m) return false;
        // SingleOrDefault throws when two operations share the payment id; the caller treats that
        // as unavailable evidence, so the response stays visible.
        JalreraPaymentOperation? operation = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == paymentId);
        // The operation must be an approved non-refund with no code-pay on either side, the same
        // invoice, cashier, reference and amount, a detail matching the response id and time, no
        // void, and exactly one active tender of the same kind and amount.
        if (operation is not { State: JalreraPaymentState.Approved, Refund: false } || operation.Response is not { } approved
            || approved.State != JalreraPaymentState.Approved || operation.Terminal.CodePay is not null || approved.CodePay is not null
            || operation.Invoice != receipt.Invoice || operation.Cashier != response.Cashier
            || operation.EcrReference != response.Reference || operation.Amount != response.Total || approved.ApprovedAmount != operation.Amount
            || approved.Detail is not { } detail || detail.Id != response.Id || detail.ReceivedAt != response.CreatedAt
            || (sale.Header.JalreraVoids?.Any(x => x.OriginalPaymentId == paymentId) ?? false)
            || sale.Header.Tenders?.Active.SingleOrDefault(x => x.OperationId == paymentId) is not { } entry
            || entry.Kind != operation.Kind || entry.Amount != approved.ApprovedAmount
            || entry.ExternalInterface is not null) return false;
        // These validations throw on inconsistent sale data instead of returning false; the
        // caller's exception filter turns that into a skip.
        JalreraPayments.ValidateApproval(operation, approved);
        JalreraPayments.ValidateCompleted(sale);
        CompletedSale finalized = CompletedSale.Read(sale);
        // A refund, or a sale whose computed total differs from the receipt total, is never
        // treated as the owner of the response.
        if (finalized.IsRefund || finalized.Totals.Total != receipt.Total) return false;
        // Rebuilds the response receipt from the sale and compares title and text exactly; when no
        // format is saved, a default format with placeholder tax labels is used.
        ReceiptDocument expected = detail.Receipt(sale, operation, receipt.TargetId,
            response.Format ?? new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, ""));
        if (expected.Title != response.Title || expected.Text != response.Text) return false;
        // The saved sale receipt text must also equal a fresh rendering, so a receipt printed from
        // different data never hides its response.
        string expectedText = ReceiptPaper.DisplayText(FoxProSaleReceipt.Format(sale,
            receipt.Format ?? new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, ""),
            receipt.Invoice, receipt.CreatedAt, false, receipt.TargetId.Length == 0));
        return string.Equals(receipt.Text, expectedText, StringComparison.Ordinal);
    }
}
