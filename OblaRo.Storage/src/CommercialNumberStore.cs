/*
 * Reserves sequential numbers in a SQLite file: a close-out number per register, an invoice number
 * per sale and a store-credit code per return sale, each counted separately per target id and
 * station. Each reserve method opens its own connection and transaction and first looks for an
 * earlier reservation for the same register or sale. If one exists and matches, it returns that
 * reservation and takes no new number. Otherwise it raises the stored counter to at least the
 * caller's seed, takes the next value, saves the counter and a reservation row, and commits.
 * ReserveReceipt needs a register that ReserveCloseout has already reserved.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>Native concurrency-safe commercial register/invoice reservations.</summary>
public sealed class CommercialNumberStore
{
    /// <summary>
    /// Built once in the constructor; each operation opens a new connection from it, with pooling
    /// turned off.
    /// </summary>
    private readonly string connectionString;

    public CommercialNumberStore(string file)
    {
        // Only a .sqlite extension in any letter case is accepted: "numbers.SQLITE" passes,
        // "numbers.db" throws.
        if (!Path.GetExtension(file).Equals(".sqlite", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Use a new SQLite numbering file.");
        SqliteSaleStore.InitializeNativeStorage();
        // The path is made absolute first, so a bare file name resolves against the current
        // directory before its folder is created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(file),
            Pooling = false,
        }.ToString();
        using var db = Open();
        // SQLite stores WAL mode in the database file itself, so setting it here also covers the
        // connections that Open makes later.
        Execute(db, null, "PRAGMA journal_mode=WAL;");
        // The state table holds the last used invoice and close-out number per target and station.
        // The close-out table maps each register id to one number, unique per target and station.
        // The receipt table maps each sale id to its invoice, unique per target, and keeps the
        // whole receipt as JSON.
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS commercial_number_state (
              target_id TEXT NOT NULL, station INTEGER NOT NULL, invoice INTEGER NOT NULL, closeout INTEGER NOT NULL,
              PRIMARY KEY(target_id,station));
            CREATE TABLE IF NOT EXISTS commercial_closeout_number (
              register_id TEXT PRIMARY KEY, target_id TEXT NOT NULL, station INTEGER NOT NULL, closeout INTEGER NOT NULL,
              UNIQUE(target_id,station,closeout));
            CREATE TABLE IF NOT EXISTS commercial_receipt_number (
              sale_id TEXT PRIMARY KEY, register_id TEXT NOT NULL REFERENCES commercial_closeout_number(register_id),
              target_id TEXT NOT NULL, station INTEGER NOT NULL, cashier INTEGER NOT NULL, invoice TEXT NOT NULL,
              payload TEXT NOT NULL, UNIQUE(target_id,invoice));
            """);
        InitializeStoreCreditNumbers(db);
    }

    /// <summary>
    /// Reserves the next close-out number for the seed's target and station the first time a
    /// register id is seen; later calls with the same id return the stored reservation.
    /// </summary>
    public CommercialCloseoutNumber ReserveCloseout(Guid registerId, CommercialNumberSeed seed)
    {
        CommercialNumbering.Validate(seed);
        if (registerId == Guid.Empty)
            throw new ArgumentException("The commercial register needs a stable identity.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // A stored reservation is returned before the seed is applied, so a retry does not use up
        // a number.
        if (ReadRegister(db, tx, registerId) is { } reservation)
        {
            if (reservation.TargetId != seed.TargetId || reservation.Station != seed.Station)
                throw new SaleConflictException("This register number belongs to another station or connection.");
            tx.Commit();
            return reservation;
        }
        // Raises the stored counters to the seed values before reading. With a stored close-out of
        // 12 and a seed of 20, the counter becomes 20 and 21 is reserved.
        AdvanceSeed(db, tx, seed);
        var closeout = Convert.ToInt32(Scalar(db, tx,
            "SELECT closeout FROM commercial_number_state WHERE target_id=$target AND station=$station",
            ("$target", seed.TargetId), ("$station", seed.Station)));
        // Checked before the increment: 99999998 still yields 99999999, while 99999999 throws.
        if (closeout >= 99999999)
            throw new InvalidOperationException("The close-out sequence has reached its existing eight-digit number limit.");
        var reserved = new CommercialCloseoutNumber(registerId, seed.TargetId, seed.Station, closeout + 1);
        Execute(db, tx, "UPDATE commercial_number_state SET closeout=$next WHERE target_id=$target AND station=$station",
            ("$next", reserved.Closeout), ("$target", seed.TargetId), ("$station", seed.Station));
        // If this insert breaks the unique close-out constraint, the exception leaves the
        // transaction uncommitted, and disposing it rolls back the counter update too.
        Execute(db, tx, "INSERT INTO commercial_closeout_number VALUES($register,$target,$station,$closeout)",
            ("$register", registerId.ToString()), ("$target", seed.TargetId), ("$station", seed.Station), ("$closeout", reserved.Closeout));
        tx.Commit();
        return reserved;
    }

    /// <summary>
    /// Reserves an invoice for a sale under a register reserved by ReserveCloseout. A retry for the
    /// same sale returns the stored receipt only if the register, cashier, employee and client
    /// still match.
    /// </summary>
    public CommercialReceipt ReserveReceipt(SaleHeader sale, CommercialCloseoutNumber register, CommercialNumberSeed seed,
        DateTimeOffset assignedAt, int employeeId = 0, int clientId = 0)
    {
        CommercialNumbering.Validate(seed);
        // The cashier must lie between 1 and 32767, and the sale, register and seed must agree on
        // station and target.
        if (sale.SaleId == Guid.Empty || sale.Cashier is < 1 or > short.MaxValue
            || sale.Station != seed.Station || register.Station != seed.Station || register.TargetId != seed.TargetId)
            throw new SaleConflictException("The sale and commercial register must belong to the same station and connection.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // ReadRegister returns null for an id with no reservation, so a register that was never
        // reserved fails here.
        if (ReadRegister(db, tx, register.RegisterId) != register)
            throw new SaleConflictException("The commercial register number has not been reserved.");
        using (var existing = Command(db, tx,
            "SELECT register_id,cashier,payload,target_id,station,invoice FROM commercial_receipt_number WHERE sale_id=$sale",
            ("$sale", sale.SaleId.ToString())))
        using (var r = existing.ExecuteReader())
            if (r.Read())
            {
                // Column 2 is the receipt serialized as JSON when it was first reserved.
                var receipt = JsonSerializer.Deserialize<CommercialReceipt>(r.GetString(2))
                    ?? throw new InvalidDataException("Invalid receipt reservation.");
                // If the stored JSON disagrees with its own row or with the given register, the
                // data is treated as invalid. If the caller's inputs differ, as checked below,
                // that is a conflict instead.
                if (receipt.TargetId != r.GetString(3) || sale.Station != r.GetInt32(4)
                    || receipt.Invoice != r.GetString(5) || receipt.Closeout != register.Closeout || receipt.TargetId != register.TargetId)
                    throw new InvalidDataException("The receipt reservation metadata does not match its contents.");
                if (r.GetString(0) != register.RegisterId.ToString() || r.GetInt32(1) != sale.Cashier
                    || receipt.EmployeeId != employeeId || receipt.ClientId != clientId)
                    throw new SaleConflictException("This sale already reserved a receipt for another register or cashier.");
                CommercialSaleRules.ValidateReceipt(sale, receipt);
                r.Close();
                tx.Commit();
                return receipt;
            }
        // Applies the seed the same way as ReserveCloseout, which raises both stored counters, not
        // only the invoice.
        AdvanceSeed(db, tx, seed);
        var lastInvoice = Convert.ToInt32(Scalar(db, tx,
            "SELECT invoice FROM commercial_number_state WHERE target_id=$target AND station=$station",
            ("$target", seed.TargetId), ("$station", seed.Station)));
        if (lastInvoice >= 99999999) throw new InvalidOperationException("The eight-digit invoice sequence is exhausted.");
        var invoiceNumber = lastInvoice + 1;
        // Station 3 and number 42 give "03-00000042"; a station of 100 or more prints all of its
        // digits.
        var invoice = sale.Station.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" +
                      invoiceNumber.ToString("00000000", System.Globalization.CultureInfo.InvariantCulture);
        var result = new CommercialReceipt(seed.TargetId, invoice, register.Closeout, invoiceNumber, assignedAt, employeeId, clientId);
        // Validation runs before any write, so a rejected receipt throws with nothing committed
        // and the counter stays unchanged.
        CommercialSaleRules.ValidateReceipt(sale, result);
        Execute(db, tx, "UPDATE commercial_number_state SET invoice=$next WHERE target_id=$target AND station=$station",
            ("$next", invoiceNumber), ("$target", seed.TargetId), ("$station", seed.Station));
        // The unique (target_id, invoice) constraint rejects a second sale that would get the same
        // invoice string for a target.
        Execute(db, tx, "INSERT INTO commercial_receipt_number VALUES($sale,$register,$target,$station,$cashier,$invoice,$payload)",
            ("$sale", sale.SaleId.ToString()), ("$register", register.RegisterId.ToString()), ("$target", seed.TargetId),
            ("$station", seed.Station), ("$cashier", sale.Cashier), ("$invoice", invoice), ("$payload", JsonSerializer.Serialize(result)));
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Inserts the seed when no state row exists. Otherwise it keeps the larger of the stored and
    /// seed values for each counter on its own, so counters never go down. Stored invoice 50 and
    /// close-out 3 with seed 40 and 5 become 50 and 5.
    /// </summary>
    private static void AdvanceSeed(SqliteConnection db, SqliteTransaction tx, CommercialNumberSeed seed)
    {
        Execute(db, tx, """
            INSERT INTO commercial_number_state VALUES($target,$station,$invoice,$closeout)
            ON CONFLICT(target_id,station) DO UPDATE SET invoice=MAX(invoice,excluded.invoice),closeout=MAX(closeout,excluded.closeout)
            """, ("$target", seed.TargetId), ("$station", seed.Station), ("$invoice", seed.Invoice), ("$closeout", seed.Closeout));
    }

    private static CommercialCloseoutNumber? ReadRegister(SqliteConnection db, SqliteTransaction tx, Guid registerId)
    {
        using var command = Command(db, tx,
            "SELECT target_id,station,closeout FROM commercial_closeout_number WHERE register_id=$register",
            ("$register", registerId.ToString()));
        using var r = command.ExecuteReader();
        // Returns null when the register id has no reservation.
        return r.Read() ? new CommercialCloseoutNumber(registerId, r.GetString(0), r.GetInt32(1), r.GetInt32(2)) : null;
    }

    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        // These settings apply only to this connection. A locked database is retried for up to
        // 5000 ms before failing, and foreign keys are enforced, so each receipt's register_id
        // must exist among the close-out rows.
        Execute(db, null, "PRAGMA busy_timeout=5000; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;");
        return db;
    }

    /// <summary>
    /// The caller disposes the returned command. The transaction is null for schema statements,
    /// which run outside a transaction.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value);
        return command;
    }

    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(db, tx, sql, values);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(db, tx, sql, values);
        return command.ExecuteScalar();
    }

    private static void InitializeStoreCreditNumbers(SqliteConnection db)
    {
        // Keeps the last used store-credit number per target and station, and one code per sale id
        // that is unique within a target.
        Execute(db, null, """
            CREATE TABLE IF NOT EXISTS store_credit_number_state (
              target_id TEXT NOT NULL,station INTEGER NOT NULL,last_used INTEGER NOT NULL,PRIMARY KEY(target_id,station));
            CREATE TABLE IF NOT EXISTS store_credit_number (
              sale_id TEXT PRIMARY KEY,target_id TEXT NOT NULL,station INTEGER NOT NULL,code TEXT NOT NULL,
              UNIQUE(target_id,code));
            """);
    }

    /// <summary>
    /// Reserves a store-credit code for a return sale on the seed's station; a repeat call for the
    /// same sale returns the stored code.
    /// </summary>
    public StoreCreditVoucher ReserveStoreCredit(SaleHeader sale, StoreCreditNumberSeed seed)
    {
        StoreCredits.Validate(seed);
        if (sale.SaleId == Guid.Empty || sale.Station != seed.Station || sale.TransactionType != TransactionType.Return)
            throw new InvalidOperationException("Store credit can only be issued for this station's return.");
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var existing = Command(db, tx,
            "SELECT target_id,station,code FROM store_credit_number WHERE sale_id=$sale",
            ("$sale", sale.SaleId.ToString())))
        using (var reader = existing.ExecuteReader())
            if (reader.Read())
            {
                if (reader.GetString(0) != seed.TargetId || reader.GetInt32(1) != seed.Station)
                    throw new SaleConflictException("The reserved store credit belongs to another connection or station.");
                // Only the target and code are stored, so the voucher is rebuilt with the same
                // fixed remaining values that a new reservation returns.
                var reserved = new StoreCreditVoucher(seed.TargetId, reader.GetString(2), true, "", 0m, 0m, default);
                StoreCredits.Validate(reserved, seed.Station);
                reader.Close();
                tx.Commit();
                return reserved;
            }
        // Same upsert rule as AdvanceSeed: the stored last-used value only rises to the seed,
        // never falls.
        Execute(db, tx, """
            INSERT INTO store_credit_number_state VALUES($target,$station,$last)
            ON CONFLICT(target_id,station) DO UPDATE SET last_used=MAX(last_used,excluded.last_used)
            """, ("$target", seed.TargetId), ("$station", seed.Station), ("$last", seed.LastUsed));
        var last = Convert.ToInt32(Scalar(db, tx,
            "SELECT last_used FROM store_credit_number_state WHERE target_id=$target AND station=$station",
            ("$target", seed.TargetId), ("$station", seed.Station)));
        // The limit is six digits, so 999998 still yields 999999.
        if (last >= 999999) throw new InvalidOperationException("The existing six-digit store credit sequence is exhausted.");
        // Station 7 with last used 41 gives "07-000042".
        var code = seed.Station.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "-" +
                   (last + 1).ToString("000000", System.Globalization.CultureInfo.InvariantCulture);
        Execute(db, tx, "UPDATE store_credit_number_state SET last_used=$next WHERE target_id=$target AND station=$station",
            ("$next", last + 1), ("$target", seed.TargetId), ("$station", seed.Station));
        Execute(db, tx, "INSERT INTO store_credit_number VALUES($sale,$target,$station,$code)",
            ("$sale", sale.SaleId.ToString()), ("$target", seed.TargetId), ("$station", seed.Station), ("$code", code));
        tx.Commit();
        return new StoreCreditVoucher(seed.TargetId, code, true, "", 0m, 0m, default);
    }
}
