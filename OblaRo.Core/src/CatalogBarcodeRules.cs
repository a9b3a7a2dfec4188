/*
 * Plain records for catalog barcodes by presentation, a before-and-desired barcode edit, and UPC
 * generation flags.
 */
namespace OblaRo.Core;

public sealed record CatalogBarcode(string Code, int Presentation);

public sealed record CatalogBarcodeEdit(
    IReadOnlyList<CatalogBarcode> Before,
    IReadOnlyList<CatalogBarcode> Desired);

public sealed record CatalogBarcodeGeneration(
    bool UpceToUpca,
    bool RemoveUpcaCheck);
