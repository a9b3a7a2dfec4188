/*
 * Signed reply to a sale request. ToString returns fixed text, so logging one prints neither its
 * fields nor its signature.
 */
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed record SyncSaleResponse(
    int Version, string ClientId, string Nonce, long Timestamp, string Status,
    CommercialSaleAcknowledgement? Acknowledgement, string Signature)
{
    public SyncCloseoutDiagnostic? Diagnostic { get; init; }
    public override string ToString() => "Authenticated sale response";
}
