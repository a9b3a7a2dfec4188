// Headless stand-in for the kiosk's Windows head: the MAUI Essentials that the kiosk's own code reads and that have
// no implementation on plain net10.0 (they throw NotImplementedInReferenceAssemblyException). Each is set through
// the Essentials class's own hook (internal, so by reflection), with what the unpackaged Windows head would give:
// folders under the user's local application data, preferences kept in a JSON file there, the screen the window fills,
// the UI thread of the loop.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace OblaRo.KioskHost;

static class HeadlessEssentials
{
    public static void Register(UiLoop loop, Size screen)
    {
        // All folders and preferences live under one root in the user's local application data.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo.JALTAVIK");
        var files = new HeadlessFileSystem(Path.Combine(root, "Data"), Path.Combine(root, "Cache"));
        Hook(typeof(FileSystem), "SetCurrent", files);
        Hook(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(root, "Settings", "preferences.dat")));
        Hook(typeof(DeviceDisplay), "SetCurrent", new HeadlessDisplay(new DisplayInfo(screen.Width, screen.Height, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0)));
        // The loop's thread counts as the main thread, and main-thread work is posted to the loop.
        Hook(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => Thread.CurrentThread == loop.Thread), (Action<Action>)(action => loop.Post(_ => action(), null)));
    }

    /// <summary>
    /// A missing hook throws MissingMethodException instead of leaving an Essentials member
    /// throwing at first use.
    /// </summary>
    private static void Hook(Type type, string name, params object[] arguments)
        => (type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, name)).Invoke(null, arguments);
}

sealed class HeadlessFileSystem(string appData, string cache) : IFileSystem
{
    /// <summary>
    /// The folders are created when the object is built. An existing folder is kept as it is.
    /// </summary>
    public string AppDataDirectory { get; } = Directory.CreateDirectory(appData).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(cache).FullName;

    // Package files of an unpackaged app stand beside its executable.
    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

sealed class HeadlessDisplay(DisplayInfo display) : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = display;
    /// <summary>
    /// The display never changes, so handlers are not kept.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class FilePreferences(string path) : IPreferences
{
    /// <summary>
    /// One lock covers loading, reading, changing and saving the file.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Loaded from the file on first use.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>>? sets;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (gate) return Set(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (gate) { if (Set(sharedName).Remove(key)) Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (gate) { Set(sharedName).Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (gate)
        {
            // A null value removes the key instead of storing it.
            if (value is null) Set(sharedName).Remove(key);
            else Set(sharedName)[key] = value switch
            {
                DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
                DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (gate)
        {
            if (!Set(sharedName).TryGetValue(key, out var text)) return defaultValue;
            // Nullable types convert as their underlying type, so an int? reads the text stored
            // for an int. Text that does not parse throws rather than returning defaultValue.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }
    }

    private Dictionary<string, string> Set(string? sharedName)
    {
        // A missing file, or a file holding JSON null, starts empty.
        sets ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? []
            : [];
        // A null shared name and an empty one share the same set.
        var name = sharedName ?? "";
        if (!sets.TryGetValue(name, out var set)) sets[name] = set = [];
        return set;
    }

    private void Save()
    {
        // The settings folder may not exist yet, so it is created before every write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every change rewrites the whole file with all the sets.
        File.WriteAllText(path, JsonSerializer.Serialize(sets));
    }
}
