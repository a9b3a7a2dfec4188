using POSLinkAdmin.Util;

namespace OblaRo.Connection;

internal static class JalreraRequestAmounts
{
    // A SALE has no cashback field; a zero tip is omitted.
    internal static AmountRequest WithoutCashback(string transactionAmount, string tipAmount) => new()
    {
        TransactionAmount = transactionAmount,
        TipAmount = tipAmount == "0" ? null : tipAmount
    };
}
