/*
 * Checks paid-out requests and their saved records, moves them through a journal and a gateway to
 * posting or cancellation, and prints a slip. Publish and cancel each hold the journal's posting
 * lease while they reread the record, validate it, and return it unchanged if it already reached
 * the state they aim for. The gateway gets a callback into the journal, to prepare with a number
 * or to cancel, and the result is reread from the journal afterward. Format validates first and
 * marks pending records so the cash is not paid again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Core;

public sealed record PaidOutRecord(PaidOutRequest Request, int? DatabaseId = null, bool Completed = false, bool Cancelled = false)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? OccurredAt { get; init; }
}

public static class PaidOutRules
{
    public static void Validate(PaidOutRequest r)
    {
        // TargetId must be exactly 64 hex characters, and At must be a whole-second time of
        // Unspecified kind, so 10:15:30.500 is rejected.
        if (r is null || r.OperationId == Guid.Empty || r.RegisterId == Guid.Empty ||
            r.TargetId is not { Length: 64 } || r.TargetId.Any(c => !Uri.IsHexDigit(c)) ||
            r.Station is < 1 or > 99 || r.Cashier is < 1 or > 32767 || r.At == default ||
            r.At.Kind != DateTimeKind.Unspecified || r.At.Ticks % TimeSpan.TicksPerSecond != 0)
            throw new ArgumentException("Invalid paid-out identity, register or time.");
        // Vendor names allow up to 40 characters and department names 30, and a name with leading
        // or trailing spaces or any control character fails.
        foreach (var (name, max) in new[] { (r.Vendor, 40), (r.Department, 30) })
            if (name is null || name.Id <= 0 || string.IsNullOrWhiteSpace(name.Name) || name.Name != name.Name.Trim() ||
                name.Name.Length > max || name.Name.Any(char.IsControl))
                throw new ArgumentException("Choose a valid vendor and department.");
        // Comparing with the value rounded to two places rejects extra decimals: 12.345 rounds to
        // 12.34, differs, and throws.
        if (r.Amount is <= 0m or > 99999.99m || r.Amount != decimal.Round(r.Amount, 2))
            throw new ArgumentException("Enter a paid-out amount from $0.01 to $99,999.99.");
    }

    public static void Validate(PaidOutRecord record)
    {
        Validate(record.Request);
        // An id must be positive when present, a record cannot be both completed and cancelled,
        // and a completed record needs an id.
        if (record.DatabaseId is <= 0 || (record.Completed && record.Cancelled) || record.Completed && record.DatabaseId is null)
            throw new InvalidDataException("Invalid saved paid-out confirmation.");
        // The DateTime part of OccurredAt is its wall-clock time, which must equal the request's
        // local At.
        if (record.OccurredAt is { } ts && ts.DateTime != record.Request.At)
            throw new InvalidDataException("The paid-out date does not match its local time.");
    }

    public static async Task<PaidOutRecord> PublishAsync(IPaidOutJournal journal, IPaidOutGateway gateway, Guid id, CancellationToken cancellation = default)
    {
        // The lease is disposed only on return, so the read, the checks and the journal writes all
        // happen under it.
        using var lease = journal.AcquirePostingLease();
        var record = journal.ReadPaidOut(id);
        Validate(record);
        if (record.Cancelled) throw new SaleConflictException("This paid out was cancelled.");
        if (record.Completed) return record;
        // The callback stores the gateway's number through PreparePaidOut before CompletePaidOut
        // marks the record done.
        int no = await gateway.PublishPaidOutAsync(record, n => journal.PreparePaidOut(id, n), cancellation);
        journal.CompletePaidOut(id, no);
        // Rereading returns the journal's stored state rather than the copy read before posting.
        return journal.ReadPaidOut(id);
    }

    public static async Task<PaidOutRecord> CancelUnpostedAsync(
        IPaidOutJournal journal,
        IPaidOutGateway gateway,
        Guid id,
        CancellationToken cancellation = default)
    {
        using var lease = journal.AcquirePostingLease();
        var record = journal.ReadPaidOut(id);
        Validate(record);
        if (record.Completed) throw new SaleConflictException("The paid out is already recorded. It cannot be cancelled as unsent.");
        if (record.Cancelled) return record;

        // The journal entry is cancelled only through the callback that the gateway calls.
        await gateway.CancelUnpostedPaidOutAsync(record, () => journal.CancelPaidOut(id), cancellation);
        return journal.ReadPaidOut(id);
    }

    public static string Format(PaidOutRecord record)
    {
        Validate(record);
        var r = record.Request;
        var sb = new StringBuilder("PAID OUT\n");
        // A completed record prints "No. " and its id, and otherwise a cancelled or pending
        // banner.
        sb.AppendLine(record.Completed ? "No. " + record.DatabaseId.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) :
            record.Cancelled ? "CANCELLED · No remote payment recorded" : "CONFIRMATION PENDING · Do not pay again");
        sb.AppendLine(r.At.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
        sb.AppendLine($"Station {r.Station:00}   Cashier {r.Cashier:000}");
        sb.AppendLine("Vendor: " + r.Vendor.Name);
        sb.AppendLine("Department: " + r.Department.Name);
        sb.AppendLine("Cash amount $" + r.Amount.ToString("0.00", CultureInfo.InvariantCulture));
        sb.AppendLine("\n_________________________\nSignature");
        sb.AppendLine("Operation " + r.OperationId.ToString("N"));
        return sb.ToString();
    }
}
