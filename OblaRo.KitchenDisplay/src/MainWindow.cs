/*
 * A WPF kitchen display window that polls a local KitchenStore every two seconds, keeps one view
 * model per ticket in a dictionary keyed by ticket id, and reconciles filtered subsets into bound
 * collections for a ticket board and a three-lane stage board. It also hosts an HTTP listener and
 * a discovery responder, retrying them on a 15-second backoff while they are down and reflecting
 * their health in the status line. Clicks and drag-drops become KitchenActions carrying the
 * ticket's last seen revision, applied on a worker thread before the filter is reapplied. The
 * _initialized flag keeps selection handlers from saving while the constructor sets the combo
 * boxes, and _closing stops pending continuations from touching the window after shutdown begins.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Kitchen;

namespace OblaRo.KitchenDisplay;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private readonly KitchenDisplayProfile _profile;
    private readonly KitchenStore _store;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Reused across polls so bound controls keep the same view model objects; an entry is dropped
    /// only when its id disappears from the store's list.
    /// </summary>
    private readonly Dictionary<string, KitchenTicketViewModel> _byId = new(StringComparer.Ordinal);
    private readonly TicketDragController _drag;
    private readonly NativeFullscreenController _fullscreen;
    private KitchenHttpServer? _server;
    private KitchenDiscoveryResponder? _discovery;
    /// <summary>
    /// One of "Active", "Ready" or "History", taken from the filter buttons' Tag; any other value
    /// behaves like Active in ApplyFilter.
    /// </summary>
    private string _filter = "Active";
    private string _route = "All stations";
    private string _status = "Starting kitchen display…";
    /// <summary>
    /// _refreshing stops a tick from starting a second refresh while the previous ListTickets call
    /// is still awaited; _initialized gates the selection-changed handlers.
    /// </summary>
    private bool _refreshing, _closing, _initialized, _vertical;
    /// <summary>
    /// Exception type name from the last failed listener start; while set, the status brush changes
    /// and every status message gets a prefix.
    /// </summary>
    private string? _serverError;
    /// <summary>
    /// Earliest UTC times at which the timer may retry the listener or the discovery responder;
    /// each start attempt pushes its own value 15 seconds ahead.
    /// </summary>
    private DateTimeOffset _nextListenAttempt, _nextDiscoveryAttempt;

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<KitchenTicketViewModel> Tickets { get; } = [];
    public ObservableCollection<StageViewModel> Stages { get; } = [
        new(KitchenStage.New, "Not started"),
        new(KitchenStage.Preparing, "Preparing"),
        new(KitchenStage.Ready, "Ready for pickup")];
    public ObservableCollection<PreparationTotal> Summary { get; } = [];
    public string DisplayName => _profile.DisplayName;
    public string Status => _status;
    public Brush StatusBrush => BrushesEx.Get(_serverError is null ? "#AAB7C8" : "#F3C670");
    /// <summary>
    /// Always formatted with en-US names regardless of the machine's locale; Timer_Tick raises its
    /// change notification so bindings re-read it.
    /// </summary>
    public string Clock => DateTime.Now.ToString("ddd, MMM d · h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    public bool IsVertical => _vertical;

    public MainWindow(KitchenDisplayProfile profile)
    {
        _profile = profile;
        _store = new KitchenStore(profile.DatabasePath, profile.StoreId);
        InitializeComponent();
        DataContext = this;
        // Fullscreen failures are logged and shown in the status line instead of being thrown.
        _fullscreen = new NativeFullscreenController(this, error =>
        {
            _profile.RecordError("KDS fullscreen", error);
            StatusMessage("Fullscreen could not cover the display. Use the fullscreen button to retry.");
        });
        _fullscreen.Enter();
        // Drags are only allowed while the Stages view (index 1) is selected; completed drops go
        // to OnDropped.
        _drag = new TicketDragController(this, () => ViewChoice.SelectedIndex == 1, OnDropped);
        // These assignments fire the selection handlers, but _initialized is still false, so
        // nothing is written back to the profile yet.
        RouteChoice.SelectedIndex = 0;
        ViewChoice.SelectedIndex = profile.View == "Stages" ? 1 : 0;
        LayoutChoice.SelectedIndex = profile.Layout switch
        { "Horizontal" => 1, "Vertical" => 2, _ => 0 };
        _initialized = true;
        SizeChanged += (_, _) => UpdateLayoutChoice();
        // Listener start, view and first refresh wait for Loaded because UpdateLayoutChoice needs
        // ActualWidth and ActualHeight and the named controls must exist.
        Loaded += async (_, _) =>
        {
            StartListener();
            UpdateLayoutChoice();
            ApplyView();
            await RefreshAsync();
        };
        // Background priority lets input and rendering run first; every tick updates elapsed
        // times, retries networking and polls the store.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += Timer_Tick;
        _timer.Start();
        Closing += Window_Closing;
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        // Elapsed times are refreshed on every cached ticket, including those the current filter
        // hides.
        foreach (var ticket in _byId.Values) ticket.RefreshTime();
        Notify(nameof(Clock));
        // With a failed start at t=0, ticks at 2 to 14 seconds skip this and the first tick at or
        // after 15 seconds retries.
        if (_server is not { IsRunning: true } && DateTimeOffset.UtcNow >= _nextListenAttempt)
            StartListener();
        // Discovery is only retried while the server runs, since the responder advertises the
        // server's prefix.
        if (_server?.IsRunning == true && _discovery?.IsRunning != true && DateTimeOffset.UtcNow >= _nextDiscoveryAttempt)
            StartDiscovery();
        await RefreshAsync();
    }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new(name));

    private void StatusMessage(string message)
    {
        // While _serverError is set, the listener problem stays visible in front of whatever
        // message follows.
        _status = _serverError is null ? message : $"Incoming connection unavailable · {message}";
        Notify(nameof(Status));
        Notify(nameof(StatusBrush));
    }

    private void StartListener()
    {
        // Discovery and the old server are disposed before a new server is created on the
        // profile's prefix.
        _discovery?.Dispose();
        _discovery = null;
        _server?.Dispose();
        _server = null;
        _serverError = null;
        // Set before the attempt so both success and failure wait 15 seconds; the timer only
        // retries when the server is not running.
        _nextListenAttempt = DateTimeOffset.UtcNow.AddSeconds(15);
        // Tracked outside the try so a server that was constructed but failed in Start is disposed
        // in the catch, leaving _server null.
        KitchenHttpServer? created = null;
        try
        {
            var server = created = new KitchenHttpServer(_store, _profile.ListenPrefix, _profile.GetSharedKey());
            server.Start();
            _server = server;
            StatusMessage($"Listening for orders at {_profile.ListenPrefix}");
            StartDiscovery();
        }
        catch (Exception ex)
        {
            created?.Dispose();
            // Only the type name is kept for display; the full exception goes to the profile's
            // error log.
            _serverError = ex.GetType().Name;
            _profile.RecordError("KDS listener", ex);
            StatusMessage("Local board available · Incoming connection needs attention. Open Settings to check the address.");
        }
    }

    private void StartDiscovery()
    {
        _nextDiscoveryAttempt = DateTimeOffset.UtcNow.AddSeconds(15);
        _discovery?.Dispose();
        _discovery = null;
        try
        {
            // The callback yields null whenever the server is not running, so stale listener
            // details are never handed out.
            _discovery = new KitchenDiscoveryResponder(
                () => _server?.IsRunning == true
                    ? new KitchenDiscoveryInfo(_profile.ListenPrefix, _profile.StoreId, _profile.DisplayName)
                    : null,
                error => _profile.RecordError("KDS discovery", error));
        }
        catch (Exception ex)
        {
            _profile.RecordError("KDS discovery", ex);
            StatusMessage("Listening for orders · Network search needs attention.");
        }
    }

    private async Task RefreshAsync()
    {
        // A skipped call simply waits for the next tick; ExecuteAsync's failure path can also land
        // here and return at once.
        if (_closing || _refreshing) return;
        _refreshing = true;
        try
        {
            IReadOnlyList<KitchenTicketSnapshot> snapshots;
            try
            {
                // The store read runs on the thread pool, and the continuation resumes on the UI
                // thread so the dictionary and collections are touched only there.
                snapshots = await Task.Run(() => _store.ListTickets(true));
                // The window may have started closing during the await.
                if (_closing) return;

                var remote = snapshots.Select(x => x.TicketId).ToHashSet(StringComparer.Ordinal);
                // ToArray snapshots the stale keys before removal so the dictionary is not
                // modified while being enumerated.
                foreach (var id in _byId.Keys.Where(x => !remote.Contains(x)).ToArray()) _byId.Remove(id);
                foreach (var snapshot in snapshots)
                {
                    if (_byId.TryGetValue(snapshot.TicketId, out var ticket))
                    {
                        // Older snapshots are ignored, so a poll that read revision 4 before an
                        // action returned revision 5 cannot roll the ticket back.
                        if (snapshot.Revision > ticket.Snapshot.Revision) ticket.Update(snapshot);
                    }
                    else _byId.Add(snapshot.TicketId, new KitchenTicketViewModel(snapshot));
                }
                ApplyFilter();
            }
            catch (Exception ex)
            {
                _profile.RecordError("KDS board refresh", ex);
                StatusMessage("Orders could not refresh. Existing tickets remain visible; retrying automatically.");
                // On failure the cache and bound collections keep their previous contents.
                return;
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void ApplyFilter()
    {
        // Active keeps everything except Delivered, including Ready tickets; ordering by creation
        // time then id keeps equal timestamps in a stable order.
        var filtered = _byId.Values
            .Where(t => _route == "All stations" || string.Equals(t.Route, _route, StringComparison.OrdinalIgnoreCase))
            .Where(t => _filter switch
            {
                "Ready" => t.Snapshot.Stage == KitchenStage.Ready,
                "History" => t.Snapshot.Stage == KitchenStage.Delivered,
                _ => t.Snapshot.Stage != KitchenStage.Delivered
            })
            .OrderBy(t => t.Snapshot.CreatedAt)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .ToArray();
        Reconcile(Tickets, filtered);
        foreach (var stage in Stages)
            Reconcile(stage.Tickets, filtered.Where(t => t.Snapshot.Stage == stage.Stage).ToArray());
        // Ignores the filter: totals unprepared items on New and Preparing tickets of the selected
        // route, grouped case-insensitively, so unprepared "Fries" 1 and "fries" 2 give one row of
        // 3 under whichever spelling came first; quantities print up to three decimals, e.g. 1.5
        // or 2.
        var totals = _byId.Values
            .Where(t => t.Snapshot.Stage is KitchenStage.New or KitchenStage.Preparing)
            .Where(t => _route == "All stations" || string.Equals(t.Route, _route, StringComparison.OrdinalIgnoreCase))
            .SelectMany(t => t.Snapshot.Items).Where(i => !i.Prepared)
            .GroupBy(i => i.Line.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PreparationTotal(g.Key, g.Sum(x => x.Line.Quantity).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            .OrderBy(x => x.Name).ToArray();
        // Compared with the element type's Equals and rebuilt only on a difference, so an
        // unchanged summary is not cleared every poll.
        if (!Summary.SequenceEqual(totals)) { Summary.Clear(); foreach (var total in totals) Summary.Add(total); }
        EmptyState.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyHeading.Text = _filter switch { "Ready" => "Nothing waiting for pickup", "History" => "No delivered orders", _ => "No active orders" };
        EmptyDescription.Text = _filter == "History" ? "Delivered orders remain here and can be recalled." : "New orders appear here when a connected station sends them.";
        ActiveButton.Background = BrushesEx.Get(_filter == "Active" ? "#214568" : "#2A3038");
        ReadyButton.Background = BrushesEx.Get(_filter == "Ready" ? "#214568" : "#2A3038");
        HistoryButton.Background = BrushesEx.Get(_filter == "History" ? "#214568" : "#2A3038");
    }

    /// <summary>
    /// Removes unwanted items, then walks desired positions inserting or moving. Example: target
    /// [A,B,C], desired [C,A]: B is removed giving [A,C], C moves from 1 to 0 giving [C,A], and A
    /// is already at 1; existing items are never recreated.
    /// </summary>
    private static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        for (var i = target.Count - 1; i >= 0; i--) if (!desired.Contains(target[i])) target.RemoveAt(i);
        for (var i = 0; i < desired.Count; i++)
        {
            var existing = target.IndexOf(desired[i]);
            if (existing < 0) target.Insert(i, desired[i]);
            else if (existing != i) target.Move(existing, i);
        }
    }

    private async void Prepared_Click(object sender, RoutedEventArgs e)
    {
        // The item's Tag supplies both the line id and its owning ticket; the click flips the
        // prepared state.
        if (sender is FrameworkElement { Tag: KitchenItemViewModel item })
            await ExecuteAsync(item.Ticket, KitchenActionKind.SetItemPrepared, item.Id, !item.Prepared);
    }

    private async void TicketAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: KitchenTicketViewModel ticket })
        {
            // Ready tickets are delivered, Delivered ones recalled, and New or Preparing ones
            // marked ready.
            var kind = ticket.Snapshot.Stage switch
            {
                KitchenStage.Ready => KitchenActionKind.Deliver,
                KitchenStage.Delivered => KitchenActionKind.Recall,
                _ => KitchenActionKind.Ready
            };
            await ExecuteAsync(ticket, kind);
        }
    }

    private async Task ExecuteAsync(KitchenTicketViewModel ticket, KitchenActionKind kind, string? lineId = null, bool prepared = true)
    {
        // Available works as a per-ticket guard against double submission while an action is
        // pending; the finally block always restores it, even after the early closing return.
        if (!ticket.Available || _closing) return;
        ticket.Available = false;
        // Carries the revision the display last saw and a fresh hyphen-free GUID, which also tags
        // any logged error.
        var action = new KitchenAction(Guid.NewGuid().ToString("N"), ticket.Id, ticket.Snapshot.Revision, _profile.DisplayName, kind, lineId, prepared);
        try
        {
            var result = await Task.Run(() => _store.Apply(action));
            if (_closing) return;
            // Applied without a revision check, since this is the store's own result for the
            // action.
            ticket.Update(result.Ticket);
            // A recalled ticket leaves History, so switching to Active keeps it in view.
            if (kind == KitchenActionKind.Recall) _filter = "Active";
            ApplyFilter();
            StatusMessage(kind switch
            {
                KitchenActionKind.Deliver => "Order delivered · Available in History for recall.",
                KitchenActionKind.Recall => "Order recalled · Previous preparation and delivery history is retained.",
                KitchenActionKind.Ready => "Order ready for pickup.",
                KitchenActionKind.Start => "Preparation started.",
                _ => prepared ? "Item marked prepared." : "Item returned to preparation."
            });
        }
        catch (Exception ex)
        {
            _profile.RecordError("KDS action " + action.ActionId, ex);
            StatusMessage("This order changed or the action could not be confirmed. Refreshing its saved status.");
            // Re-reads the store to show the saved state; returns immediately if a refresh is
            // already running.
            await RefreshAsync();
        }
        finally
        {
            ticket.Available = true;
        }
    }

    private async void OnDropped(KitchenTicketViewModel ticket, KitchenStage stage)
    {
        if (ticket.Snapshot.Stage == stage) return;
        // Dragging into Not started is refused with a hint instead of an action.
        if (stage == KitchenStage.New)
        {
            StatusMessage("New orders start here. Move an order to Preparing or Ready for pickup.");
            return;
        }
        // Dropping on Preparing reopens an order that is Ready or Delivered and otherwise starts
        // preparation; any other lane except Not started marks it ready.
        var kind = stage == KitchenStage.Preparing
            ? ticket.Snapshot.Stage is KitchenStage.Ready or KitchenStage.Delivered
                ? KitchenActionKind.Recall
                : KitchenActionKind.Start
            : KitchenActionKind.Ready;
        await ExecuteAsync(ticket, kind);
    }

    private void DragHandle_Loaded(object sender, RoutedEventArgs e)
    {
        // Each drag handle registers with its ticket as it loads; lanes register in Lane_Loaded.
        if (sender is FrameworkElement { Tag: KitchenTicketViewModel ticket } element)
            _drag.Attach(element, ticket);
    }
    private void Lane_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Border { Tag: StageViewModel stage } lane)
            _drag.AddLane(lane, stage.Stage);
    }
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string filter })
        {
            _filter = filter;
            ApplyFilter();
            // ApplyView follows because History forces the ticket board.
            ApplyView();
        }
    }
    private void Route_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        // The selected item's text must match ticket routes case-insensitively; no selection falls
        // back to all stations.
        _route = (RouteChoice.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All stations";
        ApplyFilter();
    }
    private void View_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        _profile.View = ViewChoice.SelectedIndex == 1 ? "Stages" : "Tickets";
        SavePreferences();
        ApplyView();
    }
    private void ApplyView()
    {
        // History always uses the ticket board, since no lane shows Delivered tickets.
        var showStages = ViewChoice.SelectedIndex == 1 && _filter != "History";
        StageBoard.Visibility = showStages ? Visibility.Visible : Visibility.Collapsed;
        TicketBoard.Visibility = showStages ? Visibility.Collapsed : Visibility.Visible;
    }
    private void Layout_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        _profile.Layout = LayoutChoice.SelectedIndex switch { 1 => "Horizontal", 2 => "Vertical", _ => "Auto" };
        SavePreferences();
        UpdateLayoutChoice();
    }

    private void UpdateLayoutChoice()
    {
        // Auto picks vertical when the window is taller than wide, e.g. 1080 by 1920; IsVertical
        // is notified only on a change.
        var value = _profile.Layout == "Vertical" || (_profile.Layout == "Auto" && ActualHeight > ActualWidth);
        if (_vertical != value)
        {
            _vertical = value;
            Notify(nameof(IsVertical));
        }
        // Below 860 pixels the summary is hidden on every layout update; this never shows it
        // again.
        if (ActualWidth < 860) SummaryPanel.Visibility = Visibility.Collapsed;
    }

    private void SavePreferences()
    {
        try { _profile.Save(); }
        catch (Exception ex)
        {
            // The chosen value stays on the profile object for this session even though it was not
            // written.
            _profile.RecordError("KDS preferences", ex);
            StatusMessage("Display preferences could not be saved.");
        }
    }
    private void Summary_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the summary; a narrow window overlays it across both columns at automatic width,
        // a wider one places it in column 1 at 300 pixels.
        SummaryPanel.Visibility = SummaryPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        var narrow = ActualWidth < 860;
        Grid.SetColumn(SummaryPanel, narrow ? 0 : 1);
        Grid.SetColumnSpan(SummaryPanel, narrow ? 2 : 1);
        Panel.SetZIndex(SummaryPanel, 2);
        SummaryPanel.Width = narrow ? double.NaN : 300;
        SummaryPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        SummaryPanel.Margin = narrow ? new Thickness(0) : new Thickness(13, 0, 0, 0);
    }
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(_profile) { Owner = this };
        var result = dialog.ShowDialog();
        // A close request is honored whatever result the dialog returned.
        if (dialog.CloseDisplayRequested) { Close(); return; }
        if (result != true) return;
        Notify(nameof(DisplayName));
        // The listener restarts to pick up changed address or key; resetting the layout index then
        // runs Layout_Changed, which saves again if the index changed.
        StartListener();
        UpdateLayoutChoice();
        LayoutChoice.SelectedIndex = _profile.Layout switch { "Horizontal" => 1, "Vertical" => 2, _ => 0 };
    }
    private void Fullscreen_Click(object sender, RoutedEventArgs e) => _fullscreen.Toggle();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set first so awaits still pending in RefreshAsync and ExecuteAsync return without
        // touching the window; the timer is stopped and unhooked before the controllers are
        // disposed.
        _closing = true;
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        _drag.Dispose();
        _discovery?.Dispose();
        _server?.Dispose();
        _fullscreen.Dispose();
    }
}
