/*
 * Supports extra requests for modifiers on a sale. It checks whether a catalog offers extras
 * anywhere in its nested groups, compares per-option count maps, and reads the prices already
 * stored on a sale's extra rows for one modifier root. It also lays those stored prices over
 * current ones and rejects counts above one whose quoted price no longer matches. RetainedPrices
 * feeds DisplayPrices, and its result can be passed to RequireQuotedPrices as the retained map.
 */
namespace OblaRo.Wpf;

using OblaRo.Core;

internal static class ModifierExtraRequests
{
    internal static bool Enabled(PosModifierCatalog catalog) => HasDescendant(catalog.Groups);

    /// <summary>
    /// A key missing from either map counts as 1, so {"a":1} equals null, but {"a":2} does not.
    /// </summary>
    internal static bool SameCounts(IReadOnlyDictionary<string, int>? left, IReadOnlyDictionary<string, int>? right) =>
        (left?.Keys ?? Array.Empty<string>()).Concat(right?.Keys ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
            .All(key => (left is not null && left.TryGetValue(key, out var a) ? a : 1) ==
                        (right is not null && right.TryGetValue(key, out var b) ? b : 1));

    internal static IReadOnlyDictionary<string, decimal> RetainedPrices(SaleSnapshot sale, Guid rootId)
    {
        var prices = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var line in sale.Lines.Where(line =>
                     line.Borrador == 0 && line.ModifierRootId == rootId && KioskModifierExtras.IsExtraRow(line)))
        {
            var key = PosModifierExtras.TryGetBaseOptionKey(sale, line.LineId);
            // Add throws if two rows give the same key. The sign is dropped, so -1.50 is kept as
            // 1.50.
            if (key is not null) prices.Add(key, Math.Abs(line.Price));
        }
        return prices;
    }

    internal static IReadOnlyDictionary<string, decimal> DisplayPrices(
        SaleSnapshot sale,
        Guid rootId,
        IReadOnlyDictionary<string, decimal> current)
    {
        var prices = new Dictionary<string, decimal>(current, StringComparer.Ordinal);
        // A retained price wins over the current price for the same key.
        foreach (var (key, price) in RetainedPrices(sale, rootId)) prices[key] = price;
        return prices;
    }

    internal static void RequireQuotedPrices(
        IReadOnlyDictionary<string, int> counts,
        IReadOnlyDictionary<string, decimal>? quoted,
        IReadOnlyDictionary<string, decimal> current,
        IReadOnlyDictionary<string, decimal>? retained = null)
    {
        // Counts of 1 or less never need a quoted price.
        foreach (var item in counts.Where(item => item.Value > 1))
        {
            if (retained?.ContainsKey(item.Key) == true) continue;
            // With quoted 2.00 and current 2.50 this throws, as it does when either map lacks the
            // key.
            if (quoted is null || !quoted.TryGetValue(item.Key, out var old) || !current.TryGetValue(item.Key, out var now) || old != now)
                throw new SaleConflictException("An extra price changed or is unavailable. Reopen the modifiers to review the current price.");
        }
    }

    /// <summary>
    /// Looks through option subgroups at every depth for a group with XtraAdons equal to 1.
    /// </summary>
    private static bool HasDescendant(IReadOnlyList<PosModifierGroup> groups) =>
        groups.Any(group => group.XtraAdons == 1 || group.Options.Any(option => HasDescendant(option.Groups)));
}
