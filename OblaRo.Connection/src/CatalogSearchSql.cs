using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// The WHERE predicate (over ITEMS aliased i), its parameters and the ORDER BY of a catalog
/// search. The query text is always a parameter; only fixed SQL is spliced.
/// </summary>
public sealed record CatalogSearchSql(string Predicate, IReadOnlyList<(string, object)> Parameters, string Order)
{
    /// <summary>
    /// Both barcode columns are trimmed before the compare, so padded stored codes still match. A
    /// package barcode in ITEMS_AUX finds its parent item.
    /// </summary>
    const string BarcodeMatch = "(TRIM(i.BARCODE)=@query OR EXISTS (SELECT 1 FROM ITEMS_AUX a WHERE a.ID=i.ID AND TRIM(a.BARCODE)=@query))";

    public static CatalogSearchSql Create(string query, PosProductSearchMode mode)
    {
        // A null query is searched as empty text. Barcode mode keeps the original case; only the
        // text modes upper-case it.
        var text = (query ?? "").Trim();
        return mode switch
        {
            PosProductSearchMode.Barcode => Barcode(text),
            PosProductSearchMode.StartingWith => new("UPPER(i.DESCRIP) STARTING WITH @query", [("query", text.ToUpperInvariant())], "i.DESCRIP,i.ID"),
            PosProductSearchMode.Reference => new("UPPER(i.REFERENCE) STARTING WITH @query", [("query", text.ToUpperInvariant())], "i.REFERENCE,i.ID"),
            PosProductSearchMode.Containing => new("(UPPER(i.DESCRIP) CONTAINING @query OR i.BARCODE CONTAINING @query)", [("query", text.ToUpperInvariant())], "i.DESCRIP,i.ID"),
            _ => throw new ArgumentException("The product search mode is invalid.")
        };
    }

    public static CatalogSearchSql Create(string query, CatalogItemSearch mode)
    {
        // Unlike the other overload, the text is upper-cased before any mode, so the barcode and
        // exact searches compare upper-case text too.
        var text = (query ?? "").Trim().ToUpperInvariant();
        return mode switch
        {
            CatalogItemSearch.Barcode => Barcode(text),
            CatalogItemSearch.DescriptionStartsWith => new("UPPER(i.DESCRIP) STARTING WITH @query", [("query", text)], "i.DESCRIP,i.ID"),
            CatalogItemSearch.ReferenceStartsWith => new("UPPER(i.REFERENCE) STARTING WITH @query", [("query", text)], "i.REFERENCE,i.ID"),
            CatalogItemSearch.Contains => new("(UPPER(i.DESCRIP) CONTAINING @query OR i.BARCODE CONTAINING @query)", [("query", text)], "i.DESCRIP,i.ID"),
            CatalogItemSearch.Exact => new("(TRIM(i.BARCODE)=@query OR UPPER(TRIM(i.DESCRIP))=@query)", [("query", text)], "i.DESCRIP,i.ID"),
            _ => throw new ArgumentException("The item search mode is invalid.")
        };
    }

    // A barcode search also accepts the item number when the text is a whole number.
    static CatalogSearchSql Barcode(string text) => int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id)
        ? new("(" + BarcodeMatch + " OR i.ID=@id)", [("query", text), ("id", id)], "i.BARCODE,i.ID")
        : new(BarcodeMatch, [("query", text)], "i.BARCODE,i.ID");
}
