/*
 * The server's signed reply to a catalog operation. ToString hides the fields, and the Diagnostic
 * property is part of the signed JSON.
 */
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed record SyncCatalogResponse(int Version,string ClientId,string Nonce,long Timestamp,string Status,CatalogQueueAcknowledgement? Acknowledgement,string Signature)
{
 public SyncCloseoutDiagnostic? Diagnostic { get; init; }
 public override string ToString()=>"Authenticated catalog operation response";
}
