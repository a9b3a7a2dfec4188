using Microsoft.Maui.Graphics;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Text;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
#endif
using Microsoft.Maui.Storage;
using OblaRo.Core;

namespace OblaRo.App;

public sealed class StartupPage : ContentPage
{
    /// <summary>
    /// Null when effects are reduced; Animate and the sky invalidation then do nothing.
    /// </summary>
    readonly StartupStarfield? starfield;
    readonly GraphicsView? sky;
    readonly bool healthPreview;
    long? resultsShownAt;
    readonly Image logo = new()
    {
        Source = "galaxy_login.png",
        Aspect = Aspect.AspectFit,
        HorizontalOptions = LayoutOptions.Center,
    };
    readonly Stopwatch elapsed = new();
    readonly ActivityIndicator activity = new() { HeightRequest = 20, WidthRequest = 20 };
    readonly StartupHealthPanel devices = new(false);
    /// <summary>
    /// Continuations run asynchronously so that completing this from a click handler or a web
    /// message does not run the rest of StartStation inline inside that handler.
    /// </summary>
    readonly TaskCompletionSource continueToLogin =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Stopwatch startupClock = new();
    Page? destination;
    IDispatcherTimer? animationTimer;
    CancellationTokenSource? lifetime;
    object[] startupStars = [];
    string? startupLastState;
    string? startupOrigin;
    bool started, hidden;
    double previewChecksCompletedAt;
    HybridWebView? startupWeb;
    Grid? startupFallback;
    object? startupTheme;
    StartupSplashPalette? startupPalette;
    bool startupMotion;
    bool startupFlat;
    bool startupReady;
    bool startupStateQueued;
#if WINDOWS
    Microsoft.Web.WebView2.Core.CoreWebView2? startupBrowser;
#endif

    public StartupPage(bool healthPreview = false)
    {
        this.healthPreview = healthPreview;
        var appearance = AppAppearance.Current;
        BackgroundColor = PosTheme.C(appearance.Background);
        activity.Color = AppAppearance.Accent;
        if (!AppAppearance.ReduceEffects)
        {
            starfield = new StartupStarfield(PosTheme.C(appearance.Muted), AppAppearance.Accent);
            sky = new GraphicsView { Drawable = starfield, InputTransparent = true };
        }

        var cont = PosTheme.Button("Continue to login", "slate", 13);
        cont.HorizontalOptions = LayoutOptions.Center;
        cont.Padding = new Thickness(20, 8);
        cont.MinimumHeightRequest = 40;
        cont.Clicked += (_, _) => continueToLogin.TrySetResult();
        var brand = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(24, 12),
            MaximumWidthRequest = 840,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                logo,
                new Label
                {
                    Text = "Simple. Reliable. Everyday.",
                    FontSize = 20,
                    TextColor = PosTheme.C(appearance.Text),
                    HorizontalTextAlignment = TextAlignment.Center,
                },
                new Border
                {
                    Padding = new Thickness(24, 12),
                    Stroke = PosTheme.C(appearance.Border),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = 18,
                    },
                    BackgroundColor = PosTheme.C(appearance.PanelBottom),
                    HorizontalOptions = LayoutOptions.Fill,
                    MaximumWidthRequest = 560,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children =
                        {
                            new Label
                            {
                                Text = "RemoteDesk ID",
                                FontSize = 18,
                                TextColor = PosTheme.C(appearance.Text),
                                HorizontalTextAlignment = TextAlignment.Center,
                            },
                            new RemoteDeskIdLabel(false)
                            {
                                FontSize = 44,
                                FontFamily = "OpenSansSemibold",
                                MaxLines = -1,
                                LineBreakMode = LineBreakMode.CharacterWrap,
                                TextColor = PosTheme.C(appearance.Text),
                                HorizontalTextAlignment = TextAlignment.Center,
                            },
                        },
                    },
                },
                new HorizontalStackLayout
                {
                    Spacing = 12,
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalOptions = LayoutOptions.Center,
                    Children =
                    {
                        activity,
                        PosTheme.Text("Starting your station…", 14, appearance.Muted, false),
                    },
                },
                devices,
                cont,
            },
        };
        SemanticProperties.SetDescription(logo, "OblaRo");
        var shell = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            Background = AppAppearance.ReduceEffects
                ? new SolidColorBrush(PosTheme.C(appearance.Background))
                : new RadialGradientBrush(
                    [
                        new GradientStop(PosTheme.C(appearance.PanelTop), 0f),
                        new GradientStop(PosTheme.C(appearance.PanelBottom), 0.42f),
                        new GradientStop(PosTheme.C(appearance.Background), 1f),
                    ], new Point(.5, .44), .72),
            Children =
            {
                new ScrollView
                {
                    Content = brand,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                },
                new VerticalStackLayout
                {
                    Spacing = 3,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(24, 0, 24, 28),
                    Children =
                    {
                        new Label
                        {
                            Text = $"OblaRo {AppVersion.Label}  ·  TECHNICAL SUPPORT  ·  555-010-0199",
                            FontSize = 13,
                            TextColor = PosTheme.C(appearance.Muted),
                            HorizontalTextAlignment = TextAlignment.Center,
                        },
                    },
                },
            },
        };
        // The footer is the second child and sits in the auto-sized bottom row.
        Grid.SetRow((View)shell.Children[1], 1);
        if (sky is not null)
        {
            // Inserted first so the star sky draws behind everything across both rows.
            Grid.SetRowSpan(sky, 2); shell.Children.Insert(0, sky);
        }
        Content = shell;
        AppAppearance.EnsureContrast(shell);
        // Replaces Content with a host grid that holds this layout as the fallback.
        MountReactSplash(shell);
        SizeChanged += (_, _) => SizeLogo();
        Unloaded += (_, _) => StopAnimation();
        Loaded += StartStation;
    }

    void SizeLogo()
    {
        // Size is not known before the first layout.
        if (Width <= 0 || Height <= 0) return;
        // Logo height per unit width. A 420-wide logo is about 227 high.
        const double logoRatio = 1205.0 / 2229.0;
        // Takes the smallest of 55% of width, 43% of height and 420.
        logo.WidthRequest = Math.Min(Width * .55, Math.Min(420, Height * .43));
        logo.HeightRequest = logo.WidthRequest * logoRatio;
    }

    void Animate(object? sender, EventArgs args)
    {
        if (starfield is null || sky is null) return;
        starfield.Seconds = elapsed.Elapsed.TotalSeconds;
        sky.Invalidate();
        // Bobs the logo up to 2 px either way.
        logo.TranslationY = Math.Sin(starfield.Seconds * 1.4) * 2;
    }

    void StopAnimation()
    {
        hidden = true;
        StopReactSplash();
        lifetime?.Cancel();
        activity.IsRunning = false;
        if (animationTimer is not null)
        {
            animationTimer.Stop();
            animationTimer.Tick -= Animate;
            animationTimer = null;
        }
        elapsed.Stop();
    }

    protected override void OnDisappearing()
    {
        StopAnimation();
        base.OnDisappearing();
    }

    async void StartStation(object? sender, EventArgs args)
    {
        // Loaded can be raised again when the page is re-attached; startup must run only once.
        if (started) return;
        started = true;
        Loaded -= StartStation;
        SizeLogo();
        // Disposed when StartStation returns, so the field is cleared in finally to keep
        // StopAnimation from cancelling a disposed source.
        using var lifetime = new CancellationTokenSource();
        this.lifetime = lifetime;
        startupClock.Start();
        using var checks = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Device checks get the shared check budget plus 350 ms of grace, after which they are
        // cancelled even if the page is still showing.
        checks.CancelAfter(StartupDeviceHealth.CheckDuration + TimeSpan.FromMilliseconds(350));
        var animate = !AppAppearance.ReduceEffects
#if WINDOWS
            && new Windows.UI.ViewManagement.UISettings().AnimationsEnabled
#endif
            ;
        if (animate)
        {
            elapsed.Start();
            animationTimer = Dispatcher.CreateTimer();
            // Decorative frames run at most at about 30 per second, as the resource budget allows.
            animationTimer.Interval = PosResourceBudget.DecorativeFrameInterval(30);
            animationTimer.Tick += Animate;
            animationTimer.Start();
        }
        activity.IsRunning = animate;
        sky?.Invalidate();
        // The splash stays up at least this long unless the operator continues earlier or the
        // preparation work ends first.
        var minimum = Task.Delay(StartupDeviceHealth.SplashDuration, lifetime.Token);
        try
        {
            await Task.Yield();
            var work = PrepareForLogin(checks.Token, lifetime.Token);
            // Whichever finishes first wins: the minimum splash time, the continue request, or the
            // preparation work. Work that is still running is cancelled below, not awaited.
            await Task.WhenAny(minimum, continueToLogin.Task, work);
            // Only swap pages if this page is still the window's page; after navigation away or a
            // hide, nothing is replaced.
            if (!hidden && Window is { } singleWindow
                && ReferenceEquals(singleWindow.Page, this))
            {
                // Stops any probes still running before leaving, so they do not keep writing to
                // this page's indicators.
                checks.Cancel();
                // Without a prepared destination, for example when checks were cut short, a
                // default MainPage is used.
                var target = destination ?? new MainPage(designPreview: healthPreview);
                var displayVisible = devices.CustomerDisplayResultShownAt is { } display
                    ? Stopwatch.GetElapsedTime(display) as TimeSpan? : null;
                var allResultsVisible = resultsShownAt is { } allResults
                    ? Stopwatch.GetElapsedTime(allResults) as TimeSpan? : null;
                singleWindow.Page = target;
                if (healthPreview)
                    _ = FinishPreview(startupClock.Elapsed.TotalMilliseconds, singleWindow,
                        displayVisible, allResultsVisible);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { this.lifetime = null; }
    }

    async Task PrepareForLogin(CancellationToken checks, CancellationToken loading)
    {
        await (healthPreview ? PreviewHealth(checks) : PrepareStation(checks));
        await Dispatcher.DispatchAsync(() =>
        {
            // Stamped on the UI thread so timing is measured from when results can actually be
            // seen.
            if (!hidden) resultsShownAt = Stopwatch.GetTimestamp();
        });
        // Keeps the final results on screen for two seconds; the preview timing check expects at
        // least 1990 ms of this.
        if (!hidden) await Task.Delay(TimeSpan.FromSeconds(2), loading);
    }

    async Task PrepareStation(CancellationToken ct)
    {
        var path = Environment.GetEnvironmentVariable("OBLARO_MSI_PATH")
            ?? Preferences.Default.Get("msi-path", InstallationDefaults.MsiPath);
        // A missing MSI.DAT with a prepared draft sends the operator to file creation instead of
        // running any checks.
        if (!File.Exists(path) && InstallationDefaults.Draft(path) is not null)
        {
            destination = new CreateMsiPage(path);
            devices.Unavailable("Installation prepared · Create MSI.DAT to continue");
            return;
        }
        try
        {
            await StartupDeviceHealth.RunHealthAsync(StartupDeviceHealth.Services(),
                async (check, token) => check.Id == "internet"
                    ? StationConnectionHealth.Internet()
                    : await SyncProcessManager.ReadSavedHealthAsync(path, token),
                UpdateHealth, TimeSpan.FromSeconds(1.5), ct);
            ct.ThrowIfCancellationRequested();
            // Installation, profile and credential reads run off the UI thread. WaitAsync lets
            // cancellation end the wait even if a read does not observe the token.
            var prepared = await Task.Run<(OblaRo.Core.MsiInstallation Installation,
                OblaRo.Core.VerifiedInstallationProfile? Profile,
                IReadOnlyList<OblaRo.Core.FirebirdTarget> Targets,
                OblaRo.Connection.FirebirdSessionCredentials? Credentials)>(async () =>
            {
                var installation = await OblaRo.Core.MsiInstallation.ReadAsync(path);
                var saved = JaltaVikProfiles.Load(installation);
                // A saved verified profile supplies its own targets; otherwise targets are built
                // from the installation configuration.
                var targets = saved?.Resolve(installation)
                    ?? OblaRo.Core.FirebirdConnectionPlan.Build(installation.Configuration,
                        Path.GetDirectoryName(installation.FilePath), false);
                var credentials = await ConnectionCredentialStore.LoadAsync(installation, targets);
                return (installation, saved, targets, credentials);
            }, ct).WaitAsync(ct);
            // The page may have been left while awaiting; nothing more is set once hidden or
            // cancelled.
            if (hidden || ct.IsCancellationRequested) return;
            // Without a verified profile the station must go through setup before login.
            if (prepared.Profile is null)
            {
                destination = new SetupPage(path);
                devices.Unavailable("Station setup required");
                return;
            }
            var selectedStation = prepared.Installation.Configuration.Station;
            // The station environment variable overrides the configured station number when it
            // parses as an integer.
            if (int.TryParse(Environment.GetEnvironmentVariable("station"), out var parsedStation))
                selectedStation = parsedStation;
            // Single throws if there is no target named DB or more than one; the general catch
            // then reports device status as unavailable.
            await AppAppearance.ReadStationKioskAsync(
                prepared.Targets.Single(x => x.Name == "DB").Address, prepared.Credentials,
                selectedStation, ct);
            if (hidden || ct.IsCancellationRequested) return;
            destination = new MainPage(prepared.Installation, savedTargets: prepared.Targets,
                verifiedAtUtc: prepared.Profile.VerifiedAtUtc,
                sessionCredentials: prepared.Credentials);
            // MainPage is still the destination, but device configuration cannot be read without
            // credentials, so probing is skipped.
            if (prepared.Credentials is null)
            {
                devices.Unavailable("Device status unavailable · Sign in to continue");
                return;
            }
            await Task.Run(async () =>
            {
                var db = prepared.Targets.Single(x => x.Name == "DB");
                var sale = prepared.Targets.Single(x => x.Name == "DBSALE");
                var station = prepared.Installation.Configuration.Station;
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("station")))
                    station = int.Parse(Environment.GetEnvironmentVariable("station")!,
                        System.Globalization.CultureInfo.InvariantCulture);
                var gateway = new OblaRo.Connection.FirebirdSaleGateway(
                    db.Address, sale.Address, prepared.Credentials, true);
                var snapshot = await gateway.ReadStationDevicesAsync(station, ct).WaitAsync(ct);
                var checks = StartupDeviceHealth.Indicators(snapshot);
                // The snapshot is applied on the UI thread; this callback runs on a pool thread.
                Dispatcher.Dispatch(() =>
                {
                    if (!hidden) devices.SetConfiguration(snapshot);
                });
                // Device probes only get whatever is left of the shared budget measured from
                // startup. For example, with a 6 s budget and 4.5 s already used, probes get 1.5
                // s.
                var remaining = StartupDeviceHealth.CheckDuration - startupClock.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    UpdateUnavailable("Device check deferred · Continue at login");
                    return;
                }
                await StartupDeviceHealth.RunAsync(checks,
                    StationDeviceProbeWorker.RunAsync, UpdateHealth, remaining, ct);
                if (!ct.IsCancellationRequested)
                    UpdateNotice("Health check complete · Continuing to login");
            }, ct);
        }
        catch (OperationCanceledException)
        {
            UpdateUnavailable("Device check finished · Continue at login");
        }
        catch (Exception)
        {
            UpdateUnavailable("Device status unavailable · Continue at login");
        }
    }

    /// <summary>
    /// Health callbacks arrive from worker threads; updates are marshalled to the UI thread and
    /// dropped once the page is hidden.
    /// </summary>
    void UpdateNotice(string text) => Dispatcher.Dispatch(() =>
    {
        if (!hidden) devices.Notice(text);
    });
    void UpdateUnavailable(string text) => Dispatcher.Dispatch(() =>
    {
        if (!hidden) devices.Unavailable(text);
    });

    void UpdateHealth(StartupDeviceCheck check, StationHealth state)
    {
        Dispatcher.Dispatch(() =>
        {
            if (hidden) return;
            devices.Set(check, state);
        });
    }

    /// <summary>
    /// Value after the prefix, so "--startup-ui-output=out" yields "out"; null when the argument is
    /// absent.
    /// </summary>
    string? PreviewFolder => Environment.GetCommandLineArgs()
        .FirstOrDefault(a => a.StartsWith("--startup-ui-output="))?["--startup-ui-output=".Length..];

    async Task PreviewHealth(CancellationToken ct)
    {
        try
        {
            // Preview always ends on a preview MainPage, whatever the checks report.
            destination = new MainPage(designPreview: true);
            if (PreviewFolder is { } initialFolder)
            {
                Directory.CreateDirectory(initialFolder);
                await Task.Delay(100, ct);
                // Seven rows are Internet, Sync and the five device categories, and all must still
                // show the placeholder before configuration is applied.
                if (devices.PreviewStatuses.Count != 7
                    || devices.PreviewStatuses.Values.Any(x => x != "Loading setup"))
                    throw new InvalidOperationException(
                        "Internet, Sync and all five device categories must be visible before settings arrive.");
                await CaptureStartupPreview(initialFolder, "initial.png");
            }
            var sample = new StationDeviceSnapshot(1, new Dictionary<string, string>
            {
                ["PRINTER"] = "2", ["SCANNER"] = "1", ["SCALE"] = "2",
                ["SNPAX"] = "SAMPLE", ["DISPLAY"] = "3",
            });
            if (Environment.GetCommandLineArgs().Contains("--startup-unconfigured-preview"))
            {
                // The unconfigured preview sets printer and scanner to "0" to show how
                // unconfigured devices look.
                sample = sample with { Values = new Dictionary<string, string?>(sample.Values)
                {
                    ["PRINTER"] = "0", ["SCANNER"] = "0",
                } };
            }
            devices.SetConfiguration(sample);
            var checks = StartupDeviceHealth.AllIndicators(sample);
            var timeline = new List<object>();
            var captures = new List<Task>();
            var work = StartupDeviceHealth.RunHealthAsync(checks, async (check, token) =>
            {
                if (check.Request is not { } request)
                {
                    var offlinePreview = Environment.GetCommandLineArgs()
                        .Contains("--startup-network-error-preview");
                    return check.Id == "internet"
                        ? new StationHealth(offlinePreview ? "Offline" : "Online",
                            "Sample Windows network status.",
                            offlinePreview ? StationHealthTone.Error : StationHealthTone.Good)
                        : StationHealthRules.Synchronization(true, !offlinePreview,
                            [new("Serving", DateTimeOffset.UtcNow, true),
                                new("Ready", DateTimeOffset.UtcNow, true),
                                new("Listening", DateTimeOffset.UtcNow.AddHours(-2), false)], DateTimeOffset.UtcNow);
                }
                // A delay of -1 waits without limit, so the cash check only ends when the time
                // budget cancels it.
                if (request.Kind == StationDeviceKind.Printer) await Task.Delay(-1, token);
                await Task.Delay(request.Kind == StationDeviceKind.Printer ? 350 : 700, token);
                return request.Kind == StationDeviceKind.Printer
                    ? new StationHealth("No paper", "Sample printer failure.", StationHealthTone.Error)
                    : new StationHealth("Responding", "Sample communication confirmed.", StationHealthTone.Good);
            }, (check, state) =>
            {
                devices.Set(check, state);
                timeline.Add(new
                {
                    check = check.Id,
                    text = state.Text,
                    tone = state.Tone,
                    ms = startupClock.Elapsed.TotalMilliseconds,
                });
                // One screenshot is taken each time a check enters its checking state.
                if ((state.Text is "Checking" or "Checking setup")
                    && PreviewFolder is { } captureFolder)
                    captures.Add(CaptureCurrentCheck(check, captureFolder, checks, ct));
            }, StartupDeviceHealth.CheckDuration - startupClock.Elapsed, ct);
            if (PreviewFolder is { } folder)
            {
                Directory.CreateDirectory(folder);
                await Task.Delay(200, ct);
                await CaptureStartupPreview(folder, "checking.png");
                await work;
                await Task.WhenAll(captures);
                devices.Notice("Health check complete · Continuing to login");
                await Task.Delay(120, ct);
                await CaptureStartupPreview(folder, "results.png");
                await File.WriteAllTextAsync(Path.Combine(folder, "sequence.json"),
                    System.Text.Json.JsonSerializer.Serialize(timeline,
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct);
            }
            else await work;
            // Recorded for the checksCompleted timing check; it stays zero if the checks did not
            // finish.
            previewChecksCompletedAt = startupClock.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (PreviewFolder is { } folder)
                await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"),
                    error.ToString());
        }
    }

    async Task FinishPreview(double milliseconds, Window window,
        TimeSpan? displayResultVisible, TimeSpan? allResultsVisible)
    {
        if (PreviewFolder is not { } folder) return;
        var timing = System.Text.Json.JsonSerializer.Serialize(new {
            startupMs = milliseconds,
            page = window.Page?.GetType().Name,
            modal = false,
            indicators = 5,
            deviceRows = devices.PreviewStatuses.Count,
            internetRow = devices.PreviewStatuses["internet"],
            syncRow = devices.PreviewStatuses["sync"],
            hasBudgetResult = milliseconds
                < StartupDeviceHealth.SplashDuration.TotalMilliseconds + 500,
            resultMs = displayResultVisible?.TotalMilliseconds,
            allResultsMs = allResultsVisible?.TotalMilliseconds,
            hasAllResults = allResultsVisible?.TotalMilliseconds >= 1990,
            checksCompleted = previewChecksCompletedAt > 0
                && milliseconds - previewChecksCompletedAt < 2500,
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(Path.Combine(folder, "timing.json"), timing);
        // Gives the file write and page switch a moment before the preview window closes.
        await Task.Delay(400);
        Microsoft.Maui.Controls.Application.Current!.CloseWindow(window);
    }

    async Task CaptureCurrentCheck(StartupDeviceCheck check, string folder,
        IReadOnlyList<StartupDeviceCheck> checks, CancellationToken ct)
    {
        await Task.Delay(100, ct);
        // Verifies that only the current check shows the active indicator at capture time.
        if (!devices.PreviewActiveChecks.SequenceEqual([check.Id]))
            throw new InvalidOperationException("Only the device being checked may show the active indicator.");
        // FindIndex is zero-based, so one is added. The third check is saved as step-03-<id>.png.
        var index = checks
            .ToList().FindIndex(x => x.Id == check.Id) + 1;
        await CaptureStartupPreview(folder, $"step-{index:00}-{check.Id}.png");
    }

    async Task CaptureStartupPreview(string folder, string name)
    {
        // Needs the native WinUI element, which exists only after the handler is attached.
#if WINDOWS
        var native = (Handler?.PlatformView as Microsoft.UI.Xaml.UIElement)
            ?? throw new InvalidOperationException("The startup preview is not available.");
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await bitmap.RenderAsync(native);
        var pixels = await bitmap.GetPixelsAsync();
        var bytes = pixels.ToArray();
#endif
        using var file = File.Create(Path.Combine(folder, name));
#if WINDOWS
        using var stream = file.AsRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
#endif
        // The pixel format and alpha mode match what RenderTargetBitmap returns. 96 DPI writes the
        // image at one pixel per device-independent pixel.
#if WINDOWS
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, bytes);
        await encoder.FlushAsync();
#endif
    }

    void MountReactSplash(Grid fallback)
    {
        var appearance = AppAppearance.Current;
        startupPalette = new(appearance, AppAppearance.Accent);
        startupFlat = AppAppearance.ReduceEffects;
        startupMotion = !startupFlat
#if WINDOWS
            && new Windows.UI.ViewManagement.UISettings().AnimationsEnabled
#endif
            ;
        var button = PosButtonFinish.Current("slate");
        startupTheme = new
        {
            background = appearance.Background,
            surfaceTop = appearance.PanelTop,
            surfaceBottom = appearance.PanelBottom,
            text = appearance.Text,
            muted = appearance.Muted,
            accent = StartupWebColors.Color(AppAppearance.Accent),
            buttonBackground = StartupWebColors.Brush(button.Background),
            buttonForeground = StartupWebColors.Color(button.Foreground),
            buttonBorder = StartupWebColors.Color(button.Edge),
            buttonPressed = StartupWebColors.Brush(button.PressedBackground()),
        };
        startupStars = starfield?.PresentationStars ?? [];
        try
        {
            // Set before the web view is created, because WebView2 reads its data folder when its
            // environment starts.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                Path.Combine(FileSystem.AppDataDirectory, "KioskWebView"));
            startupFallback = fallback;
            startupWeb = new HybridWebView
            {
                HybridRoot = "startup",
                DefaultFile = "index.html",
                BackgroundColor = Color.FromArgb(appearance.Background),
                Opacity = 0,
                InputTransparent = true,
            };
            AppAppearance.Preserve(startupWeb);
            startupWeb.RawMessageReceived += StartupWebMessage;
            startupWeb.WebViewInitialized += StartupWebInitialized;
            devices.PresentationChanged += QueueStartupState;
            RemoteDeskIdReader.Changed += QueueStartupState;
            // Not awaited; the Changed event pushes the ID to the web page when it arrives.
            _ = RemoteDeskIdReader.GetSharedAsync(false);
            var host = new Grid { BackgroundColor = Color.FromArgb(appearance.Background) };
            host.Children.Add(fallback);
            host.Children.Add(startupWeb);
            // The native layout stays underneath as a fallback while the web splash loads.
            Content = host;
        }
        catch (Exception error) when (error is InvalidOperationException or NotSupportedException)
        {
            StopReactSplash();
            Content = fallback;
        }
    }

    void StartupWebInitialized(object? sender, WebViewInitializedEventArgs e)
    {
#if WINDOWS
        if (hidden || e.PlatformArgs is not
            {
                Settings: { } settings,
                Sender: { } browser,
            }) return;
#endif
        // Turns off menus, dev tools, zoom and browser shortcuts so the kiosk surface offers no
        // browser controls.
#if WINDOWS
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        startupBrowser = browser;
        browser.NavigationStarting += StartupNavigation;
        browser.NewWindowRequested += StartupNewWindow;
#endif
    }

#if WINDOWS
    void StartupNavigation(
        Microsoft.Web.WebView2.Core.CoreWebView2? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        // Only absolute https navigations are allowed. The first one fixes the origin, and every
        // later one must match it.
        if (hidden || !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
            || uri.Scheme != "https")
        {
            e.Cancel = true;
            return;
        }
        if (startupOrigin is null)
        {
            startupOrigin = uri.GetLeftPart(UriPartial.Authority);
            return;
        }
        if (uri.GetLeftPart(UriPartial.Authority) != startupOrigin) e.Cancel = true;
    }
#endif

    /// <summary>
    /// Marked handled so no new window ever opens.
    /// </summary>
#if WINDOWS
    static void StartupNewWindow(
        Microsoft.Web.WebView2.Core.CoreWebView2? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
        => e.Handled = true;
#endif

    void StartupWebMessage(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        // Messages are limited to 256 characters and three levels of nesting, and must carry
        // protocol 1 and a string type; anything else is ignored.
        if (hidden || startupWeb is null || e.Message is not { Length: > 0 and <= 256 })
            return;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(e.Message,
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 3 });
            var root = document.RootElement;
            if (!root.TryGetProperty("protocol", out var protocol)
                || !protocol.TryGetInt32(out var value) || value != 1
                || !root.TryGetProperty("type", out var type)
                || type.ValueKind != System.Text.Json.JsonValueKind.String) return;
            switch (type.GetString())
            {
                case "ready":
                    startupReady = true;
                    SendStartupState();
                    break;
                case "painted":
                    // A "painted" message before "ready" is ignored, so the web view is never
                    // revealed before it has received state.
                    if (!startupReady) break;
                    startupWeb.Opacity = 1;
                    startupWeb.InputTransparent = false;
                    if (startupFallback is not null) startupFallback.IsVisible = false;
                    StopNativeSplashDecorations();
                    break;
                case "continue":
                    if (startupReady) continueToLogin.TrySetResult();
                    break;
            }
        }
        catch (Exception error) when (error is System.Text.Json.JsonException
            or InvalidOperationException or FormatException) { }
    }

    void QueueStartupState()
    {
        // Coalesces bursts of changes into one pending dispatch.
        if (hidden || !startupReady || startupStateQueued) return;
        startupStateQueued = true;
        Dispatcher.Dispatch(() =>
        {
            startupStateQueued = false;
            if (!hidden) SendStartupState();
        });
    }

    void SendStartupState()
    {
        if (hidden || !startupReady || startupWeb is null || startupPalette is null) return;
        var palette = startupPalette;
        var rows = devices.PresentationIndicators.Select(row =>
        {
            var colors = palette.For(row.Tone, row.Checking);
            return row with
            {
                Color = StartupWebColors.Color(colors.Ink),
                SymbolColor = StartupWebColors.Color(colors.Symbol),
                Border = StartupWebColors.Color(colors.Border),
                Background = StartupWebColors.Color(colors.Background),
            };
        }).ToArray();
        var payload = new
        {
            protocol = 1,
            type = "state",
            version = AppVersion.Label,
            remoteDeskId = RemoteDeskIdReader.DisplayValue,
            theme = startupTheme,
            motion = startupMotion,
            flat = startupFlat,
            stars = startupStars,
            animationTime = startupClock.Elapsed.TotalSeconds,
            heading = devices.PresentationHeading,
            indicators = rows,
        };
        var json = System.Text.Json.JsonSerializer.Serialize(payload,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        // Identical payloads are not resent.
        if (json == startupLastState) return;
        // The last state is recorded only after a successful send, so a failed send is retried on
        // the next change.
        try { startupWeb.SendRawMessage(json); startupLastState = json; }
        catch (InvalidOperationException) { }
    }

    void StopNativeSplashDecorations()
    {
        // Native decorations stop once the web splash is visible; the page's lifetime and
        // indicator keep running.
        if (animationTimer is not null)
        {
            animationTimer.Stop(); animationTimer.Tick -= Animate; animationTimer = null;
        }
        elapsed.Stop();
    }

    /// <summary>
    /// Unsubscribing from RemoteDeskIdReader.Changed matters because that event is on a type, and a
    /// live subscription keeps this page reachable.
    /// </summary>
    void StopReactSplash()
    {
        devices.PresentationChanged -= QueueStartupState;
        RemoteDeskIdReader.Changed -= QueueStartupState;
        if (startupWeb is not null)
        {
            startupWeb.RawMessageReceived -= StartupWebMessage;
            startupWeb.WebViewInitialized -= StartupWebInitialized;
        }
#if WINDOWS
        if (startupBrowser is not null)
        {
            startupBrowser.NavigationStarting -= StartupNavigation;
            startupBrowser.NewWindowRequested -= StartupNewWindow;
        }
        startupBrowser = null;
#endif
        startupWeb = null; startupFallback = null; startupReady = false;
        startupStars = []; startupPalette = null; startupTheme = null;
    }
}
