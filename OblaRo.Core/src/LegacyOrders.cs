/*
 * Holds records for an unpaid saved order: its source metadata, a grid summary row, and the order
 * with its lines. Format renders a plain-text slip whose total comes from
 * Pos01Calculator.UnpaidTotals, plus a tip only when a kiosk snapshot is attached.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

/// <summary>Retained source metadata for a row in LAYAWAY/ORDEN.</summary>
public sealed record LegacyNamedOrderOrigin(string TargetId, string Name, int Number,
    DateOnly Date, string Time, string SourceHash, int Rows);

/// <summary>Metadata-only row for the left Saved orders grid.</summary>
public sealed record LegacyNamedOrderSummary(string Name, int Number, DateOnly Date,
    string Time, int Rows, decimal Total);

/// <summary>An unpaid named order, never a checkout/history transaction.</summary>
public sealed record LegacyNamedOrder(LegacyNamedOrderOrigin Origin,
    IReadOnlyList<DetailLine> Lines)
{
    /// <summary>Retained kiosk sale snapshot, used for its tip. Null for
    /// ordinary LAYAWAY/ORDEN rows.</summary>
    public SaleSnapshot? KioskSnapshot { get; init; }

    public string Format()
    {
        var text = new StringBuilder("SAVED ORDER · UNPAID\n");
        text.AppendLine(Origin.Name)
            .AppendLine("Order " + Origin.Number.ToString(CultureInfo.InvariantCulture));
        text.AppendLine(Origin.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
            + " " + Origin.Time);
        text.AppendLine(new('-', 42));
        foreach (var line in Lines)
        {
            text.AppendLine(ReceiptPaper.Plain(line.Descrip, false));
            // Quantity keeps up to four decimals, so 1.5 at 3.00 reads "1.5 x 3.00 = " and then
            // Priceext as stored.
            text.AppendLine(line.Cant.ToString("0.####", CultureInfo.InvariantCulture)
                + " x " + line.Price.ToString("0.00", CultureInfo.InvariantCulture)
                + " = " + line.Priceext.ToString("0.00", CultureInfo.InvariantCulture));
        }
        text.AppendLine(new('-', 42));
        // Rows without a kiosk snapshot have no tip, and a tip that is not positive prints no TIP
        // line.
        var tip = KioskSnapshot is null ? 0m : SaleTips.Amount(KioskSnapshot);
        if (tip > 0m) text.AppendLine("TIP " + tip.ToString("0.00",
            CultureInfo.InvariantCulture));
        // Lines totalling 12.50 with a 2.00 tip print "TOTAL 14.50".
        text.AppendLine("TOTAL " + (Pos01Calculator.UnpaidTotals(Lines).Total + tip)
            .ToString("0.00", CultureInfo.InvariantCulture));
        return text.ToString();
    }
}
