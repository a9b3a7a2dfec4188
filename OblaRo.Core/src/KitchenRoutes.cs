namespace OblaRo.Core;

// An order has at most two kitchen tickets: the first carries the dish/food
// lines (kitchen flag) and prints at the station printer's PRINTERNET; the
// second carries the drinks/bar lines (bar flag) and prints at PRINTERAUX.
public static class KitchenRoutes
{
    /// <summary>
    /// The fixed order First then Second, the only two routes the other switches accept.
    /// </summary>
    public static IReadOnlyList<KitchenRoute> All { get; } = Array.AsReadOnly(new[]
    {
        KitchenRoute.First, KitchenRoute.Second
    });

    /// <summary>
    /// Each route maps to the station setting named in the type comment; any other route value
    /// throws.
    /// </summary>
    public static string StationField(KitchenRoute route) => route switch
    {
        KitchenRoute.First => "PRINTERNET",
        KitchenRoute.Second => "PRINTERAUX",
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };

    public static string Caption(KitchenRoute route) => route switch
    {
        KitchenRoute.First => "Kitchen 1",
        KitchenRoute.Second => "Kitchen 2",
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };

    public static ReceiptOutputChannel Channel(KitchenRoute route) => route switch
    {
        KitchenRoute.First => ReceiptOutputChannel.Kitchen,
        KitchenRoute.Second => ReceiptOutputChannel.KitchenSecond,
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };

    /// <summary>
    /// A line can have both flags and then prints on both tickets.
    /// </summary>
    public static bool Includes(DetailLine line, KitchenRoute route) => route switch
    {
        KitchenRoute.First => line.Kitchen == 1,
        KitchenRoute.Second => line.Bar == 1,
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };

    /// <summary>
    /// True if any active line belongs to either route, even when one route alone would print
    /// nothing.
    /// </summary>
    public static bool HasItems(SaleSnapshot sale) => sale.Lines.Any(x =>
        x.Borrador == 0 && (x.Kitchen == 1 || x.Bar == 1));

    /// <summary>
    /// Picks the caller's table name for this route; both names must be supplied.
    /// </summary>
    public static string JournalTable(KitchenRoute route, string first, string second) =>
        route switch { KitchenRoute.First => first, KitchenRoute.Second => second,
            _ => throw new ArgumentOutOfRangeException(nameof(route)) };
}
