/*
 * One page of product search rows and whether more rows follow.
 */
namespace OblaRo.Core;

public sealed record PosProductSearchPage(IReadOnlyList<PosProductSearchRow> Items, bool HasMore);
