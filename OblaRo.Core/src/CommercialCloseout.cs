/*
 * Immutable records for a commercial closeout: a queued delivery that may carry an
 * acknowledgement, and summary rows returned page by page. Only the acknowledgement has attributes
 * that change its JSON output.
 */
namespace OblaRo.Core;

public sealed record CommercialCloseoutDelivery(
    CommercialCloseoutEnvelope Envelope,
    CloseoutDeliveryState State,
    long Revision,
    int Attempts,
    DateTimeOffset CreatedAt,
    CommercialCloseoutAcknowledgement? Acknowledgement = null);

public sealed record CommercialCloseoutAcknowledgement(
    int Version,
    string ClientId,
    string TargetId,
    Guid OperationId,
    Guid RegisterId,
    string PayloadHash,
    Guid ReceiptId,
    DateTimeOffset CommittedAt)
{
    /// <summary>
    /// Outcome is left out of JSON while it holds the enum's default value, so the output then has
    /// only the positional fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public SyncOperationOutcome Outcome { get; init; }
    /// <summary>
    /// Omissions is written only when it is not null, so an empty list is still serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SyncOperationOmission>? Omissions { get; init; }
}

public sealed record CloseoutQueueSummary(
    string ClientId,
    Guid OperationId,
    Guid RegisterId,
    string TargetId,
    string Number,
    string State,
    int Attempts,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string ErrorCode)
{
    /// <summary>
    /// Table, Field and Stage default to empty strings, so a summary built without them never holds
    /// null here.
    /// </summary>
    public string Table { get; init; } = "";
    public string Field { get; init; } = "";
    public string Stage { get; init; } = "";
}

public sealed record CloseoutQueuePage(
    IReadOnlyList<CloseoutQueueSummary> Rows,
    int Page,
    int PageSize,
    int Total);
