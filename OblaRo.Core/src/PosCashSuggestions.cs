/*
 * Builds the quick tendered-amount chips for a cash payment. ForBalance turns a positive balance
 * into four amounts: the balance rounded up to a whole unit, the next multiple of five above it,
 * and two larger round amounts from a lookup table, or +5 and +10 once past 200. ForCashPanel
 * calls it and appends one boundary chip above the largest amount; neither method keeps state.
 */
namespace OblaRo.Core;

/// <summary>
/// Quick-amount chips for the POS cash panel.
/// </summary>
public static class PosCashSuggestions
{
    /// <summary>
    /// Buttons shown in the cash panel: the suggestions from <see cref="ForBalance"/>,
    /// then a boundary amount above the largest suggestion (1, 5, 10, 20, 50, 100 or the next hundred).
    /// </summary>
    public static IReadOnlyList<decimal> ForCashPanel(decimal balance)
    {
        IReadOnlyList<decimal> suggestions = ForBalance(balance);
        // ForBalance always returns four amounts, so Max has values to compare; for balance 12.30
        // the list is 13, 15, 20, 50 and the maximum is 50.
        decimal maxSuggestion = suggestions.Max();

        // Arms are tried in order, so 50 skips the under-10 and under-50 arms and yields 100,
        // while 245 reaches the default, floor(2.45) + 1 = 3, giving 300, and an exact 200 also
        // gives 300.
        decimal boundaryButton = maxSuggestion switch
        {
            < 10m when maxSuggestion < 1m => 1m,
            < 10m when maxSuggestion < 5m => 5m,
            < 10m => 10m,
            < 50m when maxSuggestion < 20m => 20m,
            < 50m => 50m,
            < 100m => 100m,
            _ => (Math.Floor(maxSuggestion / 100m) + 1m) * 100m,
        };

        return [.. suggestions, boundaryButton];
    }

    /// <summary>
    /// Suggested tendered amounts for POS cash checkout.
    /// </summary>
    public static IReadOnlyList<decimal> ForBalance(decimal balance)
    {
        // A zero or negative balance gets fixed chips, which the panel extends with 50.
        if (balance <= 0m)
        {
            return [1m, 5m, 10m, 20m];
        }

        // Whole units only: 12.30 becomes 13 and 12.01 also becomes 13.
        decimal rounded = Math.Ceiling(balance);
        // Always a multiple of five strictly above rounded: 13 gives (2 + 1) * 5 = 15, and 15
        // gives 20.
        decimal lower = (Math.Floor(rounded / 5m) + 1m) * 5m;

        // (first, second)
        (decimal first, decimal second) = lower switch
        {
            5m => (10m, 20m),
            10m => (20m, 50m),
            15m => (20m, 50m),
            20m => (50m, 100m),
            25m => (30m, 40m),
            30m => (40m, 50m),
            35m => (40m, 50m),
            40m => (50m, 100m),
            45m => (50m, 60m),
            50m => (60m, 70m),
            55m => (60m, 70m),
            60m => (70m, 100m),
            65m => (70m, 80m),
            70m => (80m, 100m),
            75m => (80m, 90m),
            80m => (90m, 100m),
            85m => (90m, 100m),
            90m => (100m, 100m),
            95m => (100m, 100m),
            100m => (110m, 110m),
            105m => (110m, 120m),
            110m => (120m, 150m),
            115m => (120m, 150m),
            120m => (150m, 200m),
            125m => (130m, 140m),
            130m => (140m, 150m),
            135m => (140m, 150m),
            140m => (150m, 200m),
            145m => (150m, 160m),
            150m => (160m, 200m),
            155m => (160m, 200m),
            160m => (170m, 200m),
            165m => (170m, 200m),
            170m => (180m, 190m),
            175m => (180m, 190m),
            180m => (190m, 200m),
            185m => (190m, 200m),
            190m => (200m, 200m),
            195m => (200m, 210m),
            200m => (210m, 210m),
            _ => (lower + 5m, lower + 10m),
        };

        // For balance 233 the default arm gives 233, 235, 240, 245; some table rows repeat a
        // value, so 88 gives 88, 90, 100, 100.
        return [rounded, lower, first, second];
    }
}
