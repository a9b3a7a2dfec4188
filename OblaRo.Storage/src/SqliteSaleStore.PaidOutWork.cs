/*
 * Stores paid-out operations as hashed JSON payloads and lets each completed paid out claim its
 * drawer or receipt output once. RecordPaidOut is idempotent by operation id. It refuses to record
 * while the station's sale has taken payment, the register is not open, an order save is pending
 * or another paid out is still pending. Every read goes through DecodePaidOut, which rejects rows
 * whose hash or key columns disagree with the payload.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

// Durable paid-out journal for work that cannot create cash by itself.
public sealed partial class SqliteSaleStore : IPaidOutJournal
{
    /// <summary>
    /// The state column is 0 for pending, 1 for completed and 2 for cancelled, as DecodePaidOut
    /// maps it. The partial unique index on the constant (1) allows at most one state-0 row in the
    /// whole table. The output table's primary key allows one claim per paid out.
    /// </summary>
    private static void InitializePaidOut(SqliteConnection db) => Execute(db, null, """
        CREATE TABLE IF NOT EXISTS commercial_paid_out (
          id TEXT PRIMARY KEY,register_id TEXT NOT NULL REFERENCES commercial_register(id),
          state INTEGER NOT NULL,payload TEXT NOT NULL,content_hash TEXT NOT NULL,occurred_ticks INTEGER NOT NULL);
        CREATE UNIQUE INDEX IF NOT EXISTS commercial_paid_out_pending ON commercial_paid_out((1)) WHERE state=0;
        CREATE INDEX IF NOT EXISTS commercial_paid_out_period ON commercial_paid_out(occurred_ticks);
        CREATE INDEX IF NOT EXISTS commercial_paid_out_register ON commercial_paid_out(register_id);
        CREATE TABLE IF NOT EXISTS commercial_paid_out_output (id TEXT PRIMARY KEY REFERENCES commercial_paid_out(id), started_ticks INTEGER NOT NULL);
        """);

    public PaidOutRecord RecordPaidOut(PaidOutRequest request)
    {
        PaidOutRules.Validate(request);
        using var db = Open(); using var tx = db.BeginTransaction();
        var existing = ReadPaidOut(db, tx, request.OperationId);
        if (existing is not null)
        {
            // A retry with the same operation id returns the saved record only when its request
            // serializes to identical JSON; any field difference is a conflict.
            if (JsonSerializer.Serialize(existing.Request) != JsonSerializer.Serialize(request))
                throw new SaleConflictException("This paid out already has different details.");
            tx.Commit(); return existing;
        }
        RequireCommercialStation(db, tx, request.TargetId, request.Station);
        RequireCommercialCashier(db, tx, request.Station, request.Cashier);
        var current = Scalar(db, tx, "SELECT payload FROM sale_header WHERE station=$station", ("$station", request.Station)) as string;
        var completed = current is null ? null : JsonSerializer.Deserialize<SaleHeader>(current);
        // The station header must exist, be Open and have received no tender or cash. A null
        // Tenders or Cash counts as nothing received.
        if (completed is not { Status: "Open" } || completed.Tenders?.Received > 0 || completed.Cash?.Received > 0)
            throw new SaleConflictException("Finish the current payment before recording a paid out.");
        var register = ReadCommercialRegister(db, tx);
        if (register?.State != CommercialRegisterState.Open || register.Number.RegisterId != request.RegisterId)
            throw new SaleConflictException("Open the station register before recording a paid out.");
        RequireNoPendingOrderSave(db, tx, request.Station);
        // Gives a readable error here; the partial unique index would also reject a second pending
        // row.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_paid_out WHERE state=0 LIMIT 1") is not null)
            throw new SaleConflictException("Check the saved paid out before recording another one.");
        // OccurredAt and occurred_ticks are both derived from request.At through the same
        // DateTimeOffset conversion, so they match when the row is decoded.
        var record = new PaidOutRecord(request) { OccurredAt = new DateTimeOffset(request.At) };
        var payload = JsonSerializer.Serialize(record);
        Execute(db, tx, "INSERT INTO commercial_paid_out VALUES($id,$register,0,$payload,$hash,$ticks)",
            ("$id", request.OperationId.ToString()), ("$register", request.RegisterId.ToString()),
            ("$payload", payload), ("$hash", ContentHash(payload)),
            ("$ticks", new DateTimeOffset(request.At).UtcDateTime.Ticks));
        AttachCommercialEvent(db, tx, "paidout", request.OperationId.ToString());
        tx.Commit();
        return record;
    }

    public PaidOutRecord ReadPaidOut(Guid id)
    {
        using var db = Open(); return ReadPaidOut(db, null, id) ?? throw new SaleConflictException("The saved paid out is missing.");
    }

    public bool ClaimPaidOutOutput(Guid id)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        // Output can be claimed only after the paid out is completed.
        if (!(ReadPaidOut(db, tx, id) ?? throw new SaleConflictException("The paid out is missing.")).Completed)
            throw new SaleConflictException("Confirm the paid out before opening the drawer or printing its receipt.");
        // Only the first caller gets true. Later calls find the claim row, commit and return
        // false, so the drawer opens or the receipt prints once.
        if (Scalar(db, tx, "SELECT 1 FROM commercial_paid_out_output WHERE id=$id", ("$id", id.ToString())) is not null)
        {
            tx.Commit(); return false;
        }
        Execute(db, tx, "INSERT INTO commercial_paid_out_output VALUES($id,$ticks)",
            ("$id", id.ToString()), ("$ticks", DateTimeOffset.UtcNow.UtcTicks));
        tx.Commit(); return true;
    }

    private static PaidOutRecord? ReadPaidOut(SqliteConnection db, SqliteTransaction? tx, Guid id)
    {
        using var command = Command(db, tx, """
            SELECT id,register_id,state,payload,content_hash,occurred_ticks FROM commercial_paid_out WHERE id=$id
            """, ("$id", id.ToString()));
        using var reader = command.ExecuteReader(); return reader.Read() ? DecodePaidOut(reader) : null;
    }

    private static PaidOutRecord DecodePaidOut(SqliteDataReader reader)
    {
        var payload = reader.GetString(3);
        // The hash is checked before deserializing, so an edited payload is rejected even when it
        // is valid JSON.
        if (ContentHash(payload) != reader.GetString(4)) throw new InvalidDataException("The paid-out record could not be verified.");
        var record = JsonSerializer.Deserialize<PaidOutRecord>(payload) ?? throw new InvalidDataException("Invalid paid-out data.");
        PaidOutRules.Validate(record);
        // The state column must agree with the payload flags: Completed maps to 1, otherwise
        // Cancelled maps to 2, otherwise 0. Completed wins if both flags are set.
        if (record.Request.OperationId.ToString() != reader.GetString(0) || record.Request.RegisterId.ToString() != reader.GetString(1)
            || (record.Completed ? 1 : record.Cancelled ? 2 : 0) != reader.GetInt32(2)
            || record.OccurredAt?.UtcDateTime.Ticks != reader.GetInt64(5))
            throw new InvalidDataException("Paid-out identity mismatch.");
        return record;
    }

    public IReadOnlyList<PaidOutRecord> ReadPaidOuts(bool pendingOnly = false)
    {
        // With pendingOnly every pending row is returned; otherwise only the 100 most recently
        // inserted rows come back, newest first.
        using var db = Open(); using var tx = db.BeginTransaction(deferred: true); var result = ReadPaidOuts(db, tx, null, pendingOnly, !pendingOnly); tx.Commit(); return result;
    }

    private static IReadOnlyList<PaidOutRecord> ReadPaidOuts(SqliteConnection db, SqliteTransaction? tx, Guid? register, bool pendingOnly = false, bool recentOnly = false)
    {
        // A null register binds SQL NULL, which makes the first condition true for every register.
        using var command = Command(db, tx, "SELECT id,register_id,state,payload,content_hash,occurred_ticks FROM commercial_paid_out WHERE ($register IS NULL OR register_id=$register)" + (pendingOnly ? " AND state=0" : "") + " ORDER BY rowid DESC" + (recentOnly ? " LIMIT 100" : ""), ("$register", register?.ToString()));
        using var reader = command.ExecuteReader(); var rows = new List<PaidOutRecord>();
        while (reader.Read()) rows.Add(DecodePaidOut(reader));
        return rows;
    }

    private static IReadOnlyList<PaidOutRecord> ReadPaidOutPeriod(SqliteConnection db, SqliteTransaction? tx, int station, DateTimeOffset from, DateTimeOffset until)
    {
        // The range is half-open in UTC ticks: from is included and until is excluded.
        using var command = Command(db, tx, """
            SELECT id,register_id,state,payload,content_hash,occurred_ticks FROM commercial_paid_out
            WHERE occurred_ticks >= $from AND occurred_ticks < $until ORDER BY occurred_ticks,rowid
            """, ("$from", from.UtcDateTime.Ticks), ("$until", until.UtcDateTime.Ticks));
        using var reader = command.ExecuteReader(); var rows = new List<PaidOutRecord>();
        // The station comes from the decoded payload, so filtering happens in memory after each
        // row has been verified.
        while (reader.Read()) { var row = DecodePaidOut(reader); if (row.Request.Station == station) rows.Add(row); }
        return rows;
    }
}
