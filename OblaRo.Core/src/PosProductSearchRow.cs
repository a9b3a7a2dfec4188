/*
 * Pairs a product with a reference string for search results.
 */
namespace OblaRo.Core;

public sealed record PosProductSearchRow(PosProduct Product, string Reference);
