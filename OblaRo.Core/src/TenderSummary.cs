namespace OblaRo.Core;

/// <summary>Summarizes sales and refunds for one payment method.</summary>
public sealed record TenderSummary(TenderKind Kind, int SaleCount, decimal Sales, int RefundCount, decimal Refunds)
{
    /// <summary>
    /// Net is sales minus refunds and can be negative.
    /// </summary>
    public decimal Net => Sales - Refunds;
}
