/*
 * Sends a CodePay terminal's payment response to PaidSaleDiagnostics when it needs review, logging
 * operation id, ECR reference, state and transport detail against the sale and invoice.
 */
namespace OblaRo.Core;

using System.IO;

public static class CodePayDiagnostics
{
    public static void Recorded(
        Guid saleId,
        JalreraPaymentOperation operation,
        JalreraPaymentResponse response)
    {
        if (operation.Terminal.CodePay is null) return;
        // Review is needed on a configuration warning, an uncertain state, or a transport code
        // noting an unavailable or unconfirmed cancel request; otherwise it returns silently.
        if (response.CodePay?.ConfigurationWarning is null &&
            response.State is not JalreraPaymentState.Uncertain &&
            response.Detail?.TransportCode.Contains(
                "CancelRequest=unavailable", StringComparison.Ordinal) != true &&
            response.Detail?.TransportCode.Contains(
                "CancelRequest=control-delivery-unconfirmed",
                StringComparison.Ordinal) != true) return;
        string message = response.Detail?.TransportCode ??
            "CodePay response requires review";
        PaidSaleDiagnostics.Report(
            "CodePay.Confirmation", saleId, operation.Invoice,
            $"Operation={operation.Id}; Reference={operation.EcrReference}; " +
            $"State={response.State}; {message}",
            new InvalidDataException("CodePay confirmation diagnostic"));
    }
}
