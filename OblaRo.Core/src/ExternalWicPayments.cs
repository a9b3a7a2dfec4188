/*
 * Applies a WIC payment completed outside the POS to a sale. When the sale is not a refund, the
 * payment also reprices the WIC lines it covers. Available and SuggestedAmount give the amount a
 * cashier may enter. Accept validates that amount, saves the original lines in an
 * ExternalWicApplication, and replaces them with lines from Project. It also appends a WIC tender
 * entry. ValidateCompleted later rebuilds the same projection from the saved lines to prove
 * nothing drifted. ReconcileRemoved puts the original lines back once the WIC tender is no longer
 * active.
 */
using OblaRo.Core;

namespace OblaRo.Core;

/// <summary>
/// Snapshot kept on the sale header so the WIC repricing can be checked and undone; OriginalLines
/// are the lines before Project ran.
/// </summary>
public sealed record ExternalWicApplication(
    Guid OperationId,
    decimal Amount,
    bool Refund,
    DateTimeOffset AcceptedAt,
    IReadOnlyList<DetailLine> OriginalLines);

public static class ExternalWicPayments
{
    public static bool HasApplied(SaleSnapshot sale) =>
        sale.Header.Tenders?.Active.Any(x => x.Kind == TenderKind.Wic) == true;

    /// <summary>
    /// Returns 0 whenever WIC cannot be entered: wrong status, cash received, a transaction type
    /// other than 1 or 2, or any WIC, eWIC, EBT Food, pending or department-cash state. It also
    /// returns 0 when any line has Aplcant or Aplvalue set.
    /// </summary>
    public static decimal Available(SaleSnapshot sale)
    {
        if (sale.Header.Status is not ("Open" or "Tendering")
            || sale.Header.Cash is { Received: > 0 } || sale.Header.TransactionType is not (1 or 2)
            || sale.Header.EwicSale != 0 || HasApplied(sale)
            || EwicPayments.HasApplied(sale) || EbtFoodPayments.HasApplied(sale)
            || EwicPayments.Pending(sale) is not null || JalreraPayments.Pending(sale) is not null
            || DepartmentCash.HasActive(sale)
            || sale.Lines.Any(x => x.Aplcant != 0 || x.Aplvalue != 0))
            return 0;
        var total = Pos01Calculator.UnpaidTotals(sale.Lines).Total;
        var received = sale.Header.Tenders?.Received ?? 0;
        // Uses the absolute total so refunds work too, e.g. total -12.50 with 2.00 received gives
        // 10.50; the result is capped at 99,999,999.99.
        return Math.Min(99_999_999.99m, Math.Max(0, Math.Abs(total) - received));
    }

    public static IReadOnlyList<DetailLine> PreviewLines(SaleSnapshot sale, decimal amount)
    {
        // The amount must be non-negative and equal to its Pos01Calculator.Numeric value at two
        // places.
        if (amount < 0 || amount != Pos01Calculator.Numeric(amount, 2))
            throw new ArgumentOutOfRangeException(nameof(amount));
        // Zero leaves the lines as they are; a negative unpaid total marks a refund, which Project
        // also leaves unchanged.
        return amount == 0 ? sale.Lines : Project(sale.Lines, amount, Pos01Calculator.UnpaidTotals(sale.Lines).Total < 0);
    }

    /// <summary>
    /// Remaining balance if this amount were applied, measured against the repriced lines, e.g.
    /// projected total 10.00, received 0, amount 10.00 gives 0; a negative value means the amount
    /// overpays.
    /// </summary>
    public static decimal BalanceAfterPayment(SaleSnapshot sale, decimal amount) =>
        Math.Abs(Pos01Calculator.UnpaidTotals(PreviewLines(sale, amount)).Total)
            - (sale.Header.Tenders?.Received ?? 0) - amount;

    /// <summary>
    /// Finds the largest allowed amount that does not exceed the current remaining balance.
    /// </summary>
    public static decimal SuggestedAmount(SaleSnapshot sale)
    {
        var amount = Available(sale);
        for (var attempt = 0; amount > 0 && attempt < 64; attempt++)
        {
            var overage = BalanceAfterPayment(sale, amount);
            if (overage >= 0) return amount;
            // Lowers the amount by the overpayment rounded up to a cent, at least 0.01, e.g. 10.80
            // with overage -0.80 tries 10.00 next; the loop gives up after 64 tries.
            amount = Math.Max(0, amount - Math.Max(0.01m, decimal.Ceiling(-overage * 100) / 100));
        }

        return 0;
    }

    public static void ValidateAmount(SaleSnapshot sale, decimal amount)
    {
        // First check uses the unprojected balance and eligibility from Available; the second
        // rejects amounts that only overpay once Project has removed tax.
        if (amount <= 0 || amount != Pos01Calculator.Numeric(amount, 2) || amount > Available(sale))
            throw new InvalidOperationException("WIC exceeds the remaining balance, or WIC/EBT Food is already recorded. Enter WIC before EBT Food.");
        if (BalanceAfterPayment(sale, amount) < 0)
            throw new InvalidOperationException(
                "The amount exceeds the balance after WIC tax adjustments. Enter the amount confirmed for this sale.");
    }

    public static SaleSnapshot Accept(
        SaleSnapshot sale, Guid id, decimal amount, DateTimeOffset now, bool confirmed)
    {
        if (!confirmed)
            throw new InvalidOperationException("WIC requires confirmation of a payment completed outside the POS.");
        if (id == Guid.Empty || now == default)
            throw new ArgumentException("The WIC payment needs its identity and confirmation time.");
        // A replay with the same id returns the sale unchanged when kind and amount match, so a
        // retried request does not add a second entry.
        var existing = sale.Header.Tenders?.Entries.SingleOrDefault(x => x.OperationId == id);
        if (existing is not null)
        {
            if (existing.Kind != TenderKind.Wic || existing.Amount != amount)
                throw new SaleConflictException("This WIC entry already has different details.");
            return sale;
        }

        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);

        // The existing WIC state must already be consistent before a new entry is layered on it.
        ValidateCompleted(sale);
        var preview = Pos01Calculator.UnpaidTotals(sale.Lines).Total;
        // When something was already tendered, the stored sale total must still equal the
        // dual-pricing settlement total, or the balance is stale.
        if (sale.Header.Tenders is { Received: > 0 } tendered
            && tendered.SaleTotal != DualPricing.SettlementTotals(sale).Total)
            throw new SaleConflictException("The payment balance changed. Reload before continuing.");
        // Refund is taken from the unpaid total before repricing; it is stored in the application
        // and later compared with the ledger's sign.
        var refund = preview < 0;
        ValidateAmount(sale, amount);
        var application = new ExternalWicApplication(
            id, amount, refund, now, sale.Lines.ToArray());
        var lines = Project(application.OriginalLines, amount, application.Refund);
        var total = Pos01Calculator.UnpaidTotals(lines).Total;
        // A sale with no ledger yet gets an empty one; either way SaleTotal is reset to the
        // repriced total so the balance check sees WIC's effect.
        var ledger = (sale.Header.Tenders ?? new TenderLedger(total, Array.Empty<TenderEntry>())) with { SaleTotal = total };
        TenderCheckout.ValidateAmount(TenderKind.Wic, amount, ledger.SignedBalance);
        ledger = ledger with
        {
            Entries = ledger.Entries.Append(new TenderEntry(
                id, TenderKind.Wic, amount, now, "WIC")).ToArray()
        };
        // Bumps the revision, clears CreditSettlement and settles the sale when the WIC amount
        // leaves nothing remaining.
        return sale with
        {
            Lines = lines,
            Header = sale.Header with
            {
                ExternalWic = application,
                Revision = sale.Header.Revision + 1,
                Tenders = ledger,
                CompletedAt = ledger.Remaining == 0 ? now : null,
                Status = ledger.Remaining == 0 ? "TenderSettled" : "Tendering",
                CreditSettlement = false
            }
        };
    }

    /// <summary>
    /// Restores the sale after its WIC tender has been removed or reversed while the ExternalWic
    /// record is still present; it does nothing when no record exists or the tender is still
    /// active.
    /// </summary>
    public static SaleSnapshot ReconcileRemoved(SaleSnapshot sale)
    {
        if (sale.Header.ExternalWic is not { } application || HasApplied(sale)) return sale;
        if (EbtFoodPayments.HasApplied(sale))
            throw new SaleConflictException("Remove or reverse EBT Food before the earlier WIC entry.");
        // Credit settlement is kept only when dual pricing is enabled and the last active tender
        // is credit, and the restored total is priced on that basis.
        var creditSettlement = DualPricing.Enabled(sale.Header.ValueFeeC)
            && sale.Header.Tenders.Active.LastOrDefault()?.Kind == TenderKind.Credit;
        var repriced = sale with
        {
            Lines = application.OriginalLines,
            Header = sale.Header with { CreditSettlement = creditSettlement }
        };
        var ledger = sale.Header.Tenders with
        {
            SaleTotal = DualPricing.SettlementTotals(repriced).Total
        };
        return sale with
        {
            Lines = application.OriginalLines,
            Header = sale.Header with
            {
                ExternalWic = null,
                Tenders = ledger,
                CompletedAt = ledger.Remaining == 0 && ledger.Received > 0 ? DateTimeOffset.UtcNow : null,
                Status = ledger.Received == 0 ? "Open"
                    : ledger.Remaining == 0 ? "TenderSettled" : "Tendering",
                CreditSettlement = creditSettlement
            }
        };
    }

    /// <summary>
    /// Passes when there is neither a record nor an active WIC entry. Otherwise exactly one active
    /// WIC entry must exist, and it must match the saved application on id, amount, time, sign and
    /// interface code.
    /// </summary>
    public static void ValidateCompleted(SaleSnapshot sale)
    {
        var entries = sale.Header.Tenders?.Active.Where(x => x.Kind == TenderKind.Wic).ToArray() ?? [];
        if (sale.Header.ExternalWic is null && entries.Length == 0) return;
        if (sale.Header.ExternalWic is not { } application || entries.Length != 1)
            throw new SaleConflictException("The external WIC record is missing or duplicated.");
        var tender = entries[0];
        if (tender.OperationId != application.OperationId || tender.Amount != application.Amount
            || application.Amount <= 0 || application.Amount != Pos01Calculator.Numeric(application.Amount, 2)
            || tender.AcceptedAt != application.AcceptedAt || tender.AcceptedAt == default
            || tender.ExternalInterface is not (0 or 1)
            || application.Refund != sale.Header.Tenders.SaleTotal < 0
            || sale.Header.JalreraPayments?.Any(x => x.Id == tender.OperationId) == true
            || sale.Header.EwicPayments?.Any(x => x.Id == tender.OperationId) == true
            || EwicPayments.HasApplied(sale)
            || application.OriginalLines.Select(x => x.LineId).Distinct().Count() != application.OriginalLines.Count)
            throw new SaleConflictException("The external WIC payment no longer matches its saved confirmation.");
        // Reprojecting the saved lines must reproduce the current lines before the EBT Food
        // exemption, so any item edit since acceptance is caught.
        if (CommercialSaleRules.Fingerprint(Project(application.OriginalLines, application.Amount, application.Refund))
            != CommercialSaleRules.Fingerprint(EbtFoodPayments.BeforeExemption(sale)))
            throw new SaleConflictException("Items or WIC adjustments changed after the external payment.");
    }

    /// <summary>
    /// Spreads the WIC amount over eligible lines in Noline then LineId order; refunds are returned
    /// untouched.
    /// </summary>
    static IReadOnlyList<DetailLine> Project(IReadOnlyList<DetailLine> original, decimal amount, bool refund)
    {
        if (refund) return original;
        var remaining = amount;
        var changed = new Dictionary<Guid, DetailLine>();
        foreach (var line in original.OrderBy(x => x.Noline).ThenBy(x => x.LineId))
        {
            if (remaining <= 0) break;
            // Eligible lines have Borrador 0, Wic 1 and a positive Priceext, and are neither
            // department-cash movements nor department coupons. Here a line is skipped rather than
            // ending the pass when it costs more than what remains, so a later cheaper line can
            // still be fully covered.
            if (line.Borrador != 0 || line.Wic != 1 || line.Priceext <= 0
                || DepartmentCash.IsMovement(line) || line.DepartmentCoupon || remaining < line.Priceext) continue;
            remaining -= line.Priceext;
            // A fully covered line loses all its tax and the contdep fields, its Vat moves into
            // Nonvat and Nonetax, and a food-stamp line's Fsvalue drops by the price, never below
            // zero.
            changed[line.LineId] = line with
            {
                Fsvalue = line.Fs == 1 ? Math.Max(0m, line.Fsvalue - line.Priceext) : line.Fsvalue,
                Taxable = 0,
                Taxvalue = 0m,
                Nonvat = line.Nonvat + line.Vat,
                Nonetax = line.Nonetax + line.Vat,
                Vat = 0m,
                Taxrate = 0m,
                Tax1 = 0,
                Tax2 = 0,
                Tax3 = 0,
                Tax4 = 0,
                Tax5 = 0,
                Taxvalue1 = 0m,
                Taxvalue2 = 0m,
                Taxvalue3 = 0m,
                Taxvalue4 = 0m,
                Taxvalue5 = 0m,
                Taxable1 = 0m,
                Taxable2 = 0m,
                Taxable3 = 0m,
                Taxable4 = 0m,
                Taxable5 = 0m,
                Taxrate1 = 0m,
                Taxrate2 = 0m,
                Taxrate3 = 0m,
                Taxrate4 = 0m,
                Taxrate5 = 0m,
                Idcontdep = 0,
                Qcontdep = 0,
                Qtcontdep = 0,
                Vcontdep = 0m,
                Tcontdep = 0m
            };
        }

        // Second pass spends any leftover on eligible lines not yet changed, only lowering Fsvalue
        // and keeping their tax. For example, 7.00 over lines of 5.00 and 4.00 fully covers the
        // first, then applies 2.00 to the second.
        foreach (var line in original.OrderBy(x => x.Noline).ThenBy(x => x.LineId))
        {
            if (remaining <= 0) break;
            if (changed.ContainsKey(line.LineId) || line.Borrador != 0 || line.Wic != 1
                || line.Priceext <= 0 || DepartmentCash.IsMovement(line) || line.DepartmentCoupon) continue;
            var applied = Math.Min(remaining, line.Priceext);
            remaining -= applied;
            changed[line.LineId] = line with
            {
                Fsvalue = line.Fs == 1 ? Math.Max(0m, line.Fsvalue - applied) : line.Fsvalue
            };
        }

        // Keeps the original order and replaces only lines that a pass changed.
        return original.Select(x => changed.GetValueOrDefault(x.LineId, x)).ToArray();
    }
}
