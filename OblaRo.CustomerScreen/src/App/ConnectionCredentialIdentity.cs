/*
 * Derives the storage key for the connection credentials of one MSI source and its set of Firebird
 * targets by hashing a normalized JSON description with SHA-256.
 */
namespace OblaRo.App;

using OblaRo.Core;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

/// <summary>Per logical store keys prevent sibling databases from overwriting one another.</summary>
internal static class ConnectionCredentialIdentity
{
	/// <summary>
	/// Targets are sorted by name, and the source path and host are uppercased, so the same logical
	/// store gets one key whatever the list order or letter case.
	/// </summary>
	internal static string Key(MsiInstallation source,IReadOnlyList<FirebirdTarget> targets)=>
		"firebird-v2-"+Hash(JsonSerializer.Serialize(new
		{
			Source=Path.GetFullPath(source.FilePath).ToUpperInvariant(),
			Fingerprint=source.Fingerprint,
			Targets=targets.OrderBy(t=>t.Name,StringComparer.Ordinal).Select(t=>new
			{
				Name=t.Name,
				Host=t.Address.Host.Trim().ToUpperInvariant(),
				Port=t.Address.Port,
				Database=Database(t.Address.Database),
				Required=t.Required
			})
		}));

	internal static string LegacyKey(MsiInstallation source,IReadOnlyList<FirebirdTarget> targets)=>
		"firebird-"+Hash(source.FilePath.ToUpperInvariant()+source.Fingerprint+
			JsonSerializer.Serialize(targets));

	private static string Database(string value)
	{
		value=value.Trim();
		// Only drive-letter paths are normalized, so c:/data/x.fdb becomes C:\DATA\X.FDB; any
		// other value is only trimmed.
		bool driveLike=value.Length>=3&&char.IsAsciiLetter(value[0])&&value[1]==':'&&
			(value[2]=='/'||value[2]=='\\');
		if(!driveLike)return value;
		return value.Replace('/','\\').ToUpperInvariant();
	}

	private static string Hash(string value)=>Convert.ToHexString(
		SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
