using System.Collections.Frozen;
using System.Collections.ObjectModel;

using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;
namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{

    public ObservableCollection<PreviewLine> Lines { get; } = new();

    internal IReadOnlySet<Guid> RestaurantKitchenSentLineIds { get; private set; } = FrozenSet<Guid>.Empty;

    /// <summary>
    /// Reads a receipt by its exact reference at this station, together with the rows already returned from it.
    /// </summary>
    public async Task<PracticeReceiptReturnView> ReadReturnReceiptAsync(
        string reference, CancellationToken cancellation = default)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            // Only a return with no rows yet may look up a receipt; an existing row or a plain
            // sale makes the lookup fail.
            if (Current.Header.TransactionType != TransactionType.Return || Current.Lines.Count > 0)
                throw new InvalidOperationException("Start an empty return before looking up its receipt.");
            // The source is checked both before and after the remote and local reads, so a receipt
            // read while the source changed underneath is never returned.
            await _original!.Source.EnsureUnchangedAsync(default);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var receipt = await _original.Catalog.ReadReceiptAsync(ReceiptReturn.ReferenceAtStation(reference, Station), timeout.Token);
            // Task.Run accepts the linked token only before the read starts; once the store read
            // is running it finishes regardless, so the explicit check afterwards is what turns a
            // late timeout or caller cancellation into an exception.
            var usage = await Task.Run(() => _store!.ReadReceiptReturnUsage(receipt.Reference), timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            await _original.Source.EnsureUnchangedAsync(default);
            // The receipt lines are copied into a read-only array, and the view carries the sale
            // id, revision and identity so a later add or cancel can be rejected if the sale moved
            // on.
            return new PracticeReceiptReturnView(
                receipt with { Lines = Array.AsReadOnly(receipt.Lines.ToArray()) },
                ReceiptReturnTracking.ReturnedRows(receipt, usage),
                Current.Header.SaleId, Current.Header.Revision, _original.Identity);
        }
        finally { _gate.Release(); }
    }
    public Task AddReceiptReturnAsync(PracticeReceiptReturnView view, IReadOnlyList<int> selectedRows)
#if false // Another version's body (SaleRevision, SelectTransactionRows, ReceiptReturnBridge, AddReturnedLinesAsync exist nowhere); the current one is in PracticeSaleWorkspace.Actions.cs.
        => Execute(async session =>
        {
            RequireUnchangedSale(view.SaleId, view.SaleRevision);
            RequireEditable();
            var requested = ReceiptReturnTracking.SelectTransactionRows(
                view.ReturnedRows, selectedRows, ReferenceEquals);
            await session.AddReturnedLinesAsync(
                ReceiptReturnBridge.CreateRequest(view.Receipt, requested));
        });
#else
        => Execute(session => AddReceiptReturnAsync(session, view, selectedRows));
#endif
    public Task CancelReceiptReturnAsync(Guid saleId, long revision)
        => Execute(async session =>
        {
            RequireUnchangedSale(saleId, revision);
            RequireEditable();
            await session.SetReturnModeAsync(false);
        });

    /// <summary>
    /// Refreshes the selected member's rewards and applies the redeemable amount as a tender.
    /// A sale without a loyalty member, or without rewards that fit the remaining balance, is declined.
    /// </summary>
    public async Task<CompletedSale?> RedeemRewardsAsync(Guid expectedSaleId, long expectedRevision)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            RequireUnchangedSale(expectedSaleId, expectedRevision);
            if (_original.Installation.PaymentVisibility.Hidden(TenderKind.Reward))
                throw new InvalidOperationException("This payment method is hidden in Setup.");
            if (Current.Header.TransactionType != TransactionType.Sale
                || Current.Header.Loyalty is not { } saved
                || _original.Catalog is not IPosLoyaltyCatalog loyalty)
            {
                throw new InvalidOperationException("Choose a loyalty member for this sale before using rewards.");
            }
            // This timeout is not linked to any caller token, so only the 15 seconds can stop the
            // loyalty reads and the receipt assignment.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            var fresh = await loyalty.ReadLoyaltyAsync(saved.Member.Id, timeout.Token);
            // After the slow member read, both the source and the sale revision are checked again,
            // so rewards fetched for an older sale state are never applied.
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            RequireUnchangedSale(expectedSaleId, expectedRevision);
            await _session.SelectLoyaltyAsync(fresh);
            var amount = PosLoyalty.Redeemable(Current);
            // The amount is computed from the refreshed member, and zero or a negative value is
            // refused before any receipt is assigned or tender recorded.
            if (amount <= 0) throw new InvalidOperationException("No available rewards can be applied to the remaining balance.");
            if (_commercial is null) throw new InvalidOperationException("Connect this station before using rewards.");
            await _commercial.AssignReceiptAsync(timeout.Token);
            // A new tender id is used on every call, so a repeat call records a second tender
            // rather than replacing the first.
            await _session.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Reward, amount, false);
            QueuePaidSaleCompletion();
            PublishPaymentResult();
            // Null means the tender was accepted but the sale is not yet settled.
            return Settled ? CompletedSale.Read(Current) : null;
        }
        catch (Exception failure)
        {
            // When a step fails after the tender may have gone through, the sale is read back; if
            // it completed, that result is returned instead of the failure.
            var read = await ReadBackCompletedSaleAsync(expectedSaleId, failure);
            if (read is not null) return read;
            throw;
        }
        finally { _gate.Release(); }
    }

    public Task ChangeServiceAsync(SaleService service, Guid saleId, long revision)
        => Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            await session.ChangeServiceAsync(service);
        });

    internal async Task<StationDeviceSnapshot> ReadSupportDeviceSettingsAsync(CancellationToken cancellation)
    {
        var commercial = _commercial ?? throw new InvalidOperationException("The commercial station is not connected.");
        var original = _original ?? throw new InvalidOperationException("No authenticated station is available.");
        var station = original.Station;
        var devices = await commercial.Gateway.ReadStationDevicesAsync(station, cancellation).ConfigureAwait(false);
        // The read ran without the gate, so the connection, station identity and the station in
        // the reply are compared after the await; a swap during the read aborts the result.
        if (commercial != _commercial || original != _original || devices.Station != station)
            throw new InvalidOperationException("The authenticated station changed during the status read.");
        // With no local store, edit is null and the gateway devices are used as they stand.
        var edit = _store?.ReadStationDeviceEdit(commercial.TargetId, station);
        return EffectiveStationDevices(devices, edit);
    }

    internal OriginalSyncWorkerManager.WorkerHealth ReadSupportSynchronizationHealth()
        => OriginalSyncWorkerManager.ReadWorkerHealth(_commercial?.VerifiedSyncConnectionKey);

    /// <summary>Reprints the JALRERA response of a sale or return receipt that belongs to this station.</summary>
    public async Task<string> ReprintJalreraResponseAsync(ReceiptDocument document, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || document.Station != Station
                || document.Kind is not (ReceiptDocumentKind.Sale))
            {
                throw new SaleConflictException("The receipt does not belong to this station.");
            }
            if (document.Kind == ReceiptDocumentKind.Sale)
            {
                // Single throws when no return document, or more than one, with this id exists for
                // the sale.
                var source = (await Task.Run(() => _store!.ReadReceiptDocuments(document.SaleId)))
                    .Single(x => x.Id == document.Id && x.Kind == ReceiptDocumentKind.Sale);
                return await _commercial.PrintCancellationReceiptAsync(source, retry: true);
            }
            return await _commercial.PrintJalreraResponseAsync(document.SaleId, document.Id, copy: true);
        }
        finally { _gate.Release(); }
    }

    public async Task<PracticeTicketDay> ReadPracticeTicketDayAsync(DateTime day, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            var original = _original!;
            var store = _store!;
            var station = Station;
            // The day is bounded in local time, from midnight to the next midnight, so a 23-hour
            // or 25-hour day from a clock change is covered as it stands.
            var local = DateTime.SpecifyKind(day.Date, DateTimeKind.Local);
            var from = new DateTimeOffset(local); var until = new DateTimeOffset(local.AddDays(1));
            // All store reads for the day run on one worker thread, giving one document list per
            // completed sale keyed by sale id.
            var result = await Task.Run(() => { var sales = store.ReadCompleted(station, from, until); return new PracticeTicketDay(sales, store.ReadCancellationReceipts(station, from, until), sales.ToDictionary(x => x.Header.SaleId, x => store.ReadReceiptDocuments(x.Header.SaleId)), original.Identity); }, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The identity is compared by reference, so a reconnect while reading discards the
            // result even when it is the same station.
            if (original != _original) throw new SaleConflictException("The workspace changed. Open tickets again.");
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Lists the saved tip authorizations of this station.</summary>
    public async Task<IReadOnlyList<SavedTipAuthorization>> ReadTipAuthorizationsAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null) throw new InvalidOperationException("The commercial station is not connected.");
            // Listing and settling both re-read the station setting on each call, so turning it
            // off remotely takes effect at once.
            if (!(await _commercial.Gateway.ReadTipAuthorizationSettingsAsync(Station, cancellation)).Enabled)
                throw new InvalidOperationException("Enable TIP_AUTH and station PREAUTH before using Tips Settlement.");
            return await Task.Run(() => _commercial.TipAuthorizations.List(Station), cancellation);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Sends POSTAUTH to the original terminal and records the terminal's response.</summary>
    public async Task<TipSettlementResult> SettleTipAuthorizationAsync(
        Guid operationId, decimal tip, IProgress<string> progress, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null) throw new InvalidOperationException("The commercial station is not connected.");
            if (!(await _commercial.Gateway.ReadTipAuthorizationSettingsAsync(Station, cancellation)).Enabled)
                throw new InvalidOperationException("Enable TIP_AUTH and station PREAUTH before using Tips Settlement.");
            var row = _commercial.TipAuthorizations.List(Station).SingleOrDefault(x => x.OperationId == operationId)
                ?? throw new InvalidOperationException("The PREAUTH was not found.");
            var request = FoxProTipAuthorization.Confirm(new FoxProTipRow(
                row.Invoice, "**** " + row.LastFour, row.OriginalReference, row.OriginalAuthorization,
                row.Purchase, row.Tip, "", ""), tip);
            progress.Report("Locating the original PINPAD…");
            var found = await ResolveJalreraAsync(row.Terminal, progress, cancellation);
            // This is the last point where the caller can cancel; past it the pending
            // post-authorization is opened and sent without a token.
            cancellation.ThrowIfCancellationRequested();
            using var client = await Task.Run(() => new JalreraTerminalClient(found, null));
            // The pending post-authorization is begun before sending, so its references exist to
            // record the reply against even when the terminal fails.
            var pending = _commercial.TipAuthorizations.BeginPostAuthorization(operationId, request.Tip);
            progress.Report("Sending POSTAUTH to PINPAD…");
            var response = await client.PostAuthorizeTipAsync(new JalreraTipAuthorizationRequest(
                pending.PostEcrReference!, pending.Invoice, pending.Cashier, request.Purchase, request.Tip,
                request.OriginalReference, request.OriginalAuthorization, pending.EcrReference), CancellationToken.None);
            // The recorded response is the one used for the state checks and the receipt.
            response = _commercial.TipAuthorizations.RecordPostAuthorization(operationId, pending.PostOperationId!.Value, response);
            if (response.State == JalreraPaymentState.Declined) throw new InvalidOperationException(response.Message);
            if (response.State != JalreraPaymentState.Approved)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message)
                    ? "POSTAUTH was not approved." : response.Message);
            // The state is changed only on the returned copy; what is kept in storage comes from
            // the record call above.
            var settled = pending with { State = "Settled" };
            return new TipSettlementResult(settled, response, FormatTipReceipt(settled, response));
        }
        finally { _gate.Release(); }
    }

    private static string FormatTipReceipt(SavedTipAuthorization row, JalreraPaymentResponse response)
    {
        // Invariant culture keeps the decimal point as a period whatever the station locale, for
        // example 12.5 prints as 12.50.
        static string Money(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        return string.Join(Environment.NewLine, [
            "** TIP POSTAUTH **", "",
            "CARD       " + (response.CardType.Length > 0 ? response.CardType : row.CardType),
            "ACCOUNT    **** " + row.LastFour,
            "AUTH       " + response.Authorization,
            "REFERENCE  " + response.Reference,
            "INVOICE    " + row.Invoice, "",
            "PURCHASE   $" + Money(row.Purchase),
            "TIP        $" + Money(row.Tip),
            "TOTAL      $" + Money(row.Total)]);
    }

    private bool IsTenderVisible(TenderKind kind)
        => !_original.Installation.PaymentVisibility.Hidden(kind);

    internal sealed class WpfJalreraFlowException : Exception
    {
        public WpfJalreraFlowException(string message, bool retryAllowed, Exception? inner = null)
            : base(message, inner)
        {
            RetryAllowed = retryAllowed;
        }

        public bool RetryAllowed { get; }
        public string? JalreraResponseText { get; init; }
        public string? JalreraGuidance { get; init; }
        public string? JalreraEcrReference { get; init; }
        public TerminalPaymentReview? ReviewTarget { get; init; }
    }

    internal sealed record ReceiptPackage(string Invoice, IReadOnlyList<ReceiptDocument> Documents);

    internal sealed record RegisterView(CommercialRegisterReport Report, CommercialRegisterClose? Close, string Text);

    internal sealed partial record RegisterCloseResult(CommercialRegisterClose Close, bool SyncPending, string Text);
}
