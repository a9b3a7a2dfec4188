/*
 * Checks and applies non-sale inventory adjustments to an item's stored balance. Validate checks
 * the adjustment's fields, allows theft and store use only as subtractions, and then checks both
 * the starting balance and the balance returned by After against the table's numeric limits. After
 * moves OnHand by the signed quantity. It also adds the quantity and its cost (quantity times the
 * item's COST number) to the totals for the adjustment's reason.
 */
namespace OblaRo.Core;

// Non-sale quantity/cost adjustments stored on the active item row.
public sealed record InventoryBalance(
    decimal OnHand,
    decimal TheftQuantity,
    decimal TheftCost,
    decimal StoreQuantity,
    decimal StoreCost,
    decimal GeneralQuantity,
    decimal GeneralCost);

public sealed record InventoryAdjustment(
    InventoryBalance Before,
    InventoryReason Reason,
    InventoryDirection Direction,
    decimal Quantity,
    DateTime At);

public static class InventoryAdjustmentRules
{
    public static void Validate(CatalogItem item, InventoryAdjustment change)
    {
        // At must already equal EmployeeClockRules.LocalSecond of itself, and Quantity must be
        // unchanged by two-decimal Numeric, so any extra precision is rejected rather than
        // silently changed.
        if (item.Id <= 0 || !Enum.IsDefined(change.Reason) || !Enum.IsDefined(change.Direction) ||
            change.Quantity <= 0 || change.Quantity > 99_999.99m ||
            change.Quantity != Pos01Calculator.Numeric(change.Quantity, 2) ||
            change.At == default || change.At != EmployeeClockRules.LocalSecond(change.At))
            throw new ArgumentException(
                "Choose an item, a valid adjustment and a positive quantity with up to two decimals.");
        if (change.Reason is InventoryReason.Theft or InventoryReason.StoreUse &&
            change.Direction != InventoryDirection.Subtract)
            throw new ArgumentException("Theft and store use subtract inventory.");
        ValidateBalance(change.Before);
        // The resulting balance is checked as well, because a valid change can still push a total
        // past the numeric limits.
        ValidateBalance(After(item, change));
    }

    public static void ValidateBalance(InventoryBalance balance)
    {
        decimal[] values =
        [
            balance.OnHand, balance.TheftQuantity, balance.TheftCost,
            balance.StoreQuantity, balance.StoreCost, balance.GeneralQuantity, balance.GeneralCost
        ];
        // Every figure, negative ones included, must fit within ±9,999,999,999.99 and have at most
        // two decimals.
        if (values.Any(x => Math.Abs(x) > 9_999_999_999.99m ||
                            x != Pos01Calculator.Numeric(x, 2)))
            throw new ArgumentException("The inventory balance exceeds the existing table's numeric limits.");
    }

    public static InventoryBalance After(CatalogItem item, InventoryAdjustment change)
    {
        decimal quantity = change.Quantity;
        decimal cost = Pos01Calculator.Numeric(quantity * item.Number("COST"), 2);
        int signedQuantity = change.Direction == InventoryDirection.Add ? 1 : -1;
        InventoryBalance value = change.Before with
        { OnHand = change.Before.OnHand + signedQuantity * quantity };
        // Theft and store totals always grow by the unsigned quantity and cost, while General
        // totals follow the direction. For example, a General subtract of 5 at cost 2.00 lowers
        // OnHand, GeneralQuantity and GeneralCost by 5, 5 and 10.00.
        return change.Reason switch
        {
            InventoryReason.Theft => value with
            { TheftQuantity = value.TheftQuantity + quantity, TheftCost = value.TheftCost + cost },
            InventoryReason.StoreUse => value with
            { StoreQuantity = value.StoreQuantity + quantity, StoreCost = value.StoreCost + cost },
            InventoryReason.General => value with
            {
                GeneralQuantity = value.GeneralQuantity + signedQuantity * quantity,
                GeneralCost = value.GeneralCost + signedQuantity * cost
            },
            _ => throw new ArgumentOutOfRangeException(nameof(change))
        };
    }

    /// <summary>
    /// Subtract maps to "ENT" and every other direction maps to "EXT".
    /// </summary>
    public static string AuditAction(InventoryDirection direction) =>
        direction == InventoryDirection.Subtract ? "ENT" : "EXT";
}
