/*
 * Keeps SQLite records for the printer outputs and local receipt returns of commercial sales, so
 * that a print or a return is counted only once. A cancellation authorization is printed in two
 * steps: an attempt row is written first, and the Windows job id is attached after spooling.
 * Receipt, drawer and kitchen outputs follow the same pattern: TryBeginReceiptOutput stores the
 * plan as JSON with its hash, and ConfirmReceiptOutput stamps the job id later. Every read checks
 * the stored row against its payload. Receipt returns are tracked per row key against the source
 * receipt, after a one-time scan has marked older returns that have no recorded origin.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
  /// <summary>
  /// Returns the job id, or 0 when there is no authorization row or no job yet. Printed is true as
  /// soon as any attempt row exists, even one that was never confirmed. The checked cast throws
  /// OverflowException if the stored id does not fit a uint.
  /// </summary>
  public (uint JobId, bool Printed) ReadCancellationAuthorization(Guid documentId) {
    using var db = Open();
    var job = Scalar(db, null, "SELECT job_id FROM cancellation_authorization WHERE document_id=$id",
      ("$id", documentId.ToString()));
    var claimed = Scalar(db, null,
      "SELECT 1 FROM cancellation_authorization_attempt WHERE document_id=$id LIMIT 1",
      ("$id", documentId.ToString())) != null;
    return (job == null ? 0U : checked((uint)Convert.ToInt64(job)), claimed);
  }
  public Guid BeginCancellationAuthorization(ReceiptDocument document) {
    using var db = Open();
    using var tx = db.BeginTransaction();
    // Both documents are compared as JSON text, so any field difference from the saved ticket
    // counts as a change.
    if (document.Kind != ReceiptDocumentKind.Cancellation || JsonSerializer.Serialize(
      ReadDocument(db, tx, "ticket", document.Id)) != JsonSerializer.Serialize(document))
      throw new SaleConflictException("The cancellation receipt changed.");
    // Only an authorization row that is still pending (job_id 0) can start an attempt. A confirmed
    // or missing row is rejected before any attempt is written.
    if (Scalar(db, tx,
      "SELECT 1 FROM cancellation_authorization WHERE document_id=$id AND job_id=0",
      ("$id", document.Id.ToString())) == null) throw new SaleConflictException(
        "This cancellation authorization is already printed or is not pending.");
    // The returned attempt id must be passed to ConfirmCancellationAuthorization. A later call
    // while the row is still pending adds another attempt row with its own id.
    var attempt = Guid.NewGuid();
    Execute(db, tx, "INSERT INTO cancellation_authorization_attempt(attempt_id,document_id,started_ticks) VALUES($attempt,$id,$at)",
      ("$attempt", attempt.ToString()), ("$id", document.Id.ToString()),
      ("$at", DateTimeOffset.UtcNow.UtcTicks));
    tx.Commit();
    return attempt;
  }
  public void ConfirmCancellationAuthorization(
    Guid documentId, Guid attempt, uint job) {
    // Job id 0 is the "not printed" marker in both tables, so it cannot be used as an
    // acknowledgement.
    if (job == 0) throw new ArgumentException("Missing print acknowledgement.");
    using var db = Open();
    using var tx = db.BeginTransaction();
    // The attempt must match both the document and the attempt id and must not be confirmed yet.
    // Anything other than one updated row aborts the transaction.
    if (Execute(db, tx,
      "UPDATE cancellation_authorization_attempt SET job_id=$job WHERE attempt_id=$attempt AND document_id=$id AND job_id=0",
      ("$job", (long)job), ("$attempt", attempt.ToString()), ("$id", documentId.ToString())) != 1)
      throw new SaleConflictException("The cancellation print attempt changed.");
    // The result of this update is not checked. If another attempt has already set the
    // authorization's job, nothing changes here, and the attempt's own job id still commits.
    Execute(db, tx, "UPDATE cancellation_authorization SET job_id=$job WHERE document_id=$id AND job_id=0",
      ("$job", (long)job), ("$id", documentId.ToString()));
    tx.Commit();
  }

  public void ConfirmCancellationOutput(Guid documentId, uint job) {
    if (job == 0) throw new ArgumentException("Missing print job acknowledgement.");
    using var db = Open();
    // Only a Started row with no job moves to Spooled. Confirming twice, or confirming a
    // missing row, updates zero rows and throws.
    if (Execute(db, null,
      "UPDATE cancellation_receipt_output SET state=$done,job_id=$job WHERE document_id=$id AND state=$started AND job_id=0",
      ("$done", (int)ReceiptOutputState.Spooled), ("$job", (long)job),
      ("$id", documentId.ToString()), ("$started", (int)ReceiptOutputState.Started)) != 1)
      throw new SaleConflictException("The cancellation print job was already acknowledged or is missing.");
  }
  /// <summary>
  /// There are four tables of the same shape, one per channel, each with at most one row per posted
  /// sale. job_id stays 0 until a print job is confirmed, and payload_hash is checked against
  /// payload on every read.
  /// </summary>
  private static void InitializeReceiptOutputs(SqliteConnection db) => Execute(db, null, """
CREATE TABLE IF NOT EXISTS commercial_receipt_output (
  sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),
  state INTEGER NOT NULL, job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS commercial_kitchen_output (
  sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),
  state INTEGER NOT NULL, job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS commercial_drawer_output (
  sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),
  state INTEGER NOT NULL, job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS commercial_kitchen_second_output (
  sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),
  state INTEGER NOT NULL, job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
""");
  /// <summary>
  /// The table name is joined into the SQL text, so only these four fixed names ever reach a query.
  /// Any other channel value throws.
  /// </summary>
  private static string OutputTable(ReceiptOutputChannel channel) => channel switch {
    ReceiptOutputChannel.Receipt => "commercial_receipt_output",
    ReceiptOutputChannel.CashDrawer => "commercial_drawer_output",
    ReceiptOutputChannel.Kitchen => "commercial_kitchen_output",
    ReceiptOutputChannel.KitchenSecond => "commercial_kitchen_second_output",
    _ => throw new ArgumentException("The printer output channel is invalid.")
  };
  public ReceiptOutput? ReadReceiptOutput(Guid saleId,
    ReceiptOutputChannel channel = ReceiptOutputChannel.Receipt) {
    using var db = Open();
    return ReadReceiptOutput(db, null, saleId, channel);
  }
  private static ReceiptOutput? ReadReceiptOutput(SqliteConnection db,
    SqliteTransaction? tx, Guid saleId, ReceiptOutputChannel channel) {
    using var command = Command(db, tx, "SELECT state,job_id,payload,payload_hash FROM " +
      OutputTable(channel) + " WHERE sale_id=$id", ("$id", saleId.ToString()));
    using var reader = command.ExecuteReader();
    // No row means the output was never begun for this channel. A row whose payload deserializes
    // to null is rejected.
    if (!reader.Read()) return null;
    string json = reader.GetString(2);
    var plan = JsonSerializer.Deserialize<ReceiptOutputPlan>(json) ??
      throw new InvalidDataException("The saved printer operation is invalid.");
    var state = (ReceiptOutputState)reader.GetInt32(0);
    uint job = checked((uint)reader.GetInt64(1));
    // The stored row must agree with its payload. The sale and channel must match, and the hash
    // must equal the JSON. Skipped holds exactly when the plan has no bytes, and Spooled
    // holds exactly when a job id is set. Any mismatch is treated as altered data.
    if (plan.SaleId != saleId || plan.Channel != channel ||
      ContentHash(json) != reader.GetString(3) || !Enum.IsDefined(state) ||
      (state == ReceiptOutputState.Skipped) != (plan.Bytes.Length == 0) ||
      (state == ReceiptOutputState.Spooled) != (job != 0))
      throw new InvalidDataException("The saved printer operation has changed.");
    return new(plan, state, job);
  }
  /// <summary>
  /// Writes the planned output before printing. It returns false when a plan was already recorded,
  /// so the caller does not print twice. The plan is validated against the saved posting, with
  /// flags for whether a delivery or deferred receipt exists and whether deferred details exist.
  /// </summary>
  public bool TryBeginReceiptOutput(ReceiptOutputPlan plan) {
    using var db = Open();
    using var tx = db.BeginTransaction();
    var posting = ReadPosting(db, tx, plan.SaleId) ??
      throw new InvalidOperationException("The receipt has not been saved.");
    ReceiptOutputs.Validate(plan, posting,
      ReadSaleDelivery(db, tx, posting.SaleId) != null || HasDeferredReceipt(db, tx, posting.SaleId),
      HasDeferredDetails(db, tx, posting.SaleId));
    // An existing row for this channel is left as it is. The transaction commits with nothing
    // written, and the caller gets false.
    if (ReadReceiptOutput(db, tx, plan.SaleId, plan.Channel) != null) { tx.Commit(); return false; }
    // A drawer request is dropped when the receipt plan for this sale already carries the drawer
    // command, so the drawer opens once.
    if (plan.Channel == ReceiptOutputChannel.CashDrawer && (
      ReadReceiptOutput(db, tx, plan.SaleId, ReceiptOutputChannel.Receipt)?.Plan.Drawer == true)) {
        tx.Commit(); return false;
      }
    // The reverse case throws: a receipt that would open the drawer conflicts with a drawer row
    // that was already recorded separately.
    if (plan.Channel == ReceiptOutputChannel.Receipt && plan.Drawer &&
      ReadReceiptOutput(db, tx, plan.SaleId, ReceiptOutputChannel.CashDrawer) != null)
      throw new SaleConflictException("The drawer command was already recorded for this receipt.");
    string json = JsonSerializer.Serialize(plan);
    // The state is 0 for an empty plan and 1 otherwise, and job_id starts at 0. These must agree
    // with the Skipped and Spooled rules in ReadReceiptOutput, or the row is rejected when read
    // back.
    Execute(db, tx, "INSERT INTO " + OutputTable(plan.Channel) + " VALUES($id,$state,0,$payload,$hash)",
      ("$id", plan.SaleId.ToString()), ("$state", plan.Bytes.Length == 0 ? 0 : 1),
      ("$payload", json), ("$hash", ContentHash(json)));
    tx.Commit();
    return true;
  }
  public void ConfirmReceiptOutput(ReceiptOutputPlan plan, uint jobId) {
    if (jobId == 0) throw new ArgumentException("The Windows print job is missing.");
    using var db = Open();
    using var tx = db.BeginTransaction();
    var output = ReadReceiptOutput(db, tx, plan.SaleId, plan.Channel) ??
      throw new InvalidOperationException("The printer operation was not saved.");
    // The caller's plan must equal the stored one as JSON. A Skipped output has nothing to
    // confirm. Confirming again with the same job id is accepted and rewrites the same values, but
    // a different job id throws.
    if (JsonSerializer.Serialize(output.Plan) != JsonSerializer.Serialize(plan) ||
      output.State == ReceiptOutputState.Skipped ||
      (output.State == ReceiptOutputState.Spooled && output.JobId != jobId))
      throw new SaleConflictException("This receipt has a different saved printer operation.");
    Execute(db, tx, "UPDATE " + OutputTable(plan.Channel) + " SET state=$state,job_id=$job WHERE sale_id=$id",
      ("$state", (int)ReceiptOutputState.Spooled), ("$job", (long)jobId),
      ("$id", plan.SaleId.ToString()));
    tx.Commit();
  }
  /// <summary>
  /// receipt_return_source stores one fingerprint per source reference, and receipt_return_use
  /// stores quantities per sale and row key. receipt_return_legacy_index can hold only the row
  /// id=1, which marks that the one-time legacy scan has run.
  /// </summary>
  private static void InitializeReceiptReturns(SqliteConnection db) => Execute(db, null,
    """
CREATE TABLE IF NOT EXISTS receipt_return_source(reference TEXT PRIMARY KEY, fingerprint TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS receipt_return_use(
  sale_id TEXT NOT NULL, reference TEXT NOT NULL, row_key TEXT NOT NULL, quantity INTEGER NOT NULL,
  PRIMARY KEY(sale_id,row_key));
CREATE INDEX IF NOT EXISTS receipt_return_lookup ON receipt_return_use(reference,row_key);
CREATE TABLE IF NOT EXISTS receipt_return_untracked(reference TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS receipt_return_legacy_index(id INTEGER PRIMARY KEY CHECK(id=1));
""");

  public ReceiptReturnUsage ReadReceiptReturnUsage(string reference) {
    // The reference is normalized before use, so lookups and inserts agree on its form.
    reference = ReceiptReturnTracking.Reference(reference);
    using var db = Open();
    using var tx = db.BeginTransaction();
    // The legacy scan runs inside this transaction first, so the first read can write untracked
    // rows and the marker.
    IndexUntrackedReturns(db, tx);
    var read = ReadReceiptUsage(db, tx, reference);
    tx.Commit();
    return read;
  }
  /// <summary>
  /// The fingerprint is null when no return has claimed rows from this reference. Returned sums
  /// quantities per row key across all sales that returned against it.
  /// </summary>
  private static ReceiptReturnUsage ReadReceiptUsage(
    SqliteConnection db, SqliteTransaction? tx, string reference) {
    string? text = Scalar(db, tx,
      "SELECT fingerprint FROM receipt_return_source WHERE reference=$ref", ("$ref", reference))
      as string;
    bool untracked = Scalar(db, tx,
      "SELECT 1 FROM receipt_return_untracked WHERE reference=$ref", ("$ref", reference)) != null;
    using var c2 = Command(db, tx,
      "SELECT row_key,SUM(quantity) FROM receipt_return_use WHERE reference=$ref GROUP BY row_key", ("$ref", reference));
    using var reader = c2.ExecuteReader();
    var returned = new Dictionary<string, int>();
    while (reader.Read()) returned.Add(reader.GetString(0), reader.GetInt32(1));
    return new(text, returned, untracked);
  }
  /// <summary>
  /// Runs once per database. It scans archived cash sales, whose payload wraps the header under
  /// "Header", and current sale headers, whose payload is the header itself.
  /// </summary>
  private static void IndexUntrackedReturns(SqliteConnection db, SqliteTransaction? tx) {
    if (Scalar(db, tx,
      "SELECT 1 FROM receipt_return_legacy_index WHERE id=1") != null) return;
    var found = new HashSet<string>();
    foreach ((string table, bool wrapped) in new[] {
      ("cash_sale_archive", true), ("sale_header", false) }) {
      using var select = Command(db, tx, "SELECT payload FROM " + table);
      using var reader = select.ExecuteReader();
      while (reader.Read()) {
        using var document = JsonDocument.Parse(reader.GetString(0));
        var header = wrapped ? document.RootElement.GetProperty("Header") : document.RootElement;
        string status = header.GetProperty("Status").GetString();
        // Only settled sales with a string ReturnReceipt are counted.
        if (status is not ("CashSettled" or "TenderSettled")) continue;
        if (!header.TryGetProperty("ReturnReceipt", out var property) ||
          property.ValueKind != JsonValueKind.String) continue;
        // A return with a recorded origin was already tracked; only those without one are indexed here.
        if (header.TryGetProperty("ReceiptOrigin", out var origin) &&
          origin.ValueKind != JsonValueKind.Null) continue;
        found.Add(ReceiptReturnTracking.Reference(property.GetString()));
      }
    }
    // INSERT OR IGNORE keeps references that are already marked untracked, for example by
    // RecordReceiptReturn.
    foreach (string reference in found) Execute(db, tx,
      "INSERT OR IGNORE INTO receipt_return_untracked VALUES($ref)", ("$ref", reference));
    // The marker is written in the caller's transaction, so it commits or rolls back together with
    // the references found by the scan.
    Execute(db, tx, "INSERT INTO receipt_return_legacy_index VALUES(1)");
  }
  /// <summary>
  /// Once a sale has a source receipt, the next snapshot may either keep exactly the same origin or
  /// drop everything. Dropping means no lines, no origin and no return receipt. Switching to
  /// another source throws.
  /// </summary>
  private static void ValidateReceiptTransition(SaleSnapshot previous, SaleSnapshot next) {
    var origin = previous.Header.ReceiptOrigin;
    if (origin != null && (next.Lines.Count > 0 || next.Header.ReceiptOrigin != null ||
      next.Header.ReturnReceipt != null) && JsonSerializer.Serialize(origin) != JsonSerializer.Serialize(next.Header.ReceiptOrigin))
      throw new SaleConflictException("The source receipt cannot change during a return.");
    ReceiptReturnTracking.Validate(next);
  }
  private static void RecordReceiptReturn(
    SqliteConnection db, SqliteTransaction tx, SaleSnapshot sale) {
    // A sale without a return receipt records nothing.
    if (sale.Header.ReturnReceipt == null) return;
    string reference = ReceiptReturnTracking.Reference(sale.Header.ReturnReceipt);
    var origin = sale.Header.ReceiptOrigin;
    // A return with no recorded origin cannot be counted per row, so its reference is only marked
    // untracked.
    if (origin == null) {
      Execute(db, tx, "INSERT OR IGNORE INTO receipt_return_untracked VALUES($ref)", ("$ref", reference));
      return;
    }
    IndexUntrackedReturns(db, tx);
    var usage = ReadReceiptUsage(db, tx, reference);
    ReceiptReturnTracking.ReturnedRows(origin.Source, usage);
    var active = ReceiptReturnTracking.ActiveClaims(sale);
    // Sold counts the source lines per row key. Example: a source with two lines keyed K gives
    // sold[K]=2. With 1 already returned and 2 claimed now, 1+2=3 exceeds 2, so the sale is
    // rejected.
    var sold = origin.Source.Lines.GroupBy(
      ReceiptReturnTracking.SoldKey).ToDictionary(x => x.Key, x => x.Count());
    if (active.Any(x => x.Value + usage.Returned.GetValueOrDefault(x.Key) > sold.GetValueOrDefault(x.Key)))
      throw new SaleConflictException("One or more receipt items were already returned locally. Void those items before continuing.");
    // A return with no active claims passes the check but writes no usage rows.
    if (active.Count == 0) return;
    // OR IGNORE keeps the fingerprint recorded by the first return against this reference.
    Execute(db, tx, "INSERT OR IGNORE INTO receipt_return_source VALUES($ref,$hash)",
      ("$ref", reference), ("$hash", ReceiptReturnTracking.Fingerprint(origin.Source)));
    foreach (var row in active) Execute(db, tx,
      "INSERT INTO receipt_return_use VALUES($sale,$ref,$row,$qty)",
      ("$sale", sale.Header.SaleId.ToString()), ("$ref", reference),
      ("$row", row.Key), ("$qty", row.Value));
  }
  public ILocalReceiptSource LocalReceiptSource(string targetId) {
    // targetId must be exactly 64 hexadecimal characters, in either case. Any other length or
    // character throws before a reader is created.
    if (targetId.Length != 64 || targetId.Any(
      c => !Uri.IsHexDigit(c)))
      throw new ArgumentException("A verified store connection identity is required.",
        nameof(targetId));
    return new LocalReceiptReader(this, targetId);
  }
}
