
/*
 * Computes an optional restaurant gratuity as a percentage of a sale's merchandise subtotal. It
 * adds tax on that gratuity for each tax slot the policy selects, and folds both into the sale
 * totals.
 */
namespace OblaRo.Core;

public sealed record RestaurantGratuityPolicy(decimal Percent, int TaxMask) {
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }
}

public sealed record RestaurantGratuityQuote(decimal Amount, IReadOnlyList<decimal> Taxes) {
    public decimal Tax => Taxes.Sum();
}

public static class RestaurantGratuity {
    public static bool Compatible(SaleHeader first, SaleHeader second) {
        // A missing policy counts as 0%, and when both percentages are 0 the tax masks are not
        // compared.
        var a = first.RestaurantGratuity ?? new(0, 0);
        var b = second.RestaurantGratuity ?? new(0, 0);
        return a.Percent == b.Percent && (a.Percent == 0 || a.TaxMask == b.TaxMask);
    }

    public static void Validate(RestaurantGratuityPolicy policy) {
        // Percent must lie from 0 to 100 and be unchanged by Pos01Calculator.Numeric at 2 places.
        // Mask bits 0–4 select Tax 1 to Tax 5.
        if (policy.Percent is < 0 or > 100m || policy.Percent != Pos01Calculator.Numeric(policy.Percent, 2) ||
            policy.TaxMask is < 0 or > 31)
            throw new ArgumentException("Review the gratuity percentage and Tax 1–5 selection.");
    }

    public static RestaurantGratuityQuote Quote(SaleSnapshot sale, SaleTotals merchandise) {
        var policy = sale.Header.RestaurantGratuity;
        // Only non-kiosk restaurant sales with no receipt origin get a gratuity. Any other sale
        // gets a zero quote with five zero taxes.
        if (policy is null || sale.Header.Restaurant is null || sale.Header.KioskOrder ||
            sale.Header.TransactionType != TransactionType.Sale || sale.Header.ReceiptOrigin is not null)
            return new(0m, new decimal[5]);
        Validate(policy);
        // Example: a subtotal of 80 at 12.5% gives 10. With mask 5 and rates 8 and 6 in slots 1
        // and 3, the taxes are 0.80 and 0.60.
        var amount = Pos01Calculator.Numeric(Math.Max(0m, merchandise.Subtotal) * policy.Percent / 100m, 2);
        var rates = sale.Header.Taxes;
        var applicable = new[] { rates.Rate1, rates.Rate2, rates.Rate3, rates.Rate4, rates.Rate5 };
        return new(amount, applicable.Select((rate, index) =>
            (policy.TaxMask & (1 << index)) == 0 ? 0m :
            Pos01Calculator.Numeric(amount * rate / 100m, 2)).ToArray());
    }

    public static RestaurantGratuityQuote Settlement(SaleSnapshot sale) =>
        Quote(sale, Pos01Calculator.UnpaidTotals(DualPricing.SettlementLines(sale)));

    public static SaleTotals Include(SaleSnapshot sale, SaleTotals merchandise) {
        var quote = Quote(sale, merchandise);
        // Total gains both the gratuity and its tax, while Tax gains only the tax.
        return merchandise with { Tax = merchandise.Tax + quote.Tax, Total = merchandise.Total + quote.Amount + quote.Tax };
    }
}
