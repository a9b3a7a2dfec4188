using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// One card payment attached to an account-payment request.
/// </summary>
/// <param name="Id">Identifier for this card attempt.</param>
/// <param name="Kind">Tender kind.</param>
/// <param name="Amount">Amount charged.</param>
/// <param name="Interface">Interface version.</param>
/// <param name="Terminal">Terminal operation, if any.</param>
public sealed record AccountCardPayment(
    Guid Id,
    TenderKind Kind,
    decimal Amount,
    int Interface,
    JalreraPaymentOperation? Terminal = null);

/// <summary>
/// Account-payment request with its card operations.
/// </summary>
/// <param name="Request">The account-payment request.</param>
/// <param name="Operations">Card operations for the request.</param>
public sealed record AccountPaymentDraft(AccountPaymentRequest Request, IReadOnlyList<JalreraPaymentOperation> Operations);

/// <summary>
/// State of one account-payment request.
/// </summary>
/// <param name="Request">The account-payment request.</param>
/// <param name="Attempt">Receipt result, if any.</param>
/// <param name="Completed">Whether the payment was completed.</param>
public sealed record AccountPaymentRecord(
    AccountPaymentRequest Request,
    AccountPaymentAttempt? Attempt = null,
    bool Completed = false)
{
    /// <summary>
    /// Queue marker; omitted from JSON when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Queued { get; init; }

    /// <summary>Cancellation marker; omitted from JSON when false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Cancelled { get; init; }

    /// <summary>Timestamp for when this state was recorded.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? OccurredAt { get; init; }
}
