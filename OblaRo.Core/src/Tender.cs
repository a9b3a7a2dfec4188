/*
 * Records the payments taken against a sale and works out its totals: TenderEntry holds one
 * accepted payment, and TenderLedger sums the entries that have no VoidedAt. Voided entries stay
 * in Entries but drop out of every total.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record TenderEntry(
    Guid OperationId,
    TenderKind Kind,
    decimal Amount,
    DateTimeOffset AcceptedAt,
    string Description,
    DateTimeOffset? VoidedAt = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CreditTenderParts? CreditParts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ExternalInterface { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantCardTipContext? RestaurantTipContext { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal CustomerTip { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CustomerCheckoutRequestId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CustomerCheckoutExpectedRevision { get; init; }
}

public sealed record TenderLedger(
    decimal SaleTotal,
    IReadOnlyList<TenderEntry> Entries)
{
    public decimal Received => Entries.Where(x => x.VoidedAt is null).Sum(x => x.Amount);
    /// <summary>
    /// Uses the absolute sale total, so a refund of -50 with 20 received leaves 30.
    /// </summary>
    public decimal Remaining => Math.Max(0m, Math.Abs(SaleTotal) - Received);
    /// <summary>
    /// Puts the sale's sign back, so that refund reports -30.
    /// </summary>
    public decimal SignedBalance => SaleTotal < 0 ? -Remaining : Remaining;
    /// <summary>
    /// Only non-negative sales give change: a total of 80 with 100 received gives 20.
    /// </summary>
    public decimal Change => SaleTotal >= 0 ? Math.Max(0m, Received - SaleTotal) : 0m;
    public IReadOnlyList<TenderEntry> Active => [.. Entries.Where(x => x.VoidedAt is null)];
}
