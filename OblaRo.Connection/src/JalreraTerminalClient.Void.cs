/*
 * Sends and recovers card VOIDs for credit and debit payments. VoidAsync validates the saved
 * operation, refuses one that already has a state or response, and takes the shared gate. It then
 * confirms by serial number that the connected terminal is the one that took the original payment
 * before sending a credit or debit VOID, and checks any approval against the saved operation.
 * RecoverVoidAsync never resends: after the same terminal check it looks up the VOID's own ECR
 * reference in the local report and accepts only one approved VOID record of the expected card
 * type. Failures before sending give NotSent, and failures afterwards give Uncertain.
 */
using OblaRo.Core;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Manage;
using POSLinkSemiIntegration;
using TransactionType = POSLinkAdmin.Const.TransactionType;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Report;
using POSLinkSemiIntegration.Transaction;
using POSLinkSemiIntegration.Util;
using System.Globalization;
namespace OblaRo.Connection;

public sealed partial class JalreraTerminalClient
{
    /// <summary>
    /// The VOID gets its own ECR reference, while the original terminal reference and original ECR
    /// reference identify the payment being voided.
    /// </summary>
    private static TraceRequest VoidTrace(OblaRo.Core.JalreraPaymentVoidOperation operation) => new()
    {
        EcrReferenceNumber = operation.EcrReference,
        OriginalReferenceNumber = operation.OriginalReference,
        OriginalEcrReferenceNumber = operation.OriginalEcrReference,
        InvoiceNumber = operation.Invoice
    };

    /// <summary>
    /// No amount is sent; the VOID names the payment only through the trace references. VoidDebit
    /// differs only in request type.
    /// </summary>
    private static DoCreditRequest VoidCredit(OblaRo.Core.JalreraPaymentVoidOperation operation) => new()
    {
        TransactionType = TransactionType.VOID,
        TraceInformation = VoidTrace(operation),
        CashierInformation = new CashierRequest { ClerkId = operation.Cashier.ToString(CultureInfo.InvariantCulture) },
        TransactionBehavior = new TransactionBehaviorRequest
        {
            StatusReportFlag = StatusReportFlag.BOTH,
            UserLanguage = UserLanguage.EN,
            TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE
        }
    };

    private static DoDebitRequest VoidDebit(OblaRo.Core.JalreraPaymentVoidOperation operation) => new()
    {
        TransactionType = TransactionType.VOID,
        TraceInformation = VoidTrace(operation),
        CashierInformation = new CashierRequest { ClerkId = operation.Cashier.ToString(CultureInfo.InvariantCulture) },
        TransactionBehavior = new TransactionBehaviorRequest
        {
            StatusReportFlag = StatusReportFlag.BOTH,
            UserLanguage = UserLanguage.EN,
            TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE
        }
    };

    /// <summary>
    /// The lookup uses the VOID's ECR reference, not the original one, so it finds the VOID's
    /// record. Validation has already limited Kind to Credit or Debit, so the fallback is Debit.
    /// </summary>
    private static LocalDetailReportRequest VoidReport(OblaRo.Core.JalreraPaymentVoidOperation operation) => new()
    {
        EcrReferenceNumber = operation.EcrReference,
        EdcType = operation.Kind == OblaRo.Core.TenderKind.Credit ? EdcType.Credit : EdcType.Debit,
        TransactionResultType = TransactionResultType.SUMMARY
    };

    /// <summary>
    /// A VOID needs the original terminal's serial, both original references and a new ECR
    /// reference of at most 32 characters that differs from the original.
    /// </summary>
    private static void ValidateVoidRequest(OblaRo.Core.JalreraPaymentVoidOperation operation)
    {
        // Errors from the terminal settings' own validation propagate before any field here is
        // checked.
        operation.Terminal.Validate();
        // Every failing field gives the same message. Requiring the new ECR reference to differ
        // keeps a lookup by it from landing on the original payment's record. Each reference is
        // capped at 32 characters.
        if (operation.Id == Guid.Empty || operation.OriginalPaymentId == Guid.Empty ||
            operation.Kind is not (OblaRo.Core.TenderKind.Credit or OblaRo.Core.TenderKind.Debit) ||
            operation.Amount <= 0 || string.IsNullOrWhiteSpace(operation.Terminal.SerialNumber) ||
            string.IsNullOrWhiteSpace(operation.OriginalReference) || operation.OriginalReference.Length > 32 ||
            string.IsNullOrWhiteSpace(operation.OriginalEcrReference) || operation.OriginalEcrReference.Length > 32 ||
            string.IsNullOrWhiteSpace(operation.EcrReference) || operation.EcrReference.Length > 32 ||
            operation.EcrReference == operation.OriginalEcrReference)
            throw new InvalidOperationException("The original card payment identity is required for VOID.");
    }

    /// <summary>
    /// Reads the connected terminal's serial; a VOID is sent only to the terminal that took the
    /// original payment.
    /// </summary>
    private bool OriginalVoidTerminal(OblaRo.Core.JalreraPaymentVoidOperation operation)
    {
        // A failed execution, a non-success response code or a different serial all give false.
        // Only the terminal's serial is trimmed before the comparison.
        var execution = terminal.Manage.Init(out var response);
        return execution.GetErrorCode() == ExecutionResult.Code.Ok &&
            response?.ResponseCode == "000000" && response.Sn?.Trim() == operation.Terminal.SerialNumber;
    }

    public async Task<JalreraPaymentResponse> VoidAsync(
        OblaRo.Core.JalreraPaymentVoidOperation operation, CancellationToken beforeSending)
    {
        // Validation runs before the state check, so an operation with bad fields throws even if
        // it was never sent.
        ValidateVoidRequest(operation);
        if (operation.State != OblaRo.Core.JalreraVoidState.NotSent || operation.Response is not null)
            throw new InvalidOperationException("Review the existing VOID result; do not send it again.");
        // A non-null result here is returned as is, before the gate is taken and without
        // contacting the terminal.
        var managedValidation = JalreraNewRequestValidation.NotSent(operation.EcrReference);
        if (managedValidation != null) return managedValidation;
        // A token cancelled while waiting for the gate yields NotSent instead of an exception.
        if (!await AcquireVoidGateAsync(beforeSending)) return VoidNotSent("VOID was not sent.");
        try
        {
            return await Task.Run(() =>
            {
                // sent decides in the catch whether a failure is NotSent or Uncertain, so it must
                // stay false until the last check before sending.
                var sent = false;
                try
                {
                    // The token is checked both before and after the serial check, because the
                    // Init exchange takes time; a cancellation during it still gives NotSent.
                    if (beforeSending.IsCancellationRequested || !OriginalVoidTerminal(operation))
                        return VoidNotSent("VOID was not sent. The original terminal was not confirmed.");
                    if (beforeSending.IsCancellationRequested) return VoidNotSent("VOID was not sent.");
                    // From this point the VOID may reach the terminal, so later failures are
                    // uncertain rather than not sent.
                    sent = true;
                    // Any kind that is not Credit is sent as debit, which validation makes the
                    // only other choice.
                    if (operation.Kind == OblaRo.Core.TenderKind.Credit)
                    {
                        var execution = terminal.Transaction.DoCredit(VoidCredit(operation), out var response);
                        return ValidateVoidResult(operation, Map(execution, response,
                            response?.AmountInformation, response?.TraceInformation,
                            response?.HostInformation, response?.AccountInformation));
                    }
                    var debitExecution = terminal.Transaction.DoDebit(VoidDebit(operation), out var debit);
                    return ValidateVoidResult(operation, Map(debitExecution, debit,
                        debit?.AmountInformation, debit?.TraceInformation,
                        debit?.HostInformation, debit?.AccountInformation));
                }
                catch (Exception error)
                {
                    // The failure callback runs only here, and its own exceptions are swallowed so
                    // they cannot replace the result below.
                    try { reportFailure?.Invoke("card VOID", error); } catch { }
                    return sent
                        ? VoidUncertain("The VOID response was interrupted. Review the original terminal; do not resend VOID.", error)
                        : VoidNotSent("VOID was not sent. The original terminal could not be verified.");
                }
            });
        }
        finally { PaymentGate.Release(); }
    }

    /// <summary>
    /// Turns a cancelled wait into false. An ObjectDisposedException from a retired client still
    /// propagates to the caller.
    /// </summary>
    private async Task<bool> AcquireVoidGateAsync(CancellationToken token)
    {
        try { await EnterTerminalAsync(token); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public async Task<JalreraPaymentResponse> RecoverVoidAsync(OblaRo.Core.JalreraPaymentVoidOperation operation)
    {
        ValidateVoidRequest(operation);
        // Only NotSent and Uncertain VOIDs are looked up; other states keep their saved result.
        // Recovery waits for the gate with no token.
        if (operation.State is not (OblaRo.Core.JalreraVoidState.NotSent or OblaRo.Core.JalreraVoidState.Uncertain))
            throw new InvalidOperationException("Use the saved VOID result without contacting the terminal again.");
        await EnterTerminalAsync();
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    // An unavailable or different terminal cannot confirm the VOID, so it stays
                    // uncertain.
                    if (!OriginalVoidTerminal(operation))
                        return VoidUncertain("The original terminal is unavailable. VOID remains unconfirmed.");
                    // This is a read-only query, so repeating recovery cannot void the payment a
                    // second time.
                    var execution = terminal.Report.LocalDetailReport(VoidReport(operation), out var response);
                    return DecodeVoidReport(operation, execution, response);
                }
                catch (Exception error)
                {
                    // The exception's type name goes into the detail, and the VOID stays
                    // unconfirmed.
                    return VoidUncertain("Unable to confirm the saved VOID on its original terminal.", error);
                }
            });
        }
        finally { PaymentGate.Release(); }
    }

    private static JalreraPaymentResponse DecodeVoidReport(OblaRo.Core.JalreraPaymentVoidOperation operation,
        ExecutionResult result, LocalDetailReportResponse? response)
    {
        // Credit maps to the Credit EDC type and every other kind maps to Debit, mirroring
        // VoidReport.
        var expectedEdc = operation.Kind == OblaRo.Core.TenderKind.Credit ? EdcType.Credit : EdcType.Debit;
        // Exactly one matching VOID record of the expected card type, approved by its host (host
        // code 00), is required; anything else leaves the VOID unconfirmed.
        if (result.GetErrorCode() != ExecutionResult.Code.Ok || response?.ResponseCode != "000000" ||
            !int.TryParse(response.TotalRecord, out var matches) || matches != 1 ||
            response.EdcType != expectedEdc || response.TransactionType != TransactionType.VOID ||
            response.HostInformation?.HostResponseCode?.Trim() != "00")
            return VoidUncertain("A unique matching VOID was not confirmed. Keep the payment; do not send another VOID.") with
            {
                Detail = ResponseDetail(result, response, response?.HostInformation)
            };
        // A matching record is still mapped by its response code and, if approved, checked against
        // the saved operation.
        return ValidateVoidResult(operation, Map(result, response, response.AmountInformation,
            response.TraceInformation, response.HostInformation, response.AccountInformation));
    }

    private static JalreraPaymentResponse ValidateVoidResult(OblaRo.Core.JalreraPaymentVoidOperation operation,
        JalreraPaymentResponse response)
    {
        // Only approvals are checked against the saved request; other states pass through
        // unchanged.
        if (response.State != JalreraPaymentState.Approved) return response;
        // A SaleConflictException turns an approval into Uncertain. Any other exception
        // propagates, and in VoidAsync it becomes Uncertain because sent is already true.
        try
        {
            OblaRo.Core.JalreraPaymentVoids.ValidateApproval(operation, response);
            return response;
        }
        catch (OblaRo.Core.SaleConflictException)
        {
            return response with
            {
                State = JalreraPaymentState.Uncertain,
                Message = "The VOID response did not match the saved request. Keep the payment and review its original terminal."
            };
        }
    }

    /// <summary>
    /// The detail's last field is the literal "NotSent", so the detail can be told apart from one
    /// that carries an exception type.
    /// </summary>
    private static JalreraPaymentResponse VoidNotSent(string message) =>
        new(JalreraPaymentState.NotSent, "", message, 0, "", "", "", "", "", "", "", 0, 0, "") { Detail =
            JalreraResponseDetail.Create("", message, "", "", "NotSent") };

    /// <summary>
    /// The detail carries the failure's type name, or "Unconfirmed" when there is no exception; the
    /// amounts stay zero.
    /// </summary>
    private static JalreraPaymentResponse VoidUncertain(string message, Exception? failure = null) =>
        new(JalreraPaymentState.Uncertain, "", message, 0, "", "", "", "", "", "", "", 0, 0, "")
        {
            Detail = JalreraResponseDetail.Create("", message, "", "", failure?.GetType().Name ?? "Unconfirmed")
        };
}
