/*
 * Holds an identity, a credential and two file contents with their hashes, compares them by hash,
 * and wipes the bytes on disposal.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.RemoteClient;

/// <summary>One authoritative configuration and the canonical files whose revision guards promotion.</summary>
public sealed record RemoteDeskConfiguration(string Identity, string Credential, string MainHash, string ConnectionHash, byte[] Main, byte[] Connection) : IDisposable
{
    /// <summary>
    /// Uppercase hex SHA-256 of both hash strings joined as UTF-8, so it changes whenever either
    /// file hash changes.
    /// </summary>
    public string Key => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(MainHash + ConnectionHash)));
    public bool SameFiles(RemoteDeskConfiguration other) => MainHash == other.MainHash && ConnectionHash == other.ConnectionHash;
    /// <summary>
    /// MainHash is left out of this comparison.
    /// </summary>
    public bool SameIdentity(RemoteDeskConfiguration other) =>
        Identity == other.Identity && Credential == other.Credential && ConnectionHash == other.ConnectionHash;
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Main);
        CryptographicOperations.ZeroMemory(Connection);
    }
}
