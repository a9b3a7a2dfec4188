using System.Globalization;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>The texts of a saved receipt's tile in the ticket browser: amount, invoice, date and kind.</summary>
internal static class ReceiptDisplayText
{
    public static string ByMoney(decimal total) => "$" + Ui.Money(total);

    /// <summary>The invoice as saved; a receipt without one shows a dash.</summary>
    public static string ByInvoice(string? invoice) => string.IsNullOrWhiteSpace(invoice) ? "-" : invoice.Trim();

    public static string ByDate(DateTimeOffset date, CultureInfo? culture = null)
        => date.ToString("MM/dd/yyyy", culture ?? CultureInfo.CurrentCulture);

    public static string ByKind(ReceiptDocumentKind kind) => kind switch
    {
        ReceiptDocumentKind.Sale => "Sale",
        ReceiptDocumentKind.Card => "Card",
        ReceiptDocumentKind.Cancellation => "Cancellation",
        ReceiptDocumentKind.AccountPayment => "Account payment",
        ReceiptDocumentKind.JalreraResponse => "Terminal response",
        ReceiptDocumentKind.EwicCardCreationEvidence => "eWIC card",
        ReceiptDocumentKind.Inquiry => "Inquiry",
        ReceiptDocumentKind.KitchenTicket => "Kitchen ticket",
        ReceiptDocumentKind.NoSaleDrawer => "No sale",
        ReceiptDocumentKind.PaidOutDrawer => "Paid out",
        ReceiptDocumentKind.PosEnvironment => "Station report",
        _ => kind.ToString(),
    };
}
