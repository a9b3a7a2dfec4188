/*
 * Holds the fields of a CodePay payment response and provides helpers that build and check the
 * values exchanged with CodePay. Optional extras are left out of JSON when null. The helpers cover
 * order numbers made from saved payment ids, short alphanumeric references, and amounts with two
 * decimals in invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record CodePayResponseData(
    string MerchantOrderNo,
    string OriginalMerchantOrderNo,
    string TransactionNo,
    string TransactionStatus,
    string TransactionType,
    string Currency,
    string MerchantId,
    string TerminalId,
    string CardNetworkType = "")
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProcessorMerchantId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConfigurationWarning { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CodePayRequestBinding? CancellationBinding { get; init; }
}

public static class CodePayValues
{
    public static string MerchantOrder(Guid operationId)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("A saved payment identity is required.");
        // Format N gives 32 hex digits with no hyphens, so the result also passes Reference.
        return operationId.ToString("N");
    }
    public static bool Reference(string value) => value.Length is >= 1 and <= 32 && value.All(char.IsAsciiLetterOrDigit);
    public static string Money(decimal value)
    {
        // Rejects negatives, amounts over 999,999.99 and extra decimals: 12.345 fails, since it
        // rounds to 12.35, while 12.3 passes and prints as 12.30.
        if (value < 0 || value > 999_999.99m || decimal.Round(value, 2) != value) throw new ArgumentException("The CodePay amount must have at most two decimal places.");
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Applies Money's limits when parsing, and rejects signs, thousands separators and exponents.
    /// </summary>
    public static bool TryMoney(string value, out decimal amount) => decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount is >= 0 and <= 999_999.99m && decimal.Round(amount, 2) == amount;
}
