/*
 * Works out which Firebird targets the selected MSI installation should use, and where the MSI
 * file is by default, only by reading the original client's saved settings and an
 * installation.json in the program directory. Resolve tries a saved profile first, then the
 * sidecar, and accepts each only when its fingerprint matches the source. If neither is accepted,
 * it builds a plan from the MSI's own configuration.
 */
namespace OblaRo.Wpf;

using OblaRo.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Read-only resolution of the original installed client's MSI location and connection profile
/// from its saved preferences and installation file; no configuration is copied or modified.
/// </summary>
internal static class OriginalConnectionProfile
{
	public static string ProgramDirectory => Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.ProgramFiles), "OblaRo");

	public static IReadOnlyList<FirebirdTarget> Resolve(
		MsiInstallation source,OriginalUserSettings settings)
	{
		// The settings key is jaltavik- followed by the SHA-256 hex of the uppercased full MSI
		// path, so letter case in the path does not change it.
		string key="jaltavik-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
			Path.GetFullPath(source.FilePath).ToUpperInvariant())));
		string? saved=settings.Get(key);
		if(saved is not null&&saved.Length>0)
		{
			var profile=JsonSerializer.Deserialize<VerifiedInstallationProfile>(saved);
			if(profile?.Fingerprint==source.Fingerprint) return profile.Resolve(source);
		}

		// It is checked and used only when it exactly matches the selected MSI fingerprint.
		string sidecar=Path.Combine(ProgramDirectory,"installation.json");
		// The sidecar is read only when its size is between 1 byte and 32 KB.
		if(File.Exists(sidecar)&&new FileInfo(sidecar).Length is > 0 and<=32*1024)
		{
			using var document=JsonDocument.Parse(File.ReadAllText(sidecar));
			if(document.RootElement.TryGetProperty("MsiPath",out var path)&&
				path.GetString() is string p&&Path.GetFullPath(p).Equals(source.FilePath,
					StringComparison.OrdinalIgnoreCase)&&
				document.RootElement.TryGetProperty("Profile",out var profileElement)&&
				JsonSerializer.Deserialize<VerifiedInstallationProfile>(profileElement) is {} profile&&
				profile.Fingerprint==source.Fingerprint)
				return profile.Resolve(source);
		}
		return FirebirdConnectionPlan.Build(source.Configuration,
			Path.GetDirectoryName(source.FilePath)!, false);
	}

	public static string DefaultMsiPath()
	{
		try
		{
			// The saved msi-path wins only if it is a local, fully qualified path to a file named
			// MSI.DAT that exists; the sidecar path is checked for form but not for existence.
			string? original=OriginalUserSettings.Read(ProgramDirectory).Get("msi-path");
			if(ValidPath(original)&&File.Exists(original)) return Path.GetFullPath(original);

			string sidecar=Path.Combine(ProgramDirectory,"installation.json");
			if(File.Exists(sidecar)&&new FileInfo(sidecar).Length is > 0 and<=32*1024)
			{
				using var document=JsonDocument.Parse(File.ReadAllText(sidecar));
				if(document.RootElement.TryGetProperty("MsiPath",out var value)&&
					value.GetString() is string p&& ValidPath(p)) return Path.GetFullPath(p);
			}
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException
			or JsonException or ArgumentException or BadImageFormatException) { }
		// A read or parse failure of any caught kind falls through to this fixed default.
		return @"C:\OblaRo\MSI.DAT";
	}

	private static bool ValidPath(string? path)
		=> !string.IsNullOrWhiteSpace(path)&&Path.IsPathFullyQualified(path)&&
			!path.StartsWith(@"\\")&&Path.GetFileName(path).Equals("MSI.DAT",StringComparison.OrdinalIgnoreCase);
}
