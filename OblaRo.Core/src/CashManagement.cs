/*
 * Validates cash removals from a register, optionally backed by a denomination count, and renders
 * them as printable slips. CashTally.Normalize checks the counts and puts them in order. Validate
 * relies on it and requires the count total to equal the amount. Format and UniqueRecords call
 * Validate again, so slips and deduplicated lists always use normalized counts. UniqueRecords
 * collapses records by operation id for one station and cashier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace OblaRo.Core;

public sealed record CashCount(decimal Denomination, int Count)
{
    /// <summary>
    /// For example, a denomination of 20 with a count of 3 gives 60.00.
    /// </summary>
    public decimal Amount => Denomination * Count;
}

/// <summary>
/// Exact U.S. denominations accepted by the register counters. A count total is
/// a record aid; the register amount remains the authoritative submitted total.
/// </summary>
public static class CashTally
{
    public static IReadOnlyList<decimal> Denominations { get; } = Array.AsReadOnly(new[]
        { 0.01m, 0.05m, 0.10m, 0.25m, 1m, 5m, 10m, 20m, 50m, 100m });

    public static IReadOnlyList<CashCount> Normalize(IEnumerable<CashCount> counts)
    {
        var values = counts.ToArray();
        // Unknown denominations, negative counts and repeated denominations all throw. Two entries
        // for 5 are rejected even when both counts are valid.
        if (values.Any(x => !Denominations.Contains(x.Denomination) || x.Count < 0) ||
            values.Select(x => x.Denomination).Distinct().Count() != values.Length)
            throw new ArgumentException("Use one nonnegative whole count for each denomination.");
        // Zero counts are dropped and the rest are sorted ascending, so empty input yields an
        // empty list.
        return Array.AsReadOnly(values.Where(x => x.Count != 0)
            .OrderBy(x => x.Denomination).ToArray());
    }

    public static decimal Total(IEnumerable<CashCount> counts) =>
        Normalize(counts).Sum(x => x.Amount);
}

public sealed record CashOutRequest(Guid OperationId, int Station, int Cashier,
    decimal Amount, IReadOnlyList<CashCount>? Counts = null);

public sealed record CashOutRecord(CashOutRequest Request, DateTimeOffset At)
{
    /// <summary>
    /// Deterministic, database-independent evidence identifier derived from the
    /// immutable operation id.
    /// </summary>
    public string Reference => "CASHOUT-" + Request.OperationId.ToString("N").ToUpperInvariant();
}

public static class CashOutRules
{
    public const decimal Maximum = 99_999.99m;

    public static CashOutRequest Validate(CashOutRequest value)
    {
        // Cashier 0 is accepted, but the station must be positive.
        if (value.OperationId == Guid.Empty || value.Station <= 0 || value.Cashier < 0)
            throw new ArgumentException("The cash movement needs an operation, station and cashier.");
        // Amounts with fractions of a cent fail because they differ from their 2-place rounding.
        // For example, 10.005 rounds to a different value and is rejected.
        if (value.Amount <= 0 || value.Amount > Maximum ||
            decimal.Round(value.Amount, 2) != value.Amount)
            throw new ArgumentException("Enter a cash-out amount from $0.01 to $99,999.99.");
        // A null count means no count was taken. An empty list normalizes to a total of 0, which
        // never equals a positive amount, so it throws.
        var counts = value.Counts is null ? null : CashTally.Normalize(value.Counts);
        if (counts is not null && CashTally.Total(counts) != value.Amount)
            throw new ArgumentException("The cash count must equal the cash-out amount.");
        // The returned copy carries the normalized counts, not the caller's list.
        return value with { Counts = counts };
    }

    public static string Format(CashOutRecord record, bool practice = true)
    {
        var value = Validate(record.Request);
        var text = new StringBuilder(practice ? "PRACTICE CASH OUT\n" : "CASH OUT\n");
        text.AppendLine(record.Reference);
        // The time is converted to the machine's local zone, and the invariant culture fixes the
        // AM/PM text.
        text.AppendLine(record.At.ToLocalTime().ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture));
        // The station is padded to two digits and the cashier to three, so station 7 and cashier
        // 12 print as "Station 07   Cashier 012".
        text.AppendLine($"Station {value.Station:00}   Cashier {value.Cashier:000}");
        text.AppendLine("Amount $" + value.Amount.ToString("0.00", CultureInfo.InvariantCulture));
        if (value.Counts is not null) text.Append(FormatCount(value.Counts));
        text.AppendLine("\n_________________________\nSignature");
        text.AppendLine(practice
            ? "Local practice record · No drawer opened or live cash moved."
            : "Cash removal recorded in the register.");
        return text.ToString();
    }

    public static IReadOnlyList<CashOutRecord> UniqueRecords(int station, int cashier,
        IEnumerable<CashOutRecord> records)
    {
        var values = new Dictionary<Guid, CashOutRecord>();
        foreach (var raw in records)
        {
            var value = raw with { Request = Validate(raw.Request) };
            if (value.Request.Station != station || value.Request.Cashier != cashier)
                throw new ArgumentException("The cash-out belongs to a different register or cashier.");
            // A repeated operation id must serialize identically after validation, or it raises a
            // conflict. Identical repeats collapse to one record.
            if (values.TryGetValue(value.Request.OperationId, out var old) &&
                JsonSerializer.Serialize(old) != JsonSerializer.Serialize(value))
                throw new SaleConflictException("The cash-out has conflicting recorded details.");
            values[value.Request.OperationId] = value;
        }
        // Records are ordered by time, with ties broken by operation id, so the output order is
        // stable.
        return values.Values.OrderBy(x => x.At).ThenBy(x => x.Request.OperationId).ToArray();
    }

    public static string FormatCount(IEnumerable<CashCount> counts)
    {
        var values = CashTally.Normalize(counts);
        var text = new StringBuilder("Cash count\n");
        // The denomination is right-aligned in 6 characters and the count in 7. A count of 4 at
        // 0.25 prints as "$  0.25 ×       4 = $1.00".
        foreach (var value in values) text.AppendLine(string.Format(CultureInfo.InvariantCulture,
            "${0,6:0.00} × {1,7} = ${2:0.00}", value.Denomination, value.Count, value.Amount));
        // The total is recomputed from the normalized lines, so it matches the lines printed above
        // it.
        text.AppendLine("TOTAL $" + values.Sum(x => x.Amount).ToString("0.00", CultureInfo.InvariantCulture));
        return text.ToString();
    }
}
