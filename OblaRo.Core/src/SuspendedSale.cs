/*
 * Enforces the rules for parking and recalling sales. It normalizes the name a sale is saved under
 * and refuses sales that have taken any payment or card void. It also turns a scanned recall
 * barcode into a 12-digit reference.
 */
namespace OblaRo.Core;

public sealed record SuspendedSale(Guid Id, string Name, string Reference, int Station, int Cashier, DateTimeOffset SavedAt, int ItemCount, decimal Total);
public sealed record SuspendResult(SuspendedSale Suspended, SaleSnapshot Current);

public static class SuspendedSaleRules
{
    public static string NormalizeName(string name)
    {
        // Trimming comes before the length check, so a whitespace-only name fails.
        string normalized = name.Trim().ToUpperInvariant();
        if (normalized.Length is < 1 or > 40 || normalized.Any(char.IsControl))
            throw new ArgumentException("Enter a name from 1 to 40 characters.");
        return normalized;
    }

    public static void RequireSuspendable(SaleSnapshot sale)
    {
        RequireUnpaid(sale);
        if (sale.Header.JalreraVoids is { Count: > 0 })
            throw new InvalidOperationException("Finish or cancel this sale before suspending it; its card VOID records belong to this sale.");
    }

    public static void RequireUnpaid(SaleSnapshot sale)
    {
        // Any pending void, any status other than "Open", any cash or tender received, or a
        // nonzero EwicSale blocks the sale.
        if (JalreraPaymentVoids.Pending(sale) is not null || sale.Header.Status != "Open"
            || (sale.Header.Cash?.Received ?? 0) != 0 || (sale.Header.Tenders?.Received ?? 0) != 0
            || sale.Header.EwicSale != 0)
            throw new InvalidOperationException("Complete the payment or return to items before suspending or recalling a sale.");
    }

    public static string? RecallReference(string scanned)
    {
        string reference = scanned.Trim();
        static bool AllDigits(string s) => s.All(x => x is >= '0' and <= '9');
        // This is the EAN-13 check digit. The first twelve digits are weighted 1,3,1,3,…, and the
        // check digit is (10 − sum mod 10) mod 10.
        static bool Valid(string s) => s.Length == 13 && ((10 - s[..12].Select((x, i) => (x - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10) % 10 == s[12] - '0');
        if (!reference.StartsWith("4444", StringComparison.Ordinal) || !AllDigits(reference))
            return null;
        // A 12-digit reference is returned as is. A 13-digit one must have a valid check digit,
        // which is then dropped. Anything else gives null.
        return reference.Length == 12 ? reference :
            reference.Length == 13 && Valid(reference) ? reference[..12] : null;
    }
}
