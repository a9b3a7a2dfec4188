using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record KitchenDisplaySource(
    string Id,
    string DestinationId,
    string Source,
    string OperationId,
    string OrderNumber,
    SaleSnapshot Snapshot,
    bool Paid,
    DateTimeOffset CreatedAt)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KitchenPaymentState { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Guid>? SentOnOtherOrders { get; init; }
    // The full order minus lines already rung on OTHER orders (the next order
    // shows only new items — prepared food is never rung twice). Sources
    // without SentOnOtherOrders see the whole order, unchanged.
    [JsonIgnore]
    public SaleSnapshot PreparationSnapshot
    {
        get
        {
            // No transfer list means nothing was rung elsewhere, so the snapshot is returned as
            // is.
            if (SentOnOtherOrders is null) return Snapshot;
            // HashSet.Count is the distinct count and silently collapses
            // duplicates, so length is verified FIRST. Every duplicate, empty
            // or unknown identity throws.
            var excluded = SentOnOtherOrders.ToHashSet();
            // Comparing counts catches duplicates before the set drops them; every excluded
            // identity must be a real, non-empty line of this order.
            if (excluded.Count != SentOnOtherOrders.Count || excluded.Contains(Guid.Empty) ||
                excluded.Except(Snapshot.Lines.Select(x => x.LineId)).Any())
                throw new InvalidDataException("Transferred kitchen identities are invalid.");
            return Snapshot with
            {
                Lines = Snapshot.Lines.Where(x => !excluded.Contains(x.LineId)).ToArray()
            };
        }
    }
}
