using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Sync;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Storage;
#if WINDOWS
using WinRT.Interop;
using WindowsApplication = Microsoft.UI.Xaml.Application;
using WindowActivationState = Microsoft.UI.Xaml.WindowActivationState;
using WindowActivatedEventArgs = Microsoft.UI.Xaml.WindowActivatedEventArgs;
#endif
using MauiControls = Microsoft.Maui.Controls;
using MauiFrame = Microsoft.Maui.Controls.Frame;

namespace OblaRo.App;

public partial class MainPage : ModalHostPage
{
    private static readonly System.Text.Json.JsonSerializerOptions LoginJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    private sealed record FingerprintLogin(int EmployeeId, MsiInstallation Source, IReadOnlyList<FirebirdTarget> Targets, FirebirdSessionCredentials Credentials);
    private CancellationTokenSource? fingerprintWait;
    private Task fingerprintTask = Task.CompletedTask;
    private int fingerprintAttempt;
    private readonly FingerprintStatusBadge fingerprintStatus;
    private bool fingerprintEnabled;
    private bool readingFingerprintHealth;
    private DateTimeOffset nextFingerprintHealth;
    private bool capturingLoginPreview;
    private sealed record FingerprintContext(MsiInstallation Source, IReadOnlyList<FirebirdTarget> Targets, FirebirdSessionCredentials Credentials, FirebirdPosCatalog Catalog);

    MauiControls.HybridWebView? loginWeb;
    MauiControls.Grid? loginWebScene;
    MauiControls.ActivityIndicator? loginPreparing;
    CancellationTokenSource? loginPaintLifetime;
    readonly List<MauiControls.BindableObject> loginObserved = new();
    bool loginWebReady;
    bool loginWebPainted;
    bool loginStateQueued;
    long loginAcknowledged;
    string loginLastState = "";
    string loginOrigin = "";
    object? loginTheme;
#if WINDOWS
    Microsoft.Web.WebView2.Core.CoreWebView2? loginBrowser;
#endif

    MauiControls.Grid? upgradeCover;
    MauiControls.Label? upgradeDetail;
    MauiControls.Label? upgradeClock;
    MauiControls.ProgressBar? upgradeBar;
    bool upgradeReading;
    bool upgradeOwnsInput;
    bool upgradeHandingOff;
    string? upgradeAttemptedJob;
    DateTimeOffset? upgradeStartedAt;

    MsiInstallation? installation;
    readonly bool connectionVerified;
    readonly bool designPreview;
    IReadOnlyList<FirebirdTarget>? savedTargets;
    DateTimeOffset? verifiedAtUtc;
    FirebirdSessionCredentials? sessionCredentials;
    bool loginBusy;
    bool signInConnectionFailed;

    private readonly ConnectionHealthChecker connectionHealth = new();
    private CancellationTokenSource? healthLifetime;
    private CancellationTokenSource? saleEntryLifetime;
    private CancellationTokenSource? initialCatalogLifetime;

    readonly MauiControls.Grid root = new();
    readonly MauiControls.Grid brand = new();
    readonly MauiControls.Grid right = new();
    readonly MauiControls.Grid loginGrid = new();
    readonly MauiControls.Grid keys = new();
    readonly MauiControls.Grid loginActions = new();
    readonly MauiControls.Grid footer = new();
    readonly MauiControls.VerticalStackLayout loginPresentation = new() { HorizontalOptions = MauiControls.LayoutOptions.Center, VerticalOptions = MauiControls.LayoutOptions.Center };
    readonly MauiControls.VerticalStackLayout identity = new() { Spacing = 16, VerticalOptions = MauiControls.LayoutOptions.Center };
    readonly List<(MauiControls.Label Label, double Size)> scaledLabels = new();
    readonly List<(GlossyButton Button, double Size)> scaledButtons = new();
    readonly LoginAmbient? ambient;
    readonly LoginCodeBuffer codeBuffer = new();
    readonly MauiControls.GraphicsView? atmosphere;
    readonly MauiControls.Image logo = new() { Source = "galaxy_login.png", Aspect = Microsoft.Maui.Aspect.AspectFit, HorizontalOptions = MauiControls.LayoutOptions.Center, VerticalOptions = MauiControls.LayoutOptions.Center };
    readonly MauiControls.Entry pin = new()
    {
        IsPassword = true,
        Placeholder = "Your access key",
        Keyboard = Microsoft.Maui.Keyboard.Numeric,
        TextColor = Colors.White,
        PlaceholderColor = Color.FromArgb("#9FB7D1"),
        BackgroundColor = Colors.Transparent,
        HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        MaxLength = 17,
        IsReadOnly = true,
        FontFamily = "OpenSansSemibold"
    };
    readonly MauiControls.Label station;
    readonly MauiControls.Label message;
    readonly MauiControls.Label clockTime;
    readonly MauiControls.Label clockDate;
    readonly MauiControls.Label status;
    readonly MauiControls.Label supportNumber;
    readonly MauiControls.Label tagline;
    readonly MauiControls.Border card;
    readonly MauiControls.Border entryBorder;
    readonly MauiControls.Border stationBadge;
    readonly MauiControls.Border supportCard;
    readonly RemoteDeskIdLabel supportRemoteId = new(false) { FontSize = 42, FontFamily = "OpenSansSemibold", MaxLines = -1, LineBreakMode = Microsoft.Maui.LineBreakMode.CharacterWrap, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center };
    readonly MauiControls.Button settings;
    readonly MauiControls.Button synchronization;
    readonly Stopwatch elapsed = new();
    IDispatcherTimer? animationTimer;
    IDispatcherTimer? clockTimer;
    bool visible;
    bool loaded;
    bool dialogOpen;
    bool windowActive = true;
    LoginSizing? sizing;
    MsiConfiguration? configuration;
#if WINDOWS
    Microsoft.UI.Xaml.Window? nativeWindow;
    Microsoft.UI.Xaml.UIElement? keyboardRoot;
#endif

    private async Task OpenLoginSettingsAsync()
    {
        if (!loaded || !visible || !windowActive || designPreview || loginBusy || dialogOpen || IsModalOpen || !settings.IsEnabled ||
            Window is not { Page: not null } window || !ReferenceEquals(window.Page, this)) return;
        var initialSource = installation;
        var initialTargets = savedTargets?.ToArray();
        var credentials = sessionCredentials;
        var sourcePath = Preferences.Default.Get("msi-path", InstallationDefaults.MsiPath);
        MsiInstallation? authorizedSource = null;
        // Re-evaluated after each await, so results that arrive after the page changed or lost
        // focus are ignored.
        bool Current() => loaded && visible && windowActive && settings.IsEnabled && ReferenceEquals(Window, window) && ReferenceEquals(window.Page, this);
        async Task<bool> VerifyMasterAsync(string code, CancellationToken cancellation)
        {
            authorizedSource = null;
            // Blank codes, or codes longer than 20 characters after trimming, are refused without
            // querying the database.
            if (!Current() || string.IsNullOrWhiteSpace(code) || code.Trim().Length > 20) return false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Each approval attempt has 12 seconds, linked with the dialog's own cancellation.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var response = await RunLoginReadAsync(async token =>
            {
                var source = initialSource ?? await MsiInstallation.ReadAsync(sourcePath, token);
                // A cached installation whose file changed is read again from disk. A freshly read
                // one that fails is not retried.
                try { await source.EnsureUnchangedAsync(token); } catch (IOException) when (initialSource is not null) { source = await MsiInstallation.ReadAsync(sourcePath, token); }
                var targets = initialTargets ?? JaltaVikProfiles.Load(source)?.Resolve(source)?.ToArray() ?? FirebirdConnectionPlan.Build(source.Configuration, Path.GetDirectoryName(source.FilePath)!, false).ToArray();
                var loginCredentials = credentials ?? await ConnectionCredentialStore.LoadAsync(source, targets) ?? throw new InvalidOperationException("Connection access is unavailable.");
                // Throws when there is not exactly one target named DB.
                var catalog = new FirebirdPosCatalog(targets.Single(x => x.Name == "DB").Address, loginCredentials);
                var authorized = await catalog.AuthorizeMasterAsync(code, token);
                // Checks that the installation file is still unchanged after authorization, so the
                // approval belongs to the file that was read.
                await source.EnsureUnchangedAsync(token);
                return (authorized, source);
            }, timeout.Token).WaitAsync(timeout.Token);
            if (!Current() || !response.authorized) return false;
            authorizedSource = response.source;
            return true;
        }

        // Marks the page busy and stops fingerprint reading for as long as the approval dialog is
        // open.
        loginBusy = true;
        dialogOpen = true;
        StopLoginFingerprint();
        QueueLoginState();
        try
        {
            var approval = new ManagerApprovalPage("Connection settings", VerifyMasterAsync);
            await ShowDialogAsync(approval);
            // Proceeds only on approval with a verified source, while the page is still current
            // and no other modal is open.
            if (!await approval.Answer || authorizedSource is null || !Current() || IsModalOpen) return;
            using var finalCheck = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            // Checks the file once more, with its own 12-second limit, just before handing its
            // path to setup.
            await authorizedSource.EnsureUnchangedAsync(finalCheck.Token).WaitAsync(finalCheck.Token);
            if (Current() && !IsModalOpen) window.Page = new SetupPage(authorizedSource.FilePath);
        }
        catch (Exception)
        {
            if (Current()) message.Text = "Cannot verify Master access. Check the local connection and try again.";
        }
        finally
        {
            // The approved source is cleared however the dialog ends, so it cannot be reused
            // later.
            authorizedSource = null;
            loginBusy = false;
            dialogOpen = false;
            if (Current())
            {
                ReturnToCode();
                StartLoginFingerprint();
                QueueLoginState();
            }
        }
    }
    private async Task StartLoginCustomerDisplay(MsiInstallation source)
    {
        if (designPreview || !visible || Window is not { } window) return;
        try
        {
            // A station without a DBSALE target, or without credentials, has no customer display.
            var targets = savedTargets ?? JaltaVikProfiles.Load(source)?.Resolve(source) ?? FirebirdConnectionPlan.Build(source.Configuration, Path.GetDirectoryName(source.FilePath)!, false);
            var primary = targets.Single(x => x.Name == "DB");
            var sales = targets.SingleOrDefault(x => x.Name == "DBSALE");
            if (sales is null) return;
            var credentials = sessionCredentials ?? await ConnectionCredentialStore.LoadAsync(source, targets);
            if (credentials is null) return;
            var gateway = new FirebirdSaleGateway(primary.Address, sales.Address, credentials);
            var stationId = configuration?.Station ?? source.Configuration.Station;
            void ShowLogin(CustomerDisplayStationSettings display, string folder)
            {
                if (visible && ReferenceEquals(window.Page, this)) CustomerDisplayOwner.For(window).ShowLogin(this, folder, display);
            }
            using var modeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // A KIOSK device value of 1 means the station shows no login customer display.
            if ((await RunLoginReadAsync(token => gateway.ReadStationDevicesAsync(stationId, token), modeTimeout.Token)).Number("KIOSK") == 1) return;
            var databasePath = Path.Combine(AppContext.BaseDirectory, "Data", $"pos01-commercial-{gateway.TargetId}-{stationId}.sqlite");
            var directory = CustomerDisplayClient.Folder(databasePath);
            // The saved settings are shown first, so the display appears before the database
            // answers. A bad cache is ignored.
            try
            {
                var restored = await Task.Run(() => CustomerDisplayClient.ReadStationSettings(directory));
                if (restored is not null) ShowLogin(restored, directory);
            }
            catch (Exception) { }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var loaded = await RunLoginReadAsync(token => new FirebirdPosCatalog(primary.Address, credentials, sales.Address).LoadCustomerDisplayAsync(stationId, token), timeout.Token);
            ShowLogin(loaded, directory);
            // Fresh settings replace the cached view and are remembered for later.
            CustomerDisplayOwner.Remember(directory, loaded);
        }
        catch (Exception exception) { UiDiagnostics.Record("Login customer display unavailable", error: exception); }
    }
    private async Task<FingerprintContext?> FingerprintContextAsync(CancellationToken cancellation)
    {
        // When no installation is loaded, the path comes from the environment variable or the
        // built-in default.
        var source = installation ?? await MsiInstallation.ReadAsync(Environment.GetEnvironmentVariable("OBLARO_MSI_PATH") ?? "C:\\OblaRo\\MSI.DAT", default);
        await source.EnsureUnchangedAsync(cancellation);
        var targets = savedTargets ?? JaltaVikProfiles.Load(source)?.Resolve(source) ?? FirebirdConnectionPlan.Build(source.Configuration, Path.GetDirectoryName(source.FilePath)!, false);
        var credentials = sessionCredentials ?? await ConnectionCredentialStore.LoadAsync(source, targets);
        // Without stored credentials there is no fingerprint context, and callers show the reader
        // as unavailable.
        if (credentials is null) return null;
        var primary = targets.Single(x => x.Name == "DB");
        var catalog = new FirebirdPosCatalog(primary.Address, credentials, null, null, configuration?.Station ?? source.Configuration.Station);
        return new(source, targets, credentials, catalog);
    }
    private void RefreshLoginFingerprintHealth()
    {
        if (!visible || !loaded || designPreview || readingFingerprintHealth || DateTimeOffset.UtcNow < nextFingerprintHealth) return;
        // Health is probed at most once every 5 seconds, and never while a probe is still running.
        nextFingerprintHealth = DateTimeOffset.UtcNow.AddSeconds(5);
        _ = ReadLoginFingerprintHealth();
    }
    private async Task ReadLoginFingerprintHealth()
    {
        readingFingerprintHealth = true;
        bool? enabled = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var state = await Task.Run(async () =>
            {
                var context = await FingerprintContextAsync(timeout.Token);
                if (context is null) return new StationHealth("Unavailable", "The saved station connection is unavailable.", StationHealthTone.Error);
                // Records whether fingerprint sign-in is on even if the probe later fails, so the
                // badge visibility stays correct.
                enabled = await context.Catalog.IsFingerprintEnabledAsync(timeout.Token);
                if (enabled == false) return FingerprintHealth.Disabled;
                var helper = Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint", "OblaRo.Fingerprint.exe");
                var probe = await new FingerprintReaderProcess(helper).ProbeAsync(timeout.Token);
                return probe.Health ?? new StationHealth(probe.Passed ? "Connected" : "Unavailable", probe.Message, probe.Passed ? StationHealthTone.Good : StationHealthTone.Error);
            });
            if (!visible) return;
            ShowLoginFingerprintState(enabled, state);
            // Reading starts only after a healthy probe.
            if (state.Tone == StationHealthTone.Good) StartLoginFingerprint();
        }
        catch
        {
            if (visible) ShowLoginFingerprintState(enabled, new("Unavailable", "Fingerprint status could not be checked. Verify station settings and the DigitalPersona driver.", StationHealthTone.Error));
        }
        finally { readingFingerprintHealth = false; }
    }
    private void ShowLoginFingerprintState(bool? enabled, StationHealth state)
    {
        // A null value keeps the previous enabled setting, for example when the check failed
        // before reading it.
        if (enabled is not null) fingerprintEnabled = enabled.Value;
        fingerprintStatus.Set(state);
        var previousVisibility = fingerprintStatus.IsVisible;
        fingerprintStatus.IsVisible = fingerprintEnabled;
        if (previousVisibility != fingerprintEnabled)
        {
            // The badge changes the height left for the card, so sizing is cleared to force
            // ApplySizing to remeasure with or without the 64 units.
            sizing = null;
            ApplySizing();
        }
        // Disabling fingerprint sign-in also cancels any pending read.
        if (!fingerprintEnabled) StopLoginFingerprint();
    }
    private void StopLoginFingerprint()
    {
        // Bumping the attempt number makes any in-flight read stale. Its progress text, error text
        // and sign-in are all dropped, because each of them compares its own attempt against this
        // field.
        fingerprintAttempt++;
        var wait = fingerprintWait;
        fingerprintWait = null;
        wait?.Cancel();
    }
    private bool CanReadLoginFingerprint()
    {
        // Fingerprint reading runs only while the key buffer is empty, so a typed key and a finger
        // cannot both start a sign-in.
        return fingerprintEnabled && visible && loaded && !designPreview && !loginBusy && !dialogOpen && windowActive && Window?.Page == this && codeBuffer.Text.Length == 0;
    }
    private void StartLoginFingerprint()
    {
        // Starts nothing while a read is already pending, or while any precondition in
        // CanReadLoginFingerprint fails.
        if (!CanReadLoginFingerprint() || fingerprintWait is not null) return;
        var previous = fingerprintTask;
        var wait = new CancellationTokenSource();
        fingerprintWait = wait;
        // The new read first awaits the previous task. This keeps two fingerprint reads from
        // overlapping even when Stop and Start follow each other quickly.
        fingerprintTask = ReadLoginFingerprint(previous, wait, ++fingerprintAttempt);
    }
    private async Task ReadLoginFingerprint(Task previous, CancellationTokenSource wait, int attempt)
    {
        var progress = new Progress<string>(text =>
        {
            if (CanReadLoginFingerprint() && !wait.IsCancellationRequested && attempt == fingerprintAttempt) message.Text = text;
        });
        try
        {
            // Waits for the earlier read to finish, whether it succeeded or failed, before
            // checking whether this attempt is still current.
            await previous;
            if (!CanReadLoginFingerprint() || wait.IsCancellationRequested || attempt != fingerprintAttempt) return;
            var context = await Task.Run(() => FingerprintContextAsync(wait.Token));
            if (!CanReadLoginFingerprint() || wait.IsCancellationRequested || attempt != fingerprintAttempt || context is null) return;
            var helper = Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint", "OblaRo.Fingerprint.exe");
            var employeeId = await Task.Run(() => FingerprintAccess.WaitForMatchAsync(context.Catalog, new FingerprintReaderProcess(helper), FingerprintPurpose.SignIn, progress, wait.Token));
            // Makes sure the installation file has not changed while waiting for a finger, before
            // signing in with context read earlier.
            await context.Source.EnsureUnchangedAsync(wait.Token);
            // An employee id of null or zero or less means there was no match, and no sign-in
            // happens.
            if (CanReadLoginFingerprint() && !wait.IsCancellationRequested && attempt == fingerprintAttempt && employeeId is > 0)
                await SignInAsync(new(employeeId.Value, context.Source, context.Targets, context.Credentials));
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested) { }
        catch
        {
            if (CanReadLoginFingerprint() && !wait.IsCancellationRequested && attempt == fingerprintAttempt) message.Text = "Fingerprint sign-in is unavailable. Enter your employee key.";
        }
        finally
        {
            // Clears the field only if no newer read has replaced it. Otherwise a finishing stale
            // read would wipe a live token source.
            if (ReferenceEquals(fingerprintWait, wait)) fingerprintWait = null;
            wait.Dispose();
        }
    }
    private async Task CaptureLoginPreviewAsync()
    {
        var output = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--login-ui-output="))?["--login-ui-output=".Length..];
        // Captures run only in design preview and only when an output folder was given; the guard
        // stops a second run.
        if (!designPreview || capturingLoginPreview || output is null) return;
        capturingLoginPreview = true;
        Directory.CreateDirectory(output);
        try
        {
            foreach (var width in new[] { 1024, 1920 })
            {
#if WINDOWS
                (Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.AppWindow.Resize(new(width, width == 1024 ? 768 : 1080));
#endif
                foreach (var sample in new[] { "disabled", "ready", "error" })
                {
                    ShowLoginFingerprintState(sample != "disabled", sample switch
                    {
                        "disabled" => FingerprintHealth.Disabled,
                        "ready" => new("Ready", "Sample fingerprint reader is ready.", StationHealthTone.Good),
                        _ => new("Unavailable", "Sample fingerprint communication error.", StationHealthTone.Error)
                    });
                    // Gives layout and the badge time to settle before capturing.
                    await Task.Delay(700);
#if WINDOWS
                    var root = (Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!;
                    root.UpdateLayout();
                    await AgeVerificationPreviewPage.CaptureElement(root, output, $"login-{width}-{sample}.png");
#endif
                }
            }
        }
        catch (Exception exception)
        {
            await File.WriteAllTextAsync(Path.Combine(output, "error.txt"), exception.ToString());
        }
        finally { MauiControls.Application.Current!.CloseWindow(Window!); }
    }

    internal static async Task<IReadOnlyList<string>> VerifyLoginReadResponsivenessAsync()
    {
        // This self-check blocks threads, so it runs only under one of the isolated preview
        // switches.
        if (!Environment.GetCommandLineArgs().Any(x => x is "--login-return-preview" or "--memory-lifecycle-preview" or "--dual-pricing-preview")) throw new InvalidOperationException("The isolated native preview is required.");
        var checks = new List<string>();
        string Record(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException(text);
            return text;
        }
        var dispatcher = MauiControls.Application.Current!.Dispatcher;
        checks.Add(Record(!dispatcher.IsDispatchRequired, "Login read regression starts on the native UI dispatcher"));
        var uiThread = Environment.CurrentManagedThreadId;
        // Continuations run asynchronously so setting the result does not run the waiter on the
        // provider's thread.
        var entered = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Task<int> Blocking(CancellationToken token)
        {
            entered.TrySetResult(Environment.CurrentManagedThreadId);
            // Blocks the worker for up to 4 seconds; the outer 5-second timeout bounds the whole
            // check.
            release.Wait(TimeSpan.FromSeconds(4), token);
            return Task.FromResult(27);
        }
        var reading = RunLoginReadAsync(Blocking, timeout.Token);
        try
        {
            var workerThread = await entered.Task.WaitAsync(timeout.Token);
            // Running a dispatch while the provider blocks proves the UI thread is still free.
            await dispatcher.DispatchAsync(() => checks.Add(Record(Environment.CurrentManagedThreadId == uiThread, "Login dispatch remains available during synchronous provider work")));
            checks.Add(Record(workerThread != uiThread && !reading.IsCompleted, "Login provider transaction work does not run on or block the native UI thread"));
        }
        finally
        {
            release.Set();
            await reading;
        }
        checks.Add(Record(await reading == 27, "Login read returns its result through the original await"));
        checks.Add(Record(Environment.CurrentManagedThreadId == uiThread, "Login result handling returns to its native UI dispatcher"));

        using var cancelled = new CancellationTokenSource();
        // An already cancelled token must stop the provider from running at all.
        cancelled.Cancel();
        var invoked = false;
        try
        {
            await RunLoginReadAsync(_ =>
            {
                invoked = true;
                return Task.FromResult(1);
            }, cancelled.Token);
            checks.Add(Record(false, "Cancelled login read must not complete successfully"));
        }
        catch (OperationCanceledException) { checks.Add(Record(!invoked, "Cancelled login attempt does not invoke its provider")); }

        using var activeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var providerStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        async Task<int> Pending(CancellationToken token)
        {
            providerStarted.TrySetResult();
            await Task.Delay(Timeout.InfiniteTimeSpan, token);
            return 0;
        }
        var waiting = RunLoginReadAsync(Pending, activeCancellation.Token);
        await providerStarted.Task;
        activeCancellation.Cancel();
        try
        {
            await waiting;
            checks.Add(Record(false, "In-flight login cancellation must not publish a result"));
        }
        catch (OperationCanceledException) { checks.Add(Record(true, "Login cancellation reaches its in-flight provider")); }

        try
        {
            await RunLoginReadAsync<int>(_ => throw new IOException("Synthetic login read failure"), CancellationToken.None);
            checks.Add(Record(false, "Login provider failure must reach its awaiting caller"));
        }
        catch (IOException) { checks.Add(Record(true, "Login provider failure remains observable by the existing error handler")); }
        var recovered = await RunLoginReadAsync(_ => Task.FromResult(31), CancellationToken.None);
        checks.Add(Record(recovered == 31, "A failed login read leaves the next attempt usable"));
        return checks;
    }
    /// <summary>
    /// Runs the provider on the thread pool so synchronous database work never blocks the UI
    /// thread. Task.Run never starts the delegate if the token is already cancelled. An exception
    /// from the provider reaches the awaiting caller unchanged.
    /// </summary>
    static Task<T> RunLoginReadAsync<T>(Func<CancellationToken, Task<T>> read, CancellationToken cancellation) => Task.Run(() => read(cancellation), cancellation);

    void MountReactLogin(MauiControls.Grid fallback)
    {
        if (designPreview || loginWeb is not null) return;
        // Removes root from the old scene before clearing it, so root can be parented again under
        // the new scene.
        if (loginWebScene is { } previous)
        {
            previous.Children.Remove(root);
            previous.Children.Clear();
            loginWebScene = null;
        }
        root.IsVisible = true;
        // The native controls stay underneath as a fallback but receive no input while the web
        // login is on top.
        root.InputTransparent = true;
        root.ZIndex = 0;
        logo.TranslationY = 0;
        PrepareLoginComfortPalette();
        loginTheme = CaptureLoginTheme();
        loginLastState = "";
        loginAcknowledged = 0;
        try
        {
            // Must be set before the web view is created, because WebView2 reads the user data
            // folder when it starts.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(FileSystem.AppDataDirectory, "KioskWebView"));
            loginWeb = new MauiControls.HybridWebView { HybridRoot = "login", DefaultFile = "index.html", BackgroundColor = BackgroundColor, ZIndex = 0, InputTransparent = true };
            AppAppearance.Preserve(loginWeb);
            loginWeb.RawMessageReceived += LoginWebMessage;
            loginWeb.WebViewInitialized += LoginWebInitialized;
            foreach (var bindable in new MauiControls.BindableObject[] { pin, station, message, status, clockTime, clockDate, settings, synchronization, fingerprintStatus })
            {
                loginObserved.Add(bindable);
                bindable.PropertyChanged += LoginModelChanged;
            }
            fingerprintStatus.PresentationChanged += QueueLoginState;
            RemoteDeskIdReader.Changed += QueueLoginState;
            _ = RemoteDeskIdReader.GetSharedAsync(false);
            pin.HandlerChanged += LoginPinHandlerChanged;
            LoginPinHandlerChanged(pin, EventArgs.Empty);
            loginWebScene = new MauiControls.Grid { BackgroundColor = BackgroundColor };
            loginPreparing = new MauiControls.ActivityIndicator { IsRunning = true, WidthRequest = 20, HeightRequest = 20, Color = AppAppearance.Accent };
            var preparingCover = new MauiControls.Grid { BackgroundColor = BackgroundColor, ZIndex = 1 };
            preparingCover.Add(new MauiControls.VerticalStackLayout
            {
                Spacing = 12,
                HorizontalOptions = MauiControls.LayoutOptions.Center,
                VerticalOptions = MauiControls.LayoutOptions.Center,
                Children =
                {
                    loginPreparing,
                    new MauiControls.Label { Text = "Preparing sign-in…", FontSize = 14, TextColor = AppAppearance.Text, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center }
                }
            });
            SetScene(loginWebScene);
            loginWebScene.Add(fallback);
            // Order sets stacking: the native fallback, then the web view, then the preparing
            // cover on top with ZIndex 1.
            loginWebScene.Add(loginWeb);
            loginWebScene.Add(preparingCover);
            UiDiagnostics.Record("Login presentation mounted");
            // Starts the unpainted-page watchdog at mount time as well, in case initialization
            // never fires.
            _ = RecoverUnpaintedLoginAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            // Setting up the web view failed, so the page falls back to the native controls.
            StopReactLogin();
        }
    }
    void PrepareLoginComfortPalette()
    {
        // sRGB to linear conversion. Channels at or below 0.04045 are linear, divided by 12.92;
        // above that the gamma curve is applied.
        static double Linear(double c) => c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        static void Surface(MauiControls.VisualElement view, string hex)
        {
            view.BackgroundColor = C(hex);
            view.Background = new MauiControls.SolidColorBrush(C(hex));
        }
        if (AppAppearance.IsSuperLite) return;
        var background = BackgroundColor;
        // Relative luminance under 0.6 means a dark or mid background, which keeps its colours.
        // Only light backgrounds are swapped for the softer palette below.
        if (.2126 * Linear(background.Red) + .7152 * Linear(background.Green) + .0722 * Linear(background.Blue) < .6) return;
        BackgroundColor = C("#EEF3F6");
        Surface(root, "#EEF3F6");
        Surface(brand, "#F2F5F7");
        Surface(right, "#EDF3F6");
        Surface(footer, "#E7EEF2");
        Surface(card, "#F8FAFB");
        Surface(supportCard, "#F8FAFB");
        Surface(stationBadge, "#E7F0F4");
        AppAppearance.EnsureContrast(root);
    }
    static string LoginPaint(MauiControls.VisualElement view) => view.Background is { } brush ? StartupWebColors.Brush(brush) : StartupWebColors.Color(view.BackgroundColor);
    object CaptureLoginTheme()
    {
        static string Ink(MauiControls.Label label) => StartupWebColors.Color(label.TextColor);
        // Labels are found by their text, so renaming one of these captions makes First throw
        // here.
        MauiControls.Label Named(string text) => scaledLabels.First(x => x.Label.Text == text).Label;
        static string Stroke(MauiControls.Border border) => border.Stroke is MauiControls.SolidColorBrush brush ? StartupWebColors.Color(brush.Color) : "transparent";
        return new
        {
            Background = StartupWebColors.Color(BackgroundColor),
            Brand = LoginPaint(brand),
            Right = LoginPaint(right),
            Footer = StartupWebColors.Color(footer.BackgroundColor),
            Card = LoginPaint(card),
            CardStroke = Stroke(card),
            SupportCard = LoginPaint(supportCard),
            SupportCardStroke = Stroke(supportCard),
            StationBadge = LoginPaint(stationBadge),
            StationBadgeStroke = Stroke(stationBadge),
            Text = StartupWebColors.Color(AppAppearance.Text),
            Muted = StartupWebColors.Color(AppAppearance.Muted),
            ClockDate = Ink(clockDate),
            ClockTime = Ink(clockTime),
            Tagline = Ink(tagline),
            SupportNumber = Ink(supportNumber),
            SupportLabel = Ink(Named("TECHNICAL SUPPORT")),
            Welcome = Ink(Named("WELCOME")),
            EnterTitle = Ink(Named("Enter your key")),
            EnterSubtitle = Ink(Named("Sign in to your station")),
            StationCaption = Ink(Named("STATION")),
            Station = Ink(station),
            Entry = StartupWebColors.Color(pin.TextColor),
            Placeholder = StartupWebColors.Color(pin.PlaceholderColor),
            Message = Ink(message),
            FooterText = StartupWebColors.Color(AppAppearance.IsSuperLite || AppAppearance.IsKiosk ? AppAppearance.Text : AppearanceContrast.Readable(C("#C5D9EB"), footer.BackgroundColor, footer.BackgroundColor, AppAppearance.Text))
        };
    }

    object LoginButton(string tone)
    {
        var appearance = AppAppearance.Current;
        if (appearance.NativeControls)
        {
            var colors = appearance.NativeDark ? appearance.Keys : new PosButtonColors("#F2F2F2", "#FDFDFD", "#E7E7E7", "#B8B8B8", "#1A1A1A");
            return new { Raised = colors.Middle, Foreground = colors.Foreground, Edge = colors.Edge, Shadow = colors.Dark, Highlight = colors.Light, ButtonShadow = !appearance.NativeDark };
        }
        var button = PosButtonFinish.Current(tone);
        // DarkGlyph is true when the foreground luminance is under 0.45. The weights match the
        // luminance formula but use unconverted channel values.
        return new { Raised = button.Raised, Background = StartupWebColors.Brush(button.Background), Text = StartupWebColors.Color(button.Foreground), Stroke = StartupWebColors.Color(button.Edge), Pressed = StartupWebColors.Brush(button.PressedBackground()), Shadow = StartupWebColors.Brush(button.Background), DarkGlyph = button.Foreground.Red * .2126 + button.Foreground.Green * .7152 + button.Foreground.Blue * .0722 < .45 };
    }

    object CaptureLoginLayout()
    {
        // Before the first real size is known, a 1440 by 900 layout with no fingerprint badge is
        // measured.
        var measured = sizing ?? LoginSizing.Measure(1440, 900, 0);
        // Width of one key: the card width minus padding, both stroke edges and the two column
        // gaps, shared among three columns.
        var keySide = (card.WidthRequest - card.Padding.HorizontalThickness - 2 * card.StrokeThickness - 2 * keys.ColumnSpacing) / 3;
        // In kiosk mode fonts are kept between 14 and 32 percent of the key side. For example, a
        // 120 key side caps fonts at 38.4.
        double Font(double size) => AppAppearance.IsKiosk ? Math.Clamp(size * measured.FontScale, 14, keySide * .32) : size * measured.FontScale;
        double LabelFont(string text) => scaledLabels.First(x => x.Label.Text == text).Label.FontSize;
        return new
        {
            Visible = Width > 0 && Height > 0,
            Width = Math.Max(0, Width),
            Height = Math.Max(0, Height),
            Stacked = measured.Stacked,
            Padding = measured.Padding,
            BrandLeft = brand.Padding.Left,
            RightLeft = right.Padding.Left,
            CardWidth = card.WidthRequest,
            CardLeft = card.Padding.Left,
            RowGap = keys.RowSpacing,
            ButtonFont = Font(32),
            SmallKeyFont = AppAppearance.IsKiosk ? Font(17) : Math.Min(17 * measured.FontScale, keySide * .145),
            ActionFont = Font(23),
            EnterFont = Font(16),
            EntryFont = pin.FontSize,
            CodeRowHeight = loginGrid.RowDefinitions[1].Height.Value,
            KeyRowHeight = loginGrid.RowDefinitions[3].Height.Value,
            ActionRowHeight = loginGrid.RowDefinitions[4].Height.Value,
            MessageFont = message.FontSize,
            LogoWidth = logo.WidthRequest,
            LogoHeight = logo.HeightRequest,
            SupportCardWidth = supportCard.WidthRequest,
            SupportCardLeft = supportCard.Padding.Left,
            SupportCardTop = supportCard.Padding.Top,
            SupportCardTopMargin = supportCard.Margin.Top,
            SupportCardBottomMargin = supportCard.Margin.Bottom,
            StationWidth = stationBadge.WidthRequest,
            StationFont = station.FontSize,
            StationLeft = stationBadge.Padding.Left,
            StationTop = stationBadge.Padding.Top,
            EnterTitleFont = LabelFont("Enter your key"),
            WelcomeFont = LabelFont("WELCOME"),
            EnterSubtitleFont = LabelFont("Sign in to your station"),
            StationCaptionFont = LabelFont("STATION"),
            TaglineFont = tagline.FontSize,
            ClockTimeFont = clockTime.FontSize,
            ClockDateFont = clockDate.FontSize,
            RemoteIdFont = supportRemoteId.FontSize,
            SupportNumberFont = supportNumber.FontSize,
            SupportLabelFont = LabelFont("TECHNICAL SUPPORT"),
            FooterLeft = footer.Padding.Left,
            BrandHeight = brand.HeightRequest,
            ClockVisible = clockTime.IsVisible,
            TaglineVisible = tagline.IsVisible,
            PresentationSpacing = loginPresentation.Spacing
        };
    }

    void LoginModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MauiControls.Label.Text) or nameof(MauiControls.Label.TextColor) or nameof(MauiControls.VisualElement.IsEnabled) or nameof(MauiControls.VisualElement.IsVisible))
            QueueLoginState();
    }
    void QueueLoginState()
    {
        // Coalesces bursts of changes into a single dispatched send. The flag is cleared inside
        // the dispatch, just before sending.
        if (loginWeb is null || !loginWebReady || loginStateQueued) return;
        loginStateQueued = true;
        Dispatcher.Dispatch(() =>
        {
            loginStateQueued = false;
            SendLoginState();
        });
    }
    void SendLoginState()
    {
        if (loginWeb is null || !loginWebReady) return;
        // Flattens the captured theme into name-to-string pairs; every theme value is produced as
        // a string. The status colour is read live, because the connection monitor changes it.
        var theme = JsonSerializer.SerializeToElement((object)loginTheme!, LoginJson);
        var values = theme.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString()!);
        values["status"] = StartupWebColors.Color(status.TextColor);
        var state = JsonSerializer.Serialize(new
        {
            Protocol = 1,
            Type = "state",
            Version = AppVersion.Label,
            RemoteDeskId = RemoteDeskIdReader.DisplayValue,
            Loaded = loaded,
            Loading = loginBusy,
            AnyDialogOpen = loginBusy || dialogOpen || IsModalOpen || !visible,
            PinEnabled = pin.IsEnabled,
            WindowActive = windowActive,
            CodeLength = codeBuffer.Text.Length,
            Station = station.Text,
            Date = clockDate.Text,
            Time = clockTime.Text,
            LastStatus = status.Text,
            Message = message.Text,
            SettingsEnabled = settings.IsEnabled,
            SynchronizationVisible = synchronization.IsVisible,
            Revision = loginAcknowledged,
            MotionEnabled = MotionEnabled(),
            ReduceEffects = AppAppearance.ReduceEffects,
            NativeControls = AppAppearance.NativeControls,
            SuperLite = AppAppearance.IsSuperLite,
            Kiosk = AppAppearance.IsKiosk,
            Layout = CaptureLoginLayout(),
            Theme = values,
            Buttons = new { Slate = LoginButton("slate"), Red = LoginButton("red"), Purple = LoginButton("purple"), Green = LoginButton("green") },
            Fingerprint = fingerprintStatus.Presentation
        }, LoginJson);
        // Skips sending when the serialized state is identical to the last one delivered, so
        // repeated property changes do not flood the page.
        if (state == loginLastState) return;
        // The state is recorded as sent only after a successful send. If the web view is not ready
        // yet, the next change sends it again.
        try { loginWeb.SendRawMessage(state); loginLastState = state; }
        catch (InvalidOperationException) { }
    }
    void LoginWebMessage(object? sender, MauiControls.HybridWebViewRawMessageReceivedEventArgs e)
    {
        // Messages are limited to 256 characters and three levels of nesting, and must carry
        // protocol 1 and a string type; anything else is ignored.
        if (loginWeb is null || e.Message is not { Length: > 0 and <= 256 }) return;
        try
        {
            using var document = JsonDocument.Parse(e.Message, new JsonDocumentOptions { MaxDepth = 3 });
            var message = document.RootElement;
            if (!message.TryGetProperty("protocol", out var protocol) || !protocol.TryGetInt32(out var value) || value != 1
                || !message.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return;
            switch (type.GetString())
            {
                case "ready":
                    loginWebReady = true;
                    SendLoginState();
                    break;
                case "painted":
                    // A "painted" message before "ready" is ignored, so the web view is never
                    // revealed before it has received state.
                    if (!loginWebReady || loginWebPainted) break;
                    loginWebPainted = true;
                    loginPaintLifetime?.Cancel();
                    if (loginPreparing is not null)
                    {
                        loginPreparing.IsRunning = false;
                        if (loginPreparing.Parent?.Parent is MauiControls.VisualElement cover) cover.IsVisible = false;
                    }
                    loginWeb.InputTransparent = false;
                    UiDiagnostics.Record("Login presentation painted");
                    FocusReactLogin();
                    break;
                case "key" when loginWebPainted && message.TryGetProperty("code", out var code) && code.TryGetInt32(out var key):
                    ProcessCodeKey(key);
                    break;
                case "clear" when loginWebPainted:
                    ClearLoginCode();
                    break;
                case "exit" when loginWebPainted:
                    _ = ExitWithKeyAsync();
                    break;
                case "settings" when loginWebPainted && settings.IsEnabled:
                    _ = OpenLoginSettingsAsync();
                    break;
                case "synchronization" when loginWebPainted && synchronization.IsVisible:
                    _ = OpenLoginSynchronizationAsync();
                    break;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { }
    }
    void LoginWebInitialized(object? sender, MauiControls.WebViewInitializedEventArgs e)
    {
        UiDiagnostics.Record("Login presentation initialized");
        _ = RecoverUnpaintedLoginAsync();
        // Context menus, dev tools, zoom and browser accelerator keys are turned off below.
        // Nothing is wired up when the platform arguments are missing.
#if WINDOWS
        if (loginWeb is null || e.PlatformArgs is not { } platform || platform.Settings is not { } settings || platform.Sender is not { } browser) return;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        loginBrowser = browser;
        browser.NavigationStarting += LoginNavigation;
        browser.NewWindowRequested += LoginNewWindow;
#endif
    }
#if WINDOWS
    void LoginNavigation(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // Only absolute https navigations are allowed. The first origin seen is pinned, and later
        // navigations to any other origin are cancelled.
        if (loginWeb is null || !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https") { e.Cancel = true; return; }
        if (loginOrigin.Length == 0) loginOrigin = uri.GetLeftPart(UriPartial.Authority);
        else if (uri.GetLeftPart(UriPartial.Authority) != loginOrigin) e.Cancel = true;
    }
#endif
    /// <summary>
    /// Every popup request is marked handled, so the page can never open a new window.
    /// </summary>
#if WINDOWS
    static void LoginNewWindow(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
#endif
    void ClearLoginCode()
    {
        StopLoginFingerprint();
        codeBuffer.Clear();
        pin.Text = codeBuffer.Text;
        StartLoginFingerprint();
    }
    async Task OpenLoginSynchronizationAsync()
    {
        if (loginBusy || dialogOpen) return;
        dialogOpen = true;
        StopLoginFingerprint();
        try { await ShowDialogAsync(new SyncAdminDialog(false)); }
        finally { dialogOpen = false; ReturnToCode(); StartLoginFingerprint(); }
    }
    bool FocusReactLogin()
    {
        if (loginWeb is null) return false;
        QueueLoginState();
        // Before the page has painted, the web view is still the target, but no focus message is
        // sent.
        if (!loginWebPainted) return true;
        Dispatcher.Dispatch(() =>
        {
            if (loginWeb is not null && visible && loaded && windowActive && !dialogOpen && !IsModalOpen && ReferenceEquals(Window?.Page, this) && pin.IsEnabled)
            {
                try { loginWeb.SendRawMessage("{\"protocol\":1,\"type\":\"focus\"}"); }
                catch (InvalidOperationException) { }
            }
        });
        return true;
    }
    void LoginPinHandlerChanged(object? sender, EventArgs args)
    {
        // While the web view is mounted, the native text box must not take tab stops or focus, so
        // keys go only to the web login.
#if WINDOWS
        if (pin.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox text)
        {
            // Recomputed whenever the pin handler changes, because a new platform view starts with
            // default focus settings.
            text.IsTabStop = loginWeb is null;
            text.AllowFocusOnInteraction = loginWeb is null;
        }
#endif
    }
    async Task RecoverUnpaintedLoginAsync()
    {
        // Only one recovery wait runs at a time, and none runs once the page has painted.
        if (loginWeb is null || loginWebPainted || loginPaintLifetime is not null) return;
        using var lifetime = new CancellationTokenSource();
        loginPaintLifetime = lifetime;
        try
        {
            // If the web page has not painted within 8 seconds, the native controls are restored
            // so the station remains usable.
            await Task.Delay(TimeSpan.FromSeconds(8), lifetime.Token);
            // The reference check makes sure a cancelled or replaced wait does not tear down a
            // newer web login.
            if (ReferenceEquals(loginPaintLifetime, lifetime) && !loginWebPainted && visible && ReferenceEquals(Window?.Page, this))
            {
                UiDiagnostics.Record("Login preparation recovered to local controls");
                StopReactLogin();
                ReturnToCode();
                StartTimers();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { if (ReferenceEquals(loginPaintLifetime, lifetime)) loginPaintLifetime = null; }
    }
    private protected override void OnActiveDialogChanged()
    {
        base.OnActiveDialogChanged();
        QueueLoginState();
    }
    void StopReactLogin(bool restoreFallback = true)
    {
        // Cancelling the paint wait first stops a pending recovery from running against a login
        // that is already stopped.
        loginPaintLifetime?.Cancel();
        if (loginPreparing is not null) loginPreparing.IsRunning = false;
        loginPreparing = null;
        pin.HandlerChanged -= LoginPinHandlerChanged;
        foreach (var bindable in loginObserved) bindable.PropertyChanged -= LoginModelChanged;
        loginObserved.Clear();
        fingerprintStatus.PresentationChanged -= QueueLoginState;
        RemoteDeskIdReader.Changed -= QueueLoginState;
        if (loginWeb is not null)
        {
            loginWeb.RawMessageReceived -= LoginWebMessage;
            loginWeb.WebViewInitialized -= LoginWebInitialized;
        }
#if WINDOWS
        if (loginBrowser is not null)
        {
            loginBrowser.NavigationStarting -= LoginNavigation;
            loginBrowser.NewWindowRequested -= LoginNewWindow;
        }
        loginBrowser = null;
#endif
        // When leaving the page, the fallback is not restored. The scene stays as it is and only
        // handlers and state are dropped.
        if (restoreFallback && loginWebScene is { } scene)
        {
            scene.Children.Remove(root);
            scene.Children.Clear();
            root.InputTransparent = false;
            root.ZIndex = 0;
            root.IsVisible = true;
            SetScene(root);
            loginWebScene = null;
        }
        loginWeb = null;
        if (restoreFallback) LoginPinHandlerChanged(pin, EventArgs.Empty);
        // Reset together so the next mount starts with a fresh handshake, origin and state
        // comparison.
        loginWebReady = loginWebPainted = loginStateQueued = false;
        loginTheme = null;
        loginOrigin = "";
        loginLastState = "";
    }

    async Task CheckLoginUpgradeAsync()
    {
        // While the upgrade owns the input, the busy and dialog flags are its own and must not
        // block the recheck.
        if (designPreview || !visible || !loaded || upgradeReading || upgradeHandingOff || Window?.Page != this ||
            (!upgradeOwnsInput && (loginBusy || dialogOpen || IsModalOpen))) return;
        upgradeReading = true;
        try
        {
            var update = await Task.Run(() => LoginUpgradeStatus.Read(AppContext.BaseDirectory, DateTimeOffset.UtcNow));
            if (!visible || Window?.Page != this || (!upgradeOwnsInput && (loginBusy || dialogOpen || IsModalOpen))) return;
            if (update is null)
            {
                ReleaseLoginUpgrade();
                return;
            }
            // A job that has already been tried is not handed off again in this session.
            if (update.Job is not null && update.Job == upgradeAttemptedJob) return;
            if (!upgradeOwnsInput)
            {
                // Takes over the input: busy and dialog flags are set, the typed key is wiped, and
                // fingerprint reading stops until the upgrade is released.
                upgradeOwnsInput = true;
                loginBusy = true;
                dialogOpen = true;
                codeBuffer.Clear();
                pin.Text = "";
                StopLoginFingerprint();
                QueueLoginState();
                ShowLoginUpgrade();
            }
            upgradeStartedAt = update.StartedAt;
            upgradeDetail!.Text = update.Detail;
            RefreshUpgradeClock();
            // Until the job can be handed off, the cover only shows progress and polling continues
            // on the clock tick.
            if (!update.CanHandoff) return;
            // The job is recorded before the handoff, so a failure does not loop on the same job.
            upgradeAttemptedJob = update.Job!;
            upgradeHandingOff = true;
            upgradeDetail.Text = "Preparing installation. OblaRo will reopen automatically.";
            var helper = Path.Combine(AppContext.BaseDirectory, "Updater", "Continue-OblaRoUpgrade.ps1");
            if (!File.Exists(helper)) throw new FileNotFoundException("The update continuation component is missing.");
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in new[] { "-NoProfile", "-STA", "-ExecutionPolicy", "Bypass", "-File", helper, "-InstallRoot", AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "-ParentId", Environment.ProcessId.ToString(), "-CommandId", update.CommandId, "-Job", update.Job! })
                startInfo.ArgumentList.Add(argument);
            var plan = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(Path.Combine(LoginUpgradeStatus.Folder(AppContext.BaseDirectory), update.Job!, "package", "update.json")));
            // A versioned database update needs a verified saved profile. The profile is written
            // under the job name for the continuation script.
            if (plan.GetProperty("Database").GetProperty("Mode").GetString() == "Versioned")
            {
                var activeSource = installation ?? await MsiInstallation.ReadAsync(Preferences.Default.Get("msi-path", InstallationDefaults.MsiPath));
                var profile = JaltaVikProfiles.Load(activeSource) ?? throw new InvalidOperationException("Verify the saved connection before updating databases.");
                profile.Resolve(activeSource);
                await WindowsCredentialFile.WriteAsync("upgrade-" + update.Job, JsonSerializer.Serialize(new { update.Job, ParentId = Environment.ProcessId, InstallRoot = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), SourcePath = activeSource.FilePath, Profile = profile }));
            }
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Update continuation did not start.");
            // The script must answer READY within 30 seconds and the page must still be showing.
            // Only then is GO sent and the window closed.
            if (await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) != "READY" || !visible || Window?.Page != this) throw new InvalidOperationException("Update continuation is unavailable.");
            await process.StandardInput.WriteLineAsync("GO");
            await process.StandardInput.FlushAsync();
            MauiControls.Application.Current!.CloseWindow(Window!);
        }
        catch (Exception exception)
        {
            // On any failure the input is given back and the update stays pending.
            upgradeHandingOff = false;
            ReleaseLoginUpgrade();
            message.Text = "The update is still pending. Your current version is available; contact support.";
            UiDiagnostics.Record("Login update handoff unavailable", error: exception);
        }
        finally { upgradeReading = false; }
    }
    void ShowLoginUpgrade()
    {
        if (upgradeCover is not null) return;
        upgradeDetail = new() { TextColor = AppAppearance.Muted, FontSize = 18, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center };
        upgradeClock = new() { Text = "00:00", TextColor = AppAppearance.Text, FontSize = 34, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center };
        upgradeBar = new() { ProgressColor = AppAppearance.Accent, HeightRequest = 12 };
        upgradeBar.HandlerChanged += UpgradeBarChanged;
        MauiControls.VerticalStackLayout content = new() { Spacing = 24, Padding = 32, MaximumWidthRequest = 650, HorizontalOptions = MauiControls.LayoutOptions.Fill, VerticalOptions = MauiControls.LayoutOptions.Center,
            Children = { new MauiControls.Label { Text = "Updating OblaRo", FontSize = 30, TextColor = AppAppearance.Text, FontAttributes = MauiControls.FontAttributes.Bold, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center }, upgradeBar, upgradeDetail, upgradeClock } };
        // ZIndex 1000 keeps the cover above the web login and the preparing cover.
        upgradeCover = new() { BackgroundColor = AppAppearance.Current is { } appearance ? C(appearance.Background) : BackgroundColor, ZIndex = 1000, Children = { content } };
        var host = loginWebScene ?? root;
        // Spans every row and column of the host, with at least 1, so the whole scene is covered.
        MauiControls.Grid.SetColumnSpan(upgradeCover, Math.Max(1, host.ColumnDefinitions.Count));
        MauiControls.Grid.SetRowSpan(upgradeCover, Math.Max(1, host.RowDefinitions.Count));
        host.Children.Add(upgradeCover);
    }
    static void UpgradeBarChanged(object? sender, EventArgs args)
    {
#if WINDOWS
        if (sender is MauiControls.ProgressBar { Handler.PlatformView: Microsoft.UI.Xaml.Controls.ProgressBar bar }) bar.IsIndeterminate = true;
#endif
    }
    void RefreshUpgradeClock()
    {
        if (upgradeClock is not null && upgradeStartedAt is { } started)
        {
            var elapsed = DateTimeOffset.UtcNow - started;
            // Elapsed time is shown as mm:ss under an hour and hh:mm:ss from one hour on. For
            // example, 75 minutes shows 01:15:00.
            upgradeClock.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");
        }
    }
    void ReleaseLoginUpgrade()
    {
        if (upgradeBar is not null) upgradeBar.HandlerChanged -= UpgradeBarChanged;
        (upgradeCover?.Parent as MauiControls.Layout)?.Remove(upgradeCover!);
        upgradeCover = null; upgradeBar = null; upgradeDetail = upgradeClock = null; upgradeStartedAt = null;
        // Only an upgrade that took over the input gives it back. The cover is removed either way.
        if (!upgradeOwnsInput) return;
        upgradeOwnsInput = false;
        loginBusy = false;
        dialogOpen = false;
        // During a handoff the window is closing, so input and fingerprint reading are not
        // restarted.
        if (visible && !upgradeHandingOff) { QueueLoginState(); ReturnToCode(); StartLoginFingerprint(); }
    }

    public MainPage(MsiInstallation? installation = null, bool connectionVerified = false, IReadOnlyList<FirebirdTarget>? savedTargets = null, DateTimeOffset? verifiedAtUtc = null, bool designPreview = false, FirebirdSessionCredentials? sessionCredentials = null)
    {
        this.installation = installation;
        this.connectionVerified = connectionVerified;
        this.savedTargets = savedTargets;
        this.verifiedAtUtc = verifiedAtUtc;
        this.designPreview = designPreview;
        this.sessionCredentials = sessionCredentials;
        InitializeComponent();
        var theme = AppAppearance.Current;
        BackgroundColor = C(theme.Background);
        if (!AppAppearance.ReduceEffects)
        {
            ambient = new();
            atmosphere = new MauiControls.GraphicsView { Drawable = ambient, InputTransparent = true };
        }
        brand.Background = AppAppearance.ReduceEffects
            ? new MauiControls.SolidColorBrush(C(theme.HeaderTop))
            : new MauiControls.RadialGradientBrush(new() { new(C(theme.HeaderTop), 0), new(C(theme.HeaderTop), .42f), new(C(theme.HeaderBottom), 1) }, new(.5, .42), .8);
        brand.RowDefinitions.Add(new(GridLength.Auto)); brand.RowDefinitions.Add(new(GridLength.Star)); brand.RowDefinitions.Add(new(GridLength.Auto));

        MauiControls.VerticalStackLayout sessionInfo = new() { Spacing = 4, HorizontalOptions = MauiControls.LayoutOptions.Center };
        clockDate = L("", 14, "#A7C3DC"); clockDate.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        clockTime = L("", 28, "#F0F7FF", true); clockTime.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        sessionInfo.Add(clockDate); sessionInfo.Add(clockTime);
        brand.Add(sessionInfo);
        var logoStack = new MauiControls.Grid();
        if (atmosphere is not null) logoStack.Add(atmosphere);
        logoStack.Add(logo); AppAppearance.Preserve(logo);
        identity.Add(logoStack);
        tagline = L("Simple. Reliable. Everyday.", 20, "#C0D9ED", false); tagline.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        identity.Add(tagline);
        brand.Add(identity, 0, 1);
        var supportInfo = new MauiControls.VerticalStackLayout { Spacing = 6, HorizontalOptions = MauiControls.LayoutOptions.Center, VerticalOptions = MauiControls.LayoutOptions.Center };
        supportRemoteId.TextColor = C("#F5FAFF");
        var remoteDeskLabel = new MauiControls.Label { Text = "RemoteDesk ID", FontSize = 18, TextColor = C("#F5FAFF"), HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center };
        var remoteDeskBlock = new MauiControls.VerticalStackLayout { Spacing = 2, Margin = new Thickness(0, 0, 0, 12), HorizontalOptions = MauiControls.LayoutOptions.Fill };
        remoteDeskBlock.Add(remoteDeskLabel);
        remoteDeskBlock.Add(supportRemoteId);
        supportInfo.Add(remoteDeskBlock);
        var supportLabel = L("TECHNICAL SUPPORT", 11, "#88BDDF", true); supportLabel.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        supportInfo.Add(supportLabel);
        var number = new MauiControls.HorizontalStackLayout { Spacing = 12, HorizontalOptions = MauiControls.LayoutOptions.Center };
        if (!AppAppearance.IsSuperLite) number.Add(new MauiControls.Image { Source = "pos_headset.png", HeightRequest = 32, WidthRequest = 32, VerticalOptions = MauiControls.LayoutOptions.Center });
        supportNumber = L("555-010-0199", 29, "#F5FAFF", true); supportNumber.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        number.Add(supportNumber);
        supportInfo.Add(number);
        supportCard = new() { Stroke = C(theme.Border), StrokeThickness = 1, StrokeShape = new MauiControls.Shapes.RoundRectangle { CornerRadius = 18 }, Background = PosTheme.Gradient(theme.HeaderTop, theme.HeaderBottom), Content = supportInfo, HorizontalOptions = MauiControls.LayoutOptions.Center };
        brand.Add(supportCard, 0, 2);

        right.Background = AppAppearance.ReduceEffects
            ? new MauiControls.SolidColorBrush(C(theme.PanelTop))
            : new MauiControls.RadialGradientBrush(new() { new(C(theme.PanelTop), 0), new(C(theme.PanelBottom), .65f), new(C(theme.Background), 1) }, new(.5, .45), .9);
        loginGrid.RowSpacing = 10;
        foreach (var height in new double[] { 80, 68, 350, 74, 30 }) loginGrid.RowDefinitions.Add(new(height));
        var codeRow = new MauiControls.Grid { ColumnSpacing = 12 };
        codeRow.ColumnDefinitions.Add(new(GridLength.Star));
        codeRow.ColumnDefinitions.Add(new(GridLength.Auto));
        var titles = new MauiControls.VerticalStackLayout { Spacing = 4, VerticalOptions = MauiControls.LayoutOptions.Center };
        titles.Add(L("WELCOME", 11, "#71C9F4", true));
        titles.Add(L("Enter your key", 31, "#F5F9FF", true));
        titles.Add(L("Sign in to your station", 13, "#A9C4DC"));
        codeRow.Add(titles);
        station = L("—", 38, "#E5F5FF", true); station.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        var stationStack = new MauiControls.VerticalStackLayout { Spacing = 0, VerticalOptions = MauiControls.LayoutOptions.Center };
        var stationCaption = L("STATION", 9, "#8DC7EB", true); stationCaption.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        stationStack.Add(stationCaption); stationStack.Add(station);
        stationBadge = new() { Background = AppAppearance.IsSuperLite ? new MauiControls.SolidColorBrush(C(theme.PanelBottom)) : PosTheme.Gradient("#204C6C", "#123651"), Stroke = C("#487492"), StrokeThickness = 1, StrokeShape = new MauiControls.Shapes.RoundRectangle { CornerRadius = 14 }, Content = stationStack };
        codeRow.Add(stationBadge, 1, 0);
        fingerprintStatus = new(reason => ShowLoginMessage("Fingerprint", reason, "OK")) { IsVisible = false, HorizontalOptions = MauiControls.LayoutOptions.Fill };
        loginGrid.Add(codeRow);
        entryBorder = new() { Content = pin, Stroke = MauiControls.Brush.Transparent, StrokeThickness = 0, Background = MauiControls.Brush.Transparent, Padding = 0 };
        pin.Unfocused += (_, _) => ReturnToCode();
        MauiControls.SemanticProperties.SetDescription(pin, "Cashier access key");
        loginGrid.Add(entryBorder, 0, 1);

        keys.ColumnSpacing = keys.RowSpacing = 10;
        for (var i = 0; i < 3; i++) keys.ColumnDefinitions.Add(new(GridLength.Star));
        for (var i = 0; i < 4; i++) keys.RowDefinitions.Add(new(GridLength.Star));
        string[] values = ["7","8","9","4","5","6","1","2","3","Clear","0","Delete"];
        for (var index = 0; index < values.Length; index++)
        {
            var value = values[index];
            var isDigit = value.Length == 1;
            // Digit keys send their character code, Delete sends 127 and Clear empties the buffer.
            var button = Key(value, isDigit ? "slate" : value == "Clear" ? "red" : "purple", isDigit ? 32 : 17, () => { if (value == "Clear") ClearLoginCode(); else ProcessCodeKey(value == "Delete" ? 127 : value[0]); }, isDigit ? null : value == "Clear" ? "void" : "delete");
            // Buttons fill three columns left to right: 7 8 9, 4 5 6, 1 2 3, then Clear 0 Delete.
            keys.Add(button, index % 3, index / 3);
        }
        loginGrid.Add(keys, 0, 2);

        for (var i = 0; i < 3; i++) loginActions.ColumnDefinitions.Add(new(GridLength.Star));
        loginActions.Add(Key("Exit", "red", 16, () => ExitWithKeyAsync(), "power"), 0, 0);
        var enter = Key("Enter", "green", 23, () => ProcessCodeKey(13), "enter");
        loginActions.Add(enter, 1, 0); MauiControls.Grid.SetColumnSpan(enter, 2);
        loginGrid.Add(loginActions, 0, 3);

        message = L("Enter your employee key, then choose Enter or Exit.", 11, "#ACC0D3", false);
        message.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        loginGrid.Add(message, 0, 4);

        card = new() { Stroke = C("#365A7A"), StrokeThickness = 1,
            Background = AppAppearance.IsSuperLite ? new MauiControls.SolidColorBrush(C(theme.PanelBottom)) : PosTheme.Gradient("#152E47", "#0C2035"),
            StrokeShape = new MauiControls.Shapes.RoundRectangle { CornerRadius = 22 }, Content = loginGrid, HorizontalOptions = MauiControls.LayoutOptions.Center, VerticalOptions = MauiControls.LayoutOptions.Center,
            Shadow = AppAppearance.ReduceEffects ? null : new MauiControls.Shadow { Brush = new MauiControls.SolidColorBrush(C("#000812")), Offset = new Point(0, 8), Radius = 20, Opacity = .25f }
        };
        loginPresentation.Add(fingerprintStatus);
        loginPresentation.Add(card);
        right.Add(loginPresentation);
        var rightScroll = new MauiControls.ScrollView { Content = right, Orientation = Microsoft.Maui.ScrollOrientation.Vertical, VerticalScrollBarVisibility = Microsoft.Maui.ScrollBarVisibility.Default, HorizontalScrollBarVisibility = Microsoft.Maui.ScrollBarVisibility.Never };
        // ScrollView provides unbounded internal height; pin to viewport height.
        rightScroll.SizeChanged += (_, _) => right.MinimumHeightRequest = Math.Max(0, rightScroll.Height);

        footer.BackgroundColor = C(theme.HeaderBottom);
        footer.ColumnSpacing = 20;
        footer.ColumnDefinitions.Add(new(GridLength.Auto)); footer.ColumnDefinitions.Add(new(GridLength.Star)); footer.ColumnDefinitions.Add(new(GridLength.Auto));
        var appInfo = new MauiControls.HorizontalStackLayout { Spacing = 10, VerticalOptions = MauiControls.LayoutOptions.Center };
        if (!AppAppearance.IsSuperLite) appInfo.Add(new MauiControls.Image { Source = "galaxy_login.png", HeightRequest = 32, WidthRequest = 32 });
        appInfo.Add(PosTheme.Text("OblaRo  " + AppVersion.Label, 13, "#C5D9EB", true));
        footer.Add(appInfo);
        status = PosTheme.Text("Loading station…", 12, "#9DB9D1", false); status.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center; status.LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation;
        footer.Add(status, 1, 0);

        settings = PosTheme.Button("Connection settings", "slate", 12); settings.MinimumHeightRequest = 42; settings.IsEnabled = false; settings.Clicked += async (_, _) => await OpenLoginSettingsAsync();
        synchronization = PosTheme.Button("Synchronization", "slate", 12); synchronization.MinimumHeightRequest = 42; synchronization.IsVisible = false; synchronization.Clicked += async (_, _) => await OpenLoginSynchronizationAsync();
        footer.Add(new MauiControls.HorizontalStackLayout { Spacing = 8, Children = { synchronization, settings } }, 2, 0);

        if (!AppAppearance.IsSuperLite && !AppAppearance.IsKiosk) { AppAppearance.Preserve(brand); AppAppearance.Preserve(footer); }
        AppAppearance.Apply(right);
        root.Children.Add(brand); root.Children.Add(rightScroll); root.Children.Add(footer);
        if (AppAppearance.IsSuperLite || AppAppearance.IsKiosk) AppAppearance.Apply(root);
        SetScene(root);
        SizeChanged += (_, _) => ApplySizing();
        // The loaded flag is separate from visible; the catalog and connection state are still
        // loaded in OnAppearing.
        Loaded += (_, _) => { visible = true; ApplySizing(); StartTimers(); ReturnToCode(); StartLoginFingerprint(); };
        Loaded += async (_, _) =>
        {
            if (designPreview) await CaptureLoginPreviewAsync();
        };
        Unloaded += (_, _) => { StopTimers(); StopConnectionMonitor(); };
        ApplySizing(1440, 900);
        // The native root is mounted as the fallback under the web login.
        MountReactLogin(root);
    }
    void SetInitialCatalogAccess(bool complete, string detail)
    {
        // Turns on key entry. Fingerprint reading starts only once the catalog is complete.
        pin.IsEnabled = keys.IsEnabled = loginActions.IsEnabled = true;
        message.Text = detail;
        QueueLoginState();
        ReturnToCode();
        if (complete) StartLoginFingerprint();
    }
    static Microsoft.Maui.Graphics.Color C(string hex) => Microsoft.Maui.Graphics.Color.FromArgb(hex);
    MauiControls.Label L(string text, double size, string color, bool bold = false)
    {
        var label = PosTheme.Text(text, size, color, bold);
        scaledLabels.Add((label, size));
        return label;
    }
    GlossyButton Key(string text, string tone, double size, Action action, string? icon = null)
    {
        // Every key press sends focus back to the key entry after its action.
        var button = new PosButton(text, tone, icon, size, () => { action(); ReturnToCode(); }) as GlossyButton ?? throw new InvalidOperationException("Login key is unavailable.");
        scaledButtons.Add((button, size));
        return button;
    }
    void ApplySizing(double fallbackWidth = 0, double fallbackHeight = 0)
    {
        var width = Width > 0 ? Width : fallbackWidth;
        var height = Height > 0 ? Height : fallbackHeight;
        if (width <= 0 || height <= 0) return;
        // 64 units are reserved for the fingerprint badge only when it is visible.
        var measured = LoginSizing.Measure(width, height, fingerprintStatus.IsVisible ? 64 : 0);
        // Layout is rebuilt only when the measured sizing changes. Clearing sizing forces a
        // rebuild.
        if (measured == sizing) return;
        sizing = measured;
        root.ColumnDefinitions.Clear();
        root.RowDefinitions.Clear();
        root.ColumnDefinitions.Add(new(measured.Stacked ? GridLength.Star : new GridLength(.48, GridUnitType.Star)));
        if (!measured.Stacked) root.ColumnDefinitions.Add(new(new GridLength(.52, GridUnitType.Star)));
        if (measured.Stacked) root.RowDefinitions.Add(new(GridLength.Auto));
        root.RowDefinitions.Add(new(GridLength.Star));
        root.RowDefinitions.Add(new(GridLength.Auto));
        MauiControls.Grid.SetRow(brand, 0); MauiControls.Grid.SetColumn(brand, 0);
        // Assumes root's children are brand, then the right scroll view, then the footer, in that
        // order.
        var rightView = (MauiControls.View)root.Children[1];
        MauiControls.Grid.SetRow(rightView, measured.Stacked ? 1 : 0);
        MauiControls.Grid.SetColumn(rightView, measured.Stacked ? 0 : 1);
        MauiControls.Grid.SetRow(footer, measured.Stacked ? 2 : 1);
        MauiControls.Grid.SetColumnSpan(footer, measured.Stacked ? 1 : 2);
        brand.Padding = measured.Padding;
        // A stacked brand area is the logo height (width divided by 1.5) plus 294 for the other
        // rows. -1 lets it size itself.
        brand.HeightRequest = measured.Stacked ? measured.LogoWidth / 1.5 + 294 : -1;
        right.Padding = measured.Padding;
        card.WidthRequest = measured.CardWidth;
        card.HeightRequest = -1; card.Padding = 20 * measured.Scale;
        fingerprintStatus.WidthRequest = measured.CardWidth;
        loginPresentation.Spacing = Math.Clamp(14 * measured.Scale, 10, 20);
        fingerprintStatus.ApplySizing(measured.Scale, measured.FontScale);
        var sizes = new[] { 80, 68, 590, 74, 30 };
        for (var i = 0; i < sizes.Length; i++) loginGrid.RowDefinitions[i].Height = sizes[i] * measured.Scale;
        // Row 0 is switched to automatic height after the scaling pass, so the title row fits its
        // content.
        loginGrid.RowDefinitions[0].Height = GridLength.Auto;
        loginGrid.RowSpacing = keys.RowSpacing = keys.ColumnSpacing = loginActions.ColumnSpacing = 10 * measured.Scale;
        // Same key-width formula as CaptureLoginLayout, so both sides agree on key size.
        var keyContent = measured.CardWidth - card.Padding.HorizontalThickness - 2 * card.StrokeThickness - 2 * keys.ColumnSpacing;
        var keySize = keyContent / 3;
        // Four square key rows plus three gaps. For example, a 100 key with 10 spacing gives 430.
        loginGrid.RowDefinitions[2].Height = keySize * 4 + keys.RowSpacing * 3;
        foreach (var (label, size) in scaledLabels) label.FontSize = size * measured.FontScale;
        foreach (var (button, size) in scaledButtons)
        {
            button.SetFontSize(size * measured.FontScale);
            if (button.Caption is "Clear" or "Delete")
            {
                // The longer Clear and Delete captions are kept within 14.5 percent of the key
                // width.
                button.SetFontSize(Math.Min(size * measured.FontScale, keySize * .145));
                button.FitContentHeight(keySize);
            }
        }
        pin.FontSize = 26 * measured.FontScale; pin.MinimumHeightRequest = 40 * measured.Scale;
        entryBorder.Padding = 0;
        stationBadge.WidthRequest = 90 * measured.Scale; stationBadge.Padding = new(6 * measured.Scale, 3 * measured.Scale);
        logo.WidthRequest = measured.LogoWidth;
        logo.HeightRequest = measured.LogoWidth / 1.5;
        // Side-by-side layout limits the support card to the 48 percent brand column minus
        // padding. Either way it never exceeds 450 scaled units.
        supportCard.WidthRequest = Math.Min(measured.Stacked ? width - measured.Padding * 2 : width * .48 - measured.Padding * 4, 450 * measured.Scale);
        supportCard.Padding = new(20 * Math.Min(measured.Scale, 1.5), 14 * Math.Min(measured.Scale, 1.5));
        supportCard.Margin = new(0, 12, 0, 8);
        supportRemoteId.FontSize = Math.Clamp(42 * measured.FontScale, 36, 52);
        if (measured.Stacked) { supportNumber.FontSize = 22; clockTime.IsVisible = false; tagline.IsVisible = false; }
        else { clockTime.IsVisible = true; tagline.IsVisible = true; }
        footer.Padding = new(measured.Padding, 10);
        if (AppAppearance.IsKiosk)
        {
            var safe = 12.0; brand.Padding = measured.Stacked ? 8 : measured.Padding; brand.HeightRequest = measured.Stacked ? 294 : -1;
            if (measured.Stacked) { logo.WidthRequest = 100; logo.HeightRequest = 100 / 1.5; clockDate.FontSize = 12; supportNumber.FontSize = 18; supportCard.Padding = 8; supportCard.Margin = new(0, 4, 0, 0); }
            right.Padding = safe; card.Padding = 16;
            loginGrid.RowSpacing = keys.RowSpacing = keys.ColumnSpacing = loginActions.ColumnSpacing = 8;
            loginGrid.RowDefinitions[1].Height = 60; loginGrid.RowDefinitions[3].Height = 56; loginGrid.RowDefinitions[4].Height = 40;
            // Key height left after the fixed kiosk rows, divided among four key rows and clamped
            // to 48 to 145. For example, 1080 high, side by side, no badge:
            // (1080-64-24-32-100-60-56-40-56)/4 = 162, which is clamped to 145.
            var kiosk = Math.Clamp((height - (measured.Stacked ? 294 : 0) - 64 - safe * 2 - 32 - 100 - 60 - 56 - 40 - 56 - (measured.Stacked ? 24 : 0) - (fingerprintStatus.IsVisible ? 64 : 0)) / 4, 48, 145);
            // Cap card width by row height: key square + desktop title fixed 34px.
            var kioskContent = measured.Stacked ? width - safe * 2 : width * .52 - safe * 2;
            // Width limit: three keys plus the 16 card padding and the 34 title allowance. For
            // example, 1920 wide: 1920*.52-24 = 974.4, and (974.4-50)/3 = 308, so 145 stays.
            kiosk = Math.Min(kiosk, (kioskContent - 34 - 16) / 3);
            // Card width follows the key size. For example, 145 gives 485.
            card.WidthRequest = kiosk * 3 + 16 + 34;
            fingerprintStatus.WidthRequest = card.WidthRequest;
            // Four rows of keys plus three 8-unit gaps.
            loginGrid.RowDefinitions[2].Height = kiosk * 4 + 24;
            foreach (var (button, size) in scaledButtons) { button.SetFontSize(Math.Clamp(size * measured.FontScale, 14, kiosk * .32)); button.FitContentHeight(kiosk); }
            stationBadge.WidthRequest = Math.Min(stationBadge.WidthRequest, 65);
            // Keeps the station number on one line in the narrower kiosk badge.
            station.FontSize = Math.Min(32, 30 * measured.FontScale); station.LineBreakMode = Microsoft.Maui.LineBreakMode.NoWrap; station.MaxLines = 1;
            // Only large captions (base size 30 or more) are capped: 26 on cards under 430 wide,
            // otherwise 31.
            foreach (var (label, size) in scaledLabels) if (!ReferenceEquals(label, station) && size >= 30) label.FontSize = Math.Min(label.FontSize, card.WidthRequest < 430 ? 26 : 31);
            pin.FontSize = Math.Min(pin.FontSize, 26);
            // Do not shrink logo/footer controls; just compact existing footer padding.
            footer.Padding = new(12, 8);
        }
        QueueLoginState();
    }
    string ActiveMsiPath() => installation?.FilePath ?? Environment.GetEnvironmentVariable("OBLARO_MSI_PATH") ?? InstallationDefaults.MsiPath;
    async Task<(MsiInstallation Source, IReadOnlyList<FirebirdTarget> Targets, FirebirdSessionCredentials? Credentials)> ReloadLoginContextAsync(CancellationToken cancellation = default)
    {
        var previousFingerprint = installation?.Fingerprint;
        var source = await MsiInstallation.ReadAsync(ActiveMsiPath(), cancellation);
        var profile = JaltaVikProfiles.Load(source);
        var targets = profile?.Resolve(source) ?? FirebirdConnectionPlan.Build(source.Configuration, Path.GetDirectoryName(source.FilePath)!, false);
        // Cached session credentials are reused only while the installation fingerprint is
        // unchanged. Otherwise they are loaded again from the store.
        var credentials = previousFingerprint == source.Fingerprint ? sessionCredentials : null;
        credentials ??= await ConnectionCredentialStore.LoadAsync(source, targets);
        // Fields are assigned only after every read has succeeded, so a failed reload leaves the
        // previous context in place.
        installation = source;
        var environmentStation = Environment.GetEnvironmentVariable("station");
        configuration = !string.IsNullOrWhiteSpace(environmentStation) && int.TryParse(environmentStation, out var overrideStation) && overrideStation >= 0 ? source.Configuration with { Station = overrideStation } : source.Configuration;
        savedTargets = targets;
        verifiedAtUtc = profile?.VerifiedAtUtc;
        sessionCredentials = credentials;
        return (source, targets, credentials);
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        visible = true;
        if (loginWeb is null) MountReactLogin(root);
        StartTimers();
        if (!designPreview) UiDiagnostics.Record("Login entered");
        // On a return visit only the monitors and input are restarted; the context is not read
        // again.
        if (loaded)
        {
            StartConnectionMonitor(); ReturnToCode(); StartLoginFingerprint(); _ = CheckLoginUpgradeAsync();
            return;
        }
        if (designPreview)
        {
            station.Text = "01";
            status.Text = "LOGIN DESIGN PREVIEW · No sale or database operation";
            loaded = true;
            ReturnToCode();
            return;
        }
        try
        {
            var (source, targets, loginCredentials) = await ReloadLoginContextAsync();
            await source.EnsureUnchangedAsync();
            var environmentStation = Environment.GetEnvironmentVariable("station");
            if (!string.IsNullOrWhiteSpace(environmentStation))
            {
                // A station override must be a non-negative integer; anything else is treated as
                // an invalid setting.
                if (!int.TryParse(environmentStation, out var overrideStation) || overrideStation < 0) throw new FormatException("The station environment setting is invalid.");
                configuration = configuration! with { Station = overrideStation };
            }
            // Formats as two digits, for example 1 becomes "01".
            station.Text = configuration!.Station.ToString("00");
            // An OFFLINE station enables input at once but holds back fingerprint reading while
            // the first download is checked.
            if (configuration!.Status == "OFFLINE") SetInitialCatalogAccess(false, "Checking the first server download…");
            status.Text = $"Station {station.Text}  ·  {configuration.Status}  ·  " + (connectionVerified ? "Connections checked in JALTAVIK" : savedTargets is { Count: > 0 } || verifiedAtUtc is not null ? "Installation settings saved" : "Connection setup required"); loaded = true;
            _ = CheckLoginUpgradeAsync();
            settings.IsEnabled = true;
            _ = StartLoginCustomerDisplay(source);
            StartConnectionMonitor();
            ReturnToCode();
            StartLoginFingerprint();
            _ = PrepareLoginSynchronizationAsync(source);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            status.Text = UserFacingMessages.Text(exception.Message);
            pin.IsEnabled = false;
            settings.IsEnabled = true;
            if (Window is not null) Window.Page = new SetupPage(installation?.FilePath);
        }
    }

    private void StartConnectionMonitor()
    {
        // Only one monitor loop runs at a time; it is tied to healthLifetime.
        if (designPreview || !loaded || !visible || healthLifetime is not null) return;
        healthLifetime = new();
        _ = MonitorConnections(healthLifetime);
    }
    private void StopConnectionMonitor()
    {
        var lifetime = healthLifetime;
        healthLifetime = null;
        lifetime?.Cancel();
    }
    private async Task MonitorConnections(CancellationTokenSource lifetime)
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                ConnectionHealth connection;
                try
                {
                    var (_, targets, credentials) = await ReloadLoginContextAsync(lifetime.Token);
                    connection = await connectionHealth.CheckAsync(targets.Where(x => x.Name is "DB" or "DBSALE").ToArray(), credentials, lifetime.Token);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
                {
                    // Configuration errors become a status the user can act on instead of ending
                    // the loop. Other errors end the monitor.
                    connection = new(true, "Connection configuration unavailable. Open Connection settings.");
                }
                // Results that arrive after the page hides or the monitor stops are not shown.
                if (!visible || lifetime.IsCancellationRequested) return;
                settings.IsEnabled = true;
                status.Text = $"Station {station.Text}  ·  {configuration?.Status}  ·  {connection.Message}";
                status.TextColor = AppAppearance.IsKiosk ? connection.CanConfigure ? AppAppearance.Danger : AppAppearance.Muted : C(connection.CanConfigure ? "#FFAAA9" : "#9DB9D1");
                // Checks again 15 seconds after each round finishes.
                await Task.Delay(TimeSpan.FromSeconds(15), lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally
        {
            // Only the current loop clears the field, so a restarted monitor is not forgotten.
            if (ReferenceEquals(healthLifetime, lifetime)) healthLifetime = null;
            lifetime.Dispose();
        }
    }

    private bool MotionEnabled() => !AppAppearance.ReduceEffects
#if WINDOWS
        && new Windows.UI.ViewManagement.UISettings().AnimationsEnabled
#endif
        ;
    private void StartTimers()
    {
        if (!visible) return;
        UpdateClock();
        if (clockTimer is null)
        {
            clockTimer = Dispatcher.CreateTimer();
            clockTimer.Interval = TimeSpan.FromSeconds(1);
            clockTimer.Tick += ClockTick;
        }
        clockTimer.Start();
        // The native animation runs only without the web login and when system animations are on.
        if (loginWeb is null && MotionEnabled() && animationTimer is null)
        {
            animationTimer = Dispatcher.CreateTimer();
            animationTimer.Interval = PosResourceBudget.DecorativeFrameInterval(25);
            animationTimer.Tick += AnimationTick;
        }
        if (loginWeb is null && MotionEnabled()) { elapsed.Start(); animationTimer?.Start(); }
        // The key and activation handlers are attached once and detached in StopTimers.
#if WINDOWS
        if (keyboardRoot is null && root.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement platformRoot) { keyboardRoot = platformRoot; keyboardRoot.PreviewKeyDown += FormKeyPress; }
        if (nativeWindow is null && Window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window activeWindow) { nativeWindow = activeWindow; nativeWindow.Activated += WindowActivated; }
#endif
    }
#if WINDOWS
    private void FormKeyPress(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static bool Down(Windows.System.VirtualKey key) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Ignores chords with Ctrl, Alt or the Windows keys, so shortcuts never type into the key.
        if (!visible || !loaded || dialogOpen || !windowActive || Window?.Page != this || Down(Windows.System.VirtualKey.Control) || Down(Windows.System.VirtualKey.Menu) || Down(Windows.System.VirtualKey.LeftWindows) || Down(Windows.System.VirtualKey.RightWindows)) return;
        var key = (int)e.Key;
        // Maps keys to codes: number pad 96 to 105 becomes the digit characters 48 to 57 (for
        // example 97 becomes 49, "1"), top-row digits count only without Shift, Backspace (8)
        // becomes 127, Enter stays 13, and anything else is 0.
        var code = key is >= 96 and <= 105 ? key - 48 : key is >= 48 and <= 57 && !Down(Windows.System.VirtualKey.Shift) ? key : key switch { 8 => 127, 13 => 13, _ => 0 };
        if (code != 0) { e.Handled = true; ProcessCodeKey(code); }
        else
        {
            // Any other key is passed to the buffer as 0.
            codeBuffer.KeyPress(0);
            // Tab is swallowed and focus is returned to the key entry instead of moving on.
            if (key == 9) { e.Handled = true; ReturnToCode(); }
        }
    }
    private void WindowActivated(object sender, WindowActivatedEventArgs e)
    {
        windowActive = e.WindowActivationState != WindowActivationState.Deactivated;
        // Losing window focus pauses animation and fingerprint reading; regaining it resumes them
        // and refocuses the key.
        if (!windowActive) { animationTimer?.Stop(); elapsed.Stop(); StopLoginFingerprint(); }
        else if (visible) { if (loginWeb is null && MotionEnabled()) { elapsed.Start(); animationTimer?.Start(); } ReturnToCode(); StartLoginFingerprint(); }
        QueueLoginState();
    }
#endif
    private void StopTimers()
    {
        visible = false;
        // Leaving the page gives back any input held by the upgrade and cancels pending sale and
        // catalog work.
        ReleaseLoginUpgrade();
        saleEntryLifetime?.Cancel(); initialCatalogLifetime?.Cancel();
        StopLoginFingerprint();
        elapsed.Stop();
        // The fallback scene is left as it is while the page goes away; OnAppearing mounts the web
        // login again.
        StopReactLogin(restoreFallback: false);
        if (clockTimer is not null) { clockTimer.Stop(); clockTimer.Tick -= ClockTick; clockTimer = null; }
        if (animationTimer is not null) { animationTimer.Stop(); animationTimer.Tick -= AnimationTick; animationTimer = null; }
#if WINDOWS
        if (keyboardRoot is not null) { keyboardRoot.PreviewKeyDown -= FormKeyPress; keyboardRoot = null; }
        if (nativeWindow is not null) { nativeWindow.Activated -= WindowActivated; nativeWindow = null; }
#endif
    }
    private void ClockTick(object? sender, EventArgs e)
    {
        if (!visible) return;
        UpdateClock();
        RefreshLoginFingerprintHealth();
        RefreshUpgradeClock();
        _ = CheckLoginUpgradeAsync();
    }
    private void AnimationTick(object? sender, EventArgs e)
    {
        if (!visible || ambient is null || atmosphere is null) return;
        // One full ambient cycle takes 80 seconds. The logo bobs by plus or minus 3, twice per
        // cycle.
        var cycle = elapsed.Elapsed.TotalSeconds * Math.PI * 2 / 80;
        ambient.Phase = cycle;
        atmosphere.Invalidate();
        logo.TranslationY = Math.Sin(cycle * 2) * 3;
    }
    private void UpdateClock()
    {
        clockDate.Text = DateTime.Now.ToString("dddd, MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US"));
        clockTime.Text = DateTime.Now.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }
    protected override void OnDisappearing()
    {
        if (!designPreview) UiDiagnostics.Record("Login left");
        StopTimers();
        StopConnectionMonitor();
        // The typed key never survives leaving the page.
        codeBuffer.Clear(); pin.Text = "";
        base.OnDisappearing();
    }
    private void ProcessCodeKey(int code)
    {
        if (!visible || !loaded || dialogOpen) return;
        // The keypad passes 127 for Delete, and FormKeyPress maps Backspace to 127 as well.
        var changingEmployeeCode = code == 127 || code is >= 48 and <= 57;
        // Digits (48 to 57) and Delete (127) change the typed key, so the fingerprint wait stops.
        // It resumes only when the buffer is empty again.
        if (changingEmployeeCode) StopLoginFingerprint();
        var enter = codeBuffer.KeyPress(code);
        if (pin.Text != codeBuffer.Text) pin.Text = codeBuffer.Text;
        ReturnToCode();
        if (enter) OnEnter(this, EventArgs.Empty);
        else if (changingEmployeeCode && codeBuffer.Text.Length == 0) StartLoginFingerprint();
    }
    private void ReturnToCode()
    {
        if (FocusReactLogin()) return;
        // Focuses the native entry only when nothing else owns the input and it is not already
        // focused.
        Dispatcher.Dispatch(() => { if (visible && loaded && windowActive && !dialogOpen && Window?.Page == this && pin.IsEnabled && !pin.IsFocused) pin.Focus(); });
    }
    private async Task ShowLoginMessage(string title, string text, string cancel)
    {
        // Only one message is shown at a time. Fingerprint reading is paused while it is open.
        if (dialogOpen) return;
        dialogOpen = true;
        StopLoginFingerprint();
        try { await DisplayAlertAsync(title, text, cancel); }
        finally { dialogOpen = false; ReturnToCode(); StartLoginFingerprint(); }
    }
    private static Action CreateLoginReturn(MauiControls.Window window, MsiInstallation source, IReadOnlyList<FirebirdTarget> targets, DateTimeOffset? verifiedAtUtc, FirebirdSessionCredentials? credentials) =>
        () => window.Page = new MainPage(source, false, targets, verifiedAtUtc, false, credentials);
    private async void OnEnter(object? sender, EventArgs e) => await SignInAsync(null);

    /// <summary>
    /// Loads the synchronization connection saved for this installation and starts its workers
    /// unless they already run; the Synchronization button shows only when there is one.
    /// </summary>
    private async Task PrepareLoginSynchronizationAsync(MsiInstallation source)
    {
        initialCatalogLifetime?.Cancel();
        var lifetime = new CancellationTokenSource();
        initialCatalogLifetime = lifetime;
        try
        {
            await SyncProcessManager.ReadSavedHealthAsync(source.FilePath, lifetime.Token);
            if (lifetime.IsCancellationRequested || !visible) return;
            if (SyncProcessManager.Current is { } bootstrap && bootstrap.Fingerprint == source.Fingerprint)
            {
                SyncProcessManager.Start(false);
                synchronization.IsVisible = true;
            }
            QueueLoginState();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { UiDiagnostics.Record("Login synchronization unavailable", error: exception); }
        finally
        {
            if (ReferenceEquals(initialCatalogLifetime, lifetime)) initialCatalogLifetime = null;
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Closes the application only after the entered key is authorized for exit. It shares the
    /// sign-in busy flag, so the two operations cannot overlap.
    /// </summary>
    private async Task ExitWithKeyAsync()
    {
        if (loginBusy || dialogOpen || designPreview || Window is not { } window) return;
        var code = codeBuffer.Text;
        loginBusy = true;
        StopLoginFingerprint();
        message.Text = "Checking exit access…";
        QueueLoginState();
        try
        {
            // The limit of 12 seconds covers both reading the connection and the exit
            // authorization.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var context = await Task.Run(() => FingerprintContextAsync(timeout.Token))
                ?? throw new InvalidOperationException("Configure the database connection first.");
            var db = context.Targets.Single(t => t.Name == "DB").Address;
            var allowed = await Task.Run(async () => await new EmployeeSignIn(new FirebirdEmployeeLookup(db,
                context.Credentials)).AuthenticateAsync(code, timeout.Token) is not null, timeout.Token);
            await context.Source.EnsureUnchangedAsync(timeout.Token);
            code = "";
            if (!allowed)
            {
                message.Text = "Access denied. Check your employee key and press Exit again.";
                return;
            }
            MauiControls.Application.Current!.CloseWindow(window);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or InvalidOperationException or ArgumentException or OperationCanceledException or JsonException)
        {
            message.Text = "Cannot verify exit access. Check the connection and try again.";
        }
        finally
        {
            code = "";
            codeBuffer.Clear(); pin.Text = "";
            loginBusy = false;
            QueueLoginState();
            ReturnToCode();
            StartLoginFingerprint();
        }
    }

    /// <summary>
    /// Signs in with the typed key, or with the employee a fingerprint matched, and opens the sale
    /// screen once it is prepared. The key is dropped as soon as authentication finishes.
    /// </summary>
    private async Task SignInAsync(FingerprintLogin? fingerprint)
    {
        if (loginBusy || dialogOpen || designPreview || Window is not { } window) return;
        var code = codeBuffer.Text;
        if (fingerprint is null && code.Length == 0) return;
        loginBusy = true;
        StopLoginFingerprint();
        message.Text = "Authenticating employee and POS access…";
        QueueLoginState();
        saleEntryLifetime?.Cancel();
        using var lifetime = new CancellationTokenSource();
        saleEntryLifetime = lifetime;
        var opened = false;
        var accepted = false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The 30-second limit applies only to reading the connection and authenticating.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            MsiInstallation source;
            IReadOnlyList<FirebirdTarget> targets;
            FirebirdSessionCredentials credentials;
            if (fingerprint is not null)
                (source, targets, credentials) = (fingerprint.Source, fingerprint.Targets, fingerprint.Credentials);
            else
            {
                var context = await Task.Run(() => FingerprintContextAsync(timeout.Token))
                    ?? throw new InvalidOperationException("Configure the database connection first.");
                (source, targets, credentials) = (context.Source, context.Targets, context.Credentials);
            }
            await source.EnsureUnchangedAsync(timeout.Token);
            var station = configuration?.Station ?? source.Configuration.Station;
            // Station numbers outside 1 to 99 are rejected before any database is contacted.
            if (station is < 1 or > 99)
                throw new InvalidOperationException("Select an installed register with a station number from 1 to 99.");
            // Both DB and DBSALE are forced to Required for the health check, so either one being
            // unreachable counts against it.
            var required = targets.Where(t => t.Name is "DB" or "DBSALE").Select(t => t with { Required = true }).ToArray();
            if (required.Length != 2)
                throw new InvalidDataException("The working database connections are incomplete.");
            var health = await Task.Run(() => connectionHealth.CheckAsync(required, credentials, timeout.Token), timeout.Token);
            signInConnectionFailed = health.CanConfigure;
            if (health.CanConfigure) throw new InvalidOperationException(health.Message);
            var db = targets.Single(t => t.Name == "DB").Address;
            var sales = targets.Single(t => t.Name == "DBSALE").Address;
            var catalog = new FirebirdPosCatalog(db, credentials, sales, fingerprintStation: station);
            // A null identity means the key matched no employee with POS access.
            var identity = await Task.Run(() => fingerprint is not null
                    ? catalog.FindFingerprintEmployeeAsync(fingerprint.EmployeeId, timeout.Token)
                    : new EmployeeSignIn(new FirebirdEmployeeLookup(db, credentials)).AuthenticateAsync(code, timeout.Token),
                    timeout.Token)
                ?? throw new InvalidOperationException("The employee key is not valid for POS access.");
            code = "";
            accepted = true;
            codeBuffer.Clear(); pin.Text = "";
            await source.EnsureUnchangedAsync(timeout.Token);
            message.Text = identity.Name + " authenticated · Opening your sale…";
            var page = new Pos01Page(identity, station, source.Fingerprint,
                CreateLoginReturn(window, source, targets, verifiedAtUtc, credentials),
                catalog, new FirebirdSaleGateway(db, sales, credentials), Path.GetDirectoryName(source.FilePath));
            await page.PrepareBeforeMainAsync(lifetime.Token);
            if (!ReferenceEquals(window.Page, this)) return;
            opened = true;
            window.Page = page;
        }
        catch (Exception exception)
        {
            UiDiagnostics.Record("Sign in unavailable", error: exception);
            // Leaving the page cancels the sale preparation; nothing is reported then.
            if (!lifetime.IsCancellationRequested)
                message.Text = exception is InvalidOperationException or FormatException or SaleConflictException
                    ? UserFacingMessages.Text(exception.Message)
                    : exception is OperationCanceledException ? "Sign-in timed out. Check the selected installation and connection."
                    : accepted ? "Your key was accepted, but OblaRo could not open the sale. Your saved data was preserved."
                    : "The installation could not be opened. Verify the connection and local data access.";
        }
        finally
        {
            code = "";
            if (ReferenceEquals(saleEntryLifetime, lifetime)) saleEntryLifetime = null;
            loginBusy = false;
            if (!opened)
            {
                codeBuffer.Clear(); pin.Text = "";
                QueueLoginState();
                ReturnToCode();
                StartLoginFingerprint();
            }
        }
    }
}
