/*
 * Holds the server's pairing configuration and the envelope for a signed closeout request.
 * Validate checks the server settings as a whole first, then each peer.
 */
namespace OblaRo.Sync;

using OblaRo.Core;
using System.Buffers;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

public sealed record SyncCloseoutServerSettings(
    int Port,
    string? CertificateThumbprint,
    IReadOnlyList<SyncCloseoutPeer> Peers)
{
    public bool SalesEnabled { get; init; }

    public override string ToString() => "Paired closeout server settings";

    public void Validate()
    {
        // The thumbprint must be 40 or 64 hex characters. The null check on Peers runs before the
        // projections that read ClientId and Station. Client IDs must be unique under ordinal
        // comparison, and stations must be unique.
        if (Port is < 1024 or > 65535
            || Port == 5001
            || CertificateThumbprint is null
            || CertificateThumbprint.Length is not (40 or 64)
            || !CertificateThumbprint.All(Uri.IsHexDigit)
            || Peers is null
            || Peers.Count > 1000
            || Peers.Any(x => x is null)
            || Peers.Select(x => x.ClientId).Distinct(StringComparer.Ordinal).Count()
                != Peers.Count
            || Peers.Select(x => x.Station).Distinct().Count() != Peers.Count)
        {
            throw new InvalidDataException(
                "The closeout server pairing configuration is invalid.");
        }

        // Each peer is validated only after the whole-set checks pass.
        foreach (var peer in Peers)
            peer.Validate();
    }
}

public sealed record SyncCloseoutRequest(
    int Version,
    string ClientId,
    string Nonce,
    long Timestamp,
    string Payload,
    string Signature)
{
    /// <summary>
    /// Returns fixed text, so printing a request never shows its payload or signature.
    /// </summary>
    public override string ToString() => "Authenticated closeout request";
}
