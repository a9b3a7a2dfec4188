/*
 * Checks CodePay payments before they are sent and checks processor responses against the saved
 * operation, throwing on anything that does not match. ValidateNew gates a new sale.
 * ValidateApproval and ValidateVoid share ValidateCommon to match an approval or a cancellation
 * against the saved reference, amount and tip. ValidateClosedFailure and HasBoundCancellation
 * decide whether a non-approval counts as a confirmed closed failure. ConfigurationWarning reports
 * identifier differences without failing. The transaction type codes passed in are "1" for a sale,
 * "2" for a void and "3" for a refund.
 */
using System.Net;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>Fail-closed CodePay payment boundary.</summary>
public static class CodePayPayments
{
    public static void ValidateNew(JalreraPaymentOperation operation)
    {
        operation.Terminal.CodePay!.Validate();
        // PAYSERVER supports credit/debit here; EBT/eWIC are not claimed.
        if (operation.Kind is not (TenderKind.Credit or TenderKind.Debit))
            throw new InvalidOperationException("This CodePay integration supports Credit and Debit. EBT/eWIC are not enabled for CodePay.");
        if (operation.Refund)
            throw new InvalidOperationException("CodePay refunds require a linked original payment. No refund was sent; use the original transaction in the processor's approved workflow.");
        // The tip is part of the amount, so it must be below it. For example, amount 20 with tip 5
        // passes, while tip 20 is rejected. The ECR reference must be the one derived from the
        // operation Id so that later responses can be matched to it.
        if (operation.EcrReference != CodePayValues.MerchantOrder(operation.Id) || operation.Amount <= 0 || operation.Tip < 0 || operation.Tip >= operation.Amount)
            throw new ArgumentException("The saved CodePay payment identity or amount is invalid.");
        // The Money results are discarded; the calls are made only for their checks on the two
        // values.
        _ = CodePayValues.Money(operation.Amount); _ = CodePayValues.Money(operation.Tip);
    }

    public static void ValidateApproval(JalreraPaymentOperation operation, JalreraPaymentResponse response)
    {
        var settings = operation.Terminal.CodePay ?? throw new ArgumentException("CodePay settings are missing.");
        ValidateCommon(settings, response, operation.EcrReference, operation.Refund ? "3" : "1", operation.Amount);
        // ValidateCommon allows a partial sale approval, but it must still exceed the saved tip.
        // For example, amount 20 with tip 5 and an approval of 4 is rejected. An empty card
        // network type is accepted; otherwise "1" must pair with Debit and "2" with Credit.
        var networkMismatch = response.CodePay!.TransactionStatus != "2" || response.Tip != operation.Tip || response.ApprovedAmount <= response.Tip ||
            (response.CodePay.CardNetworkType.Length > 0 && response.CodePay.CardNetworkType != (operation.Kind == TenderKind.Debit ? "1" : "2"));
        if (networkMismatch || operation.Kind is not (TenderKind.Credit or TenderKind.Debit))
            throw new SaleConflictException("The CodePay approval does not match the saved payment. Do not charge again.");
    }

    public static void ValidateVoid(JalreraPaymentVoidOperation operation, JalreraPaymentResponse response)
    {
        // Because the type is "2" and not "1", ValidateCommon requires the approved amount to
        // equal the full voided amount.
        ValidateCommon(operation.Terminal.CodePay, response, operation.EcrReference, "2", operation.Amount);
        // Either status "2" or "3" counts as confirmed, but the echoed original merchant order
        // must be the voided payment's ECR reference.
        if (response.CodePay!.TransactionStatus is not ("2" or "3") || response.Tip != operation.CodePayOriginalTip ||
            response.CodePay.OriginalMerchantOrderNo != operation.OriginalEcrReference)
            throw new SaleConflictException("CodePay has not confirmed the original payment cancellation.");
    }

    public static void ValidateClosedFailure(CodePayTerminalSettings settings, string reference, string type, JalreraPaymentResponse response)
    {
        // A cancellation that is bound to this request is accepted before the stricter echo checks
        // that follow.
        if (HasBoundCancellation(settings, reference, type, response)) return;
        var data = response.CodePay;
        // The response must echo this reference and type with status "1", and be either Declined
        // with code 106 or Cancelled with 102, 110 or 111. The serial is compared only for TCP
        // stations that have a serial configured.
        if (data is null || data.MerchantOrderNo != reference || response.EcrReference != reference || data.TransactionType != type ||
            data.TransactionStatus != "1" || (settings.Communication == "TCP" && settings.SerialNumber.Length > 0 && response.TerminalSerial != settings.SerialNumber) ||
            !((response.State == JalreraPaymentState.Declined && response.Code == "106") ||
              (response.State == JalreraPaymentState.Cancelled && response.Code is "102" or "110" or "111")))
            throw new SaleConflictException("CodePay has not confirmed a closed failure for the original request.");
    }

    public static bool HasBoundCancellation(CodePayTerminalSettings settings, string reference, string type, JalreraPaymentResponse response)
    {
        // The response counts only if nothing was approved or authorized and it echoes this
        // reference.
        var operationCanceled = response.State == JalreraPaymentState.Cancelled &&
            response.Code is "102" or "110" or "111" && response.ApprovedAmount == 0 && response.Tip == 0 && response.Cashback == 0 &&
            response.Authorization.Length == 0 && response.Reference.Length == 0 && response.EcrReference == reference;
        if (!operationCanceled || response.CodePay is not { } data || data.CancellationBinding is not { } header)
            return false;
        // A binding is accepted only for sale requests (type "1").
        var bindingMatches = header.MerchantOrderNo == reference && header.TransactionType == type && type == "1";
        // Confirmation fields may come back empty, but any value they hold must match.
        var confirmationMatches = (data.MerchantOrderNo.Length == 0 || data.MerchantOrderNo == reference) &&
            (data.TransactionType.Length == 0 || data.TransactionType == type) && data.TransactionStatus is "" or "1";
        // Unlike the other checks, a TCP station here needs an exact serial match even when no
        // serial is configured.
        return bindingMatches && confirmationMatches && (settings.Communication != "TCP" || response.TerminalSerial == settings.SerialNumber);
    }

    private static void ValidateCommon(CodePayTerminalSettings settings, JalreraPaymentResponse response, string reference, string type, decimal amount)
    {
        // Every check is ORed into one flag, so every mismatch produces the same exception.
        var invalid = response.State is not (JalreraPaymentState.Approved or JalreraPaymentState.Declined) || response.Code is not ("000" or "0" or "103");
        var data = response.CodePay;
        invalid |= data is null || data.MerchantOrderNo != reference || response.EcrReference != reference || data.TransactionType != type;
        invalid |= data?.Currency is not ("" or "USD");
        invalid |= string.IsNullOrWhiteSpace(data?.TransactionNo);
        invalid |= settings.Communication == "TCP" && settings.SerialNumber.Length > 0 && response.TerminalSerial != settings.SerialNumber;
        // A sale (type "1") may be approved for less than requested, but other types must match
        // exactly. For example, with amount 20 an approval of 15 passes for type "1" and fails for
        // type "2".
        invalid |= response.ApprovedAmount <= 0 || response.ApprovedAmount > amount || (type != "1" && response.ApprovedAmount != amount) || response.ApprovedAmount != Pos01Calculator.Numeric(response.ApprovedAmount, 2) || amount <= 0;
        // The last four must be exactly four ASCII digits.
        invalid |= response.Cashback != 0 || response.Reference.Length == 0 || response.Authorization.Length == 0 || response.LastFour.Length != 4 || !response.LastFour.All(char.IsAsciiDigit);
        if (invalid) throw new SaleConflictException("CodePay confirmation is incomplete or does not match this payment. Query its original reference.");
    }

    public static string? ConfigurationWarning(CodePayTerminalSettings settings, CodePayResponseData data)
    {
        var warnings = new List<string>();
        if (data.Currency.Length == 0) warnings.Add("Currency echo omitted; original request currency USD retained");
        // The merchant ID counts as matching if either returned identifier equals it.
        if (data.MerchantId != settings.MerchantId && data.ProcessorMerchantId != settings.MerchantId)
            warnings.Add("PAYSERVER Merchant ID differs from returned CodePay/processor merchant identifiers; review configuration");
        // The terminal ID is compared only when one is configured.
        if (settings.TerminalId.Length > 0 && data.TerminalId != settings.TerminalId)
            warnings.Add("Informational Terminal ID differs from the returned processor Terminal ID; review station configuration");
        // Returns null when there is nothing to report.
        return warnings.Count == 0 ? null : string.Join("; ", warnings);
    }
}
