/*
 * Keeps a SQLite inbox of register closeout operations sent by clients, keyed by client id and
 * operation id, and moves each one through applying on the server. The receiver validates an
 * envelope and checks its target. It then takes an exclusive lease file and records receipt
 * through Accept. A terminal row returns its stored acknowledgement and a Review row is refused.
 * Any other row is marked Applying, passed to the applier, and the outcome is stored. The inbox
 * also keeps a capped administrative event log and paged summaries, and every call opens its own
 * unpooled connection.
 */
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace OblaRo.Sync;

public sealed class SyncCloseoutInbox
{
    /// <summary>
    /// Runs the SQLitePCL bundle initialisation once per process; the constructor reads Value
    /// before opening any connection so the native provider is ready first.
    /// </summary>
    private static readonly Lazy<bool> Native = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });
    
    /// <summary>
    /// Created on first access only, as a separate database file in the same directory as the
    /// inbox.
    /// </summary>
    internal SyncDebugStore Debug => debug ??= new SyncDebugStore(Path.Combine(Path.GetDirectoryName(path)!, "sync-debug.sqlite"));
    private readonly string path;
    private readonly string connectionString;
    private SyncDebugStore? debug;
    public SyncCloseoutInbox(string filePath)
    {
        // Precondition: an absolute path ending in .sqlite in any letter case, so
        // "/var/data/inbox.SQLITE" passes and "inbox.sqlite" throws.
        if (!Path.IsPathFullyQualified(filePath) || !filePath.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use an absolute SQLite path for the server closeout inbox.");
        _ = Native.Value;
        path = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off, so disposing each connection from Open really closes the database file.
        connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // The primary key on client_id and operation_id is what makes Accept idempotent; attempts
        // counts moves into Applying, and the error columns hold the last recorded failure.
        using var db = Open(); using var command = db.CreateCommand(); command.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS closeout_inbox (
  client_id TEXT NOT NULL,operation_id TEXT NOT NULL,target_id TEXT NOT NULL,register_id TEXT NOT NULL,
  number TEXT NOT NULL,payload_hash TEXT NOT NULL,payload TEXT NOT NULL,state TEXT NOT NULL,
  created_at TEXT NOT NULL,acknowledgement TEXT,attempts INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL,error_code TEXT NOT NULL DEFAULT '',
  error_table TEXT NOT NULL DEFAULT '',error_field TEXT NOT NULL DEFAULT '',error_stage TEXT NOT NULL DEFAULT '',
  PRIMARY KEY(client_id,operation_id));
""";
        command.ExecuteNonQuery();
        SyncSqliteSchema.RemoveBusinessNumberUniqueness(db, "closeout_inbox");
        InitializeEvents(db);
    }
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString); db.Open();
        using var pragma = db.CreateCommand(); pragma.CommandText = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery(); return db;
    }
    /// <summary>
    /// Opens the lease file with no sharing, so a second open of the same file fails while this
    /// handle is held; the caller keeps it until disposal.
    /// </summary>
    public IDisposable AcquireLease()
    {
        return new FileStream(path + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    /// <summary>
    /// Inserts a new row as Received, or returns the stored entry unchanged when the same operation
    /// arrives again with the same hash, target and register; any state, including terminal ones,
    /// comes back as stored.
    /// </summary>
    public SyncCloseoutInboxEntry Accept(CommercialCloseoutEnvelope envelope)
    {
        CommercialCloseoutQueueRules.Validate(envelope);
        using var db = Open(); using var tx = db.BeginTransaction();
        var current = Read(db, tx, envelope.ClientId, envelope.OperationId);
        if (current != null)
        {
            // A repeated operation id with a different hash, target or register is a conflict
            // rather than a duplicate; the stored number is checked separately by Read against the
            // stored payload.
            if (current.Envelope.PayloadHash != envelope.PayloadHash || current.Envelope.TargetId != envelope.TargetId || current.Envelope.RegisterId != envelope.RegisterId) throw new CloseoutQueueConflictException("The same closeout operation was received with different contents.");
            tx.Commit(); return current;
        }
        using var insert = db.CreateCommand(); insert.Transaction = tx;
        insert.CommandText = "INSERT INTO closeout_inbox(client_id,operation_id,target_id,register_id,number,payload_hash,payload,state,created_at,updated_at)\nVALUES($client,$op,$target,$register,$number,$hash,$payload,'Received',$at,$at)";
        insert.Parameters.AddWithValue("$client", envelope.ClientId); insert.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        insert.Parameters.AddWithValue("$target", envelope.TargetId); insert.Parameters.AddWithValue("$register", envelope.RegisterId.ToString());
        insert.Parameters.AddWithValue("$number", envelope.Close.Number); insert.Parameters.AddWithValue("$hash", envelope.PayloadHash);
        // The whole envelope is stored as JSON, while the identity columns are copies that Read
        // cross-checks against it; created_at and updated_at start equal.
        insert.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(envelope)); insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        insert.ExecuteNonQuery(); tx.Commit();
        return new SyncCloseoutInboxEntry(envelope, "Received", null);
    }
    public SyncCloseoutInboxEntry? Read(string clientId, Guid operationId)
    {
        // A deferred transaction gives a consistent read without taking the write lock up front.
        using var db = Open(); using var tx = db.BeginTransaction(true);
        var entry = Read(db, tx, clientId, operationId); tx.Commit(); return entry;
    }
    /// <summary>
    /// Rebuilds an entry from the stored JSON and rejects the row with InvalidDataException when
    /// the JSON and its columns disagree, so a hand-edited row cannot pass as valid.
    /// </summary>
    private static SyncCloseoutInboxEntry? Read(SqliteConnection db, SqliteTransaction tx, string clientId, Guid operationId)
    {
        using var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = "SELECT payload,payload_hash,target_id,register_id,number,state,acknowledgement FROM closeout_inbox WHERE client_id=$client AND operation_id=$op";
        command.Parameters.AddWithValue("$client", clientId); command.Parameters.AddWithValue("$op", operationId.ToString());
        using var reader = command.ExecuteReader(); if (!reader.Read()) return null;
        var envelope = JsonSerializer.Deserialize<CommercialCloseoutEnvelope>(reader.GetString(0)) ?? throw new InvalidDataException("The server inbox payload is invalid.");
        CommercialCloseoutQueueRules.Validate(envelope);
        if (envelope.ClientId != clientId || envelope.OperationId != operationId ||
            envelope.PayloadHash != reader.GetString(1) || envelope.TargetId != reader.GetString(2) ||
            envelope.RegisterId.ToString() != reader.GetString(3) || envelope.Close.Number != reader.GetString(4))
            throw new InvalidDataException("The server inbox identity changed.");
        var state = reader.GetString(5);
        var acknowledgement = reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<CommercialCloseoutAcknowledgement>(reader.GetString(6));
        // The state must be one of six names, terminal states must carry an acknowledgement and
        // non-terminal ones must not, and the acknowledgement's outcome must map back to the
        // stored state; a Committed row with a null acknowledgement throws here.
        if (state is not ("Received" or "Applying" or "Committed" or "Ignored" or "ProcessedWithOmissions" or "Review")
            || SyncOperationOutcomes.IsTerminalStatus(state) != (acknowledgement is not null)
            || acknowledgement is not null && state != SyncOperationOutcomes.Status(acknowledgement.Outcome))
            throw new InvalidDataException("The server inbox state changed.");
        if (acknowledgement != null) CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
        return new SyncCloseoutInboxEntry(envelope, state, acknowledgement);
    }
    public void MarkApplying(CommercialCloseoutEnvelope envelope) => Change(envelope, "Applying", null);
    public void MarkReview(CommercialCloseoutEnvelope envelope) => Change(envelope, "Review", null);
    public void Acknowledge(CommercialCloseoutEnvelope envelope, CommercialCloseoutAcknowledgement acknowledgement)
    {
        CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
        Change(envelope, SyncOperationOutcomes.Status(acknowledgement.Outcome), acknowledgement);
    }
    /// <summary>
    /// Shared by the three state moves: it reloads the row inside one write transaction and refuses
    /// any change once the row is in Review, is terminal, or has a different hash, which makes
    /// those states final for this class.
    /// </summary>
    private void Change(CommercialCloseoutEnvelope envelope, string state, CommercialCloseoutAcknowledgement? acknowledgement)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var current = Read(db, tx, envelope.ClientId, envelope.OperationId) ?? throw new InvalidDataException("The server inbox receipt is missing.");
        if (current.Envelope.PayloadHash != envelope.PayloadHash || current.State == "Review" || SyncOperationOutcomes.IsTerminalStatus(current.State)) throw new CloseoutQueueConflictException("The server inbox operation requires review or is already committed.");
        using var update = db.CreateCommand(); update.Transaction = tx;
        // Each change clears the table, field and stage error columns; error_code becomes CONFLICT
        // for Review and empty otherwise.
        update.CommandText = "UPDATE closeout_inbox SET state=$state,acknowledgement=$ack,updated_at=$at,error_code=$code,error_table='',error_field='',error_stage='',attempts=attempts+$attempt WHERE client_id=$client AND operation_id=$op";
        update.Parameters.AddWithValue("$state", state); update.Parameters.AddWithValue("$ack", acknowledgement is null ? DBNull.Value : JsonSerializer.Serialize(acknowledgement));
        update.Parameters.AddWithValue("$client", envelope.ClientId); update.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        update.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$code", state == "Review" ? "CONFLICT" : "");
        // Only a move to Applying counts an attempt: Received to Applying takes attempts from 0 to
        // 1, and a later redelivery that re-enters Applying takes it to 2.
        update.Parameters.AddWithValue("$attempt", state == "Applying" ? 1 : 0);
        // The row was read in this same transaction, so a count other than one means the row
        // changed underneath and the commit is skipped.
        if (update.ExecuteNonQuery() != 1) throw new InvalidDataException("The server inbox operation disappeared.");
        tx.Commit();
    }
    public void RecordFailure(
        CommercialCloseoutEnvelope envelope,
        string code,
        string table = "",
        string field = "",
        string stage = "")
    {
        // Only three error codes are accepted; any other value throws before the database is
        // touched.
        if (code is not ("TIMEOUT" or "NOT_CONFIRMED" or "SCHEMA")) throw new ArgumentException("Unsupported closeout error code.");
        using var db = Open();
        using var command = db.CreateCommand();
        // The WHERE clause limits the update to rows still in Applying; for any other state it
        // changes nothing and raises no error, and the state itself is left as it is.
        command.CommandText = """
UPDATE closeout_inbox
SET error_code=$code,updated_at=$at,error_table=$table,error_field=$field,error_stage=$stage
WHERE client_id=$client AND operation_id=$op AND state='Applying'
""";
        command.Parameters.AddWithValue("$client", envelope.ClientId);
        command.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$table", SyncCloseoutAuthentication.DiagnosticName(table));
        command.Parameters.AddWithValue("$field", SyncCloseoutAuthentication.DiagnosticName(field));
        command.Parameters.AddWithValue("$stage", SyncCloseoutAuthentication.DiagnosticName(stage));
        command.ExecuteNonQuery();
    }
    public CloseoutQueuePage ReadSummaries(int page, int size = 10)
    {
        // Page must be at least 1 and size between 1 and 100.
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using var db = Open(); using var tx = db.BeginTransaction(true);
        using var count = db.CreateCommand(); count.Transaction = tx; count.CommandText = "SELECT COUNT(*) FROM closeout_inbox";
        var total = Convert.ToInt32(count.ExecuteScalar());
        // Pages past the end are clamped to the last page: with 23 rows and size 10 there are
        // (23+9)/10 = 3 pages, so page 5 becomes 3, giving offset 20 and three rows; an empty
        // table gives page 1.
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        using var command = db.CreateCommand(); command.Transaction = tx;
        // Rows come newest first by rowid, and the count and page are read in one transaction so
        // total matches items.
        command.CommandText = "SELECT client_id,operation_id,register_id,target_id,number,state,attempts,created_at,updated_at,error_code,error_table,error_field,error_stage FROM closeout_inbox ORDER BY rowid DESC LIMIT $size OFFSET $offset";
        command.Parameters.AddWithValue("$size", size); command.Parameters.AddWithValue("$offset", (page - 1) * size);
        var items = new List<CloseoutQueueSummary>();
        // The column order here differs from the table: index 2 is register_id, parsed as a Guid,
        // and index 3 is target_id, kept as text.
        using (var reader = command.ExecuteReader())
            while (reader.Read()) items.Add(new(
                reader.GetString(0),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt32(6),
                DateTimeOffset.Parse(reader.GetString(7)),
                DateTimeOffset.Parse(reader.GetString(8)),
                reader.GetString(9))
            { Table = reader.GetString(10), Field = reader.GetString(11), Stage = reader.GetString(12) });
        tx.Commit(); return new CloseoutQueuePage(items, page, size, total);
    }
    /// <summary>
    /// Only states that have rows appear in the result; a state with no rows has no key rather than
    /// a zero.
    /// </summary>
    public IReadOnlyDictionary<string,int> ReadStateCounts()
    {
        using var db = Open(); using var command = db.CreateCommand();
        command.CommandText = "SELECT state,COUNT(*) FROM closeout_inbox GROUP BY state";
        using var reader = command.ExecuteReader(); var result = new Dictionary<string,int>();
        while (reader.Read()) result[reader.GetString(0)] = reader.GetInt32(1);
        return result;
    }
    /// <summary>
    /// The event log lives in the same database file; operation_id is nullable because events such
    /// as failed authentication may have no operation.
    /// </summary>
    private static void InitializeEvents(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS closeout_events (
  id INTEGER PRIMARY KEY,at TEXT NOT NULL,client_id TEXT NOT NULL,station INTEGER NOT NULL,
  address TEXT NOT NULL,state TEXT NOT NULL,operation_id TEXT);
""";
        command.ExecuteNonQuery();
    }
    public void RecordEvent(SyncCloseoutServerEvent value)
    {
        // Rejects a default timestamp, a station outside 0 to 99, a state outside the fixed list,
        // a non-empty client id that is not a valid identity, and an address that does not parse
        // as IP; an empty client id is allowed.
        if (value.At == default || value.Station is < 0 or > 99 ||
            value.State is not ("Received" or "Committed" or "Ignored"
            or "ProcessedWithOmissions" or "Connection interrupted" or "Retry"
            or "Review" or "Authentication failed") ||
            value.ClientId != "" && !CommercialCloseoutQueueRules.IsIdentity(value.ClientId) ||
            !IPAddress.TryParse(value.Address, out _))
            throw new ArgumentException("Invalid closeout administrative event.");
        using var db = Open(); using var tx = db.BeginTransaction();
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "INSERT INTO closeout_events(at,client_id,station,address,state,operation_id) VALUES($at,$client,$station,$address,$state,$op)";
        command.Parameters.AddWithValue("$at", value.At.ToString("O"));
        command.Parameters.AddWithValue("$client", value.ClientId);
        command.Parameters.AddWithValue("$station", value.Station);
        command.Parameters.AddWithValue("$address", value.Address);
        command.Parameters.AddWithValue("$state", value.State);
        command.Parameters.AddWithValue("$op", value.OperationId?.ToString() ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
        // The insert's parameters must be cleared before the same command is reused for the trim
        // statement.
        command.Parameters.Clear();
        // Keeps only the newest 500 events in the same transaction as the insert, so after the
        // 501st insert the lowest id is deleted.
        command.CommandText = "DELETE FROM closeout_events WHERE id NOT IN (SELECT id FROM closeout_events ORDER BY id DESC LIMIT 500)";
        command.ExecuteNonQuery();
        tx.Commit();
    }
    /// <summary>
    /// Pages the event log newest first, with the same range checks and last-page clamping as
    /// ReadSummaries.
    /// </summary>
    public SyncCloseoutEventPage ReadEvents(int page, int size = 10)
    {
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using var db = Open(); using var tx = db.BeginTransaction(true);
        using var count = db.CreateCommand(); count.Transaction = tx;
        count.CommandText = "SELECT COUNT(*) FROM closeout_events";
        var total = Convert.ToInt32(count.ExecuteScalar());
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        using var command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT at,client_id,station,address,state,operation_id FROM closeout_events ORDER BY id DESC LIMIT $size OFFSET $offset";
        command.Parameters.AddWithValue("$size", size);
        command.Parameters.AddWithValue("$offset", (page - 1) * size);
        var items = new List<SyncCloseoutServerEvent>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) items.Add(new(
                DateTimeOffset.Parse(reader.GetString(0)), reader.GetString(1), reader.GetInt32(2),
                reader.GetString(3), reader.GetString(4), reader.IsDBNull(5)
                    ? null : Guid.Parse(reader.GetString(5))));
        tx.Commit(); return new SyncCloseoutEventPage(items, page, size, total);
    }
}

/// <summary>
/// Applies one received closeout at most once per client and operation by combining the inbox's
/// durable state with the applier that writes to the server's records.
/// </summary>
public sealed class SyncCloseoutReceiver(
    SyncCloseoutInbox inbox,
    ICloseoutQueueApplier applier)
{
    public async Task<CommercialCloseoutAcknowledgement> ReceiveAsync(
        CommercialCloseoutEnvelope envelope,
        CancellationToken cancellation = default)
    {
        CommercialCloseoutQueueRules.Validate(envelope);
        // The target is checked before the lease and any inbox write, so an envelope for another
        // server leaves no row behind.
        if (envelope.TargetId != applier.TargetId)
            throw new CloseoutQueueConflictException("The paired closeout destination does not match this server.");
        // The lease is held across the await until return or throw, so a second concurrent receive
        // fails to open the lease file.
        using var lease = inbox.AcquireLease();
        using var diagnostic = new SyncDebugSession(
            inbox.Debug, envelope.ClientId + ":" + envelope.OperationId.ToString(),
            "Closeout " + envelope.Close.Number, "CLOSE_OUT", "ssocket",
            envelope.Close.Report.Register.Number.Station);
        // A redelivered operation reuses its stored row, so a terminal one returns its saved
        // acknowledgement without calling the applier again.
        var current = inbox.Accept(envelope);
        if (SyncOperationOutcomes.IsTerminalStatus(current.State))
        {
            diagnostic.Complete(current.State);
            return current.Acknowledgement!;
        }
        if (current.State == "Review") throw new CloseoutQueueConflictException("This register close requires server review.");
        // Marking Applying before the apply call means a crash or failure leaves the row in
        // Applying, and the next delivery passes the checks above and retries it.
        inbox.MarkApplying(envelope);
        try
        {
            var acknowledgement = await applier.ApplyOrConfirmAsync(envelope, cancellation);
            // The applier's acknowledgement is validated before it is stored; a failure here, or
            // in Acknowledge, falls into the catch blocks below.
            CommercialCloseoutQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
            inbox.Acknowledge(envelope, acknowledgement);
            diagnostic.Complete(SyncOperationOutcomes.Status(acknowledgement.Outcome));
            return acknowledgement;
        }
        catch (SyncOperationIgnoredException exception)
        {
            // An ignored operation is still acknowledged, built from the envelope's own identity
            // fields so it passes ValidateAcknowledgement in Acknowledge and is stored as
            // terminal.
            var acknowledgement = new CommercialCloseoutAcknowledgement(
                envelope.Version, envelope.ClientId, envelope.TargetId, envelope.OperationId,
                envelope.RegisterId, envelope.PayloadHash, envelope.OperationId, DateTimeOffset.UtcNow)
            {
                Outcome = SyncOperationOutcome.Ignored,
                Omissions = [exception.ToOmission()]
            };
            inbox.Acknowledge(envelope, acknowledgement);
            SyncTransactionTrace.Record("Ignored", exception.Table, exception.Field, exception.Reason);
            diagnostic.Complete("Ignored");
            return acknowledgement;
        }
        catch (CloseoutQueueConflictException exception)
        {
            // A conflict moves the row to Review, after which Change refuses every later move and
            // ReceiveAsync rejects further deliveries until the row is handled outside this class.
            diagnostic.Failed(exception);
            inbox.MarkReview(envelope); throw;
        }
        catch (Exception exception)
        {
            diagnostic.Failed(exception);
            // Cancellation is recorded as TIMEOUT, an apply failure at stage "Schema" as SCHEMA,
            // and anything else as NOT_CONFIRMED, with the table, field and stage only when the
            // exception carries them.
            var detail = exception as CloseoutQueueApplyException;
            try
            {
                inbox.RecordFailure(
                    envelope,
                    exception is OperationCanceledException
                        ? "TIMEOUT"
                        : detail?.Stage == "Schema" ? "SCHEMA" : "NOT_CONFIRMED",
                    detail?.Table ?? "", detail?.Field ?? "", detail?.Stage ?? "");
            }
            catch
            {
            }
            // Errors from RecordFailure are swallowed so the original exception is the one
            // rethrown to the caller.
            throw;
        }
    }
}
