/*
 * Keeps a durable queue of applied eWIC payment operations that still have to be delivered to
 * their target. FreezeAppliedEwicWork copies each Applied operation of a sale into the work table
 * as Pending, or checks that a row already there still matches. RecoverAppliedEwicWork reruns that
 * step from the saved sale. ReadPendingAppliedEwic hands out due rows for one target after
 * checking them against the sale's own payment record, and moves rows that fail to Review.
 * CompleteAppliedEwicWork then settles a row or schedules it again.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace OblaRo.Storage;
public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// All timestamps are UTC round-trip ("O") strings, so comparing them as text follows time
    /// order. The index matches the target, outcome and due-time filter used by
    /// ReadPendingAppliedEwic.
    /// </summary>
    private static void InitializeAppliedEwicWork(SqliteConnection db)=>Execute(db,null,"""
        CREATE TABLE IF NOT EXISTS commercial_applied_ewic_work (
          operation_id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, station INTEGER NOT NULL DEFAULT 0,
          target_id TEXT NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL,
          outcome TEXT NOT NULL DEFAULT 'Pending', next_attempt_at TEXT NOT NULL, updated_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS commercial_applied_ewic_ready ON commercial_applied_ewic_work(target_id,outcome,next_attempt_at);
        """);

    /// <summary>
    /// Operations in any state other than Applied are skipped, and a null payment list counts as
    /// empty. If a row already exists, its sale, station and target must match, its stored hash
    /// must fit its payload, and the saved operation must re-serialize to the same JSON as the
    /// current one. Otherwise a SaleConflictException is thrown. A matching row is left as it is,
    /// so freezing the same sale twice adds nothing.
    /// </summary>
    private static void FreezeAppliedEwicWork(SqliteConnection db,SqliteTransaction tx,SaleSnapshot sale)
    {foreach(var operation in sale.Header.EwicPayments??[])if(operation.State==EwicPaymentState.Applied)
    {var payload=JsonSerializer.Serialize(operation);var now=DateTimeOffset.UtcNow.ToString("O");using(var existing=Command(db,tx,"SELECT sale_id,station,target_id,payload,payload_hash FROM commercial_applied_ewic_work WHERE operation_id=$id",("$id",operation.Id.ToString())))using(var reader=existing.ExecuteReader())if(reader.Read()){var savedPayload=reader.GetString(3);var parsed=JsonSerializer.Deserialize<EwicPaymentOperation>(savedPayload)!;if(reader.GetString(0)!=sale.Header.SaleId.ToString()||reader.GetInt32(1)!=sale.Header.Station||reader.GetString(2)!=operation.TargetId||ContentHash(savedPayload)!=reader.GetString(4)||JsonSerializer.Serialize(parsed)!=payload)throw new SaleConflictException("The original eWIC delivery operation has different ownership or contents.");continue;}
    // A new row starts Pending with next_attempt_at equal to its creation time, so the next read
    // finds it due at once.
    Execute(db,tx,"INSERT INTO commercial_applied_ewic_work VALUES($id,$sale,$station,$target,$payload,$hash,'Pending',$at,$at)",("$id",operation.Id.ToString()),("$sale",sale.Header.SaleId.ToString()),("$station",sale.Header.Station),("$target",operation.TargetId),("$payload",payload),("$hash",ContentHash(payload)),("$at",now));}}

    /// <summary>
    /// The finalized snapshot is used when one exists, and the active sale is the fallback. Reading
    /// and freezing share one transaction, so either all rows are written or none are.
    /// </summary>
    public void RecoverAppliedEwicWork(Guid saleId)
    {using var db=Open();using var tx=db.BeginTransaction();SaleSnapshot? sale=null;using(var command=Command(db,tx,"SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$id",("$id",saleId.ToString())))using(var reader=command.ExecuteReader())if(reader.Read())sale=DecodeFinalization(saleId,reader.GetString(0),reader.GetString(1),reader.GetString(2)).Snapshot;
    sale??=ReadActive(db,tx,saleId.ToString());FreezeAppliedEwicWork(db,tx,sale);tx.Commit();}

    /// <summary>
    /// maximum must be between 1 and 100. Due rows come out oldest first, and rowid breaks ties
    /// between rows that share a due time.
    /// </summary>
    public IReadOnlyList<AppliedEwicWork> ReadPendingAppliedEwic(string targetId,int maximum=20)
    {if(maximum is<1 or>100)throw new ArgumentOutOfRangeException(nameof(maximum));using var db=Open();using var tx=db.BeginTransaction();using var command=Command(db,tx,"""
        SELECT operation_id,sale_id,station,payload,payload_hash FROM commercial_applied_ewic_work
        WHERE target_id=$target AND outcome='Pending' AND next_attempt_at<=$now ORDER BY next_attempt_at,rowid LIMIT $maximum
        """,("$target",targetId),("$now",DateTimeOffset.UtcNow.ToString("O")),("$maximum",maximum));var ready=new List<AppliedEwicWork>();var settled=new List<(Guid SaleId,Exception Failure)>();
    // Rows are buffered first so the reader is finished before the loop issues further reads and
    // updates on the same connection.
    var rows=new List<(string Operation,string Sale,object? Station,string Payload,string Stored)>();
        using(var reader=command.ExecuteReader())while(reader.Read())rows.Add((reader.GetString(0),reader.GetString(1),reader.GetValue(2),reader.GetString(3),reader.GetString(4)));
    // The station column is read as a raw value and converted, then it must fall in 1–99. The
    // payload's hash must still equal the hash stored with it.
    foreach(var row in rows){Guid saleId=Guid.Empty;try{if(!Guid.TryParse(row.Sale,out saleId)||saleId==Guid.Empty||!Guid.TryParse(row.Operation,out var operationId)||operationId==Guid.Empty)throw new InvalidDataException("The saved eWIC delivery identity is invalid.");var station=Convert.ToInt32(row.Station);if(station is<1 or>99)throw new InvalidDataException("The saved eWIC delivery station is invalid.");if(ContentHash(row.Payload)!=row.Stored)throw new InvalidDataException("The saved eWIC delivery contents changed.");
    var operation=JsonSerializer.Deserialize<EwicPaymentOperation>(row.Payload)??throw new InvalidDataException("The saved eWIC delivery is missing.");if(operation.Id!=operationId||operation.TargetId!=targetId||operation.State!=EwicPaymentState.Applied)throw new InvalidDataException("The saved eWIC delivery identity or contents changed.");
    // The sale is looked up from its finalization, then from its card receipt source, then from
    // the active sale. If the sale has no operation with this id, saved is null and serializes as
    // "null", so the comparison fails.
    var sale=ReadFinalization(db,tx,saleId)?.Snapshot??ReadCardReceiptSource(db,tx,saleId)??ReadActive(db,tx,saleId.ToString());var saved=sale.Header.EwicPayments?.SingleOrDefault(x=>x.Id==operationId);if(sale.Header.Station!=station||JsonSerializer.Serialize(saved)!=JsonSerializer.Serialize(operation))throw new InvalidDataException("The saved eWIC delivery differs from its original payment evidence.");
    // Only failures accepted by IsHandoffMetadataFailure are caught. Such a row gets a review
    // record and moves to Review, and because reads require Pending it is not handed out again.
    // Any other exception escapes before Commit, so nothing from this call is saved.
    EwicPayments.ValidateRequest(operation);if(operation.Response is null)throw new InvalidDataException("The eWIC confirmation is missing.");EwicPayments.ValidateApproval(operation,operation.Response);ready.Add(new AppliedEwicWork(saleId,station,operation));}catch(Exception exception) when(IsHandoffMetadataFailure(exception)){SavePaidWorkReview(db,tx,"eWIC delivery recovery",row.Operation,row.Sale,exception);Execute(db,tx,"UPDATE commercial_applied_ewic_work SET outcome='Review',updated_at=$at WHERE operation_id=$id AND outcome='Pending'",("$id",row.Operation),("$at",DateTimeOffset.UtcNow.ToString("O")));settled.Add((saleId,exception));}}
        // Diagnostics are written only after the commit, so they describe Review states that were
        // actually saved. The sale id is Guid.Empty when its text could not be parsed.
        tx.Commit();foreach(var item in settled)PaidSaleDiagnostics.Record("eWIC delivery recovery",item.SaleId,"","Review",item.Failure);return ready;}

    /// <summary>
    /// Only rows still Pending change, so a settled row is never reopened and an unknown id changes
    /// nothing. "Pending" sets the next attempt 10 seconds later, and every other outcome sets it
    /// to now.
    /// </summary>
    public void CompleteAppliedEwicWork(Guid operationId,string outcome)
    {if(outcome is not("Completed" or "Review" or "Ignored" or "Pending"))throw new ArgumentException("Invalid eWIC delivery outcome.");using var db=Open();using var tx=db.BeginTransaction();var now=DateTimeOffset.UtcNow;
        Execute(db,tx,"""
        UPDATE commercial_applied_ewic_work SET outcome=$outcome,next_attempt_at=$next,updated_at=$now
        WHERE operation_id=$id AND outcome='Pending'
        """,("$id",operationId.ToString()),("$outcome",outcome),("$now",now.ToString("O")),("$next",(outcome=="Pending"?now.AddSeconds(10):now).ToString("O")));tx.Commit();}

    /// <summary>
    /// The latest saved cancellation receipt is used. An errorType longer than 100 characters or
    /// with any character that is not a letter or digit becomes "OutputError". For example,
    /// "paper-out" is replaced because of its hyphen.
    /// </summary>
    public void RecordCancellationPrinterEvent(Guid saleId,string errorType)
    {var receipt=ReadReceiptDocuments(saleId).LastOrDefault(x=>x.Kind==ReceiptDocumentKind.Cancellation)??throw new SaleConflictException("The saved cancellation is unavailable.");if(errorType.Length>100||errorType.Any(c=>!char.IsLetterOrDigit(c)))errorType="OutputError";using var db=Open();using var tx=db.BeginTransaction();
        SaveProcessingEvent(db,tx,receipt.TargetId,new ReceiptPostingEvent(saleId,receipt.Invoice,DateTimeOffset.UtcNow,"Pending","Cancellation printer needs review ("+errorType+").","",""));tx.Commit();}
}
