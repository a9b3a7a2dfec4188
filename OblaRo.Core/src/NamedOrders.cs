/*
 * Describes saved named orders and the rules for saving, extending and reopening them. RequireSale
 * admits only open, unpaid sales with no department adjustments and no legacy order. Append merges
 * a new sale's non-draft lines into a saved order. Recall moves all lines of a saved order into
 * the current sale. Both renumber the incoming lines after the highest existing Noline and remap
 * parent links. Both stop with SaleConflictException when a LineId is already present.
 */
using System.Text.Json;

namespace OblaRo.Core;

public sealed record NamedOrderLink(Guid Id, string Name, DateTimeOffset CreatedAt, long Version)
{
    /// <summary>
    /// "ORDER-" plus 32 uppercase hex digits makes the 38 characters that TryReference expects.
    /// </summary>
    public string Reference => "ORDER-" + Id.ToString("N").ToUpperInvariant();
}

public sealed record NamedOrderSummary(NamedOrderLink Order, int Station, int Cashier,
    DateTimeOffset UpdatedAt, int ItemCount, decimal ItemTotal, decimal Balance);

public sealed record NamedOrderResult(NamedOrderSummary Order, SaleSnapshot Current);

public static class NamedOrderRules
{
    public static bool TryReference(string value, out Guid id)
    {
        id = Guid.Empty;
        var v = value.Trim();
        // The prefix match ignores case, and the empty Guid is rejected even when it is well
        // formed.
        return v.Length == 38 && v.StartsWith("ORDER-", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParseExact(v[6..], "N", out id) && id != Guid.Empty;
    }

    public static string Name(string value)
    {
        var v = value.Trim().ToUpperInvariant();
        // Length is checked after trimming, so a name made only of spaces fails.
        if (v.Length is < 1 or > 20 || v.Any(char.IsControl))
            throw new ArgumentException("Enter an order name from 1 to 20 characters.");
        return v;
    }

    public static void RequireSale(SaleSnapshot sale, bool needsItems, bool allowResolvedRestaurantPayments = false)
    {
        if (sale.Lines.Any(x => DepartmentCash.IsMovement(x) || x.DepartmentCoupon))
            throw new InvalidOperationException("Department adjustments must be completed at the counter before saving an order.");
        if (sale.Header.LegacyOrder is not null)
            throw new InvalidOperationException("Finish or release the original saved order before saving a different local order.");
        // Card VOID records block saving unless the caller allows it and the restaurant sale's
        // payments are cleared for hold by RestaurantRules.
        if (sale.Header.JalreraVoids is { Count: > 0 } && !(allowResolvedRestaurantPayments &&
            sale.Header.Restaurant is not null && RestaurantRules.PaymentsClearedForHold(sale)))
            throw new InvalidOperationException("Finish or cancel this sale before saving an order; its card VOID records belong to this sale.");
        if (sale.Header.Status != "Open" || sale.Header.TransactionType != 1 || sale.Header.EwicSale != 0 ||
            (sale.Header.Cash?.Received ?? 0m) != 0m || (sale.Header.Tenders?.Received ?? 0m) != 0m)
            throw new InvalidOperationException("Orders require an unpaid sale. Resolve any payment or return before continuing.");
        // At least one non-draft line is needed, and the unpaid total must be above zero.
        if (needsItems && (!sale.Lines.Any(x => x.Borrador == 0) || Pos01Calculator.UnpaidTotals(sale.Lines).Total <= 0))
            throw new InvalidOperationException("Add items with a positive balance before saving an order.");
    }

    /// <summary>
    /// ItemCount and ItemTotal count only lines with Borrador 0. Balance is the unpaid total with
    /// tips added.
    /// </summary>
    public static NamedOrderSummary Summary(SaleSnapshot sale, DateTimeOffset updated) =>
        new(sale.Header.Order ?? throw new InvalidDataException("The saved order has no identity."),
            sale.Header.Station, sale.Header.Cashier, updated,
            sale.Lines.Count(x => x.Borrador == 0), sale.Lines.Where(x => x.Borrador == 0).Sum(x => x.Priceext),
            SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(sale.Lines)).Total);

    public static SaleSnapshot Append(SaleSnapshot saved, SaleSnapshot additions)
    {
        // The saved order may have no items, but the additions must have some and must not carry
        // an order identity of their own.
        RequireSale(saved, false);
        RequireSale(additions, true);
        if (saved.Header.Order is null || additions.Header.Order is not null)
            throw new InvalidOperationException("Save the open order before adding items to a different order.");
        RequireCompatibleHeaders(saved, additions);
        var lines = saved.Lines.ToList();
        var number = lines.Select(x => x.Noline).DefaultIfEmpty(0).Max();
        var ids = lines.Select(x => x.LineId).ToHashSet();
        var imported = additions.Lines.Where(x => x.Borrador == 0).ToArray();
        var map = imported.ToDictionary(x => x.Noline, _ => checked(++number));
        foreach (var line in imported)
        {
            // A throw here leaves the inputs unchanged, because only the local copy of the lines
            // has been modified.
            if (!ids.Add(line.LineId)) throw new SaleConflictException("These items already belong to the order.");
            lines.Add(line with { Noline = map[line.Noline], Nparent = map.GetValueOrDefault(line.Nparent, line.Nparent) });
        }
        return saved with { Lines = lines.AsReadOnly() };
    }

    public static SaleSnapshot Recall(SaleSnapshot current, SaleSnapshot saved)
    {
        RequireSale(current, false);
        RequireSale(saved, false);
        if (saved.Header.Order is null || current.Header.Order is not null)
            throw new InvalidOperationException("Save or finish the open order before recovering another order.");
        if (current.Header.Station != saved.Header.Station)
            throw new InvalidOperationException("The order belongs to another station.");
        // An empty current sale takes the saved header without any comparison.
        if (current.Lines.Count > 0) RequireCompatibleHeaders(saved, current);
        var lines = current.Lines.ToList();
        var number = lines.Select(x => x.Noline).DefaultIfEmpty(0).Max();
        var ids = lines.Select(x => x.LineId).ToHashSet();
        // Unlike Append, draft lines are carried over as well.
        var map = saved.Lines.ToDictionary(x => x.Noline, _ => checked(++number));
        foreach (var line in saved.Lines)
        {
            if (!ids.Add(line.LineId)) throw new SaleConflictException("These order items are already in this sale.");
            lines.Add(line with { Noline = map[line.Noline], Nparent = map.GetValueOrDefault(line.Nparent, line.Nparent) });
        }
        // The result keeps the saved header's order identity and settings, takes the sale id,
        // station, cashier and creation time from the current sale, and raises the current
        // revision by one.
        return new SaleSnapshot(saved.Header with { SaleId = current.Header.SaleId, Station = current.Header.Station, Cashier = current.Header.Cashier,
            CreatedAt = current.Header.CreatedAt, Revision = checked(current.Header.Revision + 1) }, lines.AsReadOnly());
    }

    private static void RequireCompatibleHeaders(SaleSnapshot saved, SaleSnapshot other)
    {
        // Loyalty is compared by its JSON text; the other fields are compared with record or value
        // equality.
        if (saved.Header.Restaurant != other.Header.Restaurant || saved.Header.Taxes != other.Header.Taxes ||
            saved.Header.Customer != other.Header.Customer || saved.Header.Service != other.Header.Service ||
            JsonSerializer.Serialize(saved.Header.Loyalty) != JsonSerializer.Serialize(other.Header.Loyalty))
            throw new InvalidOperationException("The customer, service, rewards member or tax settings differ. Open this order first, then add the items.");
    }
}
