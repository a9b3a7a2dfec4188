/*
 * Turns a stored original order into the working sale and merges new unsaved items into it. Load
 * checks the origin identity and the stored rows and requires an empty unpaid sale. It then
 * returns that sale with the stored rows and with header values taken from the kiosk snapshot when
 * one exists. Append loads the order into an emptied copy of the current sale and numbers the
 * current non-draft rows after the stored ones. It marks those rows as this save's kitchen rows
 * and runs the full save validation before returning.
 */
namespace OblaRo.Core;

/// <summary>Loads a retained original order as the active local order.</summary>
public static class LegacyNamedOrders
{
    /// <summary>
    /// Only two cases change the result: Missing becomes Different when the remaining origin
    /// differs from the expected one, and Matching becomes Different when they are equal. For
    /// example, Missing with remaining equal to expected stays Missing, and any other result passes
    /// through.
    /// </summary>
    public static CommercialReviewResult ReviewReceipt(CommercialReviewResult receipt, LegacyNamedOrderOrigin expected,
        LegacyNamedOrderOrigin remaining) =>
        receipt == CommercialReviewResult.Missing && remaining != expected ||
        receipt == CommercialReviewResult.Matching && remaining == expected ? CommercialReviewResult.Different : receipt;

    public static void ValidateOrigin(LegacyNamedOrderOrigin origin)
    {
        // Accepts exactly 64 hexadecimal digits; Uri.IsHexDigit allows both upper and lower case.
        static bool Hash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
        // The name must be 1–20 characters with no control characters and no leading or trailing
        // whitespace. Number must be at least 1, Date must be set, Time must be 1–8 characters
        // with no control characters, and Rows must be between 1 and 10,000.
        if (!Hash(origin.TargetId)
            || !Hash(origin.SourceHash) || origin.Name.Length is < 1 or > 20
            || origin.Name.Any(char.IsControl) || origin.Name != origin.Name.Trim()
            || origin.Number < 1 || origin.Date == default || origin.Time.Length is < 1 or > 8
            || origin.Time.Any(char.IsControl) || origin.Rows is < 1 or > 10_000)
            throw new InvalidDataException("The original order identity is invalid.");
    }

    public static SaleSnapshot Load(SaleSnapshot current, LegacyNamedOrder saved)
    {
        ValidateOrigin(saved.Origin);
        SuspendedSaleRules.RequireUnpaid(current);
        // The current sale must be a plain sale with no order attached and no lines. Append meets
        // this by passing a copy whose lines are emptied.
        if (current.Header.TransactionType != TransactionType.Sale
            || current.Header.Order is not null || current.Header.LegacyOrder is not null ||
            current.Lines.Count != 0) throw new InvalidOperationException(
            "Finish or suspend the current items before opening a saved order.");
        // The stored rows must match Origin.Rows in count and have unique LineIds, with Noline
        // running exactly 1..n in list order. For example, Nolines 1, 2, 4 fail at index 2. Each
        // row must also be non-draft and non-refund, with a positive quantity and an Id of at
        // least 1.
        if (saved.Lines.Count != saved.Origin.Rows ||
            saved.Lines.Select(x => x.LineId).Distinct().Count() != saved.Lines.Count
            || saved.Lines.Select(x => x.Noline).Where((number, index) => number != index + 1).Any()
            || saved.Lines.Any(x => x.Borrador != 0 || x.Refund != 0 || x.Cant <= 0 || x.Id < 1))
            throw new InvalidDataException("The original order has inconsistent item rows.");
        IReadOnlyList<DetailLine> lines = saved.Lines;
        if (saved.KioskSnapshot is { } stored)
        {
            // ToDictionary throws if the kiosk snapshot repeats a LineId.
            var originalLines = stored.Lines.ToDictionary(x => x.LineId);
            if (saved.Lines.Any(line => !originalLines.ContainsKey(line.LineId)))
                throw new InvalidDataException("The original kiosk preparation identity is missing.");
            // Only the kitchen display flags come from the kiosk snapshot, falling back to its
            // Kitchen and Bar values; every other field keeps the saved row's value.
            lines = saved.Lines.Select(line => line with
            {
                KitchenDisplayKitchen = originalLines[line.LineId].KitchenDisplayKitchen ?? originalLines[line.LineId].Kitchen,
                KitchenDisplayBar = originalLines[line.LineId].KitchenDisplayBar ?? originalLines[line.LineId].Bar
            }).ToArray();
        }
        // Customer, loyalty, store credit and receipt links are cleared. Without a kiosk snapshot,
        // service is Counter, the tip is 0, and fee and taxes keep the current sale's values.
        return current with
        {
            Header = current.Header with
            {
                LegacyOrder = saved.Origin, OrderKitchenLines = null, KioskOrder = saved.KioskSnapshot is not null,
                Service = saved.KioskSnapshot?.Header.Service ?? SaleService.Counter,
                OrderTip = saved.KioskSnapshot?.Header.OrderTip ?? 0m,
                KioskOrderName = saved.KioskSnapshot?.Header.KioskOrderName,
                KioskDailyNumber = saved.KioskSnapshot?.Header.KioskDailyNumber,
                ValueFeeC = saved.KioskSnapshot?.Header.ValueFeeC ?? current.Header.ValueFeeC,
                Taxes = saved.KioskSnapshot?.Header.Taxes ?? current.Header.Taxes, Customer = null, Loyalty = null,
                StoreCredit = null, ReturnReceipt = null, ReceiptOrigin = null
            }, Lines = lines
        };
    }

    /// <summary>Adds a current unsaved sale to the exact stored order without changing prior rows.</summary>
    public static SaleSnapshot Append(SaleSnapshot current, LegacyNamedOrder saved)
    {
        NamedOrderRules.RequireSale(current, true, false);
        if (current.Header.Order is not null || current.Header.Service != SaleService.Counter || current.Header.Customer is not null ||
            current.Header.Loyalty is not null || current.Header.StoreCredit is not null)
            throw new InvalidOperationException("Finish the current order or customer selection before adding these items to a saved order.");
        // Lines are emptied so Load's empty-sale check passes; the current rows are merged in
        // below.
        var loaded = Load(current with { Lines = [] }, saved);
        var lines = loaded.Lines.ToList();
        int number = lines.Count;
        // Draft rows (Borrador not 0) are dropped, and the rest keep their original relative
        // order.
        var additions = current.Lines.Where(x => x.Borrador == 0).OrderBy(x => x.Noline).ToArray();
        // New numbers continue after the stored rows. For example, with 3 stored rows, additions
        // numbered 2 and 5 become 4 and 5. Duplicate Nolines among the additions make ToDictionary
        // throw, and checked turns an overflow into an exception.
        var renumbered = additions.ToDictionary(x => x.Noline, _ => checked(++number));
        var identifiers = lines.Select(x => x.LineId).ToHashSet();
        foreach (var line in additions) {
            if (!identifiers.Add(line.LineId))
                throw new SaleConflictException("These items already belong to the saved order.");
            // A parent number that is not among the additions maps to the default value, so the
            // link to any stored row is dropped.
            lines.Add(line with { Noline = renumbered[line.Noline], Nparent = renumbered.GetValueOrDefault(line.Nparent) });
        }
        // Only the added LineIds are listed as kitchen lines, so PreparationSnapshot later clears
        // Kitchen and Bar on the stored rows.
        var updated = loaded with
        {
            Header = loaded.Header with { OrderKitchenLines = additions.Select(x => x.LineId).ToArray() },
            Lines = lines.AsReadOnly()
        };
        // The command uses a throwaway id and the current time; it is built only to run the save
        // checks and is then discarded.
        LegacyOrderSaves.Validate(new LegacyOrderSaveCommand(Guid.NewGuid(), updated, DateTimeOffset.UtcNow));
        return updated;
    }
}
