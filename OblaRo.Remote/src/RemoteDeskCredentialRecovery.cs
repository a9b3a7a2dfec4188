/*
 * Carries a recovered credential; the ToString override returns fixed text instead of the record's
 * member listing, so the password is not printed by it.
 */
namespace OblaRo.Remote;

public sealed record RemoteDeskCredentialRecovery(
    string pcId,
    string remoteDeskId,
    string ciphertextSha256,
    string password)
{
    public override string ToString() => "Protected RemoteDesk credential recovery";
}
