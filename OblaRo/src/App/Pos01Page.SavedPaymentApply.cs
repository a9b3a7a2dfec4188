/*
 * Applies already approved eWIC and JALRERA payment operations to the active sale and cancels
 * saved tender entries. Each apply calls the cart session; if that call throws, the sale is read
 * back from the store and accepted only when the stored operation is Applied, has a response, and
 * matches the original station, cashier, reference, invoice and terminal. When it matches, the
 * session field is replaced with one rebuilt from the stored sale. SaveApprovedEwicAsync wraps the
 * eWIC apply, checks the resulting session against the sale captured before it, and then queues
 * follow-up work.
 */
using System.Text.Json;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Returns true when the applied payment is checked and its follow-up is started; any mismatch
    /// or missing state throws SaleConflictException instead of returning false.
    /// </summary>
    private async Task<bool> SaveApprovedEwicAsync(
        EwicPaymentOperation operation,
        EwicPaymentDialog dialog)
    {
        // Captured before applying because ApplySavedEwic may replace the session field with a
        // recovered one.
        SaleSnapshot original = session?.Current
            ?? throw new SaleConflictException("The original eWIC sale session is unavailable.");
        SqliteSaleStore matching = store
            ?? throw new SaleConflictException("The original eWIC sale storage is unavailable.");
        dialog.Report("Saving approved eWIC payment…");
        await ApplySavedEwic(operation.Id);
        SaleSnapshot? current = session?.Current;
        EwicPaymentOperation? saved = current?.Header.EwicPayments?
            .SingleOrDefault(item => item.Id == operation.Id);
        // Confirms that the session still belongs to the same sale, station and cashier, and that
        // the saved operation matches the one that was approved. Terminal data is compared through
        // its JSON text, so two separately built but equal objects count as matching.
        if (current == null
            || current.Header.SaleId != original.Header.SaleId
            || current.Header.Station != original.Header.Station
            || current.Header.Cashier != original.Header.Cashier
            || saved == null
            || saved.State != EwicPaymentState.Applied
            || saved.Response == null
            || saved.EcrReference != operation.EcrReference
            || saved.Invoice != operation.Invoice
            || saved.TargetId != operation.TargetId
            || JsonSerializer.Serialize(saved.Terminal) != JsonSerializer.Serialize(operation.Terminal))
        {
            throw new SaleConflictException(
                "The saved eWIC payment does not match its original sale and operation.");
        }
        // These run after the identity checks, so they validate the saved operation rather than
        // the caller's copy.
        OblaRo.Core.EwicPayments.ValidateApproval(saved, saved.Response);
        OblaRo.Core.EwicPayments.ValidateCompleted(current);
        Guid saleId = current.Header.SaleId;
        // The saleId and store come from the checked snapshot and the store captured at entry, not
        // from later reads of the fields.
        QueueAppliedEwicWork(saleId, saved.Invoice, matching);
        NotifySavedEwicCardRemoval(saved, dialog, saleId);
        return true;
    }

    private async Task ApplySavedEwic(Guid operationId)
    {
        SaleSnapshot original = session!.Current;
        EwicPaymentOperation operation = original.Header.EwicPayments!
            .Single(item => item.Id == operationId);
        try
        {
            // A failure here may come after the payment was already stored, so the catch reads
            // storage back before giving up.
            await session!.ApplyEwicAsync(operationId);
        }
        catch (Exception failure)
        {
            PaidSaleDiagnostics.Report(
                "Kiosk.EwicApplyReadback",
                original.Header.SaleId,
                operation.Invoice,
                "Review",
                failure);
            // The read runs on the thread pool. The sale id is not compared below because the read
            // is keyed by it.
            SaleSnapshot? durable = await Task.Run(() => store!.ReadSavedActiveSale(
                original.Header.SaleId));
            EwicPaymentOperation? recovered = durable?.Header.EwicPayments?
                .SingleOrDefault(item => item.Id == operationId);
            // An eWIC readback is accepted only with every field below matching. With any
            // mismatch, or no stored sale, the original failure is rethrown.
            if (durable == null
                || recovered == null
                || recovered.State != EwicPaymentState.Applied
                || recovered.Response == null
                || durable.Header.Station != original.Header.Station
                || durable.Header.Cashier != original.Header.Cashier
                || recovered.EcrReference != operation.EcrReference
                || recovered.Invoice != operation.Invoice
                || recovered.TargetId != operation.TargetId
                || JsonSerializer.Serialize(recovered.Terminal) != JsonSerializer.Serialize(operation.Terminal))
            {
                // A bare throw rethrows the apply failure with its original stack trace.
                throw;
            }
            OblaRo.Core.EwicPayments.ValidateCompleted(durable);
            // The session is replaced, so callers must read session.Current again rather than
            // reuse earlier snapshots.
            session = RecoveredSession(durable);
        }
    }

    /// <summary>
    /// Follows the eWIC recovery path, but the readback must also match amount, tip and kind.
    /// </summary>
    private async Task ApplySavedJalrera(Guid operationId)
    {
        SaleSnapshot original = session!.Current;
        JalreraPaymentOperation operation = original.Header.JalreraPayments!
            .Single(item => item.Id == operationId);
        try
        {
            await session!.ApplyJalreraAsync(operationId);
        }
        catch (Exception failure)
        {
            PaidSaleDiagnostics.Report(
                "Kiosk.JalreraApplyReadback",
                original.Header.SaleId,
                operation.Invoice,
                "Review",
                failure);
            SaleSnapshot? durable = await Task.Run(() => store!.ReadSavedActiveSale(
                original.Header.SaleId));
            JalreraPaymentOperation? recovered = durable?.Header.JalreraPayments?
                .SingleOrDefault(item => item.Id == operationId);
            if (durable == null
                || recovered == null
                || recovered.State != JalreraPaymentState.Applied
                || recovered.Response == null
                || durable.Header.Station != original.Header.Station
                || durable.Header.Cashier != original.Header.Cashier
                || recovered.EcrReference != operation.EcrReference
                || recovered.Invoice != operation.Invoice
                || recovered.Amount != operation.Amount
                || recovered.Tip != operation.Tip
                || recovered.Kind != operation.Kind
                || JsonSerializer.Serialize(recovered.Terminal) != JsonSerializer.Serialize(operation.Terminal))
            {
                throw;
            }
            OblaRo.Core.JalreraPayments.ValidateCompleted(durable);
            session = RecoveredSession(durable);
        }
    }

    /// <summary>
    /// Returns silently when there is no session or authorization is refused.
    /// </summary>
    private async Task CancelPaymentEntryAsync(TenderEntry payment)
    {
        CartSession? cancelSession = session;
        if (cancelSession == null)
        {
            return;
        }
        Guid saleId = cancelSession.Current.Header.SaleId;
        if (!await AuthorizePaymentCancellationAsync())
        {
            return;
        }
        // Authorization awaits user input, so the session, sale or tender may have changed
        // meanwhile; the payment must still be an active tender of the same session and sale.
        if (!ReferenceEquals(session, cancelSession)
            || cancelSession.Current.Header.SaleId != saleId
            || cancelSession.Current.Header.Tenders?.Active
                .Any(item => item.OperationId == payment.OperationId) != true)
        {
            throw new SaleConflictException("The selected payment changed. Select its saved entry again.");
        }
        // JALRERA card payments go through a terminal void rather than a plain tender cancel.
        if (cancelSession.Current.Header.JalreraPayments?
                .Any(operation => operation.Id == payment.OperationId) == true)
        {
            await ProcessJalreraVoidAsync(payment.OperationId, null);
            return;
        }
        await cancelSession.CancelTenderAsync(payment.OperationId);
        // Only eWIC and EBT cash cancellations refresh the eWIC estimate and rebuild the rows.
        if (payment.Kind == TenderKind.Ewic || payment.Kind == TenderKind.EbtCash)
        {
            await RefreshEwicEstimate();
            RebuildRows();
        }
        Status("Payment entry cancelled · Other payments and items preserved", false);
    }
}
