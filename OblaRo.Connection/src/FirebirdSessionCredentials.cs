/*
 * Holds the Firebird user name and password for a session; both are readable only inside this
 * assembly.
 */
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Connection;

/// <summary>Session credentials.</summary>
public sealed class FirebirdSessionCredentials
{
    public FirebirdSessionCredentials(string user, string password)
    { User = user; Password = password; }
    internal string User { get; }
    internal string Password { get; }
}
