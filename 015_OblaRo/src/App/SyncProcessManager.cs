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
using OblaRo.Core.Security;
using OblaRo.Connection;
using OblaRo.Sync;

namespace OblaRo.App;

/// <summary>
/// Keeps the last CPU time and timestamp per PID between calls to Read, so one instance must be
/// reused for the percentage to appear.
/// </summary>
internal sealed class SyncProcessMetrics {
    private readonly Dictionary<int, (TimeSpan Cpu, long Timestamp)> samples = new();

    public string Read() {
        var bootstrap = SyncProcessManager.Current;
        if (bootstrap is null) return "No verified local synchronization connection.";
        var rows = new List<string>();
        var alive = new HashSet<int>();
        foreach (var name in new[] { "sclient", "ssocket" }) {
            var executable = Path.Combine(AppContext.BaseDirectory, "Sync", name, $"{name}.exe");
            var statusPath = bootstrap.StatusPath(name);
            if (!File.Exists(statusPath)) continue;
            try {
                var status = JsonSerializer.Deserialize<SyncProcessStatus>(File.ReadAllText(statusPath));
                if (status is null || status.ProcessId <= 0) { rows.Add($"{name} · Not running"); continue; }
                using var process = Process.GetProcessById(status.ProcessId);
                // A status file can name a reused PID, so the process only counts when its
                // executable path matches the worker's own, compared case-insensitively as Windows
                // paths are.
                if (!string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) {
                    rows.Add($"{name} · Not running");
                    continue;
                }
                process.Refresh();
                alive.Add(process.Id);
                var now = Stopwatch.GetTimestamp();
                var cpu = process.TotalProcessorTime;
                // CPU percent comes from the difference between two reads, so the first read of a
                // PID shows "measuring". Example: 0.4 s of CPU over 2 s on 4 processors gives 0.4
                // / 2 / 4 * 100 = 5%. The 0.001 s floor avoids dividing by zero, and the clamp
                // keeps jitter within 0–100.
                double? percent = samples.TryGetValue(process.Id, out var previous)
                    ? Math.Clamp((cpu - previous.Cpu).TotalSeconds
                        / Math.Max(0.001, Stopwatch.GetElapsedTime(previous.Timestamp, now).TotalSeconds)
                        / Environment.ProcessorCount * 100d, 0d, 100d)
                    : null;
                samples[process.Id] = (cpu, now);
                var elapsed = DateTime.Now - process.StartTime;
                rows.Add(
                    $"{name} · PID {process.Id} · CPU {(percent is null ? "measuring" : percent.Value.ToString("0.0") + "%")} "
                    + $"· RAM {process.WorkingSet64 / 1024.0 / 1024.0:0.0} MB · Private {process.PrivateMemorySize64 / 1024.0 / 1024.0:0.0} MB "
                    + $"· {process.Threads.Count} threads · Active {(int)elapsed.TotalHours}{elapsed:\\:mm\\:ss}");
            } catch (Exception exception) when (exception is IOException or ArgumentException
                                               or InvalidOperationException or Win32Exception
                                               or JsonException) {
                rows.Add($"{name} · Not running / status unavailable");
            }
        }
        // Samples for PIDs not seen in this read are dropped, so a later process reusing that PID
        // starts fresh rather than being compared with a stale sample.
        foreach (var id in samples.Keys.Where(id => !alive.Contains(id)).ToArray())
            samples.Remove(id);
        return rows.Count == 0 ? "Workers have not started on this computer." : string.Join("\n", rows);
    }
}

internal sealed class SyncQueueSetupDialog : PosModalView {
    private readonly Microsoft.Maui.Controls.Label information;
    private readonly Microsoft.Maui.Controls.Label status;
    private readonly Microsoft.Maui.Controls.Entry host;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout actions;
    private readonly CancellationTokenSource lifetime = new();
    private readonly int? expectedStation;
    private readonly string? expectedTarget;
    private readonly string? expectedJournal;
    private SyncPairingSession? session;
    private bool busy;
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
        panel.Add(new PosButton("Close", "red", size: 18, onClick: () => { if (!busy) DismissAsync(); }), 0, 2);
        SetCard(panel, 840, 730);
    }

    protected override void OnOpened() { _ = Run(Refresh); }
    /// <summary>
    /// ended is set before cancelling so pending continuations see the dialog as closed when they
    /// resume.
    /// </summary>
    protected override void OnClosed() { ended = true; lifetime.Cancel(); lifetime.Dispose(); }

    private async Task Refresh() {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        var value = await Task.Run(() => SyncProcessManager.ReadPairingSessionAsync(timeout.Token), timeout.Token);
        // When the dialog was opened for a specific station, target database or journal, the saved
        // pairing must match all given values. Otherwise it throws without changing any stored
        // data.
        if (expectedStation is { } expected && value.Station != expected ||
            expectedTarget is not null &&
            SyncDatabasePathCase.TargetId((await value.Bootstrap.ResolveAsync(timeout.Token)).Targets) != expectedTarget ||
            (expectedJournal is not null &&
             !Path.GetFullPath(value.Bootstrap.SaleStorePath).Equals(
                 Path.GetFullPath(expectedJournal), StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidOperationException("The saved pairing does not match this Kiosk station and journal. Existing data was preserved.");
        }
        // The dialog may have closed during the awaits above, so its controls are left untouched.
        if (ended) return;
        session = value;
        information.Text = value.Information;
        host.Text = value.Host;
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
            status.Text = await Task.Run(() => SyncProcessManager.ReconnectPairingAsync(timeout.Token), timeout.Token);
        });
        Add("Refresh", Refresh);
        Add("Windows startup", async () => {
            var enabled = SyncProcessManager.StartsWithWindows();
            if (!await Confirm("Synchronization startup", $"Current setting: {(enabled ? "Enabled" : "Disabled")}. Automatic startup reconnects the approved station when this Windows user signs in.", enabled ? "Disable startup" : "Enable startup")) return;
            SyncProcessManager.StartWithWindows(!enabled);
            status.Text = $"Windows startup {(enabled ? "disabled" : "enabled")}.";
        });
    }

    private void Add(string caption, Func<Task> action) => actions.Add(new PosButton(caption, "blue", size: 17,
        onClick: () => { _ = Run(action); }));

    /// <summary>
    /// Runs one action at a time. A click while busy or after closing is ignored, and the buttons
    /// and address box stay disabled until the action finishes.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (busy || ended) return;
        busy = true;
        actions.IsEnabled = host.IsEnabled = false;
        try {
            await action();
            if (!ended && session is not null) information.Text = session.Information;
        } catch (Exception error) {
            // The failure is written to history off the UI thread. The status line reports whether
            // that write succeeded, so the user knows if a record exists.
            var recorded = session is not null && await Task.Run(() => session.RecordInterfaceFailure(error));
            if (!ended) status.Text = UserFacingMessages.Text(error.Message) + "\n" + (recorded
                ? "Recorded in History / Debug."
                : "Diagnostic history could not be written for this request.");
        } finally {
            busy = false;
            // After closing, the controls belong to a dismissed view and are not re-enabled.
            if (!ended) actions.IsEnabled = host.IsEnabled = true;
        }
    }

    private async Task<bool> Confirm(string title, string details, string accept) {
        var dialog = new PosChoiceDialog(title, details, new[] { accept, "Back" }, "Back", false, false);
        await ShowChildDialogAsync(dialog);
        // A dialog closed underneath the confirmation counts as declined, whatever the answer.
        return !ended && await dialog.Answer == accept;
    }

    private async Task PrepareServer() {
        if (!await Confirm("Prepare synchronization server", "Enable the server's local queue and add missing acknowledgement infrastructure only? Existing business tables, identities, keys, queues and numbering are preserved.", "Prepare server")) return;
        status.Text = await session!.PrepareServerAsync(lifetime.Token);
    }
    private async Task ExportRequest() {
        var request = await session!.ExportRequestAsync(lifetime.Token);
        var path = Export(request, $"station-{request.Station:00}-request");
        status.Text = "Send this public request to SSocket for approval within 24 hours. Re-exporting keeps the same live request.\n" + path;
    }
    private async Task Approve() {
        var request = await Import<SyncCloseoutPairingRequest>("Select station request");
        if (request is null) return;
        // The request is validated against the current UTC time before the operator is asked, so
        // an out-of-date or invalid request never reaches confirmation.
        SyncCloseoutPairing.Validate(request, DateTimeOffset.UtcNow);
        var address = host.Text?.Trim() ?? "";
        if (!await Confirm($"Authorize station {request.Station:00}", "Confirm this station belongs to this store.\nClient: " + request.ClientId + "\nDatabase: " + request.TargetId + "\nServer address: " + address, "Authorize station")) return;
        var approval = await session!.ApproveAsync(request, address, lifetime.Token);
        status.Text = "Station approved. Import this encrypted approval on the requesting station.\n" + Export(approval, $"station-{request.Station:00}-approval");
    }
    private async Task ImportApproval() {
        var approval = await Import<SyncCloseoutPairingApproval>("Select server approval");
        if (approval is null) return;
        // The approval is decoded for preview first, so the operator can check the host, port,
        // server database and certificate hash before anything is activated.
        var settings = session!.PreviewApproval(approval);
        if (!await Confirm("Activate approved pairing", "Confirm the server:\n" + settings.Host + ":" + settings.Port + "\nServer database: " + settings.Peer.ServerTargetId + "\nCertificate: " + settings.ServerCertificateSha256 + "\nThe same approved connection will reconnect automatically.", "Activate pairing")) return;
        status.Text = await session.ImportApprovalAsync(approval, lifetime.Token);
    }
    private async Task VerifyTables() {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        await Task.Run(async () => {
            var config = await session!.Bootstrap.ResolveAsync(timeout.Token);
            if (!config.Installation.Configuration.SocketServer)
                throw new InvalidOperationException("Only the configured SSocket server can verify receiver tables.");
            // The server's own target id is passed as both ids to the appliers, since verification
            // runs against the server's local databases.
            var target = SyncProcessManager.ServerGateway(config).TargetId;
            var sales = new FirebirdSaleQueueApplier(config.Address("DB"), config.Address("DBSALE"),
                new FirebirdSessionCredentials(config.User, config.Password), target, target);
            var closes = new FirebirdCloseoutQueueApplier(config.Address("DB"), config.Address("DBSALE"),
                new FirebirdSessionCredentials(config.User, config.Password), target, target);
            // Sales schema and balance procedures are checked before closeout, and the first
            // failure stops the sequence.
            await sales.VerifySchemaAsync(timeout.Token);
            await sales.VerifyBalanceProceduresAsync(timeout.Token);
            await closes.VerifySchemaAsync(timeout.Token);
        }, timeout.Token);
        status.Text = "Sales and Z-OUT acknowledgement infrastructure verified.";
    }

    private static string Export<T>(T value, string name) {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "OblaRo Sync Exchange", name + "-" + Guid.NewGuid().ToString("N") + ".json");
        SyncBootstrap.AtomicText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }), true);
        return path;
    }
    private async Task<T?> Import<T>(string title) where T : class {
        var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions { PickerTitle = title });
        if (file is null || ended) return null;
        await using var stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(chunk, lifetime.Token)) > 0) {
            // Reading stops once the total would pass 64 KiB, before the chunk is buffered, so an
            // oversized file is rejected without loading it whole.
            if (buffer.Length + read > 65536) throw new InvalidDataException("The pairing file is too large.");
            buffer.Write(chunk, 0, read);
        }
        // A file whose JSON is the literal null is rejected as empty rather than being returned as
        // null, because null already means the picker was cancelled.
        return JsonSerializer.Deserialize<T>(buffer.ToArray()) ?? throw new InvalidDataException("The pairing file is empty.");
    }
}
