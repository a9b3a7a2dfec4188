using System.Text.Json;

namespace OblaRo.Core;
/// <summary>
/// Pairs a prepared configuration draft with the database user name it was built for.
/// </summary>
public sealed record PreparedInstallation(JaltaVikDraft Configuration,string DatabaseUser)
{
    /// <summary>
    /// The draft an installation.json holds for the given MSI.DAT path; null when the file is
    /// missing, empty or over 32 KB, names another MSI.DAT or holds no draft.
    /// </summary>
    public static PreparedInstallation? Read(string path,string msiPath)
    {
        try
        {
            if(!File.Exists(path)||new FileInfo(path).Length is<=0 or>32*1024)return null;
            using var document=JsonDocument.Parse(File.ReadAllText(path));
            var root=document.RootElement;
            if(!root.TryGetProperty("MsiPath",out var saved)||saved.GetString() is not{} savedPath
               ||!string.Equals(Path.GetFullPath(savedPath),Path.GetFullPath(msiPath),StringComparison.OrdinalIgnoreCase)
               ||!root.TryGetProperty(nameof(Configuration),out var configuration)
               ||!root.TryGetProperty(nameof(DatabaseUser),out var user)||user.GetString() is not{} databaseUser)
                return null;
            return configuration.Deserialize<JaltaVikDraft>() is{} draft?new(draft,databaseUser):null;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
