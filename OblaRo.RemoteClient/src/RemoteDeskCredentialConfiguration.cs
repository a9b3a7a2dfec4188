/*
 * Pairs an identity and a credential with a flag saying whether a password is present.
 */
using System.Security.Cryptography;

namespace OblaRo.RemoteClient;

internal readonly record struct RemoteDeskCredentialConfiguration(string Identity, string Credential, bool PasswordPresent);
