namespace OblaRo.Core;

/// <summary>Validated restaurant table metadata.</summary>
public sealed record RestaurantTable(string Id, string AreaId, string Name, int Seats);

/// <summary>Visible table and check names for one optional restaurant order.</summary>
public sealed record RestaurantOrderInfo(string TableId, string TableName, string AreaId, string CheckName);

/// <summary>Values shown for one row of the restaurant checks list.</summary>
public sealed record RestaurantCheckSummary(NamedOrderLink Order, RestaurantOrderInfo Restaurant,
    decimal Total, int ItemCount, DateTimeOffset UpdatedAt);

/// <summary>Normalises local restaurant metadata without affecting sale totals or kitchen flow rows.</summary>
public static class RestaurantRules
{
    /// <summary>Trims required names and rejects empty names, names over 40 characters or names with control characters.</summary>
    public static string Name(string value, string kind)
    {
        var clean = value.Trim();
        // Length is checked after trimming, so a name of only spaces is rejected, and padding does
        // not count toward the 40 characters.
        if (clean.Length is < 1 or > 40 || clean.Any(char.IsControl))
        {
            throw new ArgumentException($"Enter a {kind} name from 1 to 40 characters.");
        }
        return clean;
    }

    /// <summary>Builds an always-present lookup name for an unnamed local order.</summary>
    public static string InternalOrderName(Guid id)
        => "R" + id.ToString("N")[..19].ToUpperInvariant();

    /// <summary>Throws unless metadata may change: order open and no payment/fiscal workflow has started.
    /// Pending WIC/EBT, history and stored-value issue/settlement all stay protected.</summary>
    public static void RequireEditable(SaleSnapshot sale) => RequireWorkflow(sale, allowCancelledPayments: false);

    /// <summary>Throws unless the check may be held: it is open and every payment attempt on it has been
    /// voided, declined or cancelled without an approved amount.</summary>
    public static void RequireHoldable(SaleSnapshot sale) => RequireWorkflow(sale, allowCancelledPayments: true);

    private static void RequireWorkflow(SaleSnapshot sale, bool allowCancelledPayments)
    {
        NamedOrderRules.RequireSale(sale, needsItems: false, allowCancelledPayments);
        var header = sale.Header;
        // With cancelled payments allowed, any recorded payment field alone is not enough to
        // block; the detailed per-attempt check decides instead.
        var blocked = !allowCancelledPayments
            ? header.Cash?.Entries.Count > 0 || header.Tenders?.Entries.Count > 0 || header.JalreraPayments?.Count > 0 ||
              header.EwicPayments?.Count > 0 || header.ExternalWic is not null || header.EbtFood is not null || header.StoreCredit is not null
            : !PaymentsClearedForHold(sale);
        if (blocked || header.ReceiptOrigin is not null || header.ReturnReceipt is not null ||
            header.CompletedAt is not null || header.KioskOrder || header.KioskDailyNumber is not null ||
            header.CreditSettlement)
        {
            throw new InvalidOperationException("Finish or cancel the payment workflow before changing this restaurant check.");
        }
    }
    internal static bool PaymentsClearedForHold(SaleSnapshot sale)
    {
        var header = sale.Header;
        // Any unvoided cash or tender entry, started WIC/EBT or stored-value issue, or APL line
        // value keeps the check from being held.
        if (header.Status != "Open" || header.CompletedAt is not null || (header.Cash?.Entries.Any(x => x.VoidedAt is null) ?? false) ||
            (header.Tenders?.Entries.Any(x => x.VoidedAt is null) ?? false) ||
            header.ExternalWic is not null || header.EbtFood is not null || header.StoreCredit?.Issue == true ||
            header.EwicSale != 0 || sale.Lines.Any(x => x.Aplcant != 0 || x.Aplvalue != 0)) return false;
        foreach (var payment in header.JalreraPayments ?? [])
        {
            if (payment.State == JalreraPaymentState.Applied)
            {
                // An applied capture is acceptable only when a matching void is recorded, and its
                // approval must still validate; ValidateApproval may throw rather than return
                // false.
                if (!JalreraPaymentVoids.IsVoided(sale, payment.Id)) return false;
                // Keep verifying applied captures so a corrupted record cannot be erased.
                if (payment.Response is null) return false;
                JalreraPayments.ValidateApproval(payment, payment.Response);
            }
            else if (payment.State is not (JalreraPaymentState.Declined or JalreraPaymentState.Cancelled or JalreraPaymentState.Voided) ||
                     payment.Response is not { ApprovedAmount: 0m, State: JalreraPaymentState.Declined or JalreraPaymentState.Cancelled or JalreraPaymentState.Voided }) return false;
        }
        // A recorded void must have reached a terminal state; an unknown pending void
        // cannot be safely discarded.
        foreach (var void_ in header.JalreraVoids ?? [])
        {
            if (void_.State == JalreraVoidState.Applied)
            {
                if (!JalreraPaymentVoids.IsVoided(sale, void_.OriginalPaymentId)) return false;
            }
            else if (void_.State is not (JalreraVoidState.Declined or JalreraVoidState.Cancelled or JalreraVoidState.Approved)) return false;
        }
        // No eWIC payments at all counts as cleared.
        return header.EwicPayments?.All(x => (x.State is EwicPaymentState.Declined or EwicPaymentState.Cancelled or EwicPaymentState.NotRequired) &&
            (x.Response is null || x.Response.Payment.ApprovedAmount == 0m)) ?? true;
    }

    /// <summary>Allows move/copy only before a check has money, rewards, kitchen/return history or a finance marker.</summary>
    public static void RequireSplittable(SaleSnapshot sale)
    {
        // The editable rules come first, so any started payment workflow is rejected before the
        // split-specific checks.
        RequireEditable(sale);
        if (sale.Header.RestaurantSplit is not null)
            throw new InvalidOperationException("Clear the unpaid payment tickets before moving items between checks.");
        if (sale.Header.Restaurant is null)
            throw new InvalidOperationException("Assign this check to a table first.");
        // Loyalty rewards, an order tip or retained kitchen item history also keep the check together.
        if (sale.Header.Loyalty is not null || sale.Header.OrderTip != 0 || (sale.Header.OrderKitchenLines?.Count ?? 0) > 0 ||
            sale.Lines.Any(x => x.Refund != 0 || x.Aplcant != 0 || x.Aplvalue != 0 || x.Aplnoline != 0 ||
                                x.Mixmatch != 0 || x.Deal != 0 || x.Bogo != 0 || x.Bogor != 0 || x.Splitprice.Contains('/')))
            throw new InvalidOperationException("This check has rewards, tips, kitchen history, return items or linked offers. Keep its items together.");
    }

    /// <summary>Returns the selected active line plus its related parent, child and modifier rows.</summary>
    public static IReadOnlySet<Guid> Group(SaleSnapshot sale, Guid lineId)
    {
        // Only an active line can start a move: a draft row (Borrador not 0) or a modifier removed
        // by an edit cannot be selected, and an empty id never matches.
        if (lineId == Guid.Empty || !sale.Lines.Any(x => x.LineId == lineId && x.Borrador == 0 && !x.ModifierRemovedByEdit))
            throw new InvalidOperationException("Select an active product in this check.");
        var ids = sale.Lines.Select(x => x.LineId).ToHashSet();
        var numbers = sale.Lines.Select(x => x.Noline).ToHashSet();
        // Reject corrupted or hand-crafted backups. Splitting one relationship "root"
        // would otherwise send modifiers, variants or options away without their product or
        // with missing descendants, creating an invalid check.
        if (ids.Count != sale.Lines.Count || numbers.Count != sale.Lines.Count || sale.Lines.Any(x =>
                x.Noline <= 0 || x.Nparent != 0 && !numbers.Contains(x.Nparent) ||
                x.ModifierRootId != Guid.Empty && !ids.Contains(x.ModifierRootId) ||
                x.ModifierParentId != Guid.Empty && !ids.Contains(x.ModifierParentId)))
            throw new InvalidOperationException("A saved product group is incomplete. Keep this check together and review its items.");
        // Closure runs until a pass adds nothing, so chains of any depth are collected both upward
        // (root, parent, Nparent) and downward (children and modifiers). The integrity check above
        // guarantees every referenced root, parent and Nparent exists, so Single cannot fail here.
        var group = new HashSet<Guid> { lineId };
        bool grew;
        do
        {
            grew = false;
            // Line numbers are rebuilt each pass because child rows link by Noline rather than by
            // LineId.
            var selectedNumbers = sale.Lines.Where(x => group.Contains(x.LineId)).Select(x => x.Noline).ToHashSet();
            foreach (var row in sale.Lines)
            {
                if (group.Contains(row.LineId))
                {
                    if (row.ModifierRootId != Guid.Empty) grew |= group.Add(row.ModifierRootId);
                    if (row.ModifierParentId != Guid.Empty) grew |= group.Add(row.ModifierParentId);
                    // Include the parent row of a selected child line.
                    if (row.Nparent != 0) grew |= group.Add(sale.Lines.Single(x => x.Noline == row.Nparent).LineId);
                }
                else if (group.Contains(row.ModifierRootId) || group.Contains(row.ModifierParentId) ||
                         row.Nparent != 0 && selectedNumbers.Contains(row.Nparent))
                    grew |= group.Add(row.LineId);
            }
        } while (grew);
        return group;
    }

    /// <summary>Rejects moves that would collapse two table-mode Guest-payment groups or split ordinary
    /// non-restaurant service/finance metadata. Such rows must remain on the same check.</summary>
    public static void RequireCompatible(SaleSnapshot source, SaleSnapshot target)
    {
        RequireSplittable(source);
        RequireSplittable(target);
        // Differing group ids, including one side without a group, reject the move; equal ids must
        // also share the same origin.
        if (source.Header.GuestPaymentGroup?.Id != target.Header.GuestPaymentGroup?.Id ||
            source.Header.GuestPaymentGroup is { } sourceGroup &&
            target.Header.GuestPaymentGroup is { } targetGroup &&
            !RestaurantGuestPaymentGroups.SameOrigin(sourceGroup, targetGroup))
            throw new InvalidOperationException("Keep separate Guest-payment groups on their own checks.");
        if (source.Header.Station != target.Header.Station ||
            source.Header.Taxes != target.Header.Taxes ||
            source.Header.ValueFeeC != target.Header.ValueFeeC ||
            // Rounded gratuity percentages are not additive: two lines can round independently while the
            // combined amount lands on another percentage bucket. Keep tipped checks together.
            !RestaurantGratuity.Compatible(source.Header, target.Header) ||
            source.Header.Service != target.Header.Service || source.Header.Customer != target.Header.Customer)
            throw new InvalidOperationException("The checks have different customer, service, price or tax settings. Keep them separate.");
    }

    /// <summary>Refuses split/join transforms whose aggregate cash or card total changes because tax/dual-price rows
    /// were rounded differently from the original combined check.</summary>
    public static void RequireConservedTotals(SaleSnapshot source, SaleSnapshot target,
        SaleSnapshot remaining, SaleSnapshot combined)
    {
        // Only sums are compared, so rows may shift between checks as long as the pair totals and
        // taxes match. With source 10.00 + target 5.00, the remaining and combined checks must
        // also total 15.00.
        bool Equal(SaleTotals a, SaleTotals b, SaleTotals c, SaleTotals d)
            => a.Total + b.Total == c.Total + d.Total && a.Tax + b.Tax == c.Tax + d.Tax;
        // Each check is quoted with its own fee setting. RequireCompatible already requires
        // ValueFeeC to be equal on source and target.
        var sourceQuote = DualPricing.Quote(source, source.Header.ValueFeeC);
        var targetQuote = DualPricing.Quote(target, target.Header.ValueFeeC);
        var remainingQuote = DualPricing.Quote(remaining, remaining.Header.ValueFeeC);
        var combinedQuote = DualPricing.Quote(combined, combined.Header.ValueFeeC);
        // Cash and card are compared separately because dual pricing can round each price side
        // differently.
        if (!Equal(sourceQuote.Cash, targetQuote.Cash, remainingQuote.Cash, combinedQuote.Cash) ||
            !Equal(sourceQuote.Credit, targetQuote.Credit, remainingQuote.Credit, combinedQuote.Credit))
            throw new InvalidOperationException(
                "Moving this group would change rounded tax or fee totals. Keep these items on the same check.");
    }
}

/// <summary>Restaurant catalog grouping, optionally tied to a department.</summary>
public sealed record RestaurantCatalogGroup(int Id, string Name, int DepartmentId = 0);
