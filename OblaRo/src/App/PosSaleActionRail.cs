using Microsoft.Maui.Controls;

namespace OblaRo.App;

/// <summary>
/// The column of sale shortcuts beside the cart: one row per button, stacked top to bottom.
/// </summary>
internal static class PosSaleActionRail
{
    internal static double Gap(double factor, bool compact) => compact ? 5 : Math.Clamp(6 * factor, 5, 8);

    internal static double WidthForHeight(double factor, bool compact, double height, int count)
    {
        // With no usable height or count, a fixed width is returned instead of dividing by zero.
        if (height <= 0 || count <= 0)
            return compact ? 64 : Math.Clamp(100 * factor, 100, 144);
        // Each slot gets an equal share of the height once the gaps between them are taken away:
        // 700 tall, 7 slots, gap 6 gives (700 − 36) / 7 ≈ 94.9.
        var natural = Math.Max(0, (height - Gap(factor, compact) * (count - 1)) / count);
        return compact
            ? Math.Min(64, natural)
            : Math.Clamp(natural, Math.Clamp(100 * factor, 100, 120), Math.Max(120, 160 * factor));
    }

    internal static Grid Create(double factor, IReadOnlyList<View> buttons) =>
        Create(factor, false, [.. buttons]);

    internal static Grid Create(double factor, bool compactTools, params View[] buttons)
    {
        // In compact mode the rail holds fixed square buttons packed at the top. Otherwise its
        // rows share the height equally.
        var rail = new Grid
        {
            RowSpacing = Gap(factor, compactTools),
            VerticalOptions = compactTools ? LayoutOptions.Start : LayoutOptions.Fill,
        };
        var side = WidthForHeight(factor, compactTools, 0, buttons.Length);
        for (var row = 0; row < buttons.Length; row++)
        {
            rail.RowDefinitions.Add(compactTools ? new RowDefinition(side) : new RowDefinition(GridLength.Star));
            rail.Add(buttons[row], 0, row);
        }
        return rail;
    }
}
