/*
 * Holds the sale snapshot records and the tip and surcharge rules applied to them. SaleTips.Amount
 * validates the saved order tip, then adds the customer tips on active tenders and the tips of
 * applied JALRERA payments that are not tip-included or voided. Include adds that amount to the
 * totals after restaurant gratuity. Suggested takes a fixed percentage of the unpaid amount before
 * tax and deposit. SectionSurcharge raises a price by a flat or percent amount inside either of
 * two time windows.
 */
namespace OblaRo.Core;

using System.IO;

public sealed record SaleSnapshot(SaleHeader Header, IReadOnlyList<DetailLine> Lines)
{
    /// <summary>
    /// Starts a sale with a new random id, the current UTC time, the given tax rates and no lines.
    /// </summary>
    public static SaleSnapshot Create(int station, int cashier, TaxRates rates) => new(
        new SaleHeader(Guid.NewGuid(), station, cashier, 0, DateTimeOffset.UtcNow, rates,
            1, 0, "Open", null, null, null, null, null, null, null, null),
        Array.Empty<DetailLine>());
}

public sealed record SaleTotals(decimal Subtotal, decimal Tax, decimal Discount, decimal Deposit, decimal Total);

public sealed class SaleConflictException(string message) : Exception(message);

public static class SaleTips
{
    /// <summary>Validated order, selected-button, custom and applied-JALRERA remembered amount.</summary>
    public static decimal Amount(SaleSnapshot sale)
    {
        Validate(sale.Header.OrderTip);
        // A zero saved tip always passes, but a positive one is allowed only on a kiosk order with
        // transaction type 1.
        if (sale.Header.OrderTip > 0m && (!sale.Header.KioskOrder || sale.Header.TransactionType != 1))
            throw new InvalidDataException("The saved order tip does not belong to this sale.");
        // Missing tenders count as none.
        decimal selected = (sale.Header.Tenders?.Active ?? Array.Empty<TenderEntry>()).Sum(x => x.CustomerTip);
        Validate(selected);
        // Only applied JALRERA operations that are neither tip-included nor voided add their Tip.
        return sale.Header.OrderTip + selected + (sale.Header.JalreraPayments ?? Array.Empty<JalreraPaymentOperation>())
            .Where(x => x.State == JalreraPaymentState.Applied && !x.TipIncluded &&
                        !JalreraPaymentVoids.IsVoided(sale, x.Id)).Sum(x => x.Tip);
    }

    public static SaleTotals Include(SaleSnapshot sale, SaleTotals merchandise)
    {
        SaleTotals total = RestaurantGratuity.Include(sale, merchandise);
        // Only Total grows by the tip; the other totals keep the gratuity-included values.
        return total with { Total = total.Total + Amount(sale) };
    }

    public static decimal Base(SaleSnapshot sale)
    {
        SaleTotals totals = Pos01Calculator.UnpaidTotals(sale.Lines);
        // Unpaid total 50.00, tax 4.00 and deposit 1.00 give a base of 45.00; a negative result
        // becomes 0.
        return Math.Max(0m, Pos01Calculator.Numeric(totals.Total - totals.Tax - totals.Deposit, 2));
    }

    public static decimal Suggested(SaleSnapshot sale, int percent)
    {
        if (percent is not (0 or 10 or 15 or 18))
            throw new ArgumentException("Choose a displayed tip percentage or Custom tip.");
        // With a 45.00 base, 18 percent gives 8.10.
        return Pos01Calculator.Numeric(Base(sale) * percent / 100m, 2);
    }

    public static void Validate(decimal tip)
    {
        // 99999999m / 100m is 999999.99; a value that Numeric with 2 places would change is
        // rejected.
        if (tip is < 0m or > 99999999m / 100m || tip != Pos01Calculator.Numeric(tip, 2))
            throw new ArgumentException("Enter a tip from 0.00 to 999999.99 with two decimal places.");
    }
}

public sealed record SectionSurcharge(int Section, decimal Amount, bool Percent,
    string Start, string End, string Start2, string End2)
{
    /// <summary>
    /// A zero or negative Amount never applies, and a match in either window is enough.
    /// </summary>
    public bool AppliesAt(TimeOnly time) => Amount > 0m && (Within(time, Start, End) || Within(time, Start2, End2));

    /// <summary>
    /// For a 20.00 price and Amount 10, a percent surcharge gives 22.00 and a flat one gives 30.00.
    /// </summary>
    public decimal Apply(decimal price, TimeOnly time)
        => AppliesAt(time) ? Percent ? price * (1m + Amount / 100m) : price + Amount : price;

    private static bool Within(TimeOnly time, string start, string end)
    {
        // Two blank times turn the window off; only one blank fails to parse and throws.
        if (string.IsNullOrWhiteSpace(start) && string.IsNullOrWhiteSpace(end)) return false;
        if (!TimeOnly.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out TimeOnly begin) ||
            !TimeOnly.TryParse(end, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out TimeOnly finish))
            throw new InvalidOperationException("The section surcharge time is invalid. Review the original SECTION configuration.");
        // Both ends count as inside the window.
        return time >= begin && time <= finish;
    }
}

/// <summary>Availability evidence shown by the startup screen.</summary>
public sealed record StartupDeviceCheck(string Id, string Label, string Icon,
    StationDeviceProbeRequest? Request = null)
{
    public bool IsConfigured { get; init; } = true;
}
