/*
 * Builds plain-text kitchen tickets from a sale without printing them. Lines filters one route's
 * eligible detail lines, orders them by Noline and turns each into display text with an optional
 * divider. FormatPreview puts header lines above those lines, and FormatAllPreviews repeats it for
 * each route that has lines.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

/// <summary>Display projection of a DetailLine; priority partitions a kitchen batch.</summary>
public sealed record KitchenTicketLine(
    Guid LineId,
    string Text,
    string Notes,
    bool Modifier,
    bool DividerBefore);

/// <summary>Pure kitchen-ticket projection; it never writes or spools.</summary>
public static class KitchenTicket
{
    /// <summary>
    /// Swaps each control character, such as a newline or tab, for a space, so the length is
    /// unchanged and the text stays on one row.
    /// </summary>
    private static string Safe(string value) =>
        new(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());

    /// <summary>Previews every kitchen route that has eligible lines,
    /// each headed by its route caption.</summary>
    public static string FormatAllPreviews(SaleSnapshot sale) =>
        string.Join("\n\n", KitchenRoutes.All
            .Where(route => Lines(sale, route).Count > 0)
            .Select(route => KitchenRoutes.Caption(route).ToUpperInvariant()
                + "\n" + FormatPreview(sale, route)));

    /// <summary>Eligible = flag ∧ Borrador=0 (matching legacy); Noline stable order;
    /// first line of a continued batch marked.</summary>
    public static IReadOnlyList<KitchenTicketLine> Lines(SaleSnapshot sale,
            KitchenRoute route = KitchenRoute.First)
    {
        var lines = new List<KitchenTicketLine>();
        // Set at a priority-1 line and cleared at the next priority-0 line, which gets the
        // divider; priorities 1,1,0,0 mark only the third line.
        var nextPriority = false;
        KitchenRoutes.Caption(route);
        foreach (var line in sale.Lines
            .Where(x => KitchenRoutes.Includes(x, route) && x.Borrador == 0)
            .OrderBy(x => x.Noline))
        {
            if (line.Priority == 1) nextPriority = true;
            var divider = nextPriority && line.Priority == 0;
            if (divider) nextPriority = false;
            // A modifier's description starts with '>' after trimming; it gets no guest prefix and
            // its own quantity rule.
            var modifier = line.Descrip.Trim().StartsWith('>');
            // Cuts to 36 characters before trimming, then drops every '>' in what remains.
            var text = Safe(line.Descrip[..Math.Min(36, line.Descrip.Length)].Trim()
                .Replace(">", ""));
            var qty = Pos01Calculator.Numeric(line.Qty, 0)
                .ToString("0", CultureInfo.InvariantCulture);
            // In restaurant sales, guest 0 reads "HOST: " and guest 3 reads "G3: ".
            if (sale.Header.Restaurant is not null && !modifier)
                text = (line.RestaurantGuest == 0 ? "HOST: " : "G" + line.RestaurantGuest.ToString(CultureInfo.InvariantCulture) + ": ") + text;
            // Modifiers hide a quantity of exactly 1 and otherwise read "2 text"; other lines hide
            // negative quantities, so qty 2, guest 3, "Burger" gives "2-G3: Burger".
            var display = modifier
                ? (line.Qty == 1m ? "" : qty + " ") + text
                : (line.Qty < 0m ? "" : qty + "-") + text;
            // Notes come from Cparent, trimmed and upper-cased.
            lines.Add(new(line.LineId, display, Safe(line.Cparent.Trim().ToUpperInvariant()), modifier, divider));
        }
        return lines.AsReadOnly();
    }

    /// <summary>
    /// Header lines appear only when their header value is set, then a 42-character rule and the
    /// lines.
    /// </summary>
    public static string FormatPreview(SaleSnapshot sale,
            KitchenRoute route = KitchenRoute.First)
    {
        var lines = Lines(sale, route);
        var text = new StringBuilder("KITCHEN PREVIEW · NOT SENT TO A PRINTER\n");
        // The unpaid warning shows only for kiosk orders still Open or Tendering.
        if (sale.Header.KioskOrder
            && sale.Header.Status is "Open" or "Tendering")
            text.AppendLine("UNPAID - PAY AT REGISTER");
        if (sale.Header.Service != SaleService.Counter)
            text.AppendLine(SaleServices.Caption(sale.Header.Service));
        if (sale.Header.LegacyOrder is { } saved)
            text.AppendLine(saved.Name);
        if (sale.Header.Restaurant is { } place)
            text.AppendLine("TABLE: " + Safe(place.TableName))
                .AppendLine("CHECK: " + Safe(place.CheckName));
        if (sale.Header.KioskDailyNumber is { } number)
            text.AppendLine("PICKUP NUMBER: " + number.Display);
        if (sale.Header.KioskOrderName is { Length: > 0 } guestName)
            text.AppendLine("NAME: " + guestName);
        // The created time is shown in local time as month/day/year with a 12-hour clock.
        if (sale.Header.Order is { } reference)
            text.AppendLine(reference.Reference).AppendLine(reference.Name)
                .AppendLine("Created " + reference.CreatedAt.ToLocalTime()
                    .ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture));
        text.AppendLine(new('─', 42));
        // A route with no lines still gets its banner and header.
        if (lines.Count == 0) text.AppendLine("No items marked for the kitchen.");
        foreach (var line in lines)
        {
            // A 24-character '=' rule marks where ordinary lines resume after priority lines.
            if (line.DividerBefore) text.AppendLine(new('=', 24));
            text.AppendLine(line.Text);
            if (line.Notes.Length > 0) text.AppendLine(line.Notes);
        }
        return text.ToString();
    }
}
