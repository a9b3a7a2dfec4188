/*
 * Carries a client's signed reply on whether restaurant placement is available, with the version,
 * nonce and timestamp the signature covers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;

namespace OblaRo.Sync;

public sealed record SyncRestaurantCapabilityResponse(
    int Version, string ClientId, string Nonce, long Timestamp,
    bool RestaurantPlacement, string Signature);
