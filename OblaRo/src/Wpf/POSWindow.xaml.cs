/*
 * Layout helpers for split-check guest cards, plus a per-check store that reserves guest numbers 1
 * to 99 so one key never gets the same number twice until Retain drops that key or Clear empties
 * the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Wpf;

internal static class RestaurantSplitCardLayout
{
    /// <summary>
    /// Keeps the chosen card if still visible, else falls back to current, then the first card;
    /// null only when nothing is visible.
    /// </summary>
    internal static Guid? Selected(IReadOnlyList<Guid> visible, Guid? selected, Guid current) =>
        selected is Guid value && visible.Contains(value) ? value : visible.Contains(current) ? current : visible.Count > 0 ? visible[0] : null;

    /// <summary>
    /// A null or unlisted selection inserts at the front.
    /// </summary>
    internal static int NewCardIndex(IReadOnlyList<Guid> visible, Guid? selected)
    {
        for (int i = 0; i < visible.Count; i++)
            if (visible[i] == selected) return i + 1;

        return 0;
    }

    /// <summary>
    /// NaN or infinite distances never count as a tap.
    /// </summary>
    internal static bool BackgroundTap(bool interactiveChild, bool dragging, double distance) =>
        !interactiveChild && !dragging && double.IsFinite(distance) && distance < 7;

    /// <summary>
    /// Viewport 500 and scrollbar 20 give 476; the result never drops below 180.
    /// </summary>
    internal static double Height(double viewport, double scrollbar) =>
        double.IsFinite(viewport) && double.IsFinite(scrollbar) ? Math.Max(180, viewport - scrollbar - 4) : 180;
}

internal readonly record struct RestaurantSplitGuestKey(Guid Id, bool SavedOrder);

internal sealed class RestaurantSplitGuestDrafts
{
    private readonly Dictionary<RestaurantSplitGuestKey, HashSet<int>> _guests = new();

    internal static bool CanUseSnapshot(RestaurantSplitGuestKey expected, long expectedVersion, RestaurantSplitGuestKey actual, long actualVersion, bool isOpen) =>
        isOpen && expected.Id != Guid.Empty && expected == actual && expectedVersion == actualVersion;

    internal int? Reserve(RestaurantSplitGuestKey key, IEnumerable<int> occupied)
    {
        if (key.Id == Guid.Empty) throw new ArgumentException("A check identity is required.", nameof(key));
        if (!_guests.TryGetValue(key, out var guests)) _guests[key] = guests = new HashSet<int>();
        // Out-of-range numbers are ignored; with 1 and 2 occupied and 3 reserved earlier, the next
        // call returns 4.
        var used = occupied.Where(x => x is >= 1 and <= 99).ToHashSet();
        used.UnionWith(guests);
        for (int i = 1; i <= 99; i++)
            if (used.Add(i)) { guests.Add(i); return i; }
        return null;
    }

    internal IReadOnlyList<int> For(RestaurantSplitGuestKey key) =>
        _guests.TryGetValue(key, out var guests) ? guests.Order().ToArray() : Array.Empty<int>();

    internal void Retain(IEnumerable<RestaurantSplitGuestKey> current)
    {
        var keep = current.ToHashSet();
        foreach (var key in _guests.Keys.Where(x => !keep.Contains(x)).ToArray()) _guests.Remove(key);
    }

    internal void Clear() => _guests.Clear();
}
