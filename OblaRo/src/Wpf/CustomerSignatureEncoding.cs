using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// How a customer signature is encoded in the journal (stored as its number, which the evidence
/// hash also covers): an ink PNG, or Windows Ink Serialized Format as the WPF InkCanvas saves it.
/// </summary>
internal enum CustomerSignatureEncoding
{
    InkPngRfc2144 = 1,
    WindowsInkIsf = 2,
}

/// <summary>The receipt of a signature saved in (or found in) the customer signature journal.</summary>
internal sealed record SavedCustomerSignature(
    Guid RequestId,
    Guid PaymentOperationId,
    Guid SaleId,
    long SaleRevision,
    int Station,
    TenderKind Tender,
    CustomerSignatureEncoding Encoding,
    DateTimeOffset SavedAt,
    int ByteLength,
    string EvidenceHash,
    string JournalPath,
    string EvidenceKey);
