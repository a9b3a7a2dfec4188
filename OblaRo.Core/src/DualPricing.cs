/*
 * Derives a higher credit price for sale lines from a percentage fee and uses it to quote totals,
 * amounts due and settlement figures by tender. Quote rebuilds each merchandise line at its credit
 * unit price through Pos01Calculator and scales the line's existing tax fields by the ratio of
 * credit to cash recalculation. CapturePrices stores each credit unit price with the cash price it
 * came from, so later quotes reuse it while that cash price is unchanged. Deposits groups
 * completed sales' credit payments by fee rate and derives processing fees and net deposits.
 */
namespace OblaRo.Core;

public static class DualPricing
{
    /// <summary>
    /// A zero or negative fee counts as disabled, so callers that only test Enabled never see
    /// negative fees reach the pricing code.
    /// </summary>
    public static bool Enabled(decimal valueFeeC) => valueFeeC > 0m;

    public static decimal CreditUnitPrice(decimal cashPrice, decimal valueFeeC)
    {
        // Example: cash 10.00 with fee 3.5 gives 10.00 × 1.035 = 10.35, rounded to four decimal
        // places.
        if (valueFeeC is < 0m or > 100m) throw new ArgumentOutOfRangeException(nameof(valueFeeC));
        if (!Enabled(valueFeeC)) return cashPrice;
        return Pos01Calculator.Numeric(cashPrice * (1m + (valueFeeC / 100m)), 4);
    }

    public static decimal EffectiveCreditPrice(DetailLine line, decimal valueFeeC)
    {
        // The absolute value means a negative line price is priced by its magnitude.
        var cash = Math.Abs(line.Price);
        // A stored credit price is reused only when its recorded base equals the current cash
        // price and it is positive, or zero on a zero-priced line; otherwise it is recomputed from
        // the fee.
        return line.CreditPrice is { } credit && (credit > 0m || line.Price == 0m)
           && line.CreditPriceBase == cash
            ? credit
            : CreditUnitPrice(cash, valueFeeC);
    }

    public static DualPriceQuote Quote(SaleSnapshot sale, decimal valueFeeC)
    {
        // Cash totals cover unpaid lines plus tips.
        var cash = SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines));
        // With the fee disabled or a receipt origin set, the cash and credit sides of the quote
        // are identical.
        if (!Enabled(valueFeeC) || sale.Header.ReceiptOrigin is not null)
            return new(cash, cash, sale.Lines, sale.Lines);
        // Only the upper bound is checked here because Enabled has already turned away zero and
        // negative fees.
        if (valueFeeC > 100m) throw new ArgumentOutOfRangeException(nameof(valueFeeC));
        // Scales a cash-line value by credit over cash recalculation, rounded to five places; a
        // zero original yields zero. Example: stored 0.80, recomputed cash 0.80, recomputed credit
        // 0.828 gives 0.828.
        decimal Tax(decimal current, decimal original, decimal calculated)
            => original == 0m ? 0m : Pos01Calculator.Numeric(calculated * current / original, 5);
        var lines = new DetailLine[sale.Lines.Count];
        for (var i = 0; i < lines.Length; i++)
        {
            var line = sale.Lines[i];
            // Account movements and department coupons are not merchandise and
            // stay out of the credit price calculation.
            if (line.Borrador != 0 || DepartmentCash.IsMovement(line) || line.DepartmentCoupon)
            {
                lines[i] = line;
                continue;
            }
            var unit = EffectiveCreditPrice(line, valueFeeC);
            // This rejects a stored credit price that is negative, zero on a priced line, or has
            // more than four decimal places.
            if (unit < 0m || (unit == 0m && line.Price != 0m) || unit != Pos01Calculator.Numeric(unit, 4))
                throw new InvalidDataException("The credit price must have at most four decimal places.");
            // The EwicSale flag is cleared for both recalculations so they are computed under the
            // same header.
            var header = sale.Header with { EwicSale = 0 };
            // Tax amounts are scaled from the cash line's own allocation.
            var plain = line with { Aplcant = 0m, Aplvalue = 0m };
            // The cash line is recalculated as well, so the tax ratio compares two results from
            // the same calculation rather than stored values.
            var base1 = Pos01Calculator.CalculateLine(plain, header);
            var credit = Pos01Calculator.CalculateLine(plain with { Price = unit, Vprice = unit }, header);
            credit = credit with
            {
                Taxvalue1 = Tax(line.Taxvalue1, base1.Taxvalue1, credit.Taxvalue1),
                Taxvalue2 = Tax(line.Taxvalue2, base1.Taxvalue2, credit.Taxvalue2),
                Taxvalue3 = Tax(line.Taxvalue3, base1.Taxvalue3, credit.Taxvalue3),
                Taxvalue4 = Tax(line.Taxvalue4, base1.Taxvalue4, credit.Taxvalue4),
                Taxvalue5 = Tax(line.Taxvalue5, base1.Taxvalue5, credit.Taxvalue5),
                Taxrate1 = Tax(line.Taxrate1, base1.Taxrate1, credit.Taxrate1),
                Taxrate2 = Tax(line.Taxrate2, base1.Taxrate2, credit.Taxrate2),
                Taxrate3 = Tax(line.Taxrate3, base1.Taxrate3, credit.Taxrate3),
                Taxrate4 = Tax(line.Taxrate4, base1.Taxrate4, credit.Taxrate4),
                Taxrate5 = Tax(line.Taxrate5, base1.Taxrate5, credit.Taxrate5),
                Taxable1 = Tax(line.Taxable1, base1.Taxable1, credit.Taxable1),
                Taxable2 = Tax(line.Taxable2, base1.Taxable2, credit.Taxable2),
                Taxable3 = Tax(line.Taxable3, base1.Taxable3, credit.Taxable3),
                Taxable4 = Tax(line.Taxable4, base1.Taxable4, credit.Taxable4),
                Taxable5 = Tax(line.Taxable5, base1.Taxable5, credit.Taxable5),
                Vat = Tax(line.Vat, base1.Priceext, credit.Priceext),
                Nonvat = Tax(line.Nonvat, base1.Priceext, credit.Priceext),
                Nonetax = Tax(line.Nonetax, base1.Priceext, credit.Priceext),
                // Container deposits are copied, not scaled.
                Tcontdep = line.Tcontdep, Qcontdep = line.Qcontdep, Qtcontdep = line.Qtcontdep,
                Idcontdep = line.Idcontdep, Vcontdep = line.Vcontdep,
                Fsvalue = line.Fsvalue, Wicvalue = line.Wicvalue, Aplcant = line.Aplcant, Aplvalue = line.Aplvalue
            };
            // The line's total tax is rebuilt from the five scaled parts.
            lines[i] = credit with { Taxvalue = credit.Taxvalue1 + credit.Taxvalue2 + credit.Taxvalue3 + credit.Taxvalue4 + credit.Taxvalue5 };
        }
        // CashLines keeps the untouched sale lines.
        return new(cash, SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(lines)), sale.Lines, lines);
    }

    public static SaleSnapshot CapturePrices(SaleSnapshot sale)
    {
        if (!Enabled(sale.Header.ValueFeeC) || sale.Header.ReceiptOrigin is not null) return sale;
        // The array is copied only on the first line that needs a new price, so an unchanged sale
        // comes back as the same instance.
        DetailLine[]? lines = null;
        for (var i = 0; i < sale.Lines.Count; i++)
        {
            var line = sale.Lines[i];
            var cash = Math.Abs(line.Price);
            if (line.CreditPrice is { } credit && (credit > 0m || cash == 0m) && line.CreditPriceBase == cash) continue;
            lines ??= sale.Lines.ToArray();
            lines[i] = line with { CreditPrice = CreditUnitPrice(cash, sale.Header.ValueFeeC), CreditPriceBase = cash };
        }
        return lines is null ? sale : sale with { Lines = lines };
    }

    // Credit arrears are paid at the credit price, not the cash register sum.
    public static SaleTotals SettlementTotals(SaleSnapshot sale) => !sale.Header.CreditSettlement || !Enabled(sale.Header.ValueFeeC)
        ? SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines))
        : Quote(sale, sale.Header.ValueFeeC).Credit;

    /// <summary>
    /// Credit lines are returned only for a credit settlement with the fee enabled; otherwise the
    /// sale's own lines are returned.
    /// </summary>
    public static IReadOnlyList<DetailLine> SettlementLines(SaleSnapshot sale)
        => !sale.Header.CreditSettlement || !Enabled(sale.Header.ValueFeeC) ? sale.Lines : Quote(sale, sale.Header.ValueFeeC).CreditLines;

    public static decimal Due(SaleSnapshot sale, TenderKind tender)
    {
        // With the fee disabled, the tenders' signed balance takes precedence over recomputed
        // totals.
        if (!Enabled(sale.Header.ValueFeeC)) return sale.Header.Tenders?.SignedBalance
            ?? SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total;
        var quote = Quote(sale, sale.Header.ValueFeeC);
        return Remaining(quote, tender, sale.Header.Tenders?.Received ?? 0m);
    }

    public static decimal TotalForTender(SaleSnapshot sale, TenderKind tender)
        => tender != TenderKind.Credit || !Enabled(sale.Header.ValueFeeC)
            ? SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total
            : Quote(sale, sale.Header.ValueFeeC).Credit.Total;

    public static decimal Remaining(DualPriceQuote quote, TenderKind tender, decimal paid)
    {
        var total = tender == TenderKind.Credit ? quote.Credit.Total : quote.Cash.Total;
        // The sign of the total is kept and overpayment clamps to zero. Example: total −20 with 5
        // paid gives −15; with 25 paid it gives 0.
        return Math.Sign(total) * Math.Max(0m, Math.Abs(total) - paid);
    }

    public static IReadOnlyList<CreditDepositSummary> Deposits(IEnumerable<SaleSnapshot> completed)
    {
        var byRate = new Dictionary<decimal, (decimal Collected, decimal Refunded)>();
        // Duplicate sale ids are counted once, and the first occurrence wins.
        var seen = new HashSet<Guid>();
        foreach (var sale in completed)
        {
            if (!Enabled(sale.Header.ValueFeeC) || !seen.Add(sale.Header.SaleId)) continue;
            var read = CompletedSale.Read(sale);
            var amount = read.Payments.Where(x => x.Kind == TenderKind.Credit).Sum(x => x.Amount);
            // Sales without credit payments add no entry, so a rate appears only if it has some
            // credit payment.
            if (amount == 0m) continue;
            var current = byRate.GetValueOrDefault(sale.Header.ValueFeeC);
            byRate[sale.Header.ValueFeeC] = read.IsRefund
                ? (current.Collected, current.Refunded + amount)
                : (current.Collected + amount, current.Refunded);
        }
        // Summaries are ordered by ascending fee rate.
        return byRate.OrderBy(x => x.Key).Select(x => Deposit(x.Value.Collected, x.Value.Refunded, x.Key)).ToArray();
    }

    public static CreditDepositSummary Deposit(decimal collected, decimal refunded, decimal rate)
    {
        if (collected < 0m || refunded < 0m || rate is < 0m or > 100m) throw new ArgumentOutOfRangeException(nameof(rate));
        var net = collected - refunded;
        // Example: collected 100, refunded 20, rate 3 gives net 80, fees 2.40 and net deposit
        // 77.60.
        var fees = Pos01Calculator.Numeric(net * rate / 100m, 2);
        return new(collected, refunded, rate, fees, net - fees);
    }
}

/// <summary>
/// Holds cash and credit totals together with the lines each total was computed from.
/// </summary>
public sealed record DualPriceQuote(
    SaleTotals Cash, SaleTotals Credit,
    IReadOnlyList<DetailLine> CashLines, IReadOnlyList<DetailLine> CreditLines);

public sealed record CreditDepositSummary(
    decimal Collected, decimal Refunded, decimal Rate, decimal ProcessingFees, decimal NetDeposit);

public sealed record EbtFoodLineAllocation(Guid LineId, decimal Amount);

/// <summary>The sale lines as they stood before the first EBT Food payment, and each payment applied to them.</summary>
public sealed record EbtFoodLedger(IReadOnlyList<DetailLine> OriginalLines, IReadOnlyList<EbtFoodApplication> Applications);

/// <summary>
/// One EBT Food payment or refund, with when it was accepted and how its amount was split across
/// line ids.
/// </summary>
public sealed record EbtFoodApplication(
    Guid OperationId, decimal Amount, bool Refund, DateTimeOffset AcceptedAt,
    IReadOnlyList<EbtFoodLineAllocation> Lines);
