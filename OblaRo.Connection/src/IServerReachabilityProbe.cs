namespace OblaRo.Connection;

/// <summary>
/// Tells whether a server endpoint accepts a connection.
/// </summary>
public interface IServerReachabilityProbe
{
    Task<bool> IsReachableAsync(string host, int port, CancellationToken cancellation);
}
