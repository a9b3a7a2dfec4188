/*
 * Builds the snapshot a customer-facing display shows for a sale. Create reads a SaleSnapshot and
 * takes cash and credit totals from DualPricing when the header's fee enables it, or from the
 * supplied totals otherwise. It maps each sale line to a CustomerScreenLine and derives the
 * heading, state, payment amounts and benefit totals from the header status and tender ledger.
 * Text that is passed in is cleaned and capped before it is stored.
 */
using System.Globalization;

namespace OblaRo.Core;

public sealed record CustomerScreenFrame(
    string Store,
    string Heading,
    string State,
    IReadOnlyList<CustomerScreenLine> Lines,
    IReadOnlyList<CustomerScreenSpecial> Specials,
    decimal Subtotal,
    decimal Tax,
    decimal Discount,
    decimal Deposit,
    decimal CashTotal,
    decimal CreditTotal,
    decimal Received,
    decimal Balance,
    decimal Change,
    bool Complete,
    bool PaymentPending,
    string LatestImagePath)
{
    public string Weight { get; init; } = "0.00lb";
    public bool DualPrices { get; init; }
    public string SettlementPriceLabel { get; init; } = "";
    /// <summary>
    /// These are the credit-priced totals. When dual pricing is off, they come from the same
    /// supplied totals as the cash fields, so both sets match.
    /// </summary>
    public decimal CreditSubtotal { get; init; }
    public decimal CreditTax { get; init; }
    public decimal CreditDiscount { get; init; }
    public decimal CreditDeposit { get; init; }
    /// <summary>
    /// EbtItems and WicItems sum the eligible values of lines whose Borrador is 0, skipping
    /// movements and coupons, rounded to 2 places. The Paid fields sum active ledger tenders of
    /// each kind, or give 0 when there is no ledger.
    /// </summary>
    public decimal EbtItems { get; init; }
    public decimal WicItems { get; init; }
    public decimal EbtPaid { get; init; }
    public decimal EwicPaid { get; init; }
    public decimal WicPaid { get; init; }

    public static CustomerScreenFrame Create(
        SaleSnapshot sale,
        SaleTotals suppliedTotals,
        string store,
        Func<string, string> photoPath,
        IReadOnlyList<CustomerScreenSpecial>? specials = null,
        string weight = "0.00lb")
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(photoPath);
        // The quote is computed even when dual pricing is off, because its credit lines feed each
        // line's regular price.
        var priceQuote = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        var paymentTotals = DualPricing.Enabled(sale.Header.ValueFeeC) ? priceQuote.Cash : suppliedTotals;
        var creditTotals = DualPricing.Enabled(sale.Header.ValueFeeC) ? priceQuote.Credit : suppliedTotals;
        // ToDictionary throws if a LineId repeats, so line ids must be unique in the sale and in
        // the credit quote.
        var creditById = priceQuote.CreditLines.ToDictionary(x => x.LineId);
        var saleById = sale.Lines.ToDictionary(x => x.LineId);
        var lines = sale.Lines.Select(line =>
        {
            // A line with no credit-priced counterpart uses itself, so its regular unit price then
            // equals its own price.
            var customerLine = creditById.GetValueOrDefault(line.LineId) ?? line;
            // Modifier rows show the product art of their parent line when the parent is present.
            var imageKey = line.ModifierParentId != Guid.Empty && saleById.TryGetValue(line.ModifierParentId, out var parent)
                ? parent.Imagen
                : line.Imagen;
            // A split price, a deal, a nonzero Bogo or Bogor, or a mix-and-match with a nonzero
            // discount marks the line as special. Coupons and movements are still excluded from
            // Special below.
            var specialPrice = !string.IsNullOrWhiteSpace(line.Splitprice) || line.Deal != 0 ||
                line.Bogo != 0m || line.Bogor != 0m ||
                (line.Mixmatch > 0 && line.Discount != 0m);
            return new CustomerScreenLine(Clean(line.Descrip), Quantity(line.Cant), line.Priceext,
                    customerLine.Priceext, line.Borrador != 0,
                    line.ModifierParentId != Guid.Empty, photoPath(imageKey))
                { LineId = line.LineId, EbtEligible = line.Fs == 1 && !DepartmentCash.IsMovement(line) && !line.DepartmentCoupon, WicEligible = line.Wic == 1 && !DepartmentCash.IsMovement(line) && !line.DepartmentCoupon, ByWeight = line.Deli != 0, UnitPrice = line.Price, RegularUnitPrice = customerLine.Price, TaxAmount = line.Taxvalue, Special = !line.DepartmentCoupon && !DepartmentCash.IsMovement(line) && specialPrice };
        }).ToArray();
        var tenders = sale.Header.Tenders;
        // A ledger with nothing received is ignored, so values fall through to the cash
        // settlement, which is null while the status is Open, and then to defaults. For example,
        // an open sale with no tender shows received 0, change 0 and a balance equal to the
        // payment total.
        var activeTenders = tenders is { Received: > 0m } ? tenders : null;
        var settlement = sale.Header.Status == "Open" ? null : sale.Header.Cash;
        var received = activeTenders?.Received ?? settlement?.Received ?? 0m;
        var balance = activeTenders?.SignedBalance ?? settlement?.Balance ?? paymentTotals.Total;
        var change = activeTenders?.Change ?? settlement?.Change ?? 0m;
        // Only CashSettled or TenderSettled count as complete, and settled carries the same value.
        var present = sale.Header.Status is "CashSettled" or "TenderSettled";
        var paymentPending = JalreraPayments.Pending(sale) is not null || EwicPayments.Pending(sale) is not null;
        var settled = present;
        // The heading is checked in order: no lines gives WELCOME, then a pending payment, then
        // settled, then a negative total as RETURN. The label stays empty until the sale is
        // settled. After that it reads, for example, PAID · CASH DISCOUNT when dual pricing is on
        // and the sale did not settle at credit price. The latest image is taken from the last
        // non-voided line that has a path.
        return new CustomerScreenFrame(Clean(store),
                lines.Length == 0 ? "WELCOME" : paymentPending ? "PAYMENT IN PROGRESS" :
                settled ? "THANK YOU" : paymentTotals.Total < 0m ? "RETURN" : "YOUR PURCHASE",
                present ? paymentTotals.Total < 0m ? "Refund complete" : "Sale complete" :
                paymentPending ? "Awaiting payment confirmation" : "Review your items",
                lines, specials ?? Array.Empty<CustomerScreenSpecial>(), paymentTotals.Subtotal,
                paymentTotals.Tax, paymentTotals.Discount, paymentTotals.Deposit, paymentTotals.Total,
                creditTotals.Total,
                received, balance, change, settled, paymentPending,
                lines.LastOrDefault(x => !x.Voided && x.ImagePath.Length != 0)?.ImagePath ?? "")
        {
            Weight = Clean(weight),
            DualPrices = DualPricing.Enabled(sale.Header.ValueFeeC),
            SettlementPriceLabel = !settled ? ""
                : (paymentTotals.Total < 0m ? "REFUNDED" : "PAID") + " · " +
                  (DualPricing.Enabled(sale.Header.ValueFeeC) && !sale.Header.CreditSettlement ? "CASH DISCOUNT" : "REGULAR PRICE"),
            CreditSubtotal = creditTotals.Subtotal,
            CreditTax = creditTotals.Tax,
            CreditDiscount = creditTotals.Discount,
            CreditDeposit = creditTotals.Deposit,
            EbtItems = Pos01Calculator.Numeric(sale.Lines.Where(x => x.Borrador == 0 && x.Fs == 1 && !DepartmentCash.IsMovement(x) && !x.DepartmentCoupon).Sum(x => x.Fsvalue), 2),
            WicItems = Pos01Calculator.Numeric(sale.Lines.Where(x => x.Borrador == 0 && x.Wic == 1 && !DepartmentCash.IsMovement(x) && !x.DepartmentCoupon).Sum(x => x.Wicvalue), 2),
            EbtPaid = sale.Header.Tenders is { } ebtLedger ? ebtLedger.Active.Where(x => x.Kind == TenderKind.EbtFood).Sum(x => x.Amount) : 0m,
            EwicPaid = sale.Header.Tenders is { } ewicLedger
                ? ewicLedger.Active.Where(x => x.Kind == TenderKind.Ewic).Sum(x => x.Amount)
                : 0m,
            WicPaid = sale.Header.Tenders is { } wicLedger
                ? wicLedger.Active.Where(x => x.Kind == TenderKind.Wic).Sum(x => x.Amount)
                : 0m
        };
    }

    /// <summary>
    /// Whole quantities print with no decimals and others with up to four: 2 gives "2", 1.25 gives
    /// "1.25", and 0.33333 gives "0.3333".
    /// </summary>
    private static string Quantity(decimal value) =>
        value.ToString(value == decimal.Truncate(value) ? "0" : "0.####",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty, and control characters are dropped before the 80-character cap is
    /// applied.
    /// </summary>
    private static string Clean(string text) =>
        new(((text ?? "").Where(c => !char.IsControl(c))).Take(80).ToArray());
}
