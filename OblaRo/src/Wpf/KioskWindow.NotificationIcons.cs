/*
 * Immutable records for kiosk categories and catalog groups holding products.
 */
namespace OblaRo.Wpf;

public sealed record KioskCategoryItem(int Id, string Name, string Photo = "");
public sealed record KioskCatalogGroup(
    int Id,
    string Name,
    IReadOnlyList<KioskProductItem> Products
);
