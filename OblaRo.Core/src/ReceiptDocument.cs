namespace OblaRo.Core;

/// <summary>
/// One saved receipt or voucher: the identity fields the stores index, the printable title and
/// text, and the card details. Version is the payload version (1).
/// </summary>
public sealed record ReceiptDocument(
    Guid Id,
    Guid SaleId,
    Guid? PaymentId,
    int Station,
    int Cashier,
    string TargetId,
    string Invoice,
    ReceiptDocumentKind Kind,
    DateTimeOffset CreatedAt,
    decimal Total,
    string Title,
    string Text,
    string Reference = "",
    string Authorization = "",
    string LastFour = "",
    int Version = 1,
    bool EntryRemoved = false)
{
    public ReceiptFormatProfile? Format { get; init; }

    /// <summary>A store-credit certificate printed after the sale receipt.</summary>
    public ReceiptStoreCredit? IssuedStoreCredit { get; init; }
}

/// <summary>An issued store-credit certificate: its code, amount and slip text.</summary>
public sealed record ReceiptStoreCredit(string Code, decimal Amount, string Text);
