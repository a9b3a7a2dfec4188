using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using OblaRo.App;

// The kiosk's appearance and preferences are process-wide, as on its one window: one page at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaRo.Kiosk.Tests;

/// <summary>
/// What the platform gives the kiosk's pages here: a dispatcher, preferences (the Essentials hook is internal) and a
/// window, then the user's taps on captioned buttons. The host page is the kiosk's own ModalHostPage, so dialogs open,
/// stack and close through its ShowDialogAsync as they do over the sale screen.
/// </summary>
sealed class Headless : ModalHostPage
{
    static Headless()
    {
        DispatcherProvider.SetCurrent(new Provider());
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new MemoryPreferences()]);
        typeof(Microsoft.Maui.ApplicationModel.MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(action => action())]);
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new Folders()]);
    }

    /// <summary>A fresh station: no saved preferences, and this host page in the window.</summary>
    public Headless()
    {
        Preferences.Default.Clear();
        _ = new Window(this);
    }

    public Task Show(PosModalView dialog) => ShowDialogAsync(dialog);

    /// <summary>Taps the enabled button whose caption is the text, the last one in tree order (the top dialog).</summary>
    public void Tap(string caption) => Tap(this, caption);

    public static void Tap(Element root, string caption, bool first = false)
    {
        var buttons = Descendants(root).OfType<GlossyButton>().Where(x => x.Caption == caption && Enabled(x));
        var button = (first ? buttons.FirstOrDefault() : buttons.LastOrDefault())
            ?? throw new InvalidOperationException("no enabled \"" + caption + "\"");
        var hit = Descendants(button).OfType<Button>().First();
        ((IButton)hit).Clicked();
    }

    public IEnumerable<string> Texts => Descendants(this).OfType<Label>().Select(x => x.Text ?? "");

    public bool CanTap(string caption) => Descendants(this).OfType<GlossyButton>().Any(x => x.Caption == caption && Enabled(x));

    public static async Task Until(Func<bool> done, string what, int milliseconds = 20000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > milliseconds) throw new TimeoutException(what);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The sale page as the sign-in opens it for the seeded cashier: the station's kiosk flag sets the appearance first,
    /// then the page is prepared, put in its window and appears (the platform raises appearing once its window is
    /// activated).
    /// </summary>
    public static async Task<Pos01Page> OpenSaleAsync(OblaRo.Connection.Tests.FirebirdDatabases databases, int occupation)
    {
        _ = new Headless();
        await AppAppearance.ReadStationKioskAsync(databases.Main, databases.Credentials, OblaRo.Connection.Tests.Store.Station, CancellationToken.None);
        return await AppearAsync(new Pos01Page(new CashierIdentity(OblaRo.Connection.Tests.Store.Cashier, "ANA", occupation), OblaRo.Connection.Tests.Store.Station,
            "kiosk-tests", () => { }, OblaRo.Connection.Tests.Store.Catalog(databases), OblaRo.Connection.Tests.Store.Gateway(databases), Path.GetTempPath()));
    }

    /// <summary>A sale page prepared, put in its window and appearing.</summary>
    public static async Task<Pos01Page> AppearAsync(Pos01Page page)
    {
        await page.PrepareBeforeMainAsync(CancellationToken.None);
        _ = new Window(page);
        typeof(Pos01Page).GetMethod("OnAppearing", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)!.Invoke(page, null);
        return page;
    }

    /// <summary>Until the sale page's start has settled: it refuses input while loading, editing or writing.</summary>
    public static Task Idle(Pos01Page page) =>
        Until(() => !Field<bool>(page, "loading") && !Field<bool>(page, "editing") && Field<int>(page, "pendingWrites") == 0, "sale page idle");

    /// <summary>A dialog takes taps once it is open (its host attached it); until then its buttons' dismissal goes nowhere.</summary>
    public static bool Opened(PosModalView dialog) =>
        (bool)typeof(PosModalView).GetField("opened", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;

    public static T Field<T>(Pos01Page page, string name) =>
        (T)typeof(Pos01Page).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;

    public static IEnumerable<Element> Descendants(Element root)
    {
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().ToArray())
        {
            yield return child;
            foreach (var below in Descendants(child)) yield return below;
        }
    }

    /// <summary>The platform's layout pass over a page in a 1920x1080 window (the sale screen builds in SizeChanged).</summary>
    public static void Layout(Page page)
    {
        ((IView)page).Measure(1920, 1080);
        ((IView)page).Arrange(new Microsoft.Maui.Graphics.Rect(0, 0, 1920, 1080));
        for (var pass = 0; pass < 4; pass++) Arrange(page);
    }

    static void Arrange(IView view)
    {
        if (view is ICrossPlatformLayout layout && view.Frame is { Width: > 0, Height: > 0 } frame)
        {
            layout.CrossPlatformMeasure(frame.Width, frame.Height);
            layout.CrossPlatformArrange(new Microsoft.Maui.Graphics.Rect(0, 0, frame.Width, frame.Height));
        }
        foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<IView>().ToArray()) Arrange(child);
    }

    static bool Enabled(VisualElement view)
    {
        for (Element? at = view; at is not null; at = at.Parent)
            if (at is VisualElement { IsEnabled: false }) return false;
        return true;
    }

    sealed class Provider : IDispatcherProvider
    {
        readonly Inline dispatcher = new();
        public IDispatcher GetForCurrentThread() => dispatcher;
    }

    sealed class Inline : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => new Ticker();
    }

    sealed class Ticker : IDispatcherTimer
    {
        Timer? timer;
        public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(100);
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;
        public void Start()
        {
            Stop();
            timer = new Timer(_ => { if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }, null, Interval,
                IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { timer?.Dispose(); timer = null; }
    }

    sealed class Folders : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateTempSubdirectory("oblaro-kiosk-data-").FullName;
        public string CacheDirectory { get; } = Directory.CreateTempSubdirectory("oblaro-kiosk-cache-").FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    sealed class MemoryPreferences : IPreferences
    {
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, object?> values = new();
        public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(sharedName + "/" + key);
        public void Remove(string key, string? sharedName = null) => values.TryRemove(sharedName + "/" + key, out _);
        public void Clear(string? sharedName = null) => values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => values[sharedName + "/" + key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
            => values.TryGetValue(sharedName + "/" + key, out var value) && value is T typed ? typed : defaultValue;
    }
}
