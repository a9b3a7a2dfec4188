/*
 * Validates and canonicalizes an edit to an item's linked promotions, vendor rows or modifier
 * classes, one relation kind per request. An edit pairs the snapshot before with the desired
 * snapshot. Normalize checks both shapes and uses per-kind fingerprints to reject any change to
 * the kinds not being edited. It then rewrites the chosen kind's rows into canonical text, dates
 * and rounded amounts. Validate requires the parent id to match and the submitted rows to already
 * equal their normalized form, and SameEdit compares whole edits through the same fingerprints.
 */
namespace OblaRo.Core;

/// <summary>
/// Each availability flag gates its list: ValidateShape rejects a snapshot whose flag is false
/// while that list still holds rows.
/// </summary>
public sealed record CatalogItemRelations(int ItemId, bool PromotionsAvailable, bool VendorsAvailable, bool ModifiersAvailable, IReadOnlyList<CatalogItemPromotion> Promotions, IReadOnlyList<CatalogItemVendor> Vendors, IReadOnlyList<CatalogItemModifier> Modifiers);

public sealed record CatalogItemRelationsEdit(CatalogItemRelationKind Kind, CatalogItemRelations Before, CatalogItemRelations Desired);

public static class CatalogItemRelationRules
{
    /// <summary>
    /// Caps each of the three lists separately; ValidateShape enforces it for every snapshot
    /// checked.
    /// </summary>
    public const int MaximumRows = 1000;
    public static string Title(CatalogItemRelationKind kind) => kind switch
    {
        CatalogItemRelationKind.Promotions => "Promotions",
        CatalogItemRelationKind.Vendors => "Vendor info",
        CatalogItemRelationKind.Modifiers => "Modifiers",
        _ => throw new ArgumentException("Choose a supported item relation.")
    };
    public static bool Available(CatalogItemRelations snapshot, CatalogItemRelationKind kind) => kind switch
    {
        CatalogItemRelationKind.Promotions => snapshot.PromotionsAvailable,
        CatalogItemRelationKind.Vendors => snapshot.VendorsAvailable,
        CatalogItemRelationKind.Modifiers => snapshot.ModifiersAvailable,
        _ => throw new ArgumentException("Choose a supported item relation.")
    };
    /// <summary>
    /// Returns display text plus a unit price, accepting blank text (falls back to price), one
    /// positive amount, or quantity/total. For example, "3/10" gives total 10.00, unit 10/3 rounded
    /// to 3.33, and text "3/10.00".
    /// </summary>
    public static (string Text, decimal Price) ParsePriceOffer(string? text, decimal price = 0m)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            decimal single = Amount(price);
            if (single <= 0) throw new ArgumentException("Promotion price must be greater than zero.");
            return (single.ToString("0.00", Culture), single);
        }
        if (text.Length > 40 || text.Any(char.IsControl)) throw new ArgumentException("The promotion price offer is too long.");
        var parts = text.Split('/', StringSplitOptions.TrimEntries);
        // A leading sign parses, but direct > 0 rejects it unless positive; thousands separators
        // and exponents fail. A tiny value such as 0.004 passes here but rounds to 0.00 and is
        // caught below.
        if (parts.Length == 1 && decimal.TryParse(parts[0], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, Culture, out var direct) && direct > 0)
        {
            decimal surface = Amount(direct);
            if (surface <= 0) throw new ArgumentException("Promotion price must be greater than zero.");
            return (surface.ToString("0.00", Culture), surface);
        }
        // The quantity uses NumberStyles.None, so it must be plain digits; TrimEntries already
        // removed spaces around the slash. Three or more parts fall through to the final throw.
        if (parts.Length == 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.None, Culture, out int quantity) && quantity > 0 && decimal.TryParse(parts[1], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, Culture, out decimal total) && total > 0)
        {
            total = Amount(total);
            // The unit is rounded separately and can reach zero, as in 1000/0.01, where 0.00001
            // rounds to 0.00.
            decimal unit = Amount(total / quantity);
            if (unit <= 0) throw new ArgumentException("The promotion unit price must be greater than zero.");
            return (quantity.ToString(Culture) + "/" + total.ToString("0.00", Culture), unit);
        }
        throw new ArgumentException("Use a promotion price such as 2/5.00 or 2.50.");
    }
    public static CatalogItemPromotion Normalize(CatalogItemPromotion value)
    {
        var price = ParsePriceOffer(value.SplitPrice, value.Price);
        string start = Date(value.StartingDate, "Starting date"), end = Date(value.EndingDate, "Ending date");
        // Both dates were reformatted as zero-padded yyyy-MM-dd, so ordinal string order matches
        // calendar order.
        if (string.CompareOrdinal(start, end) > 0) throw new ArgumentException("Promotion ending date cannot precede its starting date.");
        if (value.LimitPurchase < 0) throw new ArgumentException("The promotion purchase limit cannot be negative.");
        // LimitPurchase is only range-checked and kept as given; MinimumPurchase must be
        // non-negative and is rounded to cents.
        return value with { StartingDate = start, EndingDate = end, SplitPrice = price.Text, Price = price.Price, MinimumPurchase = Amount(value.MinimumPurchase) };
    }
    public static CatalogItemVendor Normalize(CatalogItemVendor value)
    {
        if (value.VendorId <= 0) throw new ArgumentException("Choose a valid vendor.");
        // Names and invoices are trimmed, limited to 40 characters and upper-cased invariantly;
        // only Balance may be negative.
        return value with { VendorName = Text(value.VendorName, 40).ToUpperInvariant(), Date = Date(value.Date, "Vendor date"), CaseCost = Amount(value.CaseCost), Invoice = Text(value.Invoice, 40).ToUpperInvariant(), Balance = Amount(value.Balance, signed: true) };
    }
    public static CatalogItemModifier Normalize(CatalogItemModifier value)
    {
        // Duplicate ids across rows are rejected later by the edit-level Normalize, not here.
        if (value.ModifierId <= 0) throw new ArgumentException("Choose a valid modifier class.");
        return value with { Description = Text(value.Description, 50).ToUpperInvariant() };
    }
    public static CatalogItemRelationsEdit Normalize(CatalogItemRelationsEdit edit)
    {
        ValidateShape(edit.Before); ValidateShape(edit.Desired);
        if (!Enum.IsDefined(edit.Kind) || edit.Before.ItemId != edit.Desired.ItemId) throw new ArgumentException("The item relation has a different parent.");
        if (!Available(edit.Before, edit.Kind) || !Available(edit.Desired, edit.Kind)) throw new ArgumentException(Title(edit.Kind) + " is not available in this database.");
        // Every kind other than the edited one must fingerprint identically before and after, so a
        // request touching two tabs fails as a whole.
        foreach (CatalogItemRelationKind other in Enum.GetValues<CatalogItemRelationKind>()) if (other != edit.Kind && Fingerprint(edit.Before, other) != Fingerprint(edit.Desired, other)) throw new ArgumentException("Save each item tab separately; keep the other linked records unchanged.");
        var value = edit.Kind switch
        {
            CatalogItemRelationKind.Promotions => edit.Desired with { Promotions = Array.AsReadOnly(edit.Desired.Promotions.Select(Normalize).ToArray()) },
            CatalogItemRelationKind.Vendors => edit.Desired with { Vendors = Array.AsReadOnly(edit.Desired.Vendors.Select(Normalize).ToArray()) },
            CatalogItemRelationKind.Modifiers => edit.Desired with { Modifiers = Array.AsReadOnly(edit.Desired.Modifiers.Select(Normalize).ToArray()) },
            _ => throw new ArgumentException("Choose a supported item relation.")
        };
        // Duplicates are checked after normalization; promotion and vendor rows may repeat.
        if (edit.Kind == CatalogItemRelationKind.Modifiers && value.Modifiers.Select(x => x.ModifierId).Distinct().Count() != value.Modifiers.Count) throw new ArgumentException("Modifier classes cannot be duplicated.");
        // Only Desired is rewritten; Before stays as submitted.
        return edit with { Desired = value };
    }
    public static void Validate(CatalogItem parent, CatalogItemRelationsEdit edit)
    {
        var normalized = Normalize(edit);
        if (parent.Id <= 0 || parent.Id != edit.Before.ItemId) throw new ArgumentException("Save the parent item before editing its linked records.");
        // Compares the submitted rows with their normalized form, so untrimmed, unrounded or
        // reformattable values are rejected rather than corrected; callers must send the output of
        // Normalize.
        if (Fingerprint(edit.Desired, edit.Kind) != Fingerprint(normalized.Desired, edit.Kind)) throw new ArgumentException("Normalize the selected item tab before saving its request.");
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so two nulls are equal through ReferenceEquals, while one
    /// null gives false.
    /// </summary>
    public static bool SameEdit(CatalogItemRelationsEdit? left, CatalogItemRelationsEdit? right) => left is not null && right is not null && left.Kind == right.Kind && Fingerprint(left.Before) == Fingerprint(right.Before) && Fingerprint(left.Desired) == Fingerprint(right.Desired) || ReferenceEquals(left, right);
    /// <summary>
    /// Combines the fingerprints of every kind, so any change in any list alters the result.
    /// </summary>
    public static string Fingerprint(CatalogItemRelations snapshot) => CommercialSaleRules.Fingerprint(Enum.GetValues<CatalogItemRelationKind>().Select(kind => Fingerprint(snapshot, kind)).ToArray());
    public static string Fingerprint(CatalogItemRelations snapshot, CatalogItemRelationKind kind)
    {
        ValidateShape(snapshot);
        string[] parts = kind switch
        {
            CatalogItemRelationKind.Promotions => snapshot.Promotions.Select(x => CommercialSaleRules.Fingerprint(new[] { x.StartingDate, x.EndingDate, x.SplitPrice, x.LimitPurchase.ToString(Culture), Number(x.Price), Number(x.MinimumPurchase) })).ToArray(),
            CatalogItemRelationKind.Vendors => snapshot.Vendors.Select(x => CommercialSaleRules.Fingerprint(new[] { x.VendorId.ToString(Culture), x.VendorName, x.Date, Number(x.CaseCost), x.Invoice, Number(x.Balance) })).ToArray(),
            CatalogItemRelationKind.Modifiers => snapshot.Modifiers.Select(x => CommercialSaleRules.Fingerprint(new[] { x.ModifierId.ToString(Culture), x.Description })).ToArray(),
            _ => throw new ArgumentException("Choose a supported item relation.")
        };
        // Sorting makes the fingerprint independent of row order.
        Array.Sort(parts, StringComparer.Ordinal);
        // The item id, kind and availability flag are included, so identical rows under another
        // item or with the kind unavailable fingerprint differently.
        return CommercialSaleRules.Fingerprint(new { snapshot.ItemId, kind, Available = Available(snapshot, kind), Rows = parts });
    }
    /// <summary>
    /// G29 drops trailing zeros, so 2.5 and 2.50 produce the same text.
    /// </summary>
    static string Number(decimal value) => value.ToString("G29", Culture);
    static decimal Amount(decimal value, bool signed = false)
    {
        // Unsigned amounts must lie in 0 to MaximumAmount, signed ones in plus or minus
        // MaximumAmount; the check runs before rounding to two places.
        if (value > MaximumAmount || value < (signed ? -MaximumAmount : 0)) throw new ArgumentException("An item relation amount is outside the supported range.");
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
    static string Text(string? value, int length)
    {
        value = (value ?? "").Trim();
        // Length is counted after trimming; control characters anywhere are rejected.
        if (value.Length > length || value.Any(char.IsControl)) throw new ArgumentException("A linked item value exceeds its text limit.");
        return value;
    }
    static string Date(string? value, string label)
    {
        // The format is exact, so single-digit months or days and null input fail.
        if (!DateOnly.TryParseExact(value?.Trim(), "yyyy-MM-dd", Culture, System.Globalization.DateTimeStyles.None, out var date)) throw new ArgumentException(label + " must use YYYY-MM-DD.");
        return date.ToString("yyyy-MM-dd", Culture);
    }
    static void ValidateShape(CatalogItemRelations value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.ItemId <= 0 || value.Promotions is null || value.Vendors is null || value.Modifiers is null || value.Promotions.Count > MaximumRows || value.Vendors.Count > MaximumRows || value.Modifiers.Count > MaximumRows || value.Promotions.Any(x => x is null) || value.Vendors.Any(x => x is null) || value.Modifiers.Any(x => x is null) || (!value.PromotionsAvailable && value.Promotions.Count != 0) || (!value.VendorsAvailable && value.Vendors.Count != 0) || (!value.ModifiersAvailable && value.Modifiers.Count != 0)) throw new ArgumentException("The linked item snapshot is missing, unavailable or too large to edit.");
    }
    const decimal MaximumAmount = 9999999999.99m;
    static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;
}
