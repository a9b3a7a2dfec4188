/*
 * Stores receipt documents and their print settings in SQLite. Each payload is kept as JSON next
 * to a content hash, and every read recomputes that hash and rejects the row on mismatch. Schema
 * setup creates the ticket and xcard document tables, the per-station and per-sale receipt format
 * tables, the per-revision card evidence snapshots, and the cancellation and response output
 * tables. A sale's format is frozen from its station profile, and later reads prefer the frozen
 * copy. Documents are saved with their identity fields copied into indexed columns, and decoding
 * checks those columns against the payload. eWIC response receipts are built from a saved sale
 * revision and written in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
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
    /// <summary>
    /// Runs all schema work in one transaction, so a failure before Commit leaves no partial
    /// upgrade. Every statement uses IF NOT EXISTS or a column check, so running it again on an
    /// existing database changes nothing.
    /// </summary>
    private static void InitializeReceiptDocuments(SqliteConnection db)
    {
        using var tx = db.BeginTransaction();
        // Card documents use xcard and every other kind uses ticket (see DocumentTable), so both
        // tables get the same layout and indexes.
        foreach (var table in new[] { "ticket", "xcard" })
        {
            Execute(db, tx, $"""
                CREATE TABLE IF NOT EXISTS {table} (
                  document_id TEXT PRIMARY KEY, sale_id TEXT NOT NULL, payment_id TEXT,
                  station INTEGER NOT NULL, cashier INTEGER NOT NULL, target_id TEXT NOT NULL,
                  numfac TEXT NOT NULL, typedoc INTEGER NOT NULL, created_ticks INTEGER NOT NULL,
                  total_cents INTEGER NOT NULL, gticket TEXT NOT NULL,
                  payload TEXT NOT NULL, payload_hash TEXT NOT NULL, entry_removed_at TEXT, entry_removal_kind TEXT);
                CREATE INDEX IF NOT EXISTS {table}_invoice ON {table}(target_id,numfac);
                CREATE INDEX IF NOT EXISTS {table}_sale ON {table}(sale_id);
                CREATE INDEX IF NOT EXISTS {table}_period ON {table}(station,created_ticks);
                """);
            var hasRemoved = false;
            var hasRemovalKind = false;
            using (var columns = Command(db, tx, "PRAGMA table_info(" + table + ")"))
            using (var reader = columns.ExecuteReader())
                while (reader.Read())
                {
                    hasRemoved |= reader.GetString(1) == "entry_removed_at";
                    hasRemovalKind |= reader.GetString(1) == "entry_removal_kind";
                }
            if (!hasRemoved) Execute(db, tx, "ALTER TABLE " + table + " ADD COLUMN entry_removed_at TEXT");
            if (!hasRemovalKind) Execute(db, tx, "ALTER TABLE " + table + " ADD COLUMN entry_removal_kind TEXT");
        }
        // The xcard_payment unique index allows one card document per sale and payment. The
        // partial ticket_sale index allows only one ticket with typedoc 0 per sale, while ticket
        // rows of other typedoc values may repeat for a sale.
        Execute(db, tx, """
            CREATE TABLE IF NOT EXISTS receipt_format_profile (station INTEGER PRIMARY KEY, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS sale_receipt_format (
              sale_id TEXT NOT NULL PRIMARY KEY, payload TEXT NOT NULL DEFAULT '', payload_hash TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS receipt_card_source (
              sale_id TEXT NOT NULL, revision INTEGER NOT NULL DEFAULT 0, payload TEXT NOT NULL DEFAULT '',
              payload_hash TEXT NOT NULL DEFAULT '', PRIMARY KEY(sale_id,revision));
            CREATE UNIQUE INDEX IF NOT EXISTS xcard_payment ON xcard(sale_id,payment_id);
            CREATE UNIQUE INDEX IF NOT EXISTS ticket_sale ON ticket(sale_id) WHERE typedoc=0;
            CREATE TABLE IF NOT EXISTS cancellation_receipt_output (
              document_id TEXT PRIMARY KEY REFERENCES ticket(document_id),
              state INTEGER NOT NULL, job_id INTEGER NOT NULL, payload TEXT NOT NULL, payload_hash TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS cancellation_authorization (
              document_id TEXT PRIMARY KEY REFERENCES ticket(document_id),job_id INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS cancellation_authorization_attempt (
              attempt_id TEXT PRIMARY KEY,document_id TEXT NOT NULL REFERENCES ticket(document_id),
              started_ticks INTEGER NOT NULL,job_id INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS cancellation_authorization_attempt_document ON cancellation_authorization_attempt(document_id);
            CREATE TABLE IF NOT EXISTS jalrera_response_output (
              document_id TEXT PRIMARY KEY REFERENCES ticket(document_id),
              state TEXT NOT NULL DEFAULT 'Ready', acknowledgement TEXT NOT NULL DEFAULT '');
            """);
        tx.Commit();
    }

    /// <summary>
    /// The profile and the station range 1 to 99 are checked before the database is opened, so
    /// station 0 or 100 throws without writing. The upsert replaces payload and hash together,
    /// keeping them paired for the hash check in ReadReceiptFormat.
    /// </summary>
    public void ConfigureReceiptFormat(int station, ReceiptFormatProfile profile)
    {
        profile.Validate();
        if (station is < 1 or > 99) throw new ArgumentException("Invalid receipt station.");
        var payload = JsonSerializer.Serialize(profile);
        using var db = Open();
        Execute(db,null,
            "INSERT INTO receipt_format_profile VALUES($station,$payload,$hash) ON CONFLICT(station) DO UPDATE SET payload=$payload,payload_hash=$hash",
            ("$station", station), ("$payload", payload), ("$hash", ContentHash(payload)));
    }

    /// <summary>
    /// Copies the station's current profile into a frozen row for the sale. INSERT OR IGNORE keeps
    /// the first frozen copy, so later ConfigureReceiptFormat calls do not change an existing
    /// sale's receipts. If the station has no profile, the first insert adds nothing and the second
    /// stores the neutral default. Otherwise the second insert is ignored because sale_id is the
    /// primary key.
    /// </summary>
    private static void FreezeReceiptFormat(SqliteConnection db, SqliteTransaction tx, Guid saleId, int station)
    {
        Execute(db, tx, "INSERT OR IGNORE INTO sale_receipt_format SELECT $id,payload,payload_hash FROM receipt_format_profile WHERE station=$station",
            ("$id", saleId.ToString()), ("$station", station));
        var neutral = JsonSerializer.Serialize(new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, ""));
        Execute(db, tx, "INSERT OR IGNORE INTO sale_receipt_format VALUES($id,$payload,$hash)",
            ("$id", saleId.ToString()), ("$payload", neutral), ("$hash", ContentHash(neutral)));
    }

    /// <summary>
    /// With a sale id, the UNION returns the frozen sale row, or the station profile only when no
    /// frozen row exists. Without a sale id, only the station profile is read. No row yields the
    /// same neutral default FreezeReceiptFormat stores. A payload whose hash no longer matches
    /// throws rather than printing with altered settings.
    /// </summary>
    private static ReceiptFormatProfile ReadReceiptFormat(
        SqliteConnection db,
        SqliteTransaction tx,
        int station,
        Guid? saleId = null)
    {
        using var command = saleId.HasValue
            ? Command(db,tx,
                "SELECT payload,payload_hash FROM sale_receipt_format WHERE sale_id=$id " +
                "UNION ALL SELECT payload,payload_hash FROM receipt_format_profile WHERE station=$station " +
                "AND NOT EXISTS(SELECT 1 FROM sale_receipt_format WHERE sale_id=$id) LIMIT 1",
                ("$id",saleId.Value.ToString()),("$station",station))
            : Command(db,tx,"SELECT payload,payload_hash FROM receipt_format_profile WHERE station=$station",("$station",station));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        var payload = reader.GetString(0);
        if (ContentHash(payload) != reader.GetString(1)) throw new InvalidDataException("The receipt format settings changed.");
        var profile = JsonSerializer.Deserialize<ReceiptFormatProfile>(payload) ?? throw new InvalidDataException("Invalid receipt format settings.");
        profile.Validate();
        return profile;
    }

    /// <summary>
    /// Any kind not listed here throws, so a new ReceiptDocumentKind cannot be saved or read until
    /// it is mapped to a table.
    /// </summary>
    private static string DocumentTable(ReceiptDocumentKind kind) => kind switch
    {
        ReceiptDocumentKind.Card => "xcard",
        ReceiptDocumentKind.Sale or ReceiptDocumentKind.Cancellation or ReceiptDocumentKind.AccountPayment or ReceiptDocumentKind.JalreraResponse or
            ReceiptDocumentKind.Inquiry or ReceiptDocumentKind.KitchenTicket or
            ReceiptDocumentKind.NoSaleDrawer or ReceiptDocumentKind.PaidOutDrawer or ReceiptDocumentKind.PosEnvironment or ReceiptDocumentKind.EwicCardCreationEvidence => "ticket",
        _ => throw new InvalidDataException("Unknown receipt document type.")
    };

    /// <summary>
    /// Saving is idempotent per document id. An existing row whose sale, payment, kind, target,
    /// invoice, total, reference, authorization, last four and station all match returns without
    /// writing, and any difference throws SaleConflictException. Cashier, CreatedAt, Title and Text
    /// are not compared, so a repeat save keeps the first stored text.
    /// </summary>
    private static void SaveDocument(SqliteConnection db, SqliteTransaction tx, ReceiptDocument document)
    {
        var table = DocumentTable(document.Kind);
        var existing = ReadDocument(db,tx,table,document.Id);
        if (existing is not null)
        {
            if (existing.SaleId == document.SaleId && existing.PaymentId == document.PaymentId && existing.Kind == document.Kind &&
                existing.TargetId == document.TargetId && existing.Invoice == document.Invoice && existing.Total == document.Total &&
                existing.Reference == document.Reference &&
                existing.Authorization == document.Authorization &&
                existing.LastFour == document.LastFour &&
                existing.Station == document.Station) return;
            throw new SaleConflictException("The saved receipt belongs to different payment information.");
        }
        // eWIC card-creation evidence keeps its title and text exactly as given. Every other kind
        // is passed through ReceiptPaper.DisplayText first, so both the payload and the gticket
        // column hold the converted text.
        if (document.Kind != ReceiptDocumentKind.EwicCardCreationEvidence)
            document = document with { Title = ReceiptPaper.DisplayText(document.Title), Text = ReceiptPaper.DisplayText(document.Text) };
        var payload = JsonSerializer.Serialize(document);
        // The indexed columns duplicate payload fields so lookups by invoice, sale and station
        // period need no JSON parsing. DecodeDocument compares each column with the payload.
        // total_cents is Total times 100 as a whole number, for example 12.34 becomes 1234.
        Execute(db,tx,@$"INSERT INTO {table}(document_id,sale_id,payment_id,station,cashier,target_id,numfac,typedoc,created_ticks,total_cents,gticket,payload,payload_hash)
VALUES($id,$sale,$payment,$station,$cashier,$target,$invoice,$kind,$at,$total,$text,$payload,$hash)",
            ("$id",document.Id.ToString()),("$sale",document.SaleId.ToString()),("$payment",document.PaymentId?.ToString()),
            ("$station",document.Station),("$cashier",document.Cashier),("$target",document.TargetId),("$invoice",document.Invoice),
            ("$kind",(int)document.Kind),("$at",document.CreatedAt.UtcTicks),("$total",(long)(document.Total*100m)),
            ("$text",document.Text),("$payload",payload),("$hash",ContentHash(payload)));
    }

    /// <summary>
    /// Columns are read by position from SELECT *: 0 to 12 as created, 13 entry_removed_at, 14
    /// entry_removal_kind. The hash catches payload edits, and the comparisons catch column edits
    /// that disagree with the payload. The payload must also be version 1, and PaymentId must be
    /// present exactly for Card, eWIC evidence, JalreraResponse and Inquiry documents.
    /// </summary>
    private static ReceiptDocument DecodeDocument(SqliteDataReader reader)
    {
        var payload = reader.GetString(11);
        if (ContentHash(payload)!=reader.GetString(12)) throw new InvalidDataException("The saved receipt is damaged.");
        var value=JsonSerializer.Deserialize<ReceiptDocument>(payload)??throw new InvalidDataException("Invalid saved receipt.");
        if (value.Version!=1 || !Enum.IsDefined(value.Kind) ||
            value.Id.ToString()!=reader.GetString(0) || value.SaleId.ToString()!=reader.GetString(1) ||
            value.PaymentId?.ToString()!=(reader.IsDBNull(2)?null:reader.GetString(2)) || value.Station!=reader.GetInt32(3) ||
            value.Cashier!=reader.GetInt32(4) || value.TargetId!=reader.GetString(5) || value.Invoice!=reader.GetString(6) ||
            (int)value.Kind!=reader.GetInt32(7) || value.CreatedAt.UtcTicks!=reader.GetInt64(8) ||
            value.Total*100m!=reader.GetInt64(9) || value.Text!=reader.GetString(10) ||
            ((value.Kind is ReceiptDocumentKind.Card or ReceiptDocumentKind.EwicCardCreationEvidence or
                ReceiptDocumentKind.JalreraResponse or ReceiptDocumentKind.Inquiry) != value.PaymentId.HasValue))
            throw new InvalidDataException("The saved receipt identity or contents changed.");
        // A void recorded with removal kind "jalrera_void" is reported as a confirmed pinpad void; the
        // FieldCount check keeps this working when the reader returns fewer than fifteen columns.
        if (!reader.IsDBNull(13) && reader.FieldCount>14 && !reader.IsDBNull(14) &&
            reader.GetString(14)=="jalrera_void")
            return value with { EntryRemoved=true,
                Title="VOID CONFIRMED - "+value.Title,
                Text="VOID CONFIRMED ON ORIGINAL PINPAD\n"+
                     "This original card voucher was voided. It is retained for reference, not an active payment.\n"+
                     "Voided "+reader.GetString(13)+"\n\n"+value.Text };
        // Any other removal timestamp marks the document as removed. The stored payload is
        // unchanged, because the title and text prefixes are added only on read.
        if (!reader.IsDBNull(13)) return value with { EntryRemoved=true,
            Title="REMOVED · "+value.Title,
            Text="REMOVED FROM THIS SALE\n"+
                 "This is the original external payment record. A processor refund is not confirmed by this removal.\n"+
                 "Removed "+reader.GetString(13)+"\n\n"+value.Text };
        return value;
    }

    /// <summary>
    /// The table name comes from DocumentTable or a fixed name, and the id is bound as a parameter.
    /// Returns null when no row has that id and throws through DecodeDocument on damaged rows.
    /// </summary>
    private static ReceiptDocument? ReadDocument(SqliteConnection db, SqliteTransaction? tx, string table, Guid id)
    {
        using var command=Command(db,tx,"SELECT * FROM "+table+" WHERE document_id=$id",("$id",id.ToString()));
        using var reader=command.ExecuteReader();
        return reader.Read()?DecodeDocument(reader):null;
    }

    /// <summary>
    /// Keeps one snapshot per sale and revision. Freezing the same revision again must serialize to
    /// the same hash, otherwise it throws. An identical repeat is skipped by INSERT OR IGNORE, so
    /// retries are harmless.
    /// </summary>
    private static void FreezeCardReceiptSource(SqliteConnection db,SqliteTransaction tx,SaleSnapshot sale)
    {
        var payload=JsonSerializer.Serialize(sale);
        var hash=ContentHash(payload);
        var existing=Scalar(db,tx,"SELECT payload_hash FROM receipt_card_source WHERE sale_id=$id AND revision=$revision",
            ("$id",sale.Header.SaleId.ToString()),("$revision",sale.Header.Revision))as string;
        if (existing is not null && existing!=hash) throw new SaleConflictException("The saved payment receipt evidence changed at the same revision.");
        Execute(db,tx,"INSERT OR IGNORE INTO receipt_card_source VALUES($id,$revision,$payload,$hash)",
            ("$id",sale.Header.SaleId.ToString()),("$revision",sale.Header.Revision),("$payload",payload),("$hash",hash));
    }

    /// <summary>
    /// Returns the snapshot with the highest revision, or null when the sale has none. The stored
    /// hash must match, and the snapshot's own sale id and revision must equal the row key.
    /// </summary>
    private static SaleSnapshot? ReadCardReceiptSource(SqliteConnection db,SqliteTransaction? tx,Guid saleId)
    {
        using var command=Command(db,tx,"SELECT revision,payload,payload_hash FROM receipt_card_source WHERE sale_id=$id ORDER BY revision DESC LIMIT 1",("$id",saleId.ToString()));
        using var reader=command.ExecuteReader();
        if (!reader.Read()) return null;
        var payload=reader.GetString(1);
        if (ContentHash(payload)!=reader.GetString(2)) throw new InvalidDataException("The saved payment receipt evidence is damaged.");
        var sale=JsonSerializer.Deserialize<SaleSnapshot>(payload)??throw new InvalidDataException("Invalid saved payment receipt evidence.");
        if (sale.Header.SaleId!=saleId || sale.Header.Revision!=reader.GetInt64(0))
            throw new InvalidDataException("The saved payment receipt evidence has a different identity.");
        return sale;
    }

    /// <summary>
    /// A snapshot counts as card evidence when it has any JALRERA payment, JALRERA void or eWIC payment, or
    /// a tender whose ExternalInterface is 0 or 1.
    /// </summary>
    private static bool HasCardReceiptEvidence(SaleSnapshot sale) => sale.Header.JalreraPayments?.Count > 0 ||
        sale.Header.JalreraVoids?.Count > 0 || sale.Header.EwicPayments?.Count > 0 ||
        (sale.Header.Tenders?.Entries.Any(x => x.ExternalInterface is 0 or 1) ?? false);

    /// <summary>
    /// Scans the saved revision's eWIC operations for a saved response detail whose id equals
    /// documentId. A match on the authorization response selects the create phase, and a match on
    /// the completion response selects the other phase. Zero matches or more than one throw,
    /// including one operation matching in both phases. The read and the save share one
    /// transaction.
    /// </summary>
    public ReceiptDocument MaterializeEwicResponseDocument(
        Guid saleId,
        long sourceRevision,
        Guid documentId)
    {
        if (saleId==Guid.Empty || sourceRevision<0 || documentId==Guid.Empty)
            throw new ArgumentException("The saved eWIC response identity is incomplete.");
        using var db=Open();
        using var tx=db.BeginTransaction();
        var sale=ReadEwicResponseSource(db,tx,saleId,sourceRevision);
        var phases=new List<(EwicPaymentOperation Operation,bool Create)>();
        foreach (var operation in sale.Header.EwicPayments ?? Array.Empty<EwicPaymentOperation>())
        {
            if (operation.AuthorizationResponse?.Payment.Detail?.Id==documentId)
                phases.Add((operation,true));
            if (operation.Response?.Payment.Detail?.Id==documentId)
                phases.Add((operation,false));
        }
        if (phases.Count!=1)
            throw new SaleConflictException("The eWIC response does not identify one original saved phase.");
        var selected=phases[0];
        var document=SaveEwicResponseDocument(db,tx,sale,selected.Operation,selected.Create);
        tx.Commit();
        return document;
    }

    public ReceiptDocument RecordEwicRecoveryResponse(
        Guid saleId,
        long sourceRevision,
        Guid operationId,
        JalreraPaymentResponse observed)
    {
        // A negative revision, empty ids or a response without detail are rejected before any
        // database work.
        if (saleId==Guid.Empty || sourceRevision<0 || operationId==Guid.Empty ||
            observed.Detail is null)
            throw new ArgumentException("The eWIC review response identity is incomplete.");
        using var db=Open();
        using var tx=db.BeginTransaction();
        var source=ReadEwicResponseSource(db,tx,saleId,sourceRevision);
        // SingleOrDefault throws if two operations share the id, and a missing operation throws
        // SaleConflictException. The operation always comes from the saved revision, not from the
        // caller.
        var operation=source.Header.EwicPayments?.SingleOrDefault(x=>x.Id==operationId) ??
            throw new SaleConflictException("The original saved eWIC review operation is missing.");
        bool create;
        // Pending and uncertain authorizations are still waiting on the create phase; pending and
        // uncertain payments are reviewed through their completion phase.
        switch (operation.State)
        {
            case EwicPaymentState.AuthorizationPending:
            case EwicPaymentState.UncertainAuthorization:
                create=true;
                break;
            case EwicPaymentState.PaymentPending:
            case EwicPaymentState.UncertainPayment:
                create=false;
                break;
            default:
                throw new SaleConflictException("The original saved eWIC operation has no pending review query phase.");
        }
        // The receipt uses the format frozen for the sale, or the station profile when none was
        // frozen, so it matches the sale's other receipts.
        var document=observed.Detail.EwicRecoveryReceipt(
            source,
            operation,
            create,
            operation.TargetId,
            ReadReceiptFormat(db,tx,source.Header.Station,source.Header.SaleId));
        SaveDocument(db,tx,document);
        // Creates the output row as Ready if absent. A Suppressed row is reset to Ready so the
        // newly observed response is offered again, and any other existing state is left
        // unchanged.
        Execute(db,tx,"INSERT OR IGNORE INTO jalrera_response_output(document_id,state) VALUES($id,'Ready')",("$id",document.Id.ToString()));
        Execute(db,tx,"UPDATE jalrera_response_output SET state='Ready' WHERE document_id=$id AND state='Suppressed'",("$id",document.Id.ToString()));
        tx.Commit();
        return document;
    }
}
