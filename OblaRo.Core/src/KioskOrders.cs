/*
 * Prepares a kiosk checkout to be handed off as an unpaid order and restored later. Normalize
 * checks the sale against the handoff rules and renumbers its lines. Encode serializes the result,
 * and Decode verifies the JSON against a fingerprint before deserializing and normalizing it
 * again. Reference builds a short order code from the sale's id and creation time.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace OblaRo.Core;

public sealed record KioskCartRow(
    Guid Id,
    string Name,
    decimal Quantity,
    string Cash,
    string Credit,
    IReadOnlyList<string> Options);
public sealed record KioskMoneyRow(string Name, string Cash, string Credit);
public sealed record KioskSaleView(
    Guid SaleId,
    long Revision,
    string Status,
    bool Dual,
    bool PaymentPending,
    string Service,
    IReadOnlyList<KioskCartRow> Items,
    IReadOnlyList<KioskMoneyRow> Summary,
    string CashDue,
    string CreditDue,
    IReadOnlyList<KioskMoneyRow> Payments);
public static class KioskOrders
{
    public static string Reference(SaleSnapshot sale)
    {
        var hash = CommercialSaleRules.Fingerprint(
            sale.Header.SaleId.ToString("N") + "|" +
            sale.Header.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        // The station is padded to three digits, so station 7 gives "K007-" and 15 hash characters
        // complete the 20-character code; a station above 999 lengthens the prefix and shortens
        // the hash part.
        var prefix = "K" + sale.Header.Station.ToString("000") + "-";
        return prefix + hash.Substring(0, 20 - prefix.Length);
    }
    public static string? OrderName(bool required, string? value) =>
        required ? NamedOrderRules.Name(value ?? "") : null;

    public static SaleSnapshot Normalize(SaleSnapshot sale)
    {
        SuspendedSaleRules.RequireUnpaid(sale);
        SaleTips.Amount(sale);
        if (sale.Header.KioskDailyNumber is { } number &&
            (number.Number < 1 || number.Day == default))
        {
            throw new InvalidDataException("The daily pickup number is invalid.");
        }
        if (!sale.Header.KioskOrder || sale.Header.TransactionType != 1 ||
            sale.Header.Customer is not null || sale.Header.Loyalty is not null ||
            sale.Header.StoreCredit is not null || sale.Header.Order is not null)
        {
            throw new InvalidOperationException(
                "This checkout cannot be handed off as an unpaid kiosk order.");
        }
        // Lines with a nonzero Borrador are dropped before any check, so they never count toward
        // the 10000 limit or the decoded row count.
        var lines = sale.Lines.Where(x => x.Borrador == 0).OrderBy(x => x.Noline).ToArray();
        if (lines.Length is < 1 or > 10000 || lines.Any(x => x.Cant <= 0 || x.Refund != 0))
            throw new InvalidOperationException("An unpaid order with active items is required.");
        // Kept lines are renumbered from 1 in their old order: Nolines 3, 7 and 9 become 1, 2 and
        // 3, a child with Nparent 7 gets 2, and a parent not among the kept lines maps to 0. A
        // duplicate Noline makes ToDictionary throw.
        var numbers = lines.Select((x, i) => (x.Noline, Value: i + 1))
            .ToDictionary(x => x.Noline, x => x.Value);
        return sale with
        {
            Lines = lines.Select(x => x with
            {
                Noline = numbers[x.Noline],
                Nparent = numbers.GetValueOrDefault(x.Nparent)
            }).ToArray()
        };
    }

    public static string Encode(SaleSnapshot sale)
    {
        var json = JsonSerializer.Serialize(Normalize(sale));
        if (json.Length > 4_000_000)
            throw new InvalidOperationException("This order exceeds the handoff size limit.");
        return json;
    }
    public static SaleSnapshot Decode(string json, string expectedHash, int rows)
    {
        // Size and fingerprint are checked before parsing, and the parsed sale passes Normalize
        // again, so it must still meet every handoff rule.
        if (json.Length is < 1 or > 4_000_000 ||
            CommercialSaleRules.Fingerprint(json) != expectedHash)
        {
            throw new InvalidDataException(
                "The saved order details could not be verified. Ask a team member to review the order.");
        }
        var sale = Normalize(JsonSerializer.Deserialize<SaleSnapshot>(json) ??
            throw new InvalidDataException("The saved order is incomplete."));
        // The count is taken after Normalize has dropped Borrador lines.
        if (sale.Lines.Count != rows)
            throw new InvalidDataException("The saved order item count changed.");
        return sale;
    }
}
