/*
 * Shows the synchronization state of one installation in a borderless window. The constructor
 * loads the saved connection once, and the whole view is then rebuilt on load, every three
 * seconds, on each keystroke in the find box and on each page change. Each rebuild reads JSON
 * status and snapshot files from disk, filters computers and events by the find text, and shows
 * ten of each per page. Worker memory and thread counts are read on a pool thread. `_ended` stops
 * updates after closing, and `_readingMetrics` keeps a second metrics read from starting while one
 * is pending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Sync;

namespace OblaRo.Wpf;

internal sealed partial class LoginSynchronizationDialog : Window
{
    private readonly OriginalLoginConnection _connection;
    private readonly TextBlock _title = Ui.Text("Synchronization", 26, true, "Ink");
    private readonly TextBlock _summary = Ui.Text("Reading synchronization status…", 17, true, "Ink");
    private readonly TextBlock _counts = Ui.Text("", 14, false, "Accent");
    private readonly TextBlock _performance = Ui.Text("Reading local worker resources…", 14, false, "Ink");
    private readonly TextBox _find = new()
    {
        FontSize = 16,
        Height = 44,
        Padding = new Thickness(12, 7, 12, 7)
    };
    private readonly StackPanel _clients = new();
    private readonly StackPanel _events = new();
    private readonly TextBlock _paging = Ui.Text("", 14, false, "Accent");
    private readonly Button _previous;
    private readonly Button _next;
    /// <summary>
    /// Each tick calls Refresh. The timer starts on Loaded and stops when the window closes.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Set only by LoadConfiguration. When either stays null there is no usable saved connection,
    /// and no status file is read.
    /// </summary>
    private SyncBootstrap? _bootstrap;
    private string? _role;
    /// <summary>
    /// Zero-based page index. Refresh clamps it into range before use, so Previous and Next may
    /// push it out of range for a moment.
    /// </summary>
    private int _page;
    /// <summary>
    /// Once true, Refresh and ReadMetrics do nothing, so late timer ticks or pending metrics reads
    /// cannot touch a closed window.
    /// </summary>
    private bool _ended;
    /// <summary>
    /// Guards ReadMetrics against overlap. Ticks can come faster than a slow process lookup
    /// finishes.
    /// </summary>
    private bool _readingMetrics;
    /// <summary>
    /// True when the configuration runs a socket server, the status is "OFFLINE", or an active
    /// marker exists for the installation path. Any exception, including one from reading the
    /// configuration, gives false.
    /// </summary>
    internal static bool IsAvailable(MsiInstallation source)
    {
        try
        {
            return source.Configuration.SocketServer ||
                   source.Configuration.Status == "OFFLINE" ||
                   System.IO.File.Exists(ActivePath(source.FilePath));
        }
        catch
        {
            return false;
        }
    }

    internal LoginSynchronizationDialog(Window owner, OriginalLoginConnection connection)
    {
        _connection = connection;
        Owner = owner;
        Title = "Synchronization";
        Width = 1120;
        Height = 800;
        MinWidth = 820;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;
        FontFamily = Ui.OriginalFont;
        SetResourceReference(BackgroundProperty, "Background");
        // This must run before the title is set below, because the title depends on `_role`.
        LoadConfiguration();
        var root = Ui.Grid("Auto,Auto,Auto,*,Auto,54", "*", 0, 9);
        root.Margin = new Thickness(20);
        _title.Text = "Synchronization · " + (_role == "ssocket" ? "SSocket server" : _role == "sclient" ? "SClient" : "Status");
        Ui.Put(root, _title, 0, 0);
        Ui.Put(root, _summary, 1, 0);
        Ui.Put(root, _counts, 2, 0);
        _find.Text = "";
        _find.SetResourceReference(BackgroundProperty, "Panel");
        _find.SetResourceReference(ForegroundProperty, "Ink");
        _find.SetResourceReference(BorderBrushProperty, "Edge");
        _find.ToolTip = "Find computer, station, table or field…";
        // A new filter restarts from the first page, so the user is not left on a page past the
        // end of the shorter result.
        _find.TextChanged += (_, _) =>
        {
            _page = 0;
            Refresh();
        };
        var content = new StackPanel();
        content.Children.Add(Section("LOCAL WORKER RESOURCES · UPDATED EVERY 3 SECONDS"));
        content.Children.Add(_performance);
        content.Children.Add(Section("COMPUTERS"));
        content.Children.Add(_clients);
        content.Children.Add(Section("EVENTS · XML / TABLE / FIELD"));
        content.Children.Add(_events);
        var center = Ui.Grid("Auto,*", "*");
        Ui.Put(center, _find, 0, 0);
        Ui.Put(center, new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            PanningMode = PanningMode.VerticalOnly
        }, 1, 0);
        Ui.Put(root, center, 3, 0);
        var paging = Ui.Grid("46", "120,*,120", 8);
        // The paging buttons only move the index. Refresh clamps it and enables or disables both
        // buttons for the new page.
        _previous = Ui.Button("Previous", () =>
        {
            _page--;
            Refresh();
        }, "slate", null, 15);
        _next = Ui.Button("Next", () =>
        {
            _page++;
            Refresh();
        }, "slate", null, 15);
        _paging.TextAlignment = TextAlignment.Center;
        _paging.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(paging, _previous, 0, 0);
        Ui.Put(paging, _paging, 0, 1);
        Ui.Put(paging, _next, 0, 2);
        Ui.Put(root, paging, 4, 0);
        var actions = Ui.Grid("54", "*,170", 9);
        var refresh = Ui.Button("Refresh", Refresh, "slate", "refresh", 16);
        Ui.HorizontalButton(refresh);
        var close = Ui.Button("Close", CloseDialog, "red");
        Ui.Put(actions, refresh, 0, 0);
        Ui.Put(actions, close, 0, 1);
        Ui.Put(root, actions, 5, 0);
        var border = Ui.Card(root, 14);
        border.Margin = new Thickness(8);
        border.SetResourceReference(BorderBrushProperty, "Accent");
        Content = border;
        _timer.Tick += (_, _) => Refresh();
        // The first refresh waits for Loaded, so the view fills in only once the window is shown.
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        // This also covers closing that does not go through CloseDialog, so the timer is always
        // stopped.
        Closed += (_, _) => { _ended = true; _timer.Stop(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseDialog();
                e.Handled = true;
            }
        };
    }

    private static TextBlock Section(string value)
    {
        var element = Ui.Text(value, 14, true, "Accent");
        element.Margin = new Thickness(0, 12, 0, 6);
        return element;
    }

    /// <summary>
    /// Reads the installation's saved synchronization connection from its active marker; the
    /// worker role is SSocket when the saved closeout configuration names a server, else SClient.
    /// A missing, oversized or unreadable marker leaves the dialog without a connection.
    /// </summary>
    private void LoadConfiguration()
    {
        // Cleared first so that any early return or caught exception leaves the dialog
        // unconfigured.
        _bootstrap = null;
        _role = null;
        try
        {
            var activePath = ActivePath(_connection.Source.FilePath);
            // The marker must be between 1 and 1024 bytes. An empty or larger file is ignored
            // without being read.
            if (!File.Exists(activePath) || new FileInfo(activePath).Length is <= 0 or > 1024) return;
            var bootstrap = SyncBootstrap.LoadProtected(File.ReadAllText(activePath).Trim());
            // A marker whose fingerprint differs from the current installation is ignored.
            if (bootstrap.Fingerprint != _connection.Source.Fingerprint) return;
            _bootstrap = bootstrap;
            _role = bootstrap.ReadCloseoutConfiguration()?.Server is not null ? "ssocket" : "sclient";
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
            or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>
    /// The marker name is the uppercase hex SHA-256 of the full, upper-cased path, so relative or
    /// differently cased spellings of one path map to the same file.
    /// </summary>
    private static string ActivePath(string msiPath)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(msiPath).ToUpperInvariant())));
        return Path.Combine(SyncBootstrap.StateRoot, hash + ".active");
    }

    private void Refresh()
    {
        if (_ended)
            return;
        // Not awaited. The metrics update completes on its own and may finish after this refresh.
        _ = ReadMetrics();
        var status = _bootstrap is null || _role is null ? null : Read<SyncProcessStatus>(_bootstrap.StatusPath(_role));
        var now = DateTimeOffset.UtcNow;
        // Example: Table "Orders", Completed 40, Total 100 gives " · Orders · 40/100 records".
        // With Total 0 it gives " · Orders · 40 records".
        var table = status is null || string.IsNullOrWhiteSpace(status.Table)
            ? ""
            : " · " + status.Table + (status.Total > 0 ? " · " + status.Completed + "/" + status.Total + " records" : " · " + status.Completed + " records");
        _summary.Text = status is null
            ? _bootstrap is null ? "Synchronization is not configured for this installation." : "Waiting for synchronization status…"
            : status.State + " · Sequence " + status.Sequence + table + Environment.NewLine + OblaRo.App.UserFacingMessages.Text(status.Message);
        // Only the SSocket server role has a client snapshot. For SClient this stays null, and the
        // worker events below are used instead.
        var snapshot = _bootstrap is null || _role != "ssocket"
            ? null
            : Read<SyncAdminSnapshot>(Path.Combine(_bootstrap.WorkingDirectory, "ssocket-clients.json"));
        var filter = _find.Text.Trim();
        // An empty filter matches everything. Otherwise it is a case-insensitive substring test on
        // the joined fields.
        bool Matches(string value) => filter.Length == 0 || value.Contains(filter, StringComparison.OrdinalIgnoreCase);
        var known = snapshot?.Clients ?? [];
        // Configured stations with no reporting client get a placeholder entry whose LastContact
        // is MinValue. AddClient then shows its "No SClient report" state and "Never" as the last
        // contact.
        var placeholders = (snapshot?.ConfiguredStations ?? [])
            .Where(id => !known.Any(x => x.Station == id))
            .Select(id => new SyncConnectedClient("station-" + id, "Configured station", "", id, "No SClient report", 0, 0, "", "", "No SClient request recorded. Direct ONLINE stations do not run SClient.", 0, 0, DateTimeOffset.MinValue, 0, false));
        var clients = known.Concat(placeholders)
            .Where(x => Matches(x.Computer + " " + x.Address + " " + x.Station + " " + x.Table + " " + x.Field))
            .ToArray();
        var events = (snapshot?.Events ?? [])
            .Where(x => Matches(x.Computer + " " + x.Address + " " + x.Station + " " + x.Table + " " + x.Field + " " + x.Message))
            .ToArray();
        // Open sockets count only when the snapshot was written within the last 7 seconds. An
        // older snapshot is treated as having none.
        var active = snapshot is not null && now - snapshot.UpdatedAt < TimeSpan.FromSeconds(7) ? snapshot.ActiveConnections : Array.Empty<SyncActiveConnection>();
        // The header counts use every client in the snapshot, unfiltered. "Reporting" means
        // contact within 20 seconds, and "connected now" counts distinct non-empty client ids
        // among the open sockets.
        _counts.Text = snapshot is null
            ? status is null ? "Station " + _connection.Station.ToString("00") + " · " + _connection.Source.Configuration.Status : "Station " + _connection.Station.ToString("00") + " · Last update " + status.UpdatedAt.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss") + table
            : snapshot.Clients.Count + " known · " + snapshot.Clients.Count(x => now - x.LastContact < TimeSpan.FromSeconds(20)) + " reporting · " + active.Select(x => x.ClientId).Where(x => x != "").Distinct().Count() + " connected now · " + active.Count + " open sockets · Sequence " + snapshot.ServerSequence;
        var workerEvents = _bootstrap is not null && snapshot is null
            ? SyncWorkerEvents.Read(Path.Combine(_bootstrap.WorkingDirectory, "sclient-events.json")).Where(x => Matches(x.Channel + " " + x.State + " " + x.Message)).ToArray()
            : Array.Empty<SyncWorkerEvent>();
        // The page count comes from the longest of the three lists, rounded up, with a minimum of
        // 1. Example: 23 clients and 5 events give (23 + 9) / 10 = 3 pages.
        var maxPage = Math.Max(1, (Math.Max(clients.Length, Math.Max(events.Length, workerEvents.Length)) + 9) / 10);
        // Keeps the index valid when the lists shrink between refreshes or after filtering.
        _page = Math.Clamp(_page, 0, maxPage - 1);
        _clients.Children.Clear();
        _events.Children.Clear();
        // One page index applies to each list on its own. A shorter list shows nothing on later
        // pages.
        foreach (var client in clients.Skip(_page * 10).Take(10))
            AddClient(client, now);
        if (clients.Length == 0)
            _clients.Children.Add(Ui.Text(snapshot is null ? "This station reports its progress to the configured server." : "No client requests recorded yet.", 15, false, "Muted"));
        foreach (var item in events.Skip(_page * 10).Take(10))
            AddEvent(item.At, item.Computer + " · " + item.State + " · Queue " + item.QueueId, item.Table + (item.Field.Length > 0 ? "." + item.Field : "") + "  " + OblaRo.App.UserFacingMessages.Text(item.Message));
        foreach (var item in workerEvents.Skip(_page * 10).Take(10))
            AddEvent(item.At, item.Channel + " · " + item.State, OblaRo.App.UserFacingMessages.Text(item.Message));
        // When no event shows on this page, the status message takes the place of the events list.
        if (_events.Children.Count == 0)
            _events.Children.Add(Ui.Text(OblaRo.App.UserFacingMessages.Text(status?.Message ?? "No events recorded."), 15, false, "Muted"));
        _paging.Text = "Page " + (_page + 1) + " of " + maxPage + " · 10 per page";
        _previous.IsEnabled = _page > 0;
        _next.IsEnabled = _page + 1 < maxPage;
    }

    private void AddClient(SyncConnectedClient client, DateTimeOffset now)
    {
        var activeNow = now - client.LastContact < TimeSpan.FromSeconds(20);
        // A client never contacted shows its own State. Otherwise State shows only within 20
        // seconds of the last contact, and "No communication" after that.
        var connection = client.LastContact == DateTimeOffset.MinValue ? client.State : activeNow ? client.State : "No communication";
        var stack = new StackPanel { Margin = new Thickness(10, 7, 10, 7) };
        var title = Ui.Text(client.Computer + " · " + client.Address + " · Station " + client.Station + " · " + connection, 16, true, activeNow ? "Button.green.Edge" : "Button.red.Edge");
        stack.Children.Add(title);
        stack.Children.Add(Ui.Text("Applied " + client.AppliedSequence + " · Queue " + client.QueueId + " · " + client.Table + (client.Field.Length > 0 ? "." + client.Field : "") + " · Last contact " + (client.LastContact == DateTimeOffset.MinValue ? "Never" : client.LastContact.ToLocalTime().ToString("HH:mm:ss")), 14, false, "Ink"));
        stack.Children.Add(Ui.Text(OblaRo.App.UserFacingMessages.Text(client.Message) + (client.Total > 0 ? " · " + client.Completed + "/" + client.Total : ""), 14, false, "Muted"));
        var border = Ui.Card(stack, 6);
        border.Margin = new Thickness(0, 0, 0, 5);
        _clients.Children.Add(border);
    }

    private void AddEvent(DateTimeOffset at, string heading, string detail)
    {
        var stack = new StackPanel { Margin = new Thickness(8) };
        stack.Children.Add(Ui.Text(at.ToLocalTime().ToString("MM/dd HH:mm:ss") + " · " + heading, 14, true, "Ink"));
        stack.Children.Add(Ui.Text(detail, 14, false, "Muted"));
        var border = Ui.Card(stack, 5);
        border.Margin = new Thickness(0, 0, 0, 5);
        _events.Children.Add(border);
    }

    private async Task ReadMetrics()
    {
        if (_readingMetrics || _ended)
            return;
        _readingMetrics = true;
        try
        {
            // Reads the status file again on its own, apart from Refresh, to get the worker's
            // process id.
            var status = _bootstrap is null || _role is null ? null : Read<SyncProcessStatus>(_bootstrap.StatusPath(_role));
            // The process lookup runs on a pool thread. Only the text assignment after the await
            // touches the UI.
            var text = await Task.Run(() =>
            {
                if (status?.ProcessId is not { } processId || processId <= 0)
                    return "Worker process is not reporting resource information.";
                try
                {
                    using var process = Process.GetProcessById(processId);
                    // RAM is the working set in MiB. Example: 52,428,800 bytes shows as 50.0 MB.
                    return $"{_role} · PID {process.Id} · CPU status available · RAM {process.WorkingSet64 / 1024.0 / 1024.0:0.0} MB · {process.Threads.Count} threads";
                }
                catch
                {
                    return "Worker resource information is temporarily unavailable.";
                }
            });
            // The window may have closed during the await.
            if (!_ended)
                _performance.Text = text;
        }
        finally
        {
            // Runs in finally so that a failed read cannot block every later metrics update.
            _readingMetrics = false;
        }
    }

    /// <summary>
    /// Returns default for a missing file, a file over 4 MiB, or an I/O, access or JSON error.
    /// Other exceptions propagate.
    /// </summary>
    private static T? Read<T>(string path)
    {
        try
        {
            return File.Exists(path) && new FileInfo(path).Length <= 4 * 1024 * 1024
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                : default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return default;
        }
    }

    private void CloseDialog()
    {
        // Both are set before Close so that a queued tick or metrics result sees `_ended` and
        // makes no change.
        _ended = true;
        _timer.Stop();
        Close();
    }
}
