/*
 * Runs the station's money and order operations against the local store, the connected commercial
 * gateway and the payment terminal: paid outs, legacy named orders, account payments, receipts,
 * card charges and customer lookup. Nearly every call that reads or changes shared state first
 * takes the `_gate` semaphore, which serializes work on `_store`, `_session`, `_commercial` and
 * `Current`. Card charges on the terminal follow a fixed order: the operation is saved as pending
 * under the gate, the gate is released while the terminal is contacted, and the gate is taken
 * again to record the answer. Account payments are built up as immutable draft copies and only
 * reach the store in `CompleteAccountPaymentAsync`. `Publish` copies the current cart into `Lines`
 * and raises `Changed` after session changes.
 */
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using OblaRo.Sync;
using System.Text.Json;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// The online check comes before anything is stored, so an offline station records nothing. The
    /// paid out is written locally before it is published, so if publishing throws, the local
    /// record already exists.
    /// </summary>
    public async Task<PaidOutRecord> PublishPaidOutAsync(PaidOutRequest request, CancellationToken cancellation)
    {
        // The gate stays held across the gateway call, so other workspace calls wait until
        // publishing finishes.
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null || !_commercial.Gateway.Online)
                throw new InvalidOperationException("Use the online connection before recording or confirming paid outs.");
            // The token only keeps the blocking store write from starting; once it runs, it is not
            // interrupted.
            await Task.Run(() => _store!.RecordPaidOut(request), cancellation);
            return await PaidOutRules.PublishAsync(_store!, _commercial.Gateway, request.OperationId, cancellation);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Needs the online gateway because cancelling an unsent paid out also goes through
    /// `PaidOutRules` with the gateway.
    /// </summary>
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

    /// <summary>
    /// Returns only completed paid outs for this station and connected target, capped at the first
    /// 100 in the order the store returns them. This overload takes no cancellation token, so it
    /// waits on the gate indefinitely.
    /// </summary>
    public async Task<IReadOnlyList<PaidOutRecord>> ReadPaidOutReceiptsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.PaidOut);
            // Authorization is checked before the connection, so an unauthorized cashier is
            // refused even on an unconnected station.
            if (_commercial is null) throw new InvalidOperationException("Connect this station before reading paid-out receipts.");
            return (await Task.Run(() => _store!.ReadPaidOuts(false)))
                .Where(x => x.Completed && x.Request.TargetId == _commercial.TargetId && x.Request.Station == Station)
                .Take(100).ToArray();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the store's answer for claiming the output of one paid out; the gate only orders
    /// this against other workspace calls.
    /// </summary>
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

    /// <summary>
    /// The gateway call runs while the gate is held, so a slow read blocks every other gated
    /// operation.
    /// </summary>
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

    /// <summary>
    /// Both order loaders go through `Execute`, and the editable check runs inside the callback
    /// rather than before `Execute` is entered.
    /// </summary>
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
            // A null `newName` saves back to the order the session already has; a name creates a
            // new named order under the target id that the gateway requires.
            SavedOriginalOrder saved = newName is null
                ? await _session!.SaveLegacyOrderAsync(_commercial.Gateway, cancellation)
                : await _session!.CreateLegacyOrderAsync(_commercial.Gateway,
                    _commercial.Gateway.RequireNamedOrderTargetId(), newName, cancellation);
            // Refreshes `Lines` and raises `Changed` so the view shows the cart as it stands after
            // the save.
            Publish();
            return saved;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs without the gate and returns false when no store is open.
    /// </summary>
    public bool HasPendingOriginalOrderSave()
        => _store?.ReadPendingOrderSave(Station) is not null;

    /// <summary>
    /// Account payments start only from an empty, open sale with no order attached. They also need
    /// a queue client, whose id is returned with the stored draft and later passed to
    /// `CompleteAccountPaymentAsync`.
    /// </summary>
    public async Task<WpfAccountPaymentStart> PrepareAccountPaymentAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await RequireRegister();
            await Authorize(PosOperation.PayAccount);
            if (_commercial is null)
                throw new InvalidOperationException("Open a configured station before accepting account payments.");
            // For example, a cart with one line, a status other than "Open" or an attached order
            // is refused.
            if (Current.Lines.Count != 0 || Current.Header.Status != "Open"
                || Current.Header.Order is not null)
                throw new InvalidOperationException("Finish, suspend or cancel the current sale before accepting an account payment.");
            var close = _commercial.QueueClient
                ?? throw new InvalidOperationException("Connect this station to its configured SSocket server before accepting account payments.");
            // Any recorded account payment not yet queued is queued under the current client id
            // before a new draft is handed out, so earlier payments are not left unqueued.
            foreach (var existing in _store!.ReadAccountPayments(null, true).Where(x => !_store.IsAccountQueued(x.Request.OperationId)))
                _store.QueueExistingAccountPayment(existing.Request.OperationId, close.Peer.ClientId);
            return new(_store.ReadAccountDraft(), close.Peer.ClientId);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the cached matches read before the lookup request is made, so the request does not
    /// change the list this call returns. No gate is taken.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAccount>> FindAccountCustomersAsync(string query, CancellationToken cancellation)
    {
        if (_store is null) throw new InvalidOperationException("Connect the station first.");
        var result = await Task.Run(() => _store.FindCachedAccounts(query), cancellation);
        await Task.Run(() => _store.RequestAccountLookup(query), cancellation);
        return result;
    }

    /// <summary>
    /// Asks for a lookup of one customer, then polls the cache up to 20 times with 400 ms between
    /// reads, about 8 seconds in total, before giving up with an exception.
    /// </summary>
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

    /// <summary>
    /// Requires an open register. The request gets a fresh operation id, zero cash and check, and a
    /// timestamp from `EmployeeClockRules.LocalSecond`. The account copy's invoices are replaced by
    /// those named in the allocations.
    /// </summary>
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
        // Gift and both EBT kinds are refused before any amount is checked.
        if (kind == TenderKind.Gift || kind == TenderKind.EbtCash || kind == TenderKind.EbtFood)
            throw new NotSupportedException("This tender is not accepted for account payments.");
        // What is due is the allocations total of `request` minus what `draft.Request` already
        // received, rounded to cents away from zero and floored at 0. Example: allocations of
        // 75.00 with 20.00 cash received leave 55.00 due.
        decimal due = Math.Max(0m, Math.Round(allocationsTotal(request) - AccountReceived(draft.Request), 2, MidpointRounding.AwayFromZero));
        // Cash and check need 0 < amount ≤ due, and cash gets half a cent of slack. With 55.00
        // due, cash of 55.004 is accepted and applied as 55.00, cash of 60.00 throws, and a check
        // of 55.001 throws. Every other kind ignores `amount` and applies the whole due.
        decimal applied = kind == TenderKind.Cash || kind == TenderKind.Check
            ? amount <= 0 || amount > due + (kind == TenderKind.Cash ? .005m : 0)
                ? throw new ArgumentOutOfRangeException(nameof(amount))
                : kind == TenderKind.Cash && amount > due ? due : Math.Round(amount, 2) : due;
        // Cash and check each have one field on the request, so a second cash or check entry is
        // refused instead of being summed in; every other kind is a card line of its own.
        if (kind == TenderKind.Cash && draft.Request.CashReceived != 0 || kind == TenderKind.Check && draft.Request.CheckReceived != 0)
            throw new SaleConflictException("Review the existing account tender.");
        // The settings may be absent, in which case the new card line carries interface 0.
        var settings = await Task.Run(() => _store!.ReadAccountSettings());
        return draft with
        {
            Request = kind switch
            {
                TenderKind.Cash => draft.Request with { CashReceived = applied },
                TenderKind.Check => draft.Request with { CheckReceived = applied },
                _ => draft.Request with { Cards = [.. draft.Request.Cards ?? [], new AccountCardPayment(Guid.NewGuid(), kind, applied, settings?.Interface ?? 0)] }
            }
        };
        // Sums the payment of every allocation on the request passed in, not on the draft.
        decimal allocationsTotal(AccountPaymentRequest value) => value.Allocations.Sum(x => x.Payment);
    }

    /// <summary>
    /// Counts cash, check and the request's `Electronic` value together as already received.
    /// </summary>
    private static decimal AccountReceived(AccountPaymentRequest request) => request.CashReceived + request.CheckReceived + request.Electronic;

    /// <summary>
    /// Writes the finished draft to the store with the client id from `PrepareAccountPaymentAsync`,
    /// under the gate and after the register check.
    /// </summary>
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

    /// <summary>
    /// Removes the draft by operation id under the gate, without the register check the other
    /// account calls make.
    /// </summary>
    public async Task DiscardEmptyAccountPaymentAsync(AccountPaymentDraft draft)
    { await _gate.WaitAsync(); try { _store!.DiscardEmptyAccountDraft(draft.Request.OperationId); } finally { _gate.Release(); } }

    /// <summary>
    /// Returns the updated draft and whether a terminal approval produced the card line. Only debit
    /// contacts the terminal; other kinds are added as plain card lines.
    /// </summary>
    public async Task<(AccountPaymentDraft Draft, bool External)> AddAccountCardAsync(AccountPaymentDraft draft,
        AccountPaymentRequest request, TenderKind kind, decimal amount, bool externalConfirmed,
        Action<string> progress, Action<Func<bool>> setCancel, CancellationToken cancellation)
    {
        // Uses the same due formula as `AddAccountTenderAsync`, here read from
        // `request.Allocations` directly.
        decimal due = Math.Max(0m, Math.Round(request.Allocations.Sum(x => x.Payment) - AccountReceived(draft.Request), 2, MidpointRounding.AwayFromZero));
        if (due <= 0m && AccountReceived(draft.Request) > 0) return (await AddAccountTenderAsync(draft, request, TenderKind.Cash, 0m), false);
        // Unlike the cash path there is no half-cent slack: the amount must be positive and no
        // more than what is due.
        if (amount <= 0 || amount > due)
            throw new ArgumentOutOfRangeException(nameof(amount));
        // Card entry needs cached settings for the terminal and interface, whereas
        // `AddAccountTenderAsync` tolerates their absence.
        var settings = await Task.Run(() => _store!.ReadAccountSettings(), cancellation)
            ?? throw new InvalidOperationException("SClient has not cached the station payment settings yet. Search the customer again.");
        if (kind == TenderKind.Debit)
        {
            // The five-minute limit bounds locating the terminal and cancellation before send.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // Locates the configured terminal, reporting progress text through the caller's
            // callback, within the five-minute window.
            var resolved = await ResolveJalreraAsync(settings.Terminal, new Progress<string>(progress), timeout.Token);
            var paymentId = Guid.NewGuid();
            // The operation starts as Pending and never as a refund. It is held only in the draft
            // returned from this method and is not saved to the store before the terminal is
            // contacted.
            var operation = new JalreraPaymentOperation(paymentId, "A" + TerminalEcrReference.Jalrera(paymentId, 1), kind, amount,
                false, draft.Request.LocalReceipt ?? "", Cashier, resolved, DateTimeOffset.UtcNow, JalreraPaymentState.Pending);
            JalreraPaymentResponse response;
            // The terminal is built on the thread pool with `CancellationToken.None` so its
            // construction is not skipped, and it is disposed as soon as the pay call ends.
            using (var terminal = await Task.Run(() => new StationPaymentTerminal(resolved), CancellationToken.None))
            {
                // Hands the caller a cancel callback bound to this terminal and to the linked
                // timeout source.
                setCancel(JalreraCancel(terminal, timeout));
                // The exception filter lets cancellation and out-of-range errors propagate; every
                // other failure becomes an Uncertain response.
                try { response = await terminal.PayAsync(operation, timeout.Token); }
                catch (Exception ex) when (ex is not OperationCanceledException && ex is not ArgumentOutOfRangeException)
                {
                    // Any failure after sending is kept as unconfirmed rather than charged again.
                    response = new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "",
                        "The payment was not confirmed. Use Check payment before trying again.");
                }
            }
            cancellation.ThrowIfCancellationRequested();
            progress(response.Message);
            // The operation copy carries the terminal's state and response into the draft's
            // operations list whatever the outcome.
            var updated = operation with { State = response.State, Response = response };
            // Only an approved response adds a card line. A partial approval lowers the amount
            // recorded to what the terminal actually approved.
            if (response.State != JalreraPaymentState.Approved)
                return (draft with { Operations = [.. draft.Operations, updated] }, false);
            // A mismatched approval throws `SaleConflictException` here.
            // `PayStationTerminalAsync`, by contrast, turns a mismatch into an Uncertain response.
            JalreraPayments.ValidateApproval(operation, response);
            // The card line uses interface 3 and the smaller of the requested and approved
            // amounts. Example: 40.00 requested and 25.00 approved records 25.00, leaving 15.00
            // still due.
            return (draft with
            {
                Request = draft.Request with { Cards = [.. draft.Request.Cards ?? [], new AccountCardPayment(updated.Id, kind, Math.Min(amount, response.ApprovedAmount), 3, updated)] },
                Operations = [.. draft.Operations, updated]
            }, true);
        }
        // A kind hidden in Setup is not enabled and never reaches the draft.
        if (_original!.Installation.PaymentVisibility.Hidden(kind)) throw new NotSupportedException("This tender is not enabled.");
        // Non-debit card kinds skip the terminal and carry the interface from the cached settings.
        return (draft with { Request = draft.Request with { Cards = [.. draft.Request.Cards ?? [], new AccountCardPayment(Guid.NewGuid(), kind, amount, settings.Interface)] } }, false);
    }

    /// <summary>
    /// Only the sale id and store are captured under the gate; the reads run after it is released,
    /// so the gate is not held during store access.
    /// </summary>
    public async Task<ReceiptPackage> ReadCurrentReceiptAsync(CancellationToken cancellation = default)
    {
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
            // Both the commercial receipt number and a saved document of kind Sale must exist,
            // otherwise the package is refused.
            var invoice = store.ReadCommercialReceipt(saleId) ?? throw new SaleConflictException("The commercial receipt number is missing.");
            var documents = store.ReadReceiptDocuments(saleId);
            if (documents.All(x => x.Kind != ReceiptDocumentKind.Sale))
                throw new SaleConflictException("The saved sale receipt is missing.");
            return new ReceiptPackage(invoice.Invoice, documents);
        }, cancellation);
    }

    /// <summary>
    /// Finishes a sale whose payment is already saved. The current cart must match the stored
    /// finalization snapshot before the completion is queued.
    /// </summary>
    public async Task<OblaRo.Core.CompletedSale> FinishSavedPaymentAsync(Guid saleId)
    {
        await _gate.WaitAsync();
        try
        {
            RequireLocalWorkspace();
            if (Current.Header.SaleId != saleId || !Settled) throw new SaleConflictException("The saved sale is not fully paid.");
            var finalization = await Task.Run(() => _store!.ReadFinalization(saleId));
            if (finalization is null) throw new SaleConflictException("The local completed sale is not confirmed.");
            // Compares the serialized JSON text, so any difference in any serialized field of the
            // cart refuses the finish.
            if (JsonSerializer.Serialize(finalization.Snapshot) != JsonSerializer.Serialize(Current))
                throw new SaleConflictException("The receipt differs from its saved completed transaction.");
            var completed = OblaRo.Core.CompletedSale.Read(finalization.Snapshot);
            // Queues completion and publishes only after both the settlement check and the
            // snapshot check pass.
            QueuePaidSaleCompletion();
            PublishPaymentResult();
            return completed;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Calls the overload with no expected sale or revision and no progress callback.
    /// </summary>
    public Task<OblaRo.Core.CompletedSale> PayAsync(Guid operation, TenderKind kind, decimal amount)
        => PayAsync(operation, kind, amount, null, null);

    /// <summary>
    /// With a review, the terminal settings come from the reviewed payment, read under the gate,
    /// and are located through `JalreraTerminalLocator` directly; without one, the effective
    /// station settings go through `ResolveJalreraAsync`.
    /// </summary>
    public async Task<IJalreraHistoryClient> ConnectJalreraHistoryAsync(IProgress<string> progress, CancellationToken cancellation,
        TerminalPaymentReview? review = null)
    {
        if (!Ready || _commercial is null) throw new InvalidOperationException("Open the sale workspace before reading PINPAD history.");
        JalreraTerminalSettings settings;
        if (review is not null)
        {
            await _gate.WaitAsync(cancellation);
            try
            {
                var payment = review.Require(Current);
                if (review.Provider != TerminalPaymentProvider.Jalrera)
                    throw new InvalidOperationException("Use CodePay payment review to check this original payment.");
                settings = payment.Terminal;
            }
            finally { _gate.Release(); }
        }
        else settings = await ReadEffectiveJalreraSettingsAsync(cancellation);
        // Settings that carry CodePay are refused for history in both cases.
        if (settings.CodePay is not null)
            throw new InvalidOperationException("CodePay does not use JALRERA terminal history. Reopen the original card payment to check it.");
        var found = review is null
            ? await ResolveJalreraAsync(settings, progress, cancellation)
            : await JalreraTerminalLocator.ResolveAsync(settings, progress, cancellation);
        // The history client is built on the thread pool with `CancellationToken.None`, so a
        // cancellation after locating does not skip its construction.
        return await Task.Run(() => new OblaRo.Connection.JalreraTerminalClient(found), CancellationToken.None);
    }

    /// <summary>Re-enables payment entry for the durable “unconfirmed PINPAD” state and can apply a
    /// completed processor settlement that an earlier dialog escaped. No second customer charge is
    /// created here.</summary>
    public async Task<WpfPendingJalreraResult> ContinuePendingJalreraOnEntryAsync(CancellationToken cancellation)
    {
        // The whole recovery runs under the gate, including the CodePay recovery call.
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            var pending = JalreraPayments.Pending(Current);
            // No pending terminal payment returns the not-handled result with an empty message.
            if (pending is null) return new(false, false, null, "");
            // A Pending or Uncertain payment with CodePay settings is recovered from the
            // processor. Pending or Uncertain otherwise is kept as unconfirmed, Approved is
            // applied, and any other state only returns a message.
            if ((pending.State == JalreraPaymentState.Pending
                    || pending.State == JalreraPaymentState.Uncertain)
                && pending.Terminal.CodePay is not null)
            {
                var recovered = await RecoverCodePayAsync(pending, _ => { });
                // Counts as paid only if, after recovery, the current sale lists this payment id
                // in the Applied state.
                bool paid = Current.Header.JalreraPayments?.Any(x => x.Id == pending.Id && x.State == JalreraPaymentState.Applied) == true;
                return new(true, paid, recovered.Sale, paid ? "Saved CodePay payment applied." : recovered.Response.Message);
            }
            else if (pending.State == JalreraPaymentState.Pending || pending.State == JalreraPaymentState.Uncertain)
            {
                // Records a continuation with a new id, the cashier and the time, so the sale can
                // be edited again without charging the card.
                await _session!.ContinueUnconfirmedJalreraAsync(pending.Id, new JalreraUnconfirmedContinuation(Guid.NewGuid(), Cashier, DateTimeOffset.UtcNow));
                Publish();
                return new(true, false, null, "PINPAD attempt kept as unconfirmed · Continue this order · Check the terminal before charging again.");
            }
            else if (pending.State == JalreraPaymentState.Approved)
            {
                await _session!.ApplyJalreraAsync(pending.Id);
                QueuePaidSaleCompletion();
                PublishPaymentResult();
                // A completed sale is returned only when applying the payment leaves the sale
                // settled.
                return new(true, true, Settled ? OblaRo.Core.CompletedSale.Read(Current) : null, "Saved PINPAD payment applied.");
            }
            return new(true, false, null, "PINPAD review is disabled. Check this payment on the terminal or with the processor.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs without the gate. A two-minute window covers reading settings, locating the terminal
    /// and the balance inquiry.
    /// </summary>
    public async Task<JalreraEbtBalance> ReadEbtBalanceAsync(TenderKind kind, IProgress<string>? progress,
        CancellationToken cancellation, IProgress<JalreraProgress>? terminalProgress = null)
    {
        if (!Ready || _commercial is null)
            throw new InvalidOperationException("Open a configured EBT station before reading a balance.");
        var operation = Guid.NewGuid();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        var settings = await ReadEffectiveJalreraSettingsAsync(timeout.Token);
        if (settings.CodePay is not null)
            throw new InvalidOperationException("CodePay does not provide terminal EBT balance inquiry.");
        // The adapter tolerates a null `progress`, so callers may omit progress reporting.
        settings = await ResolveJalreraAsync(settings, new Progress<string>(value => progress?.Report(value)), timeout.Token);
        // A fresh operation id is passed as the transaction operation for this inquiry, and the
        // client is disposed when the method returns.
        using var jalrera = new JalreraTerminalClient(settings, terminalProgress, transactionOperation: operation);
        return await jalrera.ReadEbtBalanceAsync(kind, timeout.Token);
    }

    public async Task<int> ReadWicPaymentInterfaceAsync(CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            if (_commercial is null) throw new InvalidOperationException("Connect this station before accepting WIC payments.");
            // A pending eWIC payment returns the fixed value 3 without asking the gateway; a
            // pending terminal payment must be reviewed before WIC is entered.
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
        // The shared lock is taken only around the session writes, never across the charge.
        if (!Ready || _commercial is null) throw new InvalidOperationException("Open the sale workspace before taking a PINPAD payment.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // The early revision check happens before settings are read or the terminal is located;
        // `PayStationTerminalAsync` repeats it under the gate.
        var snapshot = Current;
        if (snapshot.Header.SaleId != expectedSaleId || snapshot.Header.Revision != expectedRevision)
            throw new SaleConflictException("The cart changed before payment. Review the latest total.");
        var settings = await ReadEffectiveJalreraSettingsAsync(timeout.Token);
        // CodePay settings are used as they are; only the other terminal settings go through
        // location.
        if (settings.CodePay is null)
            settings = await ResolveJalreraAsync(settings, new Progress<string>(progress), timeout.Token);
        var approved = await PayStationTerminalAsync(settings, operation, kind, amount, expectedSaleId, expectedRevision,
            progress, setCancel, timeout, customerRequest, customerResult);
        // Throws if the caller cancelled, even though the result was already recorded under the
        // gate.
        cancellation.ThrowIfCancellationRequested();
        return approved;
    }

    /// <summary>
    /// One card charge on the station terminal (CodePay or JALRERA): the operation is saved as
    /// pending before the terminal is contacted, the terminal's answer is saved before it is
    /// applied, and only a validated approval is applied to the sale.
    /// </summary>
    private async Task<OblaRo.Core.CompletedSale> PayStationTerminalAsync(JalreraTerminalSettings found, Guid operation,
        TenderKind kind, decimal amount, Guid expectedSaleId, long expectedRevision, Action<string> progress,
        Action<Func<bool>> setCancel, CancellationTokenSource timeout, CustomerScreenCheckoutRequest? customerRequest,
        CustomerScreenCheckoutResult? customerResult)
    {
        // Assigned under the gate and used after it is released to contact the terminal.
        JalreraPaymentOperation payment;
        await _gate.WaitAsync(timeout.Token);
        try
        {
            await RequireRegister();
            RequireUnchangedSale(expectedSaleId, expectedRevision);
            var tip = ValidateCustomerCheckout(customerRequest, customerResult, kind, amount);
            // Receipt assignment uses `CancellationToken.None`, so it is not cut short once
            // started.
            var receipt = await _commercial!.AssignReceiptAsync(CancellationToken.None);
            // A negative balance makes the operation a refund.
            bool refund = (Current.Header.Tenders?.SignedBalance ?? Totals.Total) < 0m;
            payment = new JalreraPaymentOperation(operation, TerminalEcrReference.Create(operation, found), kind, amount,
                refund, receipt.Invoice, Cashier, found, DateTimeOffset.UtcNow, JalreraPaymentState.Pending) { Tip = tip };
            // This is the last point where cancellation leaves nothing saved; after
            // `BeginJalreraAsync` the operation exists as pending.
            timeout.Token.ThrowIfCancellationRequested();
            // The customer's signature is saved before the pending operation is written.
            SaveCustomerSignature(operation, kind, customerRequest, customerResult);
            await _session!.BeginJalreraAsync(payment);
            Publish();
        }
        finally { _gate.Release(); }
        JalreraPaymentResponse response;
        // Terminal phase failures are recorded against the expected sale as sale failures.
        using (var terminal = await Task.Run(() => new StationPaymentTerminal(found,
            (phase, error) => RecordSaleFailure("payment.terminal", error, "PINPAD " + phase + " failed.", expectedSaleId)), CancellationToken.None))
        {
            setCancel(JalreraCancel(terminal, timeout));
            progress("Sending to PINPAD…");
            response = await terminal.PayAsync(payment, timeout.Token);
            // Every answer passes through the approval check before it can be recorded as
            // Approved.
            response = ValidatedApproval(payment, response);
            // A new CodePay payment left unconfirmed is checked once against its original
            // reference before it is saved as final.
            if (found.CodePay is not null && response.State == JalreraPaymentState.Uncertain)
            {
                progress("Checking the original CodePay payment…");
                response = ValidatedApproval(payment, await terminal.RecoverAsync(payment));
            }
        }
        // Once the terminal has answered, the result must be recorded.
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            // The response is recorded for every state; only an approval is applied and queued for
            // completion.
            await _session!.RecordJalreraAsync(payment.Id, response);
            if (response.State == JalreraPaymentState.Approved)
            {
                await _session.ApplyJalreraAsync(payment.Id);
                QueuePaidSaleCompletion();
            }
            PublishPaymentResult();
        }
        finally { _gate.Release(); }
        progress(response.Message);
        // The flag passed to the exception is true only for Declined, Failed or Cancelled;
        // Uncertain and other states pass false.
        if (response.State != JalreraPaymentState.Approved)
            throw new WpfJalreraFlowException(string.IsNullOrWhiteSpace(response.Message) ? "The card payment was not approved." : response.Message,
                response.State is JalreraPaymentState.Declined or JalreraPaymentState.Failed or JalreraPaymentState.Cancelled);
        // Reads the completed sale from the cart as updated by the applied payment.
        return OblaRo.Core.CompletedSale.Read(Current);

        // An approval that does not match the saved operation is kept as unconfirmed instead of
        // being applied.
        static JalreraPaymentResponse ValidatedApproval(JalreraPaymentOperation payment, JalreraPaymentResponse response)
        {
            // Non-approved answers pass through unchanged.
            if (response.State != JalreraPaymentState.Approved) return response;
            try { JalreraPayments.ValidateApproval(payment, response); return response; }
            catch (SaleConflictException)
            {
                return response with
                {
                    State = JalreraPaymentState.Uncertain,
                    Message = "PINPAD returned an approval that needs review. Do not collect this payment again."
                };
            }
        }
    }

    /// <summary>
    /// Cancels the linked token first, then polls the terminal up to 20 times, about 5 ms apart. It
    /// returns true when the terminal accepts the cancel or already has one requested, and false
    /// once the terminal is past preparing and reports it cannot cancel. It blocks the calling
    /// thread while polling.
    /// </summary>
    private static Func<bool> JalreraCancel(IJalreraPaymentControl client, CancellationTokenSource beforeSend)
        => () =>
        {
            // Stop the background payment first, then ask the terminal to cancel before a card is read.
            beforeSend.Cancel();
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (client.RequestCancelBeforeCard())
                    return true;
                var live = client.Progress;
                if (live.CancelRequested)
                    return true;
                // Example: a progress message other than "Preparing payment…" with `CanCancel`
                // false ends with false.
                if (live.Message != "Preparing payment…" && !live.CanCancel)
                    return false;
                System.Threading.Thread.Sleep(5);
            }
            // After all 20 attempts without a refusal, the cancel is reported as taken.
            return true;
        };

    /// <summary>Applies an immutable operation to the exact cart and revision the customer reviewed.</summary>
    public async Task<OblaRo.Core.CompletedSale> PayAsync(Guid operation, TenderKind kind, decimal amount,
        Guid? expectedSaleId, long? expectedRevision, Action<string>? progress = null,
        CustomerScreenCheckoutRequest? customerRequest = null,
        CustomerScreenCheckoutResult? customerResult = null)
        => await PayAsync(operation, kind, amount, CancellationToken.None, progress, expectedSaleId, null,
            expectedRevision, customerRequest, customerResult) ?? OblaRo.Core.CompletedSale.Read(Current);

    /// <summary>
    /// Rebuilds the display lines in grouped order and updates `Lines` in place. Only positions
    /// whose value differs are replaced, missing ones are appended and extra ones are trimmed from
    /// the end. Example: three old lines against two new ones compares positions 0 and 1 and
    /// removes the last.
    /// </summary>
    private void Publish()
    {
        var lines = CartDisplayOrder.Group(Current.Lines).Select(line =>
            new PreviewLine(new PreviewProduct(line.Id, line.Descrip, line.Price, _original!.PhotoPath(line.Imagen),
                line.Descrip) { Code = line.Barcode }, line.Cant, line)).ToArray();
        for (int i = 0; i < lines.Length; i++)
        {
            if (i == Lines.Count) Lines.Add(lines[i]);
            else if (Lines[i] != lines[i]) Lines[i] = lines[i];
        }
        while (Lines.Count > lines.Length) Lines.RemoveAt(Lines.Count - 1);
        // Raised after `Lines` matches the cart, so listeners see the final list.
        Changed?.Invoke();
    }

    /// <summary>
    /// The query is trimmed and must be 1 to 64 characters without control characters. The search
    /// has a 20-second limit, and the source is checked as unchanged both before and after it.
    /// </summary>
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
            if (query.Length is < 1 or > 64 || query.Any(char.IsControl))
                throw new ArgumentException("Enter a customer name and press Search.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            var found = await catalog.FindCustomersAsync(query, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            // The results carry the sale id, revision and workspace identity, which
            // `SelectCustomerAsync` checks before using a customer.
            return new(Array.AsReadOnly(found.ToArray()), Current.Header.SaleId, Current.Header.Revision, _original.Identity);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The choice is refused unless the sale and revision are the ones searched, the workspace
    /// identity matches and the customer appears in that search's list. The source must also still
    /// be unchanged before the session takes the customer.
    /// </summary>
    public Task SelectCustomerAsync(PracticeCustomerSearch search, PosCustomer customer, Guid? selectedLine)
        => Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(search.SaleId, search.Revision);
            if (search.WorkspaceIdentity != _original!.Identity || !search.Customers.Contains(customer))
                throw new SaleConflictException("The customer selection changed. Search again.");
            await _original.Source.EnsureUnchangedAsync(CancellationToken.None);
            await session.SelectCustomerAsync(customer, selectedLine);
        });
}
