/*
 * Runs one cashier's sale workspace. It holds the opened original session, a local SQLite store, a
 * cart session and a commercial station connection, and sends catalog edits, CodePay payment
 * reviews, register reads and closes, synchronization status and station device settings through
 * them. Many entry points take a single-slot semaphore, call RequireRegister or
 * RequireLocalWorkspace, validate their input, and build an operation with a fresh Guid that is
 * stored locally before any network publish. InitializeAsync must run first: it reopens the
 * commercial storage, takes the store and session from it, and clears the recovery flag only at
 * the end. EndCashierSessionAsync drops that state again.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Station and Cashier read this field with the null-forgiving operator, so they throw before
    /// InitializeAsync and after EndCashierSessionAsync.
    /// </summary>
    private OriginalPosSession? _original;
    private const string Marker = "OblaRo WPF isolated practice workspace v1";
    /// <summary>
    /// The store and the session are taken from the commercial connection in InitializeAsync, so
    /// they share its lifetime, and EndCashierSessionAsync nulls all of them together.
    /// </summary>
    private SqliteSaleStore? _store;
    private CartSession? _session;
    private PracticeRegister? _register;
    private CommercialStationStorage? _commercial;
    /// <summary>
    /// Stays true while InitializeAsync is partway through, after EndCashierSessionAsync and after
    /// a register close, and Ready is false whenever it is set.
    /// </summary>
    private bool _recoveryRequired;
    private OriginalPosSession? _restaurantCatalogOwner;
    private RestaurantCatalogTree? _restaurantCatalogTree;
    /// <summary>
    /// Serializes state-changing work with one slot. SemaphoreSlim is not reentrant, so a method
    /// holding it must not call another method that also waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Checks the catalog editor's preconditions in order: register, then CreateItems
    /// authorization, then the connection. It returns nothing on success and throws otherwise, and
    /// authorization is requested even when the station is disconnected.
    /// </summary>
    public async Task AuthorizeCatalogMaintenanceAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.CreateItems);
            if (_commercial is null) throw new InvalidOperationException("Connect this station before editing the catalog.");
        }
        finally { _gate.Release(); }
    }

#pragma warning disable ECS1410 // Page and canonical cursor are explicit, read-only catalog arguments.
    /// <summary>
    /// The read-only catalog pass-throughs take no gate. When _commercial is null, the
    /// null-conditional yields null and the ?? throws at once instead of returning a faulted task.
    /// </summary>
    public Task<CatalogItemSearchPage> ReadCatalogItemsAsync(string query, CatalogItemSearch mode, int page, CancellationToken cancellation)
        => _commercial?.Gateway.ReadCatalogItemsPageAsync(query, mode, page, cancellation)
            ?? throw new InvalidOperationException("The catalog connection is unavailable.");
#pragma warning restore ECS1410
    public Task<CatalogItem> ReadCatalogItemAsync(int id, CancellationToken cancellation)
        => _commercial?.Gateway.ReadCatalogItemAsync(id, cancellation) ?? throw new InvalidOperationException("The catalog connection is unavailable.");

#pragma warning disable ECS1410 // Context is an explicit, read-only form dependency query.
    public Task<CatalogItemContext> ReadCatalogItemContextAsync(CatalogItem item, CancellationToken cancellation)
        => _commercial?.Gateway.ReadCatalogItemContextAsync(item, cancellation) ?? throw new InvalidOperationException("The catalog connection is unavailable.");
#pragma warning restore ECS1410

#pragma warning disable ECS1410 // Optional family scope and exact input cancellation are explicit.
    /// <summary>
    /// The gateway takes the cancellation token before the optional department, so the arguments
    /// are passed in a different order than this method receives them.
    /// </summary>
    public Task<IReadOnlyList<CatalogItemChoice>> ReadCatalogChoicesAsync(string field, string query, int? department, CancellationToken cancellation)
        => _commercial?.Gateway.FindCatalogItemChoicesAsync(field, query, cancellation, department)
            ?? throw new InvalidOperationException("The catalog connection is unavailable.");
#pragma warning restore ECS1410
    public Task<CatalogItemRelations> ReadCatalogItemRelationsAsync(int itemId, CancellationToken cancellation)
        => _commercial?.Gateway.ReadCatalogItemRelationsAsync(itemId, cancellation) ?? throw new InvalidOperationException("The catalog connection is unavailable.");
    public Task<IReadOnlyList<CatalogBarcode>> ReadCatalogBarcodesAsync(int itemId, CancellationToken cancellation)
        => _commercial?.Gateway.ReadCatalogBarcodesAsync(itemId, cancellation) ?? throw new InvalidOperationException("The catalog connection is unavailable.");
    public Task<IReadOnlyList<CatalogItemChoice>> ReadCatalogModifierChoicesAsync(string query, CancellationToken cancellation)
        => _commercial?.Gateway.FindCatalogModifierChoicesAsync(query, cancellation) ?? throw new InvalidOperationException("The catalog connection is unavailable.");
    /// <summary>
    /// Takes its barcode settings from the original session's installation rather than from the
    /// commercial connection.
    /// </summary>
    public string PrepareCatalogBarcode(string code)
        => CatalogBarcodeRules.Prepare(code, _original?.Installation.Barcodes ?? throw new InvalidOperationException("The catalog connection is unavailable."));

    /// <summary>
    /// Only one catalog save can be pending per station; a stored pending save blocks a new one.
    /// With a queue client, the change is recorded under that client's id and returned without
    /// publishing. Without one, the gateway must be online, and the change is recorded with no
    /// client id and then published. Each of the three catalog save methods calls this while
    /// holding the gate.
    /// </summary>
    private async Task<CatalogItemSave> SaveCatalogOperationAsync(CatalogItemChange change, CancellationToken cancellation)
    {
        if (_commercial is null || _store is null) throw new InvalidOperationException("The catalog connection is unavailable.");
        if (_store.ReadPendingCatalogItemSave(Station) is not null)
            throw new SaleConflictException("Check the saved catalog edit in Synchronization before editing another item.");
        var client = _commercial.QueueClient;
        if (client is not null)
            return await Task.Run(() => _store.RecordCatalogItemSave(change, client.Peer.ClientId), cancellation);
        // This check comes after the queue-client branch, so a station with a queue client can
        // still save while the gateway is offline.
        if (!_commercial.Gateway.Online)
            throw new InvalidOperationException("Connect SClient to SSocket before saving catalog changes from an offline station.");
        // PublishAsync is given the OperationId of the record just written, so the change is in
        // the store before any network call.
        var queued = await Task.Run(() => _store.RecordCatalogItemSave(change, null), cancellation);
        return await CatalogItemSaveRules.PublishAsync(_store, _commercial.Gateway, queued.Change.OperationId, cancellation);
    }

    public async Task<CatalogItemSave> SaveCatalogItemAsync(CatalogItem before, CatalogItem desired, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || _store is null || _original is null)
                throw new InvalidOperationException("The catalog connection is unavailable.");
            // The USERS field is set, formatted with the invariant culture, before ValidateChange
            // runs, so validation sees that value. The validated result replaces desired.
            desired = CatalogItemRules.ValidateChange(
                desired.Set("USERS", 999.ToString(CultureInfo.InvariantCulture)),
                before);
            // Each call creates a new Guid, so a retried save becomes a separate operation. Both
            // the before and desired items go into the change.
            var change = new CatalogItemChange(
                Guid.NewGuid(), _commercial.TargetId, Station, Cashier, before, desired, _original.Installation.Taxes);
            return await SaveCatalogOperationAsync(change, cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<CatalogItemSave> SaveCatalogRelationsAsync(
        CatalogItem item, CatalogItemRelationKind kind, CatalogItemRelations before,
        CatalogItemRelations desired, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || _original is null)
                throw new InvalidOperationException("The catalog connection is unavailable.");
            // Normalizing first means Validate checks the canonical edit. The item is passed as
            // both before and after because only its relations change.
            var edit = CatalogItemRelationRules.Normalize(new CatalogItemRelationsEdit(kind, before, desired));
            CatalogItemRelationRules.Validate(item, edit);
            var change = new CatalogItemChange(
                Guid.NewGuid(), _commercial.TargetId, Station, Cashier, item, item,
                _original.Installation.Taxes, Relations: edit);
            return await SaveCatalogOperationAsync(change, cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<CatalogItemSave> SaveCatalogBarcodesAsync(
        CatalogItem item, IReadOnlyList<CatalogBarcode> before, IReadOnlyList<CatalogBarcode> desired,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || _original is null)
                throw new InvalidOperationException("The catalog connection is unavailable.");
            // Both lists are normalized, so before and desired are compared in the same form when
            // validated.
            var edit = new CatalogBarcodeEdit(
                CatalogBarcodeRules.Normalize(before), CatalogBarcodeRules.Normalize(desired));
            CatalogBarcodeRules.Validate(item, edit);
            var change = new CatalogItemChange(
                Guid.NewGuid(), _commercial.TargetId, Station, Cashier, item, item,
                _original.Installation.Taxes, Barcodes: edit);
            return await SaveCatalogOperationAsync(change, cancellation);
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Queries the terminal, records the reply on the saved operation, and on Approved applies it
    /// and queues paid-sale completion. It returns the completed sale only if the workspace is then
    /// settled. It takes no gate itself and dereferences _session without a null check.
    /// </summary>
    private async Task<(CompletedSale? Sale, JalreraPaymentResponse Response)> RecoverCodePayAsync(JalreraPaymentOperation pending, Action<string> progress)
    {
        var response = await QueryOriginalCodePayAsync(pending, progress);
        await _session!.RecordJalreraAsync(pending.Id, response);
        if (response.State == JalreraPaymentState.Approved)
        {
            await _session.ApplyJalreraAsync(pending.Id);
            QueuePaidSaleCompletion();
        }
        PublishPaymentResult();
        progress(response.Message);
        return (Settled ? CompletedSale.Read(Current) : null, response);
    }

    /// <summary>
    /// Works in three phases. First, under the gate, it checks the target and provider and returns
    /// the current state if the operation is no longer Pending or Uncertain. Second, with the gate
    /// released, it queries the terminal. Third, under the gate again, it applies the reply only if
    /// the saved operation is unchanged. For example, a Pending operation P gets Approved: if
    /// Current still holds P, the reply is recorded and applied and the sale is returned; if P
    /// changed meanwhile, the result comes from the current operation and the reply is logged as
    /// unapplied.
    /// </summary>
    public async Task<TerminalPaymentReviewResult> ReviewCodePayAsync(
        TerminalPaymentReview target, Action<string> progress, CancellationToken cancellation)
    {
        progress = SafePaymentProgress(progress, target.SaleId);
        await _gate.WaitAsync(cancellation);
        JalreraPaymentOperation original;
        try
        {
            RequireLocalWorkspace();
            original = target.Require(Current);
            if (target.Provider != TerminalPaymentProvider.CodePay)
                throw new InvalidOperationException("This payment must be reviewed on its original JALRERA terminal.");
            if (original.State is not (JalreraPaymentState.Pending or JalreraPaymentState.Uncertain))
                return await ReadCurrentCodePayReviewAsync(original);
        }
        finally { _gate.Release(); }

        // Cancellation is honoured only up to the query. Afterwards the gate is taken with
        // CancellationToken.None, so a reply already received is not lost to cancellation.
        cancellation.ThrowIfCancellationRequested();
        JalreraPaymentResponse response;
        try { response = await QueryOriginalCodePayAsync(original, progress); }
        catch (Exception exception)
        {
            // A failed query changes nothing locally; it is logged against the sale and rethrown.
            RecordSaleFailure(
                "payment.CodePay-review", exception,
                "Original saved operation retained; read-only query unavailable.",
                target.SaleId);
            throw;
        }
        await _gate.WaitAsync(CancellationToken.None);
        TerminalPaymentReviewResult? result = null;
        Exception? applyFailure = null;
        string? unapplied = null;
        try
        {
            var currentOperation = target.Require(Current);
            // Compares the operation read now with the one captured before the query; any
            // difference means this reply is not recorded.
            if (currentOperation != original)
            {
                unapplied = "The original saved operation changed while the query was running.";
                result = await ReadCurrentCodePayReviewAsync(currentOperation);
            }
            else
            {
                await _session!.RecordJalreraAsync(original.Id, response);
                if (response.State == JalreraPaymentState.Approved)
                {
                    await _session.ApplyJalreraAsync(original.Id);
                    QueuePaidSaleCompletion();
                }
                PublishPaymentResult();
                progress(response.Message);
                // The third value is true only for an Approved reply.
                result = new(response, Settled ? CompletedSale.Read(Current) : null, response.State == JalreraPaymentState.Approved);
            }
        }
        catch (Exception exception)
        {
            // The failure is captured instead of thrown, so the gate is released before
            // diagnostics are written.
            unapplied = "The reply could not be applied to its original saved operation.";
            applyFailure = exception;
        }
        finally { _gate.Release(); }
        // Evidence is written both when the operation changed and when applying failed, and it is
        // written before any rethrow.
        if (unapplied is not null)
            await RecordUnappliedCodePayReview(target, original, response, unapplied);
        if (applyFailure is not null)
        {
            RecordSaleFailure(
                "payment.CodePay-review", applyFailure,
                "Original query identity retained; no new payment was sent.", target.SaleId);
            // Rethrows the captured exception with its original stack trace.
            ExceptionDispatchInfo.Capture(applyFailure).Throw();
        }
        // result is non-null here, because both branches of the try set it and an apply failure
        // has already thrown.
        return result!;
    }

    /// <summary>
    /// Builds a review result from the operation as it is already saved. With no stored reply, it
    /// substitutes an Uncertain response carrying a review message. Approved and Cancelled count as
    /// settled, and a sale is returned only when the operation is settled and the workspace is
    /// settled too.
    /// </summary>
    private async Task<TerminalPaymentReviewResult> ReadCurrentCodePayReviewAsync(JalreraPaymentOperation current)
    {
        var response = current.Response ?? new JalreraPaymentResponse(
            JalreraPaymentState.Uncertain, string.Empty,
            "The original CodePay payment still requires review.");
        if (current.State == JalreraPaymentState.Approved)
        {
            // Normal recovery can have stopped before the local apply.
            await _session!.ApplyJalreraAsync(current.Id);
            QueuePaidSaleCompletion();
            PublishPaymentResult();
        }
        var settled = current.State is JalreraPaymentState.Approved or JalreraPaymentState.Cancelled;
        return new(response, settled && Settled ? CompletedSale.Read(Current) : null, settled);
    }

    private static async Task RecordUnappliedCodePayReview(
        TerminalPaymentReview target, JalreraPaymentOperation original,
        JalreraPaymentResponse response, string reason)
    {
        // The operation id uses the N format (32 hex digits, no hyphens). The reference goes
        // through Safe, followed by the reason and the response evidence.
        var evidence = $"Operation {target.OperationId:N}; original reference " +
            $"{TerminalPaymentReviewPresentation.Safe(target.EcrReference)}; {reason} " +
            $"Evidence: {TerminalPaymentReviewPresentation.Evidence(response)}";
        // The checkpoint is written on the thread pool. If it returns false, the same evidence is
        // reported with an IOException so it still surfaces.
        if (!await Task.Run(() => PaidSaleDiagnostics.RecordCheckpoint(
                "payment.CodePay-review", target.SaleId, original.Invoice, evidence)))
            PaidSaleDiagnostics.Report("payment.CodePay-review", target.SaleId, original.Invoice,
                evidence, new IOException("CodePay review evidence is pending durable storage."));
    }

    /// <summary>
    /// Accepts only operations whose saved terminal has a CodePay configuration. The terminal is
    /// built off the calling thread and disposed after RecoverAsync.
    /// </summary>
    private static async Task<JalreraPaymentResponse> QueryOriginalCodePayAsync(JalreraPaymentOperation pending, Action<string> progress)
    {
        if (pending.Terminal.CodePay is null)
            throw new InvalidOperationException("The saved payment is not a CodePay transaction.");
        progress("Checking the original CodePay payment…");
        using var terminal = await Task.Run(() => new StationPaymentTerminal(pending.Terminal));
        var result = await terminal.RecoverAsync(pending);
        // An Approved reply that fails ValidateApproval with a SaleConflictException becomes
        // Uncertain, so callers never apply it and the operator is told not to charge again. Other
        // exceptions propagate.
        if (result.State == JalreraPaymentState.Approved)
        {
            try { JalreraPayments.ValidateApproval(pending, result); }
            catch (SaleConflictException)
            {
                result = result with
                {
                    State = JalreraPaymentState.Uncertain,
                    Message = "CodePay confirmation needs review. Do not charge again.",
                };
            }
        }
        return result;
    }

    private static WpfJalreraFlowException TerminalResponseFailure(
        JalreraPaymentResponse response, bool retryAllowed, TerminalPaymentReview target)
    {
        var title = TerminalPaymentReviewPresentation.ResponseText(response);
        var guidance = TerminalPaymentReviewPresentation.Guidance(response);
        // The message is the title alone when the guidance is blank, and otherwise the title and
        // guidance joined by a newline. The parts, the reference and the review target are also
        // kept separately on the exception.
        return new(string.IsNullOrWhiteSpace(guidance) ? title : title + "\n" + guidance, retryAllowed)
        {
            JalreraResponseText = title,
            JalreraGuidance = guidance,
            JalreraEcrReference = target.EcrReference,
            ReviewTarget = target,
        };
    }

    private int Station => _original!.Station;
    private int Cashier => _original!.Cashier.Id;
    /// <summary>
    /// Prefers the commercial register's opening cash, then the practice register's, and otherwise
    /// 0.
    /// </summary>
    public decimal OpeningCash => _commercial?.Register?.OpeningCash ?? _register?.OpeningCash ?? 0m;
    public bool Ready => _session is not null && !_recoveryRequired;
    public SaleSnapshot Current => _session?.Current ?? throw new InvalidOperationException("Open the sale workspace first.");
    /// <summary>
    /// With no session, every total is zero; otherwise unpaid totals are computed from the current
    /// lines.
    /// </summary>
    public SaleTotals Totals => _session is null ? new SaleTotals(0m, 0m, 0m, 0m, 0m) : Pos01Calculator.UnpaidTotals(Current.Lines);
    /// <summary>
    /// With no session, the status is null, matches neither pattern, and Settled is false.
    /// </summary>
    public bool Settled => _session?.Current.Header.Status is "CashSettled" or "TenderSettled";
    /// <summary>
    /// Amount due for a cash tender, or 0 with no session.
    /// </summary>
    public decimal Balance => _session is null ? 0m : DualPricing.Due(Current, TenderKind.Cash);
    public event Action? Changed;
    public event Action<string>? OperatorNotice;
    public Func<PosOperation, Func<string, CancellationToken, Task<bool>>, Task<bool>>? RequestAuthorizationAsync { get; set; }

    /// <summary>
    /// Requests CashOut authorization before checking the connection, and does not take the gate.
    /// </summary>
    public async Task<IReadOnlyList<CommercialRegister>> ReadRegistersAsync(CancellationToken cancellation)
    {
        await Authorize(PosOperation.CashOut);
        if (_commercial is null) throw new InvalidOperationException("The commercial register is not connected.");
        return await _commercial.ListRegistersAsync(cancellation);
    }

    public async Task<RegisterView> ReadRegisterViewAsync(Guid id, CancellationToken cancellation)
    {
        // Unlike the list and close methods, reading a single register view requests no
        // authorization.
        if (_commercial is null) throw new InvalidOperationException("The commercial register is not connected.");
        var (report, close, print) = await _commercial.ReadRegisterViewAsync(id, cancellation);
        return new(report, close, print);
    }

    /// <summary>
    /// Not gated. A successful close sets _recoveryRequired, so Ready stays false until
    /// InitializeAsync runs again and opens the next register. If the close throws, the flag is
    /// left unchanged.
    /// </summary>
    public async Task<RegisterCloseResult> CloseRegisterAsync(Guid id, long revision, decimal counted, CancellationToken cancellation)
    {
        if (_commercial is null) throw new InvalidOperationException("The commercial register is not connected.");
        await Authorize(PosOperation.CashOut);
        var (close, printed, print) = await _commercial.CloseRegisterAsync(id, revision, counted, cancellation);
        // A generation was closed and the next one must be opened before POS.
        _recoveryRequired = true;
        Publish();
        return new(close, printed, print);
    }

    public Task<string> PrintRegisterAsync(CommercialRegisterReport report, CommercialRegisterClose close, bool automatic, CancellationToken cancellation)
        => _commercial?.PrintRegisterAsync(report, close, automatic, cancellation)
           ?? throw new InvalidOperationException("The commercial register is not connected.");

    public async Task<WpfSynchronizationStatus> ReadSynchronizationStatusAsync(CancellationToken cancellation)
    {
        // Copying the connection into a local keeps the background work on the same object even if
        // the field is reset while it runs.
        var commercial = _commercial ?? throw new InvalidOperationException("The commercial connection is not open.");
#pragma warning disable ECS1409 // Synchronous SQLite and parser work runs against the snapshot of the open connection.
        return await Task.Run(async () =>
        {
            // Check the verified SServer before any slow local queue/status work.
            await commercial.RefreshApprovedSynchronizationAsync(cancellation)
                .ConfigureAwait(false);
            var client = commercial.QueueClient;
            string connection = commercial.PairingStatusReason;
            var worker = OriginalSyncWorkerManager.ReadWorkerHealth(commercial.VerifiedSyncConnectionKey);
            var pending = await commercial.ReadPendingOperationsAsync(cancellation).ConfigureAwait(false);
            // A cancelled call throws here rather than returning a status built from the data
            // already read.
            cancellation.ThrowIfCancellationRequested();
            // The client id falls back to the pairing reason text, and the station falls back to
            // this workspace's Station when there is no queue client.
            return new WpfSynchronizationStatus(
                commercial.TargetId,
                commercial.Gateway.Online,
                client?.Peer.ClientId ?? connection,
                client is null ? "No verified sales endpoint" : $"{client.Host}:{client.Port}",
                client?.Peer.Station ?? Station,
                pending,
                client is not null,
                connection,
                worker);
        }, cancellation);
#pragma warning restore ECS1409
    }

    /// <summary>
    /// Merges the server's device settings with any local, not yet synchronized edit, and returns
    /// the merged view together with that local edit.
    /// </summary>
    public async Task<WpfStationDeviceDraft> ReadStationDeviceSettingsAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.StationMaintenance);
            if (_commercial is null) throw new InvalidOperationException("The commercial station is not connected.");
            var remote = await _commercial.Gateway.ReadStationDevicesAsync(Station, cancellation);
            // The store was set from this same connection in InitializeAsync.
            var local = _store!.ReadStationDeviceEdit(_commercial.TargetId, Station);
            return new(EffectiveStationDevices(remote, local), local);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Validates the patch and checks that the snapshot belongs to this station. It completes the
    /// patch from the store, saves the settings locally, then queues synchronization without
    /// awaiting it. The returned text names the route of the receipt device.
    /// </summary>
    public async Task<string> SaveStationDeviceSettingsAsync(
        StationDeviceSnapshot snapshot, StationDevicePatch patch, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            patch.Validate();
            if (_commercial is null) throw new InvalidOperationException("The commercial station is not connected.");
            // A snapshot taken for station 3 is rejected while this workspace is station 4.
            if (snapshot.Station != Station)
                throw new InvalidOperationException("The station changed. Reload Devices before saving.");
            var complete = _store!.CompleteStationDevicePatch(_commercial.TargetId, Station, patch);
            var operation = new StationMaintenance(
                Guid.NewGuid(), _commercial.TargetId, Station, Cashier) { DeviceSettings = complete };
            // Local settings are durable before any network wait. Sync confirms
            // later.
            await Task.Run(() =>
            {
                _store.SaveLocalStationDeviceSettings(operation, snapshot);
            }, cancellation);
            // Queued only after the local save succeeds, so synchronization always follows a
            // stored edit.
            _commercial.QueueLocalStationSettings();
            return "Saved locally · Invoice printer: " +
                StationBluetoothSelection.Route(snapshot.ReceiptDevice()) +
                ". Server synchronization is pending confirmation.";
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns at once if the same session is already Ready. Otherwise it clears state, closes any
    /// previous connection, opens the existing storage, and requires an open register. Only the
    /// listed PINPAD address failures are tolerated; any other failure propagates with
    /// _recoveryRequired still true, so Ready stays false.
    /// </summary>
    public async Task InitializeAsync(OriginalPosSession original)
    {
        await _gate.WaitAsync();
        try
        {
            // Login repair is ordered in App for each new session. Refresh the
            // WPF catalog authority rather than accepting a connection object
            // that may predate that repair.
            if (Ready && ReferenceEquals(_original, original)) return;
            _original = original;
            _session = null;
            _store = null;
            _register = null;
            // The old connection is closed before its replacement is opened.
            if (_commercial is not null) await _commercial.CloseAsync();
            _commercial = await CommercialStationStorage.OpenExistingAsync(original, ((App)System.Windows.Application.Current).Ownership, CancellationToken.None);
            // Forwarding through this workspace's own events means subscribers do not have to
            // re-subscribe for each new connection.
            _commercial.OperatorNotice += message => OperatorNotice?.Invoke(message);
            _commercial.RestaurantConfigurationChanged +=
                () => RestaurantConfigurationChanged?.Invoke();
            // When this throws, _commercial is set but the store and session are still null and
            // Ready is false.
            if (!await _commercial.EnsureOpenRegisterAsync(CancellationToken.None))
                throw new SaleConflictException("Finish the saved register close before opening Main.");
            _store = _commercial.Store;
            _session = _commercial.Session;
            _recoveryRequired = true;
            try { await QueueRememberedJalreraAddressAsync(CancellationToken.None); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or ArgumentException)
            {
                LocalRecoveryEvents.Record(
                    "PINPAD address",
                    "The detected PINPAD address remains local and Sync will retry after login.",
                    Station, _commercial.TargetId, exception);
            }
            // Only an unsettled sale has its sale settings reconfigured.
            if (!Settled) await _session.ConfigureSaleSettingsAsync();
            await PreparePracticeRestaurantGratuityAsync(_session);
            // Cleared only after every recovery step, so the calls that follow run with Ready
            // true.
            _recoveryRequired = false;
            StartSavedDeliveryInBackground();
            QueuePaidSaleCompletion();
            PublishPaymentResult();
        }
        finally { _gate.Release(); }
    }

    // Ends the WPF account without restoring or closing the original UI.
    public async Task EndCashierSessionAsync()
    {
        // Closes the connection before dropping references, and sets the recovery flag so Ready is
        // false until the next InitializeAsync.
        await _gate.WaitAsync();
        try
        {
            if (_commercial is not null) await _commercial.CloseAsync();
            _recoveryRequired = true;
            _commercial = null;
            _session = null;
            _store = null;
            _register = null;
            _original = null;
            Lines.Clear();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds a cart session over the store using the installation's department discounts,
    /// mix-match, ValueFeeC and tax settings. The store and the original session must both be set.
    /// </summary>
    private CartSession NewSession(SaleSnapshot sale) => new(_store!, sale, _original!.Installation.DepartmentDiscounts, _original.Installation.MixMatch, _original.Installation.ValueFeeC, _original.Installation.Taxes);
}
