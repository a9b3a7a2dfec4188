/*
 * Computes per-row tree-drawing data for the cart, keyed by Noline, from the LineId,
 * ModifierParentId and ModifierRootId links. Build indexes the rows and resolves each modifier's
 * ancestor chain to an earlier top-level root. It then links only chains whose rows follow that
 * root contiguously without returning to a branch already left. Parent, depth, last-sibling and
 * continuation flags come from linked rows; unresolved modifiers stay Detached, and rows with a
 * repeated Noline show as Plain. DisplayDescription strips the "> " prefix from modifier
 * descriptions.
 */
using System.Collections.ObjectModel;
using OblaRo.Core;

namespace OblaRo.App;

// Display-only layout for modifier rows in the cart. It is derived from
// DetailLine.LineId / ModifierParentId / ModifierRootId and never reads prices
// or changes a line.
internal sealed record CartModifierTreeInfo(
    bool Parent,
    bool Modifier,
    bool Linked,
    int Depth,
    bool LastSibling,
    IReadOnlyList<bool> AncestorContinuation,
    bool HasChildren)
{
    /// <summary>
    /// The entry for an ordinary row: no indent, no connectors and no children.
    /// </summary>
    internal static readonly CartModifierTreeInfo Plain =
        new(false, false, false, 0, true, [], false);

    // A modifier whose parent chain could not be resolved: indented one step, not linked.
    internal static readonly CartModifierTreeInfo Detached =
        new(false, true, false, 1, true, [], false);
}

internal static class CartModifierTree
{
    /// <summary>
    /// Only modifier rows lose a leading "&gt; "; a plain row keeps its text as is.
    /// </summary>
    internal static string DisplayDescription(DetailLine line)
    {
        return line.ModifierParentId != Guid.Empty && line.Descrip.StartsWith("> ", StringComparison.Ordinal)
            ? line.Descrip[2..]
            : line.Descrip;
    }

    // Every row gets an entry, plain rows included, keyed by Noline.
    internal static IReadOnlyDictionary<int, CartModifierTreeInfo> Build(IReadOnlyList<DetailLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var rowsByLineId = new Dictionary<Guid, int>();
        var ambiguousLineIds = new HashSet<Guid>();
        var malformedModifierRows = new HashSet<int>();
        var capHitRows = new HashSet<int>();
        var infos = new Dictionary<int, CartModifierTreeInfo>();

        // One pass: index rows by LineId, detect id collisions (two rows sharing a
        // LineId are ambiguous and resolve to neither), and note Noline collisions.
        for (var rowIndex = 0; rowIndex < lines.Count; rowIndex++)
        {
            var lineRow = lines[rowIndex];
            // capHitRows holds every Noline seen so far. A second row with the same Noline marks
            // that Noline malformed, and such rows end up Plain and never join a chain.
            if (!capHitRows.Add(lineRow.Noline))
            {
                malformedModifierRows.Add(lineRow.Noline);
            }

            if (lineRow.LineId != Guid.Empty && !rowsByLineId.TryAdd(lineRow.LineId, rowIndex))
            {
                ambiguousLineIds.Add(lineRow.LineId);
            }

            infos[lineRow.Noline] = lineRow.ModifierParentId == Guid.Empty ? CartModifierTreeInfo.Plain : CartModifierTreeInfo.Detached;
        }

        // Drop ambiguous ids only after the loop.
        foreach (var ambiguousLineId in ambiguousLineIds)
        {
            // Removing ids inside the loop would let a third row with the same LineId register
            // again, so removal waits until every row has been counted.
            rowsByLineId.Remove(ambiguousLineId);
        }

        // Phase 1: recover each modifier row's chain by walking ModifierParentId upward
        // until the row named by its ModifierRootId, which must be a plain row above it.
        const int ModifierChainMaxAncestors = 8; // defensive bound: pathological/malformed input

        // Per-row resolved chain, root-first without the root itself (last element = the row).
        // Null when no chain to a plain root was recovered.
        var chainByRowIndex = new int[lines.Count][];
        // Index of each resolved row's direct parent, or -1 when the row is unresolved.
        var directParentSelectionByRowIndex = new int[lines.Count];
        Array.Fill(directParentSelectionByRowIndex, -1);
        var indexPathByRowIndex = new int[lines.Count];
        Array.Fill(indexPathByRowIndex, -1);

        for (var rowIndex = 0; rowIndex < lines.Count; rowIndex++)
        {
            var lineRow = lines[rowIndex];
            // A row must own its LineId uniquely and name a root that lies earlier in the list.
            if (lineRow.ModifierParentId == Guid.Empty
                || lineRow.ModifierRootId == Guid.Empty
                || malformedModifierRows.Contains(lineRow.Noline)
                || !rowsByLineId.TryGetValue(lineRow.LineId, out var resolvedIndex)
                || resolvedIndex != rowIndex
                || !rowsByLineId.TryGetValue(lineRow.ModifierRootId, out var rootIndex)
                || rootIndex >= rowIndex)
            {
                continue;
            }

            // The root must be plain and either carry no root id or name itself.
            var isTopLevelRoot = lines[rootIndex].ModifierParentId == Guid.Empty
                && !malformedModifierRows.Contains(lines[rootIndex].Noline)
                && (lines[rootIndex].ModifierRootId == Guid.Empty
                    || lines[rootIndex].ModifierRootId == lines[rootIndex].LineId);

            if (!isTopLevelRoot)
            {
                continue;
            }

            var indexPath = new List<int>(ModifierChainMaxAncestors);
            var currentIndex = rowIndex;
            var directParentSelectionIndex = -1;
            while (indexPath.Count < ModifierChainMaxAncestors)
            {
                var candidate = lines[currentIndex];
                // Each upward step must stay on the same root id and point to an earlier row, so
                // the walk always moves up. A chain of more than eight modifier rows leaves the
                // row unresolved.
                if (candidate.ModifierRootId != lineRow.ModifierRootId
                    || malformedModifierRows.Contains(candidate.Noline)
                    || !rowsByLineId.TryGetValue(candidate.ModifierParentId, out var candidateParentIndex)
                    || candidateParentIndex >= currentIndex)
                {
                    break;
                }

                indexPath.Add(currentIndex);

                if (currentIndex == rowIndex)
                {
                    directParentSelectionIndex = candidateParentIndex;
                }

                if (candidateParentIndex == rootIndex)
                {
                    // Example: Burger 0, Cheese 1 under 0, Extra 2 under 1. For Extra the path
                    // grows to [2] and then [2,1], parent 0 is the root, and the stored chain is
                    // [1,2] with direct parent 1 and depth 2.
                    indexPath.Reverse();
                    indexPathByRowIndex[rowIndex] = rootIndex;
                    chainByRowIndex[rowIndex] = [.. indexPath];
                    directParentSelectionByRowIndex[rowIndex] = directParentSelectionIndex;
                    break;
                }
                var currentRow = lines[candidateParentIndex];
                // Reaching a plain row other than the root means the chain points into another
                // item, so the row stays unresolved.
                if (currentRow.ModifierParentId == Guid.Empty)
                {
                    break;
                }

                currentIndex = candidateParentIndex;
            }
        }

        // Phase 2: a resolved chain is linked only while its rows follow the current root
        // contiguously; once a branch is left its rows are closed and cannot be reopened.
        var linkedRows = new bool[lines.Count];
        var closedRows = new HashSet<int>();
        var openPath = Array.Empty<int>();
        var currentRootIndex = -1;
        for (var rowIndex = 0; rowIndex < lines.Count; rowIndex++)
        {
            // Each plain row starts a new group, and only the modifiers after it can link to it.
            if (lines[rowIndex].ModifierParentId == Guid.Empty)
            {
                currentRootIndex = rowIndex;
                openPath = [];
                closedRows.Clear();
                continue;
            }

            var chain = chainByRowIndex[rowIndex];
            var directParent = directParentSelectionByRowIndex[rowIndex];
            if (indexPathByRowIndex[rowIndex] != currentRootIndex
                || chain is null
                || chain.Any(closedRows.Contains)
                || (directParent != currentRootIndex && (directParent < 0 || !linkedRows[directParent])))
            {
                // One failing modifier ends linking for the rest of this group: with
                // currentRootIndex at -1, no later row passes the check until the next plain row.
                currentRootIndex = -1;
                openPath = [];
                closedRows.Clear();
                continue;
            }

            var sharedLength = 0;
            // openPath is the last linked row's chain, and the part not shared with this chain is
            // a branch being left, so it is closed. Example: rows 0 root, 1 A, 2 under A, 3 B, 4
            // under A; row 3 closes 1 and 2, so row 4's chain [1,4] is refused.
            while (sharedLength < chain.Length && sharedLength < openPath.Length && chain[sharedLength] == openPath[sharedLength])
            {
                sharedLength++;
            }

            for (var closedIndex = sharedLength; closedIndex < openPath.Length; closedIndex++)
            {
                closedRows.Add(openPath[closedIndex]);
            }

            openPath = chain;
            linkedRows[rowIndex] = true;
        }

        // The last linked row under each direct parent decides LastSibling and the continuation
        // flags, because a later row overwrites an earlier one here.
        var lastChildByParent = new Dictionary<int, int>();
        var rowsWithChildren = new HashSet<int>();
        for (var rowIndex = 0; rowIndex < lines.Count; rowIndex++)
        {
            if (linkedRows[rowIndex])
            {
                lastChildByParent[directParentSelectionByRowIndex[rowIndex]] = rowIndex;
                rowsWithChildren.Add(directParentSelectionByRowIndex[rowIndex]);
            }
        }

        for (var rowIndex = 0; rowIndex < lines.Count; rowIndex++)
        {
            var parentRow = lines[rowIndex];
            if (malformedModifierRows.Contains(parentRow.Noline))
            {
                // Rows with a repeated Noline share one key, so they fall back to Plain whatever
                // their links.
                infos[parentRow.Noline] = CartModifierTreeInfo.Plain;
                continue;
            }

            if (parentRow.ModifierParentId == Guid.Empty)
            {
                if (rowsWithChildren.Contains(rowIndex))
                {
                    infos[parentRow.Noline] = CartModifierTreeInfo.Plain with
                    {
                        Parent = true,
                        HasChildren = true
                    };
                }

                continue;
            }

            // A modifier row that is not linked keeps its Detached entry.
            if (!linkedRows[rowIndex])
            {
                continue;
            }

            var ancestors = chainByRowIndex[rowIndex];
            // Depth counts modifier levels: 1 for a direct child of the root.
            var depth = ancestors.Length;
            // One flag per ancestor level above the row: true when that ancestor has a later
            // linked sibling, so a connector keeps running past this row at that level.
            var ancestorContinuation = ancestors
                .Take(ancestors.Length - 1)
                .Select(ancestor => lastChildByParent[directParentSelectionByRowIndex[ancestor]] != ancestor)
                .ToArray();

            var isLastSibling = lastChildByParent[directParentSelectionByRowIndex[rowIndex]] == rowIndex;

            var hasChildren = rowsWithChildren.Contains(rowIndex);

            infos[parentRow.Noline] = new CartModifierTreeInfo(
                Parent: false,
                Modifier: true,
                Linked: true,
                Depth: depth,
                LastSibling: isLastSibling,
                AncestorContinuation: Array.AsReadOnly(ancestorContinuation),
                HasChildren: hasChildren);
        }

        return new ReadOnlyDictionary<int, CartModifierTreeInfo>(infos);
    }
}
