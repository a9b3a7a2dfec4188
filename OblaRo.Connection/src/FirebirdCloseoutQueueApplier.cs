/*
 * Applies a queued register close to the server's main Firebird database once, or confirms an
 * earlier application of it. The constructor fixes the paired client and server identities.
 * EnsureSchemaAsync creates or upgrades the acknowledgement table, and VerifySchemaAsync checks it
 * through ReadSchema. ApplyOrConfirmAsync reads the schema, then works inside one locked write
 * transaction. If an acknowledgement keyed by client and operation already exists, it rechecks the
 * rows written earlier and rolls back; otherwise it inserts each planned row under its own
 * savepoint, records per-row omissions in a report, writes the acknowledgement and commits.
 */
using System.Data.Common;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Keeps only the main database address and credentials; every public method opens its own unpooled
/// connection through Connection, so no open connection or transaction is shared between calls.
/// </summary>
public sealed class FirebirdCloseoutQueueApplier : ICloseoutQueueApplier {
    private readonly FirebirdAddress main;
    private readonly FirebirdSessionCredentials credentials;
    /// <summary>
    /// Identity derived from the configured server databases; it is written into SERVER_TARGET_ID
    /// and required to match on every acknowledgement read back.
    /// </summary>
    private readonly string serverTargetId;
    private const string Marker = "GALAXY_SYNC_CLOSE_ACK";
    /// <summary>
    /// Column sizes match the minimum lengths ReadSchema demands and the sizes MarkerPlan gives its
    /// parameters; the primary key provides the unique CLIENT_ID, OPERATION_ID index that
    /// ReadSchema requires.
    /// </summary>
    public const string CreateMarkerSql = """
CREATE TABLE GALAXY_SYNC_CLOSE_ACK (
  CLIENT_ID CHAR(64) CHARACTER SET ASCII NOT NULL,
  OPERATION_ID CHAR(36) CHARACTER SET ASCII NOT NULL,
  REGISTER_ID CHAR(36) CHARACTER SET ASCII NOT NULL,
  PAYLOAD_HASH CHAR(64) CHARACTER SET ASCII NOT NULL,
  NUMCLOSE VARCHAR(11) CHARACTER SET ASCII NOT NULL,
  PROTOCOL_VERSION SMALLINT NOT NULL,
  RECEIPT_ID CHAR(36) CHARACTER SET ASCII NOT NULL,
  COMMITTED_AT_UTC TIMESTAMP NOT NULL,
  SERVER_TARGET_ID CHAR(64) CHARACTER SET ASCII NOT NULL,
  CLIENT_TARGET_ID CHAR(64) CHARACTER SET ASCII NOT NULL,
  APPLY_REPORT BLOB SUB_TYPE TEXT CHARACTER SET UTF8,
  CONSTRAINT PK_GALAXY_SYNC_CLOSE_ACK PRIMARY KEY (CLIENT_ID,OPERATION_ID))
""";
    /// <summary>
    /// Client station identity; ApplyOrConfirmAsync refuses envelopes addressed to any other one.
    /// </summary>
    public string TargetId { get; }
    /// <summary>
    /// Throws ArgumentException when either identity is malformed or when the identity derived from
    /// both server databases differs from the expected one; serverSales is used only for that
    /// derivation and is not kept.
    /// </summary>
    public FirebirdCloseoutQueueApplier(FirebirdAddress serverMain, FirebirdAddress serverSales, FirebirdSessionCredentials credentials, string clientTargetId, string expectedServerTargetId) {
        serverMain.Validate(); serverSales.Validate();
        if (!CommercialCloseoutQueueRules.IsIdentity(clientTargetId) || !CommercialCloseoutQueueRules.IsIdentity(expectedServerTargetId)) throw new ArgumentException("Pair the station and server database identities before receiving closes.");
        serverTargetId = new FirebirdSaleGateway(serverMain, serverSales, credentials, true, null, null).TargetId;
        if (serverTargetId != expectedServerTargetId) throw new ArgumentException("The configured server databases do not match the paired destination.");
        main = serverMain; this.credentials = credentials; TargetId = clientTargetId;
    }

    /// <summary>
    /// Driver errors become an IOException, while schema mismatches escape as the
    /// CloseoutQueueApplyException thrown by ReadSchema.
    /// </summary>
    public async Task VerifySchemaAsync(CancellationToken cancellation = default) {
        await using var db = Connection();
        try {
            await db.OpenAsync(cancellation);
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion });
            await ReadSchema(db, tx, cancellation);
        } catch (FbException) { throw new IOException("The server close schema could not be verified. Review the configured database and migration; queued closes remain available."); }
    }

    /// <summary>
    /// Only opens the connection; the credit settlement tables are handled entirely by
    /// FirebirdCreditCloseoutSchema.EnsureAsync.
    /// </summary>
    public async Task EnsureCreditSettlementSchemaAsync(CancellationToken cancellation = default) {
        await using var db = Connection();
        await db.OpenAsync(cancellation);
        await FirebirdCreditCloseoutSchema.EnsureAsync(db, cancellation);
    }

    /// <summary>
    /// Creates the acknowledgement table when absent, otherwise passes the table and two constraint
    /// names to UpgradeMarker, and always finishes with VerifySchemaAsync.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken cancellation = default) {
        await using var db = Connection();
        // A Firebird error while inspecting, creating or upgrading is not rethrown;
        // VerifySchemaAsync then decides whether the resulting schema is usable.
        try {
            await db.OpenAsync(cancellation);
            bool exists;
            // Existence is checked in a separate read transaction so the DDL runs in its own write
            // transaction.
            await using (var inspect = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion }))
                exists = await FirebirdQueueReceivePolicy.TableExists(db, inspect, Marker, cancellation);
            if (!exists) {
                await using var writer = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait | FbTransactionBehavior.Concurrency, WaitTimeout = TimeSpan.FromSeconds(10) });
                await using var create = new FbCommand(CreateMarkerSql, db, writer) { CommandTimeout = 15 };
                await create.ExecuteNonQueryAsync(cancellation);
                // Cancellation is checked just before commit and the commit gets
                // CancellationToken.None, so a cancel stops before committing rather than during
                // it.
                cancellation.ThrowIfCancellationRequested();
                await writer.CommitAsync(CancellationToken.None);
            } else await FirebirdQueueReceivePolicy.UpgradeMarker(db, Marker, ["UQ_GALAXY_CLOSE_NUMBER","UQ_GALAXY_CLOSE_REGISTER"], cancellation);
        } catch (FbException) { await VerifySchemaAsync(cancellation); return; }
        await VerifySchemaAsync(cancellation);
    }

    /// <summary>
    /// Validation and the target check run before any connection is opened; conflict and schema
    /// exceptions pass through, and only Firebird errors are rewrapped.
    /// </summary>
    public async Task<CommercialCloseoutAcknowledgement> ApplyOrConfirmAsync(CommercialCloseoutEnvelope envelope, CancellationToken cancellation = default) {
        CommercialCloseoutQueueRules.Validate(envelope);
        CommercialCloseoutAnnexRules.Validate(envelope.Close);
        if (envelope.TargetId != TargetId) throw new CloseoutQueueConflictException("The queued close belongs to a different paired station database.");
        // The close's own plan is index 0, followed by annex plans; these indexes are what the
        // apply report records as written rows and what a replay looks up.
        var plans = new[] { FirebirdCloseoutWritePlan.Create(envelope.Close) }.Concat(FirebirdCloseoutAnnexWritePlan.Create(envelope.Close)).ToArray();
        await using var db = Connection();
        // Nothing commits before the final step, so after the IOException a retry of the same
        // operation either finds a stored acknowledgement or applies from scratch.
        try {
            await db.OpenAsync(cancellation);
            Dictionary<string, Dictionary<string,Column>> schemaTables;
            // Read first because the table reservation list below is built from the tables found.
            await using (var inspect = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion }))
                schemaTables = await ReadSchema(db, inspect, cancellation);
            // Every table ReadSchema returned is reserved for protected write and STATION and
            // EMPLOYEE for protected read, at transaction start; Wait with a 10 second timeout
            // makes a competing reservation wait rather than fail at once.
            var transactionBehaviors = schemaTables.Keys.ToDictionary(x => x, _ => FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite);
            transactionBehaviors["STATION"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockRead;
            transactionBehaviors["EMPLOYEE"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockRead;
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(10), LockTables = transactionBehaviors });
            // An existing acknowledgement means the operation was applied before; nothing is
            // written and the stored acknowledgement is returned once its rows are rechecked.
            var existing = await ReadAcknowledgement(db, tx, envelope, cancellation);
            if (existing is not null) {
                // A NULL APPLY_REPORT gives no record of which plans were written, so every
                // planned row is adapted to the current columns and checked.
                await using var statusQ = new FbCommand("SELECT COUNT(*) FROM GALAXY_SYNC_CLOSE_ACK WHERE CLIENT_ID=@client AND OPERATION_ID=@op AND APPLY_REPORT IS NULL", db, tx);
                statusQ.Parameters.Add("@client", FbDbType.VarChar, 64).Value=envelope.ClientId; statusQ.Parameters.Add("@op", FbDbType.VarChar, 36).Value=envelope.OperationId.ToString();
                if (Convert.ToInt32(await statusQ.ExecuteScalarAsync(cancellation))!=0) {
                    // The per-table extra columns, NUMCLOSE for CLOSE_OUT and NUMFAC for DSITRANS,
                    // are the same ones added to generatedKeys on the apply path.
                    var identitySafe=new List<SaleSqlInsert>(); foreach(var g in plans.GroupBy(x=>x.Table)){var dest=await FirebirdCompatibleInsert.ReadFieldsAsync(db,tx,g.Key,cancellation);foreach(var row in g)identitySafe.Add(FirebirdCreditCloseoutSchema.Adapt(row,dest,row.Table=="CLOSE_OUT"?["NUMCLOSE"]:row.Table=="DSITRANS"?["NUMFAC"]:[]));}
                    await VerifyFrozenRows(db,tx,identitySafe,cancellation);
                } else {
                    await using var statusCommand = new FbCommand("SELECT APPLY_REPORT FROM GALAXY_SYNC_CLOSE_ACK WHERE CLIENT_ID=@client AND OPERATION_ID=@op", db, tx);
                    statusCommand.Parameters.Add("@client", FbDbType.VarChar, 64).Value = envelope.ClientId; statusCommand.Parameters.Add("@op", FbDbType.VarChar, 36).Value=envelope.OperationId.ToString();
                    var status = await statusCommand.ExecuteScalarAsync(cancellation);
                    var replayReport = FinancialApplyReport.Read(Convert.ToString(status,CultureInfo.InvariantCulture));
                    // Only rows the report lists as written are rechecked, using the field values
                    // saved in the report; for example, WrittenRows [0,2] over three plans checks
                    // plans 0 and 2 and ignores the omitted plan 1. An index at or beyond
                    // plans.Length is a conflict.
                    var replay=new List<SaleSqlInsert>();foreach(var x in replayReport.WrittenRows ?? []){if(x>=plans.Length)throw new CloseoutQueueConflictException("The saved close result no longer identifies its rows.");var oldRow=plans[x];var dest=await FirebirdCompatibleInsert.ReadFieldsAsync(db,tx,oldRow.Table,cancellation);replay.Add(FirebirdCompatibleInsert.AdaptQueued(oldRow,replayReport.ReplayFields(x,dest),oldRow.Table=="CLOSE_OUT"?["NUMCLOSE"]:oldRow.Table=="DSITRANS"?["NUMFAC"]:[]));}await VerifyFrozenRows(db,tx,replay,cancellation);
                }
                // Rolling back keeps the confirm path free of writes.
                await tx.RollbackAsync(cancellation);
                return existing;
            }
            // The report is immutable; each Omit or Applied returns a new one, so it must be
            // reassigned.
            var report=FinancialApplyReport.Empty;var cashierCheck=false;
            foreach(var (oldRow0,plannedIndex) in plans.Select((row,index)=>(row,index))){
                // ReadSchema leaves out optional tables that have no columns, so such a plan is
                // recorded as TABLE_MISSING instead of failing the close.
                if(!schemaTables.ContainsKey(oldRow0.Table)){report=report.Omit("TABLE_MISSING",oldRow0.Table,"",1);continue;}
                var invalidFields=new List<string>();
                SaleSqlInsert row;
                // A Schema-stage CloseoutQueueApplyException omits only this row, naming the
                // offending field; other stages propagate.
                try{
                    var destinationSchema=await FirebirdCompatibleInsert.ReadFieldsAsync(db,tx,oldRow0.Table,cancellation);
                    var pkNames=await FirebirdQueueReceivePolicy.PrimaryKey(db,tx,oldRow0.Table,cancellation);
                    // A row whose primary key already exists is omitted as DUPLICATE_PK, not
                    // inserted.
                    if (await FirebirdQueueReceivePolicy.DuplicatePrimaryKey(db,tx,oldRow0,destinationSchema,pkNames,cancellation)) { report=report.Omit("DUPLICATE_PK",oldRow0.Table,"",1); continue; }
                    // For example, a CLOSE_OUT key column K gives K, NUMCLOSE; Distinct drops the
                    // repeat when the key itself is NUMCLOSE.
                    var generatedKeys=pkNames.Concat(oldRow0.Table=="CLOSE_OUT"?["NUMCLOSE"]:oldRow0.Table=="DSITRANS"?["NUMFAC"]:[]).Distinct(StringComparer.Ordinal).ToArray();
                    // Fields AdaptQueued cannot fit are collected through invalidFields.Add and
                    // reported as INVALID_VALUE only after the row is inserted.
                    row=FirebirdCompatibleInsert.AdaptQueued(oldRow0,destinationSchema,invalidFields.Add,generatedKeys);
                }catch(CloseoutQueueApplyException ex) when(ex.Stage=="Schema"){report=report.Omit("INVALID_VALUE",oldRow0.Table,ex.Field,1);continue;}
                // Runs once, before the first row that survives adaptation; if every row is
                // omitted earlier, the station and cashier are never checked.
                if(!cashierCheck){
                    var stationExists=await Count(db,tx,"SELECT COUNT(*) FROM STATION WHERE ID=@value",envelope.Close.Report.Register.Number.Station,cancellation)==1;
                    var cashierExists=stationExists&&await Count(db,tx,"SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1",envelope.Close.ClosedBy,cancellation)==1;
                    // Both lookups must match exactly one row, the employee with POS=1; otherwise
                    // the whole close is refused and the transaction ends uncommitted.
                    if(!cashierExists)throw new CloseoutQueueConflictException("The closing station or cashier is not enabled in the paired server database.");
                    cashierCheck=true;
                }
                // The savepoint lets a data failure in this row be undone without losing earlier
                // rows; the call with true is made only after such a failure.
                await FirebirdQueueReceivePolicy.RowSavepoint(db,tx,false,cancellation);
                var expectedCount=0;bool dataConflict=false;
                try{
                    // Exact-match counts before and after must differ by one: two identical rows
                    // before must become three after, otherwise the stored values differ from the
                    // plan and the whole close aborts.
                    expectedCount=await CountExact(db,tx,row,cancellation);
                    await Insert(db,tx,row,cancellation);
                    var exactCount=await CountExact(db,tx,row,cancellation);
                    if(exactCount!=expectedCount+1)throw new CloseoutQueueConflictException($"The server did not retain the exact {row.Table} row. The complete closing transaction was rolled back.");
                    report=report.Applied(plannedIndex,row);
                    foreach(var field in invalidFields)report=report.Omit("INVALID_VALUE", oldRow0.Table, field, 1);
                }catch(FbException ex) when(FirebirdQueueReceivePolicy.IsRowDataFailure(ex))
                {dataConflict=true;}
                // Only failures that IsRowDataFailure accepts become an omission; any other
                // Firebird error reaches the outer catch.
                if(dataConflict){
                    await FirebirdQueueReceivePolicy.RowSavepoint(db,tx,true,cancellation);
                    report=report.Omit("INVALID_VALUE",oldRow0.Table,"",1);
                }
            }
            // Truncates to whole milliseconds: a time 1234567 ticks into its second keeps 1230000,
            // dropping 4567 ticks.
            var now=DateTimeOffset.UtcNow;now=new DateTimeOffset(now.Ticks-(now.Ticks%TimeSpan.TicksPerMillisecond),TimeSpan.Zero);
            var acknowledgement=new CommercialCloseoutAcknowledgement(
                envelope.Version,
                envelope.ClientId,
                envelope.TargetId,
                envelope.OperationId,
                envelope.RegisterId,
                envelope.PayloadHash,
                Guid.NewGuid(),
                now)
            {
                Outcome=report.Outcome,
                Omissions=report.PublicOmissions
            };
            // The acknowledgement row is inserted in the same transaction as the data rows, so
            // both commit or neither does.
            await Insert(db,tx,MarkerPlan(envelope,acknowledgement,report),cancellation);
            // Re-reading runs every ReadAcknowledgement check on what was stored, and that re-read
            // value is what the caller receives.
            var committed = await ReadAcknowledgement(db, tx, envelope, cancellation);
            if (committed is null) throw new CloseoutQueueConflictException("The server acknowledgement was not retained.");
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
            return committed;
        } catch (FbException) { throw new IOException("The server did not confirm the complete register close. Retry the same queued operation after checking the server connection/schema."); }
    }

    /// <summary>
    /// Uses only the main database, with pooling off, a 5 second connect timeout, dialect 3 and
    /// charset NONE.
    /// </summary>
    private FbConnection Connection() => new(new FbConnectionStringBuilder { DataSource = main.Host, Port = main.Port, Database = main.Database, UserID = credentials.User, Password = credentials.Password, Dialect = 3, Charset = "NONE", ServerType = FbServerType.Default, ConnectionTimeout = 5, Pooling = false }.ConnectionString);

    /// <summary>
    /// Returns null when no row exists; any stored value that disagrees with the envelope, or a
    /// second row, is a conflict rather than a confirmation.
    /// </summary>
    private async Task<CommercialCloseoutAcknowledgement?> ReadAcknowledgement(FbConnection db,FbTransaction tx,CommercialCloseoutEnvelope envelope,CancellationToken cancellation)
    {
        // FIRST 2 is enough to detect a duplicate without reading more.
        await using var c=new FbCommand("SELECT FIRST 2 "+string.Join(",",MarkerColumns)+" FROM GALAXY_SYNC_CLOSE_ACK WHERE CLIENT_ID=@client AND OPERATION_ID=@operation",db,tx){CommandTimeout=10};
        c.Parameters.Add("@client",FbDbType.VarChar,64).Value=envelope.ClientId;c.Parameters.Add("@operation",FbDbType.VarChar,36).Value=envelope.OperationId.ToString();
        await using var r=await c.ExecuteReaderAsync(cancellation);
        if(!await r.ReadAsync(cancellation))return null;
        // CHAR columns come back space-padded, so trailing spaces are trimmed before comparing;
        // NULL reads as an empty string.
        static string S(int i,FbDataReader r)=>r.IsDBNull(i)?"":r.GetString(i).TrimEnd();
        // Positions follow MarkerColumns: 0 client, 1 operation, 2 register, 3 hash, 4 close
        // number, 5 version, 6 receipt, 7 timestamp, 8 server target, 9 client target. The receipt
        // must parse to a non-empty Guid and the timestamp must be non-NULL.
        if(S(0,r)!=envelope.ClientId||S(1,r)!=envelope.OperationId.ToString()||S(2,r)!=envelope.RegisterId.ToString()||S(3,r)!=envelope.PayloadHash||S(4,r)!=envelope.Close.Number||Convert.ToInt32(r.GetValue(5),CultureInfo.InvariantCulture)!=envelope.Version||S(8,r)!=serverTargetId||S(9,r)!=envelope.TargetId||!Guid.TryParse(S(6,r),out var receipt)||receipt==Guid.Empty||r.IsDBNull(7))throw new CloseoutQueueConflictException("The server acknowledgement conflicts with this saved closing operation.");
        // The stored timestamp is taken as UTC.
        var result=new CommercialCloseoutAcknowledgement(envelope.Version,envelope.ClientId,envelope.TargetId,envelope.OperationId,envelope.RegisterId,envelope.PayloadHash,receipt,new DateTimeOffset(DateTime.SpecifyKind(r.GetDateTime(7),DateTimeKind.Utc)));
        // A NULL report keeps the acknowledgement's default outcome and omissions.
        if(!r.IsDBNull(10)){var report=FinancialApplyReport.Read(r.GetString(10));result=result with{Outcome=report.Outcome,Omissions=report.PublicOmissions};}
        if(await r.ReadAsync(cancellation))throw new CloseoutQueueConflictException("The server has duplicate closing acknowledgements.");
        CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope,result);
        return result;
    }

    /// <summary>
    /// Receipt, timestamp and report come from the new acknowledgement, everything else from the
    /// envelope and serverTargetId; sizes match CreateMarkerSql and the version is a short for
    /// SMALLINT.
    /// </summary>
    private SaleSqlInsert MarkerPlan(CommercialCloseoutEnvelope e,CommercialCloseoutAcknowledgement a,FinancialApplyReport report)
    {
        SaleSqlValue Text(string column,string value,int size)=>new(column,FbDbType.VarChar,value,size,0,0);
        return new(Marker,
        [Text("CLIENT_ID",e.ClientId,64),Text("OPERATION_ID",e.OperationId.ToString(),36),Text("REGISTER_ID",e.RegisterId.ToString(),36),Text("PAYLOAD_HASH",e.PayloadHash,64),Text("NUMCLOSE",e.Close.Number,11),
        new SaleSqlValue("PROTOCOL_VERSION",FbDbType.SmallInt,(short)e.Version,0,0,0),Text("RECEIPT_ID",a.ReceiptId.ToString(),36),new SaleSqlValue("COMMITTED_AT_UTC",FbDbType.TimeStamp,a.CommittedAt.UtcDateTime,0,0,0),Text("SERVER_TARGET_ID",serverTargetId,64),Text("CLIENT_TARGET_ID",e.TargetId,64),
        new SaleSqlValue("APPLY_REPORT",FbDbType.Text,report.Json(),0,0,0)]);
    }
    /// <summary>
    /// The order fixes the ordinal positions ReadAcknowledgement reads by index.
    /// </summary>
    private static readonly string[] MarkerColumns=["CLIENT_ID","OPERATION_ID","REGISTER_ID","PAYLOAD_HASH","NUMCLOSE","PROTOCOL_VERSION","RECEIPT_ID","COMMITTED_AT_UTC","SERVER_TARGET_ID","CLIENT_TARGET_ID","APPLY_REPORT"];
    private static readonly string[] DepartmentColumns=["SECTION","NAMESEC","DEPART","NAMEDPT","DATEX","QTY","COST","SALETAX","PRICE","TOTAL"];
    private static readonly string[] CardColumns=["NUMFAC","RESPONSEORIGIN","DSIXRETURNCODE","CMDSTATUS","USERTRACEDATA","MERCHANTID","ACCTNO","EXPDATE","CARDTYPE","CAPTURESTATUS","TRANCODE","AUTHCODE","REFNO","INVOICENO","OPERATORID","AVSRESULT","PURCHASE","AUTHORIZE","GRATUITY","CASHBACK","BALANCE","ACQREFDATA","RECORDNO","PAYMENT","SEQUENCENO","XDATE","XTIME","ENTRYM","APPLAB","CVM","CAJA","TIPS","POSTAUTH","POSTREFNO","SERVNAME"];
    /// <summary>
    /// Firebird field type code, character (or byte) length and scale from RDB$FIELDS.
    /// </summary>
    private sealed record Column(int Type, int Length, int Scale);

    /// <summary>
    /// Returns the columns of each examined table that exists, keyed by trimmed name, then checks
    /// acknowledgement column types and its unique keys.
    /// </summary>
    private static async Task<Dictionary<string,Dictionary<string,Column>>> ReadSchema(FbConnection db,FbTransaction tx,CancellationToken cancellation,bool allowMissingMarker=false)
    {
        var tables=new Dictionary<string,Dictionary<string,Column>>(StringComparer.Ordinal);
        foreach(var table in new[]{Marker,"CLOSE_OUT","HEADDPTO","DSITRANS"}){
        await using var c=new FbCommand("SELECT TRIM(R.RDB$FIELD_NAME),F.RDB$FIELD_TYPE,COALESCE(F.RDB$CHARACTER_LENGTH,F.RDB$FIELD_LENGTH),COALESCE(F.RDB$FIELD_SCALE,0) FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE WHERE R.RDB$RELATION_NAME=@table",db,tx){CommandTimeout=10};
        c.Parameters.Add("@table",FbDbType.VarChar,31).Value=table;
        var columns=new Dictionary<string,Column>(StringComparer.Ordinal);
        await using(var r=await c.ExecuteReaderAsync(cancellation))while(await r.ReadAsync(cancellation))columns.Add(r.GetString(0).Trim(),new Column(Convert.ToInt32(r.GetValue(1),CultureInfo.InvariantCulture),Convert.ToInt32(r.GetValue(2),CultureInfo.InvariantCulture),Convert.ToInt32(r.GetValue(3),CultureInfo.InvariantCulture)));
        // A table with columns is kept. An empty one is skipped, except the acknowledgement table,
        // which throws unless allowMissingMarker is set; all callers here use the default false.
        if(columns.Count!=0||!(table!=Marker|allowMissingMarker)){
        string[] needed=table==Marker?MarkerColumns:[];
        if(columns.Count==0)throw new CloseoutQueueApplyException("A required server table is missing.",table,"","Schema");
        var missing=needed.FirstOrDefault(x=>!columns.ContainsKey(x));if(missing!=null)throw new CloseoutQueueApplyException($"Server schema configuration is incomplete for {table}. Install/review the approved migration before retrying this queued close.",table,missing,"Schema");
        tables.Add(table,columns);}
        }
        // Reached without the acknowledgement table only when allowMissingMarker let it be
        // missing.
        if(!tables.ContainsKey(Marker))return tables;
        var marker=tables[Marker];
        foreach(var name in MarkerColumns.Where(x=>x is not("COMMITTED_AT_UTC"or"PROTOCOL_VERSION"or"APPLY_REPORT"))){
            // CLIENT_ID, PAYLOAD_HASH and both target ids need 64, NUMCLOSE 11, and OPERATION_ID,
            // REGISTER_ID and RECEIPT_ID 36, as in CreateMarkerSql.
            int need=(name=="CLIENT_ID"||name=="PAYLOAD_HASH"||name=="SERVER_TARGET_ID"||name=="CLIENT_TARGET_ID")?64:(name=="NUMCLOSE"?11:36);
            // Type 14 is CHAR and 37 VARCHAR; a longer column is accepted, a shorter one is not.
            if(marker[name].Type is not(14 or 37)||marker[name].Length<need)throw new CloseoutQueueApplyException("The server acknowledgement field has an incompatible definition.",Marker,name,"Schema");
        }
        // 35 is TIMESTAMP; the version may be SMALLINT (7), INTEGER (8) or BIGINT (16). Type 261
        // below is BLOB.
        if(marker["COMMITTED_AT_UTC"].Type!=35||marker["PROTOCOL_VERSION"].Type is not (7 or 8 or 16))throw new CloseoutQueueApplyException("The server acknowledgement timestamp/version definition is incompatible.",Marker,"COMMITTED_AT_UTC/PROTOCOL_VERSION","Schema");
        if(marker["APPLY_REPORT"].Type!=261)throw new CloseoutQueueApplyException("Prepare the receive-result schema before retrying closes.",Marker,"APPLY_REPORT","Schema");

        foreach(var fields in new[]{new[]{"CLIENT_ID","OPERATION_ID"}}){
            // Reads each active unique index on the acknowledgement table with its segments in
            // position order.
            await using var c=new FbCommand("SELECT I.RDB$INDEX_NAME,S.RDB$FIELD_NAME,S.RDB$FIELD_POSITION FROM RDB$INDICES I JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME=I.RDB$INDEX_NAME WHERE I.RDB$RELATION_NAME=@table AND I.RDB$UNIQUE_FLAG=1 AND COALESCE(I.RDB$INDEX_INACTIVE,0)=0 ORDER BY I.RDB$INDEX_NAME,S.RDB$FIELD_POSITION",db,tx){CommandTimeout=10};
            c.Parameters.Add("@table",FbDbType.VarChar,31).Value=Marker;
            var indexes=new Dictionary<string,List<string>>(StringComparer.Ordinal);
            await using(var r=await c.ExecuteReaderAsync(cancellation))while(await r.ReadAsync(cancellation))
            {
                var name=r.GetString(0).Trim();if(!indexes.TryGetValue(name,out var list))indexes[name]=list=new();list.Add(r.GetString(1).Trim());
            }
            // Some unique index must be exactly CLIENT_ID, OPERATION_ID in that order, as the
            // primary key creates.
            if(!indexes.Values.Any(x=>x.SequenceEqual(fields)))throw new CloseoutQueueApplyException("The server closing acknowledgement keys are not installed correctly. Review the approved migration and retry.",Marker,string.Join(",",fields),"Schema");
            // A single-column unique index on NUMCLOSE or REGISTER_ID makes the schema unusable
            // until migrated.
            if(indexes.Values.Any(x=>x.SequenceEqual(["NUMCLOSE"])||x.SequenceEqual(["REGISTER_ID"])))throw new CloseoutQueueApplyException("Prepare the receive-result migration before sending closes.",Marker,"NUMCLOSE/REGISTER_ID","Schema");
        }
        return tables;
    }
    private static void ValidatePlanColumns(IReadOnlyList<SaleSqlInsert> plans,IReadOnlyDictionary<string,Dictionary<string,Column>> schema)
    {
        foreach(var row in plans)foreach(var value in row.Values)
        {
            if(!schema[row.Table].TryGetValue(value.Column,out var destination))throw new CloseoutQueueApplyException($"The server schema is missing {row.Table}.{value.Column}.",row.Table,value.Column,"Schema");
            if(value.Type==FbDbType.VarChar&&(destination.Type is not (14 or 37)||((string)value.Value!).Length>destination.Length))throw new CloseoutQueueApplyException($"The saved close does not fit {row.Table}.{value.Column}. Review the server field definition; no value was truncated.",row.Table,value.Column,"Schema");
            if(value.Type==FbDbType.Decimal&&destination.Type is not (7 or 8 or 10 or 16 or 27))throw new CloseoutQueueApplyException($"The server amount type is incompatible for {row.Table}.{value.Column}.",row.Table,value.Column,"Schema");
            if(value.Type==FbDbType.Decimal&&destination.Type is (7 or 8 or 16)&&-destination.Scale<value.Scale)throw new CloseoutQueueApplyException($"The server amount precision is insufficient for {row.Table}.{value.Column}.",row.Table,value.Column,"Schema");
        }
    }
    /// <summary>
    /// Identical planned rows are grouped by their JSON form, so two identical rows need at least
    /// two matching server rows; extra matches are allowed.
    /// </summary>
    private static async Task VerifyFrozenRows(FbConnection db,FbTransaction tx,IReadOnlyList<SaleSqlInsert> plans,CancellationToken cancellation)
    {
        foreach(var group in plans.GroupBy(x=>System.Text.Json.JsonSerializer.Serialize(x))){if(await CountExact(db,tx,group.First(),cancellation)<group.Count())throw new CloseoutQueueConflictException("Rows of an acknowledged closing bundle have changed or are missing. Review the server data.");}
    }
    private static async Task<int> Count(FbConnection db,FbTransaction tx,string sql,object value,CancellationToken cancellation){
        await using var c=new FbCommand(sql,db,tx){CommandTimeout=10};
        c.Parameters.AddWithValue("@value",value);return Convert.ToInt32(await c.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture);
    }
    private static async Task<int> CountExact(FbConnection db,FbTransaction tx,SaleSqlInsert row,CancellationToken cancellation){
        await using var c=new FbCommand($"SELECT COUNT(*) FROM {row.Table} WHERE {string.Join(" AND ",row.Values.Select((x,i)=>$"\"{x.Column}\" IS NOT DISTINCT FROM @p{i}"))}",db,tx){CommandTimeout=10};
        Parameters(c,row);return Convert.ToInt32(await c.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture);
    }
    private static async Task Insert(FbConnection db,FbTransaction tx,SaleSqlInsert row,CancellationToken cancellation)
    {
        await using var c=new FbCommand(row.Sql,db,tx){CommandTimeout=10};Parameters(c,row);
        // Any affected count other than one is a conflict, which aborts the uncommitted
        // transaction.
        if(await c.ExecuteNonQueryAsync(cancellation)!=1)throw new CloseoutQueueConflictException($"The server did not insert exactly one {row.Table} row.");
    }
    /// <summary>
    /// Size is set only when positive, and precision with scale only when precision is positive;
    /// otherwise the driver defaults apply.
    /// </summary>
    private static void Parameters(FbCommand c,SaleSqlInsert row){for(int i=0;i<row.Values.Count;i++){var value=row.Values[i];var p=c.Parameters.Add($"@p{i}",value.Type);if(value.Size>0)p.Size=value.Size;if(value.Precision>0){p.Precision=value.Precision;p.Scale=value.Scale;}p.Value=value.Value;}}
}
