/*
 * Keeps two durable local queues in SQLite: pending employee time-clock operations, and register
 * closeouts waiting to be posted to a server. A clock operation is saved as JSON with its hash
 * before it is sent, read back for retry, and confirmed with the returned entry. A closeout row is
 * inserted together with its sync-order entry inside the caller's transaction. It is offered for
 * delivery only when no account payment is returned for its register and all its sales are
 * confirmed, then moves to Sending, review, Acknowledged or Ignored. Each state change runs in one
 * transaction after checking the expected revision or state, so repeated or racing calls end in a
 * conflict or a no-op.
 */
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore :
    IAccountPaymentJournal, ICatalogItemJournal,
    ICommercialCloseoutOutbox,
    ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader,
    ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore,
    IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails, ICommercialSaleJournal,
    ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore,
    ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore,
    IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// The partial unique index allows at most one uncompleted operation per target and employee;
    /// completed rows do not count, so history can build up for the same pair.
    /// </summary>
    private static void InitializeClockOperations(SqliteConnection db) =>
        Execute(db,null,"""
CREATE TABLE IF NOT EXISTS employee_clock_operation(
  id TEXT PRIMARY KEY, target_id TEXT NOT NULL, employee_id INTEGER NOT NULL, completed INTEGER NOT NULL,
  payload TEXT NOT NULL, payload_hash TEXT NOT NULL, result TEXT);
CREATE UNIQUE INDEX IF NOT EXISTS pending_employee_clock ON employee_clock_operation(target_id,employee_id) WHERE completed=0;
""");
    /// <summary>
    /// Returns the single uncompleted operation for the pair, or null when there is none. The row
    /// is accepted only if the stored id, target, employee and payload hash all match the JSON
    /// payload; any mismatch throws InvalidDataException, and the rebuilt command is passed through
    /// EmployeeClockRules.Plan again before it is returned.
    /// </summary>
    public EmployeeClockCommand? ReadPendingClock(string target,int employee){
        using var db=Open();using var q=Command(db,null,"SELECT id,payload,payload_hash FROM employee_clock_operation WHERE target_id=$target AND employee_id=$employee AND completed=0",("$target",target),("$employee",employee));
        using var r=q.ExecuteReader();if(!r.Read())return null;string p=r.GetString(1);EmployeeClockCommand op=JsonSerializer.Deserialize<EmployeeClockCommand>(p)??
            throw new InvalidDataException("The saved time-clock operation is invalid.");if(op.Id.ToString()!=r.GetString(0)||
            op.TargetId!=target||op.Expected.EmployeeId!=employee||ContentHash(p)!=r.GetString(2))
            throw new InvalidDataException("The saved time-clock operation has changed.");EmployeeClockRules.Plan(op);return op;
    }
    /// <summary>
    /// Saving is idempotent per operation id: the same serialized payload saved twice just commits,
    /// while a different payload under that id is a conflict. The target must be exactly 64
    /// hexadecimal characters of either case, since Uri.IsHexDigit accepts both.
    /// </summary>
    public void SavePendingClock(EmployeeClockCommand operation){
        EmployeeClockRules.Plan(operation);if(operation.TargetId.Length!=64||operation.TargetId.Any(c=>!Uri.IsHexDigit(c)))
            throw new ArgumentException("The time-clock connection is invalid.");string payload=JsonSerializer.Serialize(operation);
        using var db=Open();using var t=db.BeginTransaction();var existing=Scalar(db,t,"SELECT payload FROM employee_clock_operation WHERE id=$id",("$id",operation.Id.ToString()))as string;
        if(existing!=null){if(existing!=payload)throw new SaleConflictException("This clock operation was already saved with a different time or employee.");t.Commit();return;}
        // Checked before the insert so a second open operation for the same employee on the same
        // target gives a readable conflict instead of a unique-index failure.
        if(Scalar(db,t,"SELECT 1 FROM employee_clock_operation WHERE target_id=$target AND employee_id=$employee AND completed=0",
            ("$target",operation.TargetId),("$employee",operation.Expected.EmployeeId))!=null)throw new SaleConflictException("Check the employee's saved time entry before starting another clock operation.");
        // Columns are id, target, employee, completed=0, payload, hash, and a NULL result that
        // ConfirmClock later fills.
        Execute(db,t,"INSERT INTO employee_clock_operation VALUES($id,$target,$employee,0,$payload,$hash,NULL)",
            ("$id",operation.Id.ToString()),("$target",operation.TargetId),("$employee",operation.Expected.EmployeeId),("$payload",payload),("$hash",ContentHash(payload)));t.Commit();
    }
    /// <summary>
    /// Confirms only when the entry planned from the command equals the entry the caller got back,
    /// and the stored payload and hash match the command exactly. A row that already holds the same
    /// result may be confirmed again; a different stored result, or a missing row, is a conflict.
    /// </summary>
    public void ConfirmClock(EmployeeClockCommand operation,EmployeeClockEntry entry){
        if(EmployeeClockRules.Plan(operation).Entry!=entry)throw new SaleConflictException("The returned time entry does not match the saved clock operation.");
        using var db=Open();using var t=db.BeginTransaction();string payload=JsonSerializer.Serialize(operation),result=JsonSerializer.Serialize(entry);
        using var q=Command(db,t,"SELECT payload,payload_hash,result FROM employee_clock_operation WHERE id=$id",("$id",operation.Id.ToString()));
        using(var r=q.ExecuteReader()){if(!r.Read()||r.GetString(0)!=payload||r.GetString(1)!=ContentHash(payload)||(!r.IsDBNull(2)&&r.GetString(2)!=result))
            throw new SaleConflictException("The clock confirmation does not match its local operation.");}
        Execute(db,t,"UPDATE employee_clock_operation SET completed=1,result=$result WHERE id=$id",("$result",result),("$id",operation.Id.ToString()));t.Commit();
    }
    /// <summary>
    /// Opening the lock file with FileShare.None makes any second open, from this or another
    /// process, throw until the returned stream is disposed, so only one poster holds the lease at
    /// a time. The file sits beside the database and is not deleted on release.
    /// </summary>
    IDisposable ICommercialCloseoutOutbox.AcquirePostingLease()
    {
        var path=new SqliteConnectionStringBuilder(connectionString).DataSource+".closeout-posting.lock";
        return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }

    /// <summary>
    /// The UNIQUE register_id allows one closeout per register. State is limited to 0 through 4;
    /// revision counts changes for optimistic checks and attempts counts sends.
    /// </summary>
    private static void InitializeCloseoutOutbox(SqliteConnection db,SqliteTransaction? tx)=>Execute(db,tx,"""
CREATE TABLE IF NOT EXISTS commercial_closeout_outbox (
  operation_id TEXT PRIMARY KEY REFERENCES commercial_register_close(operation_id),
  register_id TEXT NOT NULL UNIQUE REFERENCES commercial_register(id), client_id TEXT NOT NULL,
  target_id TEXT NOT NULL,payload_hash TEXT NOT NULL,state INTEGER NOT NULL CHECK(state BETWEEN 0 AND 4),
  revision INTEGER NOT NULL,attempts INTEGER NOT NULL,created_at TEXT NOT NULL,acknowledgement TEXT,
  number TEXT NOT NULL,updated_at TEXT NOT NULL,error_code TEXT NOT NULL DEFAULT '',
  error_table TEXT NOT NULL DEFAULT '',error_field TEXT NOT NULL DEFAULT '',error_stage TEXT NOT NULL DEFAULT '');
""");
    /// <summary>
    /// Lets reads on a database without the outbox table return empty results instead of failing.
    /// </summary>
    private static bool HasCloseoutOutbox(SqliteConnection db,SqliteTransaction? tx) =>
        Scalar(db,tx,"SELECT 1 FROM sqlite_master WHERE type='table' AND name='commercial_closeout_outbox'")!=null;

    /// <summary>
    /// Must run inside the caller's transaction that records the close, so the sync-order entry and
    /// the outbox row appear together or not at all. A row starts at state 0, revision 1 and zero
    /// attempts, with created_at and updated_at both set to the current UTC time in round-trip
    /// format.
    /// </summary>
    private static void InsertCloseoutDelivery(SqliteConnection db,SqliteTransaction? tx,
        CommercialRegisterClose close,string clientId){
        EnqueueSyncOrder(db,tx,"Closeout",close.OperationId);
        var envelope=CommercialCloseoutQueueRules.Create(close,clientId);
        Execute(db,tx,"""
INSERT INTO commercial_closeout_outbox
(operation_id,register_id,client_id,target_id,payload_hash,state,revision,attempts,created_at,number,updated_at)
VALUES($op,$register,$client,$target,$hash,0,1,0,$at,$number,$at)
""",("$op",close.OperationId.ToString()),("$register",envelope.RegisterId.ToString()),("$client",clientId),
("$target",envelope.TargetId),("$hash",envelope.PayloadHash),("$at",DateTimeOffset.UtcNow.ToString("O")),
("$number",close.Number));
    }
    /// <summary>
    /// Rebuilds the queued envelope from the outbox columns plus the stored register close, so the
    /// close itself is not copied into the outbox, and validates it before returning it. Returns
    /// null when the table or row is absent.
    /// </summary>
    private static CommercialCloseoutDelivery? ReadCloseoutDelivery(SqliteConnection db,SqliteTransaction? tx,
        Guid operationId){
        if(!HasCloseoutOutbox(db,tx))return null;
        Guid register;string client,target,hash;CloseoutDeliveryState state;long revision;int attempts;DateTimeOffset at;
        CommercialCloseoutAcknowledgement? ack;
        using(var q=Command(db,tx,"""
SELECT register_id,client_id,target_id,payload_hash,state,revision,attempts,created_at,acknowledgement
FROM commercial_closeout_outbox WHERE operation_id=$op
""",("$op",operationId.ToString()))){using var r=q.ExecuteReader();
            if(!r.Read())return null;register=Guid.Parse(r.GetString(0));client=r.GetString(1);target=r.GetString(2);hash=r.GetString(3);
            state=(CloseoutDeliveryState)r.GetInt32(4);revision=r.GetInt64(5);attempts=r.GetInt32(6);
            at=DateTimeOffset.Parse(r.GetString(7));ack=r.IsDBNull(8)
                ?null:JsonSerializer.Deserialize<CommercialCloseoutAcknowledgement>(r.GetString(8));}
        var close=ReadCommercialClose(db,tx,register);
        // The envelope version is fixed at 2, and the hash saved at enqueue time is handed to
        // Validate together with the close as it reads now.
        var envelope=new CommercialCloseoutEnvelope(2,client,target,operationId,register,hash,close);
        CommercialCloseoutQueueRules.Validate(envelope);
        // Ignored and Acknowledged are the only states that carry a stored acknowledgement, and
        // an Acknowledged row must hold a Committed outcome while an Ignored row must not; any
        // other mix means the row was altered outside these methods.
        if(!Enum.IsDefined(state)||revision<1||attempts<0||at==default||
            ((state==CloseoutDeliveryState.Ignored || state==CloseoutDeliveryState.Acknowledged)!=(ack!=null))||
            (ack!=null&&state==CloseoutDeliveryState.Acknowledged!=(ack.Outcome==SyncOperationOutcome.Committed)))
            throw new InvalidDataException("The closeout queue state changed.");
        if(ack!=null)CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope,ack);
        return new CommercialCloseoutDelivery(envelope,state,revision,attempts,at,ack);
    }
    /// <summary>
    /// The id is matched against register_id, not operation_id; returns false when the outbox table
    /// does not exist.
    /// </summary>
    public bool IsCommercialCloseQueued(Guid id){
        using var db=Open();return HasCloseoutOutbox(db,null)&&
            Scalar(db,null,"SELECT 1 FROM commercial_closeout_outbox WHERE register_id=$id",("$id",id.ToString()))!=null;}
    /// <summary>
    /// Moves a register from Closing to Closed before the server confirms, but only when its close
    /// already has an outbox row. An already Closed register commits nothing and returns, so
    /// repeats are harmless; any other state is a conflict. The station's close cursor is retired
    /// in the same transaction.
    /// </summary>
    public void CompleteQueuedCloseLocally(Guid registerId)
    {
        using var db=Open();using var tx=db.BeginTransaction();
        var close=ReadCommercialClose(db,tx,registerId);
        if(ReadCloseoutDelivery(db,tx,close.OperationId)==null)
            throw new SaleConflictException("Only a durably queued close can release the register before confirmation.");
        var register=ReadCommercialRegister(db,tx,registerId)??throw new InvalidDataException("The register is missing.");
        if(register.State==CommercialRegisterState.Closed){tx.Commit();return;}
        if(register.State!=CommercialRegisterState.Closing)throw new SaleConflictException("The register's closing route changed.");
        SaveCommercialRegister(db,tx,register,register with{State=CommercialRegisterState.Closed,Revision=checked(register.Revision+1)});
        RetireCommercialCloseCursor(db,tx,register.Number.Station);tx.Commit();
    }
    public CommercialCloseoutDelivery? ReadCloseoutDelivery(Guid operationId){
        // A deferred transaction keeps the outbox row and its close read from one consistent
        // snapshot.
        using var db=Open();using var tx=db.BeginTransaction(true);var result=ReadCloseoutDelivery(db,tx,operationId);tx.Commit();return result;}
    /// <summary>
    /// Walks pending closeouts in sync order and returns at most maximum (1 to 100) that may be
    /// sent now. A closeout whose dependencies are unsettled stops the walk, so it and every later
    /// closeout wait; one whose dependency sits in review is moved to state 3 and skipped. The list
    /// can therefore be shorter than maximum even when more rows are pending.
    /// </summary>
    public IReadOnlyList<CommercialCloseoutDelivery> ReadPendingCloseoutDeliveries(int maximum=10){
        if(maximum is<1 or>100)throw new ArgumentOutOfRangeException(nameof(maximum));using var db=Open();using var tx=db.BeginTransaction(true);
        if(!HasCloseoutOutbox(db,tx))return Array.Empty<CommercialCloseoutDelivery>();
        var list=new List<CommercialCloseoutDelivery>();
        foreach(var operationId in PendingSyncOrder(db,tx,"Closeout",maximum)){
            var delivery=ReadCloseoutDelivery(db,tx,operationId)??throw new InvalidDataException("The queued close is missing.");
            var payments=ReadAccountPayments(db,tx,delivery.Envelope.RegisterId,true);
            if(payments.Count>0){
                // When no payment returned for the register has catalog_outbox state Review, the
                // walk ends here.
                if(!payments.Any(x=>Equals(Scalar(db,tx,"SELECT state FROM catalog_outbox WHERE operation_id=$id",("$id",
                    x.Request.OperationId.ToString())),"Review"))) break;
                // The state IN (0,1) guard leaves rows already in review or finished untouched;
                // the sync-order entry is marked for review in the same transaction.
                Execute(db,tx,"UPDATE commercial_closeout_outbox SET state=3,revision=revision+1,error_code='ACCOUNT_REVIEW',error_stage='DEPENDENCY' WHERE operation_id=$op AND state IN (0,1)",("$op",operationId.ToString()));ReviewSyncOrder(db,tx,"Closeout",operationId);
                continue;}
            if(!CloseoutSalesConfirmed(db,tx,delivery.Envelope.RegisterId)){
                // Unconfirmed sales stop the walk unless one of them has sale-outbox state 3, in
                // which case the closeout goes to review with SALE_REVIEW instead.
                if(Scalar(db,tx,"""
SELECT 1 FROM commercial_register_event e JOIN commercial_sale_outbox q ON q.sale_id=e.event_id
WHERE e.register_id=$id AND e.kind='sale' AND q.state=3 LIMIT 1
""",("$id",delivery.Envelope.RegisterId.ToString()))==null)break;
                Execute(db,tx,"UPDATE commercial_closeout_outbox SET state=3,revision=revision+1,error_code='SALE_REVIEW',error_stage='DEPENDENCY' WHERE operation_id=$op AND state IN (0,1)",("$op",operationId.ToString()));ReviewSyncOrder(db,tx,"Closeout",operationId);continue;}
            list.Add(delivery);}tx.Commit();return list;
    }
    /// <summary>
    /// True when every sale event of the register has a posting in state 4 or a sale-outbox row in
    /// state 4; a register with no sale events counts as confirmed. Example: two sales posted at
    /// state 4 and one with no posting but outbox state 4 give true; adding a sale with posting
    /// state 2 gives false.
    /// </summary>
    private static bool CloseoutSalesConfirmed(SqliteConnection db,SqliteTransaction? tx,Guid registerId)=>
        Scalar(db,tx,"""
SELECT 1 FROM commercial_register_event e LEFT JOIN commercial_sale_posting p ON p.sale_id=e.event_id
WHERE e.register_id=$id AND e.kind='sale' AND (p.state IS NULL OR p.state<>$done)
  AND NOT EXISTS(SELECT 1 FROM commercial_sale_outbox q WHERE q.sale_id=e.event_id AND q.state=4) LIMIT 1
""",
            ("$id",registerId.ToString()),("$done",4))==null;
    /// <summary>
    /// The caller must pass the revision it read, and the row must be Ready or Sending, so a send
    /// can be retried after a lost reply but not after review or acknowledgement. Example: a row at
    /// revision 1 with 0 attempts becomes Sending at revision 2 with 1 attempt, and the next call
    /// must pass 2.
    /// </summary>
    public CommercialCloseoutDelivery MarkCloseoutSending(Guid operationId,long expectedRevision){
        using var db=Open();using var tx=db.BeginTransaction();var current=ReadCloseoutDelivery(db,tx,operationId)??throw new SaleConflictException("The queued close is missing.");
        if(current.Revision!=expectedRevision||current.State is not (CloseoutDeliveryState.Ready or CloseoutDeliveryState.Sending))throw new SaleConflictException("The closeout delivery changed or requires review.");
        // Checked again at send time, since listing and sending run in separate transactions.
        if(!CloseoutSalesConfirmed(db,tx,current.Envelope.RegisterId))throw new InvalidOperationException("The register's sales are still queued. Send them before its Z-OUT.");
        Execute(db,tx,"UPDATE commercial_closeout_outbox SET state=1,revision=revision+1,attempts=attempts+1,updated_at=$at,error_code='',error_table='',error_field='',error_stage='' WHERE operation_id=$op",("$op",operationId.ToString()),("$at",DateTimeOffset.UtcNow.ToString("O")));
        tx.Commit();return current with{State=CloseoutDeliveryState.Sending,Revision=checked(current.Revision+1),Attempts=checked(current.Attempts+1)};
    }
    /// <summary>
    /// Only a Sending row at the expected revision can be moved to review state 3 with error_code
    /// CONFLICT; the other error fields stay as MarkCloseoutSending cleared them, and the
    /// sync-order entry is marked for review in the same transaction.
    /// </summary>
    public void MarkCloseoutReview(Guid operationId,long expectedRevision){using var db=Open();using var tx=db.BeginTransaction();var c=ReadCloseoutDelivery(db,tx,operationId)??throw new SaleConflictException("The queued close is missing.");if(c.Revision!=expectedRevision||c.State!=CloseoutDeliveryState.Sending)throw new SaleConflictException("The closeout delivery changed.");Execute(db,tx,"UPDATE commercial_closeout_outbox SET state=3,revision=revision+1,updated_at=$at,error_code='CONFLICT' WHERE operation_id=$op",("$op",operationId.ToString()),("$at",DateTimeOffset.UtcNow.ToString("O")));ReviewSyncOrder(db,tx,"Closeout",operationId);tx.Commit();}
    /// <summary>
    /// Accepts the server's reply for a row in Sending. A repeat of a reply already saved in
    /// Ignored or Acknowledged must be the same receipt and only reapplies the sync-order step, so
    /// duplicates are harmless. A Committed outcome ends in Acknowledged with IgnoreSyncOrder; any
    /// other outcome ends in Ignored with CompleteSyncOrder. Either way a Closing register becomes
    /// Closed and a Closed one is left as is.
    /// </summary>
    public void AcknowledgeCloseout(CommercialCloseoutAcknowledgement acknowledgement){
        using var db=Open();using var tx=db.BeginTransaction();var current=ReadCloseoutDelivery(db,tx,acknowledgement.OperationId)??
            throw new SaleConflictException("The queued close is missing.");
        // Validated before the state checks, so even a duplicate reply must belong to this
        // envelope.
        CommercialCloseoutQueueRules.ValidateAcknowledgement(current.Envelope,acknowledgement);
        if(current.State is CloseoutDeliveryState.Ignored or CloseoutDeliveryState.Acknowledged){
            if(!SyncOperationOutcomes.SameReceipt(current.Acknowledgement,acknowledgement))
                throw new CloseoutQueueConflictException("The saved server receipt changed.");
            if(current.State==CloseoutDeliveryState.Acknowledged)IgnoreSyncOrder(db,tx,"Closeout",acknowledgement.OperationId);
            else CompleteSyncOrder(db,tx,"Closeout",acknowledgement.OperationId);
            tx.Commit();return;}
        if(current.State!=CloseoutDeliveryState.Sending)throw new SaleConflictException("Send the queued close before accepting its acknowledgement.");
        // Shared by both outcomes: it stores the reply JSON, bumps the revision and clears any
        // earlier error fields.
        const string mark="UPDATE commercial_closeout_outbox SET state=$state,revision=revision+1,acknowledgement=$ack,updated_at=$at,error_code='',error_table='',error_field='',error_stage='' WHERE operation_id=$id";
        if(acknowledgement.Outcome==SyncOperationOutcome.Committed){
            var register=ReadCommercialRegister(db,tx,current.Envelope.RegisterId)??throw new InvalidDataException("The register is missing.");
            // A register in any state other than Closing or Closed throws here, before anything is
            // written.
            if(register.State is not (CommercialRegisterState.Closing or CommercialRegisterState.Closed))throw new SaleConflictException("The local closing route changed.");
            if(register.State==CommercialRegisterState.Closing)
                SaveCommercialRegister(db,tx,register,register with{State=CommercialRegisterState.Closed,Revision=checked(register.Revision+1)});
            Execute(db,tx,mark,("$state",(int)CloseoutDeliveryState.Acknowledged),("$ack",JsonSerializer.Serialize(acknowledgement)),
                ("$id",acknowledgement.OperationId.ToString()),("$at",DateTimeOffset.UtcNow.ToString("O")));
            IgnoreSyncOrder(db,tx,"Closeout",acknowledgement.OperationId);
            tx.Commit();return;}
        // A rejection still closes the register locally: the close was already queued durably, so
        // the register is not reopened, and the delivery ends in Ignored for review.
        var local=ReadCommercialRegister(db,tx,current.Envelope.RegisterId)??throw new InvalidDataException("The register is missing.");
        if(local.State is not (CommercialRegisterState.Closing or CommercialRegisterState.Closed))
            throw new SaleConflictException("The queued register's closing route changed.");
        Execute(db,tx,mark,("$state",(int)CloseoutDeliveryState.Ignored),("$ack",JsonSerializer.Serialize(acknowledgement)),
            ("$at",DateTimeOffset.UtcNow.ToString("O")),("$id",acknowledgement.OperationId.ToString()));
        if(local.State==CommercialRegisterState.Closing)
            SaveCommercialRegister(db,tx,local,local with{State=CommercialRegisterState.Closed,Revision=checked(local.Revision+1)});
        CompleteSyncOrder(db,tx,"Closeout",acknowledgement.OperationId);tx.Commit();
    }
}
