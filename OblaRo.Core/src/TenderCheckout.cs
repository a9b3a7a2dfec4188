/*
 * Validates and records payments against a sale snapshot, building each changed snapshot with
 * record with-expressions. AcceptManual checks an operation ID for replay, applies sale-state and
 * tender-kind rules, recomputes the expected total, appends a ledger entry and bumps Revision.
 * CancelEntryCore marks entries voided instead of deleting them, so AcceptManual's replay check
 * still finds them. The department confirmations record zero-amount cash entries, and
 * ReconcileItems re-syncs the ledger total after item edits. Status moves between "Open",
 * "Tendering" and "TenderSettled" according to the ledger's received and remaining amounts.
 */
namespace OblaRo.Core;

public static class TenderCheckout
{
    /// <summary>
    /// An unlisted enum value throws here, which is why ValidateAmount calls this purely as a range
    /// check on the kind.
    /// </summary>
    public static string Caption(TenderKind kind) => kind switch
    {
        TenderKind.Cash => "Cash",
        TenderKind.Check => "Check",
        TenderKind.Credit => "Credit",
        TenderKind.Debit => "Debit",
        TenderKind.EbtCash => "EBT Cash",
        TenderKind.Custom => "Other tender",
        TenderKind.Account => "On Account",
        TenderKind.Reward => "Point Reward",
        TenderKind.StoreCredit => "Store Credit",
        TenderKind.Gift => "Gift",
        TenderKind.Ewic => "eWIC",
        TenderKind.EbtFood => "EBT Food",
        TenderKind.Wic => "WIC",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// A negative signedDue is treated as a refund. Example: signedDue -20 with Store Credit 15
    /// throws, but 20 passes. On a sale, Cash or Check may exceed the due amount (due 12.50, cash
    /// 20 passes), while every other kind is capped at the balance.
    /// </summary>
    public static void ValidateAmount(TenderKind kind, decimal amount, decimal signedDue)
    {
        _ = Caption(kind);
        // Values that change when passed through Pos01Calculator.Numeric(amount, 2) are rejected,
        // which the message describes as requiring two decimal places.
        if (amount <= 0 || amount > 999_999.99m ||
            amount != Pos01Calculator.Numeric(amount, 2))
            throw new ArgumentException("Enter an amount from 0.01 to 999999.99 with two decimal places.");
        if (signedDue == 0)
            throw new InvalidOperationException("There is no remaining balance.");
        if (kind == TenderKind.Account && signedDue < 0)
            throw new InvalidOperationException("On Account is available for sales, not cash-register returns.");
        if (kind == TenderKind.Reward && signedDue < 0)
            throw new InvalidOperationException("Point Reward redemption is available for sales only.");
        if (kind == TenderKind.StoreCredit && signedDue < 0 && amount != Math.Abs(signedDue))
            throw new InvalidOperationException("A Store Credit refund must cover the remaining refund balance. Enter other refund payments first.");
        if ((signedDue < 0 || kind is not (TenderKind.Cash or TenderKind.Check)) &&
            amount > Math.Abs(signedDue))
            throw new InvalidOperationException("The amount cannot exceed the remaining balance.");
    }

    /// <summary>
    /// The order matters: RestaurantSplitPayments.Allocate may replace both sale and amount before
    /// any check runs, and EBT Food and WIC are handed off before the replay check below. A replay
    /// with the same operation ID and identical details returns the sale unchanged. The same ID
    /// with different details throws SaleConflictException.
    /// </summary>
    public static SaleSnapshot AcceptManual(SaleSnapshot sale, Guid operationId, TenderKind kind,
        decimal amount, DateTimeOffset now, bool manualElectronicAllowed = false,
        string? customName = null, decimal customerTip = 0,
        Guid? customerCheckoutRequestId = null, long? customerCheckoutExpectedRevision = null)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException("A payment operation ID is required.");
        (sale, amount) = RestaurantSplitPayments.Allocate(sale, operationId, kind, amount);
        if (kind == TenderKind.Ewic)
            throw new InvalidOperationException("eWIC requires its saved item authorization workflow.");
        if (kind == TenderKind.EbtFood)
            return EbtFoodPayments.Accept(sale, operationId, amount, now, manualElectronicAllowed);
        if (kind == TenderKind.Wic)
            return ExternalWicPayments.Accept(
                sale, operationId, amount, now, manualElectronicAllowed);
        var description = kind == TenderKind.Custom ? ConfiguredTender.Name(customName) : Caption(kind);
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("The custom tender needs its configured name.");
        // Entries includes voided ones, so reusing a cancelled operation ID never adds a second
        // entry. SingleOrDefault throws if two entries share the ID.
        var existing = sale.Header.Tenders?.Entries.SingleOrDefault(x => x.OperationId == operationId);
        if (existing is not null)
        {
            if (existing.Kind != kind || existing.Amount != amount ||
                existing.Description != description || existing.CustomerTip != customerTip ||
                existing.CustomerCheckoutRequestId != customerCheckoutRequestId ||
                existing.CustomerCheckoutExpectedRevision != customerCheckoutExpectedRevision)
                throw new SaleConflictException("This payment operation already has different details.");
            return sale;
        }
        // This runs after the replay return, so a repeated request skips the manual-entry check.
        if (kind == TenderKind.Custom) ConfiguredTender.RequireManualEntry(description);
        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        if (DepartmentCash.HasActive(sale) && kind != TenderKind.Cash)
            throw new InvalidOperationException("Confirm department cash movements using Cash.");
        // A positive Header.Cash.Received blocks any new tender, even while Status is "Open" or
        // "Tendering".
        if (sale.Header.Status is not ("Open" or "Tendering") || sale.Header.Cash?.Received > 0)
            throw new InvalidOperationException("Finish the current payment before entering another tender.");
        // Only one configured custom name may be active at a time. Example: an active "Voucher A"
        // entry blocks a new "Voucher B" until it is voided.
        if (kind == TenderKind.Custom &&
            (sale.Header.Tenders?.Active.Any(x => x.Kind == kind && x.Description != description)
                ?? false))
            throw new InvalidOperationException("Remove the previous additional tender before changing its configured name.");
        // && binds tighter than ||, so HasApplied only excuses lines that carry Aplcant or
        // Aplvalue. A nonzero EwicSale or a pending eWIC payment always blocks.
        if (sale.Header.EwicSale != 0 ||
            EwicPayments.Pending(sale) is not null ||
            sale.Lines.Any(x => x.Aplcant != 0 || x.Aplvalue != 0) &&
            !EwicPayments.HasApplied(sale))
            throw new InvalidOperationException("Complete the eWIC payment workflow first.");
        // "is not > 0" is also true when Customer or its Id is null.
        if (kind == TenderKind.Account &&
            (sale.Header.Customer?.Id is not > 0 || sale.Header.TransactionType != 1))
            throw new InvalidOperationException("Choose the customer before charging this sale to an account.");
        if (kind == TenderKind.Reward &&
            (sale.Header.Loyalty is null || amount > PosLoyalty.Redeemable(sale)))
            throw new InvalidOperationException("The reward amount exceeds this member's available balance or the amount due.");
        if (kind is TenderKind.Credit or TenderKind.Debit or TenderKind.EbtCash &&
            !manualElectronicAllowed)
            throw new InvalidOperationException("This tender requires an approved payment processor response.");
        if (kind == TenderKind.StoreCredit) StoreCredits.ValidatePayment(sale, amount);
        SaleTips.Validate(customerTip);
        // The request ID and the expected revision must be given together. When given, the ID must
        // not be empty and the revision must not be negative.
        if (customerCheckoutRequestId.HasValue != customerCheckoutExpectedRevision.HasValue ||
            customerCheckoutRequestId is { } requestId &&
                (requestId == Guid.Empty || customerCheckoutExpectedRevision is < 0))
            throw new ArgumentException("The Customer Screen checkout identity is invalid.");
        // A tip is accepted only as the first Cash tender of a TransactionType 1 sale, with
        // nothing received yet and no tip already recorded.
        if (customerTip > 0 &&
            (kind != TenderKind.Cash || sale.Header.TransactionType != 1 ||
             sale.Header.Tenders?.Received > 0 || sale.Header.Cash?.Received > 0 ||
             SaleTips.Amount(sale) > 0))
            throw new SaleConflictException("A Customer Screen cash tip requires the full unpaid cash sale.");
        // Under dual pricing a Credit tender is measured against the credit quote total; every
        // other case uses the unpaid line totals plus tips. The customer tip is then added, so an
        // unpaid total of 50 with a tip of 5 gives 55.
        var credit = DualPricing.Enabled(sale.Header.ValueFeeC) && kind == TenderKind.Credit;
        var snapshotTotal = DualPricing.Enabled(sale.Header.ValueFeeC)
            ? (credit ? DualPricing.Quote(sale, sale.Header.ValueFeeC).Credit.Total
                : SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total)
            : SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total;
        snapshotTotal += customerTip;
        // At least one line must have Borrador equal to 0, and the total must be nonzero.
        if (!sale.Lines.Any(x => x.Borrador == 0) || snapshotTotal == 0)
            throw new InvalidOperationException("Add items with a balance before entering a payment.");
        var ledger = sale.Header.Tenders ?? new TenderLedger(snapshotTotal, Array.Empty<TenderEntry>());
        // Once money is received without dual pricing, the stored total is kept and compared with
        // the recomputed one. Example: SaleTotal 40 with 10 received and a new total of 45 throws,
        // instead of tendering against a stale balance.
        if (ledger.Received == 0 || DualPricing.Enabled(sale.Header.ValueFeeC))
            ledger = ledger with { SaleTotal = snapshotTotal };
        if (ledger.SaleTotal != snapshotTotal)
            throw new SaleConflictException("The payment balance changed. Reload before continuing.");
        ValidateAmount(kind, amount, ledger.SignedBalance);
        // CreditParts is filled only under the dual-pricing credit flag. The tip context is
        // captured before the entry joins the ledger.
        ledger = ledger with
        {
            Entries = ledger.Entries.Append(new TenderEntry(operationId, kind, amount, now,
                description)
            {
                RestaurantTipContext = RestaurantTipSuggestions.Capture(
                    sale, kind, amount),
                CreditParts = credit
                    ? CreditTenderBreakdown.Allocate(sale, amount) : null,
                CustomerTip = customerTip,
                CustomerCheckoutRequestId = customerCheckoutRequestId,
                CustomerCheckoutExpectedRevision = customerCheckoutExpectedRevision
            }).ToArray()
        };
        // checked makes a Revision overflow throw instead of wrapping. CompletedAt is cleared
        // whenever a balance remains.
        return sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Tenders = ledger,
                CreditSettlement = credit,
                Status = ledger.Remaining == 0 ? "TenderSettled" : "Tendering",
                CompletedAt = ledger.Remaining == 0 ? now : null
            }
        };
    }

    /// <summary>
    /// The public path never bypasses the guard that blocks removing an applied PINPAD payment.
    /// </summary>
    public static SaleSnapshot CancelEntry(SaleSnapshot sale, Guid operationId, DateTimeOffset now) =>
        CancelEntryCore(sale, operationId, now, approvedJalreraVoid: false);

    /// <summary>
    /// The pending void must be approved, carry a response and match voidId. Status is then reset
    /// to "Tendering" so that CancelEntryCore's status check passes, and the original payment, not
    /// the void, is cancelled.
    /// </summary>
    internal static SaleSnapshot CancelEntryAfterJalreraVoid(
        SaleSnapshot sale, Guid voidId, DateTimeOffset now)
    {
        var pending = JalreraPaymentVoids.Pending(sale);
        if (sale.Header.Status != "JalreraVoidPending" || pending?.State != JalreraVoidState.Approved ||
            pending.Response is not { } approved || pending.Id != voidId)
            throw new SaleConflictException("A saved terminal VOID approval is required.");
        JalreraPaymentVoids.ValidateApproval(pending, approved);
        return CancelEntryCore(sale with
        {
            Header = sale.Header with { Status = "Tendering" }
        }, pending.OriginalPaymentId, now, approvedJalreraVoid: true);
    }

    /// <summary>
    /// Cancelling an already-voided entry returns the sale unchanged. The entry stays in the ledger
    /// with VoidedAt set, so its operation ID still counts for AcceptManual's replay check.
    /// </summary>
    static SaleSnapshot CancelEntryCore(
        SaleSnapshot sale, Guid operationId, DateTimeOffset now, bool approvedJalreraVoid)
    {
        var ledger = sale.Header.Tenders ??
            throw new InvalidOperationException("There are no entered payments.");
        var entry = ledger.Entries.SingleOrDefault(x => x.OperationId == operationId) ??
            throw new InvalidOperationException("The payment was not found.");
        if (entry.VoidedAt is not null) return sale;
        if (entry.Kind == TenderKind.Ewic)
            throw new InvalidOperationException("An approved eWIC payment must be reversed on its original terminal before it can be removed.");
        if (entry.Kind == TenderKind.Wic && EbtFoodPayments.HasApplied(sale))
            throw new InvalidOperationException(
                "Remove or reverse EBT Food before changing the earlier external WIC payment.");
        if (!approvedJalreraVoid && sale.Header.JalreraPayments?.Any(
                x => x.Id == operationId && x.State == JalreraPaymentState.Applied) is true)
            throw new InvalidOperationException(
                "An approved PINPAD payment must be reversed on the terminal before it can be removed.");
        // A "TenderSettled" sale fails here, so only partly paid sales can lose an entry.
        if (sale.Header.Status != "Tendering")
            throw new InvalidOperationException("Completed payments must be handled as a separate return.");
        ledger = ledger with
        {
            Entries = ledger.Entries.Select(x => x.OperationId == operationId
                ? x with { VoidedAt = now } : x).ToArray()
        };
        // After the void, dual pricing switches SaleTotal to the credit quote only if the last
        // remaining active entry is Credit; otherwise it uses the standard unpaid total.
        var credit = DualPricing.Enabled(sale.Header.ValueFeeC) &&
            ledger.Active.LastOrDefault() is { Kind: TenderKind.Credit };
        if (DualPricing.Enabled(sale.Header.ValueFeeC))
            ledger = ledger with { SaleTotal = credit
                ? DualPricing.Quote(sale, sale.Header.ValueFeeC).Credit.Total
                : SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total };
        // Removing an entry never settles the sale: the status only falls back to "Open" once
        // nothing remains received.
        var result = sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Tenders = ledger,
                CreditSettlement = credit,
                Status = ledger.Received == 0 ? "Open" : "Tendering"
            }
        };
        // EBT Food and WIC removals get extra reconciliation on the already-updated snapshot.
        return entry.Kind == TenderKind.EbtFood
            ? EbtFoodPayments.ReconcileRemoved(result)
            : entry.Kind == TenderKind.Wic ? ExternalWicPayments.ReconcileRemoved(result) : result;
    }

    public static SaleSnapshot ConfirmBalancedCashMovements(
        SaleSnapshot sale, Guid operationId, DateTimeOffset now) =>
        ConfirmDepartmentBalance(sale, operationId, now, coupon: false);

    public static SaleSnapshot ConfirmDepartmentCouponBalance(
        SaleSnapshot sale, Guid operationId, DateTimeOffset now) =>
        ConfirmDepartmentBalance(sale, operationId, now, coupon: true);

    /// <summary>
    /// Records a zero-amount Cash entry with a fixed description and settles the sale at once. A
    /// replay with the same ID and matching details returns unchanged; otherwise it conflicts. It
    /// requires active department items of the chosen type, an unpaid total of exactly zero, "Open"
    /// status and no active tenders.
    /// </summary>
    private static SaleSnapshot ConfirmDepartmentBalance(
        SaleSnapshot sale, Guid operationId, DateTimeOffset now, bool coupon)
    {
        var description = coupon ? "Department coupon · No balance due"
            : "Cash movements · No balance due";
        // Because the timestamp becomes CompletedAt, a default value is rejected along with an
        // empty ID.
        if (operationId == Guid.Empty || now == default)
            throw new ArgumentException("A cash confirmation identity and time are required.");
        var existing = sale.Header.Tenders?.Entries.SingleOrDefault(
            x => x.OperationId == operationId);
        if (existing is not null)
        {
            if (existing.Kind != TenderKind.Cash || existing.Amount != 0 ||
                existing.Description != description)
                throw new SaleConflictException(
                    "This cash confirmation identity already belongs to a different payment.");
            return sale;
        }
        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        var hasDepartment = coupon ? DepartmentCoupons.HasActive(sale) : DepartmentCash.HasActive(sale);
        if (!hasDepartment ||
            SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total != 0 ||
            sale.Header.Status != "Open" || sale.Header.Cash?.Received > 0 ||
            (sale.Header.Tenders?.Active.Count ?? 0) > 0)
            throw new InvalidOperationException(
                "Only balanced department adjustments without entered payments can be confirmed here.");
        // Only voided entries can exist here, since active ones were rejected above. They are
        // carried into a fresh ledger whose total is 0.
        var ledger = new TenderLedger(0, (sale.Header.Tenders?.Entries ?? Array.Empty<TenderEntry>())
            .Append(new TenderEntry(operationId, TenderKind.Cash, 0, now, description))
            .ToArray());
        return sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Status = "TenderSettled",
                Tenders = ledger,
                CompletedAt = now
            }
        };
    }

    /// <summary>
    /// Re-syncs the ledger total after line changes, using the dual-pricing settlement totals. A
    /// sale without a ledger is returned unchanged.
    /// </summary>
    public static SaleSnapshot ReconcileItems(SaleSnapshot sale)
    {
        var ledger = sale.Header.Tenders;
        if (ledger is null) return sale;
        EbtFoodPayments.ValidateCompleted(sale);
        ExternalWicPayments.ValidateCompleted(sale);
        var total = DualPricing.SettlementTotals(sale).Total;
        if (ledger.Received > 0)
        {
            // Example: a ledger of 30 with a new total of -5 throws. A new total of 0 is allowed
            // through this check.
            if (total != 0 && Math.Sign(total) != Math.Sign(ledger.SaleTotal))
                throw new InvalidOperationException("Cancel the entered payments before changing from a sale to a refund.");
            // Cash and Check may overpay on a sale because change is given, but other kinds may
            // not exceed the new total. Example: an active card entry of 25 with a total reduced
            // to 20 throws. On refunds, everything received is capped.
            if (ledger.Active.Where(x => x.Kind is not (TenderKind.Cash or TenderKind.Check))
                    .Sum(x => x.Amount) > Math.Abs(total) ||
                    ledger.SaleTotal < 0 && ledger.Received > Math.Abs(total))
                throw new InvalidOperationException("Cancel or reverse the affected tender before reducing this balance.");
        }
        // Unlike the other paths, this one leaves Revision unchanged and takes CompletedAt from
        // the system clock.
        ledger = ledger with { SaleTotal = total };
        return sale with
        {
            Header = sale.Header with
            {
                Tenders = ledger,
                Status = ledger.Received == 0 ? "Open"
                    : ledger.Remaining == 0 ? "TenderSettled" : "Tendering",
                CompletedAt = ledger.Received > 0 && ledger.Remaining == 0
                    ? DateTimeOffset.UtcNow : null
            }
        };
    }
}
