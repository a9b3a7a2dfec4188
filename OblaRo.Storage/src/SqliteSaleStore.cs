/*
 * Stores customer-account lookups, cached account data and account-payment drafts in SQLite, and
 * queues saved account payments for sending. A lookup is a single pending request row that a
 * worker reads with ReadAccountLookup and answers with SaveAccountLookup, filling the account and
 * settings caches that FindCachedAccounts and ReadCachedAccount read back. ReadCachedAccount
 * subtracts account payments that are still pending from the cached invoices. A payment starts
 * with BeginAccountDraft, which reserves a local receipt number, changes only through
 * SaveAccountDraft, which checks it against the stored draft, and is later queued with
 * QueueExistingAccountPayment. Stored JSON payloads carry a content hash that is checked on every
 * read.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal,
    ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal,
    ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader,
    ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore,
    ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore,
    ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal,
    ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore,
    ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore,
    IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    private readonly string connectionString;
    private readonly string holdSequenceFile;
    /// <summary>
    /// Defines only WITH clauses, so it must be followed by a query over history or scoped. history
    /// merges paid finalizations that carry a restaurant header with audit entries whose Kind is 1,
    /// keeping the OriginalSale table and area; an empty $target keeps every finalization. For the
    /// audit rows, id is the OperationId and both hashes are blank. scoped keeps rows whose area
    /// matches $area, taking the table's current area from restaurant_table when the table exists
    /// and the payload's area otherwise.
    /// </summary>
    private const string RestaurantHistorySql = "WITH history AS (\n  SELECT 'paid' AS state, f.sale_id AS id, f.sale_id, f.completed_ticks AS at,\n    json_extract(f.payload,'$.Snapshot.Header.Restaurant.TableId') AS table_id,\n    json_extract(f.payload,'$.Snapshot.Header.Restaurant.AreaId') AS area_id,\n    f.source_hash, f.payload_hash, f.payload\n  FROM sale_finalization f WHERE f.station=$station\n    AND json_type(f.payload,'$.Snapshot.Header.Restaurant')='object'\n    AND ($target='' OR EXISTS(SELECT 1 FROM commercial_sale_intent i WHERE i.sale_id=f.sale_id AND i.target_id=$target))\n  UNION ALL\n  SELECT 'cancellation', json_extract(a.payload,'$.OperationId'), json_extract(a.payload,'$.SaleId'), a.occurred_ticks,\n    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.TableId'),\n    json_extract(a.payload,'$.OriginalSale.Header.Restaurant.AreaId'), '', '', a.payload\n  FROM sale_audit a WHERE a.station=$station AND json_extract(a.payload,'$.Kind')=1\n    AND json_type(a.payload,'$.OriginalSale.Header.Restaurant')='object'\n), scoped AS (\n  SELECT h.* FROM history h LEFT JOIN restaurant_table t ON t.station=$station AND t.table_id=h.table_id\n  WHERE COALESCE(t.area_id,h.area_id)=$area\n)";
    /// <summary>
    /// Evaluates to 1 only when state is 2, acknowledgement is valid JSON and its Outcome is 2;
    /// every other row, including one with malformed acknowledgement JSON, gives 0.
    /// </summary>
    private const string QueueSummaryOmissionSql = "CASE WHEN state=2 AND json_valid(acknowledgement) THEN CASE WHEN json_extract(acknowledgement,'$.Outcome')=2 THEN 1 ELSE 0 END ELSE 0 END";
    public void RequestAccountLookup(string query, int customer = 0) {
        // The 60-character limit is checked on the untrimmed query, so surrounding spaces count
        // against it.
        if (query.Length > 60 || customer < 0) throw new ArgumentException("Invalid account lookup.");
        using var c = Open();
        // There is only one request row, slot 1. Each call bumps its revision and clears done, so
        // a newer request replaces one that is still being processed.
        Execute(c, null, "INSERT INTO account_lookup VALUES(1,1,$query,$customer,0) ON CONFLICT(slot) DO UPDATE SET revision=revision+1,query=$query,customer=$customer,done=0",
            ("$query", query.Trim().ToUpperInvariant()), ("$customer", customer));
    }
    public AccountLookupRequest? ReadAccountLookup() {
        using var c = Open();
        using var s = Command(c, null, "SELECT revision,query,customer FROM account_lookup WHERE slot=1 AND done=0");
        using SqliteDataReader r = s.ExecuteReader();
        // Returns null once the single request has been marked done, or if none was ever made.
        return r.Read() ? new AccountLookupRequest(r.GetInt64(0), r.GetString(1), r.GetInt32(2)) : null;
    }
    public void SaveAccountLookup(AccountLookupRequest job, IReadOnlyList<CustomerAccount> accounts, AccountPaymentSettings settings) {
        using var c = Open(); using var tx = c.BeginTransaction();
        foreach (CustomerAccount account in accounts) {
            AccountPayments.ValidateAccount(account);
            string payload = JsonSerializer.Serialize(account);
            // $full is 1 only when the lookup named a customer. A name-search result then updates
            // the name and time but keeps a payload that is already complete, and complete never
            // drops from 1 back to 0.
            Execute(c, tx, "INSERT INTO account_cache VALUES($id,$name,$payload,$hash,$full,$at) ON CONFLICT(id) DO UPDATE SET name=$name,payload=CASE WHEN $full=1 OR complete=0 THEN $payload ELSE payload END,hash=CASE WHEN $full=1 OR complete=0 THEN $hash ELSE hash END,complete=MAX(complete,$full),at=$at",
                ("$id", account.CustomerId), ("$name", account.Name.ToUpperInvariant()), ("$payload", payload), ("$hash", ContentHash(payload)), ("$full", job.Customer > 0 ? 1 : 0), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        }
        string json = JsonSerializer.Serialize(settings);
        Execute(c, tx, "INSERT INTO account_settings VALUES(1,$payload,$hash) ON CONFLICT(slot) DO UPDATE SET payload=$payload,hash=$hash", ("$payload", json), ("$hash", ContentHash(json)));
        // Matching on the processed revision leaves a newer request pending, so ReadAccountLookup
        // hands it out again.
        Execute(c, tx, "UPDATE account_lookup SET done=1 WHERE revision=$revision", ("$revision", job.Revision));
        tx.Commit();
    }
    public IReadOnlyList<CustomerAccount> FindCachedAccounts(string query) {
        // Prefix match on the upper-cased name, as both sides are upper-cased the same way. At
        // most 60 rows are returned, ordered by name and then id for a stable list.
        using var c = Open(); using var s = Command(c, null, "SELECT payload,hash FROM account_cache WHERE substr(name,1,length($query))=$query ORDER BY name,id LIMIT 60", ("$query", query.Trim().ToUpperInvariant())); using SqliteDataReader r = s.ExecuteReader();
        var result = new List<CustomerAccount>();
        while (r.Read()) {
            // A payload that no longer matches its stored hash stops the whole search instead of
            // being skipped.
            if (ContentHash(r.GetString(0)) != r.GetString(1)) throw new InvalidDataException("The cached account is damaged.");
            result.Add(JsonSerializer.Deserialize<CustomerAccount>(r.GetString(0))!);
        }
        return result;
    }
    public CustomerAccount? ReadCachedAccount(int id) {
        using SqliteConnection c = Open(); using SqliteTransaction tx = c.BeginTransaction(true);
        // Only rows written by a customer-specific lookup (complete=1) count. An account seen only
        // through a name search returns null.
        CustomerAccount account; using (var command = Command(c, tx, "SELECT payload,hash FROM account_cache WHERE id=$id AND complete=1", ("$id", id))) using (SqliteDataReader r = command.ExecuteReader()) {
            if (!r.Read()) return null;
            if (ContentHash(r.GetString(0)) != r.GetString(1)) throw new InvalidDataException("The cached invoices are damaged.");
            account = JsonSerializer.Deserialize<CustomerAccount>(r.GetString(0))!;
        }
        using SqliteCommand pending = Command(c, tx, "SELECT id,register_id,completed,payload,content_hash,occurred_ticks FROM commercial_account_payment WHERE json_extract(payload,'$.Request.Account.CustomerId')=$customer AND completed<>2 ORDER BY rowid", ("$customer", id));
        using SqliteDataReader rows = pending.ExecuteReader();
        while (rows.Read()) { AccountPaymentRecord payment = DecodeAccountPayment(rows);
            // Throws if one payment allocates the same invoice number twice.
            var applied = payment.Request.Allocations.ToDictionary(x => x.Invoice.Number);
            // Outstanding becomes what the payment leaves on the invoice, but never more than the
            // current value. Example: the payment saw 100 outstanding, paid 60 with a 5 discount,
            // so 35 remains. Invoices reduced to 0 are dropped.
            AccountInvoice[] remaining = account.Invoices.Select(x => applied.TryGetValue(x.Number, out AccountAllocation paid)
                ? x with { Outstanding = Math.Min(x.Outstanding, Math.Max(0m, paid.Invoice.Outstanding - paid.Payment - paid.Discount)) } : x).Where(x => x.Outstanding > 0).ToArray();
            // The balance falls by exactly what the invoices lost. In the example above it drops
            // by 65, which is 100 − 35. Each further pending payment applies to the
            // already-reduced account.
            account = account with { Balance = account.Balance - account.Invoices.Sum(x => x.Outstanding) + remaining.Sum(x => x.Outstanding), Invoices = remaining };
        }
        return account;
    }
    public AccountPaymentSettings? ReadAccountSettings() {
        using var c = Open(); using var s = Command(c, null, "SELECT payload,hash FROM account_settings WHERE slot=1"); using SqliteDataReader r = s.ExecuteReader();
        if (!r.Read()) return null; if (ContentHash(r.GetString(0)) != r.GetString(1)) throw new InvalidDataException("The cached payment settings changed.");
        return JsonSerializer.Deserialize<AccountPaymentSettings>(r.GetString(0));
    }
    /// <summary>
    /// The operation id doubles as the outbox key, so one row there means the payment has been
    /// queued.
    /// </summary>
    public bool IsAccountQueued(Guid id) { using var c = Open(); return Scalar(c, null, "SELECT 1 FROM catalog_outbox WHERE operation_id=$id", ("$id", id.ToString())) is not null; }
    public void QueueExistingAccountPayment(Guid id, string client) {
        using var c = Open(); using var tx = c.BeginTransaction();
        AccountPaymentRecord payment = ReadAccountPayment(c, tx, id) ?? throw new SaleConflictException("The saved account receipt is missing.");
        if (payment.Cancelled) throw new SaleConflictException("The account receipt was cancelled.");
        // Repeating the call is harmless: a completed or already-queued payment returns without
        // writing anything.
        if (payment.Completed || Scalar(c, tx, "SELECT 1 FROM catalog_outbox WHERE operation_id=$id", ("$id", id.ToString())) is not null) return;
        AccountPaymentRequest request = payment.Request;
        CatalogQueueEnvelope envelope = CatalogQueueRules.Create(client, new StationMaintenance(id, request.TargetId, request.Station, request.Cashier, null, null, null) { AccountPayment = request, AccountPrepared = payment.Attempt });
        // The envelope is validated before any row is written, so an invalid payment leaves the
        // transaction uncommitted and nothing changes.
        CatalogQueueRules.Validate(envelope); EnqueueSyncOrder(c, tx, "Catalog", id);
        // The Queued flag and the outbox row are written in the same transaction, so the two
        // always agree.
        string payload = JsonSerializer.Serialize(payment with { Queued = true });
        Execute(c, tx, "UPDATE commercial_account_payment SET payload=$payload,content_hash=$hash WHERE id=$id", ("$id", id.ToString()), ("$payload", payload), ("$hash", ContentHash(payload)));
        Execute(c, tx, "INSERT INTO catalog_outbox(operation_id,client_id,item_id,payload,payload_hash) VALUES($id,$client,0,$payload,$hash)", ("$id", id.ToString()), ("$client", client), ("$payload", JsonSerializer.Serialize(envelope)), ("$hash", envelope.PayloadHash));
        SaveDocument(c, tx, AccountPaymentReceipt.Document(request, ReadReceiptFormat(c, tx, request.Station)));
        // OR IGNORE keeps an existing output state for this receipt instead of resetting it to
        // Ready.
        Execute(c, tx, "INSERT OR IGNORE INTO account_receipt_output(id,state) VALUES($id,'Ready')", ("$id", id.ToString()));
        tx.Commit();
    }
    public AccountPaymentDraft? ReadAccountDraft() { using SqliteConnection c = Open(); return ReadAccountDraft(c, null); }
    private static AccountPaymentDraft? ReadAccountDraft(SqliteConnection db, SqliteTransaction? tx) {
        using SqliteCommand command = Command(db, tx, "SELECT payload,hash FROM account_draft WHERE slot=1"); using SqliteDataReader r = command.ExecuteReader();
        if (!r.Read()) return null;
        string payload = r.GetString(0);
        if (ContentHash(payload) != r.GetString(1)) throw new InvalidDataException("The account draft changed.");
        AccountPaymentDraft draft = JsonSerializer.Deserialize<AccountPaymentDraft>(payload)!;
        AccountPayments.ValidateDraft(draft);
        return draft;
    }

    public AccountPaymentDraft BeginAccountDraft(AccountPaymentRequest request) {
        using SqliteConnection c = Open(); using SqliteTransaction tx = c.BeginTransaction();
        // Only one account draft can exist at a time, because it lives in slot 1.
        if (ReadAccountDraft(c, tx) is not null) throw new SaleConflictException("Resume the saved account payment first.");
        RequireCommercialStation(c, tx, request.TargetId, request.Station);
        RequireCommercialCashier(c, tx, request.Station, request.Cashier);
        var register = ReadCommercialRegister(c, tx);
        // The register must be open and be the one the request names.
        if (register is not { State: CommercialRegisterState.Open } || register.Number.RegisterId != request.RegisterId)
            throw new SaleConflictException("Open the station register before accepting an account payment.");
        if (Scalar(c, tx, "SELECT sale_id FROM sale_header WHERE station=$station", ("$station", request.Station)) is not string saleId)
            throw new SaleConflictException("The station sale is missing.");
        SaleSnapshot current = ReadActive(c, tx, saleId);
        // The station's sale must be untouched: open, with no lines, no order and no money
        // received. An account payment cannot start in the middle of a sale.
        if (current.Lines.Count != 0 || current.Header.Status != "Open" || current.Header.Order is not null || current.Header.Tenders?.Received > 0 || current.Header.Cash?.Received > 0)
            throw new SaleConflictException("Finish the current sale before accepting an account payment.");
        // Creates the station's counter at 0 on first use, so the read below always finds a row.
        Execute(c, tx, "INSERT INTO account_number VALUES($station,0) ON CONFLICT(station) DO NOTHING", ("$station", request.Station));
        // checked turns an overflow into an exception instead of a wrap to a negative number.
        int n = checked(Convert.ToInt32(Scalar(c, tx, "SELECT value FROM account_number WHERE station=$station", ("$station", request.Station))) + 1);
        // The cap keeps n within the eight digits of the receipt format.
        if (n > 99999999) throw new SaleConflictException("The local account receipt sequence is exhausted.");
        Execute(c, tx, "UPDATE account_number SET value=$value WHERE station=$station", ("$value", n), ("$station", request.Station));
        // Example: station 3 with n = 42 gives "03-00000042". The draft starts with no terminal
        // operations.
        var draft = new AccountPaymentDraft(request with { LocalReceipt = $"{request.Station:00}-{n:00000000}" }, Array.Empty<JalreraPaymentOperation>());
        WriteAccountDraft(c, tx, draft);
        tx.Commit();
        return draft;
    }
    public AccountPaymentDraft SaveAccountDraft(AccountPaymentDraft previous, AccountPaymentDraft next) {
        using SqliteConnection c = Open(); using SqliteTransaction tx = c.BeginTransaction();
        AccountPaymentDraft current = ReadAccountDraft(c, tx) ?? throw new SaleConflictException("The account draft is missing.");
        // Optimistic check: previous must equal the stored draft by JSON. Identity fields, the
        // account and the allocations must not change, and cash and check received may only grow.
        if (JsonSerializer.Serialize(current) != JsonSerializer.Serialize(previous) ||
            current.Request.OperationId != next.Request.OperationId || current.Request.LocalReceipt != next.Request.LocalReceipt ||
            current.Request.RegisterId != next.Request.RegisterId || current.Request.TargetId != next.Request.TargetId ||
            current.Request.Cashier != next.Request.Cashier || current.Request.Station != next.Request.Station ||
            current.Request.At != next.Request.At || next.Request.CashReceived < current.Request.CashReceived ||
            next.Request.CheckReceived < current.Request.CheckReceived ||
            (current.Request.Account != next.Request.Account && JsonSerializer.Serialize(current.Request.Account) != JsonSerializer.Serialize(next.Request.Account)) ||
            JsonSerializer.Serialize(current.Request.Allocations) != JsonSerializer.Serialize(next.Request.Allocations))
            throw new SaleConflictException("The account draft changed before saving.");
        // SingleOrDefault also throws when next holds two cards with the same id.
        foreach (AccountCardPayment card in current.Request.Cards ?? Array.Empty<AccountCardPayment>())
            if ((next.Request.Cards?.SingleOrDefault(x => x.Id == card.Id)) != card) throw new SaleConflictException("An accepted card payment cannot be removed from its receipt.");
        foreach (JalreraPaymentOperation op in current.Operations) {
            JalreraPaymentOperation? saved = next.Operations.SingleOrDefault(x => x.Id == op.Id);
            // A saved operation may change only its State and Response. An operation that was
            // Applied or Declined must come back exactly as it was.
            if (saved is null || op with { State = saved.State, Response = saved.Response } != saved || (op.State is JalreraPaymentState.Applied or JalreraPaymentState.Declined && saved != op)) throw new SaleConflictException("The saved terminal request identity changed.");
            // Once a request leaves Pending or Uncertain, it is frozen, so one terminal result cannot
            // be attached to a different payment.
            if (op.State is not JalreraPaymentState.Pending and not JalreraPaymentState.Uncertain && saved != op)
                throw new SaleConflictException("A resolved terminal request cannot be reused for another payment.");
        }
        WriteAccountDraft(c, tx, next);
        tx.Commit(); return next;
    }
    private static void WriteAccountDraft(SqliteConnection db, SqliteTransaction tx, AccountPaymentDraft draft) {
        // Validation runs before the write, so an invalid draft never replaces the stored one.
        AccountPayments.ValidateDraft(draft);
        string json = JsonSerializer.Serialize(draft);
        Execute(db, tx, "INSERT INTO account_draft VALUES(1,$payload,$hash) ON CONFLICT(slot) DO UPDATE SET payload=$payload,hash=$hash", ("$payload", json), ("$hash", ContentHash(json)));
        foreach (AccountCardPayment card in draft.Request.Cards ?? Array.Empty<AccountCardPayment>()) {
            JalreraPaymentOperation? op = card.Terminal;
            // Cards without a terminal operation get a plain text body whose amount uses two
            // decimals in the invariant culture, so 12.5 prints as "12.50".
            string body = op is null ? "EXTERNAL PAYMENT\n" + TenderCheckout.Caption(card.Kind) + " " + card.Amount.ToString("0.00", CultureInfo.InvariantCulture) : FoxProVoucherLayout.FormatCard(op, draft.Request.Station, 0);
            // The card id serves as the document id, so saving the draft again writes each card's
            // document under the same id.
            SaveDocument(db, tx, new ReceiptDocument(card.Id, draft.Request.OperationId, card.Id, draft.Request.Station, draft.Request.Cashier, draft.Request.TargetId, draft.Request.LocalReceipt, ReceiptDocumentKind.Card, new DateTimeOffset(draft.Request.At), card.Amount, "ACCOUNT " + TenderCheckout.Caption(card.Kind), body, op?.Response?.Reference ?? "", op?.Response?.Authorization ?? "", op?.Response?.LastFour ?? "", 1, false) { Format = ReadReceiptFormat(db, tx, draft.Request.Station) });
        }
    }
}
