/*
 * Builds the kiosk's display model of a sale, pricing every row in two columns: cash and credit.
 * Top-level lines become cart rows, with their modifier lines folded in. Tax, discount and deposit
 * totals come from one DualPricing quote, and the amounts due come from DualPricing.Due. All
 * amounts are formatted through Money.
 */
using System.Globalization;

namespace OblaRo.Core;

public static class KioskPresentation
{
    public static string ModifierLabel(DetailLine line)
    {
        // Leading '>' and space characters are trimmed off the description. The quantity is
        // appended only when it exceeds one, with up to four decimals; a quantity of 2.5 gives "×
        // 2.5".
        var sign = line.Descrip.TrimStart('>', ' ');
        return sign + (line.Cant > 1
            ? " × " + line.Cant.ToString("0.####", CultureInfo.InvariantCulture)
            : "");
    }

    /// <summary>
    /// The culture is fixed to en-US, so amounts show with a dollar sign whatever the machine's
    /// culture is.
    /// </summary>
    public static string Money(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));

    public static KioskSaleView Sale(SaleSnapshot sale, ReceiptFormatProfile profile)
    {
        var quote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        // ToDictionary throws on a duplicate LineId. The credit[...] lookups below throw if an
        // active line has no credit counterpart.
        var credit = quote.CreditLines.ToDictionary(x => x.LineId);
        var active = sale.Lines.Where(x => x.Borrador == 0).ToArray();
        var rows = active.Where(x => x.ModifierParentId == Guid.Empty)
            .Select(x =>
            {
                // Children are matched by ModifierRootId, not by their direct parent, so every
                // nested modifier folds into its root row's price and label list.
                var children = active.Where(c => c.ModifierParentId != Guid.Empty &&
                                                 c.ModifierRootId == x.LineId).ToArray();
                return new KioskCartRow(x.LineId, x.Descrip, x.Cant,
                    Money(x.Priceext + children.Sum(c => c.Priceext)),
                    Money(credit[x.LineId].Priceext + children.Sum(c => credit[c.LineId].Priceext)),
                    children.Select(ModifierLabel).ToArray());
            })
            .ToArray();
        // Splits a total across the five tax slots. Each slot's exact sum is truncated to cents,
        // then the leftover cents are handed out one at a time, largest truncation loss first,
        // cycling if more than five. For example, exact amounts of 1.234 and 0.567 show as 1.23
        // and 0.56. With a total of 1.80 the remainder is 1, and slot two (loss 0.007) becomes
        // 0.57.
        decimal[] Tax(IReadOnlyList<DetailLine> rows, decimal total)
        {
            var exact = new[]
            {
                rows.Sum(x => x.Taxvalue1), rows.Sum(x => x.Taxvalue2), rows.Sum(x => x.Taxvalue3),
                rows.Sum(x => x.Taxvalue4), rows.Sum(x => x.Taxvalue5)
            };
            var shown = exact.Select(x => Math.Truncate(x * 100) / 100).ToArray();
            // The cast truncates any sub-cent difference between the total and the shown sum.
            var remainder = (int)((total - shown.Sum()) * 100);
            int[] order = Enumerable.Range(0, 5).OrderByDescending(
                    x => Math.Sign(remainder) * (exact[x] - shown[x])).ToArray();
            for (var i = 0; i < Math.Abs(remainder); i++)
                shown[order[i % 5]] += Math.Sign(remainder) * 0.01m;
            return shown;
        }
        var moneyRows = new List<KioskMoneyRow>
        {
            new("Subtotal", Money(quote.Cash.Subtotal), Money(quote.Credit.Subtotal))
        };
        var cashTax = Tax(quote.CashLines, quote.Cash.Tax);
        var creditTax = Tax(quote.CreditLines, quote.Credit.Tax);
        var names = new[]
        {
            profile.TaxName1, profile.TaxName2, profile.TaxName3, profile.TaxName4, profile.TaxName5
        };
        var taxRates = new[]
        {
            sale.Header.Taxes.Rate1, sale.Header.Taxes.Rate2, sale.Header.Taxes.Rate3,
            sale.Header.Taxes.Rate4, sale.Header.Taxes.Rate5
        };
        for (var index = 0; index < 5; index++)
        {
            // A slot is hidden only when its rate and both amounts are zero. A slot with a rate
            // but no tax still shows. Unnamed slots read "TAX n".
            if (taxRates[index] == 0 && cashTax[index] == 0 && creditTax[index] == 0) continue;
            moneyRows.Add(new(
                string.IsNullOrWhiteSpace(names[index]) ? "TAX " + (index + 1) : names[index],
                Money(cashTax[index]),
                Money(creditTax[index])));
        }
        if (quote.Cash.Discount != 0 || quote.Credit.Discount != 0)
            moneyRows.Add(new("Discount", Money(quote.Cash.Discount), Money(quote.Credit.Discount)));
        if (quote.Cash.Deposit != 0 || quote.Credit.Deposit != 0)
            moneyRows.Add(new("Deposit", Money(quote.Cash.Deposit), Money(quote.Credit.Deposit)));
        // The pending flag is set if either payment kind has a pending payment. Tenders show the
        // same amount in both columns, and a null tender list becomes an empty array.
        return new(sale.Header.SaleId, sale.Header.Revision, sale.Header.Status,
            DualPricing.Enabled(sale.Header.ValueFeeC),
            JalreraPayments.Pending(sale) is not null || EwicPayments.Pending(sale) is not null,
            sale.Header.Service switch
            {
                SaleService.ToStay => "Dine in",
                SaleService.ToGo => "Take out",
                _ => "Choose service"
            }, rows, moneyRows,
            Money(DualPricing.Due(sale, TenderKind.Cash)), Money(DualPricing.Due(sale, TenderKind.Credit)),
            sale.Header.Tenders?.Active.Select(x => new KioskMoneyRow(
                x.Description, Money(x.Amount), Money(x.Amount))).ToArray() ?? Array.Empty<KioskMoneyRow>());
    }
}
