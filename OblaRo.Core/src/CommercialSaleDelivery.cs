/*
 * Records for one queued sale's delivery: its envelope, state, revision and attempt count, plus
 * the server acknowledgement, which echoes the envelope's identity fields.
 */
namespace OblaRo.Core;

using System.Text.Json.Serialization;

public sealed record CommercialSaleAcknowledgement(
    int Version,
    string ClientId,
    string TargetId,
    Guid OperationId,
    string PayloadHash,
    Guid ReceiptId,
    DateTimeOffset CommittedAt) {
    /// <summary>
    /// Outcome is left out of JSON when it holds its default value, and Omissions when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public SyncOperationOutcome Outcome { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SyncOperationOmission>? Omissions { get; init; }
}

public sealed record CommercialSaleDelivery(
    CommercialSaleEnvelope Envelope,
    CloseoutDeliveryState State,
    long Revision,
    int Attempts,
    CommercialSaleAcknowledgement? Acknowledgement = null);
