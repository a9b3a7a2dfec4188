/*
 * Keeps one restaurant QR payment station profile per session in a Windows credential entry,
 * checks it against the online store, and posts invoices to it. ReadAsync loads and validates the
 * stored JSON. SaveAsync and ApplyCentralAsync run the profile through InspectAsync, which calls
 * the "device" route, and write it back only when the verified copy differs. PublishAsync verifies
 * only when the store id is unknown and then posts to the "import" route. All requests go through
 * Post, which shares one HttpClient and caps the response size.
 */
namespace OblaRo.Wpf;
using System.Security.Cryptography;
using OblaRo.App;
using OblaRo.Core;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record RestaurantOnlinePaymentProfile(string ConnectionKey, string StoreName)
{
    /// <summary>
    /// When MarketStoreId is null it is left out of the stored JSON, so on reading it comes back
    /// null and ReadAsync skips the store check.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MarketStoreId { get; init; }
    public string? DeviceId { get; init; }
    public string? ConfigurationRevision { get; init; }
    public string? ConfigurationHash { get; init; }
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including
    /// ConnectionKey, with fixed text.
    /// </summary>
    public override string ToString() => "Protected restaurant QR station profile";
}

/// <summary>
/// Pairs a verified profile with the NMI metadata, which is null when the device response has no
/// "nmi" property.
/// </summary>
internal sealed record RestaurantOnlinePaymentInspection(RestaurantOnlinePaymentProfile Profile, RestaurantNmiServerMetadata? Metadata);

internal static class RestaurantOnlinePayments
{
    internal const string Origin = "https://shop.vendor.example";
    /// <summary>
    /// One client serves every request and is never disposed. Redirects are not followed, so a 3xx
    /// reply fails the success check in Post. Each call has an 8-second timeout.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// The name comes from the SHA-256 of the upper-cased journal, written as 64 hex characters, so
    /// journals that differ only in letter case share one entry.
    /// </summary>
    static string CredentialName(OriginalPosSession session) =>
        "restaurant-payments-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(session.RestaurantMetadataJournal.ToUpperInvariant())));

    /// <summary>
    /// Returns null when nothing is stored. Throws when the JSON deserializes to null or when the
    /// key or a saved store id fails validation.
    /// </summary>
    internal static async Task<RestaurantOnlinePaymentProfile?> ReadAsync(OriginalPosSession session)
    {
        var raw = await WindowsCredentialFile.ReadAsync(CredentialName(session));
        if (raw is null)
        {
            return null;
        }
        var profile = JsonSerializer.Deserialize<RestaurantOnlinePaymentProfile>(raw) ?? throw new InvalidDataException("Restaurant QR connection unavailable.");
        ValidateKey(profile.ConnectionKey);
        if (profile.MarketStoreId is not null)
        {
            ValidateStore(profile.MarketStoreId);
        }
        return profile;
    }

    static void ValidateKey(string key)
    {
        // The key must be "rpt_" followed by exactly 64 lower-case hex digits (4 + 64 = 68
        // characters), so upper-case hex is rejected.
        if (key.Length != 68 || !key.StartsWith("rpt_", StringComparison.Ordinal) || !key[4..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new ArgumentException("Paste the restaurant station connection key from the online store setup.");
        }
    }

    static void ValidateStore(string value)
    {
        // Format "D" accepts only the 36-character hyphenated form, and the all-zero GUID is
        // rejected. InspectAsync also uses this check for device ids.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty)
        {
            throw new InvalidDataException("Online store identity was not confirmed.");
        }
    }

    /// <summary>
    /// Same check as InspectAsync, but the NMI metadata is dropped.
    /// </summary>
    internal static async Task<RestaurantOnlinePaymentProfile> VerifyAsync(RestaurantOnlinePaymentProfile profile, CancellationToken cancellation) => (await InspectAsync(profile, cancellation)).Profile;

    internal static async Task<RestaurantOnlinePaymentInspection> InspectAsync(RestaurantOnlinePaymentProfile profile, CancellationToken cancellation)
    {
        ValidateKey(profile.ConnectionKey);
        // Sends an empty JSON object; the bearer key alone identifies the station.
        using var response = await Post("device", new { }, profile.ConnectionKey, cancellation);
        // Any environment value other than "sandbox", or a null one, stops verification before the
        // ids are read.
        if (response.RootElement.GetProperty("environment").GetString() != "sandbox")
        {
            throw new InvalidDataException("Only the approved NMI test connection is enabled.");
        }
        var storeId = response.RootElement.GetProperty("storeId").GetString() ?? "";
        ValidateStore(storeId);
        // A deviceId is optional in the response, but when present it must be a valid, non-empty
        // GUID.
        var deviceId = response.RootElement.TryGetProperty("deviceId", out var device) ? device.GetString() : null;
        if (deviceId is not null)
        {
            ValidateStore(deviceId);
        }
        // Compares ordinally: a saved device id fails when the server returns a different one or
        // none at all.
        if (profile.DeviceId is not null && profile.DeviceId != deviceId)
        {
            throw new InvalidDataException("The saved original QR device was not verified.");
        }
        // The store id comparison ignores case, unlike the device id comparison above.
        if (profile.MarketStoreId is not null && !string.Equals(profile.MarketStoreId, storeId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The saved station belongs to another online store. The original connection was retained.");
        }
        var metadata = response.RootElement.TryGetProperty("nmi", out var nmi) ? RestaurantNmiServerMetadata.Read(nmi, storeId) : null;
        // The result takes the server's ids, so DeviceId becomes null when the server sends none.
        // A missing "storeName" throws, while a null one keeps the saved name.
        var verified = profile with { DeviceId = deviceId, MarketStoreId = storeId, StoreName = response.RootElement.GetProperty("storeName").GetString() ?? profile.StoreName };
        return new(verified, metadata);
    }

    static async Task<JsonDocument> Post(string route, object body, string key, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/api/restaurant/" + route) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", key);
        // Reading headers only leaves the body unbuffered, so the loop below can enforce the size
        // limit while it streams.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
        {
            throw new IOException("Restaurant test invoice connection unavailable. The order and payment remain unchanged.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096];
        for (int count; (count = await stream.ReadAsync(buffer, cancellation)) != 0;)
        {
            // Checks before writing, so the buffer never grows past 65536 bytes. For example,
            // 65000 bytes held plus a 4096-byte read gives 69096 and throws.
            if (bytes.Length + count > 65536)
            {
                throw new InvalidDataException("Restaurant connection response exceeded its limit.");
            }
            await bytes.WriteAsync(buffer.AsMemory(0, count), cancellation);
        }
        // The caller owns the returned document and disposes it.
        return JsonDocument.Parse(bytes.ToArray());
    }

    internal static async Task<RestaurantOnlinePaymentProfile> SaveAsync(OriginalPosSession session, string key, CancellationToken cancellation)
    {
        key = key.Trim();
        ValidateKey(key);
        var existing = await ReadAsync(session);
        // A stored key is never replaced by a different one here.
        if (existing is not null && existing.ConnectionKey != key)
        {
            throw new InvalidOperationException("A different station connection is already saved. It was retained for administrator review.");
        }
        // With a matching stored profile, verification starts from it, so its saved ids must still
        // match. Otherwise it starts from the key with the placeholder name "Restaurant".
        var profile = await VerifyAsync(existing ?? new(key, "Restaurant"), cancellation);
        // Record equality compares values, so the credential is written only when verification
        // changed a property.
        if (existing != profile)
        {
            await WindowsCredentialFile.WriteAsync(CredentialName(session), JsonSerializer.Serialize(profile));
        }
        return profile;
    }

    internal static async Task ApplyCentralAsync(
        OriginalPosSession session,
        RestaurantQrStationRequest request,
        RestaurantQrReceiverDraft? receiver,
        RestaurantQrStationDelivery delivery,
        string hash,
        CancellationToken cancellation)
    {
        RestaurantQrStationProvisioning.Match(request, delivery);
        var existing = await ReadAsync(session);
        var identity = delivery.Identity;
        // A revision already applied returns without any network call when its hash matches; the
        // same revision with another hash throws.
        if (existing?.ConfigurationRevision == identity.Revision)
        {
            if (existing.ConfigurationHash != hash)
            {
                throw new InvalidDataException("The saved QR revision has a different original body.");
            }
            return;
        }
        RestaurantOnlinePaymentProfile profile;
        // "retainLocal" re-verifies the stored profile. Any other mode opens the delivered
        // envelope with the receiver.
        if (delivery.Mode == "retainLocal")
        {
            if (existing is null)
            {
                throw new InvalidDataException("The original active QR connection is missing; it was not replaced.");
            }
            profile = await VerifyAsync(existing, cancellation);
        }
        else
        {
            if (receiver is null)
            {
                throw new InvalidDataException("The original protected QR receiver is unavailable.");
            }
            var connection = RestaurantQrConfiguration.Open(receiver, delivery.Envelope, identity);
            // An envelope carrying a different key never replaces a stored connection.
            if (existing is not null && existing.ConnectionKey != connection.ConnectionKey)
            {
                throw new InvalidDataException("A different original QR connection is retained for review.");
            }
            profile = await VerifyAsync(new(connection.ConnectionKey, connection.StoreName) { MarketStoreId = connection.MarketStoreId, DeviceId = connection.DeviceId }, cancellation);
        }
        // The verified ids must equal the delivery identity exactly, by ordinal comparison.
        if (profile.MarketStoreId != identity.MarketStoreId || profile.DeviceId != identity.DeviceId)
        {
            throw new InvalidDataException("The original active QR store/device was not verified.");
        }
        // Stamping the revision and hash lets a repeat of the same delivery take the early return
        // above.
        profile = profile with { ConfigurationRevision = identity.Revision, ConfigurationHash = hash };
        if (existing != profile)
        {
            await WindowsCredentialFile.WriteAsync(CredentialName(session), JsonSerializer.Serialize(profile));
        }
    }

    internal static async Task<string> PublishAsync(OriginalPosSession session, RestaurantOnlinePaymentProfile profile, RestaurantInvoiceData invoice, CancellationToken cancellation)
    {
        if (profile.MarketStoreId is null)
        {
            // The verified copy is used only for this call and is not saved.
            profile = await VerifyAsync(profile, cancellation);
        }
        var publication = RestaurantInvoicePublication.Create(invoice, profile.ConnectionKey);
        // The publication JSON is parsed so it is embedded as a JSON object, not as a string, in
        // the import body.
        using var payload = JsonDocument.Parse(publication.Json);
        using var response = await Post("import", new { token = publication.Token, payload = payload.RootElement }, profile.ConnectionKey, cancellation);
        return publication.Confirm(response.RootElement, invoice, profile.MarketStoreId);
    }
}
