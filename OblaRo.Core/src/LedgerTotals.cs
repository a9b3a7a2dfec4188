/*
 * Declares two immutable records, with no logic of their own, that carry a sale's ledger totals
 * and a single tender entry.
 */
using System.Collections.Generic;

namespace OblaRo.Core
{
    /// <summary>
    /// Record equality compares TaxComponents by list reference, not by its elements.
    /// </summary>
    public sealed record SaleLedgerTotals(
        int ItemCount,
        decimal Total,
        decimal Subtotal,
        decimal Tax,
        decimal Discount,
        decimal EbtEligible,
        decimal WicEligible,
        decimal Cost,
        decimal NonTax,
        decimal Taxable,
        IReadOnlyList<decimal> TaxComponents,
        int DepositCount,
        decimal Deposit
    );

    public sealed record SaleLedgerTender(
        TenderKind Kind,
        string Name,
        decimal SignedAmount
    );
}
