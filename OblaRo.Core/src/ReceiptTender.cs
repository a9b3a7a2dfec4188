/*
 * One payment line on a receipt, with its kind, name and amount.
 */
namespace OblaRo.Core;
public sealed record ReceiptTender(TenderKind Kind, string Name, decimal Amount);
