/*
 * Applies catalog editor edits that reprice through markup: a markup edit reprices level 1, and a
 * unit-count edit keeps the level's old markup. A case cost or units-per-case edit derives the
 * unit cost before repricing. All other fields go to CatalogItemRules.ApplyEdit.
 */
namespace OblaRo.Core;

public static class CatalogItemEditorRules
{
    /// <summary>Removes special delimiters, compresses whitespace, then
    /// uppercases the catalog description.</summary>
    public static string Description(string value)
    {
        const string rejected = "\"'()[]{}`%^><,!~";
        var extracted = new string(value.Where(c => !rejected.Contains(c)).ToArray());
        return string.Join(' ', extracted.Split((char[])null!,
            StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>
    /// Cost of one presentation: COST times its unit count, with level 1 and counts below 1 treated
    /// as one unit; e.g. COST 2.50 and UNITSALE3 12 give 30.00.
    /// </summary>
    public static decimal UnitCost(CatalogItem item, int level) =>
        item.Number("COST") * (level == 1 ? 1m :
            Math.Max(1m, item.Number("UNITSALE" + level)));

    /// <summary>
    /// Percent markup rounded to four places with halves going up; e.g. cost 2.00 and price 3.00
    /// give 50.0000. Zero if either side is not positive.
    /// </summary>
    public static decimal Markup(CatalogItem item, int level)
    {
        var cost = UnitCost(item, level);
        var price = item.Number("PRICE" + level);
        return cost <= 0m || price <= 0m ? 0m :
            Math.Floor((price - cost) / cost * 100m * 10000m + 0.5m) / 10000m;
    }

    public static CatalogItem WithMarkup(CatalogItem item, int level,
        decimal markup, TaxRates taxes)
    {
        if (level is < 1 or > 5 || markup < -100m || markup > 999999.99m)
            throw new ArgumentException("Enter a valid mark-up percentage.");
        // The new pre-tax price is cost × (1 + markup/100), reduced to two places, then taxed by
        // Price.
        return CatalogItemRules.Price(item, level, Pos01Calculator.Numeric(
            UnitCost(item, level) * (1 + markup / 100m), 2), taxes);
    }

    public static CatalogItem Apply(CatalogItem original, CatalogItem next,
        string field, TaxRates taxes, decimal sectionMarkup)
    {
        next = CatalogItemRules.Normalize(next);
        if (field == "MARKUPDEF") return WithMarkup(next, 1, next.Number(field), taxes);
        // Only UNITSALE2..UNITSALE5 match. The markup comes from the original item, so the price
        // follows the new count; e.g. COST 2, PRICE2 18 at 6 units is 50%, and 12 units gives 36.
        if (field.StartsWith("UNITSALE", StringComparison.Ordinal) &&
            field.Length == 9 && field[^1] is >= '2' and <= '5')
            return WithMarkup(next, field[^1] - '0',
                Markup(original, field[^1] - '0'), taxes);
        if (field is "CASECOST" or "CASEQTY")
        {
            var qty = next.Number("CASEQTY");
            if (qty <= 0) throw new ArgumentException(
                "Enter units per case before entering case cost.");
            // A zero case cost leaves the item as normalized, without repricing.
            if (next.Number("CASECOST") <= 0m) return next;
            next = next.Set("COST", Pos01Calculator.Numeric(next.Number("CASECOST")
                / qty, 2).ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture));
            var markup = next.Number("MARKUPDEF") != 0 ? next.Number("MARKUPDEF")
                : sectionMarkup;
            if (markup != 0) next = WithMarkup(next, 1, markup, taxes);
            // Reprices all five levels so the with-tax prices match the new pre-tax ones.
            return CatalogItemRules.TaxFlagsChanged(next, taxes);
        }
        return CatalogItemRules.ApplyEdit(next, field, taxes, sectionMarkup);
    }
}
