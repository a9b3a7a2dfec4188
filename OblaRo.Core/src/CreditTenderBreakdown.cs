/*
 * Splits Credit Card tender amounts on dual-priced sales into base, base tax, cash/credit
 * difference and difference tax, and totals those splits in a fixed-width report. The public
 * Allocate either reuses the split stored on a returned receipt's source or builds weights from
 * the sale's cash and credit quotes. Both paths then hand four weights to the private cent
 * allocator. OriginalParts sums the stored splits of one sale's active credit tenders, and Format
 * totals stored splits across many sales into paid, refunded and net columns.
 */
namespace OblaRo.Core;

using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using OblaRo.Devices;
using System.Text.Json;

public static class CreditTenderBreakdown
{
    /// <summary>
    /// The tip is taken off before splitting and then set on the result, so the four parts cover
    /// amount minus tip; returns null when dual pricing is off for the sale or the allocator
    /// rejects its input.
    /// </summary>
    public static CreditTenderParts? Allocate(SaleSnapshot sale, decimal amount)
    {
        // Old sales deliberately keep their persisted one-rate settlement.
        if (!DualPricing.Enabled(sale.Header.ValueFeeC)) return null;

        // A return against a receipt uses the source's actual split,
        // not today's current difference.
        if (sale.Header.ReceiptOrigin is { } origin)
        {
            var source = origin.Source.CreditParts;
            // A source without a stored split, or a return larger than that split's total, gets no
            // breakdown rather than an estimate.
            if (source is null || amount > source.Total) return null;
            return Allocate(amount, [source.Base, source.BaseTax,
                source.Difference, source.DifferenceTax]);
        }

        var quote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        var baseTax = Math.Abs(quote.Cash.Tax);
        var creditTax = Math.Abs(quote.Credit.Tax);
        var tip = SaleTips.Amount(sale);
        var saleBase = Math.Abs(quote.Cash.Total) - baseTax - tip;
        var saleCredit = Math.Abs(quote.Credit.Total) - creditTax - tip;
        // The allocator returns Base, BaseTax, Difference and DifferenceTax in that order.
        var allocated = Allocate(amount - tip,
            [saleBase, baseTax, saleCredit - saleBase, creditTax - baseTax]);
        return allocated is null ? null : allocated with { Tip = tip };
    }

    /// <summary>
    /// Largest-remainder split: each weight first gets floor(amount*100*weight/total) cents, then
    /// the leftover cents go one each to the largest dropped fractions, lower index first on ties,
    /// so the parts sum to the amount. Example: 10.00 over [1,1,1,0] gives 333.33 cents three
    /// times, floored to 333 each, leaving one cent for index 0: 3.34, 3.33, 3.33, 0.00.
    /// </summary>
    private static CreditTenderParts? Allocate(decimal amount,
        decimal[] weights)
    {
        // Rejects non-positive amounts, amounts that differ from Pos01Calculator.Numeric(amount,
        // 2), negative weights, and weights summing to zero, which would divide by zero below.
        if (amount <= 0 || amount != Pos01Calculator.Numeric(amount, 2)
            || weights.Any(x => x < 0) || weights.Sum() <= 0) return null;
        var total = weights.Sum();
        var exact = weights.Select(x => amount * 100 * x / total).ToArray();
        var cents = exact.Select(Math.Floor).ToArray();
        // Each floor drops under one cent, so fewer cents remain than there are weights; the loop
        // below assumes four weights, which both callers pass.
        var remainder = (int)(amount * 100 - cents.Sum());
        foreach (var index in Enumerable.Range(0, 4)
            .OrderByDescending(i => exact[i] - cents[i]).ThenBy(i => i)
            .Take(remainder)) cents[index]++;
        return new(cents[0] / 100, cents[1] / 100, cents[2] / 100, cents[3] / 100);
    }

    /// <summary>
    /// Null when there is no active credit tender or any of them lacks a stored split whose total
    /// matches its amount, so a partly known sale is never summed.
    /// </summary>
    public static CreditTenderParts? OriginalParts(SaleSnapshot sale)
    {
        var entries = (sale.Header.Tenders?.Active ?? [])
            .Where(x => x.Kind == TenderKind.Credit).ToArray();
        return entries.Length == 0 || entries.Any(x => x.CreditParts is null
            || x.CreditParts.Total != x.Amount)
            ? null
            : new(entries.Sum(x => x.CreditParts!.Base),
                entries.Sum(x => x.CreditParts!.BaseTax),
                entries.Sum(x => x.CreditParts!.Difference),
                entries.Sum(x => x.CreditParts!.DifferenceTax));
    }

    /// <summary>
    /// Sales are counted once per SaleId, and those without dual pricing are skipped. Column slots:
    /// 0 base, 1 base tax, 2 difference plus its tax, 3 unclassified tenders whose split is missing
    /// or disagrees with the amount, 4 every credit tender amount. Payment and refund counts are
    /// per tender, not per sale, and no credit tender at all yields an empty string.
    /// </summary>
    public static string Format(IEnumerable<SaleSnapshot> sales)
    {
        static string Money(decimal value) =>
            value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var paid = new decimal[5];
        var refunded = new decimal[5];
        var counted = new HashSet<Guid>();
        var payments = 0;
        var refunds = 0;
        decimal tipsPaid = 0;
        decimal tipsRefunded = 0;
        foreach (var sale in sales)
        {
            if (!DualPricing.Enabled(sale.Header.ValueFeeC)
                || !counted.Add(sale.Header.SaleId))
                continue;
            var completed = CompletedSale.Read(sale);
            foreach (var tender in sale.Header.Tenders?.Active
                .Where(x => x.Kind == TenderKind.Credit) ?? [])
            {
                var target = completed.IsRefund ? refunded : paid;
                if (completed.IsRefund) refunds++;
                else payments++;
                var parts = tender.CreditParts;
                if (parts is not null && parts.Total == tender.Amount)
                {
                    target[0] += parts.Base;
                    target[1] += parts.BaseTax;
                    target[2] += parts.Difference + parts.DifferenceTax;
                    if (completed.IsRefund) tipsRefunded += parts.Tip;
                    else tipsPaid += parts.Tip;
                }
                else
                    target[3] += tender.Amount;
                target[4] += tender.Amount;
            }
        }
        if (payments + refunds == 0) return "";
        var text = new System.Text.StringBuilder();
        text.AppendLine("CREDIT CARD - TENDER BREAKDOWN");
        text.AppendLine("Credit Card only. Other tenders excluded.");
        text.AppendLine("Detail".PadRight(17) + "Paid".PadLeft(8)
            + "Refund".PadLeft(8) + "Net".PadLeft(8));
        string[] labels = ["Base sale", "Base tax", "Cash/Credit diff.",
            "Unclassified", "Credit total"];
        // A money string over eight characters would break the columns, so that row switches to a
        // stacked four-line layout.
        for (var i = 0; i < labels.Length; i++)
        {
            // Tips are display information; they are not double-counted in rows.
            if (i == 4 && tipsPaid + tipsRefunded > 0)
                text.AppendLine("Tips".PadRight(17)
                    + Money(tipsPaid).PadLeft(8) + Money(tipsRefunded).PadLeft(8)
                    + Money(tipsPaid - tipsRefunded).PadLeft(8));
            string[] values = [Money(paid[i]), Money(refunded[i]),
                Money(paid[i] - refunded[i])];
            if (values.Any(x => x.Length > 8))
            {
                text.AppendLine(labels[i]);
                text.AppendLine("  Collected " + values[0]);
                text.AppendLine("  Refunded  " + values[1]);
                text.AppendLine("  Net       " + values[2]);
            }
            else
                text.AppendLine(labels[i].PadRight(17)
                    + string.Concat(values.Select(x => x.PadLeft(8))));
        }
        text.AppendLine($"Credit payments: {payments}  Refunds: {refunds}");
        text.AppendLine("Mixed payments allocated to Credit only.");
        text.AppendLine("Unknown historical detail is not estimated.");
        return text.ToString();
    }
}
