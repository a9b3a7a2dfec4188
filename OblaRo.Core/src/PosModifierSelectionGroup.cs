/*
 * Picks the cart line numbers to highlight with a selected line: none for an unknown number, only
 * the line itself when Borrador is nonzero, and otherwise its whole modifier group.
 */
using System.Collections.Frozen;

namespace OblaRo.Core;

/// <summary>Finds the cart lines that belong to the same modifier group as the selected line.</summary>
public static class PosModifierSelectionGroup
{
    public static IReadOnlySet<int> Highlight(IReadOnlyList<DetailLine> lines, int? selectedNumber)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var selected = selectedNumber is null ? null : lines.FirstOrDefault(x => x.Noline == selectedNumber);
        if (selected is null) return FrozenSet<int>.Empty;
        if (selected.Borrador != 0) return new[] { selected.Noline }.ToFrozenSet();

        // The root is ModifierRootId, or the line's own LineId when that is empty; lines with
        // Borrador zero matching the root through either id join.
        var root = selected.ModifierRootId != Guid.Empty ? selected.ModifierRootId : selected.LineId;
        return lines.Where(x => x.LineId == selected.LineId && x.Noline == selected.Noline ||
                                root != Guid.Empty && x.Borrador == 0 && (x.LineId == root || x.ModifierRootId == root))
            .Select(x => x.Noline).ToFrozenSet();
    }
}
