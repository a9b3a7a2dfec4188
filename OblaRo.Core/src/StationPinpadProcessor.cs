using System;

namespace OblaRo.Core;

/// <summary>Station payment-terminal selection independent of WPF/database state.</summary>
public static class StationPinpadProcessor
{
    public const int None = 0, Jalrera = 1, CodePay = 2;
    public const string CodePayUnavailable =
        "CodePay is selected. JALRERA diagnostics do not verify this terminal; its CodePay connection is checked when processing or reviewing a payment.";

    /// <summary>
    /// Only CodePay is refused. None, Jalrera and any other value pass, so callers that need a JALRERA
    /// device must check for it separately.
    /// </summary>
    public static void RequireJalreraCompatible(int processor)
    {
        if (processor == CodePay) throw new InvalidOperationException(CodePayUnavailable);
    }
}
