/*
 * Matches the eligible lines of a sale against an eWIC product catalog and spends the cardholder's
 * benefit balances on them, returning one allocation per covered line and the balances left over.
 * Allocate checks the balances, keys them by category and subcategory, then walks the lines in
 * order. Each line draws first from its own subcategory and then, for broadband items, from the
 * category's "000" balance.
 */
namespace OblaRo.Core;

public sealed record EwicAllocation(Guid LineId, string Description, EwicItem Item, decimal Quantity, decimal Price, decimal BenefitUnits, decimal BroadUnits)
{
    public decimal Amount => Pos01Calculator.Numeric(Quantity * Price, 2);
}

public sealed record EwicBasket(IReadOnlyList<EwicAllocation> Items, IReadOnlyList<EwicBenefit> Remaining)
{
    public decimal Total => Items.Sum(x => x.Amount);
}

public static class EwicBenefits
{
    public static EwicBasket Allocate(SaleSnapshot sale, IReadOnlyDictionary<string, EwicItem> catalog, IReadOnlyList<EwicBenefit> benefits, DateOnly date)
    {
        if (sale.Header.TransactionType != TransactionType.Sale) throw new InvalidOperationException("eWIC is available for sales only.");
        // Rejects negative balances, balances that Numeric changes at two places, and malformed or
        // duplicate keys; this check also keeps ToDictionary below from throwing on a duplicate
        // pair.
        if (benefits.Any(b => b.Available < 0 || b.Available != Pos01Calculator.Numeric(b.Available, 2) ||
            b.Category.Length != 2 || b.Subcategory.Length != 3 || (b.Category + b.Subcategory).Any(c => !char.IsAsciiDigit(c))) ||
            benefits.Select(b => (b.Category, b.Subcategory)).Distinct().Count() != benefits.Count)
            throw new InvalidDataException("PINPAD returned invalid or duplicate eWIC benefit balances.");
        // This dictionary is reduced as lines consume balances, so earlier lines get first claim
        // on a shared balance.
        Dictionary<(string Category, string Type), decimal> remaining = benefits.ToDictionary(b => (b.Category, b.Subcategory), b => b.Available);
        List<EwicAllocation> allocations = [];
        foreach (DetailLine line in sale.Lines.Where(x => x.Borrador == 0 && x.Refund == 0 && x.Cant > 0 && x.Priceext > 0))
        {
            if (!catalog.TryGetValue(line.Barcode, out EwicItem? item) || date < item.Start || date > item.End ||
                DepartmentCash.IsMovement(line) || line.DepartmentCoupon) continue;
            if (item.Size <= 0) throw new InvalidDataException("The APL package size must be positive.");
            (string Category, string Type) allocationKey = (item.Category, item.Subcategory);
            (string Category, string Type) broadKey = (item.Category, "000");
            decimal benefitAvailable = remaining.GetValueOrDefault(allocationKey);
            // A "000" item is not given the broadband balance a second time.
            decimal broadAvailable = item.Broadband && allocationKey != broadKey ? remaining.GetValueOrDefault(broadKey) : 0;
            decimal quantity, amount, price;
            // For "$$$" items the benefit is money, so the amount is capped by the line total and
            // the combined balance, and the price is fixed at 1.
            if (item.Unit == "$$$") { amount = Math.Min(line.Priceext, benefitAvailable + broadAvailable); quantity = Pos01Calculator.Numeric(amount, 2); price = 1; }
            else
            {
                // Counted items take whole packages: with Cant 3, Size 2 and 5 available,
                // floor(2.5)=2 packages and an amount of 4. Deli lines keep fractional quantities
                // truncated to hundredths.
                quantity = line.Deli == 0 ? Math.Min(Math.Floor(line.Cant), Math.Floor((benefitAvailable + broadAvailable) / item.Size)) : Math.Floor(Math.Min(line.Cant, (benefitAvailable + broadAvailable) / item.Size) * 100) / 100;
                amount = quantity * item.Size;
                price = Pos01Calculator.Numeric(line.Priceext / line.Cant, 2);
                // Lowers the unit price so that price times quantity never exceeds the line's
                // extended price.
                if (price * quantity > line.Priceext) price = Math.Floor(line.Priceext / quantity * 100) / 100;
            }
            if (quantity <= 0 || price <= 0) continue;
            // With an amount of 4, 3 left in the subcategory and 2 in broadband, the line takes 3
            // benefit units and 1 broadband unit.
            decimal benefitUnits = Math.Min(amount, benefitAvailable);
            decimal broadUnits = amount - benefitUnits;
            remaining[allocationKey] = benefitAvailable - benefitUnits;
            if (broadUnits > 0) remaining[broadKey] = broadAvailable - broadUnits;
            allocations.Add(new(line.LineId, line.Descrip, item, quantity, price, benefitUnits, broadUnits));
        }
        // The remaining balances keep the order of the input benefits.
        return new(allocations, benefits.Select(b => b with { Available = remaining[(b.Category, b.Subcategory)] }).ToArray());
    }
}

public sealed record EwicHistoryItem(Guid SaleId, int Station, string TargetId, string Invoice,
    EwicPaymentOperation Operation, SalePostingState? PostingState);

public sealed record EwicAuthorizationResponse(JalreraPaymentResponse Payment, string Bin,
    DateOnly? Expires, IReadOnlyList<EwicBenefit> Benefits);
