/*
 * Splits receipt detail rows into guest-and-department groups, ordered by guest then department.
 * Each group holds the original rows. A modifier row is keyed by its root item's department when
 * Resolved can trace it back to that root, and otherwise by its own guest and department.
 */
namespace OblaRo.Core;

public sealed record RestaurantReceiptGroup(int Guest, int Department, IReadOnlyList<DetailLine> Lines);

public static class RestaurantReceiptLayout
{
    public static IReadOnlyList<RestaurantReceiptGroup> Groups(IReadOnlyList<DetailLine> rows)
    {
        // Only ids that occur exactly once are indexed, so a duplicated or empty id can never
        // serve as a root or parent.
        var unique = rows
            .Where(x => x.LineId != Guid.Empty)
            .GroupBy(x => x.LineId)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single());
        // A modifier row is grouped with its root item only when it is on the
        // root's guest and its parent chain leads back to that root.
        DetailLine Resolved(DetailLine line)
        {
            if (line.ModifierParentId == Guid.Empty || line.ModifierRootId == Guid.Empty ||
                !unique.TryGetValue(line.ModifierRootId, out DetailLine? root) ||
                root.ModifierParentId != Guid.Empty || root.RestaurantGuest != line.RestaurantGuest) return line;
            var seen = new HashSet<Guid>();
            DetailLine current = line;
            // The seen set stops cycles, and a chain needing more than eight parent steps stays
            // with the modifier's own department.
            for (int depth = 0; depth < 8; depth++)
            {
                if (!seen.Add(current.LineId) ||
                    !unique.TryGetValue(current.ModifierParentId, out DetailLine? parent)) return line;
                if (parent.LineId == root.LineId) return root;
                // Every intermediate parent must name the same root; a chain that reaches a parent
                // belonging to another root is left unresolved.
                if (parent.ModifierRootId != root.LineId) return line;
                current = parent;
            }
            return line;
        }
        return rows.GroupBy(row => { var line = Resolved(row); return (Guest: line.RestaurantGuest, line.Depart); })
            .OrderBy(g => g.Key.Guest).ThenBy(g => g.Key.Depart)
            .Select(g => new RestaurantReceiptGroup(g.Key.Guest, g.Key.Depart, g.ToArray())).ToArray();
    }

    /// <summary>
    /// A blank or missing name falls back, so id 4 gives "Department 4" and id 0 gives "Other
    /// items".
    /// </summary>
    public static string Department(int id, IReadOnlyDictionary<int, string>? names) =>
        names != null && names.TryGetValue(id, out string? name) && !string.IsNullOrWhiteSpace(name)
        ? name : id == 0 ? "Other items" : $"Department {id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    public static string Guest(SaleSnapshot sale, int guest)
    {
        string fallback = guest == 0 ? "Host" : $"Guest {guest.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        return sale.Header.RestaurantGuestNames?.TryGetValue(guest, out string? name) == true && !string.IsNullOrWhiteSpace(name)
            ? $"{fallback} - {name}" : fallback;
    }
}
