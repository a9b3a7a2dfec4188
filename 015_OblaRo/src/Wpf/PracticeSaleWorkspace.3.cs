using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;
using System.Text.Json;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    public async Task<PaidOutRecord> PublishPaidOutAsync(PaidOutRequest request, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || !_commercial.Gateway.Online)
                throw new InvalidOperationException("Use the online connection before recording or confirming paid outs.");
            await Task.Run(() => _store!.RecordPaidOut(request), cancellation);
            return await PaidOutRules.PublishAsync(_store!, _commercial.Gateway, request.OperationId, cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<PaidOutRecord> CancelPaidOutAsync(Guid operationId, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || !_commercial.Gateway.Online)
                throw new InvalidOperationException("Use the online connection before cancelling an unsent paid out.");
            return await PaidOutRules.CancelUnpostedAsync(_store!, _commercial.Gateway, operationId, cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<PaidOutRecord>> ReadPaidOutReceiptsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.PaidOut);
            if (_commercial is null) throw new InvalidOperationException("Connect this station before reading paid-out receipts.");
            return (await Task.Run(() => _store!.ReadPaidOuts(false)))
                .Where(x => x.Completed && x.Request.TargetId == _commercial.TargetId && x.Request.Station == Station)
                .Take(100).ToArray();
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> ClaimPaidOutOutputAsync(Guid operationId)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            return await Task.Run(() => _store!.ClaimPaidOutOutput(operationId));
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<LegacyNamedOrderSummary>> ReadOriginalOrdersAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try { await RequireRegister(); return await _commercial!.Gateway.ReadNamedOrdersAsync(cancellation); }
        finally { _gate.Release(); }
    }

    public async Task<LegacyNamedOrder> ReadOriginalOrderAsync(string name, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try { await RequireRegister(); return await _commercial!.Gateway.ReadNamedOrderAsync(name, cancellation); }
        finally { _gate.Release(); }
    }

    public Task LoadOriginalOrderAsync(LegacyNamedOrder order) => Execute(async session => { RequireEditable(); await session.LoadLegacyOrderAsync(order); });
    public Task AppendOriginalOrderAsync(LegacyNamedOrder order) => Execute(async session => { RequireEditable(); await session.AppendLegacyOrderAsync(order); });
    public async Task<SavedOriginalOrder> SaveOriginalOrderAsync(string? newName, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            if (_commercial is null) throw new InvalidOperationException("Connect this station before saving an order.");
            SavedOriginalOrder saved = newName is null
                ? await _session!.SaveLegacyOrderAsync(_commercial.Gateway, cancellation)
                : await _session!.CreateLegacyOrderAsync(_commercial.Gateway,
                    _commercial.Gateway.RequireNamedOrderTargetId(), newName, cancellation);
            Publish();
            return saved;
        }
        finally { _gate.Release(); }
    }

    public bool HasPendingOriginalOrderSave()
        => _store?.ReadPendingOrderSave(Station) is not null;

    public async Task<WpfAccountPaymentStart> PrepareAccountPaymentAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.PayAccount);
            if (_commercial is null)
                throw new InvalidOperationException("Open a configured station before accepting account payments.");
            if (Current.Lines.Count != 0 || Current.Header.Status != "Open"
                || Current.Header.Order is not null)
                throw new InvalidOperationException("Finish, suspend or cancel the current sale before accepting an account payment.");
            var close = _commercial.QueueClient
                ?? throw new InvalidOperationException("Connect this station to its configured SSocket server before accepting account payments.");
            foreach (var existing in _store!.ReadAccountPayments(null, true).Where(x => !_store.IsAccountQueued(x.Request.OperationId)))
                _store.QueueExistingAccountPayment(existing.Request.OperationId, close.Peer.ClientId);
            return new(_store.ReadAccountDraft(), close.Peer.ClientId);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<CustomerAccount>> FindAccountCustomersAsync(string query, CancellationToken cancellation)
    {
        if (_store is null) throw new InvalidOperationException("Connect the station first.");
        var result = await Task.Run(() => _store.FindAccountCustomers(query), cancellation);
        await Task.Run(() => _store.RequestAccountLookup(query), cancellation);
        return result;
    }

    public async Task<CustomerAccount> ReadAccountCustomerAsync(int customerId, CancellationToken cancellation)
    {
        if (_store is null) throw new InvalidOperationException("Open the account workspace first.");
        await Task.Run(() => _store.RequestAccountLookup(string.Empty, customerId), cancellation);
        for (int pass = 0; pass < 20; pass++)
        {
            var result = await Task.Run(() => _store.ReadCachedAccount(customerId), cancellation);
            if (result is not null) return result;
            await Task.Delay(400, cancellation);
        }
        throw new InvalidOperationException("The account invoices are not available locally yet. SClient is retrieving them; try this customer again.");
    }

    public AccountPaymentRequest NewAccountPaymentRequest(CustomerAccount account, IReadOnlyList<AccountAllocation> allocations)
    {
        var close = _commercial?.Register;
        if (close is null || close.State != CommercialRegisterState.Open)
            throw new InvalidOperationException("Open the station register first.");
        return new(Guid.NewGuid(), _commercial!.TargetId, close.Number.RegisterId, Station, Cashier,
            account with { Invoices = allocations.Select(x => x.Invoice).ToArray() },
            allocations, decimal.Zero, decimal.Zero, EmployeeClockRules.LocalSecond(DateTime.Now));
    }

    public async Task<AccountPaymentDraft> AddAccountTenderAsync(AccountPaymentDraft draft, AccountPaymentRequest request,
        TenderKind kind, decimal amount)
    {
        if (kind == TenderKind.Gift || kind == TenderKind.EbtCash || kind == TenderKind.EbtFood)
            throw new NotSupportedException("This tender is not accepted for account payments.");
        // Amount still owed on the allocations, rounded to cents with midpoints away from zero and
        // floored at zero, so an overpaid draft reports 0 rather than a negative due. Example:
        // allocations 100.00, tenders 60.004 gives 39.996, which rounds to 40.00.
        decimal due = Math.Max(0m, Math.Round(allocationsTotal(request) - draft.Tenders.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));
        // Only cash and personal check honour the entered amount; every other accepted kind is
        // applied for the whole remaining due. Cash may exceed due by up to half a cent and is
        // then capped at due; a check must be positive and no more than due.
        decimal applied = kind == TenderKind.Cash || kind == TenderKind.Check
            ? amount <= 0 || amount > due + (kind == TenderKind.Cash ? .005m : 0)
                ? throw new ArgumentOutOfRangeException(nameof(amount))
                : kind == TenderKind.Cash && amount > due ? due : Math.Round(amount, 2) : due;
        // The first argument is the running total of earlier tenders, which this tender's position
        // follows.
        var appliedTender = new Tender(draft.Tenders.Sum(x => x.Amount), kind, applied);
        // A non-separate tender kind may appear only once in a draft, so a second cash or check
        // entry is refused instead of being summed in.
        if (draft.Tenders.Any(x => !x.CountsSeparately && x.Kind == kind)) throw new SaleConflictException("Review the existing account tender.");
        var tenders = draft.Tenders.Append(appliedTender).ToArray();
        return new(draft.Request with { Tenders = tenders });
        // Local helper; the due calculation above depends on this being the plain sum of
        // allocation amounts.
        decimal allocationsTotal(AccountPaymentRequest value) => value.Allocations.Sum(x => x.Amount);
    }

    public async Task<AccountPaymentRecord> CompleteAccountPaymentAsync(AccountPaymentDraft draft, string clientId)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            return await Task.Run(() => _store!.RecordAccountPayment(draft.Request, clientId));
        }
        finally { _gate.Release(); }
    }

    public async Task DiscardEmptyAccountPaymentAsync(AccountPaymentDraft draft)
    { await _gate.WaitAsync(); try { _store!.DiscardEmptyAccountDraft(draft.Request.OperationId); } finally { _gate.Release(); } }

    public async Task<(AccountPaymentDraft Draft, bool External)> AddAccountCardAsync(AccountPaymentDraft draft,
        AccountPaymentRequest request, TenderKind kind, decimal amount, bool externalConfirmed,
        Action<string> progress, Action<Func<bool>> setCancel, CancellationToken cancellation)
    {
        decimal due = Math.Max(0m, Math.Round(request.Allocations.Sum(x => x.Amount) - draft.Tenders.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));
        // When nothing is left to pay on a draft that already has tenders, this adds a zero cash
        // tender through the ordinary path rather than opening a terminal charge.
        if (due <= 0m && draft.Tenders.Count > 0) return (await AddAccountTenderAsync(draft, request, TenderKind.Cash, 0m), false);
        // Card amounts are never capped like cash: a value above the remaining due is rejected
        // outright.
        if (amount <= 0 || amount > due)
            throw new ArgumentOutOfRangeException(nameof(amount));
        PosTender tender;
        bool external;
        if (kind == TenderKind.Debit)
        {
            // The five-minute limit only bounds cancellation before send and the settlement read;
            // the listen in the review still follows the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            async Task<TerminalPaymentReview> reviewAsync(JalreraHistoryApproval approval)
            {
                using var history = new JalreraTerminalClient(_commercial!.QueueClient!.Jalrera!, null);
                var outcome = await history.ListenAsync(cancellation);
                var entries = (await Task.Run(() => history.ReadSettlement(outcome.Identity, default, timeout.Token),
                        CancellationToken.None))
                    .Select(x => x.MaterialCopy())
                    .ToArray();
                return TerminalPaymentReview.Create(approval, outcome.Identity, entries, _commercial.Register!.Number, SystemClock.Instance);
            }
            var jalrera = new JalreraTerminalClient(_commercial!.QueueClient.Jalrera!, progress,
                abortAfterTotalSent: true, cancelBeforeSend: timeout.Token,
                paymentReviewAsync: reviewAsync,
                certifiedReversalTransaction: Current.Header.JalreraPayments?.Select(OblaRo.Core.JalreraPayments.ProcessorKey)
                    .LastOrDefault(id => !string.IsNullOrWhiteSpace(id)) ?? request.OperationId.ToString());
            var plan = jalrera.PrepareCharge(request.OperationId, amount);
            setCancel(JalreraCancel(jalrera, timeout));
            try
            {
                var approved = await jalrera.ChargeAsync(plan, async operation =>
                {
                    // A partial approval lowers the amount recorded in the tender to what the
                    // terminal actually approved.
                    amount = operation.Amount < amount ? operation.Amount : amount;
                    // The approval callback runs while the charge is in flight, so it takes the
                    // shared lock itself; the outer method does not hold it.
                    await _gate.WaitAsync(cancellation);
                    try
                    {
                        await RequireRegister();
                        if (_commercial is null || _commercial.QueueClient is null)
                            throw new InvalidOperationException("Open a configured station before accepting an external account payment.");
                        // A completed account payment on this station with the same kind, an
                        // amount within half a cent and the same reference (case-insensitive)
                        // counts as the same money. It is attached to this operation instead of
                        // being recorded a second time.
                        var recovered = _store!.ReadAccountPayments(null, true)
                            .FirstOrDefault(x => x.Completed && x.Request.Station == Station && x.Tenders.Any(t =>
                                t.Kind == operation.Tender.Kind && Math.Abs(t.Amount - operation.Tender.Amount) <= .005m
                                && string.Equals(t.Reference, operation.Tender.Reference, StringComparison.OrdinalIgnoreCase)));
                        if (recovered is not null)
                        {
                            // Queue the recovered payment first if it was never queued, so
                            // completing it below does not leave it unsent.
                            if (!_store.IsAccountQueued(recovered.Request.OperationId))
                                _store.QueueExistingAccountPayment(recovered.Request.OperationId, _commercial.QueueClient.Peer.ClientId);
                            _store.CompleteUnconfirmedAccountCardPayment(request.OperationId, recovered, _commercial.QueueClient.Peer.ClientId);
                        }
                        else
                        {
                            var reference = operation.Tender.Reference;
                            // The processor reference must be reserved before the attempt is
                            // stored. The call may rewrite the reference, and the rewritten value
                            // is what gets saved on the tender.
                            if (!_store.TryReserveAccountCardProcessor(operation.Id, operation.Tender.Kind, ref reference))
                                throw new SaleConflictException("CodePay returned a processor reference already used by another payment.");
                            operation.Tender = operation.Tender with { Reference = reference };
                            _store.RecordAccountPaymentAttempt(request.OperationId, operation);
                        }
                    }
                    finally { _gate.Release(); }
                }, async (operation, reversal) =>
                {
                    await _gate.WaitAsync(cancellation);
                    try
                    {
                        await RequireRegister();
                        if (_commercial is null || _commercial.QueueClient is null)
                            throw new InvalidOperationException("Open a configured station before recording an external account reversal.");
                        // Any reversal not explicitly Reversed is saved as Pending, so an unclear
                        // outcome is never recorded as a finished reversal.
                        _store!.CompleteUnconfirmedAccountCardPayment(request.OperationId, _store.RecordAccountPayment(
                            reversal.State == JalreraPaymentState.Voided ? reversal : reversal with { State = JalreraPaymentState.Pending },
                            _commercial.QueueClient.Peer.ClientId), _commercial.QueueClient.Peer.ClientId);
                    }
                    finally { _gate.Release(); }
                }, cancellation);
                cancellation.ThrowIfCancellationRequested();
                // The payment counts as external when the terminal identity is known, or when
                // history confirmed a completed payment with exactly this message text.
                external = approved.Identity != TerminalIdentity.Unknown || string.Equals(approved.Message,
                    "History confirmed completed PINPAD payment.", StringComparison.Ordinal);
                tender = new(draft.Tenders.Sum(x => x.Amount), kind, amount) { Reference = approved.Tender.Reference,
                    AuthorizationNo = approved.Tender.AuthorizationNo, AccountNo = approved.Tender.AccountNo,
                    TerminalIdentity = approved.Tender.TerminalIdentity, ProcessorNo = approved.Tender.ProcessorNo,
                    PrimaryHost = approved.Tender.PrimaryHost, SecondaryHost = approved.Tender.SecondaryHost,
                    ApprovalExtended = approved.Tender.ApprovalExtended, TerminalToken = approved.Tender.TerminalToken,
                    CountsSeparately = true };
            }
            catch (Exception ex) when (ex is not OperationCanceledException && ex is not ArgumentOutOfRangeException)
            {
                if (_op == 0) throw new OblaRo.Core.JalreraUnconfirmedPaymentException(ex.Message, ex);
                throw;
            }
            return (draft with { Tenders = draft.Tenders.Append(tender).ToArray() }, external);
        }
        tender = new(draft.Tenders.Sum(x => x.Amount), kind, amount);
        // The tender is built before this check, but a non-PINPAD kind that is not enabled never
        // reaches the draft.
        if (!kind.IsSupportedBySerially()) throw new NotSupportedException("This tender is not enabled.");
        external = false;
        return (draft with { Tenders = draft.Tenders.Append(tender).ToArray() }, external);
    }

    public async Task<ReceiptPackage> ReadCurrentReceiptAsync(CancellationToken cancellation = default)
    {
        // The lock is held only to capture the sale id and store; the receipt reads happen after
        // it is released.
        await _gate.WaitAsync(cancellation);
        SqliteSaleStore store;
        Guid saleId;
        try
        {
            RequireLocalWorkspace();
            if (!Settled) throw new InvalidOperationException("Complete the payment before printing its receipt.");
            saleId = Current.Header.SaleId;
            store = _store!;
        }
        finally { _gate.Release(); }
        return await Task.Run(() =>
        {
            var invoice = store.ReadCommercialReceipt(saleId) ?? throw new SaleConflictException("The commercial receipt number is missing.");
            var documents = store.ReadReceiptDocuments(saleId);
            // The receipt needs at least one Sale document; other document kinds alone do not
            // satisfy it.
            if (documents.All(x => x.Kind != ReceiptDocumentKind.Sale))
                throw new SaleConflictException("The saved sale receipt is missing.");
            return new ReceiptPackage(invoice.Invoice, documents);
        }, cancellation);
    }

    public async Task<OblaRo.Core.CompletedSale> FinishSavedPaymentAsync(Guid saleId)
    {
        await _gate.WaitAsync();
        try
        {
            RequireLocalWorkspace();
            if (Current.Header.SaleId != saleId || !Settled) throw new SaleConflictException("The saved sale is not fully paid.");
            var finalization = await Task.Run(() => _store!.ReadFinalization(saleId));
            if (finalization is null) throw new SaleConflictException("The local completed sale is not confirmed.");
            // The saved snapshot and the live sale are compared as serialized JSON, so any field
            // difference, including ordering, blocks finishing.
            if (JsonSerializer.Serialize(finalization.Snapshot) != JsonSerializer.Serialize(Current))
                throw new SaleConflictException("The receipt differs from its saved completed transaction.");
            var completed = OblaRo.Core.CompletedSale.Read(finalization.Snapshot);
            QueuePaidSaleCompletion();
            PublishPaymentResult();
            return completed;
        }
        finally { _gate.Release(); }
    }

    public Task<OblaRo.Core.CompletedSale> PayAsync(Guid operation, TenderKind kind, decimal amount)
        => PayAsync(operation, kind, amount, null, null);

    public async Task<IJalreraHistoryClient> ConnectJalreraHistoryAsync(IProgress<string> progress, CancellationToken cancellation,
        TerminalPaymentReview? review = null)
    {
        // Checked without the shared lock. The lock is taken only when a review needs the payment
        // read from the current sale.
        if (!Ready || _commercial is null) throw new InvalidOperationException("Open the sale workspace before reading PINPAD history.");
        JalreraTerminalSettings settings;
        if (review is not null)
        {
            await _gate.WaitAsync(cancellation);
            try
            {
                var payment = review.Require(Current);
                if (review.Provider != ProcessorProvider.Jalrera)
                    throw new InvalidOperationException("Use CodePay payment review to check this original payment.");
                settings = payment.Terminal;
            }
            finally { _gate.Release(); }
        }
        else settings = await ReadEffectiveJalreraSettingsAsync(cancellation);
        if (settings.CodePay is not null)
            throw new InvalidOperationException("CodePay does not use JALRERA terminal history. Reopen the original card payment to check it.");
        // Without a review the workspace resolver is used; with one, the terminal settings stored
        // on the reviewed payment are resolved directly.
        var found = review is null
            ? await ResolveJalreraAsync(settings, progress, cancellation)
            : await JalreraTerminalLocator.ResolveAsync(settings, progress, cancellation);
        // The client is constructed off the calling thread, and that work is not cancellable.
        return await Task.Run(() => new OblaRo.Connection.JalreraTerminalClient(found), CancellationToken.None);
    }

    /// <summary>Re-enables payment entry for the durable “unconfirmed PINPAD” state and can apply a
    /// completed processor settlement that an earlier dialog escaped. No second customer charge is
    /// created here.</summary>
    public async Task<WpfPendingJalreraResult> ContinuePendingJalreraOnEntryAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            var pending = JalreraPayments.Pending(Current);
            if (pending is null) return new(false, false, null, "");
            // Recovery depends on the state. Preparing or unconfirmed CodePay is recovered from
            // CodePay. Other preparing or unconfirmed attempts are only marked as continued. A
            // queued authorized completion is applied. Any other state just reports that review is
            // disabled.
            if ((pending.State == JalreraPaymentState.Pending
                    || pending.State == JalreraPaymentState.Uncertain)
                && pending.Terminal.CodePay is not null)
            {
                var recovered = await RecoverCodePayAsync(pending, _ => { });
                // The result counts as paid only if this same pending payment id is now Paid on
                // the sale.
                bool paid = Current.Header.JalreraPayments?.Any(x => x.Id == pending.Id && x.State == JalreraPaymentState.Applied) == true;
                return new(true, paid, recovered.Sale, paid ? "Saved CodePay payment applied." : recovered.Response.Message);
            }
            else if (pending.State == JalreraPaymentState.Pending || pending.State == JalreraPaymentState.Uncertain)
            {
                // The continuation gets a new id per call, so each re-entry is recorded separately
                // and nothing is charged.
                await _session!.ContinueUnconfirmedJalreraAsync(pending.Id, new JalreraUnconfirmedContinuation(Guid.NewGuid(), Cashier, DateTimeOffset.UtcNow));
                Publish();
                return new(true, false, null, "PINPAD attempt kept as unconfirmed · Continue this order · Check the terminal before charging again.");
            }
            else if (pending.State == JalreraPaymentState.Approved)
            {
                await _session!.ApplyJalreraAsync(pending.Id);
                QueuePaidSaleCompletion();
                PublishPaymentResult();
                return new(true, true, Settled ? OblaRo.Core.CompletedSale.Read(Current) : null, "Saved PINPAD payment applied.");
            }
            return new(true, false, null, "PINPAD review is disabled. Check this payment on the terminal or with the processor.");
        }
        finally { _gate.Release(); }
    }

    public async Task<JalreraEbtBalance> ReadEbtBalanceAsync(TenderKind kind, IProgress<string>? progress,
        CancellationToken cancellation, IProgress<JalreraProgress>? terminalProgress = null)
    {
        if (!Ready || _commercial is null)
            throw new InvalidOperationException("Open a configured EBT station before reading a balance.");
        // Each balance inquiry uses a fresh operation id and is limited to two minutes overall.
        var operation = Guid.NewGuid();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        // An approved balance occupies the same Galaxy lane the subsequent EBT sale or refund payout must use.
        await OpenLaneAsync(timeout.Token);
        var settings = await ReadEffectiveJalreraSettingsAsync(timeout.Token);
        if (settings.CodePay is not null)
            throw new InvalidOperationException("CodePay does not provide terminal EBT balance inquiry.");
        settings = await ResolveJalreraAsync(settings, progress, timeout.Token);
        TerminalLaneConnection? lane = null;
        try
        {
            lane = await _commercial.Gateway.AcquireTerminalLaneAsync(settings,
                new Progress<string>(value => progress?.Report(value)), timeout.Token);
            var jalrera = new JalreraTerminalClient(lane.Terminal, terminalProgress, transactionOperation: operation);
            var balance = await jalrera.CheckBalanceAsync(operation, kind, new Progress<string>(_ => { }), timeout.Token);
            return balance;
        }
        finally
        {
            if (lane is not null)
                await lane.DisposeAsync();
        }
    }

    public async Task<int> ReadWicPaymentInterfaceAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null) throw new InvalidOperationException("Connect this station before accepting WIC payments.");
            // 3 is returned when an eWIC payment is already pending, without asking the gateway.
            if (EwicPayments.Pending(Current) is not null) return 3;
            if (JalreraPayments.Pending(Current) is not null)
                throw new InvalidOperationException("Review the saved PINPAD payment before entering WIC.");
            return await _commercial.Gateway.ReadPaymentInterfaceAsync(cancellation);
        }
        finally { _gate.Release(); }
    }

    public async Task<OblaRo.Core.CompletedSale> PayJalreraAsync(Guid operation, TenderKind kind, decimal amount,
        Guid expectedSaleId, long expectedRevision, Action<string> progress, Action<Func<bool>> setCancel,
        CancellationToken cancellation = default, CustomerScreenCheckoutRequest? customerRequest = null,
        CustomerScreenCheckoutResult? customerResult = null)
    {
        // Called from PayAsync while PayAsync still holds the shared lock, so nothing here may
        // wait on that lock before the charge.
        if (!Ready || _commercial is null) throw new InvalidOperationException("Open the sale workspace before taking a PINPAD payment.");
        Task ack(CustomerScreenCheckoutRequest request, CancellationToken token) =>
            _customerAck is null ? Task.CompletedTask : _customerAck(request, token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        async Task<TerminalPaymentReview> reviewAsync(JalreraHistoryApproval approval)
        {
            using var history = new JalreraTerminalClient(_commercial!.QueueClient!.Jalrera!, null);
            var outcome = await history.ListenAsync(timeout.Token);
            var entries = await Task.Run(() => history.ReadSettlement(
                outcome.Identity, default, timeout.Token), CancellationToken.None);
            return TerminalPaymentReview.Create(approval, outcome.Identity, entries,
                _commercial.Register!.Number, SystemClock.Instance);
        }
        var snapshot = await ReadCurrentAsync();
        // The cart must still match the sale id and revision the customer saw; any edit since then
        // stops the charge.
        if (snapshot.Header.SaleId != expectedSaleId || snapshot.Header.Revision != expectedRevision)
            throw new SaleConflictException("The cart changed before payment. Review the latest total.");
        var settings = await ReadEffectiveJalreraSettingsAsync(timeout.Token);
        if (settings.CodePay is not null)
            return await PayCodePayAsync(operation, kind, amount, expectedSaleId, expectedRevision, snapshot,
                progress, setCancel, timeout, customerRequest, customerResult);
        settings = await ResolveJalreraAsync(settings, new Progress<string>(progress), timeout.Token);
        var jalrera = new OblaRo.Connection.JalreraTerminalClient(settings, cancelBeforeSend: timeout.Token,
            paymentReviewAsync: reviewAsync,
            certifiedReversalTransaction: snapshot.Header.JalreraPayments?.Select(OblaRo.Core.JalreraPayments.ProcessorKey)
                .LastOrDefault(id => !string.IsNullOrWhiteSpace(id)));
        setCancel(JalreraCancel(jalrera, timeout));
        var plan = await Task.Run(() => jalrera.PrepareCharge(operation, amount), CancellationToken.None);
        var approved = await jalrera.ChargeAsync(plan, async approvedPayment =>
        {
            // Approval restarts the five-minute window, so the customer display and recording get
            // fresh time.
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // The customer can still press Cancel until the terminal reports approval. Keep the queued cart fixed in
            // that window; after approval the sale revision becomes a durable, matchable pending-settlement marker.
            if (_customerShow is not null)
            {
                var request = customerRequest ?? CustomerScreenCheckoutRequest.FromSnapshot(snapshot);
                var response = customerResult ?? CustomerScreenCheckoutResult.From(snapshot, approvedPayment.Tender.ApprovalNo);
                await _customerShow(request, response, timeout.Token);
                await ack(request, timeout.Token);
            }
            // Waits without cancellation: once the terminal has approved, the result must be
            // recorded.
            await _gate.WaitAsync(CancellationToken.None);
            try
            {
                await RequireRegister();
                if (_commercial is null || _commercial.QueueClient is null || _session is null)
                    throw new InvalidOperationException("Open a configured sale station before accepting an external payment result.");
                try
                {
                    // Reconcile processor settlement without ever overwriting or advancing a newer cart.
                    await _session.RestoreAuthorizedJalreraApprovalAsync(approvedPayment, _commercial.QueueClient.Peer.ClientId);
                    Publish();
                }
                catch (SaleConflictException recovery)
                    when (recovery.Message == "A different cart is already open on this station.")
                {
                    var current = _store!.ReadCurrentSale(Station, Cashier)
                        ?? _store.ReadOpenSale(Station, Cashier)
                        ?? throw recovery;
                    // Diversion needs an empty cart that has PINPAD payments and allows
                    // unconfirmed continuation; otherwise the original conflict is rethrown.
                    if (current.Lines.Count > 0 || current.Header.JalreraPayments is null
                        || !current.Capabilities.Contains(PosCapability.ContinueUnconfirmedJalrera))
                        throw;
                    var pending = JalreraPayments.Pending(current)
                        ?? throw new SaleConflictException("The approved PINPAD result did not match its waiting sale.", current, recovery);
                    await UnconfirmedJalreraRecovery.DivertReturnedPaymentAsync(_gate, _store, current, pending,
                        new JalreraPaymentOperation(
                            pending.Id,
                            pending.Tender with { Reference = approvedPayment.Tender.ApprovalNo },
                            pending.Terminal,
                            JalreraPaymentState.Pending),
                        approvedPayment.Tender.ProcessorNo,
                        null,
                        (sale, id, _) => sale.Header.JalreraPayments?.FirstOrDefault(x => x.Id == id)?.State == JalreraPaymentState.Applied,
                        async (reference, sale, payment, token) =>
                        {
                            await SaveNamedAccountHeaderAsync();
                            await RelayPreparedCheckoutAsync(_commercial, reference, sale, payment.Id, "wpf-variance", token);
                        },
                        snapshot, expectedSaleId, expectedRevision);
                }
            }
            finally { _gate.Release(); }
        }, (completed, continuation) => DivertApprovedJalreraVarianceAsync(completed, settings, continuation),
            timeout.Token);
        // The caller's own cancellation is checked after the charge returns; the internal timeout
        // alone does not raise here.
        cancellation.ThrowIfCancellationRequested();
        return approved;
    }

    private static Func<bool> JalreraCancel(OblaRo.Connection.JalreraTerminalClient client, CancellationTokenSource beforeSend)
        => () =>
        {
            // Stop the background payment first, then ask the terminal to cancel before a card is read.
            beforeSend.Cancel();
            // Tries up to 20 times, about 5 ms apart. It stops early when a cancel is accepted or
            // already requested. It gives up once the terminal has moved past preparing and can no
            // longer cancel. If every attempt is used, it returns true.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (client.RequestCancelBeforeCard())
                    return true;
                var live = client.Progress;
                if (live.CancelRequested)
                    return true;
                if (live.Message != "Preparing payment…" && !live.CanCancel)
                    return false;
                System.Threading.Thread.Sleep(5);
            }
            return true;
        };

    /// <summary>Applies an immutable operation to the exact cart and revision the customer reviewed.</summary>
    public async Task<OblaRo.Core.CompletedSale> PayAsync(Guid operation, TenderKind kind, decimal amount,
        Guid? expectedSaleId, long? expectedRevision, Action<string>? progress = null,
        CustomerScreenCheckoutRequest? customerRequest = null,
        CustomerScreenCheckoutResult? customerResult = null)
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            if (_commercial is null) throw new NotSupportedException("Open a configured sale station before taking a payment.");
            // An eWIC pending authorization is completed whatever amount is passed in.
            if (kind.IsEwic() && EwicPayments.Pending(Current) is not null)
            {
                // A prior AUTH is terminal external money movement, not a resumable draft or a new EWIC tender.
                await _session!.ApplyEwicAsync(Current.EwicPayments![^1].Id);
                QueuePaidSaleCompletion();
                PublishPaymentResult();
                return OblaRo.Core.CompletedSale.Read(Current);
            }
            // eWIC must equal the exact sale total; partial WIC tenders are refused before any
            // tender is added.
            if (kind.IsEwic() && amount != Current.Calculations.Total)
                throw new NotSupportedException("WIC approval must cover the entire national Conduent bill; add cash or contact the store for any additional tender separately.");
            var outcome = await _session!.AddTenderAsync(operation, kind, amount, expectedSaleId, expectedRevision);
            if (kind.IsEwic())
            {
                if (!outcome.Return) throw new NotSupportedException("eWic card reading is not configured on this Galaxy station.");
                var authorization = await _commercial.Gateway.ExecutePaymentAuthorizationAsync(new PaymentAuthorizationRequestPayload
                {
                    RequestId = operation,
                    TargetId = _commercial.TargetId,
                    RegisterId = _commercial.Register!.Number.RegisterId,
                    Station = Station,
                    Cashier = Cashier,
                    Kind = kind,
                    Amount = outcome.Applied,
                    PreferEwic = true
                });
                // All three identifiers are required before the authorization is recorded on the
                // sale.
                if (authorization.AuthorizationNo == null || authorization.ApprovalNo == null
                    || authorization.TransactionId == null)
                    throw new SaleConflictException("The WIC AUTH did not return an approval and transaction identifier.");
                var paid = await _session.RecordEwicAuthAsync(operation, authorization.AuthorizationNo,
                    authorization.ApprovalNo, authorization.AccountSuffix, authorization.TransactionId,
                    ProcessorProvider.Conduent, authorization.EwicRemittanceOnly, authorization.EwicServices);
                var approved = new PaymentAuthorizationResponse();
                approved.Tender = paid.Tender;
                approved.PartialApproval = paid.PartialApproval;
                UnconfirmedJalreraRecovery.Return(
                    _session.UnconfirmedJalrera(!string.IsNullOrWhiteSpace(approved.ApprovalNo)),
                    () => _session.UnconfirmedJalrera(!string.IsNullOrWhiteSpace(approved.ApprovalNo)),
                    Current.Calculations.Total, "EWIC APPROVED", approved.ApprovalNo);
                QueuePaidSaleCompletion();
                PublishPaymentResult();
                return OblaRo.Core.CompletedSale.Read(Current);
            }
            // A terminal-bound tender continues in PayJalreraAsync with the remaining amount and the
            // revision just produced, so the cart check there matches this tender.
            if (outcome.Return)
            {
                progress?.Invoke("Sending to PINPAD…");
                var result = await PayJalreraAsync(operation, kind, outcome.Remaining, outcome.Snapshot.Header.SaleId,
                    outcome.Snapshot.Header.Revision, progress ?? (_ => { }), _ => { },
                    customerRequest: customerRequest, customerResult: customerResult);
                // The terminal/host settlement, not the CodePay cloud callback, is the receipt's
                // amount and change authority. Silent tender capture finalizes synchronously.
                var last = result.Payments.Last();
                // Settled cash is captured again when the last cash change disagrees with the
                // computed change, or when the first payment shows CodePay confirmation failures.
                if (last.Kind.IsCash() && (OblaRo.Core.CashChange.DueForCashTender(result.Total, last.AmountTendered) != last.Change
                    || result.Payments[0].Terminal?.CodePay?.TenderConfirmationFailures > 0))
                    await _session.CaptureSettledCashAsync();
                return result;
            }
            QueuePaidSaleCompletion();
            PublishPaymentResult();
            return OblaRo.Core.CompletedSale.Read(Current);
        }
        finally { _gate.Release(); }
    }

    private void Publish()
    {
        var lines = CartDisplayOrder.Group(Current.Lines).Select(line =>
            new PreviewLine(new PreviewProduct(line.Id, line.Descrip, line.Price, _original!.PhotoPath(line.Imagen),
                line.Descrip) { Code = line.Barcode }, line.Cant, line)).ToArray();
        // Updates the bound collection in place, replacing only items that differ and trimming
        // extras, so unchanged rows keep their identity for the view.
        for (int i = 0; i < lines.Length; i++)
        {
            if (i == Lines.Count) Lines.Add(lines[i]);
            else if (Lines[i] != lines[i]) Lines[i] = lines[i];
        }
        while (Lines.Count > lines.Length) Lines.RemoveAt(Lines.Count - 1);
        Changed?.Invoke();
    }

    public async Task<PracticeCustomerSearch> FindCustomersAsync(string namePrefix, CancellationToken cancellation = default)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            var catalog = _original!.Catalog as IPosCustomerCatalog
                ?? throw new InvalidOperationException("Customer lookup is unavailable.");
            string query = namePrefix.Trim();
            // The trimmed name must be 1 to 64 characters with no control characters.
            if (query.Length is < 1 or > 64 || query.Any(char.IsControl))
                throw new ArgumentException("Enter a customer name and press Search.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The source is checked before and after the search, so results from a source that
            // changed in between are rejected.
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            var found = await catalog.FindCustomersAsync(query, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            // The search carries the sale id, revision and workspace identity so a later selection
            // can be refused if any of them changed.
            return new(Array.AsReadOnly(found.ToArray()), Current.Header.SaleId, Current.Header.Revision, _original.Identity);
        }
        finally { _gate.Release(); }
    }

    public Task SelectCustomerAsync(PracticeCustomerSearch search, PosCustomer customer, Guid? selectedLine)
        => Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(search.SaleId, search.Revision);
            // The customer must be one of the exact search results from this same workspace.
            if (search.WorkspaceIdentity != _original!.Identity || !search.Customers.Contains(customer))
                throw new SaleConflictException("The customer selection changed. Search again.");
            await _original.Source.EnsureUnchangedAsync(CancellationToken.None);
            await session.SelectCustomerAsync(customer, selectedLine);
        });
}
