using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;

namespace OblaRo.Wpf;

/// <summary>
/// Owns one cart and all cash-register/sync work. WPF obtains the current sale
/// only by awaiting <see cref="Snapshot"/>; an immutable snapshot proves the UI
/// is rendering one coherent state rather than fields being mutated midway.
/// </summary>
internal sealed partial class PracticeSaleWorkspace
{
    private async Task<string> GiveChangeAsync(TenderEntry selected,
        Action<string>? progress, CancellationToken cancellation)
    {
        // All cart mutation is serialised by this gate, which is always released in the finally
        // below.
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            // Matched by operation id under the gate, so a stale selection throws a conflict
            // rather than cancelling a different entry.
            var current = Current.Header.Tenders?.Active.SingleOrDefault(
                candidate => candidate.OperationId == selected.OperationId)
                ?? throw new SaleConflictException(
                    "The selected payment changed. Select its saved entry again.");
            // An entry of an applied, unvoided card payment cannot be cancelled locally, so the
            // card payment itself is voided instead.
            if (Current.Header.JalreraPayments?.Any(operation =>
                    operation.Id == current.OperationId
                    && operation.State == JalreraPaymentState.Applied
                    && !JalreraPaymentVoids.IsVoided(Current, operation.Id)) == true)
            {
                return await ProcessJalreraVoidAsync(current.OperationId, null,
                    progress, cancellation);
            }
            await _session.CancelTenderAsync(current.OperationId);
            Publish();
            return "Payment entry cancelled · Other payments and items preserved";
        }
        finally { _gate.Release(); }
    }
    private async Task<CompletedSale> ApprovePaidSaleAsync(
        Guid saleId, long revision, bool cash)
    {
        // A fresh id per attempt lets a failed call be matched against the journalled tender that
        // carries it.
        var operation = Guid.NewGuid();
        try
        {
            await Execute(async session =>
            {
                RequireUnchangedSale(saleId, revision);
                if (cash)
                {
                    await session.AcceptTenderAsync(operation, TenderKind.Cash,
                        DualPricing.Due(session.Current, TenderKind.Cash));
                    return;
                }
                // The approved PINPAD payment is applied under its own operation id, which
                // becomes the id of its tender entry.
                var approved = session.Current.Header.JalreraPayments?.SingleOrDefault(
                    candidate => candidate.State == JalreraPaymentState.Approved)
                    ?? throw new InvalidOperationException("No approved PINPAD payment is waiting.");
                operation = approved.Id;
                await session.ApplyJalreraAsync(approved.Id);
            });
        }
        catch when (Ready && Current.Header.SaleId == saleId && Settled
            && Current.Header.Tenders?.Active.Any(
                candidate => candidate.OperationId == operation) == true)
        {
            // The tendered row still exists in this touchscreen's journal,
            // so the payment is recorded and the sale is completed from it.
        }
        // The JALRERA AID and payment method are already SigPad-owned and
        // durably journalled before this point.  The receipt and AccountDb
        // points become a retryable, offline-sync side effect instead of
        // reporting “No sale was recorded”.
        QueuePaidSaleCompletion();
        return CompletedSale.Read(Current);
    }
    private async Task<IReadOnlyList<CustomerAccount>> SearchAccountsAsync(
        string? query, CancellationToken cancellation)
    {
        // The timer only schedules work. SQLite runs without holding the
        // sale gate, so a slow/empty search cannot freeze the visible sale;
        // Execute/CompleteSale will queue and publish their own fresh choices.
        if (_store is null) throw new InvalidOperationException("Open the account workspace first.");
        // At most 12 retries 400 ms apart, roughly 4.8 s, then one final search whose result is
        // returned even if empty.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var hits = await Task.Run(()
                => _store.FindCachedAccounts(query ?? string.Empty), cancellation);
            // An empty result only triggers a retry while a lookup is still pending; with no
            // pending lookup, the empty list is the answer.
            if (hits.Count > 0 ||
                await Task.Run(_store.ReadAccountLookup, cancellation) is null) return hits;
            await Task.Delay(400, cancellation);
        }
        return await Task.Run(() => _store.FindCachedAccounts(query ?? string.Empty), cancellation);
    }
}
