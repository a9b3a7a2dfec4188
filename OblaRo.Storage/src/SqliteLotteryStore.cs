/*
 * Keeps lottery ticket inventory and per-station selling sessions in a SQLite file. Each ticket
 * and session entry is stored as a JSON payload next to the columns used for lookup. Every public
 * method opens its own connection, and each write runs inside one transaction, so a failure before
 * Commit is rolled back when the transaction is disposed. Receive, scan and void calls carry an
 * operation id recorded in stock_operation: repeating an id with identical details does nothing,
 * while different details raise SaleConflictException. Scanning marks a ticket sold and adds it to
 * a session, voiding reverses both, and the one-time import only writes into an empty ticket
 * table.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>
/// Opens one SQLite connection per method call, never per instance.
/// </summary>
public sealed class SqliteLotteryStore
{
    /// <summary>
    /// Pooling is off, so disposing each connection really closes the file handle instead of
    /// returning it to a pool.
    /// </summary>
    private readonly string connectionString;

    public SqliteLotteryStore(string path)
    {
        if (!Path.GetExtension(path).Equals(".sqlite", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use a new .sqlite inventory file.");
        SqliteSaleStore.InitializeNativeStorage();
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false
        }.ToString();
        // The schema is created by the constructor, so every other method can assume the tables
        // exist. WAL journal mode is stored in the database file, so setting it once here carries
        // over to later connections.
        using var db = Open();
        Run(db, null, "PRAGMA journal_mode=WAL;");
        // The partial unique index allows at most one open batch (closed=0) per station.
        // stock_import's CHECK(id=1) keeps it to a single row that marks the import as done.
        Run(db, null, """
            CREATE TABLE IF NOT EXISTS ticket(code TEXT PRIMARY KEY, game TEXT NOT NULL, book TEXT NOT NULL,
              available INTEGER NOT NULL, payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS batch(id TEXT PRIMARY KEY, station INTEGER NOT NULL, cashier INTEGER NOT NULL,
              opened TEXT NOT NULL, closed INTEGER NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS active_batch ON batch(station) WHERE closed=0;
            CREATE TABLE IF NOT EXISTS batch_ticket(batch_id TEXT NOT NULL REFERENCES batch(id), code TEXT NOT NULL,
              voided INTEGER NOT NULL, payload TEXT NOT NULL, PRIMARY KEY(batch_id,code));
            CREATE TABLE IF NOT EXISTS stock_operation(id TEXT PRIMARY KEY, kind TEXT NOT NULL, payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS stock_import(id INTEGER PRIMARY KEY CHECK(id=1), source_hash TEXT NOT NULL);
            """);
    }

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        Run(db, null, "PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
        return db;
    }

    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] args)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        // A null argument is bound as DBNull, which SQLite stores as NULL.
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
    private static int Run(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    { using var c = Command(db, tx, sql, args); return c.ExecuteNonQuery(); }
    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    { using var c = Command(db, tx, sql, args); return c.ExecuteScalar(); }

    /// <summary>
    /// Every payload read back is validated again, so a bad row stops the whole read instead of
    /// being returned.
    /// </summary>
    private static LotteryTicket Ticket(string payload)
    {
        var ticket = JsonSerializer.Deserialize<LotteryTicket>(payload)
            ?? throw new InvalidDataException("The saved ticket is invalid.");
        LotteryInventory.Validate(ticket);
        return ticket;
    }

    /// <summary>
    /// Returns true when this id was already recorded with the same kind and byte-identical JSON
    /// payload. A recorded id with any other kind or payload throws, and an empty Guid is refused.
    /// </summary>
    private static bool Already(SqliteConnection db, SqliteTransaction tx, Guid id, string kind, string payload)
    {
        if (id == Guid.Empty) throw new ArgumentException("The stock operation needs an identity.");
        using var c = Command(db, tx, "SELECT kind,payload FROM stock_operation WHERE id=$id", ("$id", id.ToString()));
        using var reader = c.ExecuteReader();
        if (!reader.Read()) return false;
        if (reader.GetString(0) != kind || reader.GetString(1) != payload)
            throw new SaleConflictException("This inventory action was already recorded with different details.");
        return true;
    }
    private static void Record(SqliteConnection db, SqliteTransaction tx, Guid id, string kind, string payload)
        => Run(db, tx, "INSERT INTO stock_operation VALUES($id,$kind,$payload)",
            ("$id", id.ToString()), ("$kind", kind), ("$payload", payload));
    private static void Insert(SqliteConnection db, SqliteTransaction tx, LotteryTicket ticket) =>
        Run(db, tx, "INSERT INTO ticket VALUES($code,$game,$book,$available,$payload)",
            ("$code", ticket.Code), ("$game", ticket.Game), ("$book", ticket.Book),
            ("$available", ticket.Available ? 1 : 0), ("$payload", JsonSerializer.Serialize(ticket)));

    public void ReceiveBook(Guid operation, LotteryBook book)
    {
        var tickets = LotteryInventory.Expand(book);
        string payload = JsonSerializer.Serialize(book);
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A retry of a finished receive returns here, before the duplicate-book check, so it
        // commits as a no-op instead of failing.
        if (Already(db, tx, operation, "receive", payload))
        {
            tx.Commit();
            return;
        }
        // Any existing ticket with the same game and book blocks the whole book, whether those
        // tickets are sold or not.
        if (Scalar(db, tx, "SELECT 1 FROM ticket WHERE game=$game AND book=$book LIMIT 1",
            ("$game", book.Game), ("$book", book.Book)) is not null)
            throw new InvalidOperationException("This game and book are already in inventory.");
        foreach (var ticket in tickets)
            Insert(db, tx, ticket);
        Record(db, tx, operation, "receive", payload);
        tx.Commit();
    }

    public LotteryStock ReadStock()
    {
        using var db = Open();
        // Tickets come back ordered by code, and one invalid payload aborts the whole read.
        using var c = Command(db, null, "SELECT payload FROM ticket ORDER BY code");
        using var r = c.ExecuteReader();
        var tickets = new List<LotteryTicket>();
        while (r.Read()) tickets.Add(Ticket(r.GetString(0)));
        return new(tickets.AsReadOnly());
    }

    public bool HasImported()
    {
        using var db = Open();
        return Scalar(db, null, "SELECT 1 FROM stock_import WHERE id=1") is not null;
    }

    public void ImportOnce(IReadOnlyList<LotteryTicket> tickets, string hash)
    {
        // The fingerprint must be exactly 64 hex characters. All tickets are validated and checked
        // for duplicate codes before the database is opened.
        if (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException("The original inventory fingerprint is invalid.");
        foreach (var ticket in tickets)
            LotteryInventory.Validate(ticket);
        if (tickets.Select(x => x.Code).Distinct().Count() != tickets.Count)
            throw new InvalidDataException("The original inventory contains duplicate ticket numbers.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A second import with the same fingerprint is a no-op, while a different fingerprint is
        // refused so local sales are not overwritten.
        if (Scalar(db, tx, "SELECT source_hash FROM stock_import WHERE id=1") is string imported)
        {
            if (imported != hash)
                throw new InvalidOperationException("The original inventory was already imported. A later copy cannot overwrite local ticket movements.");
            tx.Commit();
            return;
        }
        // The import needs an empty ticket table, so it must run before any book is received.
        if (Scalar(db, tx, "SELECT 1 FROM ticket LIMIT 1") is not null)
            throw new InvalidOperationException("Import the original inventory before receiving or selling new books.");
        foreach (var ticket in tickets)
            Insert(db, tx, ticket);
        Run(db, tx, "INSERT INTO stock_import VALUES(1,$hash)", ("$hash", hash));
        tx.Commit();
    }

    public LotteryBatch OpenBatch(int station, int cashier)
    {
        if (station is < 1 or > 99 || cashier <= 0)
            throw new ArgumentException("The station and cashier are invalid.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // An open batch for the station is reused even when another cashier opened it, so callers
        // must check Cashier on the result. Otherwise a new batch is inserted, which the
        // active_batch index limits to one.
        string? raw = Scalar(db, tx, "SELECT id FROM batch WHERE station=$station AND closed=0",
            ("$station", station)) as string;
        var id = raw is null ? Guid.NewGuid() : Guid.Parse(raw);
        if (raw is null)
            Run(db, tx, "INSERT INTO batch VALUES($id,$station,$cashier,$at,0)",
                ("$id", id.ToString()), ("$station", station), ("$cashier", cashier),
                ("$at", DateTimeOffset.Now.ToString("O")));
        var batch = ReadBatch(db, tx, id);
        tx.Commit();
        return batch;
    }

    private static LotteryBatch ReadBatch(SqliteConnection db, SqliteTransaction tx, Guid id)
    {
        int station, cashier;
        DateTimeOffset opened;
        bool closed;
        using (var c = Command(db, tx, "SELECT station,cashier,opened,closed FROM batch WHERE id=$id",
            ("$id", id.ToString())))
        using (var r = c.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("The ticket session was not found.");
            station = r.GetInt32(0);
            cashier = r.GetInt32(1);
            opened = DateTimeOffset.Parse(r.GetString(2), System.Globalization.CultureInfo.InvariantCulture);
            closed = r.GetInt32(3) != 0;
        }
        // Only non-voided entries are returned, in insertion (rowid) order.
        using var command = Command(db, tx, "SELECT payload FROM batch_ticket WHERE batch_id=$id AND voided=0 ORDER BY rowid",
            ("$id", id.ToString()));
        using var reader = command.ExecuteReader();
        var tickets = new List<LotteryTicket>();
        while (reader.Read()) tickets.Add(Ticket(reader.GetString(0)));
        return new(id, station, cashier, opened, tickets.AsReadOnly(), closed);
    }

    public LotteryBatch Scan(Guid operation, Guid batchId, int cashier, string barcode, DateTime soldOn)
    {
        string ticketCode = LotteryInventory.Barcode(barcode);
        if (soldOn == default) throw new ArgumentException("The ticket date is missing.");
        // The idempotency payload uses only the date part of soldOn, so a retry with a different
        // time on the same day still counts as the same scan.
        string payload = JsonSerializer.Serialize(new { batchId, cashier, code = ticketCode, soldOn = soldOn.Date });
        using var db = Open();
        using var tx = db.BeginTransaction();
        var batch = ReadBatch(db, tx, batchId);
        // The batch is read before the replay check, so an unknown batch throws even on a retry. A
        // replay returns the current batch without checking whether it is closed or who the
        // cashier is.
        if (Already(db, tx, operation, "scan", payload)) { tx.Commit(); return batch; }
        if (batch.Closed || batch.Cashier != cashier)
            throw new InvalidOperationException("Finish this ticket session using its original cashier.");
        string ticketPayload = Scalar(db, tx,
            "SELECT payload FROM ticket WHERE code=$code",
            ("$code", ticketCode)) as string
            ?? throw new InvalidOperationException("Instant game not found. Receive its book first.");
        var ticket = Ticket(ticketPayload);
        // A ticket already sold in any batch stays unavailable until it is voided.
        if (!ticket.Available) throw new InvalidOperationException("This instant game was already marked sold.");
        var sold = ticket with { Available = false, SoldOn = soldOn.Date };
        Run(db, tx, "UPDATE ticket SET available=0,payload=$payload WHERE code=$code",
            ("$payload", JsonSerializer.Serialize(sold)), ("$code", ticketCode));
        // A voided row for this code would collide with the (batch_id,code) primary key when a
        // ticket is scanned again into the same batch after a void, so that row is removed first.
        Run(db, tx, "DELETE FROM batch_ticket WHERE batch_id=$batch AND code=$code AND voided=1",
            ("$batch", batchId.ToString()), ("$code", ticketCode));
        Run(db, tx, "INSERT INTO batch_ticket VALUES($batch,$code,0,$payload)",
            ("$batch", batchId.ToString()), ("$code", ticketCode), ("$payload", JsonSerializer.Serialize(sold)));
        Record(db, tx, operation, "scan", payload);
        batch = ReadBatch(db, tx, batchId);
        tx.Commit();
        return batch;
    }

    public LotteryBatch Void(Guid operation, Guid batchId, int cashier, string code)
    {
        code = LotteryInventory.Barcode(code);
        string request = JsonSerializer.Serialize(new { batchId, cashier, code });
        using var db = Open();
        using var tx = db.BeginTransaction();
        var batch = ReadBatch(db, tx, batchId);
        if (Already(db, tx, operation, "void", request)) { tx.Commit(); return batch; }
        if (batch.Closed || batch.Cashier != cashier)
            throw new InvalidOperationException("Finish this ticket session using its original cashier.");
        // Only tickets in the batch's non-voided list can be voided.
        var sold = batch.Tickets.SingleOrDefault(x => x.Code == code)
            ?? throw new InvalidOperationException("Choose a ticket in the current session.");
        string? savedPayload = Scalar(db, tx, "SELECT payload FROM ticket WHERE code=$code", ("$code", code)) as string;
        // The inventory payload must serialize identically to the batch copy. Any difference means
        // the ticket changed after it was scanned, and nothing is written.
        if (savedPayload != JsonSerializer.Serialize(sold))
            throw new SaleConflictException("The ticket changed after it was selected. Its inventory was preserved.");
        var available = sold with { Available = true, SoldOn = null };
        Run(db, tx, "UPDATE ticket SET available=1,payload=$payload WHERE code=$code",
            ("$payload", JsonSerializer.Serialize(available)), ("$code", code));
        // The entry is marked voided rather than deleted, so ReadBatch hides it and a later Scan
        // can replace it.
        Run(db, tx, "UPDATE batch_ticket SET voided=1 WHERE batch_id=$batch AND code=$code",
            ("$batch", batchId.ToString()), ("$code", code));
        Record(db, tx, operation, "void", request);
        batch = ReadBatch(db, tx, batchId);
        tx.Commit();
        return batch;
    }

    /// <summary>
    /// Only the original cashier can close the batch. Closing frees the station's active_batch slot
    /// so OpenBatch can create a new batch.
    /// </summary>
    public void CloseBatch(Guid id, int cashier)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        if (ReadBatch(db, tx, id).Cashier != cashier)
            throw new InvalidOperationException("Finish this ticket session using its original cashier.");
        Run(db, tx, "UPDATE batch SET closed=1 WHERE id=$id", ("$id", id.ToString()));
        tx.Commit();
    }
}
