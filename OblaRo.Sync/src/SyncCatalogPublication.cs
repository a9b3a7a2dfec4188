/*
 * Publishes a batch of sync log records to the log server at most once per client operation, using
 * a SQLite journal so that a retry resumes earlier progress. PublishAsync first reads the journal
 * row for the operation. A new operation takes a snapshot through the delegate and stores it as
 * Ready. A Ready operation commits through the destination, whose callback records the assigned
 * sequences as Prepared. A Prepared operation confirms those stored sequences. Every path that
 * completes ends with the row marked Committed.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;
namespace OblaRo.Sync;
public sealed class SyncCatalogPublication:ISyncCatalogPublisher
{
 /// <summary>
 /// snapshot builds the record batch from the envelope and the assigned count; it runs only when no
 /// journal row exists yet.
 /// </summary>
 readonly string path;readonly ISyncLogServerDestination destination;readonly Func<CatalogQueueEnvelope,int,CancellationToken,Task<IReadOnlyList<SyncLogRecord>>> snapshot;
 public SyncCatalogPublication(string path,ISyncLogServerDestination destination,Func<CatalogQueueEnvelope,int,CancellationToken,Task<IReadOnlyList<SyncLogRecord>>>snapshot)
 {this.path=path;this.destination=destination;this.snapshot=snapshot;Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
  // WAL mode is set here, and the table holds one row per operation whose ids column stays null
  // until the Prepared state.
  using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS publication(operation TEXT PRIMARY KEY,hash TEXT NOT NULL,payload TEXT NOT NULL,ids TEXT,state TEXT NOT NULL);";cmd.ExecuteNonQuery();}
 public Task ValidateAsync(CancellationToken cancellation)=>destination.ValidateAsync(cancellation);
 public async Task PublishAsync(CatalogQueueEnvelope envelope,int assigned,CancellationToken cancellation)
 {
  // The journal key joins ClientId and OperationId with a colon.
  var operation=envelope.ClientId+":"+envelope.OperationId;IReadOnlyList<SyncLogRecord>? records=null;IReadOnlyList<long>? ids=null;
  using(var c=Open()){using var cmd=c.CreateCommand();cmd.CommandText="SELECT hash,payload,ids,state FROM publication WHERE operation=$op";cmd.Parameters.AddWithValue("$op",operation);
   // A stored row whose hash differs from the envelope's payload hash is a conflict, not a
   // republish.
   using var r=cmd.ExecuteReader();if(r.Read()){if(r.GetString(0)!=envelope.PayloadHash)throw new CloseoutQueueConflictException("The replication publication changed.");
    // A Ready or Prepared row reuses its stored records, so a retry sends the same batch.
    if(r.GetString(3)=="Committed")return;records=JsonSerializer.Deserialize<SyncLogRecord[]>(r.GetString(1))??throw new InvalidDataException("Invalid replication snapshot.");ids=r.IsDBNull(2)?null:JsonSerializer.Deserialize<long[]>(r.GetString(2));}}
  // The batch must have 1 to 3005 records with XML lengths totalling at most 8,000,000, and it is
  // journaled before anything is sent.
  if(records is null){records=await snapshot(envelope,assigned,cancellation);if(records.Count is <1 or >3005 || records.Sum(x=>(long)x.Xml.Length)>8_000_000)throw new SyncReviewException("The maintenance replication batch is empty or exceeds its limit.");
   using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO publication(operation,hash,payload,state) VALUES($op,$hash,$payload,'Ready')";
   cmd.Parameters.AddWithValue("$op",operation);cmd.Parameters.AddWithValue("$hash",envelope.PayloadHash);cmd.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(records));cmd.ExecuteNonQuery();}
  // Stored ids come from an earlier Prepared run, so the batch is confirmed instead of committed
  // again.
  if(ids is not null)
  {if(ids.Count!=records.Count||ids.Distinct().Count()!=ids.Count||ids.Any(x=>x<=0))throw new SyncReviewException("Invalid prepared LOGSERVER sequence evidence.");await destination.ConfirmAsync(records,ids,cancellation);}
  else{await destination.CommitAsync(records,values=>{if(values.Count!=records.Count||values.Any(x=>x<=0)||values.Distinct().Count()!=values.Count)throw new SyncReviewException("LOGSERVER did not assign distinct sequences to the batch.");Save("Prepared",values);ids=values.ToArray();},cancellation);if(ids is null)throw new IOException("LOGSERVER did not prepare its sequence evidence.");}
  // Committed is written only after the destination call returns.
  Save("Committed",ids);SyncTransactionTrace.Record("Replication confirmed","LOGSQL","ID",$"{records.Count} records confirmed in LOGSERVER.","");
  // Save updates only the row matching both operation and hash and throws unless exactly one row
  // changes.
  void Save(string state,IReadOnlyList<long>? sequence)
  {using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="UPDATE publication SET state=$state,ids=$ids WHERE operation=$op AND hash=$hash";
   cmd.Parameters.AddWithValue("$state",state);cmd.Parameters.AddWithValue("$ids",(object?)(sequence is null?null:JsonSerializer.Serialize(sequence))??DBNull.Value);cmd.Parameters.AddWithValue("$op",operation);cmd.Parameters.AddWithValue("$hash",envelope.PayloadHash);
   if(cmd.ExecuteNonQuery()!=1)throw new IOException("The replication journal could not save its confirmation.");}
 }
 /// <summary>
 /// Pooling is off and the timeout is 2 seconds, and each caller disposes the connection it opens.
 /// </summary>
 SqliteConnection Open()
 {var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Pooling=false,DefaultTimeout=2}.ToString());
  connection.Open();return connection;}
}
