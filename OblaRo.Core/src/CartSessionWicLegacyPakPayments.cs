/*
 * eWIC payment steps and external card acceptance. eWIC transitions share SaveJalreraAsync, so a
 * step that returns the same snapshot commits nothing. External card acceptance commits under the
 * caller's operationId after ExternalCardPayments.Accept builds the next sale.
 */
namespace OblaRo.Core;

public sealed partial class CartSession
{
    public Task BeginEwicAsync(EwicPaymentOperation operation) => SaveJalreraAsync(s => EwicPayments.Begin(s, operation));

    public Task RecordEwicAuthorizationAsync(Guid id, EwicAuthorizationResponse response) =>
        SaveJalreraAsync(s => EwicPayments.RecordAuthorization(s, id, response));

    public Task SendEwicPaymentAsync(Guid id, EwicBasket reviewedBasket) =>
        SaveJalreraAsync(s => EwicPayments.PreparePayment(s, id, reviewedBasket));

    public Task CancelEwicReviewAsync(Guid id) => SaveJalreraAsync(s => EwicPayments.CancelReview(s, id));

    public Task RecordEwicAsync(Guid id, EwicPaymentResponse response) => SaveJalreraAsync(s => EwicPayments.Record(s, id, response));

    public Task ApplyEwicAsync(Guid id) => SaveJalreraAsync(s => EwicPayments.Apply(s, id));

    /// <summary>
    /// typeServer and the customer checkout fields pass straight to ExternalCardPayments.Accept
    /// with no checks here.
    /// </summary>
    public async Task AcceptExternalCardAsync(Guid operationId, TenderKind kind, decimal amount,
        int typeServer, Guid? customerCheckoutRequestId = null, long? customerCheckoutExpectedRevision = null)
    {
        await gate.WaitAsync();
        try
        {
            var previous = Current;
            var next = ExternalCardPayments.Accept(previous, operationId, kind, amount, typeServer,
                DateTimeOffset.UtcNow, customerCheckoutRequestId, customerCheckoutExpectedRevision);
            if (ReferenceEquals(previous, next)) return;
            await Task.Run(() => store.Commit(previous, next, operationId));
            Current = next;
        }
        finally { gate.Release(); }
    }
}
