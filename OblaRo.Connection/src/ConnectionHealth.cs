/*
 * Reports whether the required working connections can be reached. Without session credentials,
 * only a TCP handshake to each distinct required host and port is tried; with credentials, the
 * required targets go to FirebirdVerifier instead.
 */
using OblaRo.Core;

namespace OblaRo.Connection;

/// <summary>
/// CanConfigure is true when the user should be sent to connection settings, including when nothing
/// required is configured, and false on success.
/// </summary>
public sealed record ConnectionHealth(bool CanConfigure, string Message);

/// <summary>
/// A raw TCP handshake only proves that a server endpoint is reachable. It
/// does not authenticate Firebird or prove a selected data folder is valid.
/// </summary>
public sealed class TcpServerReachabilityProbe : IServerReachabilityProbe
{
    public async Task<bool> IsReachableAsync(
        string host, int port, CancellationToken cancellation)
    {
        // The linked source ends the attempt after three seconds or when the caller cancels,
        // whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        using var client = new System.Net.Sockets.TcpClient();
        // A timeout reports unreachable, but a cancellation requested by the caller propagates as
        // OperationCanceledException.
        try { await client.ConnectAsync(host, port, timeout.Token); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { return false; }
    }
}

public sealed class ConnectionHealthChecker
{
    private readonly IServerReachabilityProbe serverProbe;
    private readonly FirebirdVerifier verifier;

    public ConnectionHealthChecker(IServerReachabilityProbe serverProbe = null,
        IFirebirdProbe databaseProbe = null)
    {
        this.serverProbe = serverProbe ?? new TcpServerReachabilityProbe();
        verifier = new FirebirdVerifier(databaseProbe);
    }

    public async Task<ConnectionHealth> CheckAsync(
        IReadOnlyList<FirebirdTarget> targets, FirebirdSessionCredentials? credentials = null,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // Optional targets are ignored entirely.
        var required = targets.Where(x => x.Required).ToArray();
        if (required.Length == 0)
            return new ConnectionHealth(true, "No working connections configured.");
        // Every required address is validated before any network call, so one bad address throws
        // instead of being probed.
        foreach (var target in required) target.Address.Validate();
        if (credentials is null)
        {
            // Targets that share host and port are probed once, all in parallel; one unreachable
            // endpoint fails the whole check.
            var endpoints = required.Select(x => (x.Address.Host, x.Address.Port)).Distinct().ToArray();
            var reachability = await Task.WhenAll(endpoints.Select(
                x => serverProbe.IsReachableAsync(x.Host, x.Port, cancellation)));
            return reachability.All(x => x)
                ? new ConnectionHealth(false, "Server reachable · installation settings saved")
                : new ConnectionHealth(true, "Server connection failed. Open Connection settings.");
        }
        var result = await verifier.VerifyAsync(required,
            credentials.User, credentials.Password, cancellation: cancellation);
        return result.CanContinue
            ? new ConnectionHealth(false, "Working connections available")
            : new ConnectionHealth(true, "Database connection failed. Open Connection settings.");
    }
}
