/*
 * Declares the records that carry channel identity, configuration inputs, application receipts and
 * observation receipts for submitting restaurant configuration.
 */
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed record RestaurantConfigurationChannelIdentity(
    string ClientId,
    string TargetId,
    string ServerTargetId,
    int Station);

public sealed record RestaurantConfigurationInputs(
    int Format,
    SyncRestaurantBaselineReport Baseline,
    OblaRo.Core.RestaurantQrStationRequest QrRequest);

public sealed record RestaurantConfigurationApplicationReceipt(
    int Format,
    SyncRestaurantConfigurationApplied Floor,
    SyncRestaurantConfigurationApplied Qr);

internal sealed record RestaurantConfigurationObservationReceipt(string ObservationId, string PayloadHash);

/// <summary>
/// Pairs a value with a purpose string and the channel identity, so the purpose and the identity
/// form part of the protected record.
/// </summary>
internal sealed record RestaurantConfigurationProtectedValue<T>(
    string Purpose,
    RestaurantConfigurationChannelIdentity Identity,
    T Value);
