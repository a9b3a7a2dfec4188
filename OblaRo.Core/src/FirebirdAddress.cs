/*
 * Turns a configured database location such as "server:path", "server:port:path",
 * "server/port:path" or a bare local path into a host, port and database, then checks the result.
 * Parse splits off a host prefix, folds any port into "host/port" form, and then splits that form
 * into host and port. A missing host means the loopback address, with file-like relative paths
 * resolved against the configuration folder. Validate rejects hosts that contain separators, ports
 * outside 1–65535, and database paths that are network shares or still carry a server prefix.
 */
namespace OblaRo.Core;

/// <summary>A validated Firebird server endpoint.</summary>
public sealed record FirebirdAddress(string Host, int Port, string Database)
{
    /// <summary>
    /// Port 3050 gives the host alone; any other port gives "host/port", so port 3051 on "db1"
    /// gives "db1/3051".
    /// </summary>
    public string Server => Port is 3050 ? Host : $"{Host}/{Port}";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host) || Host.IndexOfAny([':', '/', '\\', ';', '<', '>', ' ', '\r', '\n']) >= 0)
            throw new FormatException("Enter the server name or IPv4 address; put the port in its separate field.");
        if (Port is < 1 or > 65_535) throw new FormatException("Port must be between 1 and 65535.");
        // A colon at index 1 is a drive letter ("C:\data"), so only a colon further right counts
        // as a leftover server prefix.
        if (string.IsNullOrWhiteSpace(Database) || Database.IndexOfAny(['\0', '\r', '\n', '<', '>']) >= 0 ||
            Database.StartsWith(@"\\", StringComparison.Ordinal) || Database.IndexOf(':') > 1)
            throw new FormatException("Enter the path on the server or its database alias, not a shared folder.");
    }

    public static FirebirdAddress Parse(string value, string configurationFolder, string? hostOverride = null)
    {
        var trimmed = value.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed)) throw new FormatException("Database path is missing.");
        var host = hostOverride?.Trim() ?? "";
        var drive = trimmed.IndexOf(':');
        // A colon at index 0 or 1 is a drive letter, not a host separator. "srv:C:\x.fdb" gives
        // host "srv", and "C" is not a number, so the path stays "C:\x.fdb". "srv:3051:db" gives
        // host "srv/3051" and path "db". A host in the path replaces hostOverride.
        if (drive > 1)
        {
            host = trimmed[..drive];
            trimmed = trimmed[(drive + 1)..];
            // In "server:port:path" a numeric part before the second colon is the port.
            var separator = trimmed.IndexOf(':');
            if (separator > 0 && int.TryParse(trimmed[..separator], out var parsedPort))
            {
                host = $"{host}/{parsedPort}";
                trimmed = trimmed[(separator + 1)..];
            }
        }
        var port = 3050;
        // More than one slash, or a port that is not a number or is out of range, is rejected.
        if (host.Contains('/'))
        {
            var hostPort = host.Split('/');
            if (hostPort.Length != 2 || !int.TryParse(hostPort[1], out port) || port is < 1 or > 65_535)
                throw new FormatException("Invalid server port.");
            host = hostPort[0];
        }
        if (string.IsNullOrWhiteSpace(host))
        {
            host = "127.0.0.1";
            // A bare name with no slash and no extension is kept as it is, as an alias.
            if (trimmed.Contains('\\') || trimmed.Contains('/') || Path.HasExtension(trimmed))
                trimmed = Path.GetFullPath(trimmed, configurationFolder);
        }
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal))
            throw new FormatException("Use server:path for the database, not a shared folder.");
        var address = new FirebirdAddress(host, port, trimmed);
        address.Validate();
        return address;
    }
}
