/*
 * Turns a CustomerScreenSpecial into the text of a promotion label: price, saving or PROMO PRICE,
 * regular price, quantity wording, offer text and purchase terms. Create checks the promoted
 * total, works out the saving against the regular unit price, and formats money invariantly as
 * $0.00.
 */
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.CustomerScreen;

internal sealed record PromotionPhotoLabel(
    string Price,
    string Saving,
    string Regular,
    string Quantity,
    string Offer,
    string Terms,
    bool HasSaving)
{
    internal static PromotionPhotoLabel Create(
        CustomerScreenSpecial item)
    {
        int quantity = item.OfferQuantity;
        // With no explicit offer total, a single-item offer falls back to the item's positive
        // price.
        decimal? target = item.OfferTotal
            ?? (quantity == 1 && item.Price > 0
                ? item.Price
                : null);
        // A quantity outside 1 to 999, or a total that is missing, not positive or above
        // 9999999999.99, makes the target null. A null target blanks Price and prevents any
        // saving.
        target = quantity is < 1 or > 999
            || target is null || target <= 0
            || target > 9999999999.99m
            ? null
            : Pos01Calculator.Numeric(target.Value, 2);

        decimal saving = 0;
        decimal regular = 0;
        // Multi-quantity by-weight offers get no saving. For example, a regular price of 2.50,
        // quantity 3 and target 6.00 give a regular total of 7.50 and a saving of 1.50. A negative
        // difference is clamped to 0.
        if (target is not null
            && target > 0
            && item.RegularUnitPrice is > 0
            && !(item.ByWeight && quantity > 1))
        {
            regular = Pos01Calculator.Numeric(
                item.RegularUnitPrice.Value * quantity, 2);
            saving = Math.Max(
                0,
                Pos01Calculator.Numeric(regular - target.Value, 2));
        }

        string? cashierOffer = item.Offer?.Trim() ?? "";
        // A single-item offer text that parses to exactly the target total is replaced by SPECIAL
        // PRICE.
        if (quantity == 1
            && target is not null
            && decimal.TryParse(
                cashierOffer,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out decimal earlierLegacyTotal)
            && earlierLegacyTotal == target)
        {
            cashierOffer = "SPECIAL PRICE";
        }

        List<string> terms = [];
        if (item.MinimumPurchase > 0)
            terms.Add($"MIN. PURCHASE {Money(item.MinimumPurchase)}");
        if (item.PurchaseLimit > 0)
            terms.Add($"LIMIT {item.PurchaseLimit.ToString(CultureInfo.InvariantCulture)}");

        // The regular price appears only alongside a positive saving, and the terms are joined
        // with a middle dot.
        return new(
            target is null ? "" : Money(target.Value),
            saving > 0 ? $"SAVE {Money(saving)}" : "PROMO PRICE",
            saving > 0 ? $"REG. {Money(regular)}" : "",
            quantity > 1
                ? $"FOR {quantity.ToString(CultureInfo.InvariantCulture)} ITEMS"
                : item.ByWeight ? "PER LB" : "EACH",
            cashierOffer,
            string.Join(" · ", terms),
            saving > 0);
    }

    private static string Money(decimal amount) =>
        amount.ToString("$0.00", CultureInfo.InvariantCulture);
}
