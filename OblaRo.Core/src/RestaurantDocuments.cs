/*
 * Builds optional tip guidance text for restaurant credit payments and derives register audit
 * events from sale snapshots. Capture scales a sale's credit-priced subtotal and gratuity to the
 * approved card amount, and Card rescales that context again before passing it to Guide, which
 * renders the printed suggestion block. Changes compares before and after snapshots of one sale to
 * emit void and cancel events, and Summarize deduplicates them by operation, kind and line before
 * totalling.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>Explicit, optional tip guidance for manual restaurant card capture; never stored as a tender or tipped sale.</summary>
public static class RestaurantTipSuggestions
{
    public static RestaurantCardTipContext? Capture(SaleSnapshot sale, TenderKind kind, decimal requested,
        decimal includedTip = 0m)
    {
        // Only restaurant credit sales with no receipt origin and a positive requested amount get
        // a context; every other case yields null.
        if (kind != TenderKind.Credit || sale.Header.Restaurant is null
            || sale.Header.TransactionType != TransactionType.Sale || sale.Header.ReceiptOrigin is not null
            || requested <= 0m) return null;
        var quote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        if (quote.Credit.Total <= 0m) return null;
        // The already-included tip is removed first, so only the approved portion counts toward
        // the share of the check.
        var approved = Math.Max(0m, requested - includedTip);
        if (approved <= 0m) return null;
        // Capped at 1 so a partial card payment scales subtotal and gratuity proportionally; e.g.
        // approved 50 against a credit total of 100 gives 0.5, turning a subtotal of 80 into 40.
        var ratio = Math.Min(1m, approved / quote.Credit.Total);
        return new RestaurantCardTipContext(
            Math.Max(0m, quote.Credit.Subtotal) * ratio,
            RestaurantGratuity.Quote(sale, quote.Credit).Amount * ratio,
            approved);
    }
    public static string Guide(decimal subtotal, decimal amount, decimal includedGratuity = 0m,
        decimal includedTip = 0m, bool paid = false, bool signature = false)
    {
        var lines = new List<string>
        {
            "", paid ? "PAID TOTAL: $" + Money(amount) : "CHECK TOTAL: $" + Money(amount)
        };
        if (includedGratuity > 0m) lines.Add("Included gratuity: $" + Money(includedGratuity));
        if (includedTip > 0m) lines.Add("Tip already included: $" + Money(includedTip));
        // The heading says ADDITIONAL whenever the check is paid or already carries a gratuity or
        // tip.
        lines.Add("SUGGESTED " + (paid || includedGratuity > 0m || includedTip > 0m
            ? "ADDITIONAL " : "") + "TIP");
        lines.Add("Optional - based on subtotal before tax");
        foreach (var percent in new[] { 15, 18, 20 })
        {
            // Each suggestion is a percentage of the subtotal clamped at zero and rounded to
            // cents; e.g. subtotal 40 at 18% gives 7.20, printed with amount + 7.20 as its total.
            var tip = Pos01Calculator.Numeric(Math.Max(0m, subtotal) * percent / 100m, 2);
            lines.Add($"[ ] {percent}% ${Money(tip)}  TOTAL ${Money(amount + tip)}");
        }
        lines.Add("[ ] Other tip: $________________");
        lines.Add("Additional tip: $_______________");
        lines.Add("Grand total: $__________________");
        lines.Add(paid ? "Suggested extra tips are NOT charged." : "Suggested tips are NOT included.");
        if (signature) lines.Add("Signature: _____________________");
        lines.Add(""); return string.Join(Environment.NewLine, lines);
    }
    public static string Card(RestaurantCardTipContext? context, decimal approved, decimal includedTip = 0m)
    {
        // Returns an empty string rather than null, so callers can append the result
        // unconditionally.
        if (context is null || context.Requested <= 0m || approved <= 0m) return "";
        // The included tip is taken off the approved amount before dividing by the captured
        // request; e.g. requested 60, approved 60, included tip 10 gives a ratio of 50/60.
        var ratio = Math.Min(1m, Math.Max(0m, approved - includedTip) / context.Requested);
        return Guide(context.Subtotal * ratio, approved, context.Fee * ratio, includedTip, true, true);
    }
    internal static string Money(decimal value) => Pos01Calculator.Numeric(value, 2).ToString("0.00", CultureInfo.InvariantCulture);
}

public enum SaleAuditKind { VoidItem, CancelSale }

/// <summary>Immutable register event captured before a sale mutation.</summary>
public sealed record SaleAuditEvent(Guid OperationId, Guid SaleId, int Station, int Cashier,
    DateTimeOffset At, SaleAuditKind Kind, decimal Amount, DetailLine? OriginalLine = null,
    SaleSnapshot? OriginalSale = null);
public sealed record SaleAuditSummary(int Voids, decimal VoidAmount, int Cancellations,
    decimal CancellationAmount);

/// <summary>Captures one audit event per operation from before/after snapshots; retried updates are idempotent.</summary>
public static class SaleAudit
{
    public static IReadOnlyList<SaleAuditEvent> Changes(SaleSnapshot previous, SaleSnapshot next,
        Guid operationId, DateTimeOffset at)
    {
        if (previous.Header.SaleId != next.Header.SaleId)
            throw new ArgumentException("An audit transition must belong to one sale.");
        var events = new List<SaleAuditEvent>();
        // ToDictionary throws if the next snapshot repeats a LineId.
        var after = next.Lines.ToDictionary(x => x.LineId);
        // A void is a line that was active (Borrador 0) before and is flagged after; lines missing
        // from the next snapshot produce no void event. The amount is taken from the previous
        // line.
        foreach (var line in previous.Lines.Where(x => x.Borrador == 0))
            if (after.TryGetValue(line.LineId, out var voided) && voided.Borrador != 0)
                events.Add(new(operationId, previous.Header.SaleId, previous.Header.Station,
                    previous.Header.Cashier, at, SaleAuditKind.VoidItem, line.Vpriceext, line));
        // Removing every line is a cancellation; RequireUnpaid runs first, so if it throws, no
        // cancel event is added.
        if (previous.Lines.Count > 0 && next.Lines.Count == 0)
        {
            SuspendedSaleRules.RequireUnpaid(previous);
            events.Add(new(operationId, previous.Header.SaleId, previous.Header.Station,
                previous.Header.Cashier, at, SaleAuditKind.CancelSale,
                Math.Abs(Pos01Calculator.UnpaidTotals(previous.Lines).Total), null, previous));
        }
        return events;
    }
    public static SaleAuditSummary Summarize(IEnumerable<SaleAuditEvent> events)
    {
        // Cancel events have no original line, so their key ends in null.
        var unique = new Dictionary<(Guid, SaleAuditKind, Guid?), SaleAuditEvent>();
        foreach (var item in events)
        {
            var key = (item.OperationId, item.Kind, item.OriginalLine?.LineId);
            // A repeated key with identical serialized content just overwrites itself, but
            // differing content for the same key is a conflict.
            if (unique.TryGetValue(key, out var existing)
                && System.Text.Json.JsonSerializer.Serialize(existing) != System.Text.Json.JsonSerializer.Serialize(item))
                throw new SaleConflictException("Conflicting versions of a register audit event.");
            unique[key] = item;
        }
        // Cancellations with a zero amount are not counted, though all cancel amounts are still
        // summed.
        return new(unique.Values.Count(x => x.Kind == SaleAuditKind.VoidItem),
            unique.Values.Where(x => x.Kind == SaleAuditKind.VoidItem).Sum(x => x.Amount),
            unique.Values.Count(x => x.Kind == SaleAuditKind.CancelSale && x.Amount != 0m),
            unique.Values.Where(x => x.Kind == SaleAuditKind.CancelSale).Sum(x => x.Amount));
    }
}
