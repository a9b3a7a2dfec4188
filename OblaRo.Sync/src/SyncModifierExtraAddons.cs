/*
 * Brings the local Firebird MODIFIER table's XTRAADONS column into line with a source database in
 * two stages, both gated by a shared 30-second retry time. PrepareAsync runs a backed-up schema
 * migration once the local MODIFIER user table exists. If that migration reports it applied the
 * change, PrepareAsync flags a one-time value refresh. RefreshAsync runs only when the log
 * server's highest LOGSQL ID equals the caller's sequence. It copies source switch values onto
 * matching local IDs under table locks and writes a marker row to GALAXY_SCHEMA_VERSION so later
 * runs see the work is done.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;

namespace OblaRo.Sync;
internal sealed class SyncModifierExtraAddons {
/// <summary>
/// schemaReady, needsRefresh and refreshComplete are only ever set forward by this instance.
/// nextAttempt is the backoff that both PrepareAsync and RefreshAsync push 30 seconds ahead at the
/// start of each attempt.
/// </summary>
const string Table="MODIFIER", Field="XTRAADONS", Journal="GALAXY_SCHEMA_VERSION"; readonly SyncRuntimeConfiguration rq; bool schemaReady,needsRefresh,refreshComplete; DateTimeOffset nextAttempt;
public SyncModifierExtraAddons(SyncRuntimeConfiguration configuration){rq=configuration;}
/// <summary>
/// True while preparation is outstanding, or a requested refresh is not done, and the backoff has
/// passed. After a successful preparation nextAttempt is MinValue, so this becomes true at once if
/// a refresh is needed.
/// </summary>
internal bool NeedsCycle=>(!schemaReady||(needsRefresh&&!refreshComplete))&&DateTimeOffset.UtcNow>=nextAttempt;
string Identity=>SyncFirebird.Identity(rq.Address("DB"));
string RefreshIdentity=>Identity+":"+SyncFirebird.Identity(rq.Address("RDB"));
/// <summary>
/// Marker key built from the 26-character prefix plus the first 32 hex digits of a hash of both
/// database identities, giving 58 characters, within the 96-character parameter. A different local
/// or source database gives a different key.
/// </summary>
string RefreshId=>"261102-xtraaddons-refresh-"+Hash(RefreshIdentity)[..32];
/// <summary>
/// Stored beside the marker. Changing the hashed text makes existing markers fail in CompletedAsync
/// rather than be skipped.
/// </summary>
string RefreshChecksum=>Hash("XTRAADONS existing-ID refresh v1:"+RefreshIdentity);
/// <summary>
/// The backoff is set before any work, so a failure leaves a 30-second wait. If the local MODIFIER
/// user table is absent, the step reports Confirmed but leaves schemaReady false, so it is tried
/// again later.
/// </summary>
internal async Task PrepareAsync(CancellationToken cancellation){if(schemaReady||DateTimeOffset.UtcNow<nextAttempt)return;nextAttempt=DateTimeOffset.UtcNow.AddSeconds(30);using var diagnostic=Diagnostic("SCHEMA:"+Identity,"Modifier field preparation");try{await rq.Installation.EnsureUnchangedAsync(cancellation);await using var local=SyncFirebird.Connection(rq,"DB");var fingerprint=local.ConnectionString;await local.OpenAsync(cancellation);await using (var transaction=SyncFirebird.Transaction(local)) await using (var observed=SyncFirebird.Command(local,transaction,"SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='MODIFIER' AND COALESCE(RDB$SYSTEM_FLAG,0)=0")) {if(Convert.ToInt32(await observed.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture)==0){diagnostic?.Complete("Confirmed","","");return;}}
var identity=new MigrationTarget("DB","Firebird",Identity,fingerprint);var backup=Path.Combine(rq.WorkingDirectory,"schema-backups","modifier-xtraaddons");
// A result without backup evidence throws InvalidDataException, which Failure reports as Review,
// and the flags stay unchanged.
var result=await ModifierExtraAddonsMigration.EnsureAsync(identity,backup,null,cancellation);if(!result.BackupEvidenceAvailable)throw new InvalidDataException("Modifier preparation backup evidence is unavailable.");
// Only an Applied disposition requests the value refresh. Clearing the backoff lets RefreshAsync
// proceed without a 30-second wait.
schemaReady=result.Ready;needsRefresh=result.OriginalDisposition=="Applied";if(schemaReady)nextAttempt=DateTimeOffset.MinValue;
SyncTransactionTrace.Record("Schema",Table,Field,"Specific backed-up field preparation: "+result.State+". Existing values and queue identities preserved.");diagnostic?.Complete("Confirmed","","");
}catch(OperationCanceledException) when(cancellation.IsCancellationRequested){throw;}catch(Exception error) when(Recoverable(error)){Failure(diagnostic,error,"SCHEMA_PREPARATION");}
}
/// <summary>
/// The first short transaction skips all remote work when a marker from an earlier run is already
/// present.
/// </summary>
internal async Task RefreshAsync(long sequence,CancellationToken cancellation){if(!schemaReady||!needsRefresh||refreshComplete||DateTimeOffset.UtcNow<nextAttempt)return;nextAttempt=DateTimeOffset.UtcNow.AddSeconds(30);using var diagnostic=Diagnostic("REFRESH:"+RefreshIdentity,"Modifier field recovery");try{await rq.Installation.EnsureUnchangedAsync(cancellation);await using var local=SyncFirebird.Connection(rq,"DB");await local.OpenAsync(cancellation);await using(var transaction=SyncFirebird.Transaction(local)) if(await CompletedAsync(local,transaction,cancellation)){refreshComplete=true;diagnostic?.Complete("Confirmed","","");return;}
await using var log=SyncFirebird.Connection(rq,"LOGSERVER");await log.OpenAsync(cancellation);await using var logTransaction=SyncFirebird.Transaction(log,false,"LOGSQL");long current;await using(var position=SyncFirebird.Command(log,logTransaction,"SELECT COALESCE(MAX(ID),0) FROM LOGSQL")) current=Convert.ToInt64(await position.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture);
// Recovery only proceeds when the caller's sequence equals the highest LOGSQL ID. Otherwise it
// returns Retry and keeps the 30-second backoff.
if(current!=sequence){SyncTransactionTrace.Record("Waiting",Table,Field,"Field recovery waits for the ordinary committed queue; its position was not changed.");diagnostic?.Complete("Retry","QUEUE_NOT_CAUGHT_UP",Field);return;}
await using var source=SyncFirebird.Connection(rq,"RDB");await source.OpenAsync(cancellation);await using var recovery=SyncFirebird.Transaction(source,false,Table);
// A source without the column is a waiting state, not an error.
var sourceColumn=(await SyncFirebird.ColumnsAsync(source,recovery,Table,cancellation)).SingleOrDefault(x=>x.Name==Field);if(sourceColumn==null){SyncTransactionTrace.Record("Waiting",Table,Field,"Source has not published this field. Recovery will retry without holding the queue.");diagnostic?.Complete("Retry","SOURCE_FIELD_PENDING",Field);return;}
// Anything other than type code 7 with zero scale and subtype, not computed and not an array, is
// rejected for review.
if(sourceColumn.Type!=7||sourceColumn.Scale!=0||sourceColumn.Subtype!=0||sourceColumn.Computed||sourceColumn.IsArray)throw new InvalidDataException("The modifier field source has an incompatible definition.");
var key=await SyncInsertIdentity.PrimaryKey(source,recovery,Table,cancellation);if(key.Length!=1||key[0]!="ID")throw new InvalidDataException("Modifier recovery requires the declared source ID primary key.");
// Reading FIRST 100001 rows detects overflow. When the 100,001st row is read, Count is already
// 100000 and the method throws, so at most 100,000 rows are accepted. Null IDs or values, or a
// switch other than 0 or 1, also abort before any local change.
var values=new List<(int ID,short Switch)>();await using(var command=SyncFirebird.Command(source,recovery,"SELECT FIRST 100001 ID,XTRAADONS FROM MODIFIER ORDER BY ID")) {await using var reader=await command.ExecuteReaderAsync(cancellation);while(await reader.ReadAsync(cancellation)){if(values.Count==100000||reader.IsDBNull(0)||reader.IsDBNull(1))throw new InvalidDataException("Modifier recovery source is incomplete or exceeds its bounded size.");var switchValue=Convert.ToInt16(reader.GetValue(1),CultureInfo.InvariantCulture);if(switchValue is not(0 or 1))throw new InvalidDataException("Modifier recovery source contains an invalid switch value; existing values were preserved.");values.Add((Convert.ToInt32(reader.GetValue(0),CultureInfo.InvariantCulture),switchValue));}}
// The remote transactions were only read, so they are rolled back. The marker is checked again
// under the new locks in case another run finished first.
await recovery.RollbackAsync(cancellation);await logTransaction.RollbackAsync(cancellation);await using var target=LocalTransaction(local);if(await CompletedAsync(local,target,cancellation)){refreshComplete=true;diagnostic?.Complete("Confirmed","","");return;}
// Re-checks the sequence under the lock, so source values are applied only at the position already
// verified against LOGSQL.
if(await SyncFirebird.MarkerAsync(local,target,cancellation)!=sequence)throw new InvalidDataException("The local queue position changed during modifier recovery.");
var localKey=await SyncInsertIdentity.PrimaryKey(local,target,Table,cancellation);if(localKey.Length!=1||localKey[0]!="ID")throw new InvalidDataException("Modifier recovery requires the declared local ID primary key.");
var missing=new List<int>();var updated=0;var already=0;var updatable=new List<(int ID,short Switch)>();
// One lookup per source ID. No row goes to missing, an equal value counts as already matched, and
// a NULL or different value is queued for update. Source rows are never inserted.
foreach(var value in values){await using var existing=SyncFirebird.Command(local,target,"SELECT XTRAADONS FROM MODIFIER WHERE ID=@id");existing.Parameters.Add("@id",FbDbType.Integer).Value=value.ID;var observed=await existing.ExecuteScalarAsync(cancellation);if(observed==null)missing.Add(value.ID);else if(observed is not DBNull&&Convert.ToInt16(observed,CultureInfo.InvariantCulture)==value.Switch)already++;else updatable.Add(value);}
// Runs only when something would be written. Any active user trigger on MODIFIER whose type code
// is outside the listed set aborts before any update.
if(updatable.Count>0) {await using var triggerScan=SyncFirebird.Command(local,target,"SELECT FIRST 1 RDB$TRIGGER_NAME FROM RDB$TRIGGERS WHERE RDB$RELATION_NAME='MODIFIER' AND COALESCE(RDB$SYSTEM_FLAG,0)=0 AND COALESCE(RDB$TRIGGER_INACTIVE,0)=0 AND RDB$TRIGGER_TYPE NOT IN (1,2,5,6,25,26)");if(await triggerScan.ExecuteScalarAsync(cancellation)!=null)throw new InvalidDataException("Modifier field recovery requires review of existing update triggers; no values or triggers were changed.");}
// Each update must touch exactly one row; otherwise the exception stops the method before commit.
foreach(var value in updatable){await using var updateCommand=SyncFirebird.Command(local,target,"UPDATE MODIFIER SET XTRAADONS=@value WHERE ID=@id");updateCommand.Parameters.Add("@id",FbDbType.Integer).Value=value.ID;updateCommand.Parameters.Add("@value",FbDbType.SmallInt).Value=value.Switch;if(await updateCommand.ExecuteNonQueryAsync(cancellation)!=1)throw new InvalidDataException("Modifier recovery found an ambiguous local identity.");updated++;}
// Written in the same transaction as the updates, so the marker and the values commit together.
await using(var marker=SyncFirebird.Command(local,target,"INSERT INTO GALAXY_SCHEMA_VERSION(MIGRATION_ID,CHECKSUM,APPLIED_AT) VALUES(@id,@checksum,@at)")) {marker.Parameters.Add("@id",FbDbType.VarChar,96).Value=RefreshId;marker.Parameters.Add("@checksum",FbDbType.VarChar,64).Value=RefreshChecksum;marker.Parameters.Add("@at",FbDbType.TimeStamp).Value=DateTime.UtcNow;await marker.ExecuteNonQueryAsync(cancellation);}
// The installation is checked once more just before commit. If it has changed, the call throws and
// nothing is committed.
await rq.Installation.EnsureUnchangedAsync(cancellation);await target.CommitAsync(cancellation);refreshComplete=true;
// The trace lists at most the first 128 missing IDs, in source ID order.
SyncTransactionTrace.Record("Committed",Table,Field,
$"Recovered field for {updated} existing IDs; {already} already matched at committed queue position {sequence}. "+
$"No rows inserted/deleted; no other fields or queue positions changed. Missing IDs: {missing.Count}; "+string.Join(",",missing.Take(128)));
// Missing IDs do not block completion; they only change the reported status.
diagnostic?.Complete(missing.Count==0?"Committed":"ProcessedWithOmissions",missing.Count==0?"":"MODIFIER_ID_ABSENT",Field);
}catch(OperationCanceledException) when(cancellation.IsCancellationRequested){throw;}catch(Exception error) when(Recoverable(error)){Failure(diagnostic,error,"FIELD_RECOVERY");}
}
/// <summary>
/// Returns false when no marker row exists. A checksum that differs after trimming trailing blanks
/// throws instead of being treated as done.
/// </summary>
async Task<bool> CompletedAsync(FbConnection local,FbTransaction transaction,CancellationToken cancellation){await using var check=SyncFirebird.Command(local,transaction,"SELECT CHECKSUM FROM GALAXY_SCHEMA_VERSION WHERE MIGRATION_ID=@id");check.Parameters.Add("@id",FbDbType.VarChar,96).Value=RefreshId;var value=await check.ExecuteScalarAsync(cancellation);if(value==null||value is DBNull)return false;
if(!string.Equals(Convert.ToString(value,CultureInfo.InvariantCulture)?.TrimEnd(),RefreshChecksum,StringComparison.Ordinal))throw new InvalidDataException("The modifier recovery identity has conflicting evidence.");return true;}
/// <summary>
/// Read-committed write transaction holding protected write locks on MODIFIER, LOGSERVER and the
/// journal table. It waits up to 5 seconds on conflicting locks.
/// </summary>
static FbTransaction LocalTransaction(FbConnection local)=>local.BeginTransaction(new FbTransactionOptions{TransactionBehavior=FbTransactionBehavior.Wait|FbTransactionBehavior.Write|FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion,WaitTimeout=TimeSpan.FromSeconds(5),LockTables=new[]{Table,"LOGSERVER",Journal}.ToDictionary(x=>x,_=>FbTransactionBehavior.Protected|FbTransactionBehavior.LockWrite)});
/// <summary>
/// Diagnostics are optional. If the session cannot be created, a recoverable error yields null,
/// which is why callers use ?. on it.
/// </summary>
SyncDebugSession Diagnostic(string operation,string kind){try{return new SyncDebugSession(new SyncDebugStore(Path.Combine(rq.WorkingDirectory,"sync-debug.sqlite")),operation,kind,Table,"sclient",rq.Installation.Configuration.Station);}catch(Exception error) when(Recoverable(error)){return null;}}
/// <summary>
/// InvalidDataException messages go into the trace with status Review. Other errors record only a
/// code, FIREBIRD_ plus the error code or the type name, with status Retry. The flags stay
/// unchanged, so the backoff set at the start governs the next attempt.
/// </summary>
static void Failure(SyncDebugSession diagnostic,Exception error,string stage){var code=error is FbException firebird?"FIREBIRD_"+firebird.ErrorCode:error.GetType().Name;var message=error is InvalidDataException?error.Message:code;SyncTransactionTrace.Record(stage,Table,Field,"Field compatibility remains pending: "+message+". Ordinary queue processing remains available.");diagnostic?.Complete(error is InvalidDataException?"Review":"Retry",stage+"_"+code,Field);}
/// <summary>
/// Only these exception types are caught; any other error propagates to the caller.
/// </summary>
static bool Recoverable(Exception error)=>error is InvalidDataException or IOException or UnauthorizedAccessException or FbException or InvalidOperationException or ArgumentException or TimeoutException or OverflowException or FormatException or InvalidCastException;
/// <summary>
/// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters, matching the 64-character
/// checksum parameter.
/// </summary>
static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
