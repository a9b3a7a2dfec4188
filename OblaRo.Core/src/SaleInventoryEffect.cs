using System;

namespace OblaRo.Core;

/// <summary>
/// Represents the business meaning of local inventory SQL changes that will need a later cloud mutation contract.
/// </summary>
public sealed record SaleInventoryEffect(
    Guid LineId,
    int ItemId,
    decimal QuantityToSubtract)
{
    /// <summary>A component of a kit line: it takes part in stock locking but not in the balance update.</summary>
    public bool IsKitComponent { get; init; }
}
