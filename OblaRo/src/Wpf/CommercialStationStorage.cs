/*
 * Opens one station's existing commercial SQLite journal and serves register, receipt-number,
 * paid-sale, closeout and printing requests, while background loops started at open handle output
 * and synchronization. Foreground register work runs one call at a time through _gate, and each
 * call checks ownership before it touches the store. Output requests start under _lifecycle and
 * are tracked in _inFlightOutputs; cancelling a caller's wait never cancels the store or printer
 * work behind it. Paid sales are queued by id, and a worker turns each one into per-channel
 * receipt and kitchen output; each channel is claimed in the store before sending and confirmed
 * after. Shutdown sets the disposed flag, cancels the shared stop token and awaits every worker
 * and tracked output.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Threading;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using OblaRo.Sync;
using Microsoft.Data.Sqlite;

namespace OblaRo.Wpf;

/// <summary>
/// Exclusive commercial executable composition. Original journal access,
/// number authorities and register-aware sale persistence stay behind this
/// private boundary so callers cannot open or reset an empty station.
/// </summary>
internal sealed class CommercialStationStorage : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Supplies the station, cashier, installation settings, catalog and source checks. Sales,
    /// sessions and EBT inquiries are compared against its station and cashier before they are
    /// accepted.
    /// </summary>
    private readonly OriginalPosSession _original;
    /// <summary>
    /// Supplies the journal path, the number-store path, the gateway, the sale queue client and the
    /// sync pairing state that the members below read.
    /// </summary>
    private readonly OriginalCommercialConnection _connection;
    /// <summary>
    /// Require is called when the journal is opened and again through RequireOwner before each
    /// guarded operation.
    /// </summary>
    private readonly CommercialOwnership _ownership;
    /// <summary>
    /// The one journal store shared by foreground calls, background loops and the dispatchers.
    /// </summary>
    private readonly SqliteSaleStore _store;
    /// <summary>
    /// One-slot gate that runs opening, opening-cash changes, receipt assignment, paid-sale
    /// preservation and register close one at a time. DrainCommandsAsync takes and releases it so
    /// that shutdown waits for the call that holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Lock for worker creation, the _outputTask chain and the close latch. _disposed is set under
    /// this lock, so a schedule call either finishes before close starts or fails in RequireOwner.
    /// </summary>
    private readonly object _lifecycle = new();
    /// <summary>
    /// Created by Numbers() on first use. Both callers of Numbers() hold _gate, so only one
    /// instance is created.
    /// </summary>
    private CommercialNumberStore? _numbers;
    /// <summary>
    /// Created once by StartSavedReceiptDelivery or by a deferred register close, and disposed when
    /// the lifetime drains.
    /// </summary>
    private CommercialReceiptDispatcher? _receipts;
    private CommercialDetailDispatcher? _details;
    /// <summary>
    /// Tail of the cancellation-receipt chain. Each new request awaits the previous tail before
    /// printing, so these prints run one at a time in request order.
    /// </summary>
    private Task _outputTask = Task.CompletedTask;
    /// <summary>
    /// Sale ids waiting for RunPaidOutputAsync to ensure their paid handoff. An id whose failure is
    /// classed as "Pending" is put back for a later pass.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _paidCompletions = new();
    /// <summary>
    /// Binary wake signal with a maximum count of 1. A release while it is already set throws
    /// SemaphoreFullException, which WakePaidOutput ignores, so several wakes collapse into one
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim _paidOutputSignal = new(0, 1);
    private readonly SemaphoreSlim _appliedEwicSignal = new(0, 1);
    /// <summary>
    /// Single stop source for every background loop and for station settings delivery.
    /// DrainLifetimeAsync cancels it first.
    /// </summary>
    private readonly CancellationTokenSource _paidOutputStop = new();
    /// <summary>
    /// Combined task for the paid output and eWIC loops. It is created once and completes only when
    /// both loops have stopped.
    /// </summary>
    private Task? _paidOutputWorker;
    /// <summary>
    /// Incremented atomically so that each tracked output gets a distinct key, even when two
    /// outputs start on different threads.
    /// </summary>
    private long _outputIdentity;
    /// <summary>
    /// Output tasks still running, keyed by _outputIdentity. Shutdown waits for this map to empty,
    /// so a print started just before close still reaches its confirmation.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _inFlightOutputs = new();
    /// <summary>
    /// Sale ids whose applied eWIC work must be recovered before the loop reads pending eWIC rows.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _appliedEwicRecovery = new();
    private Task? _syncRecoveryWorker;
    /// <summary>
    /// Connection key last attached to the sync worker. Volatile reads and writes are used because
    /// the recovery loop and direct callers may run on different threads.
    /// </summary>
    private string? _attachedSyncConnection;
    /// <summary>
    /// Time of the last reported attachment error. It starts at the default value, so the first
    /// error is always reported, and later reports are limited to one every five minutes.
    /// </summary>
    private DateTimeOffset _syncAttachmentErrorAt;
    private Task? _kitchenDisplayWorker;
    private Task? _restaurantConfigurationWorker;
    private Task? _restaurantPrintWorker;
    /// <summary>
    /// Lets only one station settings delivery run at a time. A second request returns at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _localStationSettingsGate = new(1, 1);
    /// <summary>
    /// Volatile so that background loops see the close flag without taking _lifecycle.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// The single close task that every CloseAsync caller shares.
    /// </summary>
    private Task? _closeTask;

    /// <summary>
    /// Raised by Notify with kitchen print progress or with the store's current notice. Exceptions
    /// from subscribers are swallowed there.
    /// </summary>
    public event Action<string>? OperatorNotice;

    /// <summary>
    /// Registers a command under a new id. The continuation reads Exception, so a faulted output is
    /// observed, and then removes the entry. ExecuteSynchronously runs the cleanup on the thread
    /// that completes the command.
    /// </summary>
    private void TrackOutput(Task command)
    {
        var id = Interlocked.Increment(ref _outputIdentity);
        _inFlightOutputs[id] = command;
        command.ContinueWith(completed =>
        {
            _ = completed.Exception;
            _inFlightOutputs.TryRemove(id, out _);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Show cancellation only to the caller; keep the store operation alive.</summary>
    private async Task ObserveOutputAsync(Task command, CancellationToken wait)
    {
        // Tracking comes before the wait, so shutdown still sees the command when this caller's
        // wait is cancelled or times out.
        TrackOutput(command);
        // WaitAsync ends only this caller's wait when the token fires; the command itself keeps
        // running until its own completion.
        await command.WaitAsync(wait);
    }

    /// <summary>
    /// The live cart. After construction it changes only through ReplaceSession.
    /// </summary>
    public CartSession Session { get; private set; }

    internal void ReplaceSession(CartSession session)
    {
        RequireOwner();
        // A recovered session is accepted only when its header carries this station and this
        // cashier id; otherwise the current session stays in place.
        if (session.Current.Header.Station != _original.Station ||
            session.Current.Header.Cashier != _original.Cashier.Id) throw new SaleConflictException(
                "The recovered sale belongs to another station or cashier.");
        Session = session;
    }
    /// <summary>
    /// Journal for tip authorizations, opened on the same path as the sale store.
    /// </summary>
    internal TipAuthorizationJournal TipAuthorizations { get; }
    /// <summary>
    /// Cached copy of the register last read or opened. It is cleared after a close, and
    /// AssignReceiptAsync compares the stored register against it.
    /// </summary>
    public CommercialRegister? Register { get; private set; }
    public string JournalPath => _connection.SaleStorePath;
    internal SqliteSaleStore Store => _store;
    internal string TargetId => _connection.Gateway.TargetId;
    internal FirebirdSaleGateway Gateway => _connection.Gateway;
    /// <summary>
    /// Calls ReadSaleClient on every access, so each read reflects the connection's state at that
    /// moment rather than a cached value.
    /// </summary>
    internal SyncCloseoutClientSettings? QueueClient => _connection.ReadSaleClient();
    internal string? PairingStatusReason => _connection.PairingStatusReason;
    internal string? VerifiedSyncConnectionKey => _connection.VerifiedConnectionKey;

    // Periodically refresh the approved sync pairing and queue the local
    // station settings for delivery.
    private async Task RunSynchronizationRecoveryAsync()
    {
        // One tick every 20 seconds. A refresh that runs longer than the period is followed by the
        // next tick without overlapping it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        try
        {
            while (!_paidOutputStop.IsCancellationRequested)
            {
                try
                {
                    // The pairing refresh runs before settings are queued, so settings delivery on
                    // the same tick can use a newly approved queue client.
                    await RefreshApprovedSynchronizationAsync(_paidOutputStop.Token).ConfigureAwait(false);
                    QueueLocalStationSettings();
                }
                catch (OperationCanceledException) when (_paidOutputStop.IsCancellationRequested)
                {
                    // Only cancellation caused by the shared stop ends the loop. Any other
                    // failure, including cancellation from a timeout, is reported and retried on
                    // the next tick.
                    break;
                }
                catch (Exception error)
                {
                    PaidSaleDiagnostics.Report(
                        "Sync station recovery",
                        Guid.Empty,
                        "",
                        "Automatic recovery will retry with the original station, approval and journal.",
                        error);
                }

                // WaitForNextTickAsync returns false once the timer is disposed, and it throws on
                // stop; the outer handler catches that throw.
                if (!await timer.WaitForNextTickAsync(_paidOutputStop.Token).ConfigureAwait(false)) break;
            }
        }
        catch (OperationCanceledException) when (_paidOutputStop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns early when the storage is closed or the approved pairing was not refreshed. It
    /// attaches the journal only when the verified key differs from the one already attached, so
    /// later ticks with the same key do nothing.
    /// </summary>
    internal async Task RefreshApprovedSynchronizationAsync(CancellationToken cancellation)
    {
        if (_disposed || !await _connection.TryRefreshApprovedPairingAsync(cancellation).ConfigureAwait(false)) return;
        var verified = _connection.VerifiedConnectionKey;
        if (verified is null || Volatile.Read(ref _attachedSyncConnection) == verified) return;
        try
        {
            // The attach gets five seconds and also ends when the caller's token fires.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await OriginalSyncWorkerManager.AttachSaleStoreAsync(
                _connection.SaleStorePath, timeout.Token, expectedConnectionKey: verified
            ).ConfigureAwait(false);
            // The key is stored only after a successful attach, so a failed attach is tried again
            // on the next call.
            Volatile.Write(ref _attachedSyncConnection, verified);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. When just the five-second timeout
            // fires, the general handler below treats it as an ordinary failure.
            throw;
        }
        catch (Exception error)
        {
            var now = DateTimeOffset.UtcNow;
            // Example: with failures every 20 seconds from t=0, reports are made at 0:00, at 5:00
            // and then every five minutes; the failures in between are not reported.
            if (now - _syncAttachmentErrorAt >= TimeSpan.FromMinutes(5))
            {
                _syncAttachmentErrorAt = now;
                PaidSaleDiagnostics.Report(
                    "Sync journal attachment",
                    Guid.Empty,
                    "",
                    "Retry pending. The original journal, approved identity and queued work were preserved.",
                    error);
            }
        }
    }

    /// <summary>
    /// Private, so every instance comes through OpenExistingAsync after the journal has been
    /// checked and loaded.
    /// </summary>
    private CommercialStationStorage(
        OriginalPosSession original,
        OriginalCommercialConnection connection,
        CommercialOwnership ownership,
        SqliteSaleStore store,
        SaleSnapshot sale)
    {
        _original = original;
        _connection = connection;
        _ownership = ownership;
        _store = store;
        TipAuthorizations = new TipAuthorizationJournal(connection.SaleStorePath);
        // The cart starts from the sale loaded from the journal, together with the installation's
        // discount, mix-and-match, fee and tax rules.
        Session = new CartSession(
            store,
            sale,
            original.Installation.DepartmentDiscounts,
            original.Installation.MixMatch,
            original.Installation.ValueFeeC,
            original.Installation.Taxes);
    }

    /// <summary>Open only the original configured journal; never auto-create one.</summary>
    public static async Task<CommercialStationStorage> OpenExistingAsync(
        OriginalPosSession original,
        CommercialOwnership ownership,
        CancellationToken cancellation)
    {
        // Ownership and the unchanged source are checked before the connection is prepared. The
        // existing-installation check makes sure the open never creates a new station.
        ownership.Require();
        await original.Source.EnsureUnchangedAsync(cancellation);
        var connection = await original.PrepareCommercialConnectionAsync(cancellation);
        connection.RequireExistingInstallation();
        try
        {
            var opened = await Task.Run(() =>
            {
                // Ownership is checked again inside the pool task because that task may start
                // after the caller's checks.
                ownership.Require();
                cancellation.ThrowIfCancellationRequested();
                var store = new SqliteSaleStore(connection.SaleStorePath);
                // Superseded device edits are recovered first, then the receipt format is set with
                // this cashier's id and name, and only then is the sale loaded.
                store.RecoverSupersededStationDeviceEdits();
                store.ConfigureReceiptFormat(original.Station, original.Installation.ReceiptFormat with {
                    Cashier = original.Cashier.Id,
                    CashierName = original.Cashier.Name});
                // Loads the commercial sale for this target, station and cashier using the
                // installation's taxes.
                var sale = store.LoadCommercialSale(connection.Gateway.TargetId, original.Station, original.Cashier.Id, original.Installation.Taxes);
                return (store, sale);
            }, cancellation);
            var opening = new CommercialStationStorage(original, connection, ownership, opened.store, opened.sale);
            // The catalog reads local receipts for this target from the store that was just
            // opened.
            original.Catalog.AttachLocalReceipts(opened.store.LocalReceiptSource(
                connection.Gateway.TargetId));
            // Background loops start only after the instance is fully built. Kitchen display and
            // restaurant print loops always run, and the configuration loop runs only for
            // restaurant installations.
            opening._syncRecoveryWorker = Task.Run(opening.RunSynchronizationRecoveryAsync);
            opening._kitchenDisplayWorker = Task.Run(opening.RunKitchenDisplayAsync);
            opening._restaurantPrintWorker = Task.Run(opening.RunRestaurantPrintAsync);
            if (original.Installation.Restaurant)
                opening._restaurantConfigurationWorker = Task.Run(opening.RunRestaurantConfigurationAsync);
            return opening;
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through as it is, instead of becoming a journal-open failure.
            throw;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidDataException
                or InvalidOperationException or SqliteException)
        {
            // Only IO, access, data, invalid-operation and SQLite errors are recorded and wrapped
            // with the journal path so that recovery choices can be shown. Other exceptions
            // propagate unchanged.
            LocalRecoveryEvents.Record("commercial journal",
                "The active local journal could not be opened. Recovery choices will be shown.",
                original.Station, connection.Gateway.TargetId, error);
            throw new CommercialJournalOpenException(connection.SaleStorePath, error);
        }
    }

    private void RequireOwner()
    {
        // The disposed check comes first, so after CloseAsync every guarded call fails with
        // ObjectDisposedException before it reaches ownership or the store.
        ObjectDisposedException.ThrowIf(_disposed, this);
        _ownership.Require();
    }

    private async Task RequireOriginalConnection(CancellationToken cancellation)
    {
        RequireOwner();
        await _original.Source.EnsureUnchangedAsync(cancellation);
        // The sale client is read and then discarded, so a failure to read it stops the operation
        // before any register or receipt change.
        _ = await Task.Run(() => _connection.ReadSaleClient(), cancellation);
    }

    private CommercialNumberStore Numbers() => _numbers ??= new CommercialNumberStore(_connection.NumberStorePath);

    /// <summary>
    /// Returns false when a stored register exists but is not open, for example when a close is
    /// still being finished. With no register it reserves a closeout number and opens a new one; in
    /// either open case it configures sale settings and returns true.
    /// </summary>
    public async Task<bool> EnsureOpenRegisterAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            RequireOwner();
            await RequireOriginalConnection(cancellation);
            var current = await Task.Run(_store.ReadCommercialRegister, cancellation);
            Register = current;
            if (current is { State: not CommercialRegisterState.Open }) return false;
            if (current is null)
            {
                // The number seed comes from the connection. Ownership is checked again after that
                // await because it could have changed during the read.
                var seed = await _connection.ReadNumberSeedAsync(cancellation);
                RequireOwner();
                // The closeout number is reserved under a new guid before the register row is
                // written, using the seed's fixed opening cash.
                var number = await Task.Run(() => Numbers().ReserveCloseout(Guid.NewGuid(), seed), cancellation);
                current = await Task.Run(() => _store.OpenCommercialRegister(
                    number,
                    _original.Cashier.Id,
                    seed.FixedOpeningCash),
                    cancellation);
                Register = current;
            }
            await Session.ConfigureSaleSettingsAsync();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ChangeOpeningCashAsync(decimal amount, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            RequireOwner();
            await RequireOriginalConnection(cancellation);
            // Both a missing register and a non-open register are rejected before the command is
            // built.
            var current = await Task.Run(_store.ReadCommercialRegister, cancellation)
                ?? throw new InvalidOperationException("Open the commercial register first.");
            if (current.State != CommercialRegisterState.Open)
                throw new SaleConflictException("Finish the saved register close before changing starting cash.");
            // The command carries the register id and the revision that was just read, together
            // with this station and cashier.
            var command = new OpeningCashCommand(Guid.NewGuid(), _original.Station, _original.Cashier.Id,
                current.Number.RegisterId, current.Revision, amount);
            Register = await Task.Run(() => _store.ChangeCommercialOpening(command), cancellation);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Assigns the current sale a receipt number on the open register, or returns the receipt it
    /// already has. The stored register must still match the cached Register. Example: with a
    /// cached revision of 4, a stored revision of 3 is rejected and a stored revision of 5 is
    /// accepted and cached.
    /// </summary>
    public async Task<CommercialReceipt> AssignReceiptAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            RequireOwner();
            await RequireOriginalConnection(cancellation);
            var current = await Task.Run(_store.ReadCommercialRegister, cancellation)
                ?? throw new SaleConflictException("The commercial register is not open.");
            if (current.State != CommercialRegisterState.Open ||
                Register is null || current.Number.RegisterId != Register.Number.RegisterId ||
                current.Revision < Register.Revision)
                throw new SaleConflictException("The commercial register changed. Review it before continuing.");
            Register = current;
            var sale = Session.Current;
            var existing = await Task.Run(() => _store.ReadCommercialReceipt(sale.Header.SaleId), cancellation);
            // A receipt already saved for this sale is returned instead of a second number being
            // reserved, but only when it has this target and the current closeout.
            if (existing is not null)
            {
                if (existing.TargetId != _connection.Gateway.TargetId ||
                    existing.Closeout != current.Number.Closeout)
                    throw new SaleConflictException(
                        "This saved payment belongs to another register. Review its receipt before continuing.");
                return existing;
            }
            var queue = await Task.Run(() => _connection.ReadSaleClient(), cancellation);
            // A configured sales queue is required only when the gateway is offline or the
            // installation defers posting. Online, non-deferred payments may go ahead without one.
            if (!_connection.Gateway.Online || _original.Installation.DeferredPosting)
            {
                if (queue is null) throw new InvalidOperationException(
                    "Connect this installation's configured sales queue before accepting a live payment.");
            }
            var seed = await _connection.ReadNumberSeedAsync(cancellation);
            RequireOwner();
            // The receipt number is reserved against the sale header, the current register number
            // and the seed, with the local time.
            var receipt = await Task.Run(() => Numbers().ReserveReceipt(
                sale.Header,
                current.Number,
                seed,
                DateTimeOffset.Now,
                0,
                0),
                cancellation);
            // The queue peer's client id is passed when a queue exists, and null otherwise.
            await Task.Run(() => _store.AssignCommercialReceipt(sale, receipt, queue?.Peer.ClientId), cancellation);
            return receipt;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Make only a fully paid sale eligible for posting and receipt recovery.</summary>
    public async Task<CommercialSalePosting> PreservePaidReceiptAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            RequireOwner();
            var sale = Session.Current;
            // Only the "TenderSettled" and "CashSettled" statuses count as fully paid; any other
            // status throws before the store is touched.
            if (sale.Header.Status is not ("TenderSettled" or "CashSettled"))
                throw new InvalidOperationException("The sale is not fully paid.");
            return await Task.Run(() => _store.EnsurePaidReceiptHandoff(sale.Header.SaleId), cancellation);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does not take _gate. Each check adds one fixed operator label, and an empty list means
    /// nothing is waiting for confirmation or review.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadPendingOperationsAsync(CancellationToken cancellation)
    {
        RequireOwner();
        return await Task.Run(() =>
        {
            var pending = new List<string>();
            if (_store.ReadAccountPayments(null, true) is { Count: > 0 })
                pending.Add("Account payment needs confirmation");
            if (_store.ReadPendingOrderSave(_original.Station) is not null)
                pending.Add("Original order save needs confirmation");
            if (_store.ReadPaidOuts(true) is { Count: > 0 })
                pending.Add("Paid out needs confirmation");
            if (_store.ReadPendingCatalogItemSave(_original.Station) is not null)
                pending.Add("Catalog item save needs confirmation");
            if (JalreraPayments.Pending(Session.Current) is not null)
                pending.Add("Saved terminal transaction needs review");
            if (EwicPayments.Pending(Session.Current) is not null)
                pending.Add("Saved eWIC transaction needs review");
            return (IReadOnlyList<string>)pending;
        }, cancellation);
    }

    /// <summary>
    /// Enqueue, worker creation and wake happen under _lifecycle, so a concurrent close either sees
    /// the id queued or makes this call throw.
    /// </summary>
    public void ScheduleAppliedEwicPersistence(Guid saleId)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            _appliedEwicRecovery.Enqueue(saleId);
            EnsurePaidOutputWorker();
            WakePaidOutput();
        }
    }

    /// <summary>
    /// Runs one eWIC pass: first the recovery ids queued so far, then up to 20 pending applied-eWIC
    /// rows for this target.
    /// </summary>
    private async Task ProcessAppliedEwicAsync()
    {
        // The pass is limited to the count taken at its start. Example: with three ids queued and
        // one re-enqueued as "Pending", the loop stops after three tries and the re-enqueued id
        // waits for the next pass.
        for (var count = _appliedEwicRecovery.Count; count > 0 &&
            _appliedEwicRecovery.TryDequeue(out var id); count--)
        {
            try { _store.RecoverAppliedEwicWork(id); }
            catch (Exception error)
            {
                PaidSaleDiagnostics.Record("eWIC delivery recovery", id, "", "Review", error);
                if (PaidSaleDiagnostics.OutputOutcome(error, false) == "Pending") _appliedEwicRecovery.Enqueue(id);
            }
        }
        var pending = _store.ReadPendingAppliedEwic(_connection.Gateway.TargetId, 20);
        foreach (var work in pending)
        {
            if (_paidOutputStop.IsCancellationRequested) break;
            var outcome = "Completed";
            try
            {
                // Each delivery gets 20 seconds and also stops with the shared stop token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                    _paidOutputStop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // An offline gateway raises an IOException here, so it is classed like any other
                // failed delivery.
                if (!_connection.Gateway.Online)
                    throw new IOException("The configured eWIC destination is offline; its original delivery is retained.");
                await _connection.Gateway.PersistEwicAsync(
                    work.Operation,
                    work.Station,
                    timeout.Token);
            }
            catch (Exception error)
            {
                // A sale conflict is always sent to review. Other errors are classed by
                // OutputOutcome, with no uncertainty flag.
                outcome = error is SaleConflictException ? "Review" : PaidSaleDiagnostics.OutputOutcome(error, false);
                // When Record returns false the outcome is lowered to "Pending", so the row is
                // kept for another attempt.
                if (!PaidSaleDiagnostics.Record(
                    "eWIC background details",
                    work.SaleId,
                    work.Operation.Invoice,
                    outcome,
                    error))
                    outcome = "Pending";
            }
            // Every processed row gets a completion write, including successes, which are marked
            // "Completed".
            _store.CompleteAppliedEwicWork(work.Operation.Id, outcome);
        }
    }

    public void SchedulePaidSaleCompletion(Guid saleId)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            _paidCompletions.Enqueue(saleId);
            EnsurePaidOutputWorker();
            WakePaidOutput();
        }
    }

    /// <summary>
    /// Both loops are started once on the thread pool. The ??= keeps later calls from starting
    /// duplicates, and that depends on the caller holding _lifecycle.
    /// </summary>
    private void EnsurePaidOutputWorker()
    {
        // The caller owns _lifecycle; client work must not wait on SQLite/network.
        _paidOutputWorker ??= Task.WhenAll(
            Task.Run(RunPaidOutputAsync),
            Task.Run(RunAppliedEwicAsync));
    }

    /// <summary>
    /// Runs ProcessAppliedEwicAsync, then waits for a wake or for 10 seconds. This means pending
    /// eWIC rows are retried at least every 10 seconds even when nothing wakes the loop.
    /// </summary>
    private async Task RunAppliedEwicAsync()
    {
        var stop = _paidOutputStop.Token;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                try { await ProcessAppliedEwicAsync(); }
                catch (Exception error)
                { PaidSaleDiagnostics.Record("eWIC background worker", Guid.Empty, "", "Pending", error); }
                await _appliedEwicSignal.WaitAsync(TimeSpan.FromSeconds(10), stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Releases both loops' signals. A signal that is already set, or one that has been disposed,
    /// is left as it is.
    /// </summary>
    private void WakePaidOutput()
    {
        try { _paidOutputSignal.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
        try { _appliedEwicSignal.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Queues the current sale for eWIC recovery and creates the receipt and detail dispatchers
    /// once. It does not release the wake signals, so an already running eWIC loop picks the id up
    /// on its next pass, within about 10 seconds.
    /// </summary>
    public void StartSavedReceiptDelivery()
    {
        lock (_lifecycle)
        {
            RequireOwner();
            _appliedEwicRecovery.Enqueue(Session.Current.Header.SaleId);
            EnsurePaidOutputWorker();
            _receipts ??= new CommercialReceiptDispatcher(_store, _connection.Gateway,
                (stage, error) => { if (error is not null) PaidSaleDiagnostics.Record(stage, Guid.Empty, "", "Pending", error); });
            _details ??= new CommercialDetailDispatcher(_store, _connection.Gateway);
            _receipts.Wake();
        }
        // The sync worker is started outside the lock. The disposed check avoids starting it after
        // a close began while this call held the lock.
        if (_disposed) return;
        try { OriginalSyncWorkerManager.EnsureRunning(false); }
        catch (Exception error)
        {
            PaidSaleDiagnostics.Report("Sync worker startup", Guid.Empty, "", "Pending", error);
        }
    }

    public void StartPaidReceiptOutput(CommercialSalePosting posting)
    {
        // Output is driven only by the sale id; the worker reads the posting itself from the
        // store.
        SchedulePaidSaleCompletion(posting.SaleId);
    }


    /// <summary>
    /// The paid output loop: it ensures the handoff for each queued sale id, then prints up to 20
    /// pending postings, then waits for a wake or 10 seconds.
    /// </summary>
    private async Task RunPaidOutputAsync()
    {
        var stop = _paidOutputStop.Token;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // Limited to the count taken at the start of the pass, the same way as the
                    // eWIC recovery pass, so re-enqueued ids do not loop within one pass.
                    for (var count = _paidCompletions.Count; count > 0 &&
                        _paidCompletions.TryDequeue(out var id); count--)
                    {
                        try { _store.EnsurePaidReceiptHandoff(id); }
                        catch (Exception error)
                        {
                            PaidSaleDiagnostics.Record("Paid receipt handoff", id, "", "Review", error);
                            if (PaidSaleDiagnostics.OutputOutcome(error, false) == "Pending") _paidCompletions.Enqueue(id);
                        }
                    }
                    // Bounded passes keep one printer failure from starving every
                    // other committed receipt or kitchen ticket.
                    var pending = _store.ReadPendingPaidOutput(_connection.Gateway.TargetId, 20);
                    foreach (var posting in pending)
                    {
                        if (stop.IsCancellationRequested) break;
                        // Postings are printed one at a time, and each channel inside a posting is
                        // finished before the next posting starts.
                        await OutputPaidSaleAsync(posting);
                    }
                    // A full page may have more eligible rows; keep going
                    // without waiting for the idle timer.
                    if (pending.Count == 20) continue;
                }
                catch (Exception error)
                {
                    PaidSaleDiagnostics.Record("Paid output worker", Guid.Empty, "", "Pending", error);
                }
                // Waits up to 10 seconds or until WakePaidOutput releases the signal; the stop
                // token ends the wait.
                await _paidOutputSignal.WaitAsync(TimeSpan.FromSeconds(10), stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The customer receipt channel runs first, then each kitchen route in KitchenRoutes.All order.
    /// Each channel finishes with its own status and does not depend on the others.
    /// </summary>
    private async Task OutputPaidSaleAsync(CommercialSalePosting posting)
    {
        await OutputPaidChannel(posting, ReceiptOutputChannel.Receipt,
            () => OutputPaidReceiptAsync(posting));
        foreach (var route in KitchenRoutes.All)
            await OutputPaidChannel(posting, KitchenRoutes.Channel(route),
                () => OutputPaidKitchenAsync(posting, route));
    }

    /// <summary>
    /// Runs one channel of a posting and always writes a final status for it. Channels with no
    /// pending output are skipped. The status starts as "Completed" and changes only in the error
    /// path.
    /// </summary>
    private async Task OutputPaidChannel(
        CommercialSalePosting posting, ReceiptOutputChannel channel, Func<Task> output)
    {
        if (!_store.HasPendingPaidOutput(posting.SaleId, channel)) return;
        var status = "Completed";
        PaidSaleDiagnostics.RecordCheckpoint($"Paid {channel}", posting.SaleId, posting.Receipt.Invoice,
            "Preparing");
        OutputProgress.Set(posting.SaleId, channel, "Preparing printer connection…");
        try
        {
            // An attempt saved without confirmation is never sent again automatically.
            var plan = _store.ReadReceiptOutput(posting.SaleId, channel);
            // A plan stuck in Started means an earlier attempt was claimed but never confirmed.
            // Throwing sends it to the error path, where it is marked uncertain instead of being
            // sent again.
            if (plan?.State == ReceiptOutputState.Started)
                throw new InvalidOperationException("An output attempt was saved without confirmation. It is not sent again automatically.");
            // The output runs only when no plan exists. A plan in any state other than Started
            // means this channel already finished.
            if (plan is null) await output();
            // The plan is read again after output. If it is still Started, the send was not
            // confirmed, and that is handled as uncertain.
            plan = _store.ReadReceiptOutput(posting.SaleId, channel);
            if (plan?.State == ReceiptOutputState.Started)
                throw new InvalidOperationException("The output remains unconfirmed under its original saved attempt.");
        }
        catch (Exception error)
        {
            // Uncertainty comes from the saved plan. If the plan cannot be read, the attempt is
            // treated as uncertain.
            var uncertain = false;
            try
            {
                var current = _store.ReadReceiptOutput(posting.SaleId, channel);
                uncertain = current?.State == ReceiptOutputState.Started;
            }
            catch { uncertain = true; }
            status = PaidSaleDiagnostics.OutputOutcome(error, uncertain);
            var recorded = PaidSaleDiagnostics.Record(
                $"Paid {channel}",
                posting.SaleId,
                posting.Receipt.Invoice,
                status,
                error);
            try
            {
                // The posting history gets "Pending" only for a pending status and "Review" for
                // every other outcome.
                _store.RecordReceiptPostingEvent(new ReceiptPostingEvent(
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    DateTimeOffset.UtcNow,
                    status == "Pending" ? "Pending" : "Review",
                    $"Output {channel} · {status} · {error.GetType().Name}",
                    "",
                    ""));
                // A successful history write counts as recorded even when Record returned false.
                recorded = true;
            }
            catch (Exception historyError)
            {
                PaidSaleDiagnostics.Record(
                    "Paid output history",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Review",
                    historyError);
            }
            // When neither the diagnostics nor the history kept the failure, the status becomes
            // "Pending", so the work stays queued and the failure is not lost.
            if (!recorded) status = "Pending";
        }
        // The completion is written with the final status for this channel. The progress text
        // shown next follows from that status.
        _store.CompletePaidOutputWork(posting.SaleId, status, channel);
        OutputProgress.Set(posting.SaleId, channel,
            status == "Completed" ? "Output session finished · Connection closed" :
            status == "Pending" ? "Connection unavailable · Output queued" :
            "Connection / output unconfirmed · See Events");
        PaidSaleDiagnostics.RecordCheckpoint($"Paid {channel}", posting.SaleId, posting.Receipt.Invoice,
            status);
    }

    /// <summary>
    /// Waits only on the cancellation-receipt chain tail captured under the lock. Outputs queued
    /// after this point are not part of the wait.
    /// </summary>
    public async Task WaitForPaidReceiptOutputAsync(CancellationToken cancellation)
    {
        Task output;
        lock (_lifecycle)
        {
            RequireOwner();
            output = _outputTask;
        }
        await output.WaitAsync(cancellation);
    }

    /// <summary>
    /// The station and cashier check throws to the caller at once. After that, saving and printing
    /// run in the background, and the returned task always gives an operator message instead of
    /// faulting.
    /// </summary>
    public Task<string> PrintEbtBalanceInquiryAsync(
        SaleSnapshot source,
        TenderKind kind,
        JalreraEbtBalance balance,
        ReceiptFormatProfile format)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            if (source.Header.Station != _original.Station ||
                source.Header.Cashier != _original.Cashier.Id)
                throw new SaleConflictException(
                    "The EBT inquiry belongs to a different station or cashier.");
            var output = Task.Run(async () =>
            {
                try
                {
                    // Save before optional customer output. A printer failure
                    // must not leave the answer only in terminal memory.
                    var response = balance.Detail ??
                        throw new InvalidOperationException(
                            "The original EBT inquiry response is unavailable.");
                    // The inquiry is stored with this target and format, and the document it
                    // returns supplies the id that is printed.
                    var document = _store.RecordEbtBalanceInquiryReceipt(
                        source,
                        kind,
                        balance.InquiryId,
                        new JalreraEbtBalances(
                            balance.Food,
                            balance.Cash,
                            balance.Farmers),
                        balance.EcrReference,
                        balance.Reference,
                        balance.Authorization,
                        balance.LastFour,
                        balance.ReadAt,
                        response,
                        _connection.Gateway.TargetId,
                        format);
                    PaidSaleDiagnostics.RecordCheckpoint(
                        "EBT inquiry receipt",
                        source.Header.SaleId,
                        balance.EcrReference,
                        $"Saved original inquiry {balance.InquiryId} at source revision {source.Header.Revision}");
                    // Printing is not a copy, so it goes through the claim checks in
                    // PrintJalreraResponseCoreAsync.
                    return await PrintJalreraResponseCoreAsync(
                        source.Header.SaleId,
                        document.Id,
                        false);
                }
                catch (Exception error)
                {
                    PaidSaleDiagnostics.Record(
                        "EBT inquiry receipt",
                        source.Header.SaleId,
                        balance.EcrReference,
                        "Review",
                        error);
                    // The balance was already read, so only the receipt is reported as
                    // unconfirmed.
                    return "EBT balance was read. Receipt output is not confirmed; see Events.";
                }
            });
            // Tracked so that shutdown waits for the save and print to finish.
            TrackOutput(output);
            return output;
        }
    }

    public Task<string> PrintJalreraResponseAsync(Guid saleId, Guid documentId, bool copy = false)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            // The core method turns every failure into a message, so the returned task completes
            // with text.
            var output = Task.Run(() => PrintJalreraResponseCoreAsync(saleId, documentId, copy));
            TrackOutput(output);
            return output;
        }
    }

    public Task<string> PrintEwicResponseAsync(Guid saleId, long sourceRevision, Guid documentId)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            var output = Task.Run(async () =>
            {
                // The response document for this source revision is created before printing. An
                // exception from this step faults the returned task, because it runs outside the
                // core method's handler.
                _store.MaterializeEwicResponseDocument(saleId, sourceRevision, documentId);
                return await PrintJalreraResponseCoreAsync(saleId, documentId, false);
            });
            TrackOutput(output);
            return output;
        }
    }

    public Task<string> PrintEwicRecoveryResponseAsync(
        Guid saleId,
        long sourceRevision,
        Guid operationId,
        JalreraPaymentResponse response)
    {
        lock (_lifecycle)
        {
            RequireOwner();
            var output = Task.Run(async () =>
            {
                // The recovery response is recorded first, and the document id it returns is
                // printed.
                var document = _store.RecordEwicRecoveryResponse(
                    saleId,
                    sourceRevision,
                    operationId,
                    response);
                return await PrintJalreraResponseCoreAsync(saleId, document.Id, false);
            });
            TrackOutput(output);
            return output;
        }
    }

    /// <summary>
    /// Prints one saved PINPAD response document and returns operator text; every exception becomes
    /// the final "not confirmed" message. Copies always print, while originals print only from the
    /// "Ready" state.
    /// </summary>
    private async Task<string> PrintJalreraResponseCoreAsync(Guid saleId, Guid documentId, bool copy)
    {
        try
        {
            var documents = await Task.Run(() => _store.ReadReceiptDocuments(saleId));
            // Single throws when the id matches no response document or more than one, and that
            // ends in the catch below.
            var document = documents.Single(x =>
                x.Id == documentId && x.Kind == ReceiptDocumentKind.JalreraResponse);
            var state = await Task.Run(() => _store.ReadJalreraResponseOutput(documentId));
            if (!copy && state == "Suppressed")
                return "Approved response saved. No additional PINPAD response receipt.";
            if (!copy && state == "Spooled")
                return "PINPAD response receipt sent to printer.";
            // For an original, any state other than Ready, Suppressed or Spooled means an earlier
            // attempt was left unconfirmed, so nothing is printed again.
            if (!copy && state != "Ready")
                return "PINPAD response receipt saved in Ticket. Check the printer before reprinting; the previous attempt is unconfirmed.";
            // One 20-second limit covers the device, branding, logo and send together.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var device = await ReadReceiptDeviceAsync(timeout.Token);
            var branding = await _connection.Gateway.ReadReceiptBrandingAsync(timeout.Token);
            var logo = await ReadReceiptLogoAsync(device, timeout.Token);
            var paper = FoxProReceiptPaper.Build(document, branding, device, logo, copy);
            // A claim is needed for originals and for copies of Ready or Suppressed documents.
            // Example: a copy of a Spooled document prints without a claim, while a lost claim
            // throws.
            if ((!copy || state is "Ready" or "Suppressed") && !await Task.Run(() =>
                _store.TryBeginJalreraResponseOutput(documentId, copy)))
                throw new InvalidOperationException("The PINPAD response print attempt was already claimed.");
            // Sending and confirming are tracked as one task, so shutdown waits for the
            // confirmation as well as the send.
            async Task SendResponseAsync()
            {
                var job = await RawReceiptDevice.SendAsync(device, $"OblaRo receipt {document.Invoice}", paper, timeout.Token);
                await Task.Run(() => _store.ConfirmJalreraResponseOutput(documentId,
                    RawReceiptDevice.Acknowledgement(device, job)));
            }
            // If the timeout fires here, only this wait ends; the tracked send keeps running to
            // its own end.
            await ObserveOutputAsync(SendResponseAsync(), timeout.Token);
            return "PINPAD response receipt sent to printer.";
        }
        catch (Exception error)
        {
            PaidSaleDiagnostics.Record("PINPAD response print", saleId, "", "Review", error);
            return "PINPAD response receipt saved in Ticket. Printing is not confirmed; check the printer and reprint from Ticket.";
        }
    }

    /// <summary>
    /// Adds a cancellation receipt to the end of the serial chain. A failure in an earlier link is
    /// swallowed, so every request still gets its turn.
    /// </summary>
    public void StartCancellationReceiptOutput(ReceiptDocument document)
    {
        Task previous;
        lock (_lifecycle)
        {
            RequireOwner();
            previous = _outputTask;
            _outputTask = Task.Run(async () =>
            {
                try
                {
                    try { await previous; }
                    catch { }
                    // Printed as an automatic attempt with retry set to false, so it follows the
                    // rules for a first try.
                    await PrintCancellationReceiptAsync(document, false);
                }
                catch (Exception error)
                {
                    // Writing the printer event is best effort; a failure here must not stop the
                    // diagnostics record below.
                    try { _store.RecordCancellationPrinterEvent(document.SaleId, error.GetType().Name); }
                    catch { }
                    PaidSaleDiagnostics.Record("Cancellation print", document.SaleId, document.Invoice,
                        "Review", error);
                    // No exception escapes this background operation. The next
                    // queued output waits only for this settled state; requests
                    // never complete early or run concurrently.
                }
            });
        }
    }

    /// <summary>
    /// Returns at once when a print job is already confirmed. It throws when an earlier attempt
    /// started but was never confirmed, unless retry is set; in that case it reprints and passes
    /// true to Build.
    /// </summary>
    public async Task<string> PrintCancellationReceiptAsync(ReceiptDocument document, bool retry)
    {
        var prior = await Task.Run(() => _store.ReadCancellationAuthorization(document.Id));
        // A non-zero job id means a confirmed earlier print, so nothing is sent again.
        if (prior.JobId != 0 && !retry) return "Authorization sent to the printer. Obtain the authorization signature.";
        if ((prior.Printed && prior.JobId == 0) && !retry) throw new InvalidOperationException(
            "Printing was interrupted. Check the printer before reprinting from Ticket.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var device = await ReadReceiptDeviceAsync(timeout.Token);
        var branding = await _connection.Gateway.ReadReceiptBrandingAsync(timeout.Token);
        var logo = await ReadReceiptLogoAsync(device, timeout.Token);
        var bytes = FoxProReceiptPaper.Build(document, branding, device, logo, (prior.Printed && prior.JobId == 0));
        // The timeout is checked before a new attempt is recorded, so a slow preparation does not
        // leave a begun attempt behind.
        timeout.Token.ThrowIfCancellationRequested();
        // A new attempt is recorded only when no job is confirmed. A retry of a confirmed print
        // uses Guid.Empty and writes no confirmation.
        var attempt = prior.JobId == 0 ? await Task.Run(() => _store.BeginCancellationAuthorization(document)) : Guid.Empty;
        async Task<string> SendAuthorizationAsync()
        {
            var job = await RawReceiptDevice.SendAsync(
                device,
                $"OblaRo cancellation authorization {document.Invoice}",
                bytes,
                timeout.Token);
            if (prior.JobId == 0) await Task.Run(() => _store.ConfirmCancellationAuthorization(document.Id, attempt, job));
            return $"Authorization sent to the station printer · {RawReceiptDevice.Acknowledgement(device, job)}. Obtain the authorization signature.";
        }
        // The send starts once and is tracked and waited on. The final await then returns its
        // message, or rethrows its failure.
        var send = SendAuthorizationAsync();
        await ObserveOutputAsync(send, timeout.Token);
        return await send;
    }

    /// <summary>
    /// Builds and sends one combined receipt job: the sale paper, the printable card vouchers and
    /// the drawer. It returns early when a plan already exists, and claims the plan before sending.
    /// </summary>
    private async Task OutputPaidReceiptAsync(CommercialSalePosting posting)
    {
        var existing = await Task.Run(() => _store.ReadReceiptOutput(
            posting.SaleId,
            ReceiptOutputChannel.Receipt));
        if (existing is not null) return;

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var policy = await _connection.Gateway.ReadReceiptOutputPolicyAsync(timeout.Token);
        var documents = await Task.Run(() => _store.ReadReceiptDocuments(posting.SaleId),
            timeout.Token);
        var itemPaper = policy.PrintSalePaper(posting.Sale);
        // Card vouchers are PINPAD response documents whose entry was not removed.
        var cards = documents.Where(x => x is
        {
            Kind: ReceiptDocumentKind.JalreraResponse,
            EntryRemoved: false
        }).ToArray();
        // Ordinary card vouchers are suppressed by default. The gateway preference is read only
        // when a printer exists and at least one card does not require benefit-card paper.
        var suppressOrdinaryCard = true;
        if (!policy.NoPrinter && cards.Any(x =>
            !policy.RequiresBenefitCardPaper(posting.Sale, x)))
        {
            try
            {
                // When the preference read fails and the sale needs benefit paper (and no timeout
                // fired), the default suppression is kept. Any other failure propagates to
                // OutputPaidChannel.
                suppressOrdinaryCard = await _connection.Gateway.ReadCardReceiptSuppressedAsync(timeout.Token);
            }
            catch (Exception error) when (policy.RequiresBenefitPaper(posting.Sale) && !timeout.IsCancellationRequested)
            {
                // Benefit paper must still print when the preference cannot be read.
                PaidSaleDiagnostics.Record(
                    "Card receipt preference",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Review",
                    error);
                try
                {
                    await Task.Run(() => _store.RecordReceiptPostingEvent(new ReceiptPostingEvent(
                        posting.SaleId,
                        posting.Receipt.Invoice,
                        DateTimeOffset.UtcNow,
                        "Review",
                        "Card receipt preference unavailable; benefit paper retained; ordinary voucher available for reprint.",
                        "",
                        "")));
                }
                catch (Exception historyError)
                {
                    PaidSaleDiagnostics.Record(
                        "Card receipt preference history",
                        posting.SaleId,
                        posting.Receipt.Invoice,
                        "Review",
                        historyError);
                }
            }
        }
        // Each card is tested against the policy with the suppression preference that was read or
        // assumed.
        var printableCards = cards.Where(x =>
            policy.PrintCardPaper(posting.Sale, x, suppressOrdinaryCard)).ToArray();
        var cardPaper = printableCards.Length != 0;
        var paper = itemPaper | cardPaper;
        var drawer = policy.OpenDrawer(posting.Sale);
        ReceiptDevice? localDevice = null;
        byte[]? paperBytes = null;
        // The local device is read whenever there is paper to print or a drawer to open, even when
        // no paper is printed.
        if (paper | drawer)
            localDevice = await ReadReceiptDeviceAsync(timeout.Token);
        if (paper)
        {
            var branding = await _connection.Gateway.ReadReceiptBrandingAsync(timeout.Token);
            var logo = await ReadReceiptLogoAsync(localDevice!, timeout.Token);
            // The sale paper comes first, then each printable card voucher, all in one byte job,
            // so they print in that order.
            paperBytes = await Task.Run(() =>
            {
                var bytes = new List<byte>();
                if (itemPaper)
                {
                    bytes.AddRange(FoxProReceiptPaper.Build(
                        documents.Single(x => x.Kind == ReceiptDocumentKind.Sale),
                        branding,
                        localDevice,
                        logo,
                        false));
                }
                if (cardPaper)
                {
                    foreach (var card in printableCards)
                    {
                        bytes.AddRange(FoxProReceiptPaper.Build(
                            card,
                            branding,
                            localDevice,
                            logo,
                            false));
                    }
                }
                return bytes.ToArray();
            }, timeout.Token);
        }
        // The plan records whether the sale is queued or has a deferred receipt, and whether it
        // has deferred details.
        var queued = await Task.Run(() => _store.IsCommercialSaleQueued(posting.SaleId) ||
            _store.HasDeferredReceipt(posting.SaleId), timeout.Token);
        var deferredDetails = await Task.Run(() => _store.HasDeferredDetails(posting.SaleId), timeout.Token);
        // A drawer that was already opened for this sale is not opened again.
        if (await Task.Run(() => _store.ReadReceiptOutput(
                posting.SaleId,
                ReceiptOutputChannel.CashDrawer), timeout.Token) is not null)
            drawer = false;
        // The plan combines posting, device, paper and drawer flags, bytes and queue state. The
        // drawer flag may already be cleared above.
        var plan = ReceiptOutputs.Create(
            posting,
            localDevice,
            paper,
            drawer,
            paperBytes,
            queued,
            deferredDetails);
        // Nothing is sent when another run holds the claim, or when the plan has no bytes.
        if (!await Task.Run(() => _store.TryBeginReceiptOutput(plan), timeout.Token) ||
            plan.Bytes.Length == 0) return;
        async Task SendReceiptAsync()
        {
            try
            {
                var job = await RawReceiptDevice.SendAsync(
                    plan.Device,
                    $"OblaRo {plan.Invoice}",
                    plan.Bytes,
                    timeout.Token,
                    text => OutputProgress.Set(
                        posting.SaleId,
                        ReceiptOutputChannel.Receipt,
                        text));
                // The store is confirmed only after the device returns a job, and a confirmation
                // checkpoint is recorded after that.
                await Task.Run(() => _store.ConfirmReceiptOutput(plan, job));
                PaidSaleDiagnostics.RecordCheckpoint(
                    "Receipt output confirmation",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Confirmed");
            }
            catch (Exception error)
            {
                PaidSaleDiagnostics.Record(
                    "Receipt device acknowledgement",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Review",
                    error);
                // Rethrown so that OutputPaidChannel classes the failure and writes the channel
                // status.
                throw;
            }
        }
        await ObserveOutputAsync(SendReceiptAsync(), timeout.Token);
    }

    /// <summary>
    /// Prints one kitchen route's ticket with only its unprinted lines. It returns without output
    /// when the route has no lines or when a plan for its channel already exists.
    /// </summary>
    private async Task OutputPaidKitchenAsync(CommercialSalePosting posting, KitchenRoute route)
    {
        var kitchenSale = await Task.Run(() => _store.UnprintedRestaurantKitchen(posting.Sale.Snapshot, route));
        if (KitchenTicket.Lines(kitchenSale, route).Count == 0) return;
        var channel = KitchenRoutes.Channel(route);
        if (await Task.Run(() => _store.ReadReceiptOutput(posting.SaleId, channel)) is not null) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The target comes from the route's kitchen device; the station receipt device is given as
        // the second reader.
        var preparation = await KitchenEthernetPrinter.PrepareAsync(
            _connection.Gateway.TargetId,
            _original.Station,
            route,
            token => _connection.Gateway.ReadKitchenDeviceAsync(_original.Station, route, token),
            token => ReadReceiptDeviceAsync(token),
            timeout.Token);
        var target = preparation.Target;
        var device = target.Device;
        // A routing warning is recorded for review, but the ticket is still printed.
        if (!string.IsNullOrEmpty(preparation.Warning))
            PaidSaleDiagnostics.Record(
                "Kitchen routing",
                posting.SaleId,
                posting.Receipt.Invoice,
                "Review",
                new InvalidOperationException(preparation.Warning));
        var bytes = KitchenPaper.Build(
            kitchenSale,
            posting.Receipt,
            device,
            route);
        var queued = await Task.Run(() => _store.IsCommercialSaleQueued(posting.SaleId) ||
            _store.HasDeferredReceipt(posting.SaleId), timeout.Token);
        var deferredDetails = await Task.Run(() => _store.HasDeferredDetails(posting.SaleId), timeout.Token);
        // Kitchen plans always print paper and never open the drawer. The channel is set to the
        // route's own channel so that route's plan is separate from the receipt plan.
        var plan = ReceiptOutputs.Create(
            posting,
            device,
            true,
            false,
            bytes,
            queued,
            deferredDetails) with { Channel = channel };
        // A lost claim means another pass owns this route's ticket, so nothing is sent.
        if (!await Task.Run(() => _store.TryBeginReceiptOutput(plan), timeout.Token)) return;
        async Task SendKitchenAsync()
        {
            try
            {
                var job = await KitchenEthernetPrinter.SendAsync(
                    target,
                    $"OblaRo {KitchenRoutes.Caption(route)} {plan.Invoice}",
                    plan.Bytes,
                    timeout.Token,
                    text => OutputProgress.Set(posting.SaleId, channel, text));
                await Task.Run(() => _store.ConfirmReceiptOutput(plan, job));
                PaidSaleDiagnostics.RecordCheckpoint(
                    "Kitchen output confirmation",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Confirmed");
            }
            catch (Exception error)
            {
                PaidSaleDiagnostics.Record(
                    "Kitchen device acknowledgement",
                    posting.SaleId,
                    posting.Receipt.Invoice,
                    "Review",
                    error);
                throw;
            }
        }
        await ObserveOutputAsync(SendKitchenAsync(), timeout.Token);
        // After a successful send through the station fallback, a notice is recorded with status
        // "Completed" so the reroute can be seen.
        if (device.KitchenStationFallback)
        {
            var notice = KitchenPrinterRouting.SentNotice(device, route);
            PaidSaleDiagnostics.Record(
                "Kitchen fallback",
                posting.SaleId,
                posting.Receipt.Invoice,
                "Completed",
                new InvalidOperationException(notice));
        }
    }

    internal Task<ReceiptDevice> ReadReceiptDeviceAsync(CancellationToken cancellation) =>
        LocalReceiptPrinter.ReadAsync(_connection.Gateway, _store, _original.Station, cancellation);

    /// <summary>
    /// Starts a settings delivery without awaiting it. RunLocalStationSettingsAsync handles its own
    /// errors.
    /// </summary>
    internal void QueueLocalStationSettings() => _ = RunLocalStationSettingsAsync();

    /// <summary>
    /// Raised after a new central floor layout is applied. Each subscriber is called separately.
    /// </summary>
    internal event Action? RestaurantConfigurationChanged;

    /// <summary>
    /// Builds a credential name that is stable for this journal: the purpose, a hyphen, and the
    /// uppercase hex SHA-256 of the path in upper invariant case. Example: "restaurant-qr-request-"
    /// followed by 64 hex characters, the same for two spellings that differ only in case.
    /// </summary>
    private string RestaurantConfigurationCredential(string purpose)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(JournalPath.ToUpperInvariant()));
        return $"{purpose}-{Convert.ToHexString(hash)}";
    }

    /// <summary>
    /// Read the protected QR station request, or build one from the verified
    /// online-payment device or a new receiver and protect it.
    /// </summary>
    private async Task<RestaurantQrStationRequest> PrepareRestaurantQrRequestAsync(
        RestaurantConfigurationChannelIdentity owner, CancellationToken cancellation)
    {
        var requestCredential = RestaurantConfigurationCredential("restaurant-qr-request");
        // A stored request is reused as it is. Only when none is stored is a new request built and
        // saved.
        var existingRequest = await WindowsCredentialFile.ReadAsync(requestCredential);
        RestaurantQrStationRequest request;
        if (existingRequest is not null)
        {
            request = RestaurantCentralConfiguration.ReadExact<RestaurantQrStationRequest>(
                System.Text.Encoding.UTF8.GetBytes(existingRequest), 2000000);
        }
        else
        {
            var receiverCredential = RestaurantConfigurationCredential("restaurant-qr-receiver");
            var existingReceiver = await WindowsCredentialFile.ReadAsync(receiverCredential);
            // A saved receiver draft is reused. When none is saved, the original online-payment
            // profile is looked up instead.
            RestaurantQrReceiverDraft? receiver = existingReceiver is null ? null
                : RestaurantCentralConfiguration.ReadExact<RestaurantQrReceiverDraft>(
                    System.Text.Encoding.UTF8.GetBytes(existingReceiver), 2000000);
            RestaurantOnlinePaymentProfile? original = receiver is null
                ? await RestaurantOnlinePayments.ReadAsync(_original) : null;
            if (original is not null)
            {
                // The verified profile must include both a device id and a market store id.
                // Otherwise the request waits for server verification through an IOException.
                var verified = await RestaurantOnlinePayments.VerifyAsync(original, cancellation);
                if (verified.DeviceId is null || verified.MarketStoreId is null)
                    throw new System.IO.IOException(
                        "The original active restaurant QR device is awaiting server verification.");
                // Builds a version-1 request with a new id and the owner's identity. The key
                // fingerprint is filled in afterwards from the finished request.
                request = new RestaurantQrStationRequest(1, Guid.NewGuid().ToString("D"),
                    owner.ClientId, owner.TargetId, owner.ServerTargetId, owner.Station,
                    null, verified.MarketStoreId, verified.DeviceId, "");
                request = request with
                {
                    KeyFingerprint = RestaurantQrStationProvisioning.RetainedFingerprint(request)
                };
            }
            else
            {
                if (receiver is null)
                {
                    // A new receiver is saved before the request is built, so a later failed run
                    // reuses the same receiver instead of making another one.
                    receiver = RestaurantQrConfiguration.CreateReceiver(
                        owner.ClientId, owner.TargetId, owner.ServerTargetId, owner.Station);
                    await WindowsCredentialFile.WriteAsync(receiverCredential,
                        System.Text.Json.JsonSerializer.Serialize(receiver,
                            RestaurantCentralConfiguration.JsonOptions()));
                }
                request = new RestaurantQrStationRequest(1, receiver.Request.RequestId,
                    receiver.Request.ClientId, receiver.Request.TargetId,
                    receiver.Request.ServerTargetId, receiver.Request.Station,
                    receiver.Request, null, null, receiver.Request.KeyFingerprint);
            }
            // Validation and the owner-identity check run before the request is saved, so a
            // request for another station is never stored.
            RestaurantQrStationProvisioning.Validate(request);
            if (request.ClientId != owner.ClientId || request.TargetId != owner.TargetId ||
                request.ServerTargetId != owner.ServerTargetId || request.Station != owner.Station)
                throw new System.IO.InvalidDataException(
                    "The protected original QR receiver belongs to another station.");
            await WindowsCredentialFile.WriteAsync(requestCredential,
                System.Text.Json.JsonSerializer.Serialize(request,
                    RestaurantCentralConfiguration.JsonOptions()));
        }
        // Runs again for both paths, so a request read back from storage gets the same checks as a
        // new one.
        RestaurantQrStationProvisioning.Validate(request);
        if (request.ClientId != owner.ClientId || request.TargetId != owner.TargetId ||
            request.ServerTargetId != owner.ServerTargetId || request.Station != owner.Station)
            throw new System.IO.InvalidDataException(
                "The original QR request belongs to another approved station.");
        return request;
    }

    /// <summary>
    /// Capture the local floor layout as a baseline only while no central
    /// layout has been applied to this station.
    /// </summary>
    private SyncRestaurantBaselineReport? CaptureRestaurantBaseline(SyncRestaurantBaselineReport? previous)
    {
        // Once a central layout has been applied, the local layout is no longer captured, and the
        // earlier report is returned unchanged.
        if (_store.ReadRestaurantCentral(_original.Station) is not null) return previous;
        // A separate read-only, non-pooled connection with a two-second timeout, so the capture
        // does not share the store's own connection.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = JournalPath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 2
        };
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        connection.Open();
        // One deferred transaction for all three reads, so areas, tables and the tax mask come
        // from the same snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        var areas = new List<RestaurantArea>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT area_id,name FROM restaurant_area WHERE station=$s ORDER BY area_id";
            command.Parameters.AddWithValue("$s", _original.Station);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // More than 200 areas or 10000 tables is treated as invalid data instead of being
                // sent as a baseline.
                if (areas.Count >= 200) throw new System.IO.InvalidDataException("Too many original restaurant areas.");
                areas.Add(new RestaurantArea(reader.GetString(0), reader.GetString(1)));
            }
        }
        var tables = new List<RestaurantTable>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT table_id,area_id,name,seats FROM restaurant_table WHERE station=$s ORDER BY table_id";
            command.Parameters.AddWithValue("$s", _original.Station);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (tables.Count >= 10000) throw new System.IO.InvalidDataException("Too many original restaurant tables.");
                tables.Add(new RestaurantTable(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
            }
        }
        int taxMask;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT tax_mask FROM restaurant_gratuity_settings WHERE station=$s";
            command.Parameters.AddWithValue("$s", _original.Station);
            // A station with no gratuity settings row gets a tax mask of 0.
            taxMask = Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
        // With no areas there is no baseline to report, so the earlier report is kept.
        if (areas.Count == 0) return previous;
        var layout = new RestaurantLayoutStore(JournalPath).Read();
        var baseline = new RestaurantCentralBaseline(
            1,
            _original.Station,
            layout.Revision,
            taxMask,
            areas.Select(a => new RestaurantCentralArea(a.Id, a.Name, false)).ToArray(),
            tables.Select(t => new RestaurantCentralTable(t.Id, t.AreaId, t.Name, t.Seats, false)).ToArray(),
            RestaurantCentralLayoutAdapter.FromLocal(areas, tables, layout));
        // The encoding is decoded again with its hash to check it before it is reported.
        var encoded = RestaurantCentralConfiguration.Encode(baseline);
        RestaurantCentralConfiguration.ReadBaseline(encoded.Hex, encoded.Hash);
        // An unchanged hash reuses the earlier report and its id. A new id is made only when the
        // layout content changed.
        return previous?.PayloadHash == encoded.Hash
            ? previous
            : new SyncRestaurantBaselineReport(
                Guid.NewGuid().ToString("D"), encoded.Hash, encoded.Hex);
    }

    /// <summary>
    /// Once a verified sync key exists, resolves the station's sync runtime, checks the journal,
    /// writes the baseline and QR request inputs, then stays in ConsumeRestaurantConfiguration
    /// until stop. Failures retry with doubling delays: 2, 4, 8 and so on, up to 300 seconds.
    /// </summary>
    private async Task RunRestaurantConfigurationAsync()
    {
        var stop = _paidOutputStop.Token;
        var failed = "";
        var seconds = 2;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var connection = VerifiedSyncConnectionKey;
                // Until the pairing is verified, the loop polls every two seconds without using
                // the failure backoff.
                if (connection is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), stop);
                    continue;
                }
                var bootstrap = SyncBootstrap.LoadProtected(connection);
                var runtime = await bootstrap.ResolveAsync(stop);
                // The runtime must belong to this station, and its journal must resolve to the
                // same full path.
                if (runtime.Installation.Configuration.Station != _original.Station ||
                    Path.GetFullPath(bootstrap.SaleStorePath ?? "") != Path.GetFullPath(JournalPath))
                    throw new InvalidDataException(
                        "The original restaurant configuration journal changed.");
                var closeout = bootstrap.ReadCloseoutConfiguration();
                var target = SyncDatabasePathCase.TargetId(runtime.Targets);
                RestaurantConfigurationChannelIdentity owner;
                // A socket-server installation uses the bootstrap client id for this station and
                // the resolved target as both target ids. Other installations take the identity
                // from the closeout peer.
                if (runtime.Installation.Configuration.SocketServer)
                {
                    owner = new(bootstrap.ClientId(_original.Station), target, target,
                        _original.Station);
                }
                else
                {
                    var peer = closeout?.Client?.Peer;
                    // With no peer paired yet, the loop waits 20 seconds and does not count this
                    // as a failure.
                    if (peer is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(20), stop);
                        continue;
                    }
                    peer.Validate();
                    // The peer must match the resolved target, the bootstrap client id and this
                    // station.
                    if (peer.TargetId != target || peer.ClientId != bootstrap.ClientId(_original.Station) ||
                        peer.Station != _original.Station)
                        throw new InvalidDataException("The original restaurant pairing changed.");
                    owner = new(peer.ClientId, peer.TargetId, peer.ServerTargetId, peer.Station);
                }
                var channel = new SyncRestaurantConfigurationChannel(
                    bootstrap.WorkingDirectory, owner);
                var inputs = channel.ReadInputs();
                // The baseline is captured again on each start, reusing the earlier report when
                // its hash is the same.
                var baseline = CaptureRestaurantBaseline(inputs?.Baseline);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                // A QR request already in the channel inputs is reused. Otherwise one is prepared
                // within 15 seconds.
                var request = inputs?.QrRequest ?? await PrepareRestaurantQrRequestAsync(
                    owner, timeout.Token);
                channel.WriteInputs(new RestaurantConfigurationInputs(1, baseline, request));
                var floorApplied = _store.ReadRestaurantCentral(_original.Station);
                // A floor layout that is already applied locally is recorded
                // in the receipt even when no new floor envelope arrives.
                if (floorApplied is not null)
                {
                    var previousReceipt = channel.ReadReceipt();
                    channel.WriteReceipt(new(
                        1,
                        new SyncRestaurantConfigurationApplied(
                            floorApplied.Revision,
                            floorApplied.PayloadHash),
                        previousReceipt?.Qr));
                }
                await ConsumeRestaurantConfiguration(channel, request, stop);
                // The consumer returns only when stop is requested, so the preparation loop ends
                // with it.
                break;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                var type = error.GetType().Name;
                // Only a change of exception type is recorded, so repeated identical failures do
                // not flood diagnostics.
                if (failed != type)
                {
                    PaidSaleDiagnostics.Record(
                        "Restaurant configuration preparation",
                        Guid.Empty,
                        TargetId,
                        "Pending",
                        error);
                    failed = type;
                }
                try { await Task.Delay(TimeSpan.FromSeconds(seconds), stop); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                // Example: the waits run 2, 4, 8, 16, 32, 64, 128, 256 seconds, then stay at 300.
                seconds = Math.Min(300, seconds * 2);
            }
        }
    }

    /// <summary>
    /// Watches the channel's incoming file and applies each new floor layout and QR delivery whose
    /// revision or hash differs from the saved receipt, writing the receipt after each apply so the
    /// same state is not applied twice.
    /// </summary>
    private async Task ConsumeRestaurantConfiguration(
        SyncRestaurantConfigurationChannel channel,
        RestaurantQrStationRequest request,
        CancellationToken stop)
    {
        var signal = new SemaphoreSlim(0, 1);
        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(
                Path.GetDirectoryName(channel.IncomingPath)!,
                Path.GetFileName(channel.IncomingPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };
            // Releases the one-slot signal. Extra wakes while it is already set are dropped, and
            // wakes after disposal are ignored.
            void Wake(object _, EventArgs __)
            {
                try { signal.Release(); }
                catch (SemaphoreFullException) { }
                catch (ObjectDisposedException) { }
            }
            watcher.Created += Wake;
            watcher.Changed += Wake;
            watcher.Renamed += Wake;
            // Watcher errors also wake the loop, so the file is read again instead of a change
            // being missed.
            watcher.Error += Wake;
            watcher.EnableRaisingEvents = true;
            // The incoming file may already exist before the watcher became ready.
            Wake(watcher, EventArgs.Empty);

            var backoff = false;
            var failed = "";
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // After a failure other than invalid data, the wait is limited to 30 seconds
                    // so the failure is retried; otherwise the loop waits only for a file change.
                    if (backoff)
                        await signal.WaitAsync(TimeSpan.FromSeconds(30), stop);
                    else
                        await signal.WaitAsync(stop);
                    backoff = false;
                    var state = channel.ReadIncoming();
                    // No incoming state yet means nothing to apply until the next change.
                    if (state is null) continue;
                    var receipt = channel.ReadReceipt() ?? new(1, null, null);
                    var hex = state.PayloadHex;
                    var central = hex is null ? null : RestaurantCentralConfiguration.Read(hex, state.PayloadHash);
                    // The percentage comes from the incoming state or, if it has none, the
                    // installation. The tax mask comes from the central layout, and the title
                    // falls back to the installation.
                    var gratuity = central is null ? null : new RestaurantGratuityPolicy(
                        state.ServiceChargePercent ?? _original.Installation.GratuityFeePercent,
                        central.TaxMask)
                    {
                        Title = state.ServiceChargeTitle ?? _original.Installation.RestaurantServiceChargeTitle
                    };
                    hex = state.PayloadHex;
                    // The floor is applied only when the saved receipt has a different revision or
                    // hash from the incoming state.
                    if (hex is not null &&
                        (receipt.Floor?.Revision != state.Revision ||
                         receipt.Floor.PayloadHash != state.PayloadHash))
                    {
                        var previous = _store.ReadRestaurantCentral(_original.Station);
                        // Applied over the previous central revision, or over an empty revision
                        // when none has been applied.
                        _store.ApplyRestaurantCentral(_original.Station, previous?.Revision ?? "",
                            hex, state.PayloadHash);
                        Session.ConfigureNextRestaurantGratuity(gratuity);
                        receipt = receipt with
                        {
                            Floor = new SyncRestaurantConfigurationApplied(state.Revision, state.PayloadHash)
                        };
                        // The receipt is written after the store apply and before subscribers run,
                        // so the same floor is not applied again after a handler failure.
                        channel.WriteReceipt(receipt);
                        foreach (var subscriber in RestaurantConfigurationChanged?.GetInvocationList() ?? [])
                        {
                            // Each handler runs separately and its exception is swallowed, so one
                            // handler cannot block the others or the loop.
                            try { ((Action)subscriber).Invoke(); }
                            catch { }
                        }
                    }
                    else if (gratuity is not null) Session.ConfigureNextRestaurantGratuity(gratuity);
                    if (state.QrEnabled)
                    {
                        var deliveryHex = state.QrDeliveryHex;
                        // A QR delivery is applied only when QR is enabled and the delivery
                        // differs from the QR part of the receipt.
                        if (deliveryHex is not null && (receipt.Qr?.Revision != state.QrRevision ||
                            receipt.Qr.PayloadHash != state.QrHash))
                        {
                            var delivery = RestaurantCentralConfiguration.ReadExact<RestaurantQrStationDelivery>(
                                RestaurantCentralConfiguration.Decode(deliveryHex, state.QrHash), 2000000);
                            RestaurantQrReceiverDraft? receiver = null;
                            // A sealed delivery needs the saved receiver draft; without it the
                            // delivery is rejected as invalid data.
                            if (delivery.Mode == "sealed")
                            {
                                var receiverJson = await WindowsCredentialFile.ReadAsync(
                                    RestaurantConfigurationCredential("restaurant-qr-receiver")) ?? throw new
                                    System.IO.InvalidDataException("The original QR receiver is missing.");
                                receiver = RestaurantCentralConfiguration.ReadExact<RestaurantQrReceiverDraft>(
                                    System.Text.Encoding.UTF8.GetBytes(receiverJson), 2000000);
                            }
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                            timeout.CancelAfter(TimeSpan.FromSeconds(15));
                            await RestaurantOnlinePayments.ApplyCentralAsync(
                                _original, request, receiver, delivery, state.QrHash, timeout.Token);
                            // The QR receipt is written on top of any floor update made earlier in
                            // this pass.
                            channel.WriteReceipt(receipt with
                            {
                                Qr = new SyncRestaurantConfigurationApplied(
                                    state.QrRevision, state.QrHash)
                            });
                        }
                    }
                    failed = "";
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception error)
                {
                    // Invalid incoming data waits for the next file change;
                    // other failures are retried after a pause.
                    backoff = error is not InvalidDataException;
                    // Failures are grouped by the last applied floor revision, or by the request
                    // id, together with the exception type, so a repeated failure is recorded only
                    // once.
                    var token = channel.ReadReceipt()?.Floor?.Revision ?? request.RequestId;
                    var identity = token + ":" + error.GetType().Name;
                    if (failed != identity)
                    {
                        PaidSaleDiagnostics.Record(
                            "Restaurant configuration application",
                            Guid.Empty,
                            token,
                            "Pending",
                            error);
                        failed = identity;
                    }
                }
            }
        }
        finally
        {
            // The watcher is disposed before the signal, so no late event can release a disposed
            // semaphore unhandled.
            watcher?.Dispose();
            signal.Dispose();
        }
    }

    /// <summary>
    /// Every two seconds, sends up to 20 restaurant kitchen print items for this station, claiming
    /// each one before sending and recording acceptance, deferral, pending or review afterwards.
    /// </summary>
    private async Task RunRestaurantPrintAsync()
    {
        var stop = _paidOutputStop.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (!stop.IsCancellationRequested)
        {
            try
            {
                foreach (var work in _store.ReadRestaurantPrintWork(_original.Station, 20))
                {
                    if (stop.IsCancellationRequested) break;
                    // An attempt that was started but never accepted is not sent again.
                    if (work.State == "Started")
                    {
                        // Work left in Started has no recorded acceptance, so it is finished as
                        // "Review" instead of being printed twice.
                        _store.FinishRestaurantPrint(work.Id, "Review", 0,
                            new IOException("An earlier kitchen print has no durable acceptance. It was not sent again."));
                        Notify();
                        continue;
                    }
                    var started = false;
                    try
                    {
                        Notify("Kitchen printer: preparing connection…");
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                        timeout.CancelAfter(TimeSpan.FromSeconds(20));
                        // Work that carries its own device prints only there; the station receipt
                        // device is used only for work with no device.
                        var preparation = await KitchenEthernetPrinter.PrepareAsync(
                            _connection.Gateway.TargetId,
                            _original.Station,
                            work.Route,
                            token => work.Device is null
                                ? _connection.Gateway.ReadKitchenDeviceAsync(_original.Station, work.Route, token)
                                : Task.FromResult(work.Device),
                            token => work.Device is null
                                ? ReadReceiptDeviceAsync(token)
                                : throw new IOException(
                                    "Original kitchen destination unavailable; no rerouting."),
                            timeout.Token);
                        var target = preparation.Target;
                        if (preparation.Warning is not null)
                            PaidSaleDiagnostics.Record("Restaurant kitchen routing",
                                work.Sale.Header.SaleId, work.Id, "Review",
                                new IOException(preparation.Warning));
                        // Saved bytes are reused; otherwise the ticket is built now for the
                        // prepared device.
                        var bytes = work.Bytes ?? KitchenPaper.Build(work.Sale, work.Sale.Header.Order?.Reference ?? "",
                            DateTimeOffset.UtcNow, target.Device, work.Route);
                        // When the claim fails, another attempt owns this work, so it is skipped.
                        if (!_store.BeginRestaurantPrint(work, _connection.Gateway.TargetId, target.Device, bytes))
                            continue;
                        // Set only after the claim, so the error path can tell failures before any
                        // send from failures during one.
                        started = true;
                        var job = await KitchenEthernetPrinter.SendAsync(
                            target, $"OblaRo kitchen {work.Id}", bytes, timeout.Token,
                            text => Notify($"{KitchenRoutes.Caption(work.Route)}: {text}"));
                        _store.FinishRestaurantPrint(work.Id, "Accepted", job, null);
                        PaidSaleDiagnostics.RecordCheckpoint("Restaurant kitchen print",
                            work.Sale.Header.SaleId, work.Id, "Accepted");
                    }
                    catch (Exception error)
                    {
                        // A not-sent printer error after the claim is deferred for another try.
                        // Other errors after the claim go to "Review", and errors before it stay
                        // "Pending".
                        if (started && error is PrinterNotSentException) _store.DeferUnsentRestaurantPrint(work.Id, error);
                        else _store.FinishRestaurantPrint(work.Id,
                            started ? "Review" : "Pending", 0, error);
                        PaidSaleDiagnostics.Record("Restaurant kitchen print", work.Sale.Header.SaleId, work.Id,
                            started ? "Review" : "Pending", error);
                    }
                    // Sends the store's current print notice after each item, replacing the
                    // progress text.
                    Notify();
                }
            }
            catch (Exception error)
            {
                PaidSaleDiagnostics.Record("Restaurant kitchen print worker", Guid.Empty, "", "Pending", error);
            }
            try { if (!await timer.WaitForNextTickAsync(stop)) break; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
        }
    }

    private void Notify(string? text = null)
    {
        // A null text shows the store's current notice. Handler exceptions are swallowed so the
        // print loop keeps going.
        try { OperatorNotice?.Invoke(text ?? _store.ReadRestaurantPrintNotice(_original.Station)); }
        catch { }
    }

    // Deliver the locally saved station device settings once and mark the
    // edit applied when the remote station already matches it.
    private async Task RunLocalStationSettingsAsync()
    {
        var entered = false;
        var operation = Guid.Empty;
        try
        {
            if (_disposed) return;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_paidOutputStop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // A zero timeout returns false at once when another delivery holds the gate, so this
            // call ends instead of waiting.
            if (!await _localStationSettingsGate.WaitAsync(0, timeout.Token).ConfigureAwait(false)) return;
            entered = true;
            // Without a queue client there is nowhere to deliver, so nothing is enqueued.
            if (QueueClient is not { } client) return;
            await Task.Run(() =>
                _store.EnqueueLocalStationDeviceSettings(
                    TargetId, _original.Station, client.Peer.ClientId), timeout.Token).ConfigureAwait(false);
            var edit = await Task.Run(() =>
                _store.ReadStationDeviceEdit(TargetId, _original.Station), timeout.Token).ConfigureAwait(false);
            // Only a committed edit that is not yet applied is compared with the remote devices.
            if (edit is null || edit.Applied || edit.State != "Committed") return;
            operation = edit.OperationId;
            var current = await _connection.Gateway.ReadStationDevicesAsync(
                _original.Station, timeout.Token).ConfigureAwait(false);
            // An edit that does not match yet stays unapplied, and the recovery loop's next tick
            // compares it again.
            if (edit.Patch.Matches(current)) await Task.Run(() =>
                _store.MarkStationDeviceEditApplied(TargetId, _original.Station, edit.OperationId),
                    timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_disposed || _paidOutputStop.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            PaidSaleDiagnostics.Report(
                "Station settings delivery",
                Guid.Empty,
                "",
                "Locally saved settings retained; automatic background retry. Operation " +
                    $"{operation:N}. No pairing, queue or receipt reset.",
                error);
        }
        finally
        {
            // The gate is released only when this call took it, so a skipped call does not release
            // another call's slot.
            if (entered) _localStationSettingsGate.Release();
        }
    }
    /// <summary>Close the original local register through the configured sales queue.</summary>
    public async Task<(CommercialRegisterClose Close, bool Queued, string Report)> CloseRegisterAsync(
        Guid registerId,
        long expectedRevision,
        decimal countedCash,
        CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            RequireOwner();
            // The caller's register id is read, not the current one, so a register left part-way
            // through a close can be finished.
            var current = await Task.Run(() => _store.ReadCommercialRegister(registerId), cancellation)
                ?? throw new SaleConflictException("The register is missing.");
            CommercialRegisterClose close;
            if (current.State is CommercialRegisterState.Open)
            {
                // An open register is closed only at the revision the caller reviewed; any change
                // requires a reload.
                if (current.Revision != expectedRevision) throw new SaleConflictException(
                    "The register changed. Reload its summary before closing it.");
                var preview = await Task.Run(() => _store.ReadCommercialReport(registerId), cancellation);
                // A close plan is built from a copy of the report with the state set to Closed.
                // The result is discarded, and building it only has to succeed before anything is
                // frozen.
                preview = preview with { Register = preview.Register with { State = CommercialRegisterState.Closed } };
                var operation = Guid.NewGuid();
                // The write plan is built from a preview of the register as the freeze leaves it
                // (Closed) only to check that it can be built. A close that cannot be planned
                // throws before anything is frozen.
                FirebirdCloseoutWritePlan.Create(new CommercialRegisterClose(operation,
                    preview, _original.Cashier.Id, DateTimeOffset.Now, countedCash));
                // With a sales queue, the close is frozen as queued with empty department names
                // and closed locally. Without one, it is frozen as deferred.
                var queue = _connection.ReadSaleClient();
                if (queue is not null)
                {
                    var names = new CloseoutDepartmentNames([], []);
                    close = await Task.Run(() => _store.FreezeQueuedCommercialClose(
                        operation, registerId, current.Revision, _original.Cashier.Id, countedCash,
                        queue.Peer.ClientId, names, closeLocally: true), cancellation);
                }
                else close = await Task.Run(() => _store.FreezeDeferredCommercialClose(
                    operation,
                    registerId,
                    current.Revision,
                    _original.Cashier.Id,
                    countedCash), cancellation);
            }
            else close = await Task.Run(() => _store.ReadCommercialClose(registerId), cancellation);

            var delivery = await Task.Run(() => _store.ReadCloseoutDelivery(close.OperationId), cancellation);
            // A delivery record means the close was queued, so it is completed locally; otherwise
            // the deferred close is released.
            if (delivery is not null) await Task.Run(() => _store.CompleteQueuedCloseLocally(registerId), cancellation);
            else await Task.Run(() => _store.ReleaseDeferredCloseLocally(registerId), cancellation);
            // A queued close is delivered by the sync worker; otherwise the
            // local receipt and detail dispatchers drain the deferred work.
            if (delivery is not null)
                OriginalSyncWorkerManager.EnsureRunning(false);
            else { _receipts ??= new CommercialReceiptDispatcher(_store, _connection.Gateway); _details ??= new CommercialDetailDispatcher(_store, _connection.Gateway); _receipts.Wake(); _details.Wake(); }
            // Cleared so that the next sale has to open a new register.
            Register = null;
            var profile = await ReadCloseoutProfileAsync(cancellation);
            // Queued is true only when a delivery exists and is neither Ready nor Acknowledged.
            // Example: an Acknowledged delivery returns false.
            return (close, delivery is not null && delivery.State is not (CloseoutDeliveryState.Ready or CloseoutDeliveryState.Acknowledged), FoxProCloseoutReport.Format(
                close.Report, profile, close, "Z-OUT CLOSE REPORT", null, close.ClosedBy, true));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An absent close prints an X-OUT; a close prints a Z-OUT. An automatic Z-OUT prints only when
    /// this call claims the close's output.
    /// </summary>
    public async Task<string> PrintRegisterAsync(
        CommercialRegisterReport report,
        CommercialRegisterClose? close,
        bool automatic,
        CancellationToken cancellation)
    {
        RequireOwner();
        var profile = await ReadCloseoutProfileAsync(cancellation);
        var intro = close is null ? "X-OUT CLOSE REPORT" : "Z-OUT CLOSE REPORT";
        // The closeout number is padded to eight digits; for example, closeout 42 becomes "Z-OUT
        // 00000042".
        var title = (close is null ? "X-OUT " : "Z-OUT ") + report.Register.Number.Closeout.ToString("00000000");
        var body = FoxProCloseoutReport.Format(report, profile, close, intro, null, _original.Cashier.Id, false);
        var claimed = false;
        if (automatic && close is not null)
        {
            claimed = await Task.Run(
                () => _store.TryBeginCommercialCloseOutput(report.Register.Number.RegisterId, close.OperationId),
                cancellation);
            // Another automatic attempt already owns this close's output, so only a manual print
            // can make another copy.
            if (!claimed) return "Automatic Z-OUT output was already attempted. Use Print Z-OUT for another copy.";
        }
        try
        {
            var device = await ReadReceiptDeviceAsync(cancellation);
            var logo = await ReadReceiptLogoAsync(device, cancellation);
            var bytes = FoxProCloseoutPaper.Build(body, profile, device, logo);
            // WaitAsync lets the caller's token end the wait even if the device send does not
            // respond to it.
            var job = await RawReceiptDevice.SendAsync(
                device,
                $"OblaRo {title}",
                bytes,
                cancellation).WaitAsync(cancellation);
            var message = "Report sent to the station printer · " +
                RawReceiptDevice.Acknowledgement(device, job);
            if (claimed)
                await Task.Run(() => _store.CompleteCommercialCloseOutput(
                    close!.OperationId, true, message), cancellation);
            return message;
        }
        catch
        {
            // A claimed automatic print is marked unconfirmed with CancellationToken.None, so the
            // mark is written even after cancellation. Errors from that write are dropped, and the
            // original failure is rethrown.
            if (claimed)
            {
                try
                {
                    await Task.Run(() => _store.CompleteCommercialCloseOutput(
                            close!.OperationId,
                            false,
                            "Z-OUT saved. Printer confirmation unavailable."),
                        CancellationToken.None);
                }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// The configured closeout profile gets the gateway branding. When the listed errors occur, the
    /// installation receipt format with this cashier is returned instead, and cancellation is among
    /// those errors.
    /// </summary>
    private async Task<ReceiptFormatProfile> ReadCloseoutProfileAsync(CancellationToken cancellation)
    {
        var format = _original.Installation.ReceiptFormat with
        {
            Cashier = _original.Cashier.Id,
            CashierName = _original.Cashier.Name
        };
        try
        {
            var configured = await _connection.Gateway.ReadCloseoutReceiptProfileAsync(format, cancellation);
            // Branding is set on a copy, so the profile returned by the gateway is not changed.
            return configured with { Branding = await _connection.Gateway.ReadReceiptBrandingAsync(cancellation) };
        }
        catch (Exception error) when (error is
            System.Data.Common.DbException or IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException or FormatException
                or OperationCanceledException)
        {
            // The register already closed; fall back to the installation's
            // receipt format instead of failing the close.
            LocalRecoveryEvents.Record(
                "closeout receipt",
                "The register closed locally. Remote receipt details will be retried during synchronization.",
                _original.Station,
                _connection.Gateway.TargetId,
                error);
            return format;
        }
    }

    public async Task<CommercialRegisterReport> ReadRegisterReportAsync(CancellationToken cancellation)
    {
        RequireOwner();
        return await Task.Run(() =>
        {
            var register = _store.ReadCommercialRegister()
                ?? throw new InvalidOperationException("There is no open commercial register.");
            // The report is for whichever register the store currently returns, and a missing
            // register throws.
            return _store.ReadCommercialReport(register.Number.RegisterId);
        }, cancellation);
    }

    public async Task<IReadOnlyList<CommercialRegister>> ListRegistersAsync(CancellationToken cancellation)
    {
        RequireOwner();
        return await Task.Run(_store.ListCommercialRegisters, cancellation);
    }

    // Read-only preview of one existing register.
    public async Task<(CommercialRegisterReport Report, CommercialRegisterClose? Close, string Body)>
        ReadRegisterViewAsync(Guid id, CancellationToken cancellation)
    {
        RequireOwner();
        var report = await Task.Run(() => _store.ReadCommercialReport(id), cancellation);
        // The saved close is read only for a register that is not open, so an open register's
        // preview has no close.
        var close = report.Register.State == CommercialRegisterState.Open ? null :
            await Task.Run(() => _store.ReadCommercialClose(id), cancellation);
        // Unlike ReadCloseoutProfileAsync, this preview has no fallback, so gateway failures reach
        // the caller.
        var configured = await _connection.Gateway.ReadCloseoutReceiptProfileAsync(
            _original.Installation.ReceiptFormat with
            {
                Cashier = _original.Cashier.Id,
                CashierName = _original.Cashier.Name
            }, cancellation);
        var profile = configured with { Branding = await _connection.Gateway.ReadReceiptBrandingAsync(cancellation) };
        return (report, close,
            FoxProCloseoutReport.Format(report, profile, close, "PREVIEW REPORT", null, _original.Cashier.Id, true));
    }

    /// <summary>
    /// Can be called more than once. The first call sets the disposed flag and starts the drain,
    /// and every call gets that same drain task.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellation = default)
    {
        Task drain;
        lock (_lifecycle)
        {
            if (_closeTask is null)
            {
                _disposed = true;
                // Synchronous callers join this task; asynchronous callers
                // cancel only their wait.
                _closeTask = Task.Run(DrainLifetimeAsync);
            }
            drain = _closeTask;
        }
        // A token that cannot be cancelled returns the drain itself; otherwise only the caller's
        // wait can be cancelled.
        return cancellation.CanBeCanceled ? drain.WaitAsync(cancellation) : drain;
    }

    private async Task DrainLifetimeAsync()
    {
        // Stopping comes first so every loop leaves its wait. The dispatchers are disposed before
        // their completions are awaited.
        _paidOutputStop.Cancel();
        _receipts?.Dispose();
        _details?.Dispose();
        try
        {
            await Task.WhenAll(
                DrainCommandsAsync(),
                _outputTask,
                _paidOutputWorker ?? Task.CompletedTask,
                _syncRecoveryWorker ?? Task.CompletedTask,
                _kitchenDisplayWorker ?? Task.CompletedTask,
                _restaurantPrintWorker ?? Task.CompletedTask,
                _restaurantConfigurationWorker ?? Task.CompletedTask,
                _receipts?.Completion ?? Task.CompletedTask,
                _details?.Completion ?? Task.CompletedTask);
        }
        finally
        {
            // Keeps waiting until every tracked output has removed itself, and records failures on
            // each round.
            while (!_inFlightOutputs.IsEmpty)
            {
                try { await Task.WhenAll(_inFlightOutputs.Values.ToArray()); }
                catch (Exception error)
                {
                    PaidSaleDiagnostics.Record("Output shutdown confirmation", Guid.Empty, "", "Review", error);
                }
            }
        }
    }

    /// <summary>Drain already-queued operations without blocking on a later close.</summary>
    private async Task DrainCommandsAsync()
    {
        // Acquiring and releasing at once waits for a foreground call that already holds the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        _gate.Release();
    }

    /// <summary>
    /// Every three seconds, sends up to 20 kitchen display sources to their destinations. A source
    /// is completed only when nothing is held back.
    /// </summary>
    private async Task RunKitchenDisplayAsync()
    {
        var stop = _paidOutputStop.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        while (!stop.IsCancellationRequested)
        {
            try
            {
                foreach (var source in _store.ReadKitchenSources(20))
                {
                    if (stop.IsCancellationRequested) break;
                    try
                    {
                        var destination = await KitchenDisplayConnection.LoadAsync(source.DestinationId)
                            .ConfigureAwait(false);
                        // With no payment state on the source, the paid flag gives "Paid" or
                        // "Unpaid".
                        var submissions = KitchenProjection.FromSale(
                            source.PreparationSnapshot,
                            source.OperationId,
                            destination.StoreId,
                            source.Source,
                            null,
                            source.OrderNumber,
                            source.KitchenPaymentState ?? (source.Paid ? "Paid" : "Unpaid"));
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                        timeout.CancelAfter(TimeSpan.FromSeconds(8));
                        // Each delivery gets eight seconds, and the journal's directory is passed
                        // to the destination.
                        var held = await destination.DeliverAsync(Path.GetDirectoryName(JournalPath)!, submissions, timeout.Token)
                            .ConfigureAwait(false);
                        // The source is completed only after every submission is delivered. The
                        // rest wait in the outbox for the next pass.
                        if (held is null) _store.CompleteKitchenSource(source.Id);
                        else _store.RecordKitchenSourceFailure(source.Id, held.Reason ?? held.Outcome, held.Outcome == "Review");
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception error)
                    {
                        // Only a received client error is a proven rejection.
                        // Timeout/offline/5xx stays pending for retry.
                        var received = error is KitchenRemoteException { Authenticated: true, StatusCode: 400 or 409 or 422 };
                        // The exception type name is stored as the reason, and only an
                        // authenticated 400, 409 or 422 is marked as received.
                        _store.RecordKitchenSourceFailure(source.Id, error.GetType().Name, received);
                        PaidSaleDiagnostics.Record(
                            "Kitchen display delivery",
                            source.Snapshot.Header.SaleId,
                            "",
                            received ? "Review" : "Pending",
                            error);
                    }
                }
            }
            catch (Exception error)
            {
                PaidSaleDiagnostics.Record(
                    "Kitchen display worker",
                    Guid.Empty,
                    "",
                    "Pending",
                    error);
            }
            try { if (!await timer.WaitForNextTickAsync(stop).ConfigureAwait(false)) break; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Reads the logo file from the program directory only when the device has the logo enabled and
    /// printed first. An empty file, a file over one MiB, or a missing file or directory all give
    /// null.
    /// </summary>
    private static async Task<byte[]?> ReadReceiptLogoAsync(
        ReceiptDevice device,
        CancellationToken cancellation)
    {
        if (!device.LogoEnabled || !device.LogoFirst) return null;
        var path = Path.Combine(OriginalConnectionProfile.ProgramDirectory, "logopos.tmb");
        try
        {
            await using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous);
            if (file.Length is > 1024 * 1024 or 0) return null;
            // The length is at most one MiB here, so the checked cast to int cannot overflow.
            var data = new byte[checked((int)file.Length)];
            await file.ReadExactlyAsync(data, cancellation);
            return data;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }
    /// <summary>
    /// Awaits the shared close without a token, so it waits for the whole drain.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync();

    /// <summary>Best-effort final stop. Never call blocking shutdown on the UI thread.</summary>
    public void Dispose() => _ = CloseAsync().ContinueWith(task =>
    {
        // The continuation runs only when the close faulted. It observes the exception and writes
        // a trace error.
        _ = task.Exception;
        System.Diagnostics.Trace.TraceError("Commercial storage shutdown needs review.");
    }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
        TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
}
