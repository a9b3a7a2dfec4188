namespace OblaRo.Core;

/// <summary>
/// How the back-office item list searches: by barcode (UPC, package barcode or item number), by
/// the start of the description or reference, by text contained, or by exact barcode or name.
/// </summary>
public enum CatalogItemSearch
{
    Barcode,
    DescriptionStartsWith,
    ReferenceStartsWith,
    Contains,
    Exact
}
