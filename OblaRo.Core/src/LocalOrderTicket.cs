/*
 * Builds the plain-text ticket for a saved, unpaid order. The sale must have a selected order. The
 * ticket shows the order header, then the lines with Borrador 0 in Noline order. The balance comes
 * from Pos01Calculator.UnpaidTotals with tips added by SaleTips.Include. Deposit, gratuity and tip
 * lines appear only when nonzero or positive.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

/// Deterministic local unpaid ticket. It is deliberately not a receipt so a saved
/// order cannot be confused with money that has moved.
public static class LocalOrderTicket
{
    private static string Money(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Control characters become spaces so a name cannot break the ticket's line layout; unlike the
    /// receipt's Clean, the result is not trimmed.
    /// </summary>
    private static string Text(string value) => new([.. value.Select(c => char.IsControl(c) ? ' ' : c)]);

    public static string Format(SaleSnapshot sale)
    {
        // A snapshot without an order throws, so Format can only be called once an order is
        // chosen.
        var named = sale.Header.Order
            ?? throw new InvalidOperationException("Select an order first.");
        StringBuilder out_ = new("LOCAL ORDER · NOT A PAYMENT RECEIPT\n");
        out_.AppendLine(Text(named.Name)).AppendLine(named.Reference);
        if (sale.Header.Service != SaleService.Counter)
            out_.AppendLine(SaleServices.Caption(sale.Header.Service));
        // Invariant culture keeps the month/day order and the AM/PM marker the same on every
        // machine; the time is shown in the computer's local zone.
        out_.AppendLine($"Created {named.CreatedAt.ToLocalTime()
            .ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture)}");
        // Station is padded to two digits and cashier to three, so station 3 and cashier 7 print
        // as "Station 03   Cashier 007".
        out_.AppendLine($"Station {sale.Header.Station:00}   Cashier {sale.Header.Cashier:000}");
        if (sale.Header.Customer is { } customer)
            out_.AppendLine("Customer: " + Text(customer.Name));
        if (sale.Header.Loyalty is { } member)
            out_.AppendLine("Member: " + Text(member.Member.Name));
        out_.AppendLine(new string('─', 42));
        // Lines with a nonzero Borrador are left out entirely; the receipt instead prints them
        // with a VOID prefix.
        foreach (var l in sale.Lines.Where(x => x.Borrador == 0).OrderBy(x => x.Noline))
        {
            out_.AppendLine(Text(l.Descrip));
            // The quantity keeps up to four decimals and drops trailing zeros, so 1.2500 prints as
            // "1.25". A nonzero Deli adds " lb".
            out_.AppendLine(
                $"  {l.Cant.ToString("0.####", CultureInfo.InvariantCulture)}" +
                $"{(l.Deli != 0 ? " lb" : "")} × {Money(l.Price)}    {Money(l.Priceext)}");
        }
        // All amounts below come from this one totals value, so BALANCE already includes any tip.
        var totals = SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines));
        out_.AppendLine(new string('─', 42)).AppendLine("Items         " + Money(totals.Subtotal));
        out_.AppendLine("Tax           " + Money(totals.Tax));
        if (totals.Deposit != decimal.Zero) out_.AppendLine("Deposit       " + Money(totals.Deposit));
        // The gratuity amount is printed only when positive; a zero or negative settlement adds no
        // line.
        if (RestaurantGratuity.Settlement(sale).Amount > decimal.Zero)
            out_.AppendLine("Gratuity fee  " + Money(RestaurantGratuity.Settlement(sale).Amount));
        if (SaleTips.Amount(sale) > decimal.Zero)
            out_.AppendLine("Tip           " + Money(SaleTips.Amount(sale)));
        out_.AppendLine("BALANCE       " + Money(totals.Total));
        out_.AppendLine("Saved on this computer. No payment recorded.");
        return out_.ToString();
    }
}
