using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Sync;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sql = Microsoft.Data.Sqlite;

namespace OblaRo.App;

internal static class ConnectionCredentialIdentity
{
    /// <summary>Ties stored credentials to the selected data location.</summary>
    internal static string Key(MsiInstallation source, IReadOnlyList<FirebirdTarget> targets)
        => "firebird-v2-" + Hash(JsonSerializer.Serialize(new
        {
            Source = Path.GetFullPath(source.FilePath).ToUpperInvariant(),
            source.Fingerprint,
            Targets = targets.OrderBy(t => t.Name, StringComparer.Ordinal).Select(t => new
            {
                t.Name,
                Host = t.Address.Host.Trim().ToUpperInvariant(),
                t.Address.Port,
                Database = Database(t.Address.Database),
                t.Required
            })
        }));
    /// <summary>Preserves previously saved values until the admin uses the new target-aware key.</summary>
    internal static string LegacyKey(MsiInstallation source, IReadOnlyList<FirebirdTarget> targets)
        => "firebird-" + Hash(source.FilePath.ToUpperInvariant() + source.Fingerprint + JsonSerializer.Serialize(targets));
    private static string Database(string value)
    {
        value = value.Trim();
        // Only drive-letter paths are normalized to backslashes and upper case; other database
        // values are only trimmed, keeping their case.
        return value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && (value[2] == '/' || value[2] == '\\') ? value.Replace('/', '\\').ToUpperInvariant() : value;
    }
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
