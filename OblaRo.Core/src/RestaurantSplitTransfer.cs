namespace OblaRo.Core;

/// <summary>A selected guest check or line and where it is moved to.</summary>
public sealed record RestaurantSplitSelection(NamedOrderLink Check, Guid? LineId, int? Guest);
/// <summary>
/// The new table and guest are optional; they are null when the move does not set them.
/// </summary>
public sealed record RestaurantSplitDestination(
    bool Current, NamedOrderLink Check, RestaurantTable? NewTable, int? Guest = null, string? Name = null);
