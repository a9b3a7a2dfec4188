/*
 * Reorders cart lines for display so that each modifier row follows the row it modifies. Group
 * drops committed-edit tombstones first. It links a modifier to its direct parent only when its
 * parent chain reaches its root row within eight jumps. It then walks the roots in input order and
 * adds children depth-first, with siblings ranked by catalog option order. The caller's list comes
 * back unchanged when nothing would move.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal static class CartDisplayOrder
{
    internal static IReadOnlyList<DetailLine> Group(
        IReadOnlyList<DetailLine> lines,
        IReadOnlyDictionary<int, PosModifierCatalog>? catalogs = null)
    {
        // Tombstones are modifier rows of a committed edit (Borrador 1) that the edit removed, and
        // they are never shown. The list is copied only when at least one tombstone exists.
        if (lines.Any(IsCommittedEditModifierTombstone))
        {
            lines = Array.AsReadOnly(lines
                .Where(line => !IsCommittedEditModifierTombstone(line))
                .ToArray());
        }

        if (!lines.Any(line => line.ModifierParentId != Guid.Empty))
            return lines;

        // A LineId shared by several rows cannot name one row, so it stays out of indexById and
        // any link through it fails.
        var ambiguousIds = lines
            .Select((line, index) => (Line: line, Index: index))
            .GroupBy(x => x.Line.LineId)
            .Where(group => group.Key != Guid.Empty && group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet();
        var indexById = lines
            .Select((line, index) => (line, index))
            .Where(item => item.line.LineId != Guid.Empty && !ambiguousIds.Contains(item.line.LineId))
            .ToDictionary(item => item.line.LineId, item => item.index);
        var parent = Enumerable.Repeat(-1, lines.Count).ToArray();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Linking needs the row's own LineId to be uniquely indexed and a top-level root row
            // carrying the same root id. Otherwise parent stays -1 and the row is placed like a
            // root.
            if (line.ModifierParentId == Guid.Empty || line.ModifierRootId == Guid.Empty ||
                !indexById.ContainsKey(line.LineId) ||
                !indexById.TryGetValue(line.ModifierRootId, out var rootIndex) ||
                lines[rootIndex].ModifierParentId != Guid.Empty ||
                lines[rootIndex].ModifierRootId != line.ModifierRootId)
                continue;

            // Modifier links form a chain; bound every jump so cyclic data cannot hang the UI.
            var current = i;
            var seen = new HashSet<int> { i };
            for (var step = 0; step < 8; step++)
            {
                if (lines[current].ModifierRootId != line.ModifierRootId ||
                    !indexById.TryGetValue(lines[current].ModifierParentId, out var next) ||
                    !seen.Add(next))
                    break;

                if (next == rootIndex)
                {
                    // Only the direct parent is stored, and the walk just proves that the chain
                    // ends at the root. Example: Extra→Cheese→Burger links Extra under Cheese.
                    parent[i] = indexById[line.ModifierParentId];
                    break;
                }

                current = next;
            }
        }

        var children = Enumerable.Range(0, lines.Count)
            .Where(i => parent[i] >= 0)
            .ToLookup(i => parent[i]);
        var result = new List<DetailLine>(lines.Count);
        var visited = new bool[lines.Count];

        void AddWithChildren(int index, IReadOnlyList<PosModifierGroup>? groups = null)
        {
            if (visited[index]) return;
            visited[index] = true;
            result.Add(lines[index]);
            var options = groups?.SelectMany(group => group.Options).ToArray() ?? [];
            // A child with exactly one matching option is ranked by that option's position across
            // the flattened groups, and that option's Groups order its own children. Other
            // children get int.MaxValue and, because OrderBy is stable, keep their input order
            // after the ranked ones.
            foreach (var child in children[index]
                .Select(child =>
                {
                    var line = lines[child];
                    var ranked = options
                        .Select((option, rank) => (Option: option, Rank: rank))
                        .Where(x => !string.IsNullOrEmpty(line.ModifierOptionKey)
                            ? x.Option.Key == line.ModifierOptionKey
                            : x.Option.ItemId == line.Id &&
                                string.Equals(x.Option.Code.Trim(), line.Barcode.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    return (Index: child, Rank: ranked.Length == 1 ? ranked[0].Rank : int.MaxValue,
                        Groups: ranked.Length == 1 ? ranked[0].Option.Groups : null);
                })
                .OrderBy(x => x.Rank))
                AddWithChildren(child.Index, child.Groups);
        }

        void AddCatalogRow(int index)
        {
            var line = lines[index];
            // Catalog order applies only to top-level rows whose catalog entry's ProductId matches
            // the line's Id.
            AddWithChildren(index,
                line.ModifierParentId == Guid.Empty && catalogs is not null &&
                    catalogs.TryGetValue(line.Id, out var catalog) && catalog.ProductId == line.Id
                    ? catalog.Groups
                    : null);
        }

        // Roots appear in input order; rows not reached from a root follow afterwards.
        for (var i = 0; i < lines.Count; i++)
            if (parent[i] < 0)
                AddCatalogRow(i);
        // Any row still unvisited is appended in input order, and the visited flags keep each row
        // from appearing twice.
        for (var i = 0; i < lines.Count; i++)
            AddWithChildren(i);

        if (result.SequenceEqual(lines)) return lines;
        return result.AsReadOnly();
    }

    internal static bool IsCommittedEditModifierTombstone(DetailLine line) =>
        line.Borrador == 1
        && line.ModifierParentId != Guid.Empty
        && line.ModifierRemovedByEdit;
}
