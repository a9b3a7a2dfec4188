/*
 * Sends credit tip authorizations to the terminal: a pre-authorization goes out as AUTH and a
 * post-authorization as PRIOR_AUTH, and both run through one shared method. That method takes the
 * process-wide payment gate and checks the token again once it holds the gate. It brackets the
 * blocking credit call with the cancellation state so that progress polling and cancel requests
 * apply while it runs, then maps the reply. Any exception inside the call returns an Uncertain
 * result that keeps the mapped reply's codes if they were already read, and the gate is released
 * in finally either way.
 */
using OblaRo.Core;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using POSLinkCore.CommunicationSetting;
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
    public Task<JalreraPaymentResponse> PreAuthorizeTipAsync(JalreraTipAuthorizationRequest request, CancellationToken beforeSending)
    {
        request.Validate(false);
        // The same request object serves both entry points; only the flag passed to Validate and
        // the transaction type differ.
        return ProcessTipAuthorizationAsync(request, TransactionType.AUTH, beforeSending);
    }

    public Task<JalreraPaymentResponse> PostAuthorizeTipAsync(JalreraTipAuthorizationRequest request, CancellationToken beforeSending)
    {
        request.Validate(true);
        return ProcessTipAuthorizationAsync(request, TransactionType.PRIOR_AUTH, beforeSending);
    }

    /// <summary>
    /// Tip authorizations are always credit; a PRIOR_AUTH carries the original ECR reference and
    /// authorization code, while an AUTH leaves them empty.
    /// </summary>
    private async Task<JalreraPaymentResponse> ProcessTipAuthorizationAsync(JalreraTipAuthorizationRequest request,
        TransactionType type, CancellationToken beforeSending)
    {
        await EnterTerminalAsync(beforeSending);
        try
        {
            return await Task.Run(() =>
            {
                // The token may be cancelled while waiting for the gate; nothing has reached the
                // terminal yet, so the result is NotSent.
                if (beforeSending.IsCancellationRequested)
                    return new JalreraPaymentResponse(JalreraPaymentState.NotSent, "", "Payment was not sent.",
                        0, "", "", "", "", "", "", "", 0, 0, "");
                lock (stateGate) cancellation.Begin();
                // This stays null if DoCredit or Map throws, in which case the catch builds a
                // blank Uncertain response instead of keeping the terminal's codes.
                JalreraPaymentResponse? lastResponse = null;
                try
                {
                    // The whole total goes out as the base amount, truncated to cents, and the tip
                    // field is "0"; for example a Total of 15.00 sends "1500".
                    var amounts = JalreraRequestAmounts.WithoutCashback(Cents(request.Total), "0");
                    var trace = new TraceRequest
                    {
                        EcrReferenceNumber = request.EcrReference,
                        InvoiceNumber = request.Invoice,
                        OriginalReferenceNumber = request.OriginalReference,
                        OriginalEcrReferenceNumber = type == TransactionType.PRIOR_AUTH ? request.OriginalEcrReference : ""
                    };
                    // Tip and status reporting settings match the ones used for sales and VOIDs.
                    var behavior = new TransactionBehaviorRequest
                    {
                        StatusReportFlag = StatusReportFlag.BOTH,
                        TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE,
                        UserLanguage = UserLanguage.EN
                    };
                    var doCredit = new DoCreditRequest
                    {
                        TransactionType = type,
                        AmountInformation = amounts,
                        TraceInformation = trace,
                        CashierInformation = new CashierRequest { ClerkId = request.Cashier.ToString(CultureInfo.InvariantCulture) },
                        TransactionBehavior = behavior
                    };
                    // Only a PRIOR_AUTH sends the original authorization code; an AUTH leaves
                    // HostInformation unset.
                    if (type == TransactionType.PRIOR_AUTH)
                        doCredit.HostInformation = new HostInformationRequest
                        {
                            AuthorizationCode = request.OriginalAuthorization
                        };
                    // DoCredit blocks this pool thread until the terminal replies or its
                    // communication times out.
                    var execution = terminal.Transaction.DoCredit(doCredit, out var response);
                    lastResponse = Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                        response?.HostInformation, response?.AccountInformation);
                    return lastResponse;
                }
                catch (Exception)
                {
                    // The message is chosen by type so that the cashier is warned against
                    // resending the specific step that was interrupted.
                    return (lastResponse ?? new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "",
                        0, "", "", "", "", "", "", "", 0, 0, "")) with
                    {
                        State = JalreraPaymentState.Uncertain,
                        Message = type == TransactionType.PRIOR_AUTH
                            ? "The POSTAUTH response needs review. Do not send it again."
                            : "The PREAUTH response needs review. Do not authorize this payment again."
                    };
                }
                finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally { PaymentGate.Release(); }
    }
}
