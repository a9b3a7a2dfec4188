/*
 * Reports on and controls the station's synchronization worker processes, and provides the pairing
 * dialog that drives them. SyncProcessManager keeps the active connection in a static field.
 * ConfigureAsync and ReadSavedHealthAsync set it, and most other members return early or throw
 * while it is null. Connections are saved through WindowsCredentialFile, and their key is written
 * to the active file. Workers start as hidden processes given that key, and each reports through a
 * JSON status file that is checked against the real process before it is believed.
 * SyncProcessMetrics and SyncQueueSetupDialog both read SyncProcessManager.Current, so they see
 * whatever connection was last marked active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Sync;

namespace OblaRo.App;

/// <summary>
/// Builds a text report with one row per worker that has a status file. CPU usage is measured
/// against the sample kept from the previous call, so a worker's first row says "measuring".
/// </summary>
internal sealed class SyncProcessMetrics {
    /// <summary>
    /// Keyed by process id, this holds the processor time and Stopwatch timestamp from the last
    /// Read. Entries for processes not found on a later Read are removed.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan Cpu, long Timestamp)> samples = new();

    public string Read() {
        var bootstrap = SyncProcessManager.Current;
        if (bootstrap is null) return "No verified local synchronization connection.";
        var rows = new List<string>();
        var alive = new HashSet<int>();
        // Only these two roles are checked. A role without a status file adds no row at all.
        foreach (var name in new[] { "sclient", "ssocket" }) {
            var executable = Path.Combine(AppContext.BaseDirectory, "Sync", name, $"{name}.exe");
            var statusPath = bootstrap.StatusPath(name);
            if (!File.Exists(statusPath)) continue;
            try {
                var status = JsonSerializer.Deserialize<SyncProcessStatus>(File.ReadAllText(statusPath));
                if (status is null || status.ProcessId <= 0) { rows.Add($"{name} · Not running"); continue; }
                using var process = Process.GetProcessById(status.ProcessId);
                // The process id in the status file may now belong to another program, so the
                // process is only accepted when its main module is this role's executable,
                // compared case-insensitively.
                if (!string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) {
                    rows.Add($"{name} · Not running");
                    continue;
                }
                process.Refresh();
                alive.Add(process.Id);
                var now = Stopwatch.GetTimestamp();
                var cpu = process.TotalProcessorTime;
                // Processor seconds used since the last sample are divided by wall seconds and by
                // the processor count. For example, 0.5 s of CPU over 2 s on 4 processors gives
                // 0.5 / 2 / 4 × 100 = 6.25%. The 0.001 s floor avoids division by zero on rapid
                // calls, and the clamp keeps the result within 0–100.
                double? percent = samples.TryGetValue(process.Id, out var previous)
                    ? Math.Clamp((cpu - previous.Cpu).TotalSeconds
                        / Math.Max(0.001, Stopwatch.GetElapsedTime(previous.Timestamp, now).TotalSeconds)
                        / Environment.ProcessorCount * 100d, 0d, 100d)
                    : null;
                // The new sample replaces the old one, so each percentage covers only the interval
                // since the previous Read.
                samples[process.Id] = (cpu, now);
                // Total hours are printed before the minutes and seconds, so 27 hours 5 minutes
                // shows as 27:05:09 instead of wrapping at a day.
                var elapsed = DateTime.Now - process.StartTime;
                rows.Add(
                    $"{name} · PID {process.Id} · CPU {(percent is null ? "measuring" : percent.Value.ToString("0.0") + "%")} "
                    + $"· RAM {process.WorkingSet64 / 1024.0 / 1024.0:0.0} MB · Private {process.PrivateMemorySize64 / 1024.0 / 1024.0:0.0} MB "
                    + $"· {process.Threads.Count} threads · Active {(int)elapsed.TotalHours}{elapsed:\\:mm\\:ss}");
            } catch (Exception exception) when (exception is IOException or ArgumentException
                                               or InvalidOperationException or Win32Exception
                                               or JsonException) {
                // Any listed failure, such as the process exiting between calls, MainModule access
                // being denied, or malformed JSON, yields this row instead of aborting the whole
                // report.
                rows.Add($"{name} · Not running / status unavailable");
            }
        }
        // Samples of processes not seen in this pass are dropped, so a later process reusing the
        // id starts with "measuring" again.
        foreach (var id in samples.Keys.Where(id => !alive.Contains(id)).ToArray())
            samples.Remove(id);
        // This message appears only when neither status file exists.
        return rows.Count == 0 ? "Workers have not started on this computer." : string.Join("\n", rows);
    }
}

/// <summary>
/// Modal dialog that loads the active pairing and offers server-side buttons (prepare, authorize,
/// verify) or station-side buttons (export request, import approval), plus reconnect, refresh and
/// startup buttons. Every action goes through Run, so only one runs at a time and failures are
/// shown and recorded.
/// </summary>
internal sealed class SyncQueueSetupDialog : PosModalView {
    private readonly Microsoft.Maui.Controls.Label information;
    private readonly Microsoft.Maui.Controls.Label status;
    private readonly Microsoft.Maui.Controls.Entry host;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout actions;
    /// <summary>
    /// Cancelled and disposed when the dialog closes. Every operation's token is this one or is
    /// linked to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// When set, Refresh rejects a pairing whose station differs.
    /// </summary>
    private readonly int? expectedStation;
    /// <summary>
    /// When set, Refresh rejects a pairing whose resolved target id differs.
    /// </summary>
    private readonly string? expectedTarget;
    /// <summary>
    /// When set, Refresh rejects a pairing whose POS queue file is not this path.
    /// </summary>
    private readonly string? expectedJournal;
    /// <summary>
    /// Stays null until a Refresh succeeds. The action buttons exist only after that, so the
    /// handlers dereference it with !.
    /// </summary>
    private SyncPairingSession? session;
    /// <summary>
    /// True while an action runs. Run ignores new requests and the Close button does nothing until
    /// it clears.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set on close so that operations finishing later leave the UI alone.
    /// </summary>
    private bool ended;

    internal SyncQueueSetupDialog(
        int? station = null,
        string? target = null,
        string? journal = null) {
        expectedStation = station;
        expectedTarget = target;
        expectedJournal = journal;
        information = PosTheme.Text("Reading the verified connection…", 16, "#C4D7E8");
        status = PosTheme.Text("", 16, "#FFD28A");
        host = new Microsoft.Maui.Controls.Entry {
            Placeholder = "Server name or IP address", FontSize = 19, MaxLength = 253
        };
        actions = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 9 };
        // The grid has three rows: an auto-sized title, the scrolling content taking the remaining
        // height, and an auto-sized Close button.
        var panel = new Microsoft.Maui.Controls.Grid {
            Padding = 22, RowSpacing = 12,
            RowDefinitions = {
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Star),
                new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto)
            }
        };
        panel.Add(PosTheme.Text("Pair SSocket / SClient", 25, "#FFFFFF", true));
        var content = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 12 };
        content.Add(information);
        content.Add(PosTheme.Text("SSOCKET SERVER ADDRESS", 14, "#A8C6DB"));
        content.Add(PosTheme.Panel(host, 18, "#102238"));
        content.Add(actions);
        content.Add(status);
        content.Add(PosTheme.Text("Approve once on the server. Automatic reconnection preserves the approved identity and queued operations. Missing ordinary fields are reported in history and do not hold the queue; connection failures stay queued.", 14, "#A8C6DB"));
        panel.Add(new Microsoft.Maui.Controls.ScrollView { Content = content }, 0, 1);
        // Close is ignored while an action runs, so the dialog cannot be dismissed in the middle
        // of a pairing step.
        panel.Add(new PosButton("Close", "red", fontSize: 18, clicked: () => { if (!busy) DismissAsync(); }), 0, 2);
        SetCard(panel, 840, 730);
    }

    /// <summary>
    /// Refresh runs through Run so the first load gets the same busy guard and error display as the
    /// buttons.
    /// </summary>
    protected override void OnOpened() { _ = Run(Refresh); }
    /// <summary>
    /// ended is set before the token is cancelled, so Run's finally block does not re-enable
    /// controls on a closed dialog.
    /// </summary>
    protected override void OnClosed() { ended = true; lifetime.Cancel(); lifetime.Dispose(); }

    /// <summary>
    /// Loads the pairing session, checks it against the expected station, target and journal, and
    /// then rebuilds the button list for the server or station role.
    /// </summary>
    private async Task Refresh() {
        // A 25 s limit that also ends when the dialog closes.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        var value = await Task.Run(() => SyncProcessManager.ReadPairingSessionAsync(timeout.Token), timeout.Token);
        // && binds tighter than ||, so each expected value is checked only when it was given. The
        // target id comes from resolving the bootstrap, and journal paths are compared as full
        // paths, case-insensitively. A mismatch throws, and Run shows the message.
        if (expectedStation is { } expected && value.Station != expected ||
            expectedTarget is not null &&
            SyncDatabasePathCase.TargetId((await value.Bootstrap.ResolveAsync(timeout.Token)).Targets) != expectedTarget ||
            (expectedJournal is not null &&
             !Path.GetFullPath(value.Bootstrap.SaleStorePath).Equals(
                 Path.GetFullPath(expectedJournal), StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidOperationException("The saved pairing does not match this Kiosk station and journal. Existing data was preserved.");
        }
        // The dialog may have closed while the session was loading.
        if (ended) return;
        session = value;
        information.Text = value.Information;
        host.Text = value.Host;
        // Buttons are rebuilt on every refresh, so the set follows the current value of IsServer.
        actions.Clear();
        if (value.IsServer) {
            Add("Prepare server and local queue", PrepareServer);
            Add("Authorize station request", Approve);
            Add("Verify server tables", VerifyTables);
        }
        else {
            Add("Export station request", ExportRequest);
            Add("Import server approval", ImportApproval);
        }
        Add("Pair / Reconnect", async () => {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            // The reconnect runs on the thread pool under its own 25 s limit, and its pairing
            // summary becomes the status text.
            status.Text = await Task.Run(() => SyncProcessManager.ReconnectPairingAsync(timeout.Token), timeout.Token);
        });
        Add("Refresh", Refresh);
        // The current registry setting is read first and the prompt offers the opposite. Choosing
        // Back leaves the setting unchanged.
        Add("Windows startup", async () => {
            var enabled = SyncProcessManager.StartsWithWindows();
            if (!await Confirm("Synchronization startup", $"Current setting: {(enabled ? "Enabled" : "Disabled")}. Automatic startup reconnects the approved station when this Windows user signs in.", enabled ? "Disable startup" : "Enable startup")) return;
            SyncProcessManager.StartWithWindows(!enabled);
            status.Text = $"Windows startup {(enabled ? "disabled" : "enabled")}.";
        });
    }

    /// <summary>
    /// Each button starts its action through Run and does not await it, so the click handler
    /// returns at once.
    /// </summary>
    private void Add(string caption, Func<Task> action) => actions.Add(new PosButton(caption, "blue", fontSize: 17,
        clicked: () => { _ = Run(action); }));

    /// <summary>
    /// Disables the buttons and host entry while the action runs. On success it refreshes the
    /// information text from the session. On failure it shows the message and whether the session
    /// recorded it.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (busy || ended) return;
        busy = true;
        actions.IsEnabled = host.IsEnabled = false;
        try {
            await action();
            if (!ended && session is not null) information.Text = session.Information;
        } catch (Exception error) {
            // When no session has loaded yet, such as after a failed first Refresh, nothing is
            // recorded and the "could not be written" line is shown.
            var recorded = session is not null && await Task.Run(() => session.RecordInterfaceFailure(error));
            if (!ended) status.Text = UserFacingMessages.Text(error.Message) + "\n" + (recorded
                ? "Recorded in History / Debug."
                : "Diagnostic history could not be written for this request.");
        } finally {
            busy = false;
            if (!ended) actions.IsEnabled = host.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true only when the accept choice was picked and the dialog is still open. Back, or
    /// closing the dialog, gives false.
    /// </summary>
    private async Task<bool> Confirm(string title, string details, string accept) {
        var dialog = new PosChoiceDialog(title, details, new[] { accept, "Back" }, "Back", false, false);
        await ShowChildDialogAsync(dialog);
        return !ended && await dialog.Answer == accept;
    }

    /// <summary>
    /// Asks for confirmation, then shows the result text from the session's server preparation.
    /// </summary>
    private async Task PrepareServer() {
        if (!await Confirm("Prepare synchronization server", "Enable the server's local queue and add missing acknowledgement infrastructure only? Existing business tables, identities, keys, queues and numbering are preserved.", "Prepare server")) return;
        status.Text = await session!.PrepareServerAsync(lifetime.Token);
    }
    private async Task ExportRequest() {
        // Request export needs no confirmation.
        var request = await session!.ExportRequestAsync(lifetime.Token);
        // The station number is padded to two digits, so station 3 gives
        // "station-03-request-<guid>.json".
        var path = Export(request, $"station-{request.Station:00}-request");
        status.Text = "Send this public request to SSocket for approval within 24 hours. Re-exporting keeps the same live request.\n" + path;
    }
    private async Task Approve() {
        // A cancelled picker returns null and the action ends silently.
        var request = await Import<SyncCloseoutPairingRequest>("Select station request");
        if (request is null) return;
        // Validation uses the current UTC time and runs before the confirmation prompt and before
        // ApproveAsync.
        SyncCloseoutPairing.Validate(request, DateTimeOffset.UtcNow);
        // The server address is whatever the host entry holds, trimmed, or empty if the entry has
        // no text.
        var address = host.Text?.Trim() ?? "";
        if (!await Confirm($"Authorize station {request.Station:00}", "Confirm this station belongs to this store.\nClient: " + request.ClientId + "\nDatabase: " + request.TargetId + "\nServer address: " + address, "Authorize station")) return;
        var approval = await session!.ApproveAsync(request, address, lifetime.Token);
        status.Text = "Station approved. Import this encrypted approval on the requesting station.\n" + Export(approval, $"station-{request.Station:00}-approval");
    }
    private async Task ImportApproval() {
        var approval = await Import<SyncCloseoutPairingApproval>("Select server approval");
        if (approval is null) return;
        // The approval is previewed first so the host, port, server database and certificate hash
        // can be confirmed before ImportApprovalAsync commits it.
        var settings = session!.PreviewApproval(approval);
        if (!await Confirm("Activate approved pairing", "Confirm the server:\n" + settings.Host + ":" + settings.Port + "\nServer database: " + settings.Peer.ServerTargetId + "\nCertificate: " + settings.ServerCertificateSha256 + "\nThe same approved connection will reconnect automatically.", "Activate pairing")) return;
        status.Text = await session.ImportApprovalAsync(approval, lifetime.Token);
    }
    /// <summary>
    /// On the configured SSocket server only, checks the sales schema, then the balance procedures,
    /// then the closeout schema, stopping at the first exception. The checks run on the thread pool
    /// under a 30 s limit.
    /// </summary>
    private async Task VerifyTables() {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        await Task.Run(async () => {
            var config = await session!.Bootstrap.ResolveAsync(timeout.Token);
            if (!config.Installation.Configuration.SocketServer)
                throw new InvalidOperationException("Only the configured SSocket server can verify receiver tables.");
            // The server's own target id is passed for both target arguments of each applier.
            var target = SyncProcessManager.ServerGateway(config).TargetId;
            var sales = new FirebirdSaleQueueApplier(config.Address("DB"), config.Address("DBSALE"),
                new FirebirdSessionCredentials(config.User, config.Password), target, target);
            var closes = new FirebirdCloseoutQueueApplier(config.Address("DB"), config.Address("DBSALE"),
                new FirebirdSessionCredentials(config.User, config.Password), target, target);
            await sales.VerifySchemaAsync(timeout.Token);
            await sales.VerifyBalanceProceduresAsync(timeout.Token);
            await closes.VerifySchemaAsync(timeout.Token);
        }, timeout.Token);
        status.Text = "Sales and Z-OUT acknowledgement infrastructure verified.";
    }

    /// <summary>
    /// Writes the value as indented JSON under Documents\OblaRo Sync Exchange. A new GUID in each
    /// file name means repeated exports never overwrite each other.
    /// </summary>
    private static string Export<T>(T value, string name) {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "OblaRo Sync Exchange", name + "-" + Guid.NewGuid().ToString("N") + ".json");
        SyncBootstrap.AtomicText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }), true);
        return path;
    }
    /// <summary>
    /// Reads the picked file in 8 KiB chunks, up to 65536 bytes. The check runs before each write,
    /// so a file of exactly 65536 bytes passes and one byte more throws. A JSON null also throws.
    /// </summary>
    private async Task<T?> Import<T>(string title) where T : class {
        var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions { PickerTitle = title });
        // A cancelled picker, or a dialog closed while the picker was open, returns null.
        if (file is null || ended) return null;
        await using var stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(chunk, lifetime.Token)) > 0) {
            if (buffer.Length + read > 65536) throw new InvalidDataException("The pairing file is too large.");
            buffer.Write(chunk, 0, read);
        }
        return JsonSerializer.Deserialize<T>(buffer.ToArray()) ?? throw new InvalidDataException("The pairing file is empty.");
    }
}

/// <summary>
/// Runs the station's synchronization workers for the verified connection: Sync\sclient\sclient.exe and, on the
/// closeout server, Sync\ssocket\ssocket.exe, each started with --connection KEY (and --restart to replace a
/// running one). The connection is saved under its protected key and marked active; each worker's state is
/// read from the status file it writes in the connection's working directory.
/// </summary>
internal static class SyncProcessManager {
    /// <summary>A worker whose last status is older than this is reported as not responding.</summary>
    private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Held around each process start in Launch, so concurrent callers start workers one at a time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Written only through Volatile.Write: by MarkActive, by ReadSavedHealthAsync, and by the
    /// accept callback given to the pairing session.
    /// </summary>
    private static SyncBootstrap? current;

    /// <summary>The verified connection the workers run for; null until one is configured or loaded.</summary>
    internal static SyncBootstrap? Current => Volatile.Read(ref current);

    /// <summary>"ssocket" when this station holds the closeout server settings, otherwise "sclient".</summary>
    internal static string Role => ReadConfiguration()?.Server is not null ? "ssocket" : "sclient";

    /// <summary>
    /// The worker executable for a role: Sync\&lt;role&gt;\&lt;role&gt;.exe under the application
    /// folder.
    /// </summary>
    private static string Executable(string role) => Path.Combine(AppContext.BaseDirectory, "Sync", role, role + ".exe");

    /// <summary>Saves the verified connection of a new installation, marks it active and starts the workers.</summary>
    internal static async Task ConfigureAsync(MsiInstallation installed, IReadOnlyList<FirebirdTarget> targets,
        FirebirdSessionCredentials session) {
        // Throws before anything is written when no synchronization credentials exist.
        var credentials = ConnectionCredentialStore.GetForSynchronization(session)
            ?? throw new InvalidOperationException("The connection credentials are not available for synchronization.");
        var bootstrap = new SyncBootstrap(installed.FilePath, installed.Fingerprint, targets, credentials[0], credentials[1], "");
        // The working directory is StateRoot joined with the installation key. It is created
        // before the save, and status files are later read from it.
        bootstrap = bootstrap with { WorkingDirectory = Path.Combine(SyncBootstrap.StateRoot, bootstrap.InstallationKey) };
        Directory.CreateDirectory(bootstrap.WorkingDirectory);
        // The order matters: save first so the key can be loaded, then mark active, then Start
        // with restart so any running worker picks up the new connection.
        await SaveAsync(bootstrap).ConfigureAwait(false);
        MarkActive(bootstrap);
        Start();
    }

    /// <summary>Saves the POS queue path with the active connection and starts SClient unless it runs.</summary>
    internal static async Task AttachSaleStoreAsync(string path) {
        var bootstrap = Current ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        // The connection is saved again only when the path changed, ignoring case. It is always
        // marked active, and Start(false) leaves running workers alone.
        if (!string.Equals(bootstrap.SaleStorePath, path, StringComparison.OrdinalIgnoreCase)) {
            bootstrap = bootstrap with { SaleStorePath = path };
            await SaveAsync(bootstrap).ConfigureAwait(false);
        }
        MarkActive(bootstrap);
        Start(false);
    }

    /// <summary>
    /// Prepares this station's own catalog queue (a loopback pairing with its SSocket, see
    /// LocalCatalogQueueSetup) and restarts the workers when a new pairing was written.
    /// </summary>
    internal static async Task EnsureCatalogQueueAsync(string targetId, int station) {
        var bootstrap = Current ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        // Workers restart only when EnsureAsync returns true.
        if (await LocalCatalogQueueSetup.EnsureAsync(bootstrap, targetId, station).ConfigureAwait(false)) Start();
    }

    /// <summary>The paired closeout client of this database and station, or null when there is none.</summary>
    internal static SyncCloseoutClientSettings? CloseoutClient(string targetId, int station)
        => ReadConfiguration()?.Client is { } client && client.Peer.TargetId == targetId && client.Peer.Station == station
            ? client : null;

    /// <summary>The paired client when it also carries sales to the server, or null.</summary>
    internal static SyncCloseoutClientSettings? SaleClient(string targetId, int station)
        => CloseoutClient(targetId, station) is { SalesEnabled: true } client ? client : null;

    /// <summary>
    /// Starts the roles this station runs (a closeout server runs SSocket and its own SClient); without
    /// restart, a role whose worker already runs is left alone.
    /// </summary>
    internal static void Start(bool restart = true) {
        var bootstrap = Current;
        if (bootstrap is null) return;
        // A station holding server settings runs SSocket and SClient. Any other station runs
        // SClient only.
        var roles = ReadConfiguration()?.Server is not null ? new[] { "ssocket", "sclient" } : new[] { "sclient" };
        foreach (var role in roles) {
            // A worker counts as running only if IsRunning accepts its status file.
            if (!restart && IsRunning(bootstrap, role, ReadStatus(bootstrap, role))) continue;
            Launch(bootstrap, role, restart);
        }
    }

    /// <summary>Restarts the workers, for the Retry buttons of the sync screens.</summary>
    internal static void Retry() => Start(true);

    /// <summary>The status of this station's own role (see Role).</summary>
    internal static SyncProcessStatus? ReadStatus() => Current is { } bootstrap ? ReadStatus(bootstrap, Role) : null;

    /// <summary>The SSocket status (the server receiving closeouts).</summary>
    internal static SyncProcessStatus? ReadCloseoutStatus() => Current is { } bootstrap ? ReadStatus(bootstrap, "ssocket") : null;

    /// <summary>The SClient status (the station sending its closeouts).</summary>
    internal static SyncProcessStatus? ReadCloseoutUploaderStatus() => Current is { } bootstrap ? ReadStatus(bootstrap, "sclient") : null;

    /// <summary>The status of the worker that receives (server) or sends (station) the sales.</summary>
    internal static SyncProcessStatus? ReadSaleStatus(bool readServer) => readServer ? ReadCloseoutStatus() : ReadCloseoutUploaderStatus();

    /// <summary>The stations the SSocket server knows, as it writes them next to its status.</summary>
    internal static SyncAdminSnapshot? ReadAdministration() {
        // Without a connection, a file, or readable JSON, the result is null.
        var path = Current is { } bootstrap ? Path.Combine(bootstrap.WorkingDirectory, "ssocket-clients.json") : null;
        if (path is null || !File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<SyncAdminSnapshot>(File.ReadAllText(path)); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The latest SClient events, one line each, newest last.</summary>
    internal static string ReadDiagnosticChannels() {
        if (Current is not { } bootstrap) return "No verified local synchronization connection.";
        var events = SyncWorkerEvents.Read(Path.Combine(bootstrap.WorkingDirectory, "sclient-events.json"));
        // Only the last eight events are shown, each as local time, state and message.
        return events.Count == 0 ? "No synchronization events yet."
            : string.Join("\n", events.TakeLast(8).Select(x => $"{x.At.ToLocalTime():HH:mm:ss} · {x.State} · {UserFacingMessages.Text(x.Message)}"));
    }

    /// <summary>The health of this station's synchronization, as the status bar and notices show it.</summary>
    internal static StationHealth ReadHealth() {
        // Checks run in order: no connection, no status, stopped, stale report, then good. For
        // example, a running worker whose last report was 3 minutes ago is "Not responding", since
        // the limit is 2 minutes.
        if (Current is not { } bootstrap)
            return new("Not configured", "No verified local synchronization connection.", StationHealthTone.Neutral);
        var role = Role;
        var status = ReadStatus(bootstrap, role);
        if (status is null) return new("Not started", $"{role} has not reported yet.", StationHealthTone.Warning);
        if (!IsRunning(bootstrap, role, status))
            return new("Stopped", UserFacingMessages.Text(status.Message), StationHealthTone.Error);
        if (DateTimeOffset.UtcNow - status.UpdatedAt > FreshFor)
            return new("Not responding", $"{role} last reported at {status.UpdatedAt.ToLocalTime():HH:mm:ss}.", StationHealthTone.Warning);
        return new(status.State, UserFacingMessages.Text(status.Message), StationHealthTone.Good);
    }

    /// <summary>
    /// Loads the connection saved active for the installation at msiPath (start-up), then reports its health.
    /// </summary>
    internal static Task<StationHealth> ReadSavedHealthAsync(string msiPath, CancellationToken cancellation) => Task.Run(() => {
        try {
            // This throwaway bootstrap, with every other field empty, exists only to compute the
            // active-file path for msiPath.
            var active = new SyncBootstrap(msiPath, "", [], "", "", "").ActivePath;
            if (!File.Exists(active)) return new StationHealth("Not configured", "No verified local synchronization connection.", StationHealthTone.Neutral);
            // The active file holds the connection key that MarkActive wrote. The saved connection
            // is loaded through that key.
            var bootstrap = SyncBootstrap.LoadProtected(File.ReadAllText(active).Trim());
            // The connection is published before ReadHealth runs, because ReadHealth reads
            // Current.
            Volatile.Write(ref current, bootstrap);
            return ReadHealth();
        } catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                                        or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException or JsonException) {
            // Any listed read or decryption failure reports "Unavailable" and leaves Current as it
            // was.
            return new StationHealth("Unavailable", "The synchronization connection cannot be read.", StationHealthTone.Warning);
        }
    }, cancellation);

    /// <summary>Held by whoever changes the pairing (the pairing session, reconnect).</summary>
    private static readonly SemaphoreSlim PairingGate = new(1, 1);

    /// <summary>The gateway of the databases a resolved connection names (the server's own on SSocket).</summary>
    internal static FirebirdSaleGateway ServerGateway(SyncRuntimeConfiguration runtime)
        => new(runtime.Address("DB"), runtime.Address("DBSALE"), new FirebirdSessionCredentials(runtime.User, runtime.Password));

    /// <summary>The pairing of the active connection, for the station-queue setup dialog.</summary>
    internal static async Task<SyncPairingSession> ReadPairingSessionAsync(CancellationToken cancellation) {
        // Builds the session with callbacks: one reloading the saved connection by its key, one
        // publishing an accepted connection as Current, plus activation, the shared gate and the
        // status line.
        var bootstrap = Current ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        var runtime = await bootstrap.ResolveAsync(cancellation).ConfigureAwait(false);
        // SaleStorePath stays null until AttachSaleStoreAsync saves it.
        var journal = bootstrap.SaleStorePath
            ?? throw new InvalidOperationException("Open the sale screen once so its POS queue is attached before pairing.");
        return new SyncPairingSession(bootstrap, runtime, ServerGateway(runtime), journal,
            token => Task.Run(() => SyncBootstrap.LoadProtected(bootstrap.ConnectionKey), token),
            accepted => Volatile.Write(ref current, accepted), ActivatePairingAsync, PairingGate, PairingStatus);
    }

    /// <summary>Reconnects the workers of the saved pairing and reports the pairing afterwards.</summary>
    internal static async Task<string> ReconnectPairingAsync(CancellationToken cancellation) {
        var bootstrap = Current ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        var journal = bootstrap.SaleStorePath
            ?? throw new InvalidOperationException("Open the sale screen once so its POS queue is attached before pairing.");
        // Waiting can be cancelled. Once acquired, the gate is released in finally, even if
        // activation throws.
        await PairingGate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            // Whether SSocket is also started depends on the configuration read at this moment.
            await ActivatePairingAsync(bootstrap, journal, ReadConfiguration()?.Server is not null).ConfigureAwait(false);
            return PairingStatus(bootstrap);
        } finally { PairingGate.Release(); }
    }

    /// <summary>
    /// Applies an approved pairing (the caller holds the pairing gate): saves the connection with the POS queue,
    /// asks running workers to restart through a new restart token and starts the roles this station runs.
    /// </summary>
    private static async Task ActivatePairingAsync(SyncBootstrap bootstrap, string saleStorePath, bool server) {
        // Saves, marks active, writes a restart token, then launches with --restart.
        bootstrap = bootstrap with { SaleStorePath = saleStorePath };
        await SaveAsync(bootstrap).ConfigureAwait(false);
        MarkActive(bootstrap);
        // A fresh GUID each time guarantees the token content changes.
        SyncBootstrap.AtomicText(Path.Combine(bootstrap.WorkingDirectory, "restart.token"), Guid.NewGuid().ToString("N"));
        if (server) Launch(bootstrap, "ssocket", true);
        Launch(bootstrap, "sclient", true);
    }

    /// <summary>One line on the pairing of the connection and the state of its SClient.</summary>
    private static string PairingStatus(SyncBootstrap bootstrap) {
        // Example output: "Paired with host:port · Station 03 · SSocket server for 2 station(s) ·
        // SClient Running".
        var configuration = bootstrap.ReadCloseoutConfiguration();
        string pairing = configuration?.Client is { } client
            ? $"Paired with {client.Host}:{client.Port} · Station {client.Peer.Station:00}"
            : configuration?.Request is not null ? "Pairing request waiting for server approval" : "Not paired";
        if (configuration?.Server is { } server) pairing += $" · SSocket server for {server.Peers.Count} station(s)";
        var status = ReadStatus(bootstrap, "sclient");
        // IsRunning is false for a null status, so status is non-null whenever State is read.
        return pairing + " · SClient " + (IsRunning(bootstrap, "sclient", status) ? status!.State : "not running");
    }

    /// <summary>
    /// The current user's Run key. Its values name programs started at that user's sign-in.
    /// </summary>
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    /// <summary>
    /// The value name uses the first 16 characters of the installation key.
    /// </summary>
    private static string RunName(SyncBootstrap bootstrap) => "OblaRoSync-" + bootstrap.InstallationKey[..16];

    /// <summary>True when this Windows user's sign-in starts the station's worker (the Run entry the installer writes).</summary>
    internal static bool StartsWithWindows() {
        // Returns false off Windows or when no connection is active.
        if (!OperatingSystem.IsWindows() || Current is not { } bootstrap) return false;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled.
        return key?.GetValue(RunName(bootstrap)) is string;
    }

    /// <summary>Adds or removes the sign-in start of this station's worker for the active connection.</summary>
    internal static void StartWithWindows(bool enabled) {
        // Only the executable for Role is registered, so on a closeout server the sign-in entry
        // starts SSocket alone.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows startup is only available on Windows.");
        var bootstrap = Current ?? throw new InvalidOperationException("No verified synchronization connection is configured.");
        var executable = Executable(Role);
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        // The command line quotes the executable path and passes the connection key, without
        // --restart.
        if (enabled) key.SetValue(RunName(bootstrap), "\"" + executable + "\" --connection " + bootstrap.ConnectionKey);
        else key.DeleteValue(RunName(bootstrap), false);
    }

    /// <summary>
    /// Returns null when there is no connection or its pairing cannot be read. The trace records
    /// only the exception type name.
    /// </summary>
    private static SyncCloseoutConfiguration? ReadConfiguration() {
        try { return Current?.ReadCloseoutConfiguration(); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                                      or PlatformNotSupportedException or System.Security.Cryptography.CryptographicException or JsonException) {
            Trace.TraceWarning("Closeout pairing unavailable: " + error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Returns null when the role's status file is missing or unreadable, so callers cannot tell
    /// those two cases apart.
    /// </summary>
    private static SyncProcessStatus? ReadStatus(SyncBootstrap bootstrap, string role) {
        var path = bootstrap.StatusPath(role);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<SyncProcessStatus>(File.ReadAllText(path)); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    // A status file can name a reused process id; only the worker's own executable of this connection counts.
    private static bool IsRunning(SyncBootstrap bootstrap, string role, SyncProcessStatus? status) {
        // A status reporting "Stopped" or a non-positive process id is not running, whatever the
        // process table says.
        if (status is null || status.State == "Stopped" || status.ProcessId <= 0) return false;
        // An empty connection key in the status is accepted. A different non-empty key means the
        // status belongs to another connection.
        if (status.ConnectionKey.Length > 0 && status.ConnectionKey != bootstrap.ConnectionKey) return false;
        try {
            using var process = Process.GetProcessById(status.ProcessId);
            // An exited process also counts as not running. Lookup failures, including a process
            // that is gone or whose module is denied, give false.
            return !process.HasExited && string.Equals(process.MainModule?.FileName, Executable(role), StringComparison.OrdinalIgnoreCase);
        } catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException) {
            return false;
        }
    }

    /// <summary>
    /// The connection is stored as JSON under its connection key.
    /// </summary>
    private static Task SaveAsync(SyncBootstrap bootstrap)
        => WindowsCredentialFile.WriteAsync(bootstrap.ConnectionKey, JsonSerializer.Serialize(bootstrap));

    /// <summary>
    /// The key is written to the active file before Current changes, so a restart loads the same
    /// connection.
    /// </summary>
    private static void MarkActive(SyncBootstrap bootstrap) {
        SyncBootstrap.AtomicText(bootstrap.ActivePath, bootstrap.ConnectionKey);
        Volatile.Write(ref current, bootstrap);
    }

    /// <summary>
    /// A missing executable is only traced, so the role silently does not start. The worker's
    /// working directory is its own folder. --restart is added only when restart is true.
    /// </summary>
    private static void Launch(SyncBootstrap bootstrap, string role, bool restart) {
        var executable = Executable(role);
        if (!File.Exists(executable)) {
            Trace.TraceWarning("The synchronization worker is missing: " + executable);
            return;
        }
        lock (Gate) {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable)! };
            info.ArgumentList.Add("--connection");
            info.ArgumentList.Add(bootstrap.ConnectionKey);
            if (restart) info.ArgumentList.Add("--restart");
            // The Process handle is disposed at once. The worker keeps running and nothing waits
            // for it to exit.
            using var _ = Process.Start(info);
        }
    }
}
