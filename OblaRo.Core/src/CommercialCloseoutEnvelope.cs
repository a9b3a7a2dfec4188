namespace OblaRo.Core;

/// <summary>Remote close command envelope for the shared register.</summary>
public sealed record CommercialCloseoutEnvelope(
    int Version,
    string ClientId,       string TargetId,
    Guid OperationId,
    Guid RegisterId,
    string PayloadHash,
    CommercialRegisterClose Close);
