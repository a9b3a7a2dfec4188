/*
 * Builds customer-facing screens in two forms: a 40-column, 8-row text frame for a line display,
 * and a 22-item list passed to CustomerDisplayGraphicFrame.Encode for a graphic display. Sale and
 * GraphicSale read the same state: received money and balance come from the tender ledger once it
 * has received money, else from the cash settlement when the sale is not Open, else from the
 * totals. Each graphic builder also places a text frame in item 21, so both forms are sent
 * together. Frame fits every row to exactly 40 characters. The two records at the end validate a
 * customer-screen checkout request and the progress reported for it.
 */
namespace OblaRo.Core;

using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using OblaRo.Devices;
using System.Text.Json;

public static class CustomerDisplayView
{
    public const int Columns = 40;
    public const int Rows = 8;

    public static bool SeikoEnabled(int printerType,
        int displayType) => printerType == 2 || displayType == 3;

    public static string Welcome(string store) => Frame(Center(store), "",
        Center("WELCOME"), Center("Thank you for shopping with us"), "", "", "", "");

    /// <summary>
    /// Only the last line whose Borrador is 0 is shown, and the welcome screen replaces the sale
    /// when there is none. A negative total switches to refund wording; once the status is
    /// CashSettled or TenderSettled the last row shows change instead of the balance.
    /// </summary>
    public static string Sale(SaleSnapshot sale, SaleTotals totals, string store)
    {
        var last = sale.Lines.LastOrDefault(x => x.Borrador == 0);
        if (last is null) return Welcome(store);
        // An untouched ledger (Received of zero) counts as absent, so the cash settlement or the
        // totals are used instead.
        var ledger = sale.Header.Tenders is
        { Received: > 0 } value ? value : null;
        var cash = sale.Header.Status is "Open" ? null : sale.Header.Cash;
        var received = ledger?.Received ?? cash?.Received ?? 0;
        var balance = ledger?.SignedBalance ?? cash?.Balance ?? totals.Total;
        var completed = sale.Header.Status
            is "CashSettled" or "TenderSettled";
        var change = ledger?.Change ?? cash?.Change ?? 0;
        // A pending Jalrera or eWIC payment replaces the change or balance row, since that amount is
        // not final yet.
        var pending = JalreraPayments.Pending(sale) is not null
            || EwicPayments.Pending(sale) is not null;
        return Frame(Center(store),
            Center(completed ? totals.Total < 0 ? "REFUND COMPLETE"
                : "THANK YOU" : totals.Total < 0 ? "RETURN"
                : "YOUR PURCHASE"),
            Clean(last.Descrip),
            Pair(last.Cant.ToString("0.####", CultureInfo.InvariantCulture)
                + " x " + Money(last.Price),
                Money(last.Priceext)),
            Pair("Subtotal", Money(totals.Subtotal)),
            Pair("Tax / Deposit", $"{Money(totals.Tax)} / {Money(totals.Deposit)}"),
            Pair(received > 0
                ? totals.Total < 0 ? "Refund paid" : "Paid" : "Total",
                Money(received > 0 ? received : totals.Total)),
            pending ? Center("PAYMENT PENDING")
                : Pair(completed ? totals.Total < 0 ? "Refund remaining" : "Change"
                    : totals.Total < 0 ? "Refund due" : "Balance due",
                Money(completed ? change : balance)));
    }

    public static string Test(string store) => Frame(Center(store),
        Center("DSP-A01 DISPLAY TEST"), "", Center("POS for .NET connected"),
        Center("40 columns / 8 rows"), "",
        Center("No sale has been recorded"), Center("OblaRo"));

    /// <summary>
    /// Item slots: 0 store (up to 32 chars), 1 title, 2 line count, 3 to 14 four groups of
    /// description, quantity and extended price, 15 subtotal, 16 tax, 17 and 18 the amount label
    /// and value, 19 a footer, 20 a state keyword, 21 the text frame from Sale.
    /// </summary>
    public static string GraphicSale(SaleSnapshot sale, SaleTotals totals,
        string store)
    {
        static string Short(string value, int max)
        {
            value = Clean(value);
            return value[..Math.Min(value.Length, max)];
        }
        var items = Enumerable.Repeat("", 22).ToArray();
        var detail = sale.Lines.Where(x => x.Borrador == 0).ToArray();
        var recent = detail.TakeLast(4).ToArray();
        var ledger = sale.Header.Tenders is { Received: > 0 } value ? value : null;
        var cash = sale.Header.Status is "Open" ? null : sale.Header.Cash;
        var received = ledger?.Received ?? cash?.Received ?? 0;
        var balance = ledger?.SignedBalance ?? cash?.Balance ?? totals.Total;
        var completed = sale.Header.Status is "CashSettled"
            or "TenderSettled";
        var pending = JalreraPayments.Pending(sale) is not null
            || EwicPayments.Pending(sale) is not null;
        items[0] = Short(store, 32);
        items[1] = completed ? "THANK YOU"
            : totals.Total < 0 ? "RETURN" : "YOUR PURCHASE";
        items[2] = detail.Length.ToString(CultureInfo.InvariantCulture) + " items";
        for (var index = 0; index < recent.Length; index++)
        {
            // The recent lines fill the bottom groups so the newest always lands in the last one.
            // Example: with two lines, index 0 goes to 3 + 2*3 = 9 and index 1 to 12, leaving 3 to
            // 8 blank.
            var offset = 3 + (4 - recent.Length + index) * 3;
            items[offset] = Short(recent[index].Descrip, 34);
            items[offset + 1] = recent[index].Cant.ToString(
                "0.####", CultureInfo.InvariantCulture);
            items[offset + 2] = Money(recent[index].Priceext);
        }
        items[15] = Money(totals.Subtotal);
        items[16] = Money(totals.Tax);
        items[17] = completed
            ? totals.Total < 0 ? "Refund remaining" : "Your change"
            : totals.Total < 0 ? "Refund due"
                : received > 0 ? "Balance due" : "Total to pay";
        items[18] = Money(completed ? ledger?.Change ?? cash?.Change ?? 0
            : received > 0 ? balance : totals.Total);
        items[19] = completed
            ? $"Paid {Money(received)} Total {Money(totals.Total)}"
            : totals.Deposit != 0 || totals.Discount != 0
                ? $"Dep {Money(totals.Deposit)} Disc {Money(totals.Discount)}"
                : received > 0 ? $"Paid {Money(received)}"
                : "Thank you for shopping";
        items[20] = completed ? "paid"
            : pending ? "pending" : totals.Total < 0 ? "refund" : "sale";
        // These overrides run after the defaults and the empty-sale check runs last, so a sale
        // with no lines shows the welcome state even while a payment is pending.
        if (pending)
        {
            items[1] = "PAYMENT PENDING";
            items[19] = "Awaiting confirmation";
        }
        if (detail.Length == 0)
        {
            items[1] = "WELCOME";
            items[20] = "welcome";
            items[19] = "Thank you for shopping";
        }
        items[21] = Sale(sale, totals, store);
        return CustomerDisplayGraphicFrame.Encode(items);
    }

    public static string GraphicTest(string store)
    {
        var items = Enumerable.Repeat("", 22).ToArray();
        items[0] = Clean(store)[..Math.Min(Clean(store).Length, 32)];
        items[1] = "DISPLAY TEST";
        items[2] = "4 sample items";
        var sample = new[]
        {
            ("Whole milk", "1", "$4.99"), ("Whole wheat bread", "1", "$2.79"),
            ("Bananas", "1.25", "$1.24"), ("Soda", "1", "$2.50")
        };
        for (var index = 0; index < sample.Length; index++)
        {
            items[3 + index * 3] = sample[index].Item1;
            items[4 + index * 3] = sample[index].Item2;
            items[5 + index * 3] = sample[index].Item3;
        }
        items[15] = "$11.52";
        items[16] = "$0.16";
        items[17] = "Total to pay";
        items[18] = "$11.68";
        items[19] = "DEMO - no sale recorded";
        items[20] = "test";
        items[21] = Test(store);
        return CustomerDisplayGraphicFrame.Encode(items);
    }

    public static string GraphicClosed(string store)
    {
        var items = Enumerable.Repeat("", 22).ToArray();
        var clean = Clean(store);
        items[0] = clean[..Math.Min(clean.Length, 32)];
        items[20] = "closed";
        items[21] = Frame(Center(clean), "",
            Center("REGISTER CLOSED"), "",
            Center("Thank you for visiting us"), "", "", "");
        return CustomerDisplayGraphicFrame.Encode(items);
    }

    /// <summary>A notice to the customer on the amber "pending" screen: the store, a title and one detail line.</summary>
    public static string GraphicNotice(string store, string title, string detail)
    {
        static string Short(string value)
        {
            value = Clean(value);
            return value[..Math.Min(value.Length, Columns)];
        }
        var items = Enumerable.Repeat("", 22).ToArray();
        var clean = Clean(store);
        items[0] = clean[..Math.Min(clean.Length, 32)];
        items[1] = Short(title);
        items[19] = Short(detail);
        items[20] = "pending";
        items[21] = Frame(Center(clean), "", Center(title), "", Center(detail), "", "", "");
        return CustomerDisplayGraphicFrame.Encode(items);
    }

    /// <summary>
    /// Negative amounts print as -$1.50, with the sign before the dollar sign.
    /// </summary>
    private static string Money(decimal value) =>
        value.ToString("$0.00;-$0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Decomposes to NFD and drops combining marks, so an accented e becomes a plain e; any
    /// character left outside space to tilde becomes a space, then the ends are trimmed. Null
    /// yields an empty string.
    /// </summary>
    public static string Clean(string? text)
    {
        var builder = new StringBuilder();
        var normalized = (text ?? "").Normalize(NormalizationForm.FormD);
        foreach (var character in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
                builder.Append(character is >= ' ' and <= '~'
                    ? character : ' ');
        return builder.ToString().Trim();
    }

    private static string Fit(string text) => text.Length <= Columns
        ? text.PadRight(Columns) : text[..Columns];

    /// <summary>
    /// Left-pads by half the spare width, rounded down, so "WELCOME" (7 chars) gets 16 spaces; text
    /// over 40 characters is cut by Fit.
    /// </summary>
    private static string Center(string text)
    {
        text = Clean(text);
        return Fit(new string(' ', Math.Max(0, (Columns - text.Length) / 2)) + text);
    }

    /// <summary>
    /// Right-aligns the value and cuts the label so at least one space separates them; with a
    /// six-character value such as $12.34 the label keeps at most 33 characters. The value itself
    /// is not cleaned, and Fit cuts the row at 40.
    /// </summary>
    private static string Pair(string label, string value)
    {
        label = Clean(label);
        var space = Math.Max(0, Columns - value.Length);
        return Fit(label[..Math.Min(label.Length, Math.Max(0, Columns - value.Length - 1))]
            .PadRight(space) + value);
    }

    /// <summary>
    /// Rows past the eighth are dropped, and the rows are joined with no separator.
    /// </summary>
    private static string Frame(params string[] rows) =>
        string.Concat(rows.Take(Rows).Select(Fit));
}
/// <summary>
/// Validate throws InvalidDataException when the progress belongs to another request or the tip is
/// negative, above 99,999,999.99, or has more than two decimal places.
/// </summary>
public sealed record CustomerScreenCheckoutProgress(Guid RequestId,
CustomerScreenCheckoutStage Stage,decimal Tip)
{
    public void Validate(CustomerScreenCheckoutRequest request)
    {
        if(RequestId!=request.RequestId||Tip<0m
            ||Tip>99999999.99m||Tip!=decimal.Round(Tip,2))
            throw new System.IO.InvalidDataException(
                "The customer checkout progress is invalid.");
    }
}

/// <summary>
/// Validate rejects empty ids, a negative expected revision, any tender other than Cash, Credit or
/// Debit, and bad amounts: TipBase may be zero but PaymentAmount must be positive, both capped at
/// 99,999,999.99 with at most two decimals (1.005 fails because rounding to two places changes it).
/// </summary>
public sealed record CustomerScreenCheckoutRequest(Guid RequestId,Guid SaleId,
long ExpectedRevision,TenderKind Tender,decimal TipBase,decimal PaymentAmount,
bool SignatureRequired)
{
    public void Validate()
    {
        if(RequestId==Guid.Empty||SaleId==Guid.Empty||ExpectedRevision<0)
            throw new ArgumentException(
                "The customer checkout identity is invalid.");
        if(Tender is not (TenderKind.Cash or TenderKind.Credit
            or TenderKind.Debit))
            throw new ArgumentException("Customer checkout is available only "
                +"for Cash, Credit or Debit.");
        if(TipBase<0||PaymentAmount<=0||TipBase>99999999.99m
            ||PaymentAmount>99999999.99m||TipBase!=decimal.Round(TipBase,2)
            ||PaymentAmount!=decimal.Round(PaymentAmount,2))
            throw new ArgumentException(
                "The customer checkout amounts are invalid.");
    }
}
