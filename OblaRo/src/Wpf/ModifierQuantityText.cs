/*
 * Appends a " ×quantity" suffix to a modifier line's display text when that line belongs to a root
 * that the sale shows to have an extra. Which roots qualify is worked out once per sale snapshot
 * by indexing its lines by id and checking each line's extra-base link against its parent and
 * root. The result is cached against the snapshot instance.
 */
using OblaRo.Core;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;

namespace OblaRo.Wpf;

internal static class ModifierQuantityText
{
    /// <summary>
    /// Weak keys let a projection live only as long as its snapshot; the first call for a snapshot
    /// builds it and later calls reuse it.
    /// </summary>
    private static readonly ConditionalWeakTable<SaleSnapshot, Projection> Projections = new();

    internal static string Description(DetailLine line, SaleSnapshot? sale)
    {
        string text = OblaRo.App.CartModifierTree.DisplayDescription(line);
        // Only live modifier lines with both a parent and a root get the suffix; a quantity of 2.5
        // prints "×2.5" and 3 prints "×3", always with a dot separator.
        return sale is not null && line.ModifierParentId != Guid.Empty
            && line.ModifierRootId != Guid.Empty && !line.ModifierRemovedByEdit
            && Projections.GetValue(sale, Build).ExtraRoots.Contains(line.ModifierRootId)
            ? text + " ×" + line.Cant.ToString("0.####", CultureInfo.InvariantCulture)
            : text;
    }
    private static Projection Build(SaleSnapshot sale)
    {
        var rows = new Dictionary<Guid, DetailLine>();
        var ambiguous = new HashSet<Guid>();
        // Lines whose id appears twice are dropped entirely, so neither copy can serve as parent
        // or root.
        foreach (var row in sale.Lines.Where(row => !row.ModifierRemovedByEdit
            && row.LineId != Guid.Empty))
            if (!rows.TryAdd(row.LineId, row)) ambiguous.Add(row.LineId);
        foreach (var id in ambiguous)
            rows.Remove(id);
        var extraRoots = new HashSet<Guid>();
        Guid baseId = Guid.Empty;
        foreach (var row in rows.Values)
        {
            // A root counts only when the extra points at its own parent, that parent is itself a
            // modifier under the same root, and the root line has no parent and is its own root.
            if (!KioskModifierExtras.TryGetExtraBaseLineId(row, out baseId)
                || row.ModifierParentId != baseId || row.ModifierRootId == Guid.Empty
                || !rows.TryGetValue(baseId, out var parent)
                || parent.ModifierParentId == Guid.Empty
                || parent.ModifierRootId != row.ModifierRootId
                || !rows.TryGetValue(row.ModifierRootId, out var root)
                || root.ModifierParentId != Guid.Empty || root.ModifierRootId != root.LineId)
                continue;
            extraRoots.Add(root.LineId);
        }
        return new Projection(extraRoots);
    }
    private sealed record Projection(HashSet<Guid> ExtraRoots);
}
