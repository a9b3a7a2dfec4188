/*
 * Turns scanner and scale settings, the product price and an optional keyed price into an
 * immutable WeightEntryPlan, whose AllowsPriceEntry then decides whether the cashier must key a
 * price.
 */
namespace OblaRo.Core;

/// <summary>Mutually exclusive price capture mode.</summary>
public enum WeightEntryMode { Manual, Scale, ScaleAskPrice }

/// <summary>Immutable weighed-line plan.</summary>
public sealed record WeightEntryPlan(WeightEntryMode Mode, decimal InitialPrice, decimal InitialWeight, bool AcceptCurrentWeight)
{
    /// <summary>True when the cashier must enter or edit the unit price before confirmation.</summary>
    public bool AllowsPriceEntry => Mode is WeightEntryMode.ScaleAskPrice || InitialPrice == 0;
}

/// <summary>Pure weight-entry mode planner.</summary>
public static class PosWeightEntry
{
    public static WeightEntryPlan Plan(int scannerMode, int scaleMode, bool askPrice, decimal productPrice, decimal currentWeight = 0m, decimal? enteredPrice = null)
    {
        if (productPrice < 0) throw new ArgumentOutOfRangeException(nameof(productPrice));
        // A null enteredPrice passes; otherwise it must be above 0, at most 99999.99, and
        // unchanged by Pos01Calculator.Numeric(price, 2).
        if (enteredPrice is <= 0m or > 99999.99m || enteredPrice is { } price && price != Pos01Calculator.Numeric(price, 2))
            throw new ArgumentOutOfRangeException(nameof(enteredPrice));

        // Falls back to Manual unless scannerMode is 1 or scaleMode is 1 or 2, with zero weight.
        if (scannerMode != 1 && scaleMode is not (1 or 2))
            return new(WeightEntryMode.Manual, enteredPrice ?? productPrice, 0m, false);

        // Weights outside (0, 999] become 0, so 1200 gives weight 0 and AcceptCurrentWeight false.
        decimal weight = currentWeight is > 0 and <= 999 ? currentWeight : 0m;
        return askPrice
            ? new(WeightEntryMode.ScaleAskPrice, enteredPrice ?? 0m, weight, false)
            : new(WeightEntryMode.Scale, productPrice, weight, weight > 0 && productPrice > 0);
    }
}
