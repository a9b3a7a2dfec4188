/*
 * Represents one station maintenance operation as a record that carries exactly one action and
 * checks its identity and payload before use. Validate first tests the identity fields and counts
 * the six action payloads, requiring exactly one, and then runs each present payload's own checks.
 * AccountPrepared is not counted as an action and is accepted only together with AccountPayment.
 */
using System;
using System.Net;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record LoyaltyMaintenance(LoyaltyProfile Desired, LoyaltyProfile Before);
public sealed record JalreraAddressMaintenance(string Serial, string Address);
public sealed record StationMaintenance(
    Guid OperationId, string TargetId, int Station, int Cashier,
    LoyaltyMaintenance? Loyalty = null, ZeroPriceChoice? ZeroPrice = null,
    JalreraAddressMaintenance? JalreraAddress = null)
{
    /// <summary>
    /// A null payload is left out when the record is written to JSON, so serialized output carries
    /// only the action that is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccountPaymentRequest? AccountPayment { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccountPaymentAttempt? AccountPrepared { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StationDevicePatch? DeviceSettings { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RestaurantCatalogPlacement? RestaurantCatalog { get; init; }

    public void Validate()
    {
        // Station must be 1 to 99 and Cashier 1 to 32767. The sum must equal exactly 1: with
        // Loyalty and ZeroPrice both set it is 2 and throws, and with no payload it is 0 and also
        // throws.
        if (OperationId == Guid.Empty
            || !CommercialCloseoutQueueRules.IsIdentity(TargetId)
            || Station is < 1 or > 99
            || Cashier is < 1 or > short.MaxValue
            || (Loyalty is null ? 0 : 1) + (ZeroPrice is null ? 0 : 1)
                + (JalreraAddress is null ? 0 : 1)
                + (AccountPayment is null ? 0 : 1)
                + (DeviceSettings is null ? 0 : 1)
                + (RestaurantCatalog is null ? 0 : 1) != 1)
            throw new ArgumentException("Invalid station maintenance identity or action.");
        if (Loyalty is not null) LoyaltyProfiles.Validate(Loyalty.Desired, Loyalty.Before);
        DeviceSettings?.Validate();
        RestaurantCatalog?.Validate();
        // AccountPrepared is left out of the action count above, so this check ties it to an
        // AccountPayment and a positive receipt number.
        if (AccountPrepared is not null)
        {
            if (AccountPayment is null || AccountPrepared.Receipt <= 0)
                throw new ArgumentException("Invalid prepared account receipt.");
            AccountPayments.Money(AccountPrepared.BalanceBefore, true);
        }
        if (AccountPayment is { } payment)
        {
            AccountPayments.Validate(payment);
            // The payment repeats the operation identity, which must match this record field by
            // field, so a payment cannot ride on another station's or cashier's operation.
            if (payment.OperationId != OperationId || payment.TargetId != TargetId
                || payment.Station != Station || payment.Cashier != Cashier)
                throw new ArgumentException("The account payment belongs to another station operation.");
        }
        if (ZeroPrice is not null)
        {
            if (ZeroPrice.ItemId <= 0) throw new ArgumentException("Invalid price item.");
            ZeroPriceChoice.ValidatePrice(ZeroPrice.Price, 0m);
        }
        // Address must parse as an IP literal through IPAddress.TryParse, so a host name is
        // rejected. Serial must be non-blank and at most 64 characters.
        if (JalreraAddress is not null && (string.IsNullOrWhiteSpace(JalreraAddress.Serial)
            || JalreraAddress.Serial.Length > 64
            || !System.Net.IPAddress.TryParse(JalreraAddress.Address, out _)))
            throw new ArgumentException("Invalid terminal address maintenance.");
    }
}
