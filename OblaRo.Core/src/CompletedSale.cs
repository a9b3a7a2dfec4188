/*
 * Reads a settled sale snapshot into a receipt record after the department, coupon, benefit and
 * tip checks have run. Two settled shapes are read: a tender ledger with nothing remaining, or a
 * cash settlement with a zero balance. Any other state throws. Each path yields the payments, the
 * sale total, the change and the latest acceptance time. These are then checked to balance against
 * the dual-pricing settlement totals before the record is built.
 */
namespace OblaRo.Core;

/// <summary>A completed sale read from its settled cash or tender ledger.</summary>
public sealed record CompletedSale(
    SaleTotals Totals,
    IReadOnlyList<ReceiptTender> Payments,
    decimal Change,
    DateTimeOffset CompletedAt)
{
    /// <summary>True when the sale total is negative.</summary>
    public bool IsRefund => Totals.Total < 0m;

    public static CompletedSale Read(SaleSnapshot sale)
    {
        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        EwicPayments.ValidateCompleted(sale);
        EbtFoodPayments.ValidateCompleted(sale);
        ExternalWicPayments.ValidateCompleted(sale);
        var totals = DualPricing.SettlementTotals(sale);
        // The tip payment check runs only when the sale carries a nonzero tip amount.
        if (SaleTips.Amount(sale) != 0) JalreraPayments.ValidateCompleted(sale);
        IReadOnlyList<ReceiptTender> payments;
        decimal saleTotal, change;
        DateTimeOffset acceptedAt;
        if (sale.Header.Status == "TenderSettled" &&
            sale.Header.Tenders is { Remaining: 0 } ledger)
        {
            // A tender-settled sale must have no cash received, and each ledger entry needs its
            // own operation id, so two entries sharing an id throw.
            if (sale.Header.Cash is { Received: > 0m } ||
                ledger.Entries.Select(x => x.OperationId).Distinct().Count() != ledger.Entries.Count)
                throw new SaleConflictException("The sale contains conflicting payment entries.");
            if (ledger.Active.Any(x => x.OperationId == Guid.Empty || !Enum.IsDefined(x.Kind)))
                throw new SaleConflictException("The sale contains an invalid payment entry.");
            // A receipt amount comes from RestaurantSplitPayments.Received, not from the entry
            // amount, so it can exceed what the ledger applied.
            payments = ledger.Active.Select(x => new ReceiptTender(x.Kind, x.Description,
                RestaurantSplitPayments.Received(sale, x))).ToArray();
            saleTotal = ledger.SaleTotal;
            // Any amount received above an entry's applied amount is added to the change. For
            // example, ledger change 0 with an entry of 20 received as 25 gives change 5.
            change = ledger.Change + ledger.Active.Sum(x => RestaurantSplitPayments.Received(sale, x) - x.Amount);
            // With no active entries, DefaultIfEmpty yields the default time, which is rejected
            // below unless the header has its own completion time.
            acceptedAt = ledger.Active.Select(x => x.AcceptedAt).DefaultIfEmpty().Max();
        }
        else if (sale.Header.Status == "CashSettled" && sale.Header.Cash is { Balance: 0m } settlement)
        {
            // Voided entries may keep an empty operation id, but active ones may not. A sale total
            // at or below zero throws, so refunds cannot complete through cash settlement.
            if (sale.Header.Tenders is { Received: > 0m } || settlement.Entries.Select(x => x.OperationId)
                    .Distinct().Count() != settlement.Entries.Count ||
                settlement.Entries.Any(x => !x.VoidedAt.HasValue && x.OperationId == Guid.Empty) ||
                settlement.SaleTotal <= 0m)
                throw new SaleConflictException("The sale contains conflicting cash entries.");
            payments = settlement.Entries.Where(x => !x.VoidedAt.HasValue)
                .Select(x => new ReceiptTender(TenderKind.Cash, "Cash", x.Amount)).ToArray();
            saleTotal = settlement.SaleTotal;
            change = settlement.Change;
            acceptedAt = settlement.Entries.Where(x => !x.VoidedAt.HasValue)
                .Select(x => x.AcceptedAt).DefaultIfEmpty().Max();
        }
        else
        {
            throw new InvalidOperationException("Only completed sales can be archived or reported.");
        }
        // A zero-total sale with active department cash or coupons may settle with a single
        // zero-amount cash payment.
        var balancedCash = totals.Total == 0m && (DepartmentCash.HasActive(sale) || DepartmentCoupons.HasActive(sale))
            && payments.Count == 1 && payments[0].Kind == TenderKind.Cash && payments[0].Amount == 0m;
        // Each payment must be positive, except in the balanced-cash case, and must be unchanged
        // by rounding to two places. Payments minus change must equal the absolute sale total:
        // payments of 50 with change 7.50 balance a total of 42.50, and a refund of -10 needs
        // payments minus change of 10.
        if (payments.Count == 0 || payments.Any(x => x.Amount <= 0m && !balancedCash ||
                x.Amount != Pos01Calculator.Numeric(x.Amount, 2)) ||
            totals.Total != saleTotal || payments.Sum(x => x.Amount) - change != Math.Abs(saleTotal))
            throw new SaleConflictException("The completed sale and its tenders do not balance.");
        if (sale.Lines.Select(x => x.LineId).Distinct().Count() != sale.Lines.Count)
            throw new SaleConflictException("The completed sale contains duplicate lines.");
        // The header's completion time takes precedence over the latest payment acceptance time.
        var completedAt = sale.Header.CompletedAt ?? acceptedAt;
        if (completedAt == default) throw new SaleConflictException("The completed sale has no payment time.");
        return new CompletedSale(totals, payments, change, completedAt);
    }
}
