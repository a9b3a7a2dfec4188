using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    private HealthCard CreateHealthCard(string id, string title, string symbol)
    {
        var state = Ui.Text("Checking", 13, true, "Accent");
        var detail = Ui.Text("Reading the current station status…", 12, resource: "Muted");
        detail.TextWrapping = TextWrapping.Wrap;
        var mark = Ui.Text(symbol, 31, true, "Accent");
        mark.Width = 42;
        mark.TextAlignment = TextAlignment.Center;
        var body = new StackPanel();
        body.Children.Add(Ui.Text(title, 14, true));
        body.Children.Add(state);
        body.Children.Add(detail);
        var row = new Grid { Margin = new Thickness(12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(mark);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        var selector = new Button
        {
            Content = row,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // The template is replaced with a bare ContentPresenter, so the card looks like a plain
        // card but still clicks and has an accessible name.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        selector.Template = new ControlTemplate(typeof(Button)) { VisualTree = presenter };
        AutomationProperties.SetName(selector, title + " details");
        var frame = Ui.Card(selector, 7);
        frame.BorderThickness = new Thickness(1);
        var view = new HealthCard { Id = id, Label = title, Frame = frame, State = state, Detail = detail };
        selector.Click += (_, _) => ShowSupportDeviceHealthDetail(view);
        return view;
    }

    /// <summary>
    /// Tone picks a theme resource key. SetResourceReference makes the border and state text follow
    /// theme changes. Any tone not listed uses Edge.
    /// </summary>
    private static void SetHealth(HealthCard card, StationHealth health, bool? configured = null,
        string evidenceKind = null, bool observed = true, bool? fresh = null)
    {
        card.State.Text = health.Text;
        card.Detail.Text = health.Detail;
        var border = health.Tone switch
        {
            StationHealthTone.Good => "Button.green.Edge",
            StationHealthTone.Warning => "Button.yellow.Edge",
            StationHealthTone.Error => "Button.red.Edge",
            StationHealthTone.Working => "Accent",
            _ => "Edge"
        };
        card.Frame.SetResourceReference(Border.BorderBrushProperty, border);
        card.State.SetResourceReference(TextBlock.ForegroundProperty, border);
        card.Reading = ObserveSupportDeviceHealth(
            card, health, configured, evidenceKind, observed, fresh);
    }

    /// <summary>
    /// The reading a card shows: its state and detail as displayed, the configuration flag, and
    /// the time of a local observation (an earlier reading's time when this one was not observed
    /// here).
    /// </summary>
    private static DeviceHealthReading ObserveSupportDeviceHealth(HealthCard card, StationHealth health,
        bool? configured, string evidenceKind, bool observed, bool? fresh) =>
        new(health, configured, health.Text, health.Detail,
            evidenceKind ?? card.Reading?.EvidenceKind ?? "",
            observed ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : card.Reading?.ObservedAt ?? 0,
            fresh ?? observed);

    private void ShowSupportDeviceHealthDetail(HealthCard view)
    {
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(Ui.Text(view.Label, 24, true));
        var state = Ui.Text(view.State.Text, 16, true, "Accent");
        state.Margin = new Thickness(0, 8, 0, 4);
        body.Children.Add(state);
        var detail = Ui.Text(view.Detail.Text, 14, resource: "Muted");
        detail.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(detail);
        if (view.Reading is { ObservedAt: > 0 } reading)
            body.Children.Add(Ui.Text((reading.Fresh ? "Observed " : "Last observed ") + DateTimeOffset
                .FromUnixTimeMilliseconds(reading.ObservedAt).ToLocalTime().ToString("g"), 13, resource: "Muted"));
        Action close = () => { };
        var done = Ui.Button("Close", () => close(), "slate", null, 16);
        done.Height = 48;
        done.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(done);
        close = ShowEmbeddedCard(body, 480);
    }

    private void ShowRemoteDesk()
    {
        if (_working || _modal) return;
        var dialog = Ui.Grid("Auto,Auto,Auto,Auto,48,54", "*", 0, 10);
        dialog.Margin = new Thickness(20);
        dialog.Width = 640;
        var titleBar = new StackPanel();
        titleBar.Children.Add(Ui.Text("Remote access", 27, true));
        titleBar.Children.Add(Ui.Text("OblaRo RemoteDesk and WebApp communication", 14, resource: "Muted"));
        Ui.Put(dialog, titleBar, 0, 0);

        var idBody = new StackPanel { Margin = new Thickness(16, 10, 16, 10) };
        idBody.Children.Add(Ui.Text("REMOTEDESK ID", 12, true, "Muted"));
        var id = Ui.Text(RemoteDeskIdReader.DisplayValue, 34, true, "Accent");
        id.TextAlignment = TextAlignment.Center;
        idBody.Children.Add(id);
        Ui.Put(dialog, Ui.Card(idBody, 6), 1, 0);

        var states = Ui.Grid("Auto", "*,*", 10);
        var deskState = RemoteStateCard("OblaRo RemoteDesk");
        var webState = RemoteStateCard("WebApp / GalaxyRemoteClient");
        Ui.Put(states, deskState.Border, 0, 0);
        Ui.Put(states, webState.Border, 0, 1);
        Ui.Put(dialog, states, 2, 0);

        var message = Ui.Text("Checking the two original 1.0.217 services…", 13, resource: "Muted");
        message.TextWrapping = TextWrapping.Wrap;
        Ui.Put(dialog, message, 3, 0);

        Action close = () => { };
        bool closed = false, busy = false;
        Button refresh = null, open = null;
        // async void is used because this is started from a button and from the dialog opening.
        // busy blocks a second read while one is still running, and closed stops updates once the
        // dialog is gone.
        async void Refresh()
        {
            if (closed || busy) return;
            busy = true;
            refresh.IsEnabled = false;
            try
            {
                var state = await Task.Run(ReadRemoteSupportState);
                // The dialog may have closed while the state was read in the background. Its
                // controls are then no longer shown, so nothing is updated.
                if (closed) return;
                id.Text = RemoteDeskIdReader.DisplayValue;
                SetRemoteState(deskState, state.DeskInstalled ? "Installed" : "Not installed",
                    state.DeskInstalled
                        ? "The original service and local executable were detected."
                        : "Install or restore the original OblaRo RemoteDesk service.",
                    state.DeskInstalled ? "Button.green.Edge" : "Button.red.Edge");
                SetRemoteState(webState, state.ClientRunning
                    ? state.WebConnected ? "Online"
                    : state.WebWaiting ? "Registered" : "Waiting"
                    : "Not installed",
                    state.ClientRunning
                        ? state.WebConnected ? (state.WebDetail ?? "Oracle heartbeat and the Cloudflare request connection are confirmed.")
                        : state.WebWaiting ? (state.WebDetail ?? "Waiting for the Cloudflare request connection.")
                        : state.WebDetail ?? "Waiting for the Go/No-Go station status and first heartbeat."
                        : "The original 1.0.217 worker service is not installed on this computer.",
                    state.ClientRunning ? state.WebConnected ? "Button.green.Edge" : state.WebWaiting ? "Button.yellow.Edge" : "Accent" : "Button.red.Edge");
                message.Text = state.DeskInstalled && state.ClientRunning && state.WebConnected
                    ? "Both remote-support services are installed and connected."
                    : "These status cards refresh automatically while this window is open.";
                open.IsEnabled = state.DeskInstalled;
            }
            finally
            {
                busy = false;
                refresh.IsEnabled = true;
            }
        }

        var buttons = Ui.Grid("54", "*,*,*", 8);
        refresh = Ui.Button("Refresh", Refresh, "slate", "refresh");
        Ui.HorizontalButton(refresh);
        open = Ui.Button("Open RemoteDesk", () =>
        {
            var executable = RemoteDeskExecutable();
            if (executable == null) { message.Text = "The installed OblaRo RemoteDesk program was not found."; return; }
            try
            {
                Process.Start(new ProcessStartInfo(executable)
                {
                    WorkingDirectory = System.IO.Path.GetDirectoryName(executable),
                    UseShellExecute = true
                });
                Notice("Opened the original OblaRo RemoteDesk.");
            }
            catch (Exception exception)
            {
                message.Text = "OblaRo RemoteDesk could not be opened: " + UserFacingMessages.Text(exception.Message);
            }
        }, "blue", "terminal");
        Ui.HorizontalButton(open);
        var closeSupport = Ui.Button("Close", () => close(), "red");
        Ui.Put(buttons, refresh, 0, 0);
        Ui.Put(buttons, open, 0, 1);
        Ui.Put(buttons, closeSupport, 0, 2);
        Ui.Put(dialog, buttons, 5, 0);

        var support = Ui.Button("Request support call", RequestSupportCall, "blue");
        Ui.Put(dialog, support, 4, 0);
        close = ShowEmbeddedCard(dialog, 700, () => closed = true);
        Refresh();
        closeSupport.Focus();
    }

    /// <summary>
    /// Returns the parts of a card so SetRemoteState can later change its text and color.
    /// </summary>
    private static (Border Border, TextBlock State, TextBlock Detail) RemoteStateCard(string title)
    {
        var state = Ui.Text("Checking", 15, true, "Accent");
        var detail = Ui.Text("Reading local service state…", 12, resource: "Muted");
        detail.TextWrapping = TextWrapping.Wrap;
        var border = Ui.Card(new StackPanel
        {
            Margin = new Thickness(14),
            Children = { Ui.Text(title, 15, true), state, detail }
        }, 6);
        return (border, state, detail);
    }

    private static void SetRemoteState((Border Border, TextBlock State, TextBlock Detail) view, string state, string detail, string color)
    {
        view.State.Text = state;
        view.Detail.Text = detail;
        view.Border.SetResourceReference(Border.BorderBrushProperty, color);
        view.State.SetResourceReference(TextBlock.ForegroundProperty, color);
    }

    /// <summary>
    /// Returns the first existing RemoteDesk executable, checking 64-bit Program Files before x86,
    /// or null. Empty folder paths are skipped.
    /// </summary>
    private static string RemoteDeskExecutable() => new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }.Where(root => !string.IsNullOrWhiteSpace(root))
        .Select(root => System.IO.Path.Combine(root, "OblaRo RemoteDesk", "OblaRo RemoteDesk.exe"))
        .FirstOrDefault(System.IO.File.Exists);

    /// <summary>
    /// Runs on a worker thread and only reads the registry, processes and files. Missing or
    /// unreadable health data leaves the web flags false instead of throwing.
    /// </summary>
    private static RemoteSupportState ReadRemoteSupportState()
    {
        static bool Installed(string name) =>
            Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name) is not null;
        static bool Running(string process)
        {
            var processes = Process.GetProcessesByName(process);
            // Process objects hold handles, so they are disposed even though only the count is
            // needed.
            try { return processes.Length > 0; }
            finally { foreach (var item in processes) item.Dispose(); }
        }

        bool deskInstalled = Installed("OblaRo RemoteDesk") &&
            RemoteDeskExecutable() is not null;
        bool deskRunning = Running("OblaRo RemoteDesk");

        // The web client only counts as installed when its service key exists and its process is
        // also running. A stopped service therefore shows as "Not installed".
        bool webInstalled = Installed("GalaxyRemoteClient") && Running("OblaRo.RemoteClient");
        bool webConnected = false;
        bool webRegistered = false;
        string clientData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GalaxyRemoteClient");
        string clientHealth = System.IO.Path.Combine(clientData, "health.json");
        string detail = null;
        bool structuredHealth = false;
        try
        {
            if (System.IO.File.Exists(clientHealth))
            {
                using var document = JsonDocument.Parse(System.IO.File.ReadAllText(clientHealth));
                var root = document.RootElement;
                var moment = DateTimeOffset.UtcNow;
                // A SchemaVersion property selects the structured health format. Without it, the
                // older Paired/LastContact format is read, and LastContact must be at most 5
                // minutes old.
                if (root.TryGetProperty("SchemaVersion", out _))
                {
                    structuredHealth = true;
                    var store = JsonSerializer.Deserialize<OblaRo.Remote.RemoteAgentHealth>(root.GetRawText());
                    webConnected = store?.IsConnected(moment, webInstalled) ?? false;
                    if (store is not null)
                    {
                        bool evidenceFresh = OblaRo.Remote.RemoteAgentHealth.IsFresh(
                            store.UpdatedAt, moment, TimeSpan.FromSeconds(90));
                        webRegistered = webInstalled && evidenceFresh &&
                            store.State == "WAITING_WEB_REQUEST";
                        string message = !webInstalled ? "The GalaxyRemoteClient service is not running." :
                            !evidenceFresh ? "Remote connection status is stale; waiting for automatic recovery." :
                            store.State switch
                            {
                                "MSI_REQUIRED" => "The configured MSI.DAT is unavailable; automatic recovery remains active.",
                                "PARTNER_CHANGED" => "The configured business identity changed and needs local review.",
                                "WAITING_WEB_REQUEST" => "Open Remote Access in the WebApp and approve this computer.",
                                "CONNECTION_RETRY" => "Remote communication or configuration is unavailable; the saved identity will retry automatically.",
                                "STOPPED" => "The remote client is stopped.",
                                _ when webConnected => "Oracle presence and the Cloudflare request connection are confirmed.",
                                _ when store.PresenceConnected &&
                                    OblaRo.Remote.RemoteAgentHealth.IsFresh(
                                        store.LastPresencePong,
                                        moment,
                                        TimeSpan.FromSeconds(45)) =>
                                    "The Cloudflare request connection is unavailable; automatic recovery is active.",
                                _ => "Waiting for a confirmed Oracle heartbeat; automatic reconnection is active."
                            };
                        detail = message;
                    }
                }
                else
                    webConnected = webInstalled &&
                        root.TryGetProperty("Paired", out var paired) &&
                        paired.ValueKind == JsonValueKind.True &&
                        root.TryGetProperty("LastContact", out var lastContact) &&
                        DateTimeOffset.TryParse(lastContact.ToString(), out var opened) &&
                        OblaRo.Remote.RemoteAgentHealth.IsFresh(
                            new DateTimeOffset?(opened), moment, TimeSpan.FromMinutes(5));
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        try
        {
            string logPath = System.IO.Path.Combine(clientData, "agent.log");
            // The agent log is only a fallback for the older format. Only the last line is checked
            // for the waiting state; TakeLast(20) does not change which line that is.
            if (!structuredHealth && !webConnected && System.IO.File.Exists(logPath))
            {
                webRegistered = (System.IO.File.ReadLines(logPath).TakeLast(20).LastOrDefault() ?? "")
                    .Contains("WAITING_WEB_REQUEST", StringComparison.Ordinal);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return new RemoteSupportState(
            deskInstalled,
            deskRunning,
            webInstalled,
            webConnected,
            webRegistered,
            detail);
    }

#if false // Another version of ShowEbtBalance (OblaRo.App.PaymentOrchestrator, a MAUI kiosk class); MainWindow.BalanceAndHoldRecall.xaml.cs holds the current one.
    private void ShowEbtBalance(TenderKind kind)
    {
        if (_working || _modal || !_cart.Ready) return;
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        bool closed = false, done = false;
        Action close = () => { };
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(Ui.Text((kind == TenderKind.EbtFood ? "EBT Food" : "EBT Cash") + " Balance", 28, true));
        var status = Ui.Text("Connecting to PINPAD…", 18, foreground: "Muted");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 18, 0, 10);
        body.Children.Add(status);
        var progress = new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(0, 0, 0, 18) };
        body.Children.Add(progress);
        var balances = new StackPanel();
        body.Children.Add(balances);
        var cancel = Ui.Button("Cancel", () => lifetime.Cancel(), "red", null, 18);
        cancel.Height = 54;
        cancel.Margin = new Thickness(0, 20, 0, 0);
        body.Children.Add(cancel);
        close = ShowEmbeddedCard(body, 700, () =>
        {
            closed = true;
            // Closing the card before the query finishes cancels it. After done is set, a close
            // that the result handler itself causes no longer cancels.
            if (!done) lifetime.Cancel();
        });
        // Runs the PIN pad query off the UI thread. All UI changes go back through Dispatcher, and
        // done/closed are only read and written there.
        _ = Task.Run(async () =>
        {
            try
            {
                var balance = await OblaRo.App.PaymentOrchestrator.QueryCardBalanceAsync(
                    kind, _cart.Current.Invoice,
                    text => Dispatcher.InvokeAsync(() => status.Text = text),
                    lifetime.Token);
                // Cancellation is read after the query returns. The result is then reported as
                // cancelled and the pending payment is removed, even though a balance came back.
                bool remove = lifetime.IsCancellationRequested;
                await Dispatcher.InvokeAsync(() =>
                {
                    done = true;
                    // Skips close when the user already closed the card, so onClose does not run a
                    // second time.
                    if (!closed) close();
                    if (remove) CancelPendingPayment();
                    ShowAuthorization(new AuthorizationResult(
                        remove ? "video-cancelled" : "data-received",
                        "ebt-" + (kind == TenderKind.EbtFood ? "food" : "cash"),
                        balance.RawAmount,
                        balance.FormattedAmount,
                        true,
                        "",
                        "0000",
                        "EBT balance",
                        "",
                        "APPROVED",
                        "",
                        balance.Rpo,
                        "",
                        ""), "EBT Balance");
                });
            }
            catch (Exception failure)
            {
                bool remove = lifetime.IsCancellationRequested;
                await Dispatcher.InvokeAsync(() =>
                {
                    done = true;
                    if (!closed) close();
                    if (remove) CancelPendingPayment();
                    else Notice(UserFacingMessages.Text(failure.Message));
                });
            }
        });
    }
#endif

    /// <summary>
    /// Shows body as a modal card over the window and returns the closer for it. Cards stack; each
    /// records which root children were enabled and the previous modal flag, and puts them back
    /// when it closes, so nested cards unwind in order.
    /// </summary>
    private Action ShowEmbeddedCard(FrameworkElement body, double width, Action onClose = null,
        bool escapeCloses = true, bool? dimOverride = null, string borderColor = null)
    {
        BlockSupportCapture();
        var below = _root.Children.OfType<UIElement>()
            .Select(x => (View: x, x.IsEnabled)).ToArray();
        bool previousModal = _modal;
        var previousFocus = Keyboard.FocusedElement as UIElement;
        bool usesLightOverlay = dimOverride ?? PracticeDimDialogBackground;
        var overlay = new Grid
        {
            Tag = "FixedScale",
            Focusable = true,
            Background = Ui.Brush(usesLightOverlay
                ? Ui.Appearance.SuperLite ? "#99000000" : "#99030A12"
                : "#00000000")
        };
        var card = new Border
        {
            Child = body,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(18),
            Background = Ui.Gradient(Ui.Appearance.PanelTop, Ui.Appearance.PanelBottom),
            BorderThickness = new Thickness(1.3)
        };
        if (RestaurantActive)
        {
            RestaurantPalette.Apply(overlay);
            card.Background = RestaurantPalette.Panel;
        }
        if (borderColor == null) card.SetResourceReference(Border.BorderBrushProperty, "Accent");
        else card.BorderBrush = Ui.Brush(borderColor);
        var frame = new Border
        {
            Child = card,
            Padding = new Thickness(14),
            Width = width + 44
        };
        var viewport = new ScrollViewer
        {
            Content = frame,
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly,
            CanContentScroll = false
        };
        overlay.Children.Add(viewport);
        KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
        bool closed = false;
        // The window Closed handler is added only when the first card opens, so it is not added
        // again for each nested card. It can still be added once more after the stack empties and
        // a new card opens.
        if (_embeddedClosers.Count == 0) Closed += CloseEmbeddedCards;
        Action close = null;
        close = delegate
        {
            // The closed flag makes later calls do nothing, so Escape, the Close button and window
            // shutdown can all call this without restoring state twice.
            if (closed) return;
            closed = true;
            // Takes only this closer out of the stack and keeps the others in their order. A card
            // under the top one can therefore close without closing the ones above it.
            var remaining = _embeddedClosers.Where(x => x != close).Reverse().ToArray();
            _embeddedClosers.Clear();
            foreach (var item in remaining) _embeddedClosers.Push(item);
            overlay.Visibility = Visibility.Collapsed;
            _root.Children.Remove(overlay);
            foreach (var (view, wasEnabled) in below) view.IsEnabled = wasEnabled;
            _modal = previousModal;
            onClose?.Invoke();
            // Focus goes back only when the last card closes. Otherwise an underlying card would
            // lose focus to an element that is still disabled.
            if (_embeddedClosers.Count == 0 && previousFocus is { IsVisible: true })
                previousFocus.Focus();
        };
        _embeddedClosers.Push(close);
        _modal = true;
        ResetCartInteractions();
        _pager.CancelGesture();
        _categories.CancelGesture();
        // Disables everything that was under the card, including older overlays. Their earlier
        // IsEnabled values are restored on close.
        foreach (var (view, _) in below) view.IsEnabled = false;
        Grid.SetRowSpan(overlay, Math.Max(1, _root.RowDefinitions.Count));
        // The z-index grows with stack depth, so a newer card always draws above older cards and
        // above normal window content.
        Panel.SetZIndex(overlay, 20000 + _embeddedClosers.Count);
        void ApplyLayout()
        {
            frame.Width = width + 44;
        }
        overlay.SizeChanged += (_, _) => ApplyLayout();
        overlay.PreviewKeyDown += (_, input) =>
        {
            if (escapeCloses && input.Key == Key.Escape)
            {
                close();
                input.Handled = true;
            }
        };
        _root.Children.Add(overlay);
        overlay.Focus();
        return close;
    }

    private void CloseEmbeddedCards(object sender, EventArgs e)
    {
        while (_embeddedClosers.Count > 0) _embeddedClosers.Peek()();
    }

    /// <summary>
    /// Log off is refused when the receipt is settled but not finished, or when any unpaid balance
    /// is left. A failed session end shows the error and stays on the sale screen.
    /// </summary>
    private async void TryLogOff()
    {
        if (_modal || _working || _signingIn || _loggingOff || !_cart.Ready) return;
        if (_cart.Settled)
        {
            Notice("Use Next Sale to finish the saved receipt before Log Off.");
            return;
        }
        if (Pos01Calculator.UnpaidTotals(_cart.Current.Lines).Total != 0m)
        {
            Notice("The balance must be zero before Log Off. Finish or clear the current draft.");
            return;
        }
        _loggingOff = true;
        try { await _cart.EndCashierSessionAsync(); }
        catch (Exception exception) { Notice(UserFacingMessages.Text(exception.Message)); return; }
        finally { _loggingOff = false; }
        ShowLogin();
    }

    private void MountEntryScreens()
    {
        // The root is detached first so it can be re-parented under the host grid. The splash is
        // added last so it draws above the login panel.
        Content = null;
        var host = new Grid();
        host.Children.Add(_root);
        _splash = new SplashPanel();
        _loginPanel = new LoginPanel();
        host.Children.Add(_loginPanel);
        host.Children.Add(_splash);
        _splash.ContinueRequested += ShowLogin;
        _loginPanel.SignInRequested += SignIn;
        _loginPanel.ExitRequested += ExitWithKey;
        _loginPanel.SynchronizationRequested += OpenLoginSynchronization;
        _loginPanel.ConnectionRequested += SelectInstallation;
        _loginPanel.PreviousVersionsRequested += OpenPreviousVersions;
        _loginPanel.SupportCallRequested += RequestSupportCall;
        Content = host;
        ShowSplash();
        // StartSplash needs a loaded panel. ShowSplash starts it when the panel is already loaded,
        // and this handler covers the first load.
        _splash.Loaded += (_, _) =>
        {
            if (_splash.IsVisible) StartSplash();
        };
        Closed += (_, _) =>
        {
            CancelSynchronizationBootstrap();
            CancelStartup();
            CancelProductPrefetch();
            _loginPanel.Dispose();
            _splash.Dispose();
        };
    }

    private void OpenPreviousVersions()
    {
        if (_signingIn || _loginPanel?.IsVisible != true) return;
        new VersionHistoryDialog(this).ShowDialog();
    }

    private void ShowSplash()
    {
        BlockSupportCapture();
        if (_splash == null || _loginPanel == null || _signingIn) return;
        _root.Visibility = Visibility.Collapsed;
        _loginPanel.Visibility = Visibility.Collapsed;
        _splash.Visibility = Visibility.Visible;
        Title = "OblaRo";
        _splash.FocusContinue();
        if (_splash.IsLoaded) StartSplash();
    }

    private void ReturnToSplash()
    {
        if (_splash == null || _loginPanel == null || _closing) return;
        CancelProductPrefetch();
        // A sign-in that is still running is cancelled and the return is deferred through
        // _returnToSplash instead of switching screens right away.
        if (_signingIn)
        {
            _returnToSplash = true;
            _signInCancellation?.Cancel();
            _loginPanel.SetBusy(true, "Returning to Splash…");
            return;
        }
        _loginPanel.Reset();
        ShowSplash();
    }

    /// <summary>
    /// Clears all session, catalog, scan and age-check state before the login screen shows, so the
    /// next cashier does not inherit the previous one.
    /// </summary>
    private void ShowLogin()
    {
        BlockSupportCapture();
        if (_splash == null || _loginPanel == null || _modal || _working || _signingIn) return;
        CancelStartup();
        ResetProductPrefetch();
        StopOriginalDevices();
        ClearRestaurantSession();
        ClearAlaCarte();
        _original = null;
        _companyText.Text = "";
        _onProducts = false; _catalogGeneration++; _catalogRequest?.Cancel(); _photoRequest?.Cancel(); _productList = null;
        _menuParent = _mainHeadPage = _categoryPage = 0;
        _menuNotes.Clear();
        // Paging is reset to the first page, with one page of 16 items.
        _catalogFirstPage = _catalogPage = 0; _catalogPageCount = 1; _catalogPageSize = 16;
        _search.Clear();
        _hasCatalogWindow = false; _catalogKey = _unavailableInitialProductKey = null; _catalogFilter = "";
        _originalProductWindow.Load(Array.Empty<PosMenu>());
        ClearScan();
        _pendingQuantity = 0;
        _verifiedAge = 0;
        _ageVerifiedOn = default;
        _refundNext = false;
        _photos.Clear();
        _images.ForEach(x => x.Item2.Source = null);
        _catalogProducts = Array.Empty<PreviewProduct>();
        PopulateProducts(false);
        _categories.SetPages(Array.Empty<FrameworkElement>());
        _loginPanel.Reset();
        _root.Visibility = Visibility.Collapsed;
        _splash.Visibility = Visibility.Collapsed;
        _loginPanel.Visibility = Visibility.Visible;
        Title = "OblaRo";
        _loginPanel.Focus();
        ReadEntryMetadata();
        StartConfiguredSynchronization(false, null);
    }

    private async void SelectInstallation()
    {
        if (_signingIn || _loginPanel?.IsVisible != true) return;
        var chooser = new OpenFileDialog
        {
            Title = "Select the installation's MSI.DAT",
            Filter = "MSI.DAT|MSI.DAT|All files|*.*",
            FileName = "MSI.DAT",
            CheckFileExists = false
        };
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(_msiPath));
            if (Directory.Exists(folder)) chooser.InitialDirectory = folder;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { }
        string path = chooser.ShowDialog(this) == true ? chooser.FileName : null;
        if (path == null)
            return;
        // A choice that is not a full path, or an MSI.DAT that cannot be read, opens the manual
        // editor instead of being saved.
        if (!Path.IsPathFullyQualified(path))
        {
            OpenConnectionEditor();
            return;
        }
        try
        {
            await MsiInstallation.ReadAsync(path);
        }
        catch (Exception)
        {
            OpenConnectionEditor(path);
            return;
        }
        // The running bootstrap is cancelled and cached connection and metadata state is cleared
        // before the new path is used, so reads take the new identity.
        CancelSynchronizationBootstrap();
        _msiPath = path;
        _loginConnection = null;
        _entryMetadataRead = null;
        _databaseHealthy = null;
        _loginPanel?.SetBusy(false,
            "Installation identity saved. Starting the configured synchronization worker…");
        ReadEntryMetadata();
        StartConfiguredSynchronization(true, "identity saved");
    }

    private void OpenConnectionEditor(string path = null)
    {
        var editor = new CreateMsiDialog(this, path ?? _msiPath);
        if (editor.ShowDialog() != true || editor.CreatedPath == null) return;
        CancelSynchronizationBootstrap();
        _msiPath = editor.CreatedPath;
        _loginConnection = null;
        _entryMetadataRead = null;
        _databaseHealthy = null;
        string action = editor.BackupPath == null ? "created" : "replaced and backed up";
        _loginPanel?.SetBusy(false, "MSI.DAT " + action +
            ". Starting the configured synchronization worker…");
        ReadEntryMetadata();
        StartConfiguredSynchronization(true, action);
    }

    private async void StartConfiguredSynchronization(
        bool openProgress, string savedAction = null)
    {
        // An unreadable MSI.DAT makes this fall back to the primary path and stop the
        // synchronization start without starting a worker.
        MsiInstallation installation;
        try
        {
            installation = await MsiInstallation.ReadAsync(_msiPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or FormatException or InvalidDataException or ArgumentException)
        {
            _msiPath = OriginalPosSession.DefaultMsiPath();
            _loginConnection = null;
            _entryMetadataRead = null;
            _databaseHealthy = null;
            CancelSynchronizationBootstrap();
            ReadEntryMetadata();
            return;
        }
        CancelSynchronizationBootstrap();
        var start = _synchronizationStart = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            bool started = await StartSavedSynchronizationAsync(installation, start.Token);
            // After the await, the start may have been replaced or the login screen left. Status is
            // only shown while both are still current.
            if (start.IsCancellationRequested || _loginPanel is not { IsVisible: true })
                return;
            if (savedAction != null)
                _loginPanel.SetBusy(false,
                    "MSI.DAT " + savedAction + ". Secure synchronization is running in the background.");
            else if (started)
                _loginPanel.SetBusy(false,
                    "MSI.DAT loaded. Secure synchronization is running in the background.");
            if (openProgress)
                OpenLoginSynchronization();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            if (!start.IsCancellationRequested && _loginPanel is { IsVisible: true })
                _loginPanel.SetBusy(false,
                    "Synchronization could not be started. Check MSI.DAT and try again.");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Starts the installation's saved synchronization worker in the background; a newer start,
    /// or the window closing, cancels an older one that has not finished.
    /// </summary>
    private void StartSynchronizationInBackground(OriginalLoginConnection connection)
    {
        CancelSynchronizationBootstrap();
        var start = _synchronizationStart = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _ = Task.Run(async () =>
        {
            try { await StartSavedSynchronizationAsync(connection.Source, start.Token); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                LocalRecoveryEvents.Record("synchronization", "The saved synchronization worker could not be started.",
                    connection.Station, null, error);
            }
            catch (OperationCanceledException) { }
        });
    }

    private void CancelSynchronizationBootstrap()
    {
        _synchronizationStart?.Cancel();
        _synchronizationStart = null;
    }

    /// <summary>
    /// The saved connection of an installation is the one its active marker names (the
    /// SHA-256 of the upper-cased full MSI path); it is used only when it belongs to this MSI.DAT
    /// and already carries its POS journal, and then its SClient is started unless running.
    /// False when there is no such connection.
    /// </summary>
    private static async Task<bool> StartSavedSynchronizationAsync(MsiInstallation installation, CancellationToken cancellation)
    {
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(installation.FilePath).ToUpperInvariant())));
        var activePath = Path.Combine(OblaRo.Sync.SyncBootstrap.StateRoot, key + ".active");
        if (!File.Exists(activePath) || new FileInfo(activePath).Length is <= 0 or > 1024) return false;
        var connectionKey = (await File.ReadAllTextAsync(activePath, cancellation)).Trim();
        var bootstrap = await Task.Run(() => OblaRo.Sync.SyncBootstrap.LoadProtected(connectionKey), cancellation);
        if (bootstrap.Fingerprint != installation.Fingerprint || bootstrap.SaleStorePath is not { } journal) return false;
        await OriginalSyncWorkerManager.AttachSaleStoreAsync(journal, cancellation, connectionKey);
        return true;
    }
}

internal sealed partial class MainWindow
{
    private bool PracticeDimDialogBackground => _practiceAppearance?.DimDialogBackground ?? true;

    /// <summary>
    /// Login, payment and covered views are never recorded: a support recording still running
    /// when the screen the caller is switching to turns out to be one of them is stopped through
    /// the worker's input, which saves it. The check runs once the caller has made its switch.
    /// </summary>
    private void BlockSupportCapture()
    {
        if (_recorder is null || _supportStopSent || _supportLastState != "recording") return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, () =>
        {
            if (SupportCaptureExcluded()) StopSupportCapture();
        });
    }

    private bool SupportCaptureExcluded()
    {
        if (_modal || _root.Visibility != Visibility.Visible) return true;
        if (RestaurantActive && (_restaurantPayment.Parent is not null || _restaurantBorrowed.Keys.Any(page => page.Parent is not null)))
            return true;
        return _layers.Children.OfType<FrameworkElement>()
            .Any(page => page.Visibility == Visibility.Visible && page != _main && page != _products);
    }

    private void StopSupportCapture()
    {
        if (_recorder is not { } recorder || _supportStopSent || _supportLastState != "recording") return;
        _supportStopSent = true;
        try { recorder.StandardInput.Close(); }
        catch (Exception error) when (error is InvalidOperationException or IOException) { }
        _supportText.Text = "Stopping and saving the recording…";
        _supportAction.IsEnabled = false;
    }

    private void StartOriginalDevices(OriginalPosSession original)
    {
        StopOriginalDevices();
        OriginalStationDevices? devices = null;
        devices = new OriginalStationDevices(original,
            code => Dispatcher.BeginInvoke(() =>
            {
                if (_closing || _stationDevices != devices || !ReferenceEquals(_original, original) || _scanHolds > 0) return;
                Add(new PreviewProduct(0, code, 0m, "", "") { Code = code }, null, false, true);
            }),
            (weight, status) => Dispatcher.BeginInvoke(() =>
            {
                if (!_closing && _stationDevices == devices)
                    _footerDevice.Text = string.IsNullOrWhiteSpace(weight) ? status : weight + " · " + status;
            }));
        _stationDevices = devices;
        devices.Start();
    }

    private async void StopOriginalDevices()
    {
        var devices = _stationDevices;
        _stationDevices = null;
        _footerDevice.Text = "";
        if (devices is null) return;
        try { await devices.DisposeAsync(); }
        catch (Exception error)
        {
            LocalRecoveryEvents.Record("station devices", "The station devices did not stop cleanly.",
                _original?.Station ?? 0, null, error);
        }
    }
}
