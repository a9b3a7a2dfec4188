/*
 * Drives one card payment through the station PINPAD, either starting a new attempt or recovering
 * one already pending in the session. The session's pending operation chooses the path. A saved
 * approval is applied without contacting the terminal. Otherwise the terminal is located, a new
 * operation is persisted before the terminal is charged, and each terminal response is recorded
 * before receipts are printed or the payment is applied. On cancellation or failure the method
 * first looks for an already-applied response, then falls back to an Uncertain result, so the
 * cashier is steered away from charging twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Connection;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>
    /// No shown path returns null: the result is Applied once the payment is saved and applied, or
    /// otherwise the terminal's state, which may be downgraded to Uncertain.
    /// </summary>
    private async Task<JalreraPaymentResponse?> CollectJalreraPaymentAsync(
        JalreraPaymentDialog dialog,
        decimal amount,
        CancellationToken cancellation,
        TenderKind kind,
        decimal kioskTip,
        JalreraPaymentOperation? pending,
        Guid completionSaleId,
        Action<string> printWarning)
    {
        // Only the session's pending operation decides recovery; the pending argument is used only
        // to detect that a CodePay payment under review has since been resolved.
        JalreraPaymentOperation? operation = JalreraPayments.Pending(session.Current);
        if (pending?.Terminal.CodePay is not null && operation is null)
            throw new InvalidOperationException("The original CodePay payment is already resolved. Close this review before starting another payment.");
        // Captured before operation is reassigned below, so an operation created in this call
        // still counts as a fresh payment, not a recovery.
        bool recover = operation is not null;
        bool persisted = false;
        JalreraPaymentResponse? lastResponse = null;
        try
        {
            // An approval that was saved but not yet applied needs no terminal contact; it is
            // applied and reported as Applied.
            if (operation is { State: JalreraPaymentState.Approved })
            {
                await ApplySavedJalrera(operation.Id);
                JalreraPaymentResponse saved = operation.Response!;
                if (saved.Detail is not null) dialog.ReportTerminalResponse(saved);
                return saved with
                {
                    State = JalreraPaymentState.Applied,
                    Message = "Saved PINPAD payment applied."
                };
            }

            dialog.Report(operation is null ? "Locating the station terminal…" : "Reviewing the saved PINPAD transaction…");
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The 20-second limit covers only the interface and settings reads; the locator and
            // terminal calls use the caller's token alone.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // A new payment continues only while the interface setting still reads 3 or 6;
            // recovery skips this check.
            if (operation is null && await commercialGateway.ReadPaymentInterfaceAsync(timeout.Token) is not
                3 and not 6)
            {
                throw new InvalidOperationException("The payment interface changed. Reopen the payment window to use the current setting.");
            }
            // Recovering a CodePay operation reuses its saved settings; otherwise the station's
            // settings are read fresh, and a serial mismatch then blocks recovery.
            JalreraTerminalSettings configured = operation?.Terminal.CodePay is not null
                ? operation.Terminal
                : await commercialGateway.ReadJalreraSettingsAsync(stationNumber, timeout.Token);
            if (operation is not null && configured.SerialNumber != operation.Terminal.SerialNumber)
                throw new SaleConflictException("The station's PINPAD serial number changed. Restore the original terminal serial to review this payment.");
            JalreraTerminalSettings found = await JalreraTerminalLocator.ResolveAsync(configured,
                new Progress<string>(dialog.Report), cancellation);
            // When the locator finds the terminal at a different address, that address is queued
            // for the station.
            if (found.Address != configured.Address)
                await QueueJalreraAddress(stationNumber, found.SerialNumber, found.Address, cancellation);
            if (operation is null)
            {
                // Checking before invoice assignment and again before persisting keeps a cancelled
                // attempt from being saved.
                cancellation.ThrowIfCancellationRequested();
                await AssignCommercialInvoice();
                Guid id = Guid.NewGuid();
                // The tender balance takes precedence, falling back to the unpaid total when there
                // are no tenders; for example, a balance of -12.50 makes this a refund.
                bool refund = (session.Current.Header.Tenders?.SignedBalance
                               ?? Pos01Calculator.UnpaidTotals(lines).Total) < 0m;
                operation = new JalreraPaymentOperation(id, TerminalEcrReference.Create(id, found), kind, amount,
                    refund, commercialReceipt.Invoice, cashier.Id, found, DateTimeOffset.UtcNow, JalreraPaymentState.Pending)
                {
                    Tip = kioskTip,
                    TipIncluded = kioskTip > 0m && kioskTip == session.Current.Header.OrderTip
                };
                cancellation.ThrowIfCancellationRequested();
                // Saved before the terminal is contacted; persisted tells the cancel handler that
                // this call owns a record it may mark Cancelled.
                await session.BeginJalreraAsync(operation);
                persisted = true;
            }
            using StationPaymentTerminal terminal = await Task.Run(() => new StationPaymentTerminal(found,
                (phase, error) => UiDiagnostics.Record(string.Concat("PINPAD ", phase, " failed"), error: error)));
            dialog.AttachTerminal(terminal);
            if (recover && operation.Terminal.CodePay is null) throw new InvalidOperationException("PINPAD review is disabled. Resolve the saved payment before collecting again.");
            JalreraPaymentResponse response = recover ? await terminal.RecoverAsync(operation) : await terminal.PayAsync(operation, cancellation);
            lastResponse = response;
            // An approval that fails validation is saved as Uncertain instead, so it is neither
            // applied nor retried.
            if (response.State == JalreraPaymentState.Approved)
            {
                try { JalreraPayments.ValidateApproval(operation, response); }
                catch (SaleConflictException)
                {
                    response = response with
                    {
                        State = JalreraPaymentState.Uncertain,
                        Message = "PINPAD returned an approval that needs review. Do not collect this payment again."
                    };
                }
            }
            // Reset only after both saves succeed, so it stays true when a save throws.
            pinpadResponseAwaitingSave = true;
            dialog.ReportSaving("Saving terminal response…");
            await session.RecordJalreraAsync(operation.Id, response);
            // For a fresh CodePay attempt with an uncertain outcome, the original reference is
            // queried once more, and that result is validated and saved as well.
            if (!recover && operation.Terminal.CodePay is not null && response.State == JalreraPaymentState.Uncertain)
            {
                dialog.ReportSaving("Checking the original CodePay payment…");
                response = await terminal.RecoverAsync(operation);
                lastResponse = response;
                if (response.State == JalreraPaymentState.Approved)
                {
                    try { JalreraPayments.ValidateApproval(operation, response); }
                    catch (SaleConflictException)
                    {
                        response = response with
                        {
                            State = JalreraPaymentState.Uncertain,
                            Message = "CodePay confirmation needs review. Do not charge again."
                        };
                    }
                }
                await session.RecordJalreraAsync(operation.Id, response);
            }
            pinpadResponseAwaitingSave = false;
            // An uncertain non-CodePay attempt is recorded as a continuation by this cashier,
            // which lets the same order go on.
            if (response.State == JalreraPaymentState.Uncertain && operation.Terminal.CodePay is null)
                await session.ContinueUnconfirmedJalreraAsync(operation.Id,
                    new JalreraUnconfirmedContinuation(Guid.NewGuid(), cashier.Id, DateTimeOffset.UtcNow));
            JalreraResponseDetail? detail = response.Detail;
            if (detail is not null)
            {
                dialog.ReportTerminalResponse(response);
                // A receipt is printed only when the detail requires one; a print failure goes to
                // printWarning but does not stop the payment.
                if (JalreraResponseDetail.RequiresAutomaticReceipt(response))
                {
                    (bool printed, string notice) =
                        await PrintJalreraResponse(session.Current.Header.SaleId, detail.Id);
                    response = response with { PrintNotice = notice };
                    if (!printed) printWarning(notice);
                }
            }
            if (response.State == JalreraPaymentState.Approved)
            {
                dialog.ReportSaving("Saving approved payment…");
                await ApplySavedJalrera(operation.Id);
                // Disposed before the card-removal notice is raised; the using declaration's later
                // dispose runs again at method exit.
                terminal.Dispose();
                if (found.CodePay is null)
                    NotifySavedJalreraCardRemoval(found, dialog, session.Current.Header.SaleId, operation.Invoice);
                return response with
                {
                    State = JalreraPaymentState.Applied,
                    Message = "PINPAD payment approved."
                };
            }
            return response;
        }
        catch (OperationCanceledException)
        {
            // If cancellation arrives after the payment was applied, the applied response is
            // returned instead of rethrowing.
            if (operation is not null)
            {
                JalreraPaymentResponse? applied = await ReadAppliedJalreraResponseAsync(operation.Id, completionSaleId);
                if (applied is not null) return applied;
            }
            if (operation is not null && JalreraPayments.Pending(session.Current) is not null)
            {
                JalreraPaymentResponse cancelled = new(JalreraPaymentState.Cancelled, "", "Cancelled before sending the payment.",
                    0m, "", "", "", "", "", "", "", 0m, 0m, "");
                // Only an operation created in this call is marked Cancelled; a recovered one
                // stays pending for review.
                if (persisted)
                    await session.RecordJalreraAsync(operation.Id, cancelled);
            }
            throw;
        }
        catch (Exception ex)
        {
            if (operation is not null)
            {
                // The failure is reported before anything else, and then an applied response, if
                // found, wins.
                PaidSaleDiagnostics.Report(
                    "Kiosk.JalreraAfterResponse", session.Current.Header.SaleId, operation.Invoice,
                    "Review", ex);
                JalreraPaymentResponse? applied = await ReadAppliedJalreraResponseAsync(
                    operation.Id, session.Current.Header.SaleId);
                if (applied is not null) return applied;
            }
            // A response received from the terminal but not saved comes back as Uncertain, so the
            // cashier checks the terminal before charging again.
            if (lastResponse is not null)
                return lastResponse with { State = JalreraPaymentState.Uncertain,
                    Message = "The terminal response could not be saved. Check the terminal before charging again." };
            // With an operation still pending and no terminal response, the result is Uncertain;
            // with nothing pending, the exception propagates.
            if (JalreraPayments.Pending(session.Current) is not null)
                return new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "",
                    operation?.Terminal.CodePay is not null
                        ? "CodePay remains unconfirmed. Reopen card payment to check the original reference; do not collect again."
                        : "The attempt is unconfirmed. Close this screen to continue the same order.",
                    0m, "", "", "", "", "", "", "", 0m, 0m, "");
            throw;
        }
    }
}
