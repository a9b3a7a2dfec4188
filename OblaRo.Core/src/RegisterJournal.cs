/*
 * Holds the register's sales and audit events, with optional cash-out, account-payment and
 * paid-out lists.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record RegisterJournal(
    IReadOnlyList<SaleSnapshot> Sales,
    IReadOnlyList<SaleAuditEvent> Audit,
    IReadOnlyList<CashOutRecord>? CashOut = null)
{
    /// <summary>
    /// Null lists are left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AccountPaymentRecord>? AccountPayments { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PaidOutRecord>? PaidOuts { get; init; }
}
