/*
 * Computes loyalty earnings and reward redemption limits for a sale. It also keeps the
 * kitchen-note menu path built during menu navigation and decides whether a sale line's modifier
 * group may be edited. PosLoyalty reads the header's loyalty selection and active tenders, and
 * Calculate feeds ReceiptCredit. PosMenuNotes shares one generation counter across Navigate,
 * Capture, Accepted and Clear, so a completion clears only the press it captured.
 * PosModifierEditing sends every check through RequireRoot, which CanEdit turns into a boolean and
 * CurrentKeys runs before matching saved modifier rows against the catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Core;

public sealed record LoyaltyAccrual(
    int MemberId,
    decimal TaxInclusiveBase,
    decimal ExcludedBase,
    decimal ProductBonus,
    decimal Earned);

public static class PosLoyalty
{
    /// <summary>
    /// A negative Earned yields 0 credit rather than a deduction.
    /// </summary>
    public static decimal CashReceiptCredit(LoyaltyAccrual accrual) => Math.Max(0m, accrual.Earned);

    /// <summary>
    /// A null tender list counts as nothing redeemed, and only active tenders of Reward kind are
    /// summed.
    /// </summary>
    public static decimal Redeemed(SaleSnapshot sale) => sale.Header.Tenders?.Active
        .Where(x => x.Kind is TenderKind.Reward)
        .Sum(x => x.Amount) ?? 0m;

    /// <summary>
    /// Earning and redeeming exclude each other on one receipt: any active reward tender drops the
    /// credit to 0, even when Calculate would return an accrual.
    /// </summary>
    public static decimal ReceiptCredit(SaleSnapshot sale)
        => Redeemed(sale) > 0m ? 0m : Calculate(sale) is { } accrual ? CashReceiptCredit(accrual) : 0m;

    public static decimal Redeemable(SaleSnapshot sale)
    {
        // Only transaction type 1 with an observed balance can redeem anything.
        if (sale.Header.TransactionType is not 1 ||
            sale.Header.Loyalty?.ObservedBalance is not { } balance)
        {
            return 0m;
        }
        var due = DualPricing.Due(sale, TenderKind.Reward);
        // The cap is the smallest of the amount due, the unspent balance and 999999.99, never
        // below 0. For example, due 12.349, balance 20 and 5 already redeemed give min(12.349, 15)
        // = 12.349.
        var allowed = Math.Max(0m, Math.Min(999999.99m, Math.Min(due, balance - Redeemed(sale))));
        // Rounds down to whole cents, so 12.349 becomes 12.34 and the result never exceeds the
        // cap.
        return Math.Floor(allowed * 100m) / 100m;
    }

    public static void Validate(LoyaltySelection selection)
    {
        // A default CheckedAt means the check time was never set, and any failed rule throws here
        // rather than yielding a partial accrual.
        if (selection.Member.Id <= 0 ||
            string.IsNullOrWhiteSpace(selection.Member.Name) ||
            selection.Terms.EarningFactor < 0m ||
            selection.Terms.ExcludedDepartmentIds is null ||
            selection.CheckedAt == default)
        {
            throw new InvalidOperationException("The loyalty member or earning settings are invalid.");
        }
    }

    public static LoyaltyAccrual? Calculate(SaleSnapshot sale)
    {
        if (sale.Header.Loyalty is not { } loyalty) return null;
        Validate(loyalty);
        var excluded = loyalty.Terms.ExcludedDepartmentIds.ToHashSet();
        var taxInclusiveBase = 0m;
        var excludedBase = 0m;
        var productBonus = 0m;
        foreach (var line in sale.Lines)
        {
            if (DepartmentCash.IsMovement(line)) continue;
            // Every non-movement line adds its tax-inclusive amount. Only lines with Borrador 0 in
            // an excluded department add to the excluded base, and they add just Priceext, without
            // tax.
            taxInclusiveBase += line.Priceext + line.Taxvalue;
            productBonus += (decimal)line.Pointbonus * line.Cant;
            if (line.Borrador == 0 && excluded.Contains(line.Depart)) excludedBase += line.Priceext;
        }
        return new(
            loyalty.Member.Id,
            taxInclusiveBase,
            excludedBase,
            productBonus,
            Pos01Calculator.Numeric((taxInclusiveBase - excludedBase) * loyalty.Terms.EarningFactor + productBonus, 2));
    }
}

/// <summary>The canonical two-field POS01 kitchen-note memory. It is UI-free, ordered by
/// press generation, and only commits through an exact generation acknowledgement.</summary>
public sealed record PosMenuNote(string Text, long Generation);

public sealed class PosMenuNotes
{
    public string Text { get; private set; } = "";
    private long generation;

    private static string Append(string path, PosMenu? menu)
        => menu is not { PrintForKitchen: true } ? path : path + ">" + menu.Name.Trim();

    public void Navigate(PosMenu menu)
    {
        Text = Append(Text, menu);
        // The bump means any note captured before this navigation no longer matches.
        generation++;
    }

    public PosMenuNote Capture(PosMenu? leaf = null)
    {
        var text = Append(Text, leaf).Trim();
        // The note text keeps at most the first 25 characters and records the generation current
        // at capture.
        return new(text[..Math.Min(25, text.Length)], generation);
    }

    /// <summary>Clears exactly the captured press. A newer SHIFT or Submenu navigation has a
    /// newer generation and deliberately survives an in-flight leaf's completion.</summary>
    public void Accepted(PosMenuNote note)
    {
        // Example: a note captured at generation 3, then one navigation to 4, leaves the text
        // intact when that note is accepted.
        if (note.Generation == generation) Clear();
    }

    /// <summary>Unconditional, independent note reset.</summary>
    public void Clear()
    {
        Text = "";
        // Clearing also advances the generation, so a stale note accepted later cannot clear
        // anything.
        generation++;
    }
}

public static class PosModifierEditing
{
    public static Guid EditableRoot(SaleSnapshot sale, Guid selectedLineId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        if (selectedLineId == Guid.Empty) return Guid.Empty;
        // Only a line with Borrador 0 can be selected for editing.
        var line = sale.Lines.SingleOrDefault(x => x.LineId == selectedLineId && x.Borrador == 0);
        if (line is null || line.ModifierRootId == Guid.Empty) return Guid.Empty;
        return CanEdit(sale, line.ModifierRootId) ? line.ModifierRootId : Guid.Empty;
    }

    public static bool CanEdit(SaleSnapshot sale, Guid rootId)
    {
        try
        {
            RequireRoot(sale, rootId);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    public static bool CanChangeQuantity(SaleSnapshot sale, Guid rootId)
    {
        if (!CanEdit(sale, rootId)) return false;
        // Single cannot fail here, because RequireRoot inside CanEdit has just found exactly one
        // line with this id.
        var root = sale.Lines.Single(x => x.LineId == rootId);
        var quantity = Math.Abs(root.Cant);
        // A whole quantity from 1 to 99 in magnitude is required. Cant −3 passes, while 2.5 or 100
        // do not.
        return quantity >= 1m && quantity <= 99m && quantity == decimal.Truncate(quantity) &&
               !root.Splitprice.Contains('/');
    }

    /// <summary>Rebuilds the audited selection and verifies that each saved row still has the
    /// same product and parent relationship. Cancellation therefore returns the original keys;
    /// any catalog/line mismatch is a recoverable edit failure, never assumed equivalence.</summary>
    public static IReadOnlyList<string> CurrentKeys(
        SaleSnapshot sale,
        Guid rootId,
        PosModifierCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (RequireRoot(sale, rootId).Id != catalog.ProductId)
            throw new InvalidOperationException("These modifiers do not belong to this product.");
        var lines = sale.Lines.Where(x => x.Borrador == 0 && x.ModifierRootId == rootId && x.LineId != rootId).ToArray();
        // Each saved row needs a parent and an option key, and the keys must be unique.
        if (lines.Any(x => x.ModifierParentId == Guid.Empty || string.IsNullOrWhiteSpace(x.ModifierOptionKey)) ||
            lines.Select(x => x.ModifierOptionKey).Distinct(StringComparer.Ordinal).Count() != lines.Length)
            throw new InvalidOperationException("The saved modifier group is incomplete. Cancel and review this product.");
        var keys = Array.AsReadOnly(lines.Select(x => x.ModifierOptionKey).ToArray());
        var selection = new PosModifierSelection(catalog, keys);
        var options = new Dictionary<string, (PosModifierOption Option, string ParentKey)>(StringComparer.Ordinal);
        // Walks nested groups depth-first and records each option with its parent key, "" at the
        // top level. Add throws if a key repeats anywhere in the catalog.
        void Index(IReadOnlyList<PosModifierGroup> groups, string parent)
        {
            foreach (var option in groups.SelectMany(x => x.Options))
            {
                options.Add(option.Key, (option, parent));
                Index(option.Groups, option.Key);
            }
        }
        Index(selection.Catalog.Groups, "");
        var rows = lines.ToDictionary(x => x.LineId);
        foreach (var line in lines)
        {
            // A saved key that the catalog lacks throws from the indexer.
            var expected = options[line.ModifierOptionKey];
            // A row whose parent is neither the root nor another saved row gets null, which never
            // equals an indexed parent key.
            var parent = line.ModifierParentId == rootId ? "" :
                rows.TryGetValue(line.ModifierParentId, out var parentLine) ? parentLine.ModifierOptionKey : null;
            if (line.Id != expected.Option.ItemId || parent != expected.ParentKey)
                throw new InvalidOperationException("A saved modifier's product or parent has changed. Cancel and review this product's configuration.");
        }
        return selection.SelectedKeys;
    }

    internal static DetailLine RequireRoot(SaleSnapshot sale, Guid rootId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // The empty branch means every condition must hold: an open sale with no tenders, no cash
        // received, no pending or applied payments, and no order unless it is a restaurant order.
        if (sale.Header.Status == "Open" &&
            sale.Header.Tenders?.Active.Count is not > 0 &&
            sale.Header.Cash?.Received is not > 0m &&
            JalreraPayments.Pending(sale) is null &&
            EwicPayments.Pending(sale) is null &&
            sale.Header.EwicSale == 0 &&
            (sale.Header.Order is null || sale.Header.Restaurant is not null) &&
            sale.Header.LegacyOrder is null &&
            sale.Header.ReceiptOrigin is null &&
            !EwicPayments.HasApplied(sale) &&
            !ExternalWicPayments.HasApplied(sale) &&
            !EbtFoodPayments.HasApplied(sale))
        {
        }
        else
            throw new InvalidOperationException("Finish or cancel the current payment before changing modifiers.");
        var root = sale.Lines.SingleOrDefault(x => x.LineId == rootId) ??
            throw new InvalidOperationException("This product is no longer in the sale.");
        // The root must point to itself as root and have no parent. Its quantity must be nonzero
        // and at most 9999.9999 in magnitude, with Qty matching Cant in magnitude.
        if (rootId == Guid.Empty || root.Borrador != 0 || root.ModifierParentId != Guid.Empty ||
            root.ModifierRootId != rootId || root.Nosaver != 1 ||
            root.Deal != 0 || root.Deli != 0 || root.Cant == 0m ||
            Math.Abs(root.Cant) > 9999.9999m ||
            Math.Abs(root.Qty) != Math.Abs(root.Cant) ||
            DepartmentCash.IsMovement(root) || root.DepartmentCoupon)
            throw new InvalidOperationException("Select an active, individually configured product to edit its modifiers.");
        return root;
    }
}
