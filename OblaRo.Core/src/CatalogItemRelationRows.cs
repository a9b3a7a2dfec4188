namespace OblaRo.Core;

/// <summary>One ITEMS_SPECIAL row: dates are yyyy-MM-dd text; SplitPrice is the offer text such as "2/5.00".</summary>
public sealed record CatalogItemPromotion(string StartingDate, string EndingDate, string SplitPrice, int LimitPurchase, decimal Price, decimal MinimumPurchase);

/// <summary>One ITEMS_IVENDOR row.</summary>
public sealed record CatalogItemVendor(int VendorId, string VendorName, string Date, decimal CaseCost, string Invoice, decimal Balance);

/// <summary>One ITEMS_MODI row.</summary>
public sealed record CatalogItemModifier(int ModifierId, string Description);
