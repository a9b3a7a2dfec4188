namespace OblaRo.Core;

public sealed record PosProductSearchRow(int ProductId, string Gtin, string Name, decimal Price, int WeightGrams,
    string? ImageValue, string? ImageUrl, decimal? OnHand, string? StockCapturedAt,
    bool CarriedShelf, PosCarriedShelfDimensions? ShelfDimensions);

/// <summary>
/// HasMore tells the caller whether another page follows; Items alone may be empty or full without
/// implying it.
/// </summary>
public sealed record PosProductSearchPage(IReadOnlyList<PosProductSearchRow> Items, bool HasMore);
