/*
 * Voids an integrated card payment held in the current sale through a PINPAD terminal, or resumes
 * a saved void passed in as recovery. An already approved void only gets its local completion
 * applied. Otherwise the code reuses a terminal response that was received but not saved, or it
 * finds the original terminal and then either sends a new VOID after saving the intent or asks the
 * terminal for the earlier result. The response is kept in unsavedJalreraVoidResponse until it is
 * saved, and pinpadRequestActive stays set during the exchange. The saved state of the void then
 * decides which receipt, status and message the user sees.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// A null recovery starts a new void. The precondition and lookup failures throw before
    /// progress starts, while later exceptions are caught and reported to the user.
    /// </summary>
    private async Task CancelJalreraPaymentAsync(Guid paymentId, JalreraPaymentVoidOperation? recovery)
    {
        if (!Commercial || store == null || commercialGateway == null || session == null)
            throw new InvalidOperationException("Integrated card cancellation is unavailable at this station.");
        var cart = session;
        var saleId = cart.Current.Header.SaleId;
        // SingleOrDefault also throws when two payments share the id, and a null payment list ends
        // in the same conflict as no match.
        var payment = cart.Current.Header.JalreraPayments?.SingleOrDefault(candidate => candidate.Id == paymentId)
            ?? throw new SaleConflictException("The original PINPAD payment was not found.");
        var operation = recovery;
        Exception? failure = null;
        BeginCheckoutProgress(null, "Saving payment…");
        SetCheckoutPhase(recovery == null ? "Preparing card cancellation…" : "Checking the saved cancellation…");
        pinpadRequestActive = true;
        try
        {
            try
            {
                // The terminal has already approved this void, so only its local completion
                // remains and the terminal is not contacted.
                if (operation?.State == JalreraVoidState.Approved)
                {
                    await cart.ApplyJalreraVoidAsync(operation.Id, DateTimeOffset.UtcNow);
                }
                else
                {
                    JalreraPaymentResponse response;
                    // A response kept from an earlier save that failed is reused, so the terminal
                    // gets no second VOID.
                    if (operation != null && unsavedJalreraVoidResponse is { } unsaved && unsaved.Item1 == operation.Id)
                    {
                        response = unsaved.Item2;
                    }
                    else
                    {
                        // The 20-second token bounds locating the terminal and sending a new VOID,
                        // but RecoverVoidAsync below is called without it.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                        var expected = operation?.Terminal;
                        if (expected == null)
                        {
                            // On a first attempt the original payment's terminal is used, with the
                            // serial taken from its response, or empty if there is none.
                            expected = payment.Terminal with { SerialNumber = payment.Response?.TerminalSerial ?? "" };
                        }
                        // With no CodePay and no serial, nothing could check that the located
                        // device is the original one.
                        if (expected.CodePay == null && string.IsNullOrWhiteSpace(expected.SerialNumber))
                            throw new SaleConflictException("The original terminal serial number is unavailable. The payment was kept.");
                        var located = await JalreraTerminalLocator.ResolveAsync(expected, new Progress<string>(SetCheckoutPhase), timeout.Token);
                        // The VOID must reach the same device that took the payment.
                        if (located.SerialNumber != expected.SerialNumber)
                            throw new SaleConflictException("The located terminal does not match the original payment. The payment was kept.");
                        using var terminal = new StationPaymentTerminal(located, (phase, error) =>
                            UiDiagnostics.Record($"PINPAD cancellation {phase} failed", null, null, error));
                        timeout.Token.ThrowIfCancellationRequested();
                        if (operation == null)
                        {
                            var voidId = Guid.NewGuid();
                            // The intent is saved and read back before the terminal is contacted,
                            // so an interrupted run leaves a saved operation that can be recovered
                            // instead of sent again.
                            await cart.BeginJalreraVoidAsync(paymentId, voidId, TerminalEcrReference.Create(voidId, located), DateTimeOffset.UtcNow);
                            operation = JalreraPaymentVoids.Pending(cart.Current)
                                ?? throw new SaleConflictException("The cancellation intent could not be confirmed in local storage.");
                            // This rejects a pending void that belongs to some other request.
                            if (operation.Id != voidId || operation.OriginalPaymentId != paymentId)
                                throw new SaleConflictException("The saved cancellation does not match this request. Review its saved result.");
                            UpdateTotals();
                            SetCheckoutPhase("Cancelling the card payment on PINPAD…");
                            response = await terminal.VoidAsync(operation, timeout.Token);
                        }
                        else
                        {
                            SetCheckoutPhase("Checking the original cancellation result…");
                            response = await terminal.RecoverVoidAsync(operation);
                        }
                    }
                    // The field is set before saving, so if RecordJalreraVoidResponseAsync throws
                    // it still holds the response and the user is told to review instead of
                    // resending.
                    unsavedJalreraVoidResponse = (operation.Id, response);
                    SetCheckoutPhase("Saving the terminal cancellation result…");
                    await cart.RecordJalreraVoidResponseAsync(operation.Id, response);
                    unsavedJalreraVoidResponse = null;
                    // The void is read again because recording the response sets its state.
                    operation = cart.Current.Header.JalreraVoids.Single(candidate => candidate.Id == operation.Id);
                    if (operation.State == JalreraVoidState.Approved)
                        await cart.ApplyJalreraVoidAsync(operation.Id, DateTimeOffset.UtcNow);
                }
            }
            catch (Exception exception)
            {
                // The error is kept instead of rethrown so that cleanup and the outcome messages
                // still run.
                failure = exception;
                UiDiagnostics.Record("PINPAD cancellation was not completed", null, null, exception);
            }
        }
        finally
        {
            pinpadRequestActive = false;
            // The operation is refreshed from the saved sale so the outcome follows what was
            // stored, even after a failure, and the local copy is used if it is missing.
            if (operation != null)
                operation = cart.Current.Header.JalreraVoids?.SingleOrDefault(candidate => candidate.Id == operation.Id) ?? operation;
            UpdateTotals();
            // Cleanup errors are only recorded so they cannot hide the outcome.
            try
            {
                await EndCheckoutProgress();
            }
            catch (Exception exception)
            {
                UiDiagnostics.Record("PINPAD cancellation progress cleanup failed", null, null, exception);
            }
        }

        if (operation?.State == JalreraVoidState.Approved)
        {
            var detail = operation.Response?.Detail;
            if (detail != null)
            {
                // The void's receipt is printed. If printing fails, the status is shown as an
                // error and the text also appears in a dialog.
                var (printed, text) = await PrintJalreraResponse(saleId, detail.Id);
                Status("Card payment cancelled · " + text, !printed);
                if (!printed)
                    await Message("Card payment cancelled", text);
            }
            else
            {
                StatusError("Card payment cancelled · Receipt unavailable · Check the saved response in Ticket");
            }
        }
        else if (operation?.State is JalreraVoidState.Pending or JalreraVoidState.Pending or JalreraVoidState.Approved)
        {
            var text = operation.State != JalreraVoidState.Approved
                ? (unsavedJalreraVoidResponse?.Item1 == operation.Id
                    ? "The terminal result was received but could not be saved. Choose Review cancellation to save that result. Do not send another VOID."
                    : "The cancellation is not confirmed. The payment is preserved and this sale remains blocked. Choose Review cancellation before collecting another payment.")
                : "The terminal approved the cancellation. Its local completion is still pending. Choose Review cancellation; do not send another VOID.";
            Status(text, false);
            await Message("Cancellation needs review", text);
        }
        else if (operation?.State == JalreraVoidState.Declined)
        {
            StatusError("PINPAD declined the cancellation · Original payment kept");
            await Message("Payment kept", "PINPAD declined the cancellation. The original payment is still recorded. " +
                UserFacingMessages.Text(operation.Response?.Message ?? ""));
        }
        else if (operation?.State is JalreraVoidState.Cancelled or JalreraVoidState.NotSent)
        {
            Status("Card cancellation was not completed · Original payment kept", false);
            await Message("Payment kept", "The card cancellation was cancelled or was not sent. The original payment is still recorded.");
        }
        else if (failure != null)
        {
            StatusError("Card cancellation could not start · Original payment kept");
            await Message("Payment kept", "The card cancellation could not start. " + UserFacingMessages.Text(failure.Message));
        }
    }
}
