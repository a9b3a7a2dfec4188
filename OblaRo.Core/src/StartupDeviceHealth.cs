/*
 * Builds the list of startup status entries and runs the device ones one at a time inside a time
 * budget, reporting each state change to a caller-supplied callback. Configured turns station
 * settings into probe-ready checks. Indicators fills five fixed device slots from those checks, or
 * from unconfigured placeholders, and appends any kitchen printers. RunAsync adapts a
 * request-based probe to RunHealthAsync. RunHealthAsync first reports every entry as waiting, then
 * shows each one as checking before reporting its result.
 */
using System.Diagnostics;

namespace OblaRo.Core;

/// <summary>Units drive the startup device splash.</summary>
public static class StartupDeviceHealth
{
    public static readonly TimeSpan SplashDuration = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan CheckDuration = TimeSpan.FromSeconds(8.5);
    /// <summary>
    /// Upper bound on any single device's share of the remaining budget, however much time is left.
    /// </summary>
    private static readonly TimeSpan MaximumDeviceDuration = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// A device stays in its checking state at least this long, or half its slice if that is
    /// shorter, so fast results do not flash past.
    /// </summary>
    private static readonly TimeSpan MinimumVisibleDuration = TimeSpan.FromMilliseconds(550);

    /// <summary>
    /// These two entries carry no probe request, so they suit RunHealthAsync with a custom probe
    /// rather than RunAsync, which requires a request.
    /// </summary>
    public static IReadOnlyList<StartupDeviceCheck> Services() =>
    [
        new("internet", "Internet", "internet"),
        new("sync", "Sync", "sync")
    ];

    /// <summary>
    /// Services come first, then the device slots, in the order built by Indicators.
    /// </summary>
    public static IReadOnlyList<StartupDeviceCheck> AllIndicators(StationDeviceSnapshot? settings = null) =>
        Services().Concat(Indicators(settings)).ToArray();

    /// <summary>Always lists the five inspectable device categories, even before setup.</summary>
    public static IReadOnlyList<StartupDeviceCheck> Indicators(StationDeviceSnapshot? settings = null)
    {
        // With no settings an empty station-0 snapshot is used, so Configured finds nothing and
        // every slot becomes an unconfigured placeholder.
        var snapshot = settings ?? new StationDeviceSnapshot(0, new Dictionary<string, string>());
        // Each fixed slot takes the configured check with the same id, or else a health-only
        // placeholder with no excluded ports and IsConfigured false. RunHealthAsync reports a
        // placeholder as not configured without probing it. Kitchen printers are appended after
        // the five slots.
        var configured = Configured(snapshot);
        return
        [
            .. new[]
            {
                ("printer", "Printer", "printer", StationDeviceKind.Printer),
                ("scanner", "Scanner / scale", "barcode", StationDeviceKind.ScannerScale),
                ("scale", "Scale", "scale", StationDeviceKind.Scale),
                ("pinpad", "Pinpad", "card", StationDeviceKind.Pinpad),
                ("display", "Customer display", "display", StationDeviceKind.CustomerDisplay)
            }.Select(slot => configured.SingleOrDefault(x => x.Id == slot.Item1)
                ?? new StartupDeviceCheck(slot.Item1, slot.Item2, slot.Item3,
                    new StationDeviceProbeRequest(slot.Item4, snapshot, Array.Empty<string>()) { HealthOnly = true } ) { IsConfigured = false }),
            .. configured.Where(x => x.Id is "PRINTERNET" or "PRINTERAUX")
        ];
    }

    /// <summary>
    /// Each category is added at most once, which keeps the SingleOrDefault lookups in Indicators
    /// from finding duplicates. A PRINTER value of 2 also enables the customer display check. A
    /// SCALE value of 2 only changes the label.
    /// </summary>
    public static IReadOnlyList<StartupDeviceCheck> Configured(StationDeviceSnapshot settings)
    {
        var checks = new List<StartupDeviceCheck>();
        void add(string id, string label, string icon, StationDeviceKind kind, StationDeviceSnapshot? snapshot = null)
        {
            // Protected ports are computed from the same snapshot the probe will receive.
            var configuredSettings = snapshot ?? settings;
            checks.Add(new StartupDeviceCheck(id, label, icon,
                new(kind, configuredSettings, StationDeviceProbe.ProtectedPorts(configuredSettings, kind, Array.Empty<string>())) { HealthOnly = true }));
        }

        if (settings.Text("PRINTERNAME").Length > 0 || settings.Number("PRINTER") != 0 || settings.Number("VPORT") != 0)
            add("printer", "Printer", "printer", StationDeviceKind.Printer);
        if (settings.Number("SCANNER") != 0) add("scanner", "Scanner / scale", "barcode", StationDeviceKind.ScannerScale);
        if (settings.Number("SCALE") != 0) add("scale", settings.Number("SCALE") == 2 ? "CAS scale" : "Scale", "scale", StationDeviceKind.Scale);
        if (new[] {"IPADDRESS", "SERIALPORT", "SNPAX"}.Any(key => !string.IsNullOrWhiteSpace(settings.Text(key))))
            add("pinpad", "Pinpad", "card", StationDeviceKind.Pinpad);
        if (settings.Number("DISPLAY") != 0 || settings.Number("PRINTER") == 2) add("display", "Customer display", "display", StationDeviceKind.CustomerDisplay);
        // Each kitchen printer gets a copy of the settings with PRINTERNAME set to its own value
        // and VPORT and PRINTER zeroed. For example, PRINTERNET set to a printer name yields a
        // "PRINTERNET" check that targets that name instead of the main printer port.
        foreach (var (key, label) in new[] {("PRINTERNET", "Kitchen printer 1"), ("PRINTERAUX", "Kitchen printer 2")})
            if (!string.IsNullOrWhiteSpace(settings.Text(key)))
                add(key, label, "printer", StationDeviceKind.Printer,
                    new StationDeviceSnapshot(settings.Station, new Dictionary<string, string>(settings.Values) { ["PRINTERNAME"] = settings.Text(key), ["VPORT"] = "0", ["PRINTER"] = "0" }));
        return checks;
    }

    /// <summary>Runs the startup contract's configured checks until completion or the visible deadline.</summary>
    public static Task RunAsync(
        IReadOnlyList<StartupDeviceCheck> checks,
        Func<StationDeviceProbeRequest, CancellationToken, Task<StationDeviceProbeResult>> probe,
        Action<StartupDeviceCheck, StationHealth> report,
        TimeSpan budget,
        CancellationToken cancellation) => RunHealthAsync(checks,
            async (check, token) =>
            {
                // A configured check without a request throws here. RunHealthAsync's general catch
                // then turns this into a "Check connection" result.
                var outcome = await probe(check.Request ?? throw new InvalidOperationException("A device request is required."), token);
                // A Health value supplied by the probe wins. Otherwise Passed decides between
                // Responding with a good tone and No response with an error tone, keeping the
                // probe's message.
                return outcome.Health
                    ?? new StationHealth(outcome.Passed ? "Responding" : "No response", outcome.Message,
                        outcome.Passed ? StationHealthTone.Good : StationHealthTone.Error);
            }, report, budget, cancellation);

    public static async Task RunHealthAsync(
        IReadOnlyList<StartupDeviceCheck> checks,
        Func<StartupDeviceCheck, CancellationToken, Task<StationHealth>> probe,
        Action<StartupDeviceCheck, StationHealth> report,
        TimeSpan budget,
        CancellationToken cancellation)
    {
        // Caller cancellation also cancels the deadline. If the budget is zero or negative, no
        // timer is set, but remaining is then never positive, so every check is reported without
        // being probed.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        if (budget > TimeSpan.Zero) deadline.CancelAfter(budget);
        var elapsed = Stopwatch.StartNew();
        foreach (var check in checks)
        {
            // Caller cancellation ends the run silently, without any final reports.
            if (cancellation.IsCancellationRequested) return;
            report(check, new("Waiting", "Waiting for this device's turn in the startup check.", StationHealthTone.Neutral));
        }

        for (var index = 0; index < checks.Count; index++)
        {
            if (cancellation.IsCancellationRequested) return;
            var check = checks[index];
            // Both the stopwatch and the deadline token are checked, because either can run out
            // first.
            var remaining = budget - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero || deadline.IsCancellationRequested)
            {
                // An unconfigured device still reports not configured rather than not checked.
                report(check, check.IsConfigured
                    ? new StationHealth("Not checked", "The startup check window ended before this device's turn. Review its status in the POS.", StationHealthTone.Neutral)
                    : NotConfigured());
                continue;
            }
            // Split the remaining visible window among devices that have not run. This keeps COM probes,
            // pinpad handshakes and network requests jointly inside the promised loading window.
            var slice = TimeSpan.FromMilliseconds(Math.Min(MaximumDeviceDuration.TotalMilliseconds, remaining.TotalMilliseconds / (checks.Count - index)));
            // The per-device token fires when the slice ends or when the overall deadline or the
            // caller cancels.
            using var deviceDeadline = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            deviceDeadline.CancelAfter(slice);
            var visible = Stopwatch.StartNew();
            report(check, new(check.IsConfigured ? "Checking" : "Checking setup",
                check.IsConfigured ? "Checking the configured connection." : "Checking whether this device is configured.",
                StationHealthTone.Working));
            StationHealth result;
            try
            {
                // Do not pass the cancellation token into COM operations directly. ClearCommError and
                // SetCommMask are not cancellation-safe on Windows: a late native call can complete after
                // the startup deadline and crash the renderer process. The task boundary keeps every later
                // device responsive while still preserving the operator-visible timeout.
                result = !check.IsConfigured
                    ? NotConfigured()
                    : await Task.Run(() => probe(check, deviceDeadline.Token), deviceDeadline.Token).WaitAsync(deviceDeadline.Token);
            }
            catch (OperationCanceledException)
            {
                // The cancellation may come from the slice, the overall deadline or the caller.
                // Only the caller's cancellation exits. The other two become a timeout result.
                if (cancellation.IsCancellationRequested) return;
                result = new StationHealth("No response", "The startup check timed out. The POS will continue monitoring this device.", StationHealthTone.Error);
            }
            catch (Exception)
            {
                // Any other failure, including one thrown by the probe, becomes an error result
                // instead of stopping the loop.
                result = new StationHealth("Check connection", "The device check could not complete. Review its status in the POS.", StationHealthTone.Error);
            }

            // Example: a 1.21 s slice gives 550 ms, while a 0.8 s slice gives 400 ms.
            var minimum = TimeSpan.FromMilliseconds(Math.Min(MinimumVisibleDuration.TotalMilliseconds, slice.TotalMilliseconds / 2));
            var remainingVisible = minimum - visible.Elapsed;
            // The pause waits on the overall deadline, so the budget running out cuts it short but
            // the result is still reported.
            if (remainingVisible > TimeSpan.Zero)
                try { await Task.Delay(remainingVisible, deadline.Token); }
                catch (OperationCanceledException) { if (cancellation.IsCancellationRequested) return; }
            if (!cancellation.IsCancellationRequested) report(check, result);
        }
    }

    /// <summary>
    /// Shared by placeholders that are skipped and by entries reached after the window closed.
    /// </summary>
    internal static StationHealth NotConfigured() =>
        new("Not configured", "No device is enabled for this category in the current station.", StationHealthTone.Neutral);
}
