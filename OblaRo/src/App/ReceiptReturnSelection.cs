/*
 * Pairs a return receipt with the sale lines chosen from it; Reference comes from the receipt.
 */
using OblaRo.Core;
namespace OblaRo.App;

internal sealed record ReceiptReturnSelection(ReturnReceipt Source,
    IReadOnlyList<ReceiptSaleLine> Lines)
{
    public string Reference => Source.Reference;
}
