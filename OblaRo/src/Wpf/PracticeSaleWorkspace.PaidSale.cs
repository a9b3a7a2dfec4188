using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    private void ReplaceRecoveredSession(SaleSnapshot saved)
    {
        // The commercial storage receives the replacement before the field changes, so both refer
        // to the same session once this returns.
        CartSession replacement = NewSession(saved);
        _commercial?.ReplaceSession(replacement);
        _session = replacement;
    }
    private void QueuePaidSaleCompletion()
    {
        if (!Settled || _commercial is null) return;
        Guid saleId = Current.Header.SaleId;
        try { _commercial.SchedulePaidSaleCompletion(saleId); }
        catch (Exception error)
        {
            RecordSaleFailure("paid-sale.schedule", error,
                "Original paid sale and durable downstream work retained for recovery.", saleId);
        }
    }
    private void StartSavedDeliveryInBackground()
    {
        CommercialStationStorage? commercial = _commercial;
        // The sale id is taken on the calling thread, before the background work, so a later
        // session change does not alter the id recorded for this delivery.
        Guid saleId = _session?.Current.Header.SaleId ?? Guid.Empty;
        if (commercial is null) return;
        // Runs off the caller's thread so saved receipt delivery never blocks the cashier;
        // failures are only recorded.
        Task.Run(() =>
        {
            try
            {
                commercial.StartSavedReceiptDelivery();
                commercial.ScheduleAppliedEwicPersistence(saleId);
            }
            catch (Exception error)
            {
                RecordSaleFailure("saved-sale.delivery-start", error,
                    "Original saved deliveries retained; cashier remains available.", saleId);
            }
        });
    }
    private void QueueAppliedEwicPersistence()
    {
        if (_commercial is null || _session is null) return;
        Guid saleId = Current.Header.SaleId;
        try { _commercial.ScheduleAppliedEwicPersistence(saleId); }
        catch (Exception error)
        {
            RecordSaleFailure("eWIC.schedule", error,
                "Original applied eWIC work remains saved for automatic recovery.", saleId);
        }
    }
#if false // Another version of ReadBackCompletedSaleAsync; PracticeSaleWorkspace.PaidSale.JalreraCancel.cs holds the fuller one (nullable, records the failure).
    private async Task<CompletedSale> ReadBackCompletedSaleAsync(
        Guid saleId,
        Exception originalError)
    {
        try
        {
            CompletedSale? sale = await Task.Run(() => _store.ReadCompletedSale(saleId));
            // The archived read's result is discarded; a null completed sale still ends in
            // rethrowing the original error.
            if (sale is null)
                await Task.Run(() => _store.ReadArchived(saleId));
            return sale ?? throw originalError;
        }
        catch (Exception error)
        {
            RecordSaleFailure("paid-sale.read-back", error, "Checking the original local identity.", saleId);
            CompletedSale? sale = await Task.Run(() => _store.ReadCompletedSale(saleId));
            if (sale is not null) return sale;
            // Here the archive read is used only as a reachability probe: if it throws, the
            // original error is rethrown, otherwise the workspace is rebuilt from the open
            // snapshot.
            try { await Task.Run(() => _store.ReadArchived(saleId)); }
            catch
            {
                throw originalError;
            }
            // The session is replaced from the store's open snapshot so the completed sale is read
            // from what was actually saved rather than from the failed in-memory state.
            CartSession restored = NewSession(_store.ReadOpen());
            _session = restored;
            _commercial?.ReplaceSession(restored);
            Publish();
            // If the restored snapshot is not a completed sale, the original failure is surfaced
            // instead of the read error.
            try { return CompletedSale.Read(Current); }
            catch { throw originalError; }
        }
    }
#endif
    private void ScheduleJalreraResponseOutput(Guid saleId, Guid documentId)
    {
        CommercialStationStorage? commercial = _commercial;
        if (commercial is null) return;
        try
        {
            // The print task is not awaited; only errors thrown while starting it are recorded
            // here, and later failures of the task are not observed by this method.
            _ = commercial.PrintJalreraResponseAsync(saleId, documentId);
        }
        catch (Exception error)
        {
            RecordSaleFailure("payment.response-output", error,
                "Saved response retained; output was not started after session shutdown.", saleId);
        }
    }
    internal void RecordSaleFailure(string component, Exception error, string outcome,
        Guid? saleId = null,
        [System.Runtime.CompilerServices.CallerFilePath] string sourceFile = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLine = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string sourceMember = "") =>
        OblaRo.Core.PaidSaleDiagnostics.Report(
            component,
            saleId ?? _session?.Current.Header.SaleId ?? Guid.Empty,
            string.Empty,
            outcome,
            error,
            sourceFile,
            sourceLine,
            sourceMember);
    private void PublishPaymentResult()
    {
        // Before settlement a presentation error propagates normally; after settlement the payment
        // is already durable, so the error is only recorded.
        if (!Settled)
        {
            Publish();
            return;
        }

        try { Publish(); }
        catch (Exception error)
        {
            RecordSaleFailure(
                "paid-sale.presentation",
                error,
                "Payment is durable; presentation failure recorded independently.");
        }
    }
    private void ReleasePaymentGate(Action<Func<bool>?> setCancel)
    {
        // The sale id is read before release because the session may change once other commands
        // can enter the gate.
        Guid saleId = _session?.Current.Header.SaleId ?? Guid.Empty;
        // The gate is released before view cleanup so a failing cancel callback cannot leave
        // payment commands blocked.
        _gate.Release();
        try { setCancel(null); }
        catch (Exception error)
        {
            RecordSaleFailure("payment.cancel-view", error,
                "Payment command gate released; cancellation view cleanup failed.", saleId);
        }
    }
    /// <summary>
    /// Wraps a view callback so a progress display error never interrupts the terminal exchange or
    /// the local save.
    /// </summary>
    private Action<string> SafePaymentProgress(Action<string> callback, Guid saleId) =>
        message =>
        {
            try { callback(message); }
            catch (Exception error)
            {
                RecordSaleFailure(
                    "payment.progress-view",
                    error,
                    "Terminal result and local save continue independently of progress presentation.",
                    saleId);
            }
        };
    /// <summary>
    /// Wraps the cancel callback for the same reason; a failing cancellation view must not lose the
    /// terminal command identity or result.
    /// </summary>
    private Action<Func<bool>?> SafePaymentCancel(
        Action<Func<bool>?> callback,
        Guid saleId) =>
        cancel =>
        {
            try { callback(cancel); }
            catch (Exception error)
            {
                RecordSaleFailure(
                    "payment.cancel-view",
                    error,
                    "Terminal command identity and result retained independently of cancellation presentation.",
                    saleId);
            }
        };
    public async Task NextAsync()
    {
        await _gate.WaitAsync();
        try
        {
            RequireLocalWorkspace();
            SaleSnapshot previous = Current;
            // An open sale has nothing to finish, so Next leaves it in place rather than starting
            // a new sale.
            if (previous.Header.Status == "Open") return;
            // Reading the completed sale first makes an incomplete settled snapshot throw before
            // any completion work is queued.
            CompletedSale.Read(previous);
            // Completion is queued before the local transition so a paid sale still gets its
            // downstream work if the transition fails.
            QueuePaidSaleCompletion();
            try { await _session.StartNextCashSaleAsync(); }
            catch (Exception error)
            {
                RecordSaleFailure("next-sale.local-transition", error,
                    "Checking the original archive identity after an unconfirmed local transition.",
                    previous.Header.SaleId);
                SaleSnapshot? archived = await Task.Run(() => _store.ReadArchived(previous.Header.SaleId));
                // The fallback continues only when the archive holds exactly the previous
                // snapshot, compared by serialized JSON; a missing or differing archive rethrows
                // the original transition error.
                if (archived is null || JsonSerializer.Serialize(archived) != JsonSerializer.Serialize(previous))
                    throw;
                // The archive matches, so the previous sale was already moved; the transition is
                // retried once and a second failure propagates without a further check.
                await _session.StartNextCashSaleAsync();
            }
            // Recovery is cleared only after a transition succeeded, either directly or by the
            // archive-confirmed retry.
            _recoveryRequired = false;
            try { Publish(); }
            catch (Exception error)
            {
                RecordSaleFailure(
                    "next-sale.presentation",
                    error,
                    "Local next sale is saved; presentation failure recorded independently.",
                    previous.Header.SaleId);
            }
        }
        finally { _gate.Release(); }
    }
    internal async Task AuthorizePairingAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.EmployeeClock);
        }
        finally { _gate.Release(); }
    }
    internal async Task<string> ManualPairingAsync(bool reconnect, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            if (_original is null || _commercial is null) throw new InvalidOperationException("The commercial station is not connected.");
            OriginalCommercialConnection connection = await _original.PrepareCommercialConnectionAsync(cancellation);
            SyncBootstrap bootstrap = await Task.Run(
                () => connection.ReadVerifiedPairingAsync(cancellation), cancellation);
            // Without reconnect, the verified pairing is only reported and no register check is
            // needed.
            if (!reconnect) return OriginalSyncWorkerManager.PairingStatus(bootstrap);
            await RequireRegister();
            string result = await OriginalSyncWorkerManager.ReconnectVerifiedAsync(
                bootstrap, connection.SaleStorePath, cancellation);
            // Pairing is read again after reconnecting so that the state accepted is the one
            // produced by the reconnect, not the earlier read.
            bootstrap = await Task.Run(
                () => connection.ReadVerifiedPairingAsync(cancellation), cancellation);
            connection.AcceptVerifiedPairing(bootstrap);
            return result;
        }
        finally { _gate.Release(); }
    }
    internal async Task<NativePairingSession> ReadInitialPairingAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            if (_original is null || _commercial is null)
                throw new InvalidOperationException("The commercial station is not connected.");
            OriginalCommercialConnection connection = await _original.PrepareCommercialConnectionAsync(cancellation);
            return await Task.Run(() => connection.ReadPairingSessionAsync(cancellation), cancellation);
        }
        finally { _gate.Release(); }
    }
    private async Task<JalreraTerminalSettings> ResolveJalreraAsync(
        JalreraTerminalSettings settings,
        IProgress<string> progress,
        CancellationToken cancellation)
    {
        if (_commercial is null || _store is null) throw new InvalidOperationException("The commercial station connection is unavailable.");
        string configuredAddress = settings.Address;
        JalreraTerminalSettings found = await JalreraTerminalLocator.ResolveAsync(settings, progress, cancellation);
        // Only a plain IPv4 TCP result is remembered; a CodePay terminal, a non-TCP link or an
        // unparsable or IPv6 address is returned untouched with nothing cached or queued.
        if (found.CodePay is not null || found.Communication != "TCP" || !IPAddress.TryParse(found.Address, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork)
            return found;
        RememberJalreraAddress(_commercial.TargetId, Station, found.SerialNumber, address.ToString());
        // Identity and address are written locally before any queueing, so a failed queue below
        // still leaves the detected terminal cached for the next call that re-queues remembered
        // addresses.
        try
        {
            // A new serial found at the configured address queues both serial and address; an
            // unchanged address with the same serial queues nothing, and a moved address queues
            // only the address.
            if (!string.Equals(settings.SerialNumber, found.SerialNumber, StringComparison.Ordinal) && string.Equals(configuredAddress, address.ToString(), StringComparison.OrdinalIgnoreCase))
                await QueueJalreraIdentityAsync(found.SerialNumber, address.ToString(), cancellation);
            else if (!string.Equals(configuredAddress, address.ToString(), StringComparison.OrdinalIgnoreCase))
                await QueueJalreraAddressAsync(found.SerialNumber, address.ToString(), cancellation);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            LocalRecoveryEvents.Record("PINPAD identity", "The detected PINPAD identity was cached locally and will be synchronized later.", Station, _commercial.TargetId, error);
        }
        return found;
    }
    internal static void RememberJalreraAddress(string target, int station, string serial, string address)
    {
        JalreraAddressCache.Write(target, station, serial, address);
        JalreraIdentityCache.Write(target, station, serial, address);
    }
    private async Task QueueRememberedJalreraAddressAsync(CancellationToken cancellation)
    {
        if (_commercial is null || _store is null) return;
        StationDeviceSnapshot settings = await ReadEffectiveStationDevicesAsync(cancellation);
        // Processor value 2 takes no PINPAD address work.
        if (settings.Number("PROCESSOR") == 2) return;
        JalreraTerminalSettings jalrera = settings.JalreraSettings();
        if (jalrera.Communication != "TCP") return;
        RememberedJalreraIdentity? remembered = JalreraIdentityCache.Read(_commercial.TargetId, Station);
        // With no configured serial, a remembered identity is queued only when it was seen at the
        // configured address.
        if (string.IsNullOrWhiteSpace(jalrera.SerialNumber))
        {
            if (remembered is not null && string.Equals(remembered.Address, jalrera.Address, StringComparison.OrdinalIgnoreCase))
                await QueueJalreraIdentityAsync(remembered.Serial, remembered.Address, cancellation);
            return;
        }
        // The remembered terminal at the configured address has a different serial, so the
        // identity update takes precedence over any address change.
        if (remembered is not null && string.Equals(remembered.Address, jalrera.Address, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(remembered.Serial, jalrera.SerialNumber, StringComparison.Ordinal))
        {
            await QueueJalreraIdentityAsync(remembered.Serial, remembered.Address, cancellation);
            return;
        }
        string address = JalreraAddressCache.Read(
            _commercial.TargetId,
            Station,
            jalrera.SerialNumber);
        // If no address is cached for this serial, the remembered address is used only when its
        // serial matches the configured one.
        if (string.IsNullOrWhiteSpace(address) && remembered is not null && string.Equals(remembered.Serial, jalrera.SerialNumber, StringComparison.Ordinal))
            address = remembered.Address;
        if (string.IsNullOrWhiteSpace(address) ||
            string.Equals(address, jalrera.Address, StringComparison.OrdinalIgnoreCase))
            return;
        await QueueJalreraAddressAsync(jalrera.SerialNumber, address, cancellation);
    }
    private async Task<JalreraTerminalSettings> ReadEffectiveJalreraSettingsAsync(
        CancellationToken cancellation)
    {
        StationDeviceSnapshot station = await ReadEffectiveStationDevicesAsync(cancellation);
        // Payment interface 6 reads CodePay settings; every other value uses the JALRERA settings from
        // the station devices.
        return await _commercial!.Gateway.ReadPaymentInterfaceAsync(cancellation) == 6
            ? await _commercial.Gateway.ReadCodePaySettingsAsync(
                Station, cancellation, station)
            : station.JalreraSettings();
    }
    private async Task<StationDeviceSnapshot> ReadEffectiveStationDevicesAsync(
        CancellationToken cancellation)
    {
        if (_commercial is null || _store is null)
            throw new InvalidOperationException("The commercial station connection is unavailable.");
        return EffectiveStationDevices(await _commercial.Gateway.ReadStationDevicesAsync(
                Station, cancellation),
            _store.ReadStationDeviceEdit(_commercial.TargetId, Station));
    }
    private static StationDeviceSnapshot EffectiveStationDevices(
        StationDeviceSnapshot snapshot,
        StationDeviceEdit? edit)
    {
        // An applied, ignored or under-review edit leaves the station values as read; otherwise
        // pending desired values override them.
        if (edit is null || edit.Applied || edit.State is "Ignored" or "Review")
            return snapshot;
        Dictionary<string, string> values = new(
            snapshot.Values,
            StringComparer.Ordinal);
        foreach ((string name, StationDeviceValue change) in edit.Patch.Changes)
            values[name] = change.Desired;
        return new StationDeviceSnapshot(snapshot.Station, values);
    }
    private async Task QueueJalreraIdentityAsync(string serial, string address, CancellationToken cancellation)
    {
        if (_commercial is null || _store is null || string.IsNullOrWhiteSpace(serial)) return;
        SyncCloseoutClientSettings? client = _commercial.QueueClient;
        if (client is null) return;
        StationDeviceSnapshot current = await _commercial.Gateway.ReadStationDevicesAsync(Station, cancellation);
        Dictionary<string, StationDeviceValue> changes = new(StringComparer.Ordinal);
        // Only fields that differ are sent; serial is compared exactly while the address ignores
        // case.
        if (!string.Equals(current.Text("SNPAX"), serial, StringComparison.Ordinal))
            changes["SNPAX"] = new StationDeviceValue(current.Values.GetValueOrDefault("SNPAX"), serial);
        if (!string.Equals(current.Text("IPADDRESS"), address, StringComparison.OrdinalIgnoreCase))
            changes["IPADDRESS"] = new StationDeviceValue(current.Values.GetValueOrDefault("IPADDRESS"), address);
        if (changes.Count == 0) return;
        StationDevicePatch patch = _store.CompleteStationDevicePatch(
            _commercial.TargetId, Station, new StationDevicePatch(changes));
        StationMaintenance operation = new(
            Guid.NewGuid(), _commercial.TargetId, Station, Cashier)
        {
            DeviceSettings = patch
        };
        await Task.Run(() => _store.RecordStationMaintenance(operation, client.Peer.ClientId), cancellation);
        // The sync worker is started so the queued maintenance is sent without waiting for its
        // next run.
        OriginalSyncWorkerManager.EnsureRunning(false);
    }
    private async Task QueueJalreraAddressAsync(
        string serial,
        string address,
        CancellationToken cancellation)
    {
        if (_commercial is null || _store is null) return;
        SyncCloseoutClientSettings? client = _commercial.QueueClient;
        if (client is null) return;
        // An identical pending address change for this serial is already queued, so nothing is
        // recorded twice.
        if (await Task.Run(
                () => _store.ReadPendingCatalogQueue().Any(x =>
                    x.Maintenance?.JalreraAddress is { } pending &&
                    pending.Serial == serial && pending.Address == address),
                cancellation))
            return;
        StationMaintenance operation = new(
            Guid.NewGuid(),
            _commercial.TargetId,
            Station,
            Cashier,
            JalreraAddress: new JalreraAddressMaintenance(serial, address));
        await Task.Run(
            () => _store.RecordStationMaintenance(operation, client.Peer.ClientId),
            cancellation);
        OriginalSyncWorkerManager.EnsureRunning(false);
    }
    public async Task<string> CancelPaymentAsync(
        TenderEntry selected, Action<string> progress,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {

            RequireLocalWorkspace();

            // Cancelling is allowed only after the sale is settled.
            if (Current.Header.Status != SaleStatus.Settled.ToString())
                throw new InvalidOperationException(
                    "Finish the payment before canceling it.");

            // Only a PINPAD reference tender that has not yet been voided can be cancelled.
            if (selected.Kind != TenderKind.Jalrera ||
                JalreraPaymentVoids.IsVoided(Current, selected.OperationId))
                throw new InvalidOperationException(
                    "Only an approved PINPAD payment can be canceled.");

            await RequireRegister();
            Guid paymentId = selected.OperationId;
            // A cancellation already pending on this payment is reused so a retry sends the same
            // operation to the terminal rather than starting a second void.
            JalreraPaymentVoidOperation? operation =
                JalreraPaymentVoids.Pending(Current) is { } pending && pending.OriginalPaymentId == paymentId
                ? pending : null;
            return await ProcessJalreraVoidAsync(
                paymentId, operation,
                progress, cancellation);
        }
        finally { _gate.Release(); }
    }
    public async Task<string> ResumeJalreraVoidAsync(
        Action<string> progress, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            JalreraPaymentVoidOperation operation =
                JalreraPaymentVoids.Pending(Current)
                ?? throw new InvalidOperationException(
                    "There is no saved card cancellation to review.");
            return await ProcessJalreraVoidAsync(operation.OriginalPaymentId,
                operation, progress, cancellation);
        }
        finally { _gate.Release(); }
    }
    private async Task<string> ProcessJalreraVoidAsync(
        Guid paymentId, JalreraPaymentVoidOperation? operation,
        Action<string>? progress,
        CancellationToken cancellation)
    {
        RequireLocalWorkspace();
        return await CancelJalreraPaymentAsync(paymentId, operation, cancellation, progress ?? (_ => { }));
    }
    private Task<string> PrintAppliedJalreraVoidAsync(JalreraPaymentVoidOperation operation)
    {
        JalreraResponseDetail? detail = operation.Response?.Detail;
        if (detail is null)
        {
            RecordSaleFailure(
                "payment.void-output",
                new InvalidOperationException("The saved cancellation has no printable response detail."),
                "Cancellation is saved; missing receipt recorded for administrative review.");
            return Task.FromResult("Card payment cancelled");
        }
        ScheduleJalreraResponseOutput(Current.Header.SaleId, detail.Id);
        return Task.FromResult("Card payment cancelled");
    }
    internal async Task<string> DescribeSavedReceiptPrinterAsync(
        StationDeviceSnapshot expected, CancellationToken cancellation)
    {
        // The gate is held only to read the connection and check the station; the slower device
        // read runs after release.
        await _gate.WaitAsync(cancellation);
        CommercialStationStorage commercial;
        try
        {
            commercial = _commercial ?? throw new InvalidOperationException("The commercial station is not connected.");
            if (expected.Station != Station)
                throw new InvalidOperationException("The station changed. Reload Devices.");
        }
        finally { _gate.Release(); }
        ReceiptDevice saved = await commercial.ReadReceiptDeviceAsync(cancellation);
        string route = StationBluetoothSelection.Route(saved);
        if (route == "Not configured")
            return "Choose a printer, then Save / Send. No invoice printer is configured.";
        return StationBluetoothSelection.SameDestination(
            expected.ReceiptDevice(), saved)
            ? "Already saved · Invoice printer: " + route + ". Use Test invoice printer to check the saved destination."
            : "The saved invoice printer is " + route + ". Reload Devices before changing it; the displayed selection was not confirmed saved.";
    }
    internal async Task<SavedReceiptPrinter>
        ReadSavedReceiptPrinterAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        FirebirdSaleGateway gateway;
        bool pending;
        CommercialStationStorage commercial;
        int station;
        ReceiptOutputPolicy output;
        try
        {
            if (!Ready || _commercial is null)
                throw new InvalidOperationException("The commercial station is not connected.");
            commercial = _commercial;
            gateway = commercial.Gateway;
            station = Station;
            StationDeviceEdit? edit = _store.ReadStationDeviceEdit(
                _commercial.TargetId, station);
            // Pending is true only when an unapplied edit touches one of the receipt printer or
            // port fields listed.
            pending = edit is not null && !edit.Applied &&
                edit.Patch.Changes.Keys.Any(static key => key is
                    "PRINTERNAME" or "PRINTER" or "VPORT" or "P_PORT" or
                    "P_BAUD" or "P_DATA" or "P_STOP" or "P_FLOW" or "P_PARITY");
        }
        finally { _gate.Release(); }
        ReceiptDevice device = await commercial.ReadReceiptDeviceAsync(cancellation);
        output = await gateway.ReadReceiptOutputPolicyAsync(cancellation);
        return new SavedReceiptPrinter(device, output.NoPrinter, pending);
    }

    public async Task<ReceiptBrowserPage> ReadReceiptBrowserAsync(
        string? invoice, int page, DateOnly? date, decimal? amount,
        ReceiptDocumentKind? kind,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            OriginalPosSession? authority = _original;
            SqliteSaleStore workspaceStore = _store;
            string target = _commercial?.TargetId ?? "";
            int workspaceStation = Station;
            ReceiptBrowserPage result = await Task.Run(() =>
                workspaceStore.ReadReceiptBrowser(workspaceStation, target, invoice, page, date, amount,
                    kind, !kind.HasValue), cancellation);
            // If the session was swapped while the gate was held across the read, the page belongs
            // to the old workspace and is rejected.
            return ReferenceEquals(authority, _original) ? result :
                throw new SaleConflictException("The workspace changed. Open Ticket again.");
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<ReceiptDocument>> ReadReceiptDocumentsAsync(Guid saleId,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            return await Task.Run(() => _store.ReadReceiptDocuments(saleId), cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<PracticeReportDay> ReadPracticeReportDayAsync(DateTime day,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            OriginalPosSession? authority = _original;
            SqliteSaleStore workspaceStore = _store;
            int workspaceStation = Station;
            int cashier = Cashier;
            // The report day runs from local midnight to the next local midnight, e.g. 5 March
            // 00:00 to 6 March 00:00 in the station's local offset.
            DateTime midnight = DateTime.SpecifyKind(day.Date, DateTimeKind.Local);
            DateTimeOffset from = new(midnight);
            DateTimeOffset until = new(midnight.AddDays(1));
            RegisterJournal result = await Task.Run(() => workspaceStore.ReadJournal(workspaceStation,
                    from, until), cancellation);
            // A cancellation during the read throws here instead of returning a report.
            cancellation.ThrowIfCancellationRequested();
            return ReferenceEquals(_original, authority)
                ? new PracticeReportDay(result, workspaceStation, cashier,
                    DateOnly.FromDateTime(midnight), authority!.Identity)
                : throw new SaleConflictException("The workspace changed. Open the report again.");
        }
        finally { _gate.Release(); }
    }
    public event Action? RestaurantConfigurationChanged;
    private void RequireRestaurant()
    {
        // Anything other than an explicit restaurant flag, including no session, counts as not a
        // restaurant.
        if (_original?.Installation.Restaurant != true)
            throw new InvalidOperationException("This station is not configured for restaurant service.");
    }
}
