using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Kitchen;

namespace OblaRo.KitchenDisplay;

/// <summary>
/// The display's settings in profile.json under %LOCALAPPDATA%\OblaRo\KitchenDisplay: its name,
/// store identity, listen address and board preferences, with the shared key kept under Windows
/// data protection for the current user. The ticket journal and the error log lie beside it.
/// </summary>
public sealed class KitchenDisplayProfile
{
    private string _folder = "";

    public string DisplayName { get; set; } = "Kitchen display";
    public string StoreId { get; init; } = "";
    public string ListenPrefix { get; set; } = "";
    public string View { get; set; } = "Tickets";
    public string Layout { get; set; } = "Auto";
    public string ProtectedKey { get; init; } = "";
    [JsonIgnore] public string DatabasePath => Path.Combine(_folder, "kitchen.sqlite");

    public static KitchenDisplayProfile Load()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "KitchenDisplay");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "profile.json");
        if (File.Exists(path))
        {
            var saved = JsonSerializer.Deserialize<KitchenDisplayProfile>(File.ReadAllText(path))
                ?? throw new InvalidDataException("The kitchen display profile is empty.");
            saved._folder = folder;
            return saved;
        }
        // The first start gives the display its own store identity and key, and an address on this
        // host's network that stations can reach and discovery can advertise.
        var lan = KitchenLan.Read().FirstOrDefault(x => !IPAddress.IsLoopback(x.Address));
        var profile = new KitchenDisplayProfile
        {
            _folder = folder,
            StoreId = Guid.NewGuid().ToString("N"),
            ListenPrefix = $"http://{lan?.Address.ToString() ?? "127.0.0.1"}:{KitchenDiscovery.Port}/",
            ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(KitchenHttpClient.CreateSharedKey()), null, DataProtectionScope.CurrentUser))
        };
        profile.Save();
        return profile;
    }

    public string GetSharedKey() => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(ProtectedKey), null, DataProtectionScope.CurrentUser));

    public void Save()
    {
        // Written beside the profile and moved over it, so a failed write leaves the old profile whole.
        var path = Path.Combine(_folder, "profile.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    public void RecordError(string context, Exception error)
    {
        try
        {
            File.AppendAllText(Path.Combine(_folder, "errors.log"),
                $"{DateTimeOffset.Now:O}\t{context}\t{error.GetType().Name}: {error.Message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
