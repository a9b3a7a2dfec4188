using System.Globalization;
using System.Linq;
using System.Collections.ObjectModel;

namespace OblaRo.Core;

/// <summary>
/// Presentation-independent contract for optional Restaurant Guest names.
/// Guest numbering remains the stable identity; names only make the Host and Guests easier to recognize.
/// </summary>
public static class RestaurantGuestNaming
{
    /// <summary>Maximum number of characters stored for a Guest label.</summary>
    public const int MaximumLength = 40;

    /// <summary>Strips leading and trailing white space, collapses internal runs, and rejects control characters.</summary>
    public static string Normalize(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The 4096 cap bounds the work done before splitting. Any control character, including tab
        // or newline, is rejected rather than folded into a space.
        if (value.Length > 4096 || value.Any(char.IsControl))
        {
            throw new ArgumentException("Enter a Guest name without control characters.");
        }

        string normalized = string.Join(
            " ",
            value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // The length is checked after collapsing, so a 60-character input with long white-space
        // runs can still pass.
        if (normalized.Length > MaximumLength)
        {
            throw new ArgumentException($"Enter a Guest name with up to 40 characters.");
        }
        return normalized;
    }

    /// <summary>Returns the stored Guest name or an empty string when that Guest has no optional label.</summary>
    public static string Name(SaleSnapshot sale, int guest) =>
        guest >= 0 && (sale.Header.RestaurantGuestNames?.TryGetValue(guest, out string name) ?? false)
            ? name
            : "";

    /// <summary>Formats a named Guest as <c>Guest 2 — Alex</c> and an unnamed Host as <c>Host</c>.</summary>
    public static string Display(SaleSnapshot sale, int guest)
    {
        string number = guest == 0
            ? "Host"
            : "Guest " + guest.ToString(CultureInfo.InvariantCulture);
        string label = Name(sale, guest);
        return string.IsNullOrEmpty(label) ? number : $"{number} — {label}";
    }

    /// <summary>Returns the next replacement dictionary. A blank value clears that Guest's label.</summary>
    public static IReadOnlyDictionary<int, string> WithName(
        SaleSnapshot sale,
        int guest,
        string value)
    {
        // Guest 0 is the Host. The range matches the keys that Validate accepts.
        if (guest < 0 || guest > 99)
        {
            throw new ArgumentException("Choose Host or a Guest from 1 to 99.");
        }
        // The stored dictionary is validated first, so damaged saved data surfaces as
        // InvalidDataException instead of being copied forward.
        Validate(sale.Header.RestaurantGuestNames);
        string normalized = Normalize(value);

        // A fresh sorted copy keeps the caller's dictionary untouched and orders the keys by guest
        // number.
        var updated = new SortedDictionary<int, string>();
        foreach (KeyValuePair<int, string> pair in sale.Header.RestaurantGuestNames ?? new Dictionary<int, string>())
        {
            updated.Add(pair.Key, pair.Value);
        }
        if (normalized.Length == 0)
        {
            updated.Remove(guest);
        }
        else
        {
            updated[guest] = normalized;
        }

        // An empty result becomes null, so a header with no labels and one whose labels were all
        // cleared look the same.
        return updated.Count == 0 ? null : new ReadOnlyDictionary<int, string>(updated);
    }

    /// <summary>Merges names into the fixed Original Check. Two conflicting non-empty labels are rejected.</summary>
    public static IReadOnlyDictionary<int, string> Merge(
        SaleSnapshot original,
        IEnumerable<SaleSnapshot> members)
    {
        var memberSales = members.ToArray();
        Validate(original.Header.RestaurantGuestNames);
        foreach (SaleSnapshot member in memberSales)
        {
            Validate(member.Header.RestaurantGuestNames);
        }

        var merged = new SortedDictionary<int, string>();
        // The union of every guest key across the original and the members covers a label that
        // exists on only one side.
        var guests = (original.Header.RestaurantGuestNames?.Keys ?? Array.Empty<int>())
            .Concat(memberSales.SelectMany(x => x.Header.RestaurantGuestNames?.Keys ?? Array.Empty<int>()))
            .Distinct()
            .Order();
        foreach (int guest in guests)
        {
            string prior = Name(original, guest);
            // Names equal to the original's are dropped, so only changes count. An empty string is
            // kept when it differs from the prior name, so a member lacking a label that the
            // original has counts as a distinct value.
            string[] nonEmpty = memberSales
                .Select(x => Name(x, guest))
                .Where(x => x != prior)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Two different changes conflict. For example, original "Alex" with members "Sam" and
            // "" throws, while members "Sam" and "Alex" resolve to "Sam".
            if (nonEmpty.Length > 1)
            {
                throw new InvalidOperationException(
                    $"Guest {guest.ToString(CultureInfo.InvariantCulture)} has conflicting names. Use the same name before combining the checks.");
            }
            string target = nonEmpty.Length == 1 ? nonEmpty[0] : prior;
            // An empty target means no label, so that guest is left out of the result.
            if (target.Length > 0)
            {
                merged.Add(guest, target);
            }
        }

        return merged.Count == 0 ? null : new ReadOnlyDictionary<int, string>(merged);
    }

    private static void Validate(IReadOnlyDictionary<int, string> names)
    {
        if (names == null)
        {
            return;
        }
        // Each stored value must already be normalized and non-empty. Because Normalize throws on
        // bad text, some invalid entries raise ArgumentException instead of InvalidDataException.
        if (names.Count > 100 || names.Any(x =>
                x.Key is < 0 or > 99 ||
                string.IsNullOrEmpty(x.Value) ||
                Normalize(x.Value) != x.Value))
        {
            throw new System.IO.InvalidDataException("The saved Guest names require review.");
        }
    }
}
