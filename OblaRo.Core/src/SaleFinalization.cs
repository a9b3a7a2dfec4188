/*
 * Builds the post-commit ledger payload for a completed sale. It validates department cash,
 * coupons, and the header and line identities, then derives totals from the settlement lines plus
 * gratuity taxes. Payments are grouped into signed tenders that must reconcile with the sale
 * total, and the lines are projected into detail rows and inventory subtractions.
 */
using System.Runtime.CompilerServices;

namespace OblaRo.Core;

#pragma warning disable SA1028
/// <summary>Post-commit payload of a completed sale.</summary>
public sealed record SaleFinalization(
    int Version,
    SaleSnapshot Snapshot,
    SaleLedgerTotals Totals,
    IReadOnlyList<SaleLedgerTender> Tenders,
    decimal SignedChange,
    IReadOnlyList<SaleDetailRecord> Details,
    IReadOnlyList<SaleInventoryEffect> Inventory,
    CloseoutSummary RegisterContribution,
    LoyaltyAccrual? Loyalty = null)
{
    public static SaleFinalization Create(SaleSnapshot sale)
    {
        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        var completed = CompletedSale.Read(sale);
        if (sale.Header.SaleId == Guid.Empty || sale.Header.Station <= 0 || sale.Header.Cashier < 0 ||
            sale.Header.TransactionType is not (1 or 2))
            throw new SaleConflictException(
                "The completed sale has an invalid station, cashier or transaction identity.");
        // Every line needs a positive, unique line number; for example, two lines both numbered 3
        // give one distinct value for two lines, so the count check fails.
        if (sale.Lines.Any(x => x.LineId == Guid.Empty || x.Noline <= 0) ||
            sale.Lines.Select(x => x.Noline).Distinct().Count() != sale.Lines.Count)
            throw new SaleConflictException("Every completed line must have its own line number and identity.");
        var lines = DualPricing.SettlementLines(sale).OrderBy(x => x.Noline).ToArray();
        var t = completed.Totals;
        // The five tax buckets are summed by index across the lines, and the gratuity's taxes are
        // then added bucket by bucket.
        var tax = new[] { lines.Sum(x => x.Taxvalue1), lines.Sum(x => x.Taxvalue2), lines.Sum(x => x.Taxvalue3),
            lines.Sum(x => x.Taxvalue4), lines.Sum(x => x.Taxvalue5) };
        var gratuity = RestaurantGratuity.Settlement(sale);
        for (var i = 0; i < 5; i++)
            tax[i] += gratuity.Taxes[i];
        var totals = new SaleLedgerTotals(lines.Sum(x => x.Totitem), t.Total, t.Subtotal, t.Tax, t.Discount,
            lines.Sum(x => x.Fsvalue), lines.Sum(x => x.Wicvalue), lines.Sum(x => x.Costext),
            lines.Sum(x => x.Nonvat), lines.Sum(x => x.Vat), tax, lines.Sum(x => x.Qcontdep), t.Deposit);
        var direction = completed.IsRefund ? -1 : 1;
        // Payments are grouped by kind and name and sorted with ordinal name order, so the tender
        // list has a stable order; for refunds each grouped sum is negated.
        var tenders = completed.Payments.GroupBy(x => new { x.Kind, x.Name })
            .OrderBy(x => x.Key.Kind).ThenBy(x => x.Key.Name, StringComparer.Ordinal)
            .Select(x => new SaleLedgerTender(x.Key.Kind, x.Key.Name, direction * x.Sum(p => p.Amount))).ToArray();
        // Tenders minus change must equal the total exactly; for example, tenders of 20.00 minus
        // change of 2.50 passes only when the total is 17.50.
        if (tenders.Sum(x => x.SignedAmount) - completed.Change != t.Total)
            throw new SaleConflictException("The completed transaction does not reconcile with its tenders.");
        var details = lines.Select(x => new SaleDetailRecord(x.LineId, x.Noline,
            sale.Header.TransactionType, x.Id, x.Barcode.TrimEnd(), ShortDescription(x.Descrip), x.Totitem, x.Cant,
            x.Qty, x.Cost, x.Costext, x.Price, x.Priceext, x.Vprice, x.Vpriceext, x.Discount + x.Discamt + x.Coupon,
            x.Taxable, x.Taxrate, x.Taxvalue, x.Nonvat, x.Vat, x.Depart, x.Section, x.Category, x.Vendor, x.Division,
            x.Serial.TrimEnd(), x.Mixmatch, 1, x.Qtymulti, x.Deli, x.Idcontdep, x.Qcontdep, x.Vcontdep, x.Tcontdep,
            x.Borrador != 0)).ToArray();
        // Draft lines, lines without a positive item id, cash movements and department coupons
        // never touch inventory. Refund lines use the absolute quantity, so a Cant of -3 with
        // Qtymulti 2 gives 6, and any zero result is dropped.
        var inventory = lines.Where(x => x.Borrador == 0 && x.Id > 0 && !DepartmentCash.IsMovement(x) && !x.DepartmentCoupon)
            .Select(x => new SaleInventoryEffect(x.LineId, x.Id, Pos01Calculator.Numeric(
                (x.Refund == 1 ? Math.Abs(x.Cant) : x.Cant) * x.Qtymulti, 2))).Where(x => x.QuantityToSubtract != 0)
            .ToArray();
        // The change is stored with its sign flipped relative to the tenders.
        return new SaleFinalization(1, sale, totals, tenders, -completed.Change, details, inventory,
            CloseoutCalculator.Summarize(sale.Header.Station,
                new TrustedCloseoutSource<SaleSnapshot>(sale)),
            PosLoyalty.Calculate(sale));
    }
    /// <summary>
    /// Takes at most the first 40 characters and then trims them; a shorter description is kept
    /// whole before trimming.
    /// </summary>
    private static string ShortDescription(string description) =>
        description[..Math.Min(40, description.Length)].Trim();
}
#pragma warning restore SA1028
