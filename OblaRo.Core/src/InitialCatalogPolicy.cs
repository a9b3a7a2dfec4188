/*
 * Lists the catalog tables in the initial download and, separately, the product tables that are
 * initialized on their own.
 */
namespace OblaRo.Core;

/// <summary>Catalog tables included in the initial download, and the product tables
/// initialized separately.</summary>
public static class InitialCatalogPolicy
{
    public static readonly string[] Tables =
    [
        "COMPANY", "SETUP", "STATION", "TAXTABLE", "TOFAMILY", "TOITEM",
        "TOMENU", "TOMODIFIER", "MODIFIER", "PAYSERVER", "ITEMS", "DPTO",
        "SECTION", "VENDOR", "ITEMS_MODI", "ITEMS_AUX", "ITEM_IMAGE"
    ];

    /// <summary>
    /// Lookups are ordinal and case-sensitive, so "items" does not match "ITEMS".
    /// </summary>
    public static readonly IReadOnlySet<string> TableSet =
        Tables.ToHashSet(StringComparer.Ordinal);

    public static readonly string[] ProductInitializationTables =
        ["ITEMS_BAL", "ITEMS_AUDITPRICE", "ITEMS_ADJ", "ITEMS_HISTP", "ITEMS_HISTS", "ITEMS_SUMSALE"];
}
