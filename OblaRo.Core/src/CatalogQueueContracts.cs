/*
 * Wraps a catalog item change or a station maintenance request in a versioned queue envelope, then
 * checks both the envelope and the acknowledgement that comes back for it. Create stamps the
 * envelope with the target, operation and fingerprint of the payload it carries. Validate
 * re-derives those values from the payload and rejects any mismatch. ValidateAcknowledgement runs
 * Validate first, then matches the acknowledgement against the envelope. Exactly one of Change or
 * Maintenance may be set.
 */
namespace OblaRo.Core;

using System.Text.Json.Serialization;

public sealed record CatalogQueueEnvelope(int Version, string ClientId, string TargetId, Guid OperationId, string PayloadHash, CatalogItemChange Change, StationMaintenance? Maintenance = null)
{
    /// <summary>
    /// Takes the station from the change, then from maintenance, and falls back to 0 when neither
    /// gives one.
    /// </summary>
    public int Station => this.Change?.Station ?? this.Maintenance?.Station ?? 0;

    /// <summary>
    /// Returns the first match in order: a restaurant catalog's own table, account payment, address
    /// or device settings, loyalty, inventory, barcodes, then relation kind. For example, a change
    /// with barcodes and no maintenance gives "ITEMS_AUX". A null Relations falls through to the
    /// discard arm and gives "ITEMS". The value is not serialized.
    /// </summary>
    [JsonIgnore]
    public string Table => this.Maintenance?.RestaurantCatalog?.Table ?? (this.Maintenance?.AccountPayment != null
        ? "DETFACLI"
        : this.Maintenance?.JalreraAddress != null || this.Maintenance?.DeviceSettings != null
        ? "STATION"
        : this.Maintenance?.Loyalty != null ? "LOYALTY_CUS" : this.Change?.Inventory != null
        ? "ITEMS_BAL"
        : this.Change?.Barcodes != null
        ? "ITEMS_AUX"
        : this.Change?.Relations?.Kind switch
        {
            CatalogItemRelationKind.Promotions => "ITEMS_SPECIAL",
            CatalogItemRelationKind.Vendors => "ITEMS_IVENDOR",
            CatalogItemRelationKind.Modifiers => "ITEMS_MODI",
            _ => "ITEMS"
        });
}

public sealed record CatalogQueueAcknowledgement(string ClientId, string TargetId, Guid OperationId, string PayloadHash, int AssignedId)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccountPaymentAttempt? AccountAttempt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public SyncOperationOutcome Outcome { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SyncOperationOmission>? Omissions { get; init; }
}

public static class CatalogQueueRules
{
    /// <summary>
    /// The limit is 2 MiB and applies to the UTF-8 JSON of the whole envelope, not just the
    /// payload.
    /// </summary>
    public const int MaximumPayloadBytes = 2097152;

    public static CatalogQueueEnvelope Create(string client, CatalogItemChange change) => new(
        1, client, change.TargetId, change.OperationId, CommercialSaleRules.Fingerprint(change), change);

    /// <summary>
    /// Change is null here, so the envelope meets Validate's rule that exactly one payload is
    /// present.
    /// </summary>
    public static CatalogQueueEnvelope Create(string client, StationMaintenance change) => new(
        1, client, change.TargetId, change.OperationId, CommercialSaleRules.Fingerprint(change), null!, change);

    public static void Validate(CatalogQueueEnvelope envelope)
    {
        // Any one failure raises the same conflict: a version other than 1, a bad client identity,
        // both or neither payloads, or a target, operation or hash that differs from what the
        // payload yields.
        if (envelope.Version != 1
            || !CommercialCloseoutQueueRules.IsIdentity(envelope.ClientId)
            || (envelope.Change is null) == (envelope.Maintenance is null)
            || envelope.TargetId != (envelope.Change?.TargetId ?? envelope.Maintenance?.TargetId)
            || envelope.OperationId != (envelope.Change?.OperationId ?? envelope.Maintenance?.OperationId)
            || envelope.PayloadHash != (envelope.Change is not null
                ? CommercialSaleRules.Fingerprint(envelope.Change)
                : CommercialSaleRules.Fingerprint(envelope.Maintenance!))
            || System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope).Length > MaximumPayloadBytes)
        {
            throw new CloseoutQueueConflictException("Invalid catalog queue identity or payload.");
        }

        // Rules specific to the payload run only after the identity checks pass.
        if (envelope.Change is not null) CatalogItemSaveRules.Validate(new CatalogItemSave(envelope.Change));
        else envelope.Maintenance!.Validate();
    }

    public static void ValidateAcknowledgement(CatalogQueueEnvelope envelope, CatalogQueueAcknowledgement ack)
    {
        Validate(envelope);
        // An Ignored outcome must carry AssignedId 0, and every other outcome needs a positive id.
        if (ack.ClientId != envelope.ClientId || ack.TargetId != envelope.TargetId
            || ack.OperationId != envelope.OperationId || ack.PayloadHash != envelope.PayloadHash
            || (ack.Outcome == SyncOperationOutcome.Ignored
                ? ack.AssignedId != 0
                : ack.AssignedId <= 0))
        {
            throw new CloseoutQueueConflictException("The catalog acknowledgement does not match this saved operation.");
        }

        SyncOperationOutcomes.Validate(ack.Outcome, ack.Omissions);
        // An ignored acknowledgement returns here, so the payment, device and restaurant checks
        // below apply only to outcomes that were not ignored.
        if (ack.Outcome == SyncOperationOutcome.Ignored)
        {
            if (ack.AccountAttempt is not null)
                throw new CloseoutQueueConflictException("An ignored account operation cannot confirm a payment.");
            return;
        }

        // An account payment is confirmed only by an attempt whose Receipt equals AssignedId.
        if (envelope.Maintenance?.AccountPayment is not null
            && (ack.AccountAttempt is null || ack.AccountAttempt.Receipt != ack.AssignedId))
        {
            throw new CloseoutQueueConflictException("The account receipt confirmation is incomplete.");
        }
        if (ack.AccountAttempt is { } attempt)
        {
            AccountPayments.Money(attempt.BalanceBefore, true);
        }
        // For device settings, the assigned id must echo the envelope's station number.
        if (envelope.Maintenance?.DeviceSettings is not null
            && ack.AssignedId != envelope.Station)
        {
            throw new CloseoutQueueConflictException("The device settings confirmation belongs to another station.");
        }

        // For a restaurant catalog, the assigned id must echo the selection's ResultId.
        if (envelope.Maintenance?.RestaurantCatalog is { } restaurant
            && ack.AssignedId != restaurant.ResultId)
        {
            throw new CloseoutQueueConflictException("The restaurant catalog confirmation belongs to another selection.");
        }
    }
}
