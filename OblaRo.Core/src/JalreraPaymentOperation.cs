/*
 * Describes one payment operation as an immutable record whose positional parameters carry the
 * request, with State starting at Pending and no Response. Optional attachments are init-only
 * properties, and serialized JSON leaves them out while unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record JalreraPaymentOperation(
    Guid Id,
    string EcrReference,
    TenderKind Kind,
    decimal Amount,
    bool Refund,
    string Invoice,
    int Cashier,
    JalreraTerminalSettings Terminal,
    DateTimeOffset CreatedAt,
    JalreraPaymentState State = JalreraPaymentState.Pending,
    JalreraPaymentResponse? Response = null)
{
    /// <summary>
    /// Stays null, and so absent from JSON, unless set in an object initializer or a
    /// with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JalreraPendingRemoval? Removal { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantCardTipContext? RestaurantTipContext { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JalreraUnconfirmedContinuation? Continuation { get; init; }

    /// <summary>Routed terminal tip. Defaults to zero and is omitted from JSON when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal Tip { get; init; }

    /// <summary>True when <see cref="Amount"/> includes <see cref="Tip"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TipIncluded { get; init; }

    /// <summary>
    /// Nullable, so WhenWritingNull drops these only when unset; a set value of Guid.Empty or 0 is
    /// still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? CustomerCheckoutRequestId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CustomerCheckoutExpectedRevision { get; init; }
}
