/*
 * Checks a catalog item's lookup fields. It reads a field as a positive integer id and reports
 * whether department/section or mix/price fields differ from a previous copy, which is always true
 * when there is no previous copy.
 */
using System.Globalization;

namespace OblaRo.Core;

public static class CatalogItemReferenceRules
{
    /// <summary>
    /// Null unless the text is a whole number from 1 to int.MaxValue: "12.0" gives 12, while
    /// "12.5", "-3" and "" give null.
    /// </summary>
    public static int? LookupId(CatalogItem item, string field) =>
        decimal.TryParse(item.Text(field),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var id) && id > 0 &&
            id <= int.MaxValue && id == decimal.Truncate(id) ? (int)id : null;
    public static bool Changed(CatalogItem item, CatalogItem? before,
        string field) => before is null || item.Text(field) != before.Text(field);
    public static bool CheckSection(CatalogItem item, CatalogItem? before) =>
        Changed(item, before, "DPTO") || Changed(item, before, "SECTION");
    public static bool CheckMix(CatalogItem item, CatalogItem? before) =>
        Changed(item, before, "MIX") || Changed(item, before, "PRICE1");
}
