/*
 * Pairs a chosen catalog item with a Clear flag that defaults to false.
 */
using OblaRo.Connection;

namespace OblaRo.App;

internal sealed record CatalogClassificationSelection(
    CatalogItemChoice Choice,
    bool Clear = false);
