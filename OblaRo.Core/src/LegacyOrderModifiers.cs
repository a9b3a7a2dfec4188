/*
 * Rebuilds modifier links from parent line numbers, but only when no row carries links yet. For
 * each usable child it follows the Nparent chain through earlier rows for up to eight steps until
 * it reaches a row that is its own parent. That row becomes the root and the first row reached
 * becomes the direct parent. Each root row is also marked with its own id as root.
 */
namespace OblaRo.Core;

/// <summary>
/// Adapts Galaxy's ordinary note-line links to the app's nested modifier model.
/// </summary>
public static class LegacyOrderModifiers
{
    /// <summary>
    /// Links each child row to its root item and its direct parent by following earlier
    /// parent line numbers. Rows that already carry modifier links are returned unchanged.
    /// </summary>
    public static IReadOnlyList<DetailLine> Restore(IReadOnlyList<DetailLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Returns the input unchanged when it is empty, has more than 10,000 rows, or any row
        // already has link data.
        if (lines.Count == 0 || lines.Count > 10_000
            || lines.Any(x => x.ModifierRootId != Guid.Empty || x.ModifierParentId != Guid.Empty || x.ModifierOptionKey is not null))
            return lines;
        // Line numbers and LineIds that appear more than once are left out of these lookups, so
        // rows carrying them are never usable.
        var numbers = lines.GroupBy(x => x.Noline).Where(x => x.Key > 0 && x.Count() == 1).ToDictionary(x => x.Key, x => x.Single());
        var identities = lines.GroupBy(x => x.LineId).Where(x => x.Key != Guid.Empty && x.Count() == 1).Select(x => x.Key).ToHashSet();
        bool Usable(DetailLine row) => row.Borrador == 0 && identities.Contains(row.LineId) && numbers.TryGetValue(row.Noline, out var current) && ReferenceEquals(row, current);
        var links = new Dictionary<Guid, (Guid Root, Guid Parent)>();
        var roots = new HashSet<Guid>();
        foreach (var child in lines.Where(Usable).Where(x => x.Nparent > 0 && x.Nparent != x.Noline))
        {
            var current = child;
            DetailLine? directNoteParent = null;
            for (int depth = 0; depth < 8; depth++)
            {
                // The walk stops when the parent is missing, unusable or not earlier, or when a
                // non-blank Parent text differs from the candidate's Barcode. For example, child 5
                // pointing to 3, which points to 1 (its own parent), gets root 1 and direct parent
                // 3.
                if (!numbers.TryGetValue(current.Nparent, out var candidate) || !Usable(candidate)
                    || candidate.Noline >= current.Noline
                    || (!string.IsNullOrWhiteSpace(current.Parent)
                        && !string.Equals(current.Parent.Trim(), candidate.Barcode.Trim(), StringComparison.Ordinal))) break;
                directNoteParent ??= candidate;
                if (candidate.Nparent == candidate.Noline)
                {
                    links.Add(child.LineId, (candidate.LineId, directNoteParent.LineId));
                    roots.Add(candidate.LineId);
                    break;
                }
                current = candidate;
            }
        }
        // With no links found, the same list instance is returned.
        if (links.Count == 0) return lines;
        return Array.AsReadOnly(lines.Select(line => links.TryGetValue(line.LineId, out var link)
            ? line with { ModifierRootId = link.Root, ModifierParentId = link.Parent }
            : roots.Contains(line.LineId) ? line with { ModifierRootId = line.LineId } : line).ToArray());
    }
}
