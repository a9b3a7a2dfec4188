/*
 * Updates a list of catalog item summaries in memory after an item save, so the list can be
 * refreshed without reloading. When the save is a plain field edit, the row whose Id matches the
 * saved item gets its display columns copied from the saved result. Any other kind of save returns
 * the input list unchanged.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal static class CatalogItemListRefresh
{
    internal static IReadOnlyList<CatalogItemSummary> Apply(
        IReadOnlyList<CatalogItemSummary> rows,
        CatalogItemSave saved)
    {
        CatalogItemChange change = saved.Change;
        // Only queued or completed plain field edits can be shown in these summary columns, so
        // every other case returns the original list object.
        if (!(saved.Queued || saved.Completed) || saved.Cancelled
            || change.Delete || change.Barcodes is not null || change.Inventory is not null
            || change.FamilyPrices is not null || change.Relations is not null) return rows;
        CatalogItem item = saved.Result;
        if (item.Id <= 0) return rows;
        // The result is a new array. Rows with other Ids are kept as they are, and the matching
        // row is copied with its fields replaced.
        return rows.Select(row => row.Id != item.Id ? row : row with
        {
            Barcode = item.Text("BARCODE"),
            Description = item.Text("DESCRIP"),
            Price = item.Number("PRICE1"),
            Department = (int)item.Number("DPTO"),
            Section = (int)item.Number("SECTION"),
            Reference = item.Text("REFERENCE"),
            CaseCost = item.Number("CASECOST"),
            Markup = item.Number("MARKUPDEF"),
            UnitCost = item.Number("COST"),
        }).ToArray();
    }
}
