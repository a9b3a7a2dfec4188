/*
 * Receives catalog and station maintenance envelopes exactly once per client and operation. Each
 * receipt is journaled in a SQLite row keyed by client and operation, and moves from Ready to
 * Prepared, Applied and Committed, or ends as Ignored or Review. Account payment envelopes go to a
 * separate account inbox instead. A replay with the same hash returns the stored acknowledgement
 * or the stored identity, while a replay with a different hash is a conflict. The gateway must
 * report the identity through a callback, which records it as Prepared. The envelope is then
 * marked Applied, published, and marked Committed.
 */
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;
namespace OblaRo.Sync;
public sealed class SyncCatalogInbox
{
  /// <summary>
  /// Debug sessions are stored in a separate database next to the journal.
  /// </summary>
  private readonly string path; private readonly SyncDebugStore debug;
  public SyncCatalogInbox(string path)
  {
    // The path is made absolute so that the lock file, the debug store and the account inbox all
    // resolve beside it.
    this.path = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
    debug = new SyncDebugStore(Path.Combine(Path.GetDirectoryName(this.path)!,"sync-debug.sqlite"));
    using SqliteConnection c = Open(); using SqliteCommand x = c.CreateCommand();
    // UNIQUE(client,operation) allows one journal row per operation, which the lookup-or-insert
    // below relies on.
    x.CommandText = "PRAGMA journal_mode=WAL;\r\nCREATE TABLE IF NOT EXISTS catalog_inbox (\r\n  sequence INTEGER PRIMARY KEY AUTOINCREMENT,client TEXT NOT NULL,operation TEXT NOT NULL,\r\n  hash TEXT NOT NULL,payload TEXT NOT NULL,state TEXT NOT NULL,assigned INTEGER,UNIQUE(client,operation));";
    // The acknowledgement column that the queries below read and write is not in the CREATE
    // statement, so this call must add it before first use.
    x.ExecuteNonQuery(); global::OblaRo.Storage.SyncSqliteSchema.AddReceiptColumn(c,"catalog_inbox");
  }
  /// <summary>
  /// Each step opens its own unpooled connection, and lock waits fail after two seconds.
  /// </summary>
  private SqliteConnection Open() { SqliteConnection c = new(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false,DefaultTimeout=2}.ToString()); c.Open(); return c; }
  public async Task<CatalogQueueAcknowledgement> ReceiveAsync(CatalogQueueEnvelope envelope,ICatalogItemGateway gateway,CancellationToken cancellation,ISyncCatalogPublisher publisher)
  {
    CatalogQueueRules.Validate(envelope);
    // Account payments take this branch before the lock file is opened. For example, a journal at
    // inbox.sqlite sends them to inbox.accounts.sqlite.
    if (envelope.Maintenance?.AccountPayment is not null)
    { if (gateway is not IAccountPaymentGateway accounts) throw new CloseoutQueueConflictException("Account payments are not enabled on this server."); return await new SyncAccountInbox(Path.ChangeExtension(path,"accounts.sqlite")).ReceiveAsync(envelope,accounts,publisher,cancellation); }
    using FileStream lease = new(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    using SyncDebugSession diagnostic = new(debug,envelope.ClientId+":"+envelope.OperationId,"Station maintenance",envelope.Table,"ssocket",envelope.Station);
    // This holds the identity the journal knows. It changes only after MarkApplied has stored it.
    int? assigned=null;
    CatalogQueueAcknowledgement Result(int id)=>new(envelope.ClientId,envelope.TargetId,envelope.OperationId,envelope.PayloadHash,id);
    string state="Ready"; CatalogQueueAcknowledgement? output=null;
    // The lookup and the first insert run in one transaction, so two receipts cannot both insert
    // the row.
    using (SqliteConnection c=Open()) using (SqliteTransaction t=c.BeginTransaction()) using (SqliteCommand s=c.CreateCommand())
    {
      s.Transaction=t; s.CommandText="SELECT hash,state,assigned,acknowledgement FROM catalog_inbox WHERE client=$client AND operation=$op";
      s.Parameters.AddWithValue("$client",envelope.ClientId); s.Parameters.AddWithValue("$op",envelope.OperationId.ToString());
      bool found;
      using (SqliteDataReader r=s.ExecuteReader())
      {
        found=r.Read();
        if(found)
        {
          // The same operation sent again with other content is refused rather than applied twice.
          if(r.GetString(0)!=envelope.PayloadHash) throw new CloseoutQueueConflictException("The catalog operation was received with different details.");
          state=r.GetString(1); assigned=r.IsDBNull(2)?null:r.GetInt32(2);
          output=r.IsDBNull(3)?null:JsonSerializer.Deserialize<CatalogQueueAcknowledgement>(r.GetString(3));
        }
      }
      if(!found) { s.CommandText="INSERT INTO catalog_inbox(client,operation,hash,payload,state) VALUES($client,$op,$hash,$payload,'Ready')"; s.Parameters.AddWithValue("$hash",envelope.PayloadHash); s.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(envelope)); s.ExecuteNonQuery(); }
      t.Commit();
    }
    // A stored acknowledgement is replayed only while its outcome still matches the journal state.
    if(output is not null) { CatalogQueueRules.ValidateAcknowledgement(envelope,output); if(state!=SyncOperationOutcomes.Status(output.Outcome)) throw new InvalidDataException("The catalog receipt state changed."); diagnostic.Complete(state,"",""); return output; }
    if(state=="Ignored")throw new InvalidDataException("The ignored catalog receipt is missing.");
    // A committed replay returns the stored identity without calling the gateway or the publisher
    // again.
    if(state=="Committed" && assigned.HasValue) { diagnostic.Complete("Confirmed","",""); return Result(assigned.Value); }
    if(state=="Review"){diagnostic.Complete("Review","CONFLICT","");throw new CloseoutQueueConflictException("This catalog maintenance requires review.");}
    // Once the state is Applied, an ignored-operation exception can no longer turn the receipt
    // into Ignored.
    bool businessCompleted=state=="Applied";
    // The update must match client, operation and hash, and any affected count other than 1 is an
    // error. Passing no receipt clears the stored acknowledgement.
    void Move(string next,int? id,CatalogQueueAcknowledgement? receipt=null){using SqliteConnection c=Open();using SqliteCommand s=c.CreateCommand();s.CommandText="UPDATE catalog_inbox SET state=$state,assigned=$id,acknowledgement=$ack WHERE client=$client AND operation=$op AND hash=$hash";s.Parameters.AddWithValue("$ack",receipt is null?DBNull.Value:JsonSerializer.Serialize(receipt));s.Parameters.AddWithValue("$state",next);s.Parameters.AddWithValue("$id",id.HasValue?id.Value:DBNull.Value);s.Parameters.AddWithValue("$client",envelope.ClientId);s.Parameters.AddWithValue("$op",envelope.OperationId.ToString());s.Parameters.AddWithValue("$hash",envelope.PayloadHash);if(s.ExecuteNonQuery()!=1)throw new IOException("The catalog server journal could not confirm this operation.");}
    void MarkApplied(int value)
    {
      // This rejects zero or negative identities and any identity that differs from one already
      // assigned. For example, if 42 is stored, a callback with 43 is a conflict.
      if(value<=0 || assigned.HasValue&&assigned!=value)throw new CloseoutQueueConflictException("The assigned catalog identity changed.");
      // The identity is written as Prepared before the in-memory copy changes, so the copy never
      // runs ahead of the journal.
      Move("Prepared",value,null);
      assigned=value;
    }
    try
    {
      // The publisher is checked before any business change is made.
      await publisher.ValidateAsync(cancellation);
      // When the state is Applied with a known identity, the save is skipped and only publication
      // is retried. Otherwise the known identity is passed to the gateway so that a retry reuses
      // it.
      int id=state=="Applied"&&assigned.HasValue?assigned.Value:envelope.Change is not null?await gateway.SaveCatalogItemAsync(new CatalogItemSave(envelope.Change,assigned,false,false),MarkApplied,cancellation):await(gateway as IStationMaintenanceGateway??throw new InvalidOperationException("This server does not support station maintenance.")).SaveStationMaintenanceAsync(envelope.Maintenance!,assigned,MarkApplied,cancellation);
      // The gateway must have called MarkApplied with the identity it returns.
      if(assigned!=id)throw new CloseoutQueueConflictException("The catalog was not prepared durably before confirmation.");
      // Applied is recorded before publishing, so a failed publication repeats only the publishing
      // step.
      businessCompleted=true; Move("Applied",id,null);
      SyncTransactionTrace.Record("Applied","","","Maintenance committed on the server. LOGSERVER publication is still pending.","");
      await publisher.PublishAsync(envelope,id,cancellation);
      Move("Committed",id,null);
      diagnostic.Complete("Committed","",""); return Result(id);
    }
    catch(SyncOperationIgnoredException error)when(!businessCompleted)
    {
      // The ignored acknowledgement carries identity 0 and the reason as an omission.
      CatalogQueueAcknowledgement ignored=Result(0) with{Outcome=Core.SyncOperationOutcome.Ignored,Omissions=new[]{error.ToOmission()}};
      CatalogQueueRules.ValidateAcknowledgement(envelope,ignored);
      // The stored acknowledgement lets later replays return it through the replay check above.
      using(SqliteConnection c=Open())using(SqliteCommand s=c.CreateCommand()){s.CommandText="UPDATE catalog_inbox SET state='Ignored',assigned=0,acknowledgement=$ack WHERE client=$client AND operation=$op AND hash=$hash";s.Parameters.AddWithValue("$ack",JsonSerializer.Serialize(ignored));s.Parameters.AddWithValue("$client",envelope.ClientId);s.Parameters.AddWithValue("$op",envelope.OperationId.ToString());s.Parameters.AddWithValue("$hash",envelope.PayloadHash);if(s.ExecuteNonQuery()!=1)throw new IOException("The catalog server journal could not confirm this operation.");}
      SyncTransactionTrace.Record("Ignored",error.Table,error.Field,error.Reason,"");diagnostic.Complete("Ignored","","");return ignored;
    }
    catch(SaleConflictException error){CloseoutQueueConflictException conflict=new(error.Message);diagnostic.Failed(conflict);Move("Review",assigned);throw conflict;}
    catch(Exception error){diagnostic.Failed(error);throw;}
  }
}
