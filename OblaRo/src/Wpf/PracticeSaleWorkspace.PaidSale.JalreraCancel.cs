/*
 * Cancels an integrated PINPAD card payment on the current sale, and reads back a completed sale
 * after a completion error. An already approved void is only applied and printed. Otherwise the
 * original terminal is located and checked, and then either a new void intent is saved before it
 * is sent, or a saved void is recovered from the terminal. The response is recorded, and the
 * reloaded void state decides the outcome. The read-back adopts the finalized snapshot only when
 * the saved active sale serializes identically to it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using System.Linq;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Returns an operator message, which is the printed result for an approved void. A declined or
    /// incomplete void also returns a message and keeps the payment, while a pending or uncertain
    /// one throws.
    /// </summary>
    public async Task<string> CancelJalreraPaymentAsync(
        Guid paymentId,
        JalreraPaymentVoidOperation? operation,
        CancellationToken cancellation,
        Action<string> progress)
    {
        if (_commercial is null)
            throw new InvalidOperationException("Integrated card cancellation is unavailable at this station.");
        // SingleOrDefault also throws if two payments share the ID; a missing list or no match
        // raises SaleConflictException.
        var original = Current.Header.JalreraPayments?.SingleOrDefault(payment => payment.Id == paymentId)
            ?? throw new SaleConflictException("The original PINPAD payment was not found.");

        if (operation?.State == JalreraVoidState.Approved)
        {
            await _session.ApplyJalreraVoidAsync(operation.Id, DateTimeOffset.UtcNow).ConfigureAwait(false);
            Publish();
            return await PrintAppliedJalreraVoidAsync(operation).ConfigureAwait(false);
        }

        // Without a saved operation, the original payment's terminal is used, with its serial
        // taken from the response, or empty if there is none. A CodePay terminal can continue
        // without a serial.
        var terminal = operation?.Terminal ?? original.Terminal with { SerialNumber = original.Response?.TerminalSerial ?? "" };
        if (terminal.CodePay is null && string.IsNullOrWhiteSpace(terminal.SerialNumber))
            throw new SaleConflictException("The original terminal serial number is unavailable. The payment was kept.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 20-second limit covers the terminal lookup and the void call, on top of the caller's
        // cancellation.
        linked.CancelAfter(TimeSpan.FromSeconds(20));
        progress(operation is null
            ? "Locating the original PINPAD…"
            : "Checking the saved cancellation…");
        var found = await ResolveJalreraAsync(
            terminal,
            new Progress<string>(progress),
            linked.Token)
            .ConfigureAwait(false);
        if (found.SerialNumber != terminal.SerialNumber)
            throw new SaleConflictException("The located terminal does not match the original payment. The payment was kept.");
        // The client is built on the thread pool and disposed when the method exits.
        using var terminalClient = await Task.Run(() => new StationPaymentTerminal(found))
            .ConfigureAwait(false);
        JalreraPaymentResponse response;
        if (operation is null)
        {
            // The intent is persisted before VoidAsync runs, so an interrupted attempt leaves a
            // saved operation that later goes through RecoverVoidAsync rather than a fresh void.
            var voidId = Guid.NewGuid();
            await _session.BeginJalreraVoidAsync(
                    paymentId,
                    voidId,
                    TerminalEcrReference.Create(voidId, found),
                    DateTimeOffset.UtcNow)
                .ConfigureAwait(false);
            // The void is re-read from Current so that the terminal call uses the persisted
            // operation.
            operation = JalreraPaymentVoids.Pending(Current)
                ?? throw new SaleConflictException("The cancellation intent could not be saved.");
            Publish();
            progress("Cancelling the card payment on PINPAD…");
            response = await terminalClient.VoidAsync(operation, linked.Token).ConfigureAwait(false);
        }
        else
        {
            progress("Checking the original cancellation result…");
            response = await terminalClient.RecoverVoidAsync(operation).ConfigureAwait(false);
        }

        progress("Saving the terminal cancellation result…");
        await _session.RecordJalreraVoidResponseAsync(operation.Id, response).ConfigureAwait(false);
        Publish();
        var detail = response.Detail;
        // A receipt is scheduled only when the response has a detail and that detail requires
        // automatic output.
        if (detail is not null
            && JalreraResponseDetail.RequiresAutomaticReceipt(response))
            ScheduleJalreraResponseOutput(Current.Header.SaleId, detail.Id);
        // The void is reloaded after recording, because its state now reflects the stored
        // response.
        operation = Current.Header.JalreraVoids.Single(item => item.Id == operation.Id);
        if (operation.State == JalreraVoidState.Approved)
        {
            await _session.ApplyJalreraVoidAsync(operation.Id, DateTimeOffset.UtcNow).ConfigureAwait(false);
            Publish();
            return await PrintAppliedJalreraVoidAsync(operation).ConfigureAwait(false);
        }

        if (operation.State is JalreraVoidState.Pending or JalreraVoidState.Uncertain)
            throw new InvalidOperationException("The cancellation is not confirmed. The original payment was kept. Choose Review cancellation before collecting another payment.");
        return operation.State == JalreraVoidState.Declined
            ? "PINPAD declined the cancellation · Original payment kept"
            : "Card cancellation was not completed · Original payment kept";
    }

    /// <summary>
    /// Returns null when there is no store or the session holds another sale. No payment is resent;
    /// only saved records are read.
    /// </summary>
    private async Task<CompletedSale?> ReadBackCompletedSaleAsync(Guid saleId, Exception originalError) {
        if (_store is null || _session?.Current.Header.SaleId != saleId)
            return null;
        RecordSaleFailure(
            "payment.completion-readback",
            originalError,
            "Checking the original paid snapshot; no payment is sent again.",
            saleId);
        try
        {
            var final = await Task.Run(() => _store.ReadFinalization(saleId)).ConfigureAwait(false);
            if (final is null)
                return null;
            var active = await Task.Run(() => _store.ReadSavedActiveSale(saleId)).ConfigureAwait(false);
            // Any JSON difference is treated as a conflict, which the catch below records before
            // returning null.
            if (active is null
                || JsonSerializer.Serialize(active) != JsonSerializer.Serialize(final.Snapshot))
                throw new SaleConflictException("The original active sale differs from its completed snapshot.");
            var completed = CompletedSale.Read(final.Snapshot);
            ReplaceRecoveredSession(final.Snapshot);
            // Only after the snapshot is adopted is recovery cleared and the completion work
            // queued.
            _recoveryRequired = false;
            QueueAppliedEwicPersistence();
            QueuePaidSaleCompletion();
            PublishPaymentResult();
            return completed;
        }
        catch (Exception readbackError)
        {
            RecordSaleFailure(
                "payment.completion-readback",
                readbackError,
                "Original financial evidence retained; durable paid result could not be confirmed.",
                saleId);
            return null;
        }
    }

}
