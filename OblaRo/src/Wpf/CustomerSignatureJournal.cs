/*
 * Stores and reads customer signature evidence in a table of the station's SQLite commercial
 * journal, keyed by signature request and by payment operation. The constructor checks the station
 * and journal file and creates the table and index if they are missing. Save validates the
 * identifiers and the PNG or ink content and computes a SHA-256 evidence hash. In one transaction
 * it then either returns an identical earlier row or checks the sale header and inserts a new row.
 * FindByPayment and the replay path both check each row they read again, hash included, before
 * building a receipt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Core = OblaRo.Core;
namespace OblaRo.Wpf;

internal sealed partial class CustomerSignatureJournal
{
    /// <summary>
    /// Byte limit for signature content, matching the length CHECK in the table definition.
    /// </summary>
    const int MaximumSignatureBytes = 262_144;
    /// <summary>
    /// Pixel limit for PNG signatures: 2048 by 2048 gives exactly 4,194,304 and passes, while 2049
    /// by 2048 is rejected.
    /// </summary>
    const int MaximumSignaturePixels = 4_194_304;
    /// <summary>
    /// gate serialises all database work in this instance, and each call opens and disposes its own
    /// connection.
    /// </summary>
    readonly string connectionString, journalPath; readonly int station; readonly object gate=new();
    internal CustomerSignatureJournal(string commercialJournalPath,int station)
    {
        if(station<1||station>99)throw new ArgumentOutOfRangeException(nameof(station));
        // Only a path with a .sqlite extension is accepted, compared without regard to case.
        if(string.IsNullOrWhiteSpace(commercialJournalPath)||!string.Equals(Path.GetExtension(commercialJournalPath),".sqlite",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Use the active commercial station journal.",nameof(commercialJournalPath));
        journalPath=Path.GetFullPath(commercialJournalPath); if(!File.Exists(journalPath))throw new FileNotFoundException("The active commercial station journal was not found.",journalPath);
        // Pooling is off, so disposing a connection closes the file handle rather than keeping it
        // in a pool.
        this.station=station; connectionString=new SqliteConnectionStringBuilder{DataSource=journalPath,Pooling=false}.ToString();
        // The CHECK constraints in the table repeat the C# validation, so rows written by other
        // code must meet the same ranges.
        lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText="""
CREATE TABLE IF NOT EXISTS customer_signature_consent (
  request_id TEXT PRIMARY KEY,
  payment_operation_id TEXT NOT NULL UNIQUE,
  sale_id TEXT NOT NULL,
  sale_revision INTEGER NOT NULL CHECK(sale_revision >= 0),
  station INTEGER NOT NULL CHECK(station BETWEEN 1 AND 99),
  tender TEXT NOT NULL CHECK(tender IN ('Cash','Credit','Debit')),
  encoding INTEGER NOT NULL CHECK(encoding IN (1,2)),
  saved_ticks INTEGER NOT NULL,
  signature BLOB NOT NULL CHECK(length(signature) BETWEEN 16 AND 262144),
  evidence_hash TEXT NOT NULL CHECK(length(evidence_hash) = 64));
CREATE INDEX IF NOT EXISTS customer_signature_sale
  ON customer_signature_consent(sale_id,sale_revision,payment_operation_id);
""";c.ExecuteNonQuery();}
    }
    /// <summary>
    /// Saving is idempotent: repeating a call with identical arguments returns the receipt of the
    /// first save, with its original timestamp.
    /// </summary>
    internal SavedCustomerSignature Save(Guid saleId,long saleRevision,Core.TenderKind tender,Guid paymentOperationId,Guid requestId,CustomerSignatureEncoding encoding,ReadOnlyMemory<byte> signature)
    {
        ValidateIdentity(saleId,saleRevision,tender,paymentOperationId,requestId,encoding);
        // The bytes are copied once, so validation, hashing and the insert all see the same
        // content even if the caller's buffer changes.
        var content=signature.ToArray();ValidateContent(content,encoding);
        var hash=EvidenceHash(saleId,saleRevision,station,tender,paymentOperationId,requestId,encoding,content);
        lock(gate){using var db=Open();using var tx=db.BeginTransaction();
            // Matching by request id OR payment id catches reuse of either id, and every matched
            // row is checked for integrity before it is compared.
            var existing=ReadMatches(db,tx,requestId,paymentOperationId);if(existing.Count>0){
                // Two matches, for example one row per id, or one row that differs in any field,
                // count as a conflict.
                if(existing.Count!=1||!Same(existing[0],saleId,saleRevision,tender,paymentOperationId,requestId,encoding,content,hash))throw new Core.SaleConflictException("This customer signature request or payment operation already has different evidence.");
                // The transaction only read data here, so committing it just ends it.
                tx.Commit();return existing[0].Receipt(journalPath);}
            using(var c=db.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT station,revision FROM sale_header WHERE sale_id=$sale";c.Parameters.AddWithValue("$sale",saleId.ToString());
                using var r=c.ExecuteReader();if(!r.Read())throw new Core.SaleConflictException("The customer signature does not belong to the active sale.");
                // The sale must still belong to this station and be at exactly the revision the
                // signature was taken for.
                if(r.GetInt32(0)!=station||r.GetInt64(1)!=saleRevision)throw new Core.SaleConflictException("The active sale changed before the customer signature was saved.");}
            var saved=DateTimeOffset.UtcNow;using(var i=db.CreateCommand()){i.Transaction=tx;i.CommandText="""
INSERT INTO customer_signature_consent
  (request_id,payment_operation_id,sale_id,sale_revision,station,tender,encoding,
   saved_ticks,signature,evidence_hash)
VALUES($request,$payment,$sale,$revision,$station,$tender,$encoding,$saved,$signature,$hash)
""";Add(i,"$request",requestId.ToString());Add(i,"$payment",paymentOperationId.ToString());Add(i,"$sale",saleId.ToString());
                Add(i,"$revision",saleRevision);Add(i,"$station",station);Add(i,"$tender",tender.ToString());Add(i,"$encoding",(int)encoding);
                Add(i,"$saved",saved.UtcTicks);Add(i,"$signature",content);Add(i,"$hash",hash);
                if(i.ExecuteNonQuery()!=1)throw new IOException("The customer signature was not saved.");}
            // The receipt is built from the values that were inserted, without reading the row
            // back.
            tx.Commit();return Receipt(requestId,paymentOperationId,saleId,saleRevision,tender,encoding,saved,content.Length,hash);}
    }
    /// <summary>
    /// Returns null when no row exists, and throws InvalidDataException when the stored row fails
    /// validation.
    /// </summary>
    internal SavedCustomerSignature? FindByPayment(Guid paymentOperationId)
    {
        if(paymentOperationId==Guid.Empty)throw new ArgumentException("A payment operation ID is required.",nameof(paymentOperationId));
        lock(gate){using var db=Open();using var c=db.CreateCommand();c.CommandText="""
SELECT request_id,payment_operation_id,sale_id,sale_revision,station,tender,encoding,
       saved_ticks,signature,evidence_hash
FROM customer_signature_consent WHERE payment_operation_id=$payment
""";Add(c,"$payment",paymentOperationId.ToString());using var r=c.ExecuteReader();if(!r.Read())return null;
            var stored=Map(r);ValidateStored(stored);return stored.Receipt(journalPath);}
    }
    /// <summary>
    /// Each connection waits up to 5000 ms on a locked database and uses full sync for durable
    /// writes.
    /// </summary>
    SqliteConnection Open(){var db=new SqliteConnection(connectionString);db.Open();using var c=db.CreateCommand();c.CommandText="PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";c.ExecuteNonQuery();return db;}
    void ValidateIdentity(Guid saleId,long saleRevision,Core.TenderKind tender,Guid paymentOperationId,Guid requestId,CustomerSignatureEncoding encoding)
    {
        if(saleId==Guid.Empty||paymentOperationId==Guid.Empty||requestId==Guid.Empty||saleRevision<0)throw new ArgumentException("The customer signature identity is invalid.");
        if(tender is not (Core.TenderKind.Cash or Core.TenderKind.Credit or Core.TenderKind.Debit))throw new ArgumentException("A customer signature can be saved only for Cash, Credit or Debit.");
        if(encoding is not (CustomerSignatureEncoding.InkPngRfc2144 or CustomerSignatureEncoding.WindowsInkIsf))throw new ArgumentException("The customer signature encoding is invalid.",nameof(encoding));
    }
    /// <summary>
    /// Content must be 16 to 262,144 bytes. PNG data is checked only in its header, while ink data
    /// is fully parsed.
    /// </summary>
    static void ValidateContent(byte[] content,CustomerSignatureEncoding encoding)
    {
        if(content.Length<16||content.Length>MaximumSignatureBytes)throw new InvalidDataException("The customer signature is empty or too large.");
        if(encoding==CustomerSignatureEncoding.InkPngRfc2144)
        {
            // PNG signature, then the IHDR chunk with big-endian width and height.
            ReadOnlySpan<byte> png=[137,80,78,71,13,10,26,10];
            // At least 24 bytes are needed to read the IHDR width and height at offsets 16 and 20.
            if(content.Length<24||!content.AsSpan(0,8).SequenceEqual(png)||!content.AsSpan(12,4).SequenceEqual("IHDR"u8))throw new InvalidDataException("The customer signature is not a PNG image.");
            ulong width=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(content.AsSpan(16,4)),height=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(content.AsSpan(20,4));
            // Width and height are widened to ulong, so even two maximal 32-bit values cannot
            // overflow when multiplied.
            if(width==0||height==0||width*height>MaximumSignaturePixels)throw new InvalidDataException("The customer signature image size is invalid.");
            return;
        }
        System.Windows.Ink.StrokeCollection strokes;
        // Parsing errors of the types listed are rethrown as InvalidDataException, and any other
        // exception passes through unchanged.
        try{using var stream=new MemoryStream(content,false);strokes=new System.Windows.Ink.StrokeCollection(stream);}
        catch(Exception error)when(error is ArgumentException or InvalidOperationException or IOException or FormatException){throw new InvalidDataException("The customer signature ink is invalid.",error);}
        if(strokes.Count==0)throw new InvalidDataException("The customer signature is empty.");
    }
    /// <summary>
    /// The hash covers the identity fields and the content, so changing any stored column except
    /// saved_ticks makes the check fail.
    /// </summary>
    static string EvidenceHash(Guid saleId,long saleRevision,int station,Core.TenderKind tender,Guid paymentOperationId,Guid requestId,CustomerSignatureEncoding encoding,byte[] signature)
    {
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A zero byte ends each text field, so moving characters from one field to the next
        // changes the hashed bytes.
        void Text(string value){hash.AppendData(Encoding.UTF8.GetBytes(value));hash.AppendData([0]);}
        Text("OblaRo.CustomerSignature.v1");Text(requestId.ToString("N"));Text(paymentOperationId.ToString("N"));Text(saleId.ToString("N"));
        Text(saleRevision.ToString(CultureInfo.InvariantCulture));Text(station.ToString(CultureInfo.InvariantCulture));Text(tender.ToString());
        // The content is appended raw, with no terminator, as the final field. The result is 64
        // uppercase hex characters.
        Text(((int)encoding).ToString(CultureInfo.InvariantCulture));hash.AppendData(signature);return Convert.ToHexString(hash.GetHashAndReset());
    }
    /// <summary>
    /// Reads and validates all matching rows inside the caller's transaction. At most two can
    /// match, because both ids are unique.
    /// </summary>
    List<StoredSignature> ReadMatches(SqliteConnection db,SqliteTransaction tx,Guid requestId,Guid paymentOperationId)
    {
        using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="""
SELECT request_id,payment_operation_id,sale_id,sale_revision,station,tender,encoding,
       saved_ticks,signature,evidence_hash
FROM customer_signature_consent
WHERE request_id=$request OR payment_operation_id=$payment
""";Add(c,"$request",requestId.ToString());Add(c,"$payment",paymentOperationId.ToString());
        using var r=c.ExecuteReader();var result=new List<StoredSignature>();while(r.Read())result.Add(Map(r));foreach(var x in result)ValidateStored(x);return result;
    }
    /// <summary>
    /// Columns are read by position, so this must stay in step with the SELECT lists. Ticks are
    /// read as UTC, and an unknown tender name throws.
    /// </summary>
    static StoredSignature Map(SqliteDataReader reader)=>new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),Guid.Parse(reader.GetString(2)),reader.GetInt64(3),reader.GetInt32(4),Enum.Parse<Core.TenderKind>(reader.GetString(5)),(CustomerSignatureEncoding)reader.GetInt32(6),new(reader.GetInt64(7),TimeSpan.Zero),(byte[])reader[8],reader.GetString(9));
    void ValidateStored(StoredSignature stored)
    {
        // A row written for another station, or one with zero ticks, is rejected before any other
        // check.
        if(stored.Station!=station||stored.SavedAt==default)throw new InvalidDataException("The saved customer signature has an invalid station or timestamp.");
        ValidateIdentity(stored.SaleId,stored.SaleRevision,stored.Tender,stored.PaymentOperationId,stored.RequestId,stored.Encoding);ValidateContent(stored.Content,stored.Encoding);
        var expected=EvidenceHash(stored.SaleId,stored.SaleRevision,stored.Station,stored.Tender,stored.PaymentOperationId,stored.RequestId,stored.Encoding,stored.Content);
        // The stored hash must be exactly 64 characters of 0 to 9 and A to F, so lowercase hex
        // fails. The comparison runs in fixed time.
        if(stored.EvidenceHash.Length!=64||stored.EvidenceHash.Any(c=>c is<'0' or>'9' and<'A' or>'F')||!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(stored.EvidenceHash),Encoding.ASCII.GetBytes(expected)))throw new InvalidDataException("The saved customer signature failed its integrity check.");
    }
    /// <summary>
    /// Every field and the content bytes must match. SavedAt is not compared, so a replay at a
    /// later time still matches.
    /// </summary>
    bool Same(StoredSignature stored,Guid saleId,long saleRevision,Core.TenderKind tender,Guid paymentOperationId,Guid requestId,CustomerSignatureEncoding encoding,byte[] content,string hash)=>stored.RequestId==requestId&&stored.PaymentOperationId==paymentOperationId&&stored.SaleId==saleId&&stored.SaleRevision==saleRevision&&stored.Station==station&&stored.Tender==tender&&stored.Encoding==encoding&&stored.Content.AsSpan().SequenceEqual(content)&&string.Equals(stored.EvidenceHash,hash,StringComparison.Ordinal);
    /// <summary>
    /// The locator is the table name followed by the request id as 32 hex digits without hyphens.
    /// </summary>
    SavedCustomerSignature Receipt(Guid requestId,Guid paymentOperationId,Guid saleId,long saleRevision,Core.TenderKind tender,CustomerSignatureEncoding encoding,DateTimeOffset savedAt,int byteLength,string hash)=>new(requestId,paymentOperationId,saleId,saleRevision,station,tender,encoding,savedAt,byteLength,hash,journalPath,"customer_signature_consent/"+requestId.ToString("N"));
    static void Add(SqliteCommand command,string name,object value)=>command.Parameters.AddWithValue(name,value);
    /// <summary>
    /// One row of customer_signature_consent as read back by Map.
    /// </summary>
    sealed record StoredSignature(Guid RequestId,Guid PaymentOperationId,Guid SaleId,long SaleRevision,int Station,Core.TenderKind Tender,CustomerSignatureEncoding Encoding,DateTimeOffset SavedAt,byte[] Content,string EvidenceHash)
    {
        /// <summary>
        /// Builds the same receipt shape as the Save path, taking the byte length from the stored
        /// content.
        /// </summary>
        internal SavedCustomerSignature Receipt(string path)=>new(RequestId,PaymentOperationId,SaleId,SaleRevision,Station,Tender,Encoding,SavedAt,Content.Length,EvidenceHash,path,"customer_signature_consent/"+RequestId.ToString("N"));
    }
}
