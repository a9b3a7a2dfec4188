/*
 * Checks a closeout station's pairing and its client connection settings before they are used, and
 * throws InvalidDataException at the first group of values that fails.
 * SyncCloseoutClientSettings.Validate checks its peer first, then the numbering floors and opening
 * cash, then the host, port and certificate pin. Each ToString override returns fixed text, so
 * printing a record does not expose fields such as the shared key.
 */
namespace OblaRo.Sync;

using OblaRo.Core;
using System.IO;

public sealed record SyncCloseoutPeer(
    string ClientId,
    int Station,
    string TargetId,
    string ServerTargetId,
    string SharedKeyBase64)
{
    public override string ToString() => $"Paired closeout station {Station}";

    public void Validate()
    {
        // Station must be from 1 to 99 inclusive. The three identifiers must each pass IsIdentity.
        if (!CommercialCloseoutQueueRules.IsIdentity(ClientId)
            || !CommercialCloseoutQueueRules.IsIdentity(TargetId)
            || !CommercialCloseoutQueueRules.IsIdentity(ServerTargetId)
            || Station is < 1 or > 99)
        {
            throw new InvalidDataException("The closeout station pairing is invalid.");
        }

        // Convert.FromBase64String throws FormatException on malformed text. The catch turns both
        // that and the explicit null or length throw into one InvalidDataException.
        try
        {
            // The key must decode to exactly 32 bytes. For example, 43 Base64 characters plus one
            // '=' decode to 32 bytes.
            if (SharedKeyBase64 is null
                || Convert.FromBase64String(SharedKeyBase64).Length != 32)
            {
                throw new FormatException();
            }
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The closeout station pairing key is invalid.");
        }
    }
}

public sealed record SyncCloseoutClientSettings(
    string Host,
    int Port,
    string ServerCertificateSha256,
    SyncCloseoutPeer Peer)
{
    public bool SalesEnabled { get; init; }

    public int InvoiceFloor { get; init; }

    public int CloseoutFloor { get; init; }

    public decimal FixedOpeningCash { get; init; }

    public override string ToString() => "Paired closeout client settings";

    public void Validate()
    {
        if (Peer is null)
        {
            throw new InvalidDataException("The closeout station pairing is missing.");
        }

        // The pairing is checked first, so a bad pairing is reported before any bounds or address
        // error.
        Peer.Validate();
        if (InvoiceFloor is < 0 or > 99999999
            || CloseoutFloor is < 0 or > 99999999
            || FixedOpeningCash is < 0m or > 99999.99m)
        {
            throw new InvalidDataException(
                "Invalid paired station numbering bounds or opening amount.");
        }

        // Host must be non-blank, at most 253 characters, and free of control characters and
        // slashes. Port must be from 1024 to 65535 and must not be 5001.
        if (string.IsNullOrWhiteSpace(Host)
            || Host.Length > 253
            || Host.Any(char.IsControl)
            || Host.Contains('/')
            || Host.Contains('\\')
            || Port is < 1024 or > 65535
            || Port == 5001
            || !CommercialCloseoutQueueRules.IsIdentity(ServerCertificateSha256))
        {
            throw new InvalidDataException(
                "The closeout server address or certificate pin is invalid.");
        }
    }
}
