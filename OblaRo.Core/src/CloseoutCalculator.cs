/*
 * Builds one station's close-out summary from completed sales. The input is first deduplicated by
 * sale id. Each distinct sale then adds its totals, change, five tax components and per-tender
 * amounts into running sums. Sale and return counts come either from the refund flag or from
 * department-cash checks. The tender sums must reconcile with the grand total before the summary
 * is returned.
 */
namespace OblaRo.Core;

using System.Text.Json;

public sealed record CloseoutSummary(
    int Station,
    int Sales,
    int Returns,
    decimal Subtotal,
    decimal Tax,
    decimal Discount,
    decimal Deposit,
    decimal Total,
    decimal Change,
    decimal NetCash,
    IReadOnlyList<decimal> TaxComponents,
    IReadOnlyList<TenderSummary> Tenders);

public static class CloseoutCalculator
{
    /// <summary>
    /// Throws ArgumentException for a sale from another station; an empty input passes the balance
    /// check as 0 against 0 and yields zeros.
    /// </summary>
    public static CloseoutSummary Summarize(
        int station,
        IEnumerable<SaleSnapshot> completed)
    {
        var unique = new Dictionary<Guid, SaleSnapshot>();
        foreach (var sale in completed)
        {
            if (sale.Header.Station != station)
                throw new ArgumentException("A close-out cannot mix stations.");
            // A repeated sale id is allowed only if both copies serialize to identical JSON; the
            // copy is skipped so the sale counts once, while differing copies abort the close-out.
            if (unique.TryGetValue(sale.Header.SaleId, out var existing))
            {
                if (JsonSerializer.Serialize(existing) !=
                    JsonSerializer.Serialize(sale))
                {
                    throw new SaleConflictException(
                        "A completed sale has conflicting versions.");
                }
                continue;
            }
            unique.Add(sale.Header.SaleId, sale);
        }

        var tenders = new Dictionary<TenderKind, TenderSummary>();
        decimal subTotal = default;
        decimal tax = default;
        decimal discount = default;
        decimal deposit = default;
        decimal total = default;
        decimal tenderedChange = default;
        var taxComponents = new decimal[5];
        int sales = 0;
        int returns = 0;
        foreach (var sale in unique.Values)
        {
            var completedSale = CompletedSale.Read(sale);
            var place = completedSale.Totals;
            var securedOrMixed = completedSale.Payments;
            var saleChange = completedSale.Change;
            var isRefund = completedSale.IsRefund;
            // With active department cash, a sale is counted only if some non-movement line has
            // Borrador equal to zero, and the merchandise total's sign picks sale or return;
            // movement-only sales still add to the totals but to neither count.
            if (!DepartmentCash.HasActive(sale))
            {
                if (isRefund) returns++; else sales++;
            }
            else if (sale.Lines.Any(x =>
                !DepartmentCash.IsMovement(x) && x.Borrador == 0))
            {
                if (DepartmentCash.MerchandiseTotal(sale) < 0) returns++; else sales++;
            }
            subTotal += place.Subtotal;
            tax += place.Tax;
            discount += place.Discount;
            deposit += place.Deposit;
            total += place.Total;
            tenderedChange += saleChange;
            var taxLines = DualPricing.SettlementLines(sale);
            // Each sale's per-slot sum goes through Pos01Calculator.Numeric with 2 before being
            // added, so the slots accumulate per-sale values.
            taxComponents[0] += Pos01Calculator.Numeric(taxLines.Sum(x => x.Taxvalue1), 2);
            taxComponents[1] += Pos01Calculator.Numeric(taxLines.Sum(x => x.Taxvalue2), 2);
            taxComponents[2] += Pos01Calculator.Numeric(taxLines.Sum(x => x.Taxvalue3), 2);
            taxComponents[3] += Pos01Calculator.Numeric(taxLines.Sum(x => x.Taxvalue4), 2);
            taxComponents[4] += Pos01Calculator.Numeric(taxLines.Sum(x => x.Taxvalue5), 2);
            var securedGratuity = RestaurantGratuity.Settlement(sale);
            for (int i = 0; i < 5; i++)
                taxComponents[i] += securedGratuity.Taxes[i];
            // Grouping by kind counts a sale once per tender, so cash payments of 10 and 5 on one
            // sale add 1 to SaleCount and 15 to Sales.
            foreach (var group in securedOrMixed.GroupBy(x => x.Kind))
            {
                var amount = group.Sum(x => x.Amount);
                var current = tenders.GetValueOrDefault(group.Key) ??
                              new TenderSummary(group.Key, 0, 0, 0, 0);
                tenders[group.Key] = isRefund
                    ? current with { RefundCount = current.RefundCount + 1,
                                    Refunds = current.Refunds + amount }
                    : current with { SaleCount = current.SaleCount + 1,
                                    Sales = current.Sales + amount };
            }
        }
        // Tenders netting 105 with 5 change given balance a total of 100; any other result throws.
        if (tenders.Values.Sum(x => x.Net) - tenderedChange != total)
            throw new SaleConflictException(
                "The close-out tender totals do not balance.");
        var cash = tenders.GetValueOrDefault(TenderKind.Cash)?.Net ?? 0;
        // Change is taken from cash, so a cash net of 50 with 5 change gives 45.
        var netCash = cash - tenderedChange;
        return new CloseoutSummary(
            station, sales, returns, subTotal, tax, discount,
            deposit, total, tenderedChange, netCash,
            taxComponents,
            tenders.Values.OrderBy(x => x.Kind).ToArray());
    }
}
