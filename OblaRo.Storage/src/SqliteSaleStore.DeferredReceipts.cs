/*
 * Stores three kinds of data in SQLite for the partial SqliteSaleStore: paid receipts held back
 * for later delivery, with their processing events; EBT balance inquiry receipts; and imported
 * eWIC approved product lists. Most public methods open their own connection and transaction, so
 * each method's checks and writes commit or roll back as one unit. A deferred receipt row points
 * at a row in commercial_sale_posting. The read methods drop that receipt once an outbox row
 * exists for the sale. An eWIC import replaces all rows for its program, and later lookups first
 * confirm that the stored import still matches the program's vendor and BIN list.
 */
using OblaRo.Core;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.IO;

namespace OblaRo.Storage;

/// <summary>Atomic SQLite persistence for paid sales, receipts and the outbox.</summary>
public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox, ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore, ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
 /// <summary>
 /// Builds the schema idempotently. A sale can be deferred at most once, because sale_id is the
 /// primary key. Events are deduplicated by event_key rather than by sale, so one sale can have
 /// many events.
 /// </summary>
 private static void InitializeDeferredReceipts(SqliteConnection db)=>Execute(db,null,"CREATE TABLE IF NOT EXISTS commercial_deferred_receipt (\r\n  sale_id TEXT PRIMARY KEY REFERENCES commercial_sale_posting(sale_id),\r\n  target_id TEXT NOT NULL, created_at TEXT NOT NULL);\r\nCREATE INDEX IF NOT EXISTS commercial_deferred_receipt_target ON commercial_deferred_receipt(target_id);\r\nCREATE TABLE IF NOT EXISTS commercial_receipt_event (\r\n  event_key TEXT PRIMARY KEY, sale_id TEXT NOT NULL, target_id TEXT NOT NULL, invoice TEXT NOT NULL,\r\n  occurred_at TEXT NOT NULL, state TEXT NOT NULL, reason TEXT NOT NULL,\r\n  table_name TEXT NOT NULL, field_name TEXT NOT NULL);");
 /// <summary>
 /// Everything runs in one write transaction, so the route checks and the handoff are consistent
 /// with each other. The call fails if the posting's target differs, if a delivery record exists,
 /// or if any commercial_sale_route row exists for the sale. Nothing is committed unless every
 /// check and EnsurePaidReceiptHandoff succeed.
 /// </summary>
 public CommercialSalePosting DeferReceipt(Guid saleId,string targetId){using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();var saved=ReadPosting(db,tx,saleId)??throw new SaleConflictException("The saved paid receipt is missing.");if(saved.Receipt.TargetId!=targetId||ReadSaleDelivery(db,tx,saleId)!=null||Scalar(db,tx,"SELECT 1 FROM commercial_sale_route WHERE sale_id=$id",("$id",saleId.ToString()))!=null)throw new SaleConflictException("The paid receipt belongs to a different delivery route.");var header=ReadFinalization(db,tx,saleId)??throw new SaleConflictException("The paid sale is missing its durable completed snapshot.");var original=ReadCommercialReceipt(db,tx,saleId)??throw new SaleConflictException("The original receipt identity is missing.");EnsurePaidReceiptHandoff(db,tx,saved,header,original);tx.Commit();return saved;}
 /// <summary>
 /// The insert has no conflict clause, so a second call for the same sale breaks the primary key
 /// and throws. Postings flagged NeedsReview also get a Review event, written in the same
 /// transaction, with empty table and field names.
 /// </summary>
 private static void SaveDeferredReceipt(SqliteConnection db,SqliteTransaction tx,CommercialSalePosting saved){Execute(db,tx,"INSERT INTO commercial_deferred_receipt VALUES($id,$target,$at)",("$id",saved.SaleId.ToString()),("$target",saved.Receipt.TargetId),("$at",DateTimeOffset.UtcNow.ToString("O")));if(saved.NeedsReview)SaveReceiptPostingEvent(db,tx,saved,new ReceiptPostingEvent(saved.SaleId,saved.Receipt.Invoice,DateTimeOffset.UtcNow,"Review","Database confirmation is uncertain; automatic resend is disabled.","",""));}
 /// <summary>
 /// Opens a deferred, read-only style transaction that is never committed. Disposing it just ends
 /// the read.
 /// </summary>
 public bool HasDeferredReceipt(Guid saleId){using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction(true);return HasDeferredReceipt(db,tx,saleId);}
 /// <summary>
 /// Returns true only when three things hold: the deferred row exists, its target still equals the
 /// posting's current target, and no outbox row exists yet for the sale.
 /// </summary>
 private static bool HasDeferredReceipt(SqliteConnection db,SqliteTransaction tx,Guid saleId)=>Scalar(db,tx,"SELECT 1 FROM commercial_deferred_receipt d JOIN commercial_sale_posting p ON p.sale_id=d.sale_id\r\nWHERE d.sale_id=$id AND d.target_id=p.target_id\r\nAND NOT EXISTS(SELECT 1 FROM commercial_sale_outbox q WHERE q.sale_id=d.sale_id)",("$id",saleId.ToString()))!=null;
 /// <summary>
 /// The maximum must be between 1 and 100. By default, only Ready and MainCommitted postings that
 /// are not under handoff review are returned. When includeReview is true, postings stuck in
 /// MainCommitStarted or DetailCommitStarted are added, and the review exclusion is lifted. Results
 /// follow the deferred table's rowid, which gives a stable order.
 /// </summary>
 public IReadOnlyList<CommercialSalePosting> ReadDeferredReceipts(string targetId,int maximum=20,bool includeReview=false){if(maximum<1||maximum>100)throw new ArgumentOutOfRangeException(nameof(maximum));using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction(true);using var command=Command(db,tx,"SELECT p.sale_id,p.target_id,p.state,p.revision,p.payload,payload_hash\r\nFROM commercial_deferred_receipt d JOIN commercial_sale_posting p ON p.sale_id=d.sale_id\r\nWHERE d.target_id=$target AND p.target_id=d.target_id\r\n  AND (p.state IN ($ready,$main) OR ($review=1 AND p.state IN ($mainstarted,$detailstarted)))\r\n  AND NOT EXISTS(SELECT 1 FROM commercial_sale_outbox q WHERE q.sale_id=p.sale_id)\r\n  AND ($review=1 OR NOT EXISTS(SELECT 1 FROM commercial_paid_handoff_review r WHERE r.sale_id=p.sale_id))\r\nORDER BY d.rowid LIMIT $maximum",("$target",targetId),("$ready",(int)SalePostingState.Ready),("$main",(int)SalePostingState.MainCommitted),("$mainstarted",(int)SalePostingState.MainCommitStarted),("$detailstarted",(int)SalePostingState.DetailCommitStarted),("$review",includeReview?1:0),("$maximum",maximum));using var reader=command.ExecuteReader();var result=new List<CommercialSalePosting>();while(reader.Read())result.Add(DecodePosting(Guid.Parse(reader.GetString(0)),reader.GetString(1),reader.GetInt32(2),reader.GetInt64(3),reader.GetString(4),reader.GetString(5)));return result;}
 /// <summary>
 /// Before writing, checks that the posting exists and that its invoice equals the event's invoice.
 /// The event is then filed under the posting's target, not under a target supplied by the caller.
 /// </summary>
 public void RecordReceiptPostingEvent(ReceiptPostingEvent entry){using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();var saved=ReadPosting(db,tx,entry.SaleId)??throw new SaleConflictException("The event receipt is missing.");if(saved.Receipt.Invoice!=entry.Invoice)throw new SaleConflictException("The event does not belong to this saved receipt.");SaveReceiptPostingEvent(db,tx,saved,entry);tx.Commit();}
 private static void SaveReceiptPostingEvent(SqliteConnection db,SqliteTransaction tx,CommercialSalePosting saved,ReceiptPostingEvent entry)=>SaveProcessingEvent(db,tx,saved.Receipt.TargetId,entry);
 /// <summary>
 /// Only the states Saved, Review and Pending are accepted. Reason is limited to 512 characters,
 /// and table and field to 64 each. The key is JSON of the sale id, state, reason, table and field.
 /// Repeating an identical event therefore leaves one row and overwrites only occurred_at with the
 /// latest written time; invoice and target are not part of the key.
 /// </summary>
 private static void SaveProcessingEvent(SqliteConnection db,SqliteTransaction tx,string targetId,ReceiptPostingEvent entry){if(entry.State is not("Saved" or "Review" or "Pending")||entry.Reason.Length>512||entry.Table.Length>64||entry.Field.Length>64)throw new ArgumentException("Invalid receipt event metadata.");Execute(db,tx,"INSERT INTO commercial_receipt_event VALUES($key,$id,$target,$invoice,$at,$state,$reason,$table,$field)\r\nON CONFLICT(event_key) DO UPDATE SET occurred_at=excluded.occurred_at",("$key",JsonSerializer.Serialize(new{sale=entry.SaleId,entry.State,entry.Reason,entry.Table,entry.Field})),("$id",entry.SaleId.ToString()),("$target",targetId),("$invoice",entry.Invoice),("$at",entry.At.ToString("O")),("$state",entry.State),("$reason",entry.Reason),("$table",entry.Table),("$field",entry.Field));}
 /// <summary>
 /// The maximum must be between 1 and 100 by default and at most 500. Rows are sorted by the stored
 /// round-trip timestamp text in descending order. No transaction is used because this is a single
 /// read.
 /// </summary>
 public IReadOnlyList<ReceiptPostingEvent> ReadReceiptPostingEvents(string targetId,int maximum=100){if(maximum<1||maximum>500)throw new ArgumentOutOfRangeException(nameof(maximum));using SqliteConnection db=Open();using var command=Command(db,null,"SELECT sale_id,invoice,occurred_at,state,reason,table_name,field_name FROM commercial_receipt_event WHERE target_id=$target ORDER BY occurred_at DESC LIMIT $maximum",("$target",targetId),("$maximum",maximum));using var reader=command.ExecuteReader();var result=new List<ReceiptPostingEvent>();while(reader.Read())result.Add(new(Guid.Parse(reader.GetString(0)),reader.GetString(1),DateTimeOffset.Parse(reader.GetString(2)),reader.GetString(3),reader.GetString(4),reader.GetString(5),reader.GetString(6)));return result;}
 /// <summary>
 /// Rejects the request unless every identifier is non-empty and the revision is at least zero.
 /// readAt must be set, and the response code must equal the one accepted value. The ECR reference
 /// must be 1 to 16 printable ASCII characters with no spaces, and the target must be empty or
 /// exactly 64 hex digits.
 /// </summary>
 public ReceiptDocument RecordEbtBalanceInquiryReceipt(SaleSnapshot source,TenderKind kind,Guid inquiryId,JalreraEbtBalances balances,string ecrReference,string reference,string authorization,string lastFour,DateTimeOffset readAt,JalreraResponseDetail detail,string targetId,ReceiptFormatProfile format){if(inquiryId==Guid.Empty||source.Header.SaleId==Guid.Empty||source.Header.Revision<0||detail.Id==Guid.Empty||readAt==default||detail.ResponseCode!="000000"||ecrReference.Length is<1 or>16||ecrReference.Any(c=>c<'!'||c>'~')||(targetId.Length!=0&&(targetId.Length!=64||targetId.Any(c=>!Uri.IsHexDigit(c)))))throw new SaleConflictException("The EBT inquiry receipt does not identify its original successful response.");
  // lastFour is kept only when it is exactly four ASCII digits; otherwise it becomes empty. The
  // approval message comes from a response detail built from the authorization alone. Any kind
  // other than EbtFood gets the Cash title. The inquiry id serves as the document's own id, the
  // amount is zero, and the left margin is forced to 0.
  format.Validate();var last4=lastFour.Length==4&&lastFour.All(char.IsAsciiDigit)?lastFour:"";var approvalMessage=JalreraResponseDetail.Create("",authorization,"","","").ResponseMessage;var lines=FoxProVoucherLayout.FormatEbtBalanceInquiry(kind,balances,last4,reference,approvalMessage,readAt,source.Header.Station,source.Header.Cashier,detail);var document=new ReceiptDocument(inquiryId,source.Header.SaleId,inquiryId,source.Header.Station,source.Header.Cashier,targetId,"",ReceiptDocumentKind.Inquiry,readAt,0,kind==TenderKind.EbtFood?"EBT Food balance inquiry":"EBT Cash balance inquiry",lines,ecrReference,approvalMessage,last4,1,false){Format=format with{LeftMargin=0}};using SqliteConnection db=Open();using SqliteTransaction tx=db.BeginTransaction();
  // Makes retries idempotent. An existing ticket with this id is compared as JSON against the new
  // document, after the new title and text pass through ReceiptPaper.DisplayText. A match returns
  // the saved copy; any difference throws instead of overwriting.
  var existing=ReadDocument(db,tx,"ticket",inquiryId);if(existing!=null){if(JsonSerializer.Serialize(existing)!=JsonSerializer.Serialize(document with{Title=ReceiptPaper.DisplayText(document.Title),Text=ReceiptPaper.DisplayText(document.Text)}))throw new SaleConflictException("The saved EBT inquiry identity already has different response information.");tx.Commit();return existing;}
  // Freezing the source, saving the document and queuing its output as Ready share one
  // transaction, so a document is never queued without being saved.
  FreezeCardReceiptSource(db,tx,source);SaveDocument(db,tx,document);Execute(db,tx,"INSERT INTO jalrera_response_output(document_id,state) VALUES($id,'Ready')",("$id",inquiryId.ToString()));tx.Commit();return document;}
 #region eWIC APL
 /// <summary>
 /// Holds one version row per program, which is the latest import. Items are keyed by program,
 /// indicator and UPC; categories by program, category and subcategory.
 /// </summary>
 private static void InitializeEwic(SqliteConnection db)=>Execute(db,null,"CREATE TABLE IF NOT EXISTS ewic_apl_version(program_id INTEGER PRIMARY KEY, payload TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS ewic_apl_item(program_id INTEGER NOT NULL REFERENCES ewic_apl_version(program_id),\n  indicator TEXT NOT NULL, upc TEXT NOT NULL, payload TEXT NOT NULL, PRIMARY KEY(program_id,indicator,upc));\nCREATE TABLE IF NOT EXISTS ewic_apl_category(program_id INTEGER NOT NULL REFERENCES ewic_apl_version(program_id),\n  category TEXT NOT NULL, subcategory TEXT NOT NULL, payload TEXT NOT NULL, PRIMARY KEY(program_id,category,subcategory));");
 public EwicCatalogVersion ImportEwicCatalog(EwicProgram program,Stream source,string fileName){
  program.Validate();using var copy=new MemoryStream();var buffer=new byte[81920];int count;
  // Copies the stream in 80 KB chunks and checks the size before each write. A file of exactly
  // 104,857,600 bytes is accepted, and one more byte throws.
  while((count=source.Read(buffer,0,buffer.Length))>0){if(copy.Length+count>104_857_600)throw new InvalidDataException("The APL download exceeds 100 MB.");copy.Write(buffer,0,count);}
  // The uppercase hex SHA-256 covers the raw bytes before any decoding. The code-page provider
  // must be registered before code page 1252 can be requested.
  var contentHash=Convert.ToHexString(SHA256.HashData(copy.GetBuffer().AsSpan(0,checked((int)copy.Length))));copy.Position=0;System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
  // Decodes as Windows-1252 unless a byte order mark says otherwise.
  using var reader=new StreamReader(copy,System.Text.Encoding.GetEncoding(1252),detectEncodingFromByteOrderMarks:true,leaveOpen:true);
  // Only the file name, without its directory, is recorded. The item and category counts come from
  // the parsed catalog.
  var catalog=EwicAplParser.Read(reader);var version=new EwicCatalogVersion(program.Id,program.VendorId,program.BinList,Path.GetFileName(fileName),contentHash,DateTimeOffset.UtcNow,catalog.Items.Count,catalog.Categories.Count);
  using var db=Open();using var tx=db.BeginTransaction();
  Execute(db,tx,"INSERT INTO ewic_apl_version VALUES($id,$payload) ON CONFLICT(program_id) DO UPDATE SET payload=excluded.payload",("$id",program.Id),("$payload",JsonSerializer.Serialize(version)));
  // Clears the program's old rows so the import fully replaces them. If anything later fails, the
  // rollback restores the previous catalog.
  Execute(db,tx,"DELETE FROM ewic_apl_item WHERE program_id=$id",("$id",program.Id));Execute(db,tx,"DELETE FROM ewic_apl_category WHERE program_id=$id",("$id",program.Id));
  // A single prepared command is reused, with only the per-item parameters changing. A duplicate
  // indicator and UPC pair in the catalog breaks the primary key and aborts the whole import.
  using(var insert=Command(db,tx,"INSERT INTO ewic_apl_item VALUES($id,$indicator,$upc,$payload)",("$id",program.Id),("$indicator",""),("$upc",""),("$payload","")))
   {insert.Prepare();foreach(var item in catalog.Items){insert.Parameters["$indicator"].Value=item.Indicator;insert.Parameters["$upc"].Value=item.Upc;insert.Parameters["$payload"].Value=JsonSerializer.Serialize(item);insert.ExecuteNonQuery();}}
  // Categories follow the same pattern, so a duplicate category and subcategory pair also aborts
  // the import.
  using(var insert=Command(db,tx,"INSERT INTO ewic_apl_category VALUES($id,$cat,$sub,$payload)",("$id",program.Id),("$cat",""),("$sub",""),("$payload","")))
   {insert.Prepare();foreach(var category in catalog.Categories){insert.Parameters["$cat"].Value=category.Category;insert.Parameters["$sub"].Value=category.Subcategory;insert.Parameters["$payload"].Value=JsonSerializer.Serialize(category);insert.ExecuteNonQuery();}}
  tx.Commit();return version;
 }
 /// <summary>
 /// Returns null when this program has never been imported.
 /// </summary>
 public EwicCatalogVersion ReadEwicCatalogVersion(int programId){using var db=Open();return Scalar(db,null,"SELECT payload FROM ewic_apl_version WHERE program_id=$id",("$id",programId)) is string payload?JsonSerializer.Deserialize<EwicCatalogVersion>(payload):null;}
 /// <summary>
 /// Throws if there is no import, or if the stored VendorId or BinList differs from the program's
 /// current values. Lookups against a list imported for other settings are refused.
 /// </summary>
 private static void RequireProgram(SqliteConnection db,SqliteTransaction tx,EwicProgram program){
  var payload=Scalar(db,tx,"SELECT payload FROM ewic_apl_version WHERE program_id=$id",("$id",program.Id)) as string;var version=payload==null?null:JsonSerializer.Deserialize<EwicCatalogVersion>(payload);
  if(version==null)throw new InvalidOperationException("Import the APL for "+program.Description+" in Options → APL Download.");
  if(version.VendorId!=program.VendorId||version.BinList!=program.BinList)throw new InvalidOperationException("The eWIC program changed in BackOffice. Import its matching APL again.");
 }
 public IReadOnlyDictionary<string,EwicItem> FindEwicItems(EwicProgram program,IEnumerable<string> barcodes){
  using var db=Open();using var tx=db.BeginTransaction();RequireProgram(db,tx,program);
  var result=new Dictionary<string,EwicItem>(StringComparer.Ordinal);using var command=Command(db,tx,"SELECT payload FROM ewic_apl_item WHERE program_id=$id AND upc=$upc",("$id",program.Id),("$upc",""));
  // Codes that are not 1 to 16 ASCII digits are skipped, as are codes with no match. A valid code
  // is zero-padded to 16 digits, so "12345" is looked up as "0000000000012345". The query ignores
  // the indicator, so a second row means the code exists under two indicators, which throws.
  // Results are keyed by the code as scanned, not padded. The reader is disposed at the end of
  // each iteration, before the command runs again.
  foreach(var scanned in barcodes.Distinct(StringComparer.Ordinal)){if(scanned.Length is <1 or >16||scanned.Any(c=>!char.IsAsciiDigit(c)))continue;command.Parameters["$upc"].Value=scanned.PadLeft(16,'0');using var reader=command.ExecuteReader();if(!reader.Read())continue;var item=JsonSerializer.Deserialize<EwicItem>(reader.GetString(0))!;if(reader.Read())throw new System.IO.InvalidDataException("This code matches both a UPC and a PLU in the APL. Correct the catalog before redeeming it.");result.Add(scanned,item);}
  tx.Commit();return result;
 }
 /// <summary>
 /// Keys take the form category/subcategory and use the default case-sensitive string comparison.
 /// </summary>
 public IReadOnlyDictionary<string,EwicCategory> ReadEwicCategories(EwicProgram program){using var db=Open();using var tx=db.BeginTransaction();RequireProgram(db,tx,program);using var command=Command(db,tx,"SELECT payload FROM ewic_apl_category WHERE program_id=$id",("$id",program.Id));using var reader=command.ExecuteReader();var result=new Dictionary<string,EwicCategory>();while(reader.Read()){var category=JsonSerializer.Deserialize<EwicCategory>(reader.GetString(0))!;result.Add(category.Category+"/"+category.Subcategory,category);}return result;}
 #endregion
}
