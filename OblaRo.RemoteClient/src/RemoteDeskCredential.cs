namespace OblaRo.RemoteClient;

/// <summary>Sealed RustDesk password descriptor.</summary>
public sealed record RemoteDeskCredential(
    string PcId,
    string Ciphertext,
    string? PendingPassword = null)
{
    public string? AppliedPassword { get; init; }
    public string? VerifiedRemoteDeskId { get; init; }
    public string? VerifiedConfigurationSha256 { get; init; }
    public int VerificationVersion { get; init; }

    /// <summary>Never print a descriptor whose newer fields might grow.</summary>
    public override string ToString() => "Protected remote support credential";
}
