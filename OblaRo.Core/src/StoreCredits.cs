/*
 * Checks store credit codes, numbering seeds and voucher records, and works out how much of a
 * sale's store credit voucher is already spent and how much is left. ValidatePayment ties these
 * together. It first checks the voucher's shape, then that the voucher matches the transaction
 * type, and then that the amount fits the balance.
 */
using System.Globalization;
using System.Linq;

namespace OblaRo.Core;

public sealed record StoreCreditVoucher(string TargetId, string Code, bool Issue, string Invoice = "", decimal OriginalAmount = 0m, decimal ObservedBalance = 0m, DateTime IssuedOn = default);
public sealed record StoreCreditNumberSeed(string TargetId, int Station, int LastUsed);
public static class StoreCredits
{
    public static string Code(string? value)
    {
        string code = value?.Trim() ?? "";
        // After trimming, a code must be 1 to 11 printable ASCII characters, from space (32) to
        // tilde (126). A null value becomes empty and fails.
        if (code.Length is < 1 or > 11 || code.Any(c => c is < (char)32 or > (char)126)) throw new ArgumentException("Enter the store credit number printed on the receipt.");
        return code;
    }

    public static void Validate(StoreCreditNumberSeed seed)
    {
        if (!Target(seed.TargetId) || seed.Station is < 1 or > 99 || seed.LastUsed is < 0 or > 999999)
            throw new ArgumentException("The store credit numbering is invalid.");
    }

    public static void Validate(StoreCreditVoucher voucher, int station)
    {
        // Comparing with Code's trimmed result rejects codes that carry surrounding whitespace.
        if (!Target(voucher.TargetId) || Code(voucher.Code) != voucher.Code)
            throw new ArgumentException("The store credit identity is invalid.");
        if (voucher.Issue)
        {
            // For station 7 the prefix is "07-", so a valid issued code looks like "07-000123":
            // nine characters, six digits, not all zero.
            string prefix = station.ToString("00", CultureInfo.InvariantCulture) + "-";
            if (voucher.Code.Length != 9 || !voucher.Code.StartsWith(prefix, StringComparison.Ordinal) ||
                voucher.Code.AsSpan(3).ContainsAnyExceptInRange('0', '9') || voucher.Code[3..] == "000000")
                throw new ArgumentException("A refund needs its station's six-digit store credit number.");
        }
        else if (voucher.Invoice.Length is < 1 or > 11 || voucher.Invoice.Any(char.IsControl) ||
                 voucher.OriginalAmount <= 0 || voucher.OriginalAmount > 9999999.99m ||
                 voucher.ObservedBalance < 0 || voucher.ObservedBalance > voucher.OriginalAmount ||
                 voucher.OriginalAmount != Pos01Calculator.Numeric(voucher.OriginalAmount, 2) ||
                 voucher.ObservedBalance != Pos01Calculator.Numeric(voucher.ObservedBalance, 2) ||
                 voucher.IssuedOn == default)
            throw new ArgumentException("The store credit record has an invalid amount, balance or original receipt.");
    }

    private static bool Target(string? value)
    {
        // Accepts exactly 64 hexadecimal digits in either case. A null value fails.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    public static decimal Applied(SaleSnapshot sale)
    {
        TenderLedger? ledger = sale.Header.Tenders;
        // Only active store credit tenders count. A sale without a tender ledger gives 0.
        return ledger?.Active.Where(x => x.Kind == TenderKind.StoreCredit).Sum(x => x.Amount) ?? 0;
    }

    public static decimal Available(SaleSnapshot sale)
    {
        StoreCreditVoucher? voucher = sale.Header.StoreCredit;
        // With a balance of 50 and 30 applied, 20 remains. If 60 were applied, the result is
        // clamped to 0. A voucher being issued has no balance to spend.
        return voucher is null || voucher.Issue ? 0 : Math.Max(0, voucher.ObservedBalance - Applied(sale));
    }

    public static void ValidatePayment(SaleSnapshot sale, decimal amount)
    {
        StoreCreditVoucher voucher = sale.Header.StoreCredit ?? throw new InvalidOperationException("Choose the store credit before entering its payment.");
        Validate(voucher, sale.Header.Station);
        // Type 1 needs an existing voucher and type 2 needs a new one. Any other type is rejected.
        if (sale.Header.TransactionType is not (1 or 2) || voucher.Issue != (sale.Header.TransactionType == 2))
            throw new InvalidOperationException("Use an existing store credit for a sale, or a new store credit for a return.");
        // Issued vouchers get no amount cap here.
        if (!voucher.Issue && amount > Available(sale))
            throw new InvalidOperationException("The payment exceeds this store credit's available balance.");
    }
}
