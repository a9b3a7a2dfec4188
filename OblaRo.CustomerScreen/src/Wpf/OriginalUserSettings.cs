/*
 * Loads the original client's saved preferences as a flat string dictionary. Read first derives
 * the settings folder from the installed client assembly, reading its publisher and product name
 * from the metadata without loading it. It then deserializes preferences.dat and keeps only the
 * section stored under the empty-string key. A missing assembly or settings file gives an empty
 * set, while a path outside local application data, a bad file size or an unreadable identity
 * throws.
 */
namespace OblaRo.Wpf;

using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;

/// <summary>
/// Reads the original client's saved per-user preferences. The settings path depends on the
/// publisher and product name stored in the client's assembly metadata. Keep this read-only.
/// </summary>
internal sealed class OriginalUserSettings
{
	private readonly IReadOnlyDictionary<string, string> _values;
	private OriginalUserSettings(IReadOnlyDictionary<string, string> values) => _values = values;

	public string? Get(string key) => _values.GetValueOrDefault(key);

	public static OriginalUserSettings Read(string programDirectory)
	{
		// Every invalid file-name character splits the value, and the pieces are joined with
		// underscores, so A:B becomes A_B.
		static string Clean(string value) => string.Join("_", value.Split(Path.GetInvalidFileNameChars()));
		string assembly = Path.Combine(programDirectory,"OblaRo.JALTAVIK.dll");
		if(!File.Exists(assembly)) return new(new Dictionary<string,string>());
		var (publisher,productName) = ReadIdentity(assembly);
		string root = Path.GetFullPath(Environment.GetFolderPath(
			Environment.SpecialFolder.LocalApplicationData));
		string path = Path.GetFullPath(Path.Combine(
			[root,Clean(publisher),Clean(productName),"Settings","preferences.dat"]));
		// This rejects a combined path that resolves outside local application data, for example
		// through .. segments in the metadata values.
		if(!path.StartsWith(root + Path.DirectorySeparatorChar,
			StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(
				"The saved settings path is invalid.");
		if(!File.Exists(path)) return new(new Dictionary<string,string>());
		long length = new FileInfo(path).Length;
		if(length<=0||length>4L*1024*1024) throw new InvalidDataException(
			"The saved installation settings could not be read.");
		using var stream = File.OpenRead(path);
		var file = JsonSerializer.Deserialize<Dictionary<string,Dictionary<string,string>>>(stream,
			new JsonSerializerOptions{MaxDepth=12});
		return new(file?.GetValueOrDefault("")??[]);
	}

	private static (string publisher,string productName) ReadIdentity(string assembly)
	{
		using var stream = File.OpenRead(assembly);
		using var pe = new PEReader(stream);
		var metadata = pe.GetMetadataReader();
		var header = metadata.GetAssemblyDefinition();
		string? publisher = null, productName = null, company = null, title = null;
		foreach(var handle in header.GetCustomAttributes())
		{
			var attribute = metadata.GetCustomAttribute(handle);
			if(attribute.Constructor.Kind!=HandleKind.MemberReference) continue;
			var member = metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
			if(member.Parent.Kind!=HandleKind.TypeReference) continue;
			var attributeType = metadata.GetTypeReference((TypeReferenceHandle)member.Parent);
			if(metadata.GetString(attributeType.Namespace)!="System.Reflection") continue;
			string name=metadata.GetString(attributeType.Name);
			var value=metadata.GetBlobReader(attribute.Value);
			// Custom attribute blobs start with the prolog 0x0001; a blob with any other start is
			// skipped.
			if(value.ReadUInt16()!=1) continue;
			if(name=="AssemblyCompanyAttribute") company=value.ReadSerializedString();
			else if(name=="AssemblyTitleAttribute") title=value.ReadSerializedString();
			else if(name=="AssemblyMetadataAttribute")
			{
				// Only the MAUI publisher name and package name entries are used; other
				// AssemblyMetadata keys are ignored.
				string key=value.ReadSerializedString()!, item=value.ReadSerializedString()!;
				if(key=="Microsoft.Maui.ApplicationModel.AppInfo.PublisherName") publisher=item;
				if(key=="Microsoft.Maui.ApplicationModel.AppInfo.PackageName") productName=item;
			}
		}
		// The package name wins over the assembly title and the publisher over the company, and an
		// empty publisher is allowed.
		string? identity=productName??title;
		if(string.IsNullOrWhiteSpace(identity)) throw new InvalidDataException(
			"The installed application identity could not be read.");
		return (publisher??company??"",identity);
	}
}
