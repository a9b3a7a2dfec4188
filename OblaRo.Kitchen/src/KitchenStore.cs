/*
 * Keeps a kitchen journal in one SQLite file: ticket snapshots stored as JSON, fingerprints of
 * accepted submissions and actions so that repeats replay instead of re-applying, an append-only
 * history, an outbox of submissions bound for remote kitchens, and recently seen nonces. Submit
 * merges incoming order lines into a per-ticket snapshot, and Apply moves a ticket through its
 * stages against an expected revision. Enqueue and PumpAsync hand queued submissions to a
 * KitchenHttpClient, with retry backoff. Each write takes the instance lock and opens its own
 * connection, so writes through one instance run one at a time. The constructor creates the schema
 * and binds the file to a single store identity.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;
using Http = System.Net.Http;

namespace OblaRo.Kitchen;

public sealed class KitchenStore
{
    // Native SQLite providers must be loaded explicitly. Initialization is attempted once,
    // when the first journal is opened.
    private static readonly Lazy<bool> Native = new(() => { SQLitePCL.Batteries_V2.Init(); return true; });
    private readonly string connectionString;
    /// <summary>
    /// Serializes journal access within this instance. Other instances or processes on the same
    /// file rely instead on SQLite's busy timeout set in Open.
    /// </summary>
    private readonly object gate = new();
    public string StoreId { get; }

    public KitchenStore(string databasePath, string storeId)
    {
        // The store identity is validated before any directory or database file is created.
        Text(storeId, 128, "store identity");
        var full = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        StoreId = storeId;
        // Forces the one-time native provider initialization before the first connection below is
        // opened.
        _ = Native.Value;
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = full,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 5
        }.ToString();
        using var c = Open();
        // journal_mode=WAL is stored in the database file, so setting it once here is enough.
        // synchronous is a per-connection setting, which is why Open sets it again. The outbox key
        // is (destination,id), so one submission id can be queued once per destination.
        Execute(c, null,
            """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=FULL;
            CREATE TABLE IF NOT EXISTS kitchen_meta(key TEXT PRIMARY KEY,value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen_ticket(id TEXT PRIMARY KEY,payload TEXT NOT NULL,updated_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen_submission(id TEXT PRIMARY KEY,fingerprint TEXT NOT NULL,ticket_id TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen_action(id TEXT PRIMARY KEY,fingerprint TEXT NOT NULL,result TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen_history(id INTEGER PRIMARY KEY AUTOINCREMENT,ticket_id TEXT NOT NULL,operation_id TEXT NOT NULL,actor TEXT NOT NULL,outcome TEXT NOT NULL,detail TEXT NOT NULL,occurred_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen_outbox(destination TEXT NOT NULL,id TEXT NOT NULL,payload TEXT NOT NULL,fingerprint TEXT NOT NULL,outcome TEXT NOT NULL,attempts INTEGER NOT NULL DEFAULT 0,next_at TEXT NOT NULL,reason TEXT NOT NULL DEFAULT '',PRIMARY KEY(destination,id));
            CREATE INDEX IF NOT EXISTS kitchen_outbox_due ON kitchen_outbox(destination,outcome,next_at);
            CREATE TABLE IF NOT EXISTS kitchen_nonce(nonce TEXT PRIMARY KEY,created_at TEXT NOT NULL);
            """);
        // Binds the file to a store. The first open records the id, INSERT OR IGNORE leaves an
        // existing row untouched, and a later open with a different id throws before anything else
        // is read.
        using var tx = c.BeginTransaction();
        var existing = Scalar(c, tx, "SELECT value FROM kitchen_meta WHERE key='store'") as string;
        if (existing is not null && existing != storeId) throw new InvalidOperationException("This kitchen journal belongs to another store.");
        Execute(c, tx, "INSERT OR IGNORE INTO kitchen_meta(key,value) VALUES('store',$store)", ("$store", storeId));
        tx.Commit();
    }

    public KitchenChangeResult Submit(KitchenSubmission submission)
    {
        Validate(submission);
        // The fingerprint covers the whole encoded submission, so a change to any field under the
        // same SubmissionId makes the hashes differ.
        var submissionHash = KitchenJson.Hash(KitchenJson.Encode(submission));
        var ticketId = KitchenIdentity.TicketId(submission);
        // The catch runs while the lock is still held. The using-scoped transaction and connection
        // are disposed (rolled back) before the handler runs, so the conflict history write is not
        // blocked by them.
        lock (gate) try
        {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var old = Scalar(c, tx, "SELECT fingerprint FROM kitchen_submission WHERE id=$id", ("$id", submission.SubmissionId)) as string;
        if (old is not null)
        {
            if (old != submissionHash) throw new KitchenConflictException("An existing submission identity has different contents.");
            // A replayed submission returns the ticket as it is now, including any later changes,
            // and marks the result as a replay with true.
            var ex = ReadTicket(c, tx, ticketId) ?? throw new InvalidDataException("The accepted kitchen ticket is missing.");
            return new(ex, true);
        }

        var previous = ReadTicket(c, tx, ticketId);
        // Lines are matched by LineId. For example, with existing items A and B and a submission
        // carrying B unchanged plus a new C, B is skipped and C is appended as unprepared, which
        // sets changed.
        var byId = previous?.Items.ToList() ?? new();
        var changed = false;
        foreach (var line in submission.Lines)
        {
            var known = byId.FirstOrDefault(x => x.Line.LineId == line.LineId);
            if (known is not null)
            {
                // A resubmitted line must equal the stored one under the line type's equality.
                // Otherwise the whole submission is rejected and nothing is written.
                if (known.Line != line) throw new KitchenConflictException("A previously submitted item has different contents. Review the original item before replacing it.");
                continue;
            }
            byId.Add(new KitchenItemSnapshot(line, false));
            changed = true;
        }
        var time = DateTimeOffset.UtcNow;
        var stage = previous?.Stage ?? KitchenStage.New;
        // New items reopen a Ready or Delivered ticket to Preparing. New and Preparing tickets
        // keep their stage.
        if (changed && stage is KitchenStage.Ready or KitchenStage.Delivered) stage = KitchenStage.Preparing;
        // Payment never drops from Paid, and Partial is kept against a later Unpaid. Otherwise the
        // newest state wins. For example, Partial then Paid gives Paid, and Paid then Unpaid stays
        // Paid.
        var payment = previous?.PaymentState == "Paid" ? "Paid" :
            previous?.PaymentState == "Partial" && submission.PaymentState == "Unpaid" ? "Partial" : submission.PaymentState;
        // Order details come from the latest submission, while CreatedAt keeps the first one's
        // value. The revision increases even when no item changed, and the Recalled flag is
        // carried over.
        var merged = new KitchenTicketSnapshot(ticketId, StoreId, submission.Source, submission.OrderId, submission.OrderNumber,
            submission.TableName, submission.CheckName, payment, previous?.CreatedAt ?? submission.CreatedAt, time,
            submission.Route, stage, (previous?.Revision ?? 0) + 1, previous?.Recalled ?? false, byId);
        SaveTicket(c, tx, merged);
        // Written in the same transaction as the ticket, so the snapshot and its idempotency
        // record commit or roll back together.
        Execute(c, tx, "INSERT INTO kitchen_submission(id,fingerprint,ticket_id) VALUES($id,$hash,$ticket)",
            ("$id", submission.SubmissionId), ("$hash", submissionHash), ("$ticket", ticketId));
        History(c, tx, ticketId, submission.SubmissionId, submission.Source, "Accepted", changed ? "Preparation items accepted." : "Existing items retained; order information refreshed.");
        tx.Commit();
        return new(merged, false);
        }
        catch (KitchenConflictException)
        {
            // Recorded outside the rolled-back transaction, so the conflict stays in history even
            // though the submission was not stored.
            RecordHistory(ticketId, submission.SubmissionId, submission.Source, "Review", "Submission identity or item contents conflict; original evidence retained.");
            throw;
        }
    }

    /// <summary>
    /// Without includeDelivered, the SQL drops rows whose stored stage is 3, and the loop also
    /// drops any Delivered snapshot. With it, at most 200 stage-3 rows, newest by updated_at, are
    /// added. Sorting by CreatedAt happens in memory, so the SQL order only decides which rows the
    /// limit keeps.
    /// </summary>
    public IReadOnlyList<KitchenTicketSnapshot> ListTickets(bool includeDelivered = false)
    {
        lock (gate)
        {
            var sql = "SELECT payload FROM kitchen_ticket WHERE json_extract(payload,'$.stage')<>3";
            if (includeDelivered) sql += " UNION ALL SELECT payload FROM (SELECT payload FROM kitchen_ticket WHERE json_extract(payload,'$.stage')=3 ORDER BY updated_at DESC LIMIT 200)";
            using var c = Open();
            using var cmd = Command(c, null, sql);
            using var r = cmd.ExecuteReader();
            var rows = new List<KitchenTicketSnapshot>();
            while (r.Read()) { var x = KitchenJson.Decode<KitchenTicketSnapshot>(r.GetString(0)); if (includeDelivered || x.Stage != KitchenStage.Delivered) rows.Add(x); }
            return rows.OrderBy(x => x.CreatedAt).ToArray();
        }
    }

    public KitchenChangeResult Apply(KitchenAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Text(action.ActionId, 128, "action identity");
        Text(action.TicketId, 128, "ticket identity");
        Text(action.Actor, 128, "operator");
        if (!Enum.IsDefined(action.Kind)) throw new ArgumentException("The kitchen action is invalid.");
        // The hash includes ExpectedRevision and every other field of the action.
        var actionHash = KitchenJson.Hash(KitchenJson.Encode(action));
        lock (gate) try
        {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using (var prior = Command(c, tx, "SELECT fingerprint,result FROM kitchen_action WHERE id=$id", ("$id", action.ActionId)))
        using (var r = prior.ExecuteReader())
            if (r.Read()) { if (r.GetString(0) != actionHash) throw new KitchenConflictException("An existing action identity has different contents."); return new(KitchenJson.Decode<KitchenTicketSnapshot>(r.GetString(1)), true); }

        var current = ReadTicket(c, tx, action.TicketId) ?? throw new KitchenConflictException("This kitchen ticket is no longer available.");
        // Optimistic concurrency. For example, if a display read revision 4 and another display's
        // action has since made it 5, an action expecting 4 is rejected.
        if (current.Revision != action.ExpectedRevision) throw new KitchenConflictException("This ticket changed on another display. Refresh it before trying again.");
        var items = current.Items.ToArray();
        var stage = current.Stage;
        var recalled = current.Recalled;
        switch (action.Kind)
        {
            case KitchenActionKind.Start:
                if (stage != KitchenStage.New) throw new KitchenConflictException("Only a new ticket can be started.");
                stage = KitchenStage.Preparing;
                break;
            // The stage is recomputed from the flags. With three items, two already prepared,
            // marking the third gives Ready. Clearing any flag gives Preparing, which also moves a
            // New ticket straight to Preparing.
            case KitchenActionKind.SetItemPrepared:
                if (stage == KitchenStage.Delivered) throw new KitchenConflictException("Recall this delivered ticket before changing its items.");
                var i = Array.FindIndex(items, x => x.Line.LineId == action.LineId);
                if (i < 0) throw new KitchenConflictException("The selected preparation item is not in this ticket.");
                items[i] = items[i] with { Prepared = action.Prepared };
                stage = items.All(x => x.Prepared) ? KitchenStage.Ready : KitchenStage.Preparing;
                break;
            // Marks every item prepared from any stage except Delivered, including New.
            case KitchenActionKind.Ready:
                if (stage == KitchenStage.Delivered) throw new KitchenConflictException("This ticket has already been delivered.");
                items = items.Select(x => x with { Prepared = true }).ToArray();
                stage = KitchenStage.Ready;
                break;
            case KitchenActionKind.Deliver:
                if (stage != KitchenStage.Ready) throw new KitchenConflictException("Finish preparing every item before delivering this ticket.");
                stage = KitchenStage.Delivered;
                break;
            // Recall clears every prepared flag, and Recalled stays true from then on, because
            // Submit carries it forward.
            case KitchenActionKind.Recall:
                if (stage is not (KitchenStage.Ready or KitchenStage.Delivered)) throw new KitchenConflictException("Only a ready or delivered ticket can be recalled.");
                items = items.Select(x => x with { Prepared = false }).ToArray();
                stage = KitchenStage.Preparing;
                recalled = true;
                break;
        }

        // Every applied action increases the revision by exactly one, which invalidates other
        // displays' pending actions.
        var updated = current with
        {
            Items = items,
            Stage = stage,
            Recalled = recalled,
            Revision = current.Revision + 1,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        SaveTicket(c, tx, updated);
        // The resulting snapshot is stored with the fingerprint so that a replay can return it
        // unchanged.
        Execute(c, tx, "INSERT INTO kitchen_action(id,fingerprint,result) VALUES($id,$hash,$result)",
            ("$id", action.ActionId), ("$hash", actionHash), ("$result", KitchenJson.Encode(updated)));
        History(c, tx, updated.TicketId, action.ActionId, action.Actor, action.Kind.ToString(), action.LineId ?? "Ticket action");
        tx.Commit();
        return new(updated, false);
        }
        catch (KitchenConflictException)
        {
            RecordHistory(action.TicketId, action.ActionId, action.Actor, "Conflict", "Action was not applied because its identity, expected version or state does not match.");
            throw;
        }
    }

    /// <summary>
    /// Returns up to maximum entries (1 to 2000), newest first by the autoincrement id. A null
    /// ticketId returns all tickets. Outbox failures are logged with an empty ticket id, so they
    /// appear only when ticketId is null or empty.
    /// </summary>
    public IReadOnlyList<KitchenHistoryEntry> ReadHistory(string? ticketId = null, int maximum = 200)
    {
        if (maximum is < 1 or > 2000) throw new ArgumentOutOfRangeException(nameof(maximum));
        lock (gate)
        {
            using var c = Open();
            using var cmd = Command(c, null,
                "SELECT id,ticket_id,operation_id,actor,outcome,detail,occurred_at FROM kitchen_history WHERE $ticket IS NULL OR ticket_id=$ticket ORDER BY id DESC LIMIT $max",
                ("$ticket", ticketId), ("$max", maximum));
            using var r = cmd.ExecuteReader();
            var rows = new List<KitchenHistoryEntry>();
            while (r.Read())
                rows.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), DateTimeOffset.Parse(r.GetString(6))));
            return rows;
        }
    }

    public void Enqueue(string destination, KitchenSubmission submission)
    {
        Validate(submission);
        // The key is stored as the normalized endpoint's AbsoluteUri, the same form PumpAsync
        // compares with client.Endpoint.AbsoluteUri.
        var endpoint = KitchenHttpClient.NormalizeEndpoint(destination).AbsoluteUri;
        var payload = KitchenJson.Encode(submission);
        var hash = KitchenJson.Hash(payload);
        lock (gate)
        {
        using var c = Open(); using var tx = c.BeginTransaction();
        var old = Scalar(c, tx, "SELECT fingerprint FROM kitchen_outbox WHERE destination=$to AND id=$id", ("$to", endpoint), ("$id", submission.SubmissionId)) as string;
        // Re-enqueueing identical contents is a no-op under INSERT OR IGNORE. An existing row
        // keeps its outcome and attempts, so a row in Review stays in Review.
        if (old is not null && old != hash) throw new KitchenConflictException("The queued kitchen identity has different contents.");
        Execute(c, tx, "INSERT OR IGNORE INTO kitchen_outbox(destination,id,payload,fingerprint,outcome,next_at) VALUES($to,$id,$payload,$hash,'Pending',$at)",
            ("$to", endpoint), ("$id", submission.SubmissionId), ("$payload", payload), ("$hash", hash), ("$at", DateTimeOffset.UtcNow.ToString("O")));
        tx.Commit();
        }
    }

    /// <summary>
    /// Returns how many rows were delivered. Row selection and each payload read take the lock
    /// briefly, and no lock is held across the network await.
    /// </summary>
    public async Task<int> PumpAsync(KitchenHttpClient client, CancellationToken cancellation = default)
    {
        List<(string Destination, string Id, int Attempts)> rows;
        // Picks at most 50 due Pending rows in queue order. Rows for other destinations count
        // toward the 50 and are skipped below. next_at compares as text, which matches time order
        // because every stored value is a UTC "O" string.
        lock (gate) using (var c = Open())
        using (var cmd = Command(c, null, "SELECT destination,id,attempts FROM kitchen_outbox WHERE outcome='Pending' AND next_at<=$now ORDER BY rowid LIMIT 50", ("$now", DateTimeOffset.UtcNow.ToString("O"))))
        using (var r = cmd.ExecuteReader())
        { rows = new(); while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), r.GetInt32(2))); }
        var delivered = 0;
        foreach (var row in rows)
        {
            // The client is bound to one kitchen, so rows queued for another destination wait for
            // that kitchen's client.
            if (row.Destination != client.Endpoint.AbsoluteUri) continue;
            KitchenSubmission submission;
            lock (gate) using (var c = Open())
            using (var cmd = Command(c, null, "SELECT payload FROM kitchen_outbox WHERE destination=$to AND id=$id", ("$to", row.Destination), ("$id", row.Id)))
                submission = KitchenJson.Decode<KitchenSubmission>((string)cmd.ExecuteScalar()!);
            try
            {
                await client.SubmitAsync(submission, cancellation).ConfigureAwait(false);
                SetDelivery(row.Destination, row.Id, "Delivered", 0, "");
                delivered++;
            }
            catch (KitchenConflictException ex) { SetDelivery(row.Destination, row.Id, "Review", row.Attempts + 1, ex.Message); }
            catch (KitchenRemoteException ex) when (ex is { Authenticated: true, StatusCode: 400 or 409 or 422 }) { SetDelivery(row.Destination, row.Id, "Review", row.Attempts + 1, ex.Message); }
            catch (KitchenRemoteException) { SetDelivery(row.Destination, row.Id, "Pending", row.Attempts + 1, "Waiting for the network or kitchen display."); }
            catch (Http.HttpRequestException) { SetDelivery(row.Destination, row.Id, "Pending", row.Attempts + 1, "Waiting for the network or kitchen display."); }
            catch (TaskCanceledException) { SetDelivery(row.Destination, row.Id, "Pending", row.Attempts + 1, "Waiting for the network or kitchen display."); }
        }
        return delivered;
    }

    /// <summary>
    /// Covers every destination, newest 200 by rowid. It reads without the lock on its own
    /// connection.
    /// </summary>
    public IReadOnlyList<KitchenDeliveryStatus> ReadDeliveryStatus()
    {
        using var c = Open();
        using var cmd = Command(c, null, "SELECT id,outcome,attempts,reason FROM kitchen_outbox ORDER BY rowid DESC LIMIT 200");
        using var r = cmd.ExecuteReader(); var rows = new List<KitchenDeliveryStatus>();
        while (r.Read()) rows.Add(new(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3)));
        return rows;
    }

    /// <summary>
    /// A Delivered result resets attempts to 0. Any other outcome is logged to history with an
    /// empty ticket id and the outbox id as the operation.
    /// </summary>
    private void SetDelivery(string destination, string id, string outcome, int attempts, string reason)
    {
        lock (gate) {
        using var c = Open(); using var tx = c.BeginTransaction();
        Execute(c, tx, "UPDATE kitchen_outbox SET outcome=$outcome,attempts=$attempts,next_at=$next,reason=$reason WHERE destination=$to AND id=$id",
            ("$outcome", outcome), ("$attempts", attempts), ("$next", DateTimeOffset.UtcNow.AddSeconds(Math.Min(60, Math.Pow(2, Math.Min(attempts, 6)))).ToString("O")), ("$reason", reason), ("$to", destination), ("$id", id));
        if (outcome != "Delivered") History(c, tx, "", id, "Kitchen delivery", outcome, reason);
        tx.Commit();
        }
    }

    /// <summary>
    /// Returns true only when the nonce was newly inserted. A nonce still held in the table makes
    /// the insert affect zero rows, so the call returns false.
    /// </summary>
    internal bool AcceptNonce(string nonce, DateTimeOffset createdAt)
    {
        lock (gate) {
        using var c = Open(); using var tx = c.BeginTransaction();
        // Rows are pruned before the insert, using a cutoff 10 minutes before the current UTC time
        // compared as "O" text.
        Execute(c, tx, "DELETE FROM kitchen_nonce WHERE created_at<$cutoff", ("$cutoff", DateTimeOffset.UtcNow.AddMinutes(-10).ToString("O")));
        var rows = Execute(c, tx, "INSERT OR IGNORE INTO kitchen_nonce(nonce,created_at) VALUES($nonce,$at)", ("$nonce", nonce), ("$at", createdAt.ToString("O")));
        tx.Commit();
        return rows == 1;
        }
    }

    /// <summary>
    /// Enforces length limits, a matching store id, one of three payment states, between 1 and 1000
    /// lines, ordinally unique line ids, and quantities in (0, 1,000,000].
    /// </summary>
    private void Validate(KitchenSubmission value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Text(value.SubmissionId, 128, "submission identity");
        Text(value.StoreId, 128, "store identity");
        Text(value.Source, 64, "source");
        Text(value.SourceOperationId, 128, "source operation");
        Text(value.OrderId, 256, "order identity");
        Text(value.OrderNumber, 256, "order number");
        Text(value.Route, 64, "preparation route");
        OptionalText(value.TableName, 256); OptionalText(value.CheckName, 256);
        if (value.StoreId != StoreId) throw new ArgumentException("The kitchen message belongs to another store.");
        if (value.PaymentState is not ("Paid" or "Unpaid" or "Partial"))
            throw new ArgumentException("The payment state is invalid.");
        if (value.CreatedAt == default || value.Lines is null || value.Lines.Count is < 1 or > 1000)
            throw new ArgumentException("The kitchen item list is invalid.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in value.Lines)
        {
            Text(line.LineId, 128, "item identity");
            Text(line.Name, 512, "item name");
            OptionalText(line.Notes, 8192);
            OptionalText(line.Guest, 128);
            if (!ids.Add(line.LineId) || line.Quantity <= 0 || line.Quantity > 1_000_000) throw new ArgumentException("A kitchen item quantity or identity is invalid.");
        }
    }

    private static void Text(string value, int maximum, string label)
    {
        // A null, empty or whitespace value is rejected, and so is any control character,
        // including newline and tab.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl))
            throw new ArgumentException($"The {label} is invalid.");
    }

    private static void OptionalText(string? value, int maximum)
    {
        // Null is allowed. Newline, carriage return and tab are allowed, since notes may span
        // lines. Any other control character is rejected.
        if (value is not null && (value.Length > maximum || value.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t'))))
            throw new ArgumentException("The kitchen text is invalid.");
    }
    /// <summary>
    /// Uses its own connection in autocommit mode, so the row persists even after the caller's
    /// transaction has rolled back.
    /// </summary>
    private void RecordHistory(string ticket, string op, string actor, string outcome, string detail)
    {
        using var c = Open();
        History(c, null, ticket, op, actor, outcome, detail);
    }

    private static void History(SqliteConnection db, SqliteTransaction? tx, string ticket, string op, string actor, string outcome, string detail)
    {
        Execute(db, tx, "INSERT INTO kitchen_history(ticket_id,operation_id,actor,outcome,detail,occurred_at) VALUES($ticket,$op,$actor,$outcome,$detail,$at)",
            ("$ticket", ticket), ("$op", op), ("$actor", actor), ("$outcome", outcome), ("$detail", detail), ("$at", DateTimeOffset.UtcNow.ToString("O")));
    }

    /// <summary>
    /// The upsert keeps one row per ticket id. The updated_at column mirrors the snapshot, so
    /// ListTickets can choose the newest delivered tickets without decoding JSON.
    /// </summary>
    private static void SaveTicket(SqliteConnection db, SqliteTransaction tx, KitchenTicketSnapshot ticket)
    {
        Execute(db, tx,
            "INSERT INTO kitchen_ticket(id,payload,updated_at) VALUES($id,$payload,$at) ON CONFLICT(id) DO UPDATE SET payload=excluded.payload,updated_at=excluded.updated_at",
            ("$id", ticket.TicketId), ("$payload", KitchenJson.Encode(ticket)), ("$at", ticket.UpdatedAt.ToString("O")));
    }

    private static KitchenTicketSnapshot? ReadTicket(SqliteConnection db, SqliteTransaction tx, string id)
    {
        // Returns null when no row exists, since ExecuteScalar yields null when a query has no
        // rows.
        return Scalar(db, tx, "SELECT payload FROM kitchen_ticket WHERE id=$id", ("$id", id)) is not string payload ? null : KitchenJson.Decode<KitchenTicketSnapshot>(payload);
    }

    /// <summary>
    /// Each call opens a new connection that the caller disposes. busy_timeout makes statements
    /// wait up to 5000 ms for locks held by other connections.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(connectionString);
        c.Open();
        Execute(c, null, "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
        return c;
    }

    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Null values are bound as DBNull, so SQL sees NULL. ReadHistory's "$ticket IS NULL"
        // filter depends on this.
        foreach (var (name, value) in values) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        using var cmd = Command(db, tx, sql, values);
        // Returns the affected row count, which AcceptNonce uses to tell an inserted nonce from an
        // ignored one.
        return cmd.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        using var cmd = Command(db, tx, sql, values);
        return cmd.ExecuteScalar();
    }
}
