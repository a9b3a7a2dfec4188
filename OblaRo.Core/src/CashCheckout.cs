/*
 * Keeps a sale's cash tender as a list of entries inside the sale header and moves the header
 * between Open, CashTendering and CashSettled. Accept adds one entry per operation ID after
 * checking that the sale still qualifies and that its unpaid total has not changed since the first
 * live entry. The sale settles once the balance reaches zero. CancelEntry voids the live entries
 * and returns the sale to Open without deleting them. Both return a new snapshot with Revision
 * raised by one, or the same snapshot when nothing changes.
 */
namespace OblaRo.Core;

public sealed record CashEntry(
    Guid OperationId,
    decimal Amount,
    DateTimeOffset AcceptedAt,
    DateTimeOffset? VoidedAt = null);

public sealed record CashSettlement(
    decimal SaleTotal,
    IReadOnlyList<CashEntry> Entries)
{
    /// <summary>
    /// Voided entries stay in Entries as an audit record but add nothing to this sum.
    /// </summary>
    public decimal Received =>
        Entries.Where(x => x.VoidedAt is null).Sum(x => x.Amount);

    /// <summary>
    /// Balance and Change are both clamped at zero, so at most one of them is positive. SaleTotal
    /// 12.35 with live entries of 10.00 and 5.00 gives Received 15.00, Balance 0 and Change 2.65.
    /// </summary>
    public decimal Balance => Math.Max(0m, SaleTotal - Received);

    public decimal Change => Math.Max(0m, Received - SaleTotal);
}

public static class CashCheckout
{
    public static SaleSnapshot CancelEntry(
        SaleSnapshot sale,
        DateTimeOffset now)
    {
        // Cancelling a still-empty cash workspace is a no-op. Once cash has
        // been accepted, even if later voided, its detail remains part of
        // the settlement audit and cannot be discarded by accident.
        if (sale.Header.Status == "Open" &&
            sale.Header.Cash is null or { Received: 0 }) return sale;

        // An Open sale with Received 0 has already returned above, so an Open sale with live cash,
        // or any status other than CashTendering, is rejected here.
        if (sale.Header.Status != "CashTendering" ||
            sale.Header.Cash is null)
            throw new InvalidOperationException(
                "Only an incomplete cash entry can be cancelled. Completed " +
                "sales remain in the archive.");

        // Entries that were already voided keep their original VoidedAt; only live entries get
        // now.
        var cash = sale.Header.Cash with
        {
            Entries = sale.Header.Cash.Entries
                .Select(x => x.VoidedAt is not null
                    ? x
                    : x with { VoidedAt = now })
                .ToArray()
        };

        // The checked increment makes a Revision overflow throw instead of wrapping around.
        return sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Status = "Open",
                Cash = cash
            }
        };
    }

    public static SaleSnapshot Accept(
        SaleSnapshot sale,
        Guid operationId,
        decimal amount,
        DateTimeOffset now)
    {
        if (operationId == Guid.Empty)
            throw new ArgumentException("A cash operation ID is required.");

        // Replaying an operation ID is idempotent: the same amount returns the sale untouched with
        // no revision bump. This check runs before the status checks, so a replay succeeds even on
        // a settled sale. SingleOrDefault throws if the same ID appears twice.
        var existing = sale.Header.Cash?.Entries
            .SingleOrDefault(x => x.OperationId == operationId);
        if (existing is not null)
        {
            if (existing.Amount != amount)
                throw new SaleConflictException(
                    "This cash operation was already accepted with another " +
                    "amount.");
            return sale;
        }

        DepartmentCash.Validate(sale);
        DepartmentCoupons.Validate(sale);
        if (DepartmentCash.HasActive(sale))
            throw new InvalidOperationException(
                "Use the Cash tender workflow to confirm department cash " +
                "movements.");
        if (sale.Header.Status is not ("Open" or "CashTendering") ||
            sale.Header.Tenders is { Received: > 0 })
            throw new InvalidOperationException(
                "The sale cannot accept another payment.");
        if (sale.Header.TransactionType != 1 || sale.Header.EwicSale != 0 ||
            sale.Lines.Any(x => x.Refund != 0))
            throw new InvalidOperationException(
                "This cash workflow supports ordinary sales only.");

        // The keypad is USD to the cent. Each accepted cash operation is
        // already exact; the running balance is never rounded again.
        if (amount <= 0 || amount > 99999999.99m || amount != Pos01Calculator.Numeric(amount, 2))
            throw new ArgumentOutOfRangeException(
                nameof(amount),
                "Enter a positive cash amount with at most two decimal places.");
        // The unpaid total includes tips from SaleTips. It must be positive, and at least one line
        // must have Borrador 0.
        var unpaid = SaleTips.Include(sale, Pos01Calculator.UnpaidTotals(
            sale.Lines)).Total;
        if (!sale.Lines.Any(x => x.Borrador == 0) || unpaid <= 0)
            throw new InvalidOperationException(
                "Add items before accepting cash.");

        var cash = sale.Header.Cash ?? new CashSettlement(unpaid, []);
        // After a cancel, every entry is voided and the sale is Open, so SaleTotal is refreshed to
        // the current unpaid total, which lets items change between attempts. Once live cash
        // exists the total is fixed, and any change raises SaleConflictException.
        if (sale.Header.Status == "Open" && cash.Received == 0)
            cash = cash with { SaleTotal = unpaid };
        if (cash.SaleTotal != unpaid)
            throw new SaleConflictException(
                "The sale total changed after cash was accepted.");
        cash = cash with
        {
            Entries = cash.Entries.Append(new CashEntry(
                operationId, amount, now)).ToArray()
        };

        // Example: with 20.00 unpaid, accepting 5.00 gives Balance 15.00 and CashTendering.
        // Accepting another 20.00 then gives Received 25.00, Balance 0 and Change 5.00, with the
        // sale CashSettled and CompletedAt set.
        var header = sale.Header with
        {
            Revision = checked(sale.Header.Revision + 1),
            Status = cash.Balance == 0 ? "CashSettled" : "CashTendering",
            Cash = cash,
            CompletedAt = cash.Balance == 0 ? now : null
        };
        return sale with { Header = header };
    }
}
