/*
 * Builds, stores and reads the receipt documents of a sale inside SQLite transactions, as part of
 * the sale store. Reading is not passive: before the ticket and xcard rows are returned, any card,
 * eWIC, void or paid-sale document that can be derived from the sale's finalized snapshot, pending
 * card source or active header is generated and saved in the same transaction, and the commit
 * keeps it. Each JALRERA and eWIC response document also gets a jalrera_response_output row whose
 * state records whether a customer copy is printed automatically. Cancellation receipts are
 * backfilled from the audit log, and a printer output can be claimed only once per document.
 */
using System.Data.Common;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// Loads the saved payload for one sale revision, then checks it in order: the row must exist,
    /// its stored hash must match, it must deserialize, and its header must name the same sale and
    /// revision. The first three failures throw InvalidDataException, while an identity mismatch
    /// throws SaleConflictException.
    /// </summary>
    private static SaleSnapshot ReadEwicResponseSource(SqliteConnection db,SqliteTransaction tx,Guid saleId,long sourceRevision)
    {
        using var command=Command(db,tx,"SELECT payload,payload_hash FROM receipt_card_source WHERE sale_id=$id AND revision=$revision",("$id",saleId.ToString()),("$revision",sourceRevision));
        using var reader=command.ExecuteReader();
        if(!reader.Read())throw new InvalidDataException("The original eWIC response source is missing.");
        var payload=reader.GetString(0);
        if(ContentHash(payload)!=reader.GetString(1))throw new InvalidDataException("The original eWIC response source is damaged.");
        var source=JsonSerializer.Deserialize<SaleSnapshot>(payload)??throw new InvalidDataException("The original eWIC response source is invalid.");
        if(source.Header.SaleId!=saleId||source.Header.Revision!=sourceRevision)throw new SaleConflictException("The original eWIC response source identity changed.");
        return source;
    }

    /// <summary>
    /// Picks the authorization response when authorization is true and the final response
    /// otherwise, builds its receipt against the operation's TargetId, and saves it.
    /// </summary>
    private static ReceiptDocument SaveEwicResponseDocument(
        SqliteConnection db,SqliteTransaction tx,SaleSnapshot sale,
        EwicPaymentOperation operation,bool authorization)
    {
        var detail=(authorization?operation.AuthorizationResponse?.Payment:operation.Response?.Payment)?.Detail
            ?? throw new InvalidDataException("The saved eWIC response detail is missing.");
        var document=detail.Receipt(sale,operation,authorization,operation.TargetId,
            ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId));
        SaveDocument(db,tx,document);
        // INSERT OR IGNORE leaves any conflicting existing row untouched. The UPDATE below can
        // only raise a Suppressed row to Ready and never lowers a Ready one.
        var customerCopy=JalreraResponseDetail.RequiresAutomaticReceipt(operation,authorization);
        Execute(db,tx,"INSERT OR IGNORE INTO jalrera_response_output(document_id,state) VALUES($id,$state)",
            ("$id",document.Id.ToString()),("$state",customerCopy?"Ready":"Suppressed"));
        if(customerCopy)Execute(db,tx,
            "UPDATE jalrera_response_output SET state='Ready' WHERE document_id=$id AND state='Suppressed'",
            ("$id",document.Id.ToString()));
        return document;
    }
    /// <summary>
    /// Does nothing unless the sale carries card receipt evidence. Otherwise documents are saved in
    /// this order: JALRERA voids, then per JALRERA payment its continuation, removal and response,
    /// then eWIC authorization and final responses, then the general card documents, and finally
    /// removal times on xcard rows.
    /// </summary>
    private static void SaveCardDocuments(SqliteConnection db,SqliteTransaction tx,SaleSnapshot sale)
    {
        if(!HasCardReceiptEvidence(sale))return;
        var receipt=ReadCommercialReceipt(db,tx,sale.Header.SaleId);
        // Void documents are always queued as Ready, and only operations whose response has a
        // detail produce one.
        foreach(var operation in sale.Header.JalreraVoids??[])if(operation.Response?.Detail is not null)
        {
            var document=JalreraPaymentVoids.Receipt(sale,operation,receipt?.TargetId??"",ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId));
            SaveDocument(db,tx,document);
            Execute(db,tx,
                "INSERT OR IGNORE INTO jalrera_response_output(document_id,state) VALUES($id,'Ready')",
                ("$id",document.Id.ToString()));
        }
        foreach(var operation in sale.Header.JalreraPayments??[])
        {
            // A pending continuation document is stored but never queued for automatic printing.
            if(operation.Continuation is{} pending)
            {
                var document=pending.Receipt(sale,operation,receipt?.TargetId??"",ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId));
                SaveDocument(db,tx,document);
                Execute(db,tx,"INSERT OR IGNORE INTO jalrera_response_output(document_id,state) VALUES($id,'Suppressed')",
                    ("$id",document.Id.ToString()));
            }
            // No state is supplied here, so the row takes the table's default for state.
            if(operation.Removal is{} removal)
            {
                var document=removal.Receipt(sale,operation,receipt?.TargetId??"",ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId));
                SaveDocument(db,tx,document);
                Execute(db,tx,"INSERT OR IGNORE INTO jalrera_response_output(document_id) VALUES($id)",
                    ("$id",document.Id.ToString()));
            }
            if(operation.Response?.Detail is{} detail)
            {
                var document=detail.Receipt(sale,operation,receipt?.TargetId??"",
                    ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId));
                SaveDocument(db,tx,document);
                var customerCopy=JalreraResponseDetail.RequiresAutomaticReceipt(operation.Response);
                Execute(db,tx,"INSERT OR IGNORE INTO jalrera_response_output(document_id,state) VALUES($id,$state)",
                    ("$id",document.Id.ToString()),("$state",customerCopy?"Ready":"Suppressed"));
                // This runs in the opposite direction to the eWIC case: a previously Ready row is
                // lowered to Suppressed when no automatic customer copy is required.
                if(!customerCopy)Execute(db,tx,
                    "UPDATE jalrera_response_output SET state='Suppressed' WHERE document_id=$id AND state='Ready'",
                    ("$id",document.Id.ToString()));
            }
        }
        // One eWIC operation can yield two documents, one for its authorization response and one
        // for its final response.
        foreach(var operation in sale.Header.EwicPayments??[])
        {
            if(operation.AuthorizationResponse?.Payment.Detail is not null)
                SaveEwicResponseDocument(db,tx,sale,operation,true);
            if(operation.Response?.Payment.Detail is not null)
                SaveEwicResponseDocument(db,tx,sale,operation,false);
        }
        // The category callback yields null when the local APL catalog does not match the one
        // saved with the operation, so the cards can be built without categories.
        foreach(var document in ReceiptDocuments.Cards(
            sale,receipt?.TargetId??"",receipt?.Invoice??"",
            ReadReceiptFormat(db,tx,sale.Header.Station,sale.Header.SaleId),
            operation=>ReceiptCategories(db,tx,operation)))
            SaveDocument(db,tx,document);
        foreach(var operation in sale.Header.JalreraPayments??[]) if(
            JalreraPaymentVoids.IsVoided(sale,operation.Id))
        {
            // Single throws unless exactly one tender entry carries this operation id. VoidedAt is
            // assumed set for a voided operation and is written in round-trip "O" format.
            var entry=sale.Header.Tenders.Entries.Single(
                entry=>entry.OperationId==operation.Id);
            // COALESCE keeps the first recorded removal time, so saving again never moves it. The
            // removal kind is overwritten with 'jalrera_void' each time.
            Execute(db,tx,
                "UPDATE xcard SET entry_removed_at=COALESCE(entry_removed_at,$at),entry_removal_kind='jalrera_void' WHERE document_id=$id AND sale_id=$sale",
                ("$at",entry.VoidedAt!.Value.ToString("O")),("$id",operation.Id.ToString()),
                ("$sale",sale.Header.SaleId.ToString()));
        }
        // Only voided entries with external interface 0 or 1 are covered. Their removal kind is
        // left as it is, unlike the JALRERA voids above.
        foreach(var entry in sale.Header.Tenders?.Entries.Where(
            entry=>entry.ExternalInterface is 0 or 1&&entry.VoidedAt is not null)??[])
        {
            Execute(db,tx,
                "UPDATE xcard SET entry_removed_at=COALESCE(entry_removed_at,$at) WHERE document_id=$id AND sale_id=$sale",
                ("$at",entry.VoidedAt!.Value.ToString("O")),("$id",entry.OperationId.ToString()),
                ("$sale",sale.Header.SaleId.ToString()));
        }
    }

    /// <summary>
    /// Serves categories only when the locally stored APL version for the program matches the
    /// operation's saved catalog on program, Sha256, vendor and BIN list. For example, a differing
    /// Sha256 returns null. A matching catalog with no category rows returns an empty list, not
    /// null.
    /// </summary>
    private static IReadOnlyList<EwicCategory>? ReceiptCategories(SqliteConnection db,SqliteTransaction tx,EwicPaymentOperation operation)
    {
        var version=Scalar(db,tx,"SELECT payload FROM ewic_apl_version WHERE program_id=$id",("$id",operation.Program.Id)) as string;
        var local=version is null?null:JsonSerializer.Deserialize<EwicCatalogVersion>(version);
        var saved=operation.Catalog;
        if(local is null||local.ProgramId!=saved.ProgramId||local.Sha256!=saved.Sha256||
            local.VendorId!=saved.VendorId||local.BinList!=saved.BinList)return null;
        using var command=Command(db,tx,
            "SELECT payload FROM ewic_apl_category WHERE program_id=$id ORDER BY category,subcategory",
            ("$id",saved.ProgramId));
        using var reader=command.ExecuteReader();
        var categories=new List<EwicCategory>();
        // Rows arrive sorted by category and then subcategory, and any row that deserializes to
        // null aborts the whole read.
        while(reader.Read())categories.Add(JsonSerializer.Deserialize<EwicCategory>(reader.GetString(0))
            ??throw new InvalidDataException("Invalid receipt APL category."));
        return categories;
    }

    /// <summary>
    /// Acts only on CancelSale audits that carry the original sale. The receipt format is read with
    /// a null sale id, unlike the per-sale formats used elsewhere.
    /// </summary>
    private static void SaveCancellationDocument(
        SqliteConnection db,SqliteTransaction tx,SaleAuditEvent audit)
    {
        if(audit.Kind!=SaleAuditKind.CancelSale||audit.OriginalSale is not{} sale)return;
        var receipt=ReadCommercialReceipt(db,tx,audit.SaleId);
        SaveDocument(db,tx,ReceiptDocuments.Cancellation(
            sale,audit.OperationId,audit.At,receipt?.TargetId??"",receipt?.Invoice??"",ReadReceiptFormat(db,tx,sale.Header.Station,null)));
        // An authorization row is queued only when commercial_station holds a row with id 1.
        if(Scalar(db,tx,"SELECT 1 FROM commercial_station WHERE id=1")is not null)
            Execute(db,tx,"INSERT OR IGNORE INTO cancellation_authorization(document_id) VALUES($id)",
                ("$id",audit.OperationId.ToString()));
    }

    /// <summary>
    /// On any failure this records a diagnostic tagged with the invoice when it can be found, then
    /// rethrows the original exception with its stack intact.
    /// </summary>
    public IReadOnlyList<ReceiptDocument> ReadReceiptDocuments(Guid saleId)
    {
        try { return MaterializeReceiptDocuments(saleId); }
        catch(Exception error)
        {
            string invoice="";
            // Keep the diagnostic independent of the primary presentation error.
            try { invoice=ReadCommercialReceipt(saleId)?.Invoice??""; } catch {}
            PaidSaleDiagnostics.Record("receipt document",saleId,invoice,"DocumentUnavailable",error);
            throw;
        }
    }

    /// <summary>
    /// The source is chosen in order: the finalized snapshot, then a pending card receipt source,
    /// then the active sale if its header exists. When none exists, only already stored documents
    /// are returned.
    /// </summary>
    private IReadOnlyList<ReceiptDocument> MaterializeReceiptDocuments(Guid saleId)
    {
        using var db=Open(); using var tx=db.BeginTransaction();
        // DecodeFinalization receives both hashes alongside the payload.
        SaleSnapshot? committed=null; using(var command=Command(db,tx,
            "SELECT source_hash,payload_hash,payload FROM sale_finalization WHERE sale_id=$id",("$id",saleId.ToString())))
        using(var reader=command.ExecuteReader()) if(reader.Read()) committed=DecodeFinalization(saleId,reader.GetString(0),
                reader.GetString(1),reader.GetString(2)).Snapshot;
        if(committed is not null)
        {
            SaveCardDocuments(db,tx,committed);
            // The paid-sale ticket uses the sale id as its document id, so it is generated only
            // once. A commercial receipt without a posting record is treated as a conflict rather
            // than printed without one.
            if(ReadDocument(db,tx,"ticket",saleId)is null)
            {
                var posting=ReadPosting(db,tx,saleId);
                if(posting==null&&ReadCommercialReceipt(db,tx,saleId)!=null)
                    throw new SaleConflictException("The commercial receipt is missing its posting record.");
                SaveDocument(db,tx,ReceiptDocuments.PaidSale(committed,posting,
                    ReadReceiptFormat(db,tx,committed.Header.Station,committed.Header.SaleId)));
            }
        }
        else if(ReadCardReceiptSource(db,tx,saleId) is{} pendingCards)
            SaveCardDocuments(db,tx,pendingCards);
        else if(Scalar(db,tx,"SELECT 1 FROM sale_header WHERE sale_id=$id",("$id",saleId.ToString()))is not null)
            SaveCardDocuments(db,tx,ReadActive(db,tx,saleId.ToString()));

        var result=new List<ReceiptDocument>();
        // Tickets come first and xcard rows second. Each group is ordered by creation ticks, with
        // document id breaking ties.
        foreach(var table in new[]{"ticket","xcard"})
        {
            using var command=Command(db,tx,
                "SELECT * FROM "+table+" WHERE sale_id=$sale ORDER BY created_ticks,document_id",
                ("$sale",saleId.ToString()));
            using var reader=command.ExecuteReader();
            while(reader.Read())result.Add(DecodeDocument(reader));
        }
        // The commit persists every document generated above, so a later read finds them already
        // stored.
        tx.Commit(); return result;
    }

    /// <summary>
    /// The period is half-open in UTC ticks: rows at exactly from are included and rows at until
    /// are excluded.
    /// </summary>
    public IReadOnlyList<ReceiptDocument> ReadCancellationReceipts(
        int station,DateTimeOffset from,DateTimeOffset until)
    {
        // Only stations 1 to 99 are accepted, so 0 or 100 throws, as does an empty or reversed
        // period.
        if(station is<1 or>99||until<=from)
            throw new ArgumentException("Invalid cancellation receipt period.");
        using var db=Open(); using var tx=db.BeginTransaction();
        var missing=new List<SaleAuditEvent>();
        using(var command=Command(db,tx,
            "SELECT payload FROM sale_audit WHERE station=$station AND occurred_ticks>=$from AND occurred_ticks<$until",
            ("$station",station),("$from",from.UtcTicks),("$until",until.UtcTicks)))
        using(var reader=command.ExecuteReader())while(reader.Read())
        {
            if(JsonSerializer.Deserialize<SaleAuditEvent>(reader.GetString(0))
                is{Kind: SaleAuditKind.CancelSale} audit)missing.Add(audit);
        }
        // Each CancelSale audit in the window whose ticket is absent is rebuilt here with an empty
        // target id and invoice, because no commercial receipt is read on this path.
        foreach(var audit in missing)if(ReadDocument(db,tx,"ticket",audit.OperationId)is null&&
            audit.OriginalSale is{} sale)SaveDocument(db,tx,ReceiptDocuments.Cancellation(
            sale,audit.OperationId,audit.At,"","",ReadReceiptFormat(db,tx,sale.Header.Station,null)));
        var result=new List<ReceiptDocument>();
        using(var command=Command(db,tx,
            "SELECT * FROM ticket WHERE station=$station AND typedoc=$kind AND created_ticks>=$from AND created_ticks<$until ORDER BY created_ticks,document_id",
            ("$station",station),("$kind",(int)ReceiptDocumentKind.Cancellation),
            ("$from",from.UtcTicks),("$until",until.UtcTicks)))
        using(var reader=command.ExecuteReader())while(reader.Read())result.Add(DecodeDocument(reader));
        tx.Commit(); return result;
    }

    /// <summary>
    /// Returns true only for the first caller to claim output of a given cancellation document, and
    /// false once any output row exists for it.
    /// </summary>
    public bool TryBeginCancellationOutput(ReceiptDocument document,ReceiptDevice device,byte[] bytes)
    {
        // The output must hold 1 to 1,048,576 bytes: an empty array or 1,048,577 bytes is
        // rejected.
        if(document.Kind!=ReceiptDocumentKind.Cancellation||bytes.Length is>1_048_576 or 0)
            throw new ArgumentException("Invalid cancellation receipt output.");
        using var db=Open(); using var tx=db.BeginTransaction();
        var stored=ReadDocument(db,tx,"ticket",document.Id);
        // The stored ticket and the caller's document must serialize to identical JSON. A missing
        // ticket serializes as null and so also counts as changed.
        if(JsonSerializer.Serialize(stored)!=JsonSerializer.Serialize(document))
            throw new SaleConflictException("The cancellation receipt changed.");
        if(Scalar(db,tx,"SELECT 1 FROM cancellation_receipt_output WHERE document_id=$id",
            ("$id",document.Id.ToString()))is not null)return false;
        var payload=JsonSerializer.Serialize(new{document,device,bytes});
        // The row starts in the Started state with the third column set to 0. It stores the
        // document, device and bytes together with their content hash.
        Execute(db,tx,
            "INSERT INTO cancellation_receipt_output VALUES($id,$state,0,$payload,$hash)",
            ("$id",document.Id.ToString()),("$state",(int)ReceiptOutputState.Started),
            ("$payload",payload),("$hash",ContentHash(payload)));
        tx.Commit(); return true;
    }

    /// <summary>
    /// Without a transaction, returns the oldest ticket for the station whose authorization row
    /// still has job_id 0, or null when none is waiting.
    /// </summary>
    public ReceiptDocument? ReadPendingCancellationAuthorization(int station)
    {
        using var db=Open();
        using var command=Command(db,null,
            "SELECT t.* FROM ticket t JOIN cancellation_authorization a ON a.document_id=t.document_id\r\n" +
            "WHERE t.station=$station AND a.job_id=0 ORDER BY t.created_ticks,t.document_id LIMIT 1",
            ("$station",station));
        using var reader=command.ExecuteReader();return reader.Read()?DecodeDocument(reader):null;
    }
}
