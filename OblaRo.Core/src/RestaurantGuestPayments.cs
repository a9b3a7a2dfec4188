/*
 * Splits a restaurant sale into one sale per table Guest and proves the split leaves every amount
 * unchanged. Partition filters the active lines and assigns each line group to one Guest through
 * an owner map. It builds a copy of the sale per Guest, then quotes cash and credit prices for the
 * whole sale and for each part. The split is rejected if any summed total, tax or gratuity differs
 * from the whole. CanPartition and CanSwitch turn those failures into a boolean, while
 * DisplayGuests and Caption supply the Guest list shown for a sale.
 */
namespace OblaRo.Core;

public sealed record RestaurantGuestPaymentCheck(
    NamedOrderLink Order,
    int Guest,
    string Name,
    decimal CashDue,
    decimal CardDue,
    string State,
    bool Current,
    bool Available)
{
    public decimal PaidAmount { get; init; }

    public string GuestName { get; init; } = "";
}

public static class RestaurantGuestPayments
{
    /// <summary>
    /// Guest 0 is shown as the host; any other number uses invariant digits, so 3 gives "Guest 3".
    /// </summary>
    public static string Caption(int guest)
        => guest == 0 ? "Host" : "Guest " + guest.ToString(global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the Guest numbers to show, ascending and without duplicates. On a sale already in a
    /// payment group, it shows only the known Guests, or the group's own Guest when none are known.
    /// Otherwise host 0 and the selected Guest are always added, so known {5, 2, 2} with selected 3
    /// gives 0, 2, 3, 5.
    /// </summary>
    public static IReadOnlyList<int> DisplayGuests(
        SaleSnapshot source,
        IEnumerable<int> actualGuests,
        int selected)
    {
        var known = actualGuests.Distinct()
            .Order()
            .ToArray();
        var group = source.Header.GuestPaymentGroup;
        if (group is not null)
            return known.Length == 0 ? [group.Guest] : known;

        return known.Append(0)
            .Append(selected)
            .Distinct()
            .Order()
            .ToArray();
    }

    /// <summary>Builds one sale per table Guest, keeping the rounded totals, taxes and gratuity of the whole check.</summary>
    public static IReadOnlyList<RestaurantGuestCheckPart> Partition(SaleSnapshot source)
    {
        // A sale that already belongs to a Guest payment group is never split again.
        if (source.Header.GuestPaymentGroup is not null)
        {
            throw new InvalidOperationException(
                "These Guests already have separate checks.");
        }

        RestaurantRules.RequireSplittable(source);
        // Only these lines take part in Guest counting and ownership; the rest are still copied
        // into parts at the build step.
        var activeLines = source.Lines
            .Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
            .ToArray();
        // Guest numbers must lie in 0 to 99, the same range ForEntry enforces.
        if (activeLines.Any(x => x.RestaurantGuest is < 0 or > 99))
            throw new InvalidDataException("A saved Guest number is invalid.");

        var guests = activeLines.Select(x => x.RestaurantGuest)
            .Distinct()
            .Order()
            .ToArray();
        // Fewer than two distinct Guests leaves nothing to split.
        if (guests.Length < 2)
        {
            throw new InvalidOperationException(
                "Assign products to at least two Guests before splitting their checks.");
        }

        // Maps each line id reached through a group to the Guest of the active line that first
        // reached it, so a line already mapped is skipped and each group is walked once.
        var owners = new Dictionary<Guid, int>();
        foreach (var line in activeLines)
        {
            if (owners.ContainsKey(line.LineId))
                continue;

            var ids = RestaurantRules.Group(source, line.LineId);
            // The active lines of a group, such as a product and its modifiers, must share one
            // Guest; a mismatch is reported as a user error.
            if (source.Lines.Any(x =>
                ids.Contains(x.LineId)
                && x.Borrador == 0
                && !x.ModifierRemovedByEdit
                && x.RestaurantGuest != line.RestaurantGuest))
            {
                throw new InvalidOperationException(
                    "A product has modifiers assigned to another Guest. " +
                    "Keep its complete group together.");
            }

            foreach (var id in ids)
            {
                // An id reached from two groups with different Guests means the stored data is
                // inconsistent.
                if (owners.TryGetValue(id, out var owner) && owner != line.RestaurantGuest)
                    throw new InvalidDataException("A product belongs to more than one Guest.");
                owners[id] = line.RestaurantGuest;
            }
        }

        // Each part is the full sale holding only its Guest's lines. An inactive line inside an
        // owned group follows that group's owner, any other unowned line follows its own Guest
        // number, and lines of Guests not in the list go nowhere.
        var parts = guests.Select(guest => new RestaurantGuestCheckPart(
                guest,
                source with
                {
                    Lines = source.Lines.Where(x =>
                        owners.GetValueOrDefault(x.LineId, -1) == guest
                        || (!owners.ContainsKey(x.LineId)
                            && x.RestaurantGuest == guest)).ToArray()
                }))
            .ToArray();

        var originalQuote = DualPricing.Quote(source, source.Header.ValueFeeC);
        var projected = parts
            .Select(x => DualPricing.Quote(x.Sale, x.Sale.Header.ValueFeeC))
            .ToArray();
        // A part whose cash or credit total is zero or less, such as a Guest holding only free
        // items, is rejected.
        if (projected.Any(x =>
            x.Cash.Total <= 0m
            || x.Credit.Total <= 0m))
        {
            throw new InvalidOperationException(
                "Each Guest needs a positive balance. Keep free items " +
                "with a paying Guest.");
        }

        // Each part is quoted on its own, so summed part values can differ from the whole. Any
        // difference in these five totals blocks the split.
        bool Same(SaleTotals expected, IEnumerable<SaleTotals> pieces) =>
            pieces.Sum(x => x.Subtotal) == expected.Subtotal
            && pieces.Sum(x => x.Tax) == expected.Tax
            && pieces.Sum(x => x.Discount) == expected.Discount
            && pieces.Sum(x => x.Deposit) == expected.Deposit
            && pieces.Sum(x => x.Total) == expected.Total;
        if (!Same(originalQuote.Cash, projected.Select(x => x.Cash))
            || !Same(originalQuote.Credit,
                projected.Select(x => x.Credit)))
        {
            throw new InvalidOperationException(
                "Splitting these Guests would change rounded tax or fee " +
                "totals. Keep this check together.");
        }

        // The tax and gratuity checks run once for the cash lines and once for the credit lines.
        foreach (var credit in new[] { false, true })
        {
            var originalLines = credit
                ? originalQuote.CreditLines
                : originalQuote.CashLines;
            var originalTaxes = Taxes(originalLines);
            var guestTaxes = projected
                .Select(x => Taxes(credit ? x.CreditLines : x.CashLines))
                .ToArray();
            // Slots 0 to 4 stand for Taxvalue1 to Taxvalue5, and the per-slot sums must match
            // after Numeric at two places.
            if (Enumerable.Range(0, 5).Any(index =>
                guestTaxes.Sum(x => x[index]) != originalTaxes[index]))
            {
                throw new InvalidOperationException(
                    "Splitting these Guests would change a rounded tax " +
                    "amount. Keep this check together.");
            }

            // Gratuity is quoted from the unpaid totals of the lines, for the whole and for each
            // part; its amount and five taxes must add up exactly.
            var originalFee = RestaurantGratuity.Quote(
                source,
                Pos01Calculator.UnpaidTotals(originalLines));
            var fees = parts.Select((part, index) => RestaurantGratuity.Quote(
                    part.Sale,
                    Pos01Calculator.UnpaidTotals(
                        credit ? projected[index].CreditLines : projected[index].CashLines)))
                .ToArray();
            if (fees.Sum(x => x.Amount) != originalFee.Amount
                || Enumerable.Range(0, 5).Any(index =>
                    fees.Sum(x => x.Taxes[index]) != originalFee.Taxes[index]))
            {
                throw new InvalidOperationException(
                    "Splitting these Guests would change rounded " +
                    "gratuity or its taxes. Keep this check together.");
            }

            // For each slot, the raw line tax plus the gratuity tax must sum exactly across parts.
            // The per-part values after Numeric at two places must also sum to the whole's.
            for (var index = 0; index < 5; index++)
            {
                var combined = Tax(originalLines, index)
                    + originalFee.Taxes[index];
                var components = projected.Select((quote, part) => Tax(
                        credit ? quote.CreditLines : quote.CashLines,
                        index)
                    + fees[part].Taxes[index])
                    .ToArray();
                if (components.Sum() != combined
                    || components.Sum(x => Pos01Calculator.Numeric(x, 2))
                        != Pos01Calculator.Numeric(combined, 2))
                {
                    throw new InvalidOperationException(
                        "Splitting these Guests would change a saved tax " +
                        "component. Keep this check together.");
                }
            }
        }

        return parts;
    }

    /// <summary>
    /// Runs the full Partition and discards its result, so any of the four listed exception types
    /// means false; other exceptions still propagate.
    /// </summary>
    public static bool CanPartition(SaleSnapshot source)
    {
        try
        {
            Partition(source);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or InvalidDataException
            or SaleConflictException)
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps RestaurantRules.RequireEditable in the same catch pattern as CanPartition.
    /// </summary>
    public static bool CanSwitch(SaleSnapshot source)
    {
        try
        {
            RestaurantRules.RequireEditable(source);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or InvalidDataException
            or SaleConflictException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the five per-slot sums, each passed through Numeric at two places; Tax below returns
    /// one raw, unconverted sum.
    /// </summary>
    internal static decimal[] Taxes(IReadOnlyList<DetailLine> lines) =>
    [
        Pos01Calculator.Numeric(lines.Sum(x => x.Taxvalue1), 2),
        Pos01Calculator.Numeric(lines.Sum(x => x.Taxvalue2), 2),
        Pos01Calculator.Numeric(lines.Sum(x => x.Taxvalue3), 2),
        Pos01Calculator.Numeric(lines.Sum(x => x.Taxvalue4), 2),
        Pos01Calculator.Numeric(lines.Sum(x => x.Taxvalue5), 2)
    ];

    /// <summary>
    /// Any index other than 0 to 3 reads Taxvalue5, so callers pass only 0 to 4.
    /// </summary>
    internal static decimal Tax(IReadOnlyList<DetailLine> lines, int index) =>
        index switch
        {
            0 => lines.Sum(x => x.Taxvalue1),
            1 => lines.Sum(x => x.Taxvalue2),
            2 => lines.Sum(x => x.Taxvalue3),
            3 => lines.Sum(x => x.Taxvalue4),
            _ => lines.Sum(x => x.Taxvalue5)
        };
}
