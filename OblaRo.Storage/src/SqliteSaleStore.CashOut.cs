/*
 * Records practice cash-outs locally, reads them back for a time period, and reads and claims
 * commercial cash-out receipts. Each read decodes the JSON payload and checks it against the row's
 * own columns before returning it. Recording is idempotent on the operation id. ClaimCashOutOutput
 * lets each commercial receipt be claimed for output once.
 */
using OblaRo.Core;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore
{
    /// <summary>
    /// occurred_ticks holds UTC ticks. The index on station and ticks serves the period query in
    /// ReadCashOut.
    /// </summary>
    private static void InitializeCashOut(SqliteConnection db) => Execute(db,null,"""
        CREATE TABLE IF NOT EXISTS local_practice_cash_out (
          operation_id TEXT PRIMARY KEY, station INTEGER NOT NULL, cashier INTEGER NOT NULL,
          occurred_ticks INTEGER NOT NULL, payload TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS local_practice_cash_out_period ON local_practice_cash_out(station,occurred_ticks);
        """);

    public CashOutRecord RecordPracticeCashOut(CashOutRequest request)
    {
        // The validated request is the one that is both compared and stored.
        request=CashOutRules.Validate(request);using var db=Open();using var tx=db.BeginTransaction();
        // A replay with identical details returns the earlier record, including its original time.
        // A replay with different details is rejected.
        if(Scalar(db,tx,"SELECT payload FROM local_practice_cash_out WHERE operation_id=$id",("$id",request.OperationId.ToString()))is string existing)
        {var prior=DecodeCashOut(existing);if(JsonSerializer.Serialize(prior.Request)!=JsonSerializer.Serialize(request))throw new SaleConflictException("This cash-out operation was already saved with different details.");tx.Commit();return prior;}
        // The station's current sale header must exist and belong to the same cashier. A missing
        // header also counts as a conflict.
        var header=Scalar(db,tx,"SELECT payload FROM sale_header WHERE station=$station",("$station",request.Station))is string headerJson?JsonSerializer.Deserialize<SaleHeader>(headerJson):null;
        if(header is null||header.Station!=request.Station||header.Cashier!=request.Cashier)throw new SaleConflictException("The cash-out belongs to a different cashier or station.");
        // The stored ticks come from record.At, so the check in ReadCashOut matches this row
        // later.
        var record=new CashOutRecord(request,DateTimeOffset.UtcNow);Execute(db,tx,"INSERT INTO local_practice_cash_out VALUES($id,$station,$cashier,$at,$payload)",("$id",request.OperationId.ToString()),("$station",request.Station),("$cashier",request.Cashier),("$at",record.At.UtcDateTime.Ticks),("$payload",JsonSerializer.Serialize(record)));
        AttachRegisterEvent(db,tx,request.Station,request.Cashier,"cashout",request.OperationId.ToString());tx.Commit();return record;
    }

    /// <summary>
    /// Decoding runs CashOutRules.Validate again and puts the validated request back into the
    /// record.
    /// </summary>
    private static CashOutRecord DecodeCashOut(string json)
    {var record=JsonSerializer.Deserialize<CashOutRecord>(json)??throw new InvalidDataException("Invalid cash-out record.");return record with {Request=CashOutRules.Validate(record.Request)};}

    /// <summary>
    /// The range is half-open. For example, a report from 08:00 to 16:00 includes a cash-out at
    /// 08:00 but not one at 16:00.
    /// </summary>
    public IReadOnlyList<CashOutRecord> ReadCashOut(int station,DateTimeOffset from,DateTimeOffset until)
    {if(until<=from)throw new ArgumentException("The report end must follow its start.");using var db=Open();using var tx=db.BeginTransaction(true);var records=ReadCashOut(db,tx,station,from,until);tx.Commit();return records;}
    private static IReadOnlyList<CashOutRecord> ReadCashOut(SqliteConnection db,SqliteTransaction tx,int station,DateTimeOffset from,DateTimeOffset until)
    {using var command=Command(db,tx,"""
        SELECT operation_id,cashier,occurred_ticks,payload FROM local_practice_cash_out
        WHERE station=$station AND occurred_ticks >= $from AND occurred_ticks < $until
        ORDER BY occurred_ticks,operation_id
        """,("$station",station),("$from",from.UtcDateTime.Ticks),("$until",until.UtcDateTime.Ticks));using var reader=command.ExecuteReader();var list=new List<CashOutRecord>();
        // A single mismatched row makes the whole read fail instead of being skipped.
        while(reader.Read()){var record=DecodeCashOut(reader.GetString(3));if(record.Request.OperationId.ToString()!=reader.GetString(0)||record.Request.Station!=station||record.Request.Cashier!=reader.GetInt32(1)||record.At.UtcDateTime.Ticks!=reader.GetInt64(2))throw new InvalidDataException("The cash-out identity does not match its recorded details.");list.Add(record);}
        return list.AsReadOnly();
    }

    /// <summary>
    /// Returns true only for the first claim of a receipt, and false for every later claim. A
    /// missing receipt raises a conflict, and the claim time is stored.
    /// </summary>
    public bool ClaimCashOutOutput(Guid id,int station)
    {using var db=Open();using var tx=db.BeginTransaction();var payloadText=Scalar(db,tx,"SELECT payload FROM commercial_cash_out WHERE operation_id=$id AND station=$station",("$id",id.ToString()),("$station",station))as string;var record=payloadText is null?throw new SaleConflictException("The commercial cash-out receipt is missing."):DecodeCashOut(payloadText);if(record.Request.OperationId!=id||record.Request.Station!=station)throw new InvalidDataException("Invalid cash-out identity.");if(Scalar(db,tx,"SELECT 1 FROM commercial_cash_out_output WHERE operation_id=$id",("$id",id.ToString()))is not null){tx.Commit();return false;}Execute(db,tx,"INSERT INTO commercial_cash_out_output VALUES($id,$ticks)",("$id",id.ToString()),("$ticks",DateTimeOffset.UtcNow.UtcDateTime.Ticks));tx.Commit();return true;}

    /// <summary>
    /// Returns at most the 100 newest receipts, newest first, with the operation id breaking ties
    /// between equal times.
    /// </summary>
    public IReadOnlyList<CashOutRecord> ReadRecentCommercialCashOut(int station)
    {using var db=Open();using var command=Command(db,null,"""
        SELECT operation_id,cashier,occurred_ticks,payload FROM commercial_cash_out WHERE station=$station
        ORDER BY occurred_ticks DESC,operation_id DESC LIMIT 100
        """,("$station",station));using var reader=command.ExecuteReader();var records=new List<CashOutRecord>();
        while(reader.Read()){var record=DecodeCashOut(reader.GetString(3));if(record.Request.OperationId.ToString()!=reader.GetString(0)||record.Request.Station!=station||record.Request.Cashier!=reader.GetInt32(1)||record.At.UtcDateTime.Ticks!=reader.GetInt64(2))throw new InvalidDataException("The cash-out receipt does not match its saved identity.");records.Add(record);}
        return records;
    }
}
