/*
 * Builds a 41-column text receipt for a customer account payment and wraps it into a receipt
 * document. Format validates the request first. It then writes a header, one row per invoice
 * allocation with an optional discount row, the tender lines, the balance due and a signature
 * block, and uppercases the whole text. Document reuses Format for its body and the same fallback
 * receipt number.
 */
namespace OblaRo.Core;
using System.Globalization;

public static class AccountPaymentReceipt
{
    public static string Format(AccountPaymentRequest request)
    {
        static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        // Pads the left text so the right text ends at column 41, with at least one space between.
        // For example, "PAY" with "12.50" pads to 36 characters, giving 41. A 40-character left
        // text with "12.50" pads to 41, so the line runs to 46 characters instead of overlapping.
        static string Row(string left, string right) => left.PadRight(Math.Max(left.Length + 1, 41 - right.Length)) + right;
        AccountPayments.Validate(request);
        // Without a local receipt, the number is the first 12 hex digits of the operation id,
        // formatted without dashes.
        List<string> lines = [Row("NO :" + (request.LocalReceipt ?? request.OperationId.ToString("N")[..12]), request.At.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)), Row("STATION :" + request.Station.ToString("000"), request.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture)), "            PAYMENT RECEIPTS", "", "CUSTOMER: (" + request.Account.CustomerId + ") " + request.Account.Name.ToUpperInvariant(), new string('-', 41), "INVOICE        AMOUNT       PAY   BALANCE", new string('-', 41)];
        foreach (var allocation in request.Allocations)
        {
            // The columns are 11, 10, 10 and 10 characters wide, filling 41. The last column is
            // the outstanding amount minus this payment and discount.
            lines.Add(allocation.Invoice.Number.PadRight(11) + Money(allocation.Invoice.Outstanding).PadLeft(10) + Money(allocation.Payment).PadLeft(10) + Money(allocation.Invoice.Outstanding - allocation.Payment - allocation.Discount).PadLeft(10));
            if (allocation.Discount != 0) lines.Add(Row("DISCOUNT", Money(allocation.Discount)));
        }
        lines.Add(new string('-', 41));
        lines.Add(Row("PAY", Money(request.Paid)));
        if (request.CashReceived > 0) lines.Add(Row("CASH", Money(request.CashReceived)));
        if (request.CheckReceived > 0) lines.Add(Row("CHECK", Money(request.CheckReceived)));
        foreach (var card in request.Cards ?? []) lines.Add(Row(TenderCheckout.Caption(card.Kind).ToUpperInvariant(), Money(card.Amount)));
        if (request.Change > 0) lines.Add(Row("CHANGE", Money(request.Change)));
        // The balance due starts from the account balance, not from the sum of the listed
        // invoices.
        lines.Add(Row("BALANCE DUE", Money(request.Account.Balance - request.Paid - request.Discount)));
        lines.AddRange(["", "", "", new string('-', 25), "SIGNATURE", "", "CASHIER: " + request.Cashier.ToString("00")]);
        // Uppercasing the finished text also uppercases invoice numbers and card captions.
        return string.Join('\n', lines).ToUpperInvariant();
    }
    /// <summary>
    /// The total is paid plus discount, the full amount cleared from invoices. The fallback number
    /// here takes 12 hex digits, as the printed text does.
    /// </summary>
    public static ReceiptDocument Document(AccountPaymentRequest request, ReceiptFormatProfile format) => new(request.OperationId, request.OperationId, null, request.Station, request.Cashier, request.TargetId, request.LocalReceipt ?? request.OperationId.ToString("N")[..12], ReceiptDocumentKind.AccountPayment, new(request.At), request.Paid + request.Discount, "PAYMENT RECEIPTS", Format(request)) { Format = format };
}
