/*
 * Keeps a durable SQLite record of each incoming sale operation, keyed by client and operation id.
 * It moves each record through Received, Applying, Review and acknowledged states, so a repeated
 * request can be answered from what was first stored. Accept inserts a row or returns the stored
 * one, the Mark and Acknowledge methods go through Change, which refuses to move a row out of
 * Review or a terminal state, and RecordFailure only annotates rows still Applying. Every public
 * method opens its own unpooled connection, and the private Read checks the row's identity and
 * state each time it loads one. A second table holds a capped log of administrative events, and
 * both tables are paged newest first.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Sync;

/// <summary>Server-owned store before one Firebird sale transaction.</summary>
public sealed class SyncSaleInbox
{
    /// <summary>
    /// Full path of the inbox database; the lease file and the debug store are both derived from
    /// it, so they sit beside it.
    /// </summary>
    private readonly string path;
    private readonly string connectionString;
    private SyncDebugStore? debug;
    /// <summary>
    /// Created on first use in the same folder as the inbox file and reused afterwards; the
    /// directory part is not null here because the constructor requires a fully qualified path.
    /// </summary>
    internal SyncDebugStore Debug => debug ??= new SyncDebugStore(Path.Combine(Path.GetDirectoryName(path)!, "sync-debug.sqlite"));

    public SyncSaleInbox(string filePath)
    {
        // Rejects relative paths and any extension other than .sqlite, compared
        // case-insensitively, so an absolute "inbox.SQLITE" passes while "inbox.db" or a relative
        // "data/inbox.sqlite" throws.
        if (!Path.IsPathFullyQualified(filePath) || !filePath.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use an absolute SQLite path for the server sale inbox.");

        // Forces the one-time SQLite provider initialization before the first connection is
        // opened.
        _ = Native.Value;
        path = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off, so disposing a connection closes the file instead of keeping it in a
        // pool.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        }.ToString();

        using var db = Open();
        using var command = db.CreateCommand();
        // WAL mode is stored in the database file, so setting it once here carries over to later
        // connections. The composite primary key makes (client_id, operation_id) the lookup key
        // that Accept and Read rely on. Error columns default to empty strings so summaries can
        // read them as non-null text.
        command.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS sale_inbox (
  client_id TEXT NOT NULL,operation_id TEXT NOT NULL,target_id TEXT NOT NULL,sale_id TEXT NOT NULL,
  number TEXT NOT NULL,payload_hash TEXT NOT NULL,payload TEXT NOT NULL,state TEXT NOT NULL,
  created_at TEXT NOT NULL,acknowledgement TEXT,attempts INTEGER NOT NULL DEFAULT 0,
  updated_at TEXT NOT NULL,error_code TEXT NOT NULL DEFAULT '',
  error_table TEXT NOT NULL DEFAULT '',error_field TEXT NOT NULL DEFAULT '',error_stage TEXT NOT NULL DEFAULT '',
  PRIMARY KEY(client_id,operation_id));
""";
        command.ExecuteNonQuery();
        // Applied to sale_inbox on every start-up after the CREATE, so it also reaches files whose
        // table already existed.
        SyncSqliteSchema.RemoveBusinessNumberUniqueness(db, "sale_inbox");
        // The events table lives in the same file and is created on the same connection.
        InitializeEvents(db);
    }

    /// <summary>
    /// Every caller gets a fresh open connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        using var command = db.CreateCommand();
        // Both settings are per connection, so they are repeated on each open: FULL syncs at
        // commits, and the 5000 ms busy timeout makes a locked database wait up to five seconds
        // before failing.
        command.CommandText = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;";
        command.ExecuteNonQuery();
        return db;
    }

    /// <summary>
    /// Opens the lease file with no sharing, so while the returned stream is held, other opens of
    /// the same file are refused; disposing it releases the lease. The file is created if missing
    /// and is never removed.
    /// </summary>
    public IDisposable AcquireLease() => new FileStream(path + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    public SyncSaleInboxEntry Accept(CommercialSaleEnvelope envelope)
    {
        // Validation comes before any database work, so a rejected envelope leaves no row.
        CommercialSaleQueueRules.Validate(envelope);
        using var db = Open();
        using var tx = db.BeginTransaction();
        // The lookup runs inside the same write transaction that may insert, and the composite
        // primary key rejects a second row for the same client and operation.
        var existing = Read(db, tx, envelope.ClientId, envelope.OperationId);
        if (existing is not null)
        {
            // Resend uses the stored immutable receipt. Never persist a newer
            // legacy snapshot over the first durable envelope.
            if (existing.Envelope.PayloadHash != envelope.PayloadHash ||
                existing.Envelope.TargetId != envelope.TargetId ||
                existing.Envelope.OperationId != envelope.OperationId)
                throw new CloseoutQueueConflictException("The same sale operation was received with different contents.");
            // The stored entry is returned with whatever state and acknowledgement it already has,
            // which may be terminal or Review.
            tx.Commit();
            return existing;
        }

        using var command = db.CreateCommand();
        command.Transaction = tx;
        // New rows start as Received, with created_at equal to updated_at and attempts at the
        // column default of zero.
        command.CommandText = """
INSERT INTO sale_inbox(client_id,operation_id,target_id,sale_id,number,payload_hash,payload,state,created_at,updated_at)
VALUES($client,$op,$target,$register,$number,$hash,$payload,'Received',$at,$at)
""";
        command.Parameters.AddWithValue("$client", envelope.ClientId);
        command.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        command.Parameters.AddWithValue("$target", envelope.TargetId);
        // sale_id holds the operation id as well; Read checks that both columns agree with the
        // payload.
        command.Parameters.AddWithValue("$register", envelope.OperationId.ToString());
        // The receipt's invoice number becomes the row's display number.
        command.Parameters.AddWithValue("$number", envelope.Posting.Receipt.Invoice);
        command.Parameters.AddWithValue("$hash", envelope.PayloadHash);
        // The whole envelope is stored as JSON; Read rebuilds the entry from this text and only
        // uses the other columns as cross-checks.
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(envelope));
        // The round-trip "O" format keeps the offset and full precision, so summaries can parse it
        // back with DateTimeOffset.Parse.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        tx.Commit();
        return new SyncSaleInboxEntry(envelope, "Received", null);
    }

    public SyncSaleInboxEntry? Read(string clientId, Guid operationId)
    {
        using var db = Open();
        // Passing true requests a deferred transaction, so a plain read takes no write lock up
        // front.
        using var read = db.BeginTransaction(true);
        var entry = Read(db, read, clientId, operationId);
        read.Commit();
        return entry;
    }

    /// <summary>
    /// Shared loader for every path that reads a row; it uses the caller's transaction, so the
    /// checks and any following update see the same row.
    /// </summary>
    private static SyncSaleInboxEntry? Read(SqliteConnection db, SqliteTransaction tx,
        string clientId, Guid operationId)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT payload,payload_hash,target_id,sale_id,number,state,acknowledgement FROM sale_inbox WHERE client_id=$client AND operation_id=$op";
        command.Parameters.AddWithValue("$client", clientId);
        command.Parameters.AddWithValue("$op", operationId.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // A JSON literal null deserializes to null and is reported as invalid data.
        var envelope = JsonSerializer.Deserialize<CommercialSaleEnvelope>(reader.GetString(0))
            ?? throw new InvalidDataException("The server inbox payload is invalid.");
        CommercialSaleQueueRules.Validate(envelope);
        // Each copied column must match the stored envelope; for example, a row whose number
        // column differs from the payload's invoice is rejected rather than returned.
        if (envelope.ClientId != clientId || envelope.OperationId != operationId ||
            envelope.PayloadHash != reader.GetString(1) || envelope.TargetId != reader.GetString(2) ||
            envelope.OperationId.ToString() != reader.GetString(3) ||
            envelope.Posting.Receipt.Invoice != reader.GetString(4))
            throw new InvalidDataException("The server inbox identity changed.");

        var state = reader.GetString(5);
        var acknowledgement = reader.IsDBNull(6)
            ? null
            : JsonSerializer.Deserialize<CommercialSaleAcknowledgement>(reader.GetString(6));
        // Three rules apply. The state must be one of the six known names, an acknowledgement must
        // be present exactly when the state is terminal, and a present acknowledgement's outcome
        // must map to the stored state. A Received row with an acknowledgement fails, and so does
        // a terminal state without one.
        if (state is not "Received" and not "Applying" and not "Committed" and not "Ignored" and not "ProcessedWithOmissions" and not "Review" ||
            SyncOperationOutcomes.IsTerminalStatus(state) != (acknowledgement is not null) ||
            acknowledgement is not null && state != SyncOperationOutcomes.Status(acknowledgement.Outcome))
            throw new InvalidDataException("The server inbox state changed.");
        // The stored acknowledgement is checked against the envelope again on every load.
        if (acknowledgement is not null)
            CommercialSaleQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
        return new SyncSaleInboxEntry(envelope, state, acknowledgement);
    }

    /// <summary>
    /// Both go through Change, so neither can leave Review or a terminal state; marking an Applying
    /// row Applying again is allowed and counts another attempt.
    /// </summary>
    public void MarkApplying(CommercialSaleEnvelope envelope) => Change(envelope, "Applying", null);
    public void MarkReview(CommercialSaleEnvelope envelope) => Change(envelope, "Review", null);

    public void Acknowledge(CommercialSaleEnvelope envelope,
        CommercialSaleAcknowledgement acknowledgement)
    {
        // Validated before Change, so the stored state is derived from a checked outcome.
        CommercialSaleQueueRules.ValidateAcknowledgement(envelope, acknowledgement);
        Change(envelope, SyncOperationOutcomes.Status(acknowledgement.Outcome), acknowledgement);
    }

    private void Change(CommercialSaleEnvelope envelope, string state,
        CommercialSaleAcknowledgement? acknowledgement)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A missing row means Accept never stored this key.
        var current = Read(db, tx, envelope.ClientId, envelope.OperationId)
            ?? throw new InvalidDataException("The server inbox receipt is missing.");
        // A review or terminal answer must survive a retry caused by a broken
        // HTTP response; the client may pair later and repeat the same request.
        if (current.Envelope.PayloadHash != envelope.PayloadHash || current.State == "Review" ||
            SyncOperationOutcomes.IsTerminalStatus(current.State))
            throw new CloseoutQueueConflictException("The server inbox operation requires review or is already committed.");
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // Every successful change clears the table, field and stage diagnostics. error_code
        // becomes CONFLICT for Review and empty otherwise, and attempts grows only on Applying.
        // Example: Received to Applying leaves attempts at 1, and a retry that finds Applying and
        // marks it again makes 2.
        command.CommandText = "UPDATE sale_inbox SET state=$state,acknowledgement=$ack,updated_at=$at,error_code=$code,error_table='',error_field='',error_stage='',attempts=attempts+$attempt WHERE client_id=$client AND operation_id=$op";
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$ack", acknowledgement is null ? DBNull.Value : JsonSerializer.Serialize(acknowledgement));
        command.Parameters.AddWithValue("$client", envelope.ClientId);
        command.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$code", state == "Review" ? "CONFLICT" : "");
        command.Parameters.AddWithValue("$attempt", state == "Applying" ? 1 : 0);
        // Exactly one row must match; otherwise the method throws before Commit, and the
        // undisposed-uncommitted transaction is rolled back on dispose.
        if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("The server inbox operation disappeared.");
        tx.Commit();
    }

    public void RecordFailure(CommercialSaleEnvelope envelope, string code, string table = "", string field = "", string stage = "")
    {
        // Only these three codes are stored; any other value throws before the database is opened.
        if (code is not ("TIMEOUT" or "NOT_CONFIRMED" or "SCHEMA")) throw new ArgumentException("Unsupported sale error code.");
        using var db = Open();
        using var command = db.CreateCommand();
        // The state='Applying' filter leaves a row that has moved on, or does not exist, unchanged
        // without raising an error, since the affected-row count is not checked. State and
        // attempts are not touched.
        command.CommandText = "UPDATE sale_inbox SET error_code=$code,updated_at=$at,error_table=$table,error_field=$field,error_stage=$stage WHERE client_id=$client AND operation_id=$op AND state='Applying'";
        command.Parameters.AddWithValue("$client", envelope.ClientId);
        command.Parameters.AddWithValue("$op", envelope.OperationId.ToString());
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        // Table, field and stage names pass through DiagnosticName before they are stored.
        command.Parameters.AddWithValue("$table", SyncCloseoutAuthentication.DiagnosticName(table));
        command.Parameters.AddWithValue("$field", SyncCloseoutAuthentication.DiagnosticName(field));
        command.Parameters.AddWithValue("$stage", SyncCloseoutAuthentication.DiagnosticName(stage));
        command.ExecuteNonQuery();
    }

    /// <summary>Reads only operational summaries; sale lines remain on the server.</summary>
    public CloseoutQueuePage ReadSummaries(int page, int size = 10)
    {
        // Page must be at least 1 and size between 1 and 100; both are checked before the database
        // is opened.
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using var db = Open();
        // Count and rows are read inside one deferred transaction so the total describes the same
        // data as the page.
        using var tx = db.BeginTransaction(true);
        using var count = db.CreateCommand();
        count.Transaction = tx;
        count.CommandText = "SELECT COUNT(*) FROM sale_inbox";
        var total = Convert.ToInt32(count.ExecuteScalar());
        // A page past the end is pulled back to the last page: 23 rows with size 10 give 3 pages,
        // so page 5 becomes 3 and offset 20 returns three rows. With no rows, the last page is
        // still 1.
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));

        using var read = db.CreateCommand();
        read.Transaction = tx;
        // rowid grows with each insert, so DESC lists the newest accepted sales first; the payload
        // column is not read.
        read.CommandText = "SELECT client_id,operation_id,sale_id,target_id,number,state,attempts,created_at,updated_at,error_code,error_table,error_field,error_stage FROM sale_inbox ORDER BY rowid DESC LIMIT $size OFFSET $offset";
        read.Parameters.AddWithValue("$size", size);
        read.Parameters.AddWithValue("$offset", (page - 1) * size);
        var rows = new List<CloseoutQueueSummary>();
        using var reader = read.ExecuteReader();
        // sale_id is parsed as a Guid, which holds because Accept writes the operation id there.
        while (reader.Read())
            rows.Add(new(reader.GetString(0), Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetInt32(6),
                DateTimeOffset.Parse(reader.GetString(7)), DateTimeOffset.Parse(reader.GetString(8)), reader.GetString(9))
            { Table = reader.GetString(10), Field = reader.GetString(11), Stage = reader.GetString(12) });
        tx.Commit();
        return new CloseoutQueuePage(rows, page, size, total);
    }

    /// <summary>Counts retention states without loading authenticated sale bodies.</summary>
    public IReadOnlyDictionary<string, int> ReadStateCounts()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        // States with no rows are absent from the result rather than mapped to zero.
        command.CommandText = "SELECT state,COUNT(*) FROM sale_inbox GROUP BY state";
        using var reader = command.ExecuteReader();
        var counts = new Dictionary<string, int>();
        while (reader.Read()) counts[reader.GetString(0)] = reader.GetInt32(1);
        return counts;
    }

    private static void InitializeEvents(SqliteConnection db)
    {
        // Operational rows deliberately hold state/timestamps/peer and no sale
        // body or password.
        using var command = db.CreateCommand();
        // id is an INTEGER PRIMARY KEY, so it grows with each insert and drives both the retention
        // trim and the newest-first paging; operation_id is nullable for events not tied to a
        // sale.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS sale_events (
  id INTEGER PRIMARY KEY,at TEXT NOT NULL,client_id TEXT NOT NULL,station INTEGER NOT NULL,
  address TEXT NOT NULL,state TEXT NOT NULL,operation_id TEXT);
""";
        command.ExecuteNonQuery();
    }

    public void RecordEvent(SyncCloseoutServerEvent value)
    {
        // Rejects a default timestamp, a station outside 0 to 99, a state outside the eight listed
        // names, a non-empty client id that fails the identity check, and an address that doesn't
        // parse as an IP address. An empty client id is accepted.
        if (value.At == default || value.Station is < 0 or > 99 ||
            value.State is not ("Received" or "Committed" or "Ignored" or "ProcessedWithOmissions" or "Connection interrupted"
                or "Retry" or "Review" or "Authentication failed") ||
            value.ClientId != "" && !CommercialCloseoutQueueRules.IsIdentity(value.ClientId) ||
            !System.Net.IPAddress.TryParse(value.Address, out _))
            throw new ArgumentException("Invalid closeout administrative event.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT INTO sale_events(at,client_id,station,address,state,operation_id) VALUES($at,$client,$station,$address,$state,$op)";
        command.Parameters.AddWithValue("$at", value.At.ToString("O"));
        command.Parameters.AddWithValue("$client", value.ClientId);
        command.Parameters.AddWithValue("$station", value.Station);
        command.Parameters.AddWithValue("$address", value.Address);
        command.Parameters.AddWithValue("$state", value.State);
        command.Parameters.AddWithValue("$op", value.OperationId is { } id ? id.ToString() : DBNull.Value);
        command.ExecuteNonQuery();
        // Clearing the parameters lets the same command run the trim statement.
        command.Parameters.Clear();
        // A modest retention window is enough for restart diagnostics; don't let
        // failed clients grow administration state indefinitely.
        command.CommandText = "DELETE FROM sale_events WHERE id NOT IN (SELECT id FROM sale_events ORDER BY id DESC LIMIT 500)";
        // Runs in the same transaction as the insert and keeps the 500 highest ids, so the 501st
        // event deletes the oldest one.
        command.ExecuteNonQuery();
        tx.Commit();
    }

    public SyncCloseoutEventPage ReadEvents(int page, int size = 10)
    {
        // Same argument checks and page clamping as ReadSummaries, applied to sale_events.
        if (page < 1 || size is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(page));
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        using var count = db.CreateCommand();
        count.Transaction = tx;
        count.CommandText = "SELECT COUNT(*) FROM sale_events";
        var total = Convert.ToInt32(count.ExecuteScalar());
        page = Math.Clamp(page, 1, Math.Max(1, (total + size - 1) / size));
        using var read = db.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT at,client_id,station,address,state,operation_id FROM sale_events ORDER BY id DESC LIMIT $size OFFSET $offset";
        read.Parameters.AddWithValue("$size", size);
        read.Parameters.AddWithValue("$offset", (page - 1) * size);
        var rows = new List<SyncCloseoutServerEvent>();
        using var reader = read.ExecuteReader();
        // A null operation_id comes back as a null Guid.
        while (reader.Read()) rows.Add(new(DateTimeOffset.Parse(reader.GetString(0)), reader.GetString(1),
            reader.GetInt32(2), reader.GetString(3), reader.GetString(4),
            reader.IsDBNull(5) ? null : Guid.Parse(reader.GetString(5))));
        tx.Commit();
        return new(rows, page, size, total);
    }

    /// <summary>
    /// Lazy runs the SQLite provider initialization once per process, on the first constructor
    /// call, and caches the result.
    /// </summary>
    private static readonly Lazy<bool> Native = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });
}
