/*
 * Checks a QR station provisioning request, then checks whether a delivery answers it. A request
 * takes one of two forms. In the first it carries a Receiver that mirrors its fields. In the
 * second it carries existing store and device ids, and its KeyFingerprint equals
 * RetainedFingerprint. Match needs the delivery identity to repeat the request's ids, station and
 * fingerprint. It then allows "retainLocal" only for the second form and "sealed" only for the
 * first.
 */
namespace OblaRo.Core;

/// <summary>
/// Compares an original QR station provisioning request with its delivery.
/// </summary>
public static class RestaurantQrStationProvisioning
{
    /// <summary>
    /// True only for exactly 64 hex digits of either case; a null value fails the length test, so
    /// All is never reached.
    /// </summary>
    private static bool HashId(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    public static void Validate(RestaurantQrStationRequest? r)
    {
        if (r == null || r.Format != 1 ||
            !RestaurantCentralConfiguration.GuidId(r.RequestId) ||
            !HashId(r.ClientId) || !HashId(r.TargetId) || !HashId(r.ServerTargetId) ||
            r.Station is < 1 or > 99 || !HashId(r.KeyFingerprint))
            throw new InvalidDataException("Invalid original QR station request.");
        if (r.Receiver != null)
        {
            var id = r.Receiver;
            RestaurantQrConfiguration.ValidateRequest(id);
            // With a receiver, no existing id may be set and every shared field must equal the
            // outer request's; the return then skips the retained-identity check.
            if (r.ExistingDeviceId != null || r.ExistingMarketStoreId != null ||
                id.RequestId != r.RequestId || id.ClientId != r.ClientId ||
                id.TargetId != r.TargetId || id.ServerTargetId != r.ServerTargetId ||
                id.Station != r.Station || id.KeyFingerprint != r.KeyFingerprint)
                throw new InvalidDataException("QR station receiver differs from its original request.");
            return;
        }
        // The || chain calls RetainedFingerprint only after both existing ids pass GuidId.
        if (!RestaurantCentralConfiguration.GuidId(r.ExistingMarketStoreId) ||
            !RestaurantCentralConfiguration.GuidId(r.ExistingDeviceId) ||
            !string.Equals(r.KeyFingerprint, RetainedFingerprint(r), StringComparison.Ordinal))
            throw new InvalidDataException("The retained original QR profile identity is incomplete.");
    }

    public static string RetainedFingerprint(RestaurantQrStationRequest r)
    {
        string[] parts = [r.RequestId, r.ClientId, r.TargetId, r.ServerTargetId,
            r.Station.ToString(System.Globalization.CultureInfo.InvariantCulture),
            r.ExistingMarketStoreId!, r.ExistingDeviceId!];
        // The fixed prefix and NUL separators keep adjacent fields from running together, so ids
        // "ab","c" and "a","bc" hash differently.
        string raw = "OblaRo.RetainedRestaurantQr.v1\0" + string.Join('\0', parts);
        // Lowercase hex of a SHA-256 digest is 64 characters, the form HashId accepts and the
        // ordinal comparison in Validate expects.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public static void Match(RestaurantQrStationRequest r, RestaurantQrStationDelivery? delivery)
    {
        Validate(r);
        if (delivery == null || delivery.Format != 1) throw new InvalidDataException("QR station delivery is unavailable.");
        RestaurantQrConfigurationIdentity d = delivery.Identity;
        RestaurantQrConfiguration.ValidateIdentity(d);
        if (d.RequestId != r.RequestId || d.ClientId != r.ClientId || d.TargetId != r.TargetId ||
            d.ServerTargetId != r.ServerTargetId || d.Station != r.Station || d.KeyFingerprint != r.KeyFingerprint)
            throw new InvalidDataException("QR delivery belongs to another original station.");
        if (delivery.Mode == "retainLocal")
        {
            if (r.Receiver != null || delivery.Envelope != null || d.MarketStoreId != r.ExistingMarketStoreId || d.DeviceId != r.ExistingDeviceId)
                throw new InvalidDataException("The active original QR connection must be retained.");
        }
        else if (delivery.Mode != "sealed" || r.Receiver == null || delivery.Envelope == null || delivery.Envelope.Identity != d)
            throw new InvalidDataException("QR station delivery mode is invalid.");
    }
}
