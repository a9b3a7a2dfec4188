using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// Opens one Firebird database and verifies it; returns a short success message, and reports a
/// failure as an IOException.
/// </summary>
public interface IFirebirdProbe
{
    Task<string> VerifyAsync(FirebirdAddress address, string user, string password, CancellationToken cancellation);
}
