using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Turns one CodePayHost result line into the payment response the sale records. Only a
/// terminal reply decides approval, decline or cancellation; a request the host never sent is
/// NotSent, and anything after dispatch that is not a reply stays uncertain so it is queried,
/// never charged again.
/// </summary>
public static class CodePayResponseMapper
{
    public static JalreraPaymentResponse Map(CodePayTerminalSettings settings, CodePayHostReply reply, string reference,
        string type, decimal amount, decimal tip, bool recovering)
    {
        // The host's diagnostic (with any "; CancelRequest=<stage>" suffix) is kept as the
        // transport code, where CodePayDiagnostics looks for it.
        var detail = JalreraResponseDetail.Create(reply.ResponseCode, reply.ResponseMessage, "", "", reply.Diagnostic);
        if (reply.Delivery != CodePayDelivery.Received)
        {
            // A recovery query that was not sent leaves the original payment as unknown as before.
            var notSent = reply.Delivery == CodePayDelivery.NotSent && !recovering;
            return new JalreraPaymentResponse(notSent ? JalreraPaymentState.NotSent : JalreraPaymentState.Uncertain,
                reply.ResponseCode, reply.Diagnostic) { Detail = detail };
        }

        var data = new CodePayResponseData(reply.MerchantOrderNo, reply.OriginalMerchantOrderNo, reply.TransactionNo,
            reply.TransactionStatus, reply.TransactionType, reply.Currency, reply.MerchantId, reply.TerminalId,
            reply.CardNetworkType)
        {
            ProcessorMerchantId = reply.ProcessorMerchantId,
            CancellationBinding = reply.RequestBinding
        };
        data = data with { ConfigurationWarning = CodePayPayments.ConfigurationWarning(settings, data) };
        var code = reply.ResponseCode;
        // Amounts come back as "12.34"; the order amount excludes the tip, as it was sent.
        var readable = Money(reply.OrderAmount, out var order) & Money(reply.TipAmount, out var returnedTip) &
            Money(reply.CashbackAmount, out var cashback);
        // An echoed order or transaction type that differs from the request cannot settle it.
        var matches = (reply.MerchantOrderNo.Length == 0 || reply.MerchantOrderNo == reference) &&
            (reply.TransactionType.Length == 0 || reply.TransactionType == type);
        var approved = code is "000" or "0" or "103" &&
            (reply.TransactionStatus == "2" || type == "2" && reply.TransactionStatus == "3");
        var state = !readable || !matches ? JalreraPaymentState.Uncertain :
            approved && order + returnedTip > 0 && order + returnedTip <= amount ? JalreraPaymentState.Approved :
            code == "106" ? JalreraPaymentState.Declined :
            code is "102" or "110" or "111" ? JalreraPaymentState.Cancelled :
            JalreraPaymentState.Uncertain;
        var message = state switch
        {
            JalreraPaymentState.Approved => "Approved",
            JalreraPaymentState.Declined => "Payment declined",
            JalreraPaymentState.Cancelled => "Cancelled on CodePay",
            _ => recovering
                ? "CodePay did not confirm the original payment. Do not collect it again."
                : "The CodePay result requires review. Query the original payment; do not collect it again."
        };
        return new JalreraPaymentResponse(state, code, message,
            state == JalreraPaymentState.Approved ? order + returnedTip : 0,
            reply.Reference, reply.Authorization, reply.LastFour, reply.CardType, reply.EntryMode, "",
            reply.DeviceSerial, cashback, returnedTip,
            reply.MerchantOrderNo.Length > 0 ? reply.MerchantOrderNo : reference)
        {
            CodePay = data,
            Detail = detail
        };
    }

    /// <summary>An absent amount reads as zero; anything else must be a plain amount in cents precision.</summary>
    private static bool Money(string text, out decimal value)
    {
        value = 0;
        return text.Length == 0 || CodePayValues.TryMoney(text, out value);
    }
}
