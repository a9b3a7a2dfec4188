/*
 * Immutable records carry a CodePay host reply, the request it may be bound to, and control
 * commands and progress keyed by merchant order number.
 */
namespace OblaRo.Core;

/// <summary>
/// Only Delivery and Diagnostic are required; the other fields default to empty strings, not null.
/// </summary>
public sealed record CodePayHostReply(
    CodePayDelivery Delivery,
    string Diagnostic,
    string Topic = "",
    string RequestId = "",
    string ResponseCode = "",
    string ResponseMessage = "",
    string MerchantOrderNo = "",
    string OriginalMerchantOrderNo = "",
    string TransactionNo = "",
    string TransactionStatus = "",
    string TransactionType = "",
    string Currency = "",
    string OrderAmount = "",
    string TipAmount = "",
    string CashbackAmount = "",
    string MerchantId = "",
    string TerminalId = "",
    string Reference = "",
    string Authorization = "",
    string LastFour = "",
    string CardType = "",
    string EntryMode = "",
    string CardNetworkType = "",
    string DeviceSerial = "",
    string ProcessorMerchantId = "")
{
    /// <summary>
    /// Outside the positional parameters, so deconstruction omits it, but record equality still
    /// compares it.
    /// </summary>
    public CodePayRequestBinding? RequestBinding { get; init; }
}

/// <summary>
/// Both members are nullable, unlike the reply's string fields.
/// </summary>
public sealed record CodePayRequestBinding(string? MerchantOrderNo, string? TransactionType);

public sealed record CodePayControlRequest(string Command, string MerchantOrderNo);

public sealed record CodePayControlProgress(string MerchantOrderNo, string Stage);
