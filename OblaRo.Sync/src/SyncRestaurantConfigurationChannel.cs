/*
 * Keeps a directory of protected JSON files that carry configuration inputs, incoming server
 * state, application receipts and observation receipts for one station channel. Each value is
 * wrapped in an envelope with a fixed purpose string and the channel identity, serialized,
 * protected by SyncProtectedPayload, Base64-encoded and written atomically. Reads reverse these
 * steps and reject envelopes whose purpose or identity differ. Receive merges a server response
 * with the stored incoming state, and Query folds the stored files into the next request. Each
 * path is checked for reparse points along its ancestors before it is used.
 */
using OblaRo.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.Sync;
public sealed record SyncRestaurantConfigurationApplied(string Revision, string PayloadHash);
public sealed record SyncRestaurantBaselineReport(string ObservationId, string PayloadHash, string PayloadHex);
public sealed record SyncRestaurantConfigurationQuery(int Format, string KnownRevision, string KnownHash, string KnownQrRevision,
    string KnownQrHash, SyncRestaurantBaselineReport? Baseline = null, RestaurantQrStationRequest? QrRequest = null,
    SyncRestaurantConfigurationApplied? Applied = null, SyncRestaurantConfigurationApplied? QrApplied = null);
public sealed class SyncRestaurantConfigurationChannel
{
    private readonly string root;
    private readonly RestaurantConfigurationChannelIdentity identity;
    /// <summary>
    /// Part of every envelope: changing it makes Read throw on every file already written.
    /// </summary>
    private const string Purpose = "OblaRo.RestaurantConfigurationChannel.v1";
    public string InputPath => Path.Combine(root, "restaurant-configuration-input.protected");
    public string IncomingPath => Path.Combine(root, "restaurant-configuration-incoming.protected");
    public string ReceiptPath => Path.Combine(root, "restaurant-configuration-applied.protected");
    public string SignalPath => Path.Combine(root, "restaurant-configuration.signal");
    private string ObservationPath => Path.Combine(root, "restaurant-configuration-observed.protected");
    public SyncRestaurantConfigurationChannel(string directory, RestaurantConfigurationChannelIdentity identity)
    {
        // Each of the three ids must be exactly 64 hex characters, and a null id fails the length
        // pattern. The station must lie in 1..99.
        if (!new[] { identity.ClientId, identity.TargetId, identity.ServerTargetId }.All(v => v is { Length: 64 } && v.All(Uri.IsHexDigit))
            || identity.Station is < 1 or > 99) throw new InvalidDataException("Invalid original configuration channel.");
        // The full path lets Ordinary walk real ancestors. The root need not exist yet, because
        // Write creates it.
        root = Path.GetFullPath(directory); this.identity = identity; Ordinary(root);
    }
    public RestaurantConfigurationInputs? ReadInputs() => Read<RestaurantConfigurationInputs>(InputPath);
    public SyncRestaurantConfigurationState? ReadIncoming() => Read<SyncRestaurantConfigurationState>(IncomingPath);
    public RestaurantConfigurationApplicationReceipt? ReadReceipt() => Read<RestaurantConfigurationApplicationReceipt>(ReceiptPath);
    public void WriteInputs(RestaurantConfigurationInputs value)
    {
        if (value.Format != 1) throw new InvalidDataException("Invalid configuration inputs.");
        // Reuses the protocol check by building a query with empty known fields that carries only
        // the baseline and the QR request.
        SyncRestaurantConfigurationProtocol.Validate(new(1, "", "", "", "", value.Baseline, value.QrRequest));
        // Decodes the baseline payload against its hash so a report from another station is
        // refused before it is stored.
        if (value.Baseline is { } report && RestaurantCentralConfiguration.ReadBaseline(report.PayloadHex, report.PayloadHash).Station != identity.Station)
            throw new InvalidDataException("Floor observation belongs to another station.");
        if (value.QrRequest is { } request && (request.Station != identity.Station || request.ClientId != identity.ClientId || request.TargetId != identity.TargetId
            || request.ServerTargetId != identity.ServerTargetId)) throw new InvalidDataException("QR request belongs to another original channel.");
        Write(InputPath, value);
    }
    public void WriteReceipt(RestaurantConfigurationApplicationReceipt value)
    {
        if (value.Format != 1) throw new InvalidDataException("Invalid configuration application receipt.");
        // Validates the floor and QR receipts through the same query shape, in its Applied and
        // QrApplied slots.
        SyncRestaurantConfigurationProtocol.Validate(new(1, "", "", "", "", null, null, value.Floor, value.Qr));
        Write(ReceiptPath, value);
    }
    public void Receive(SyncRestaurantConfigurationState value)
    {
        // Recorded before the status check, so even a response that is not applied still
        // acknowledges the baseline, and Query then stops resending it.
        if (value.ObservationId is { } observation && value.ObservationHash is { } observationHash)
            Write(ObservationPath, new RestaurantConfigurationObservationReceipt(observation, observationHash));
        // Any other status leaves the stored incoming state untouched.
        if (value.Status is not ("Updated" or "Unchanged")) return;
        var current = ReadIncoming();
        // If the server omits the body but revision "r5" and its hash match the stored state, the
        // stored body is reused. A changed revision without a body yields null.
        var floor = value.PayloadHex ?? (current?.Revision == value.Revision && current.PayloadHash == value.PayloadHash ? current.PayloadHex : null);
        var qr = value.QrDeliveryHex ?? (current?.QrRevision == value.QrRevision && current.QrHash == value.QrHash ? current.QrDeliveryHex : null);
        // An empty revision may have no body, but a named revision without one throws, so the
        // previous file stays.
        if ((value.Revision.Length > 0 && floor is null) || (value.QrRevision.Length > 0 && qr is null))
            throw new InvalidDataException("The original configuration body is unavailable; retain last valid state.");
        Write(IncomingPath, value with { PayloadHex = floor, QrDeliveryHex = qr });
    }
    public SyncRestaurantConfigurationQuery Query()
    {
        var incoming = ReadIncoming();
        var inputs = ReadInputs(); var receipt = ReadReceipt();
        var observed = Read<RestaurantConfigurationObservationReceipt>(ObservationPath);
        var report = inputs?.Baseline;
        // Drops the baseline once the observation receipt matches both its id and its hash.
        if (report is not null && observed?.ObservationId == report.ObservationId && observed.PayloadHash == report.PayloadHash) report = null;
        // Missing files give empty known values and null reports.
        return new(1, incoming?.Revision ?? "", incoming?.PayloadHash ?? "", incoming?.QrRevision ?? "", incoming?.QrHash ?? "", report, inputs?.QrRequest, receipt?.Floor, receipt?.Qr);
    }
    /// <summary>
    /// A new GUID each call guarantees the signal file's content changes.
    /// </summary>
    public void Signal() => SyncBootstrap.AtomicText(SignalPath, Guid.NewGuid().ToString("D"), true);
    private T? Read<T>(string path)
    {
        // A missing file reads as null, but an empty one throws below.
        Ordinary(path); if (!File.Exists(path)) return default;
        // Caps the Base64 text, which sits above the 4.5 MB plaintext limit to allow for Base64
        // growth and protection overhead.
        var length=new FileInfo(path).Length; if(length<1 || length>8_500_000) throw new InvalidDataException("Protected configuration channel exceeds its limit.");
        var bytes = SyncProtectedPayload.Unprotect(Convert.FromBase64String(File.ReadAllText(path)));
        // The finally wipes the decrypted bytes even when parsing or the envelope check throws.
        try { var envelope = RestaurantCentralConfiguration.ReadExact<RestaurantConfigurationProtectedValue<T>>(bytes, 4_500_000);
            if (envelope.Purpose != Purpose || envelope.Identity != identity) throw new InvalidDataException("Protected configuration belongs to another original station.");
            return envelope.Value; } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private void Write<T>(string path, T value)
    {
        Ordinary(path); Directory.CreateDirectory(root);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, RestaurantCentralConfiguration.JsonOptions());
        // Read throws on a file from another identity, so Write fails instead of overwriting it.
        var current = Read<T>(path);
        // Skips the write when the stored value re-serializes to identical bytes.
        if (current is not null && bytes.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(current, RestaurantCentralConfiguration.JsonOptions()))) return;
        var envelope = new RestaurantConfigurationProtectedValue<T>(Purpose, identity, value);
        var plain = JsonSerializer.SerializeToUtf8Bytes(envelope, RestaurantCentralConfiguration.JsonOptions());
        // Uses the same limit that Read passes to ReadExact, so anything written can be read back.
        try { if (plain.Length > 4_500_000) throw new InvalidDataException("Configuration channel exceeds its limit.");
            SyncBootstrap.AtomicText(path, Convert.ToBase64String(SyncProtectedPayload.Protect(plain)), true); }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(bytes); }
    }
    private static void Ordinary(string path)
    {
        // Walks from the path up through GetDirectoryName until the root, checking only the
        // components that exist.
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Configuration requires the original ordinary local path.");
    }
}
