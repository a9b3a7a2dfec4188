/*
 * Accepts a card or WIC payment confirmed outside the POS and tags the resulting tender entry with
 * its interface code. It first checks the interface code, the tender kind and any earlier record
 * under the same operation id. It then hands the amount to TenderCheckout.AcceptManual. Only a new
 * snapshot from that call gets its entry tagged.
 */
using OblaRo.Core;

namespace OblaRo.Core;

/// <summary>
/// Records a card payment completed outside the POS. Amounts are validated by tender checkout;
/// this workflow only tags the accepted entry with the payment interface it came through.
/// </summary>
public static class ExternalCardPayments
{
    /// <summary>
    /// Interface codes 0 and 1 both count as having no payment interface; every other value is
    /// rejected by Accept.
    /// </summary>
    public static bool NoInterface(int typeServer) => typeServer is 0 or 1;

    public static SaleSnapshot Accept(
        SaleSnapshot sale,
        Guid operationId,
        TenderKind kind,
        decimal amount,
        int typeServer,
        DateTimeOffset now,
        Guid? customerCheckoutRequestId = null,
        long? customerCheckoutExpectedRevision = null)
    {
        // Because && binds tighter than ||, this throws when the interface code is not 0 or 1, or
        // when the kind is neither electronic nor WIC.
        if (!NoInterface(typeServer) || !JalreraPayments.Electronic(kind) && kind != TenderKind.Wic)
            throw new InvalidOperationException("External card payments require payment interface None.");
        if (sale.Header.JalreraPayments?.Any(x => x.Id == operationId) == true)
            throw new SaleConflictException("A PINPAD request cannot be changed into an external payment.");
        var existing = sale.Header.Tenders?.Entries.SingleOrDefault(x => x.OperationId == operationId);
        // A repeated call for the same operation must carry the same interface code as the entry
        // already recorded.
        if (existing is not null && existing.ExternalInterface != typeServer)
            throw new SaleConflictException("This payment already has a different interface confirmation.");
        // The revision check only applies to a first acceptance tied to a Customer Screen request;
        // a replay of an existing entry skips it.
        if (existing is null && customerCheckoutRequestId.HasValue
            && customerCheckoutExpectedRevision != sale.Header.Revision)
            throw new SaleConflictException("The sale changed after the Customer Screen response.");
        var before = sale;
        sale = TenderCheckout.AcceptManual(sale, operationId, kind, amount, now, true, null, 0m,
            customerCheckoutRequestId, customerCheckoutExpectedRevision);
        // When AcceptManual returns the same instance, it passes through untagged; otherwise only
        // the entry with this operation id gets ExternalInterface.
        return ReferenceEquals(sale, before)
            ? sale
            : sale with
            {
                Header = sale.Header with
                {
                    Tenders = sale.Header.Tenders with
                    {
                        Entries = sale.Header.Tenders.Entries.Select(x => x.OperationId == operationId
                            ? x with { ExternalInterface = typeServer }
                            : x).ToArray()
                    }
                }
            };
    }
}
