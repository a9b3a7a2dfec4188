/*
 * Runs eWIC card payments for the current sale and adds kiosk order, restaurant guest check,
 * loyalty, kitchen display and output status operations to the workspace. PayEwicAsync holds the
 * payment gate for its whole run. It first gets a terminal authorization, then lets the caller
 * review the allocated basket, then sends the payment. Each step is written to the session before
 * and after the terminal is contacted. The saved operation state decides where a repeated call
 * resumes: an applied operation goes straight to completion, and a pending, declined or uncertain
 * one is reviewed through terminal recovery rather than resent. Several of the other methods run
 * through Execute and first confirm that the sale id and revision the caller saw are still
 * current.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

internal sealed partial class PracticeSaleWorkspace
{
    /// <summary>
    /// Returns the completed sale when the sale is settled after the payment, and null otherwise.
    /// The review callback returns false to abandon the payment after authorization. setCancel
    /// receives a stop function while a terminal request is running and null once it ends.
    /// </summary>
    public async Task<CompletedSale?> PayEwicAsync(
        WpfEwicPreparation preparation,
        Func<EwicBasket, Task<bool>> review,
        IProgress<string> progress,
        Action<Func<bool>?> setCancel,
        CancellationToken cancellation)
    {
        // The gate is taken before the try, so a cancellation while waiting leaves nothing to
        // release. Once the gate is held, the finally block always releases it through
        // ReleasePaymentGate.
        await _gate.WaitAsync(cancellation);
        // The sale id is captured at entry so that the progress and cancel wrappers and the final
        // read-back refer to the sale that started this call. It is Guid.Empty when there is no
        // session.
        var saleId = _session?.Current.Header.SaleId ?? Guid.Empty;
        // Both callbacks are replaced with wrappers built from the captured sale id. The wrapped
        // setCancel is the one handed to ReleasePaymentGate in the finally block.
        progress = new PaymentProgress(SafePaymentProgress(progress.Report, saleId));
        setCancel = SafePaymentCancel(setCancel, saleId);
        try
        {
            try
            {
                await RequireRegister();
                if (_commercial is null || _store is null)
                    throw new InvalidOperationException("Connect this station before accepting eWIC payments.");
                // Null means no eWIC operation is pending for this sale, so a new authorization is
                // started below. Otherwise the saved operation is resumed.
                var operation = EwicPayments.Pending(Current);
                // These flags record whether this call itself wrote the authorization-pending or
                // payment-pending state. The cancellation handler uses them so it only records a
                // cancellation for a step this call created.
                var createdAuthorization = false;
                var createdPayment = false;
                try
                {
                    // A payment already settled by an earlier call goes straight on to sale
                    // completion.
                    if (operation is { State: EwicPaymentState.Applied })
                    {
                    }
                    else
                    {
                        progress.Report(operation is null
                            ? "Checking the eWIC program…"
                            : "Locating the original PINPAD terminal…");
                        // When resuming, the expected serial comes from the saved operation;
                        // otherwise it comes from the preparation. An ordinal mismatch stops the
                        // call before any terminal is contacted.
                        var finalSettings = await ReadEffectiveJalreraSettingsAsync(cancellation);
                        var expectedSettings = operation?.Terminal ?? preparation.Terminal;
                        if (!string.Equals(finalSettings.SerialNumber, expectedSettings.SerialNumber, StringComparison.Ordinal))
                            throw new SaleConflictException("The station terminal serial changed. Use the original PINPAD terminal for this operation.");
                        var terminalSettings = await ResolveJalreraAsync(finalSettings, progress, cancellation);
                        if (operation is null)
                        {
                            var config = await _commercial.Gateway.ReadEwicConfigurationAsync(cancellation);
                            config.RequireTerminal();
                            var receipt = await _commercial.AssignReceiptAsync(cancellation);
                            // The same id serves as the operation id and as the terminal ECR
                            // reference, with sequence 1.
                            var id = Guid.NewGuid();
                            operation = new EwicPaymentOperation(
                                id,
                                TerminalEcrReference.Jalrera(id, 1),
                                receipt.Invoice,
                                Cashier,
                                terminalSettings,
                                preparation.Program,
                                preparation.Catalog,
                                preparation.Balance.Bin,
                                preparation.Balance.LastFour,
                                config.DirectSale,
                                preparation.Basket,
                                DateTimeOffset.Now,
                                EwicPaymentState.AuthorizationPending,
                                null,
                                null)
                            { TargetId = receipt.TargetId };
                            // The program is checked and the session record written before the
                            // terminal is contacted, so an interrupted authorization leaves a saved
                            // reference that recovery can find.
                            await CheckEwicProgramAsync(operation, cancellation);
                            await _session!.BeginEwicAsync(operation);
                            createdAuthorization = true;
                            // The client is constructed on the thread pool, and the using blocks
                            // dispose it together with the linked stop source.
                            var terminal = await Task.Run(() => new JalreraTerminalClient(terminalSettings));
                            using (terminal)
                            using (var requestStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                            {
                                setCancel(JalreraCancel(terminal, requestStop));
                                var request = terminal.AuthorizeEwicAsync(operation, requestStop.Token);
                                // The loop wakes every 150 ms or when the request finishes, and it
                                // reports the terminal's progress message only while the request
                                // is still running. The delay ignores cancellation, so a stop
                                // reaches the terminal only through requestStop, and the loop
                                // still waits for the request to end.
                                while (!request.IsCompleted)
                                {
                                    var progressSnapshot = await Task.Run(() => terminal.Progress);
                                    if (!request.IsCompleted) progress.Report(progressSnapshot.Message);
                                    await Task.WhenAny(request, Task.Delay(150, CancellationToken.None));
                                }
                                var authorization = await request;
                                // The stop function is cleared as soon as the terminal answers,
                                // before the response is saved.
                                setCancel(null);
                                // A Detail is guaranteed before saving because
                                // ScheduleEwicResponseOutput prints only when the saved response
                                // carries one.
                                authorization = authorization with { Payment = EnsureEwicResponseDetail(authorization.Payment) };
                                progress.Report("Saving eWIC authorization…");
                                await _session!.RecordEwicAuthorizationAsync(operation.Id, authorization);
                                ScheduleEwicResponseOutput(operation.Id, authorization: true);
                            }
                        }
                        else if (operation.State is EwicPaymentState.AuthorizationPending or
                            EwicPaymentState.PaymentPending or
                            EwicPaymentState.Declined or
                            EwicPaymentState.UncertainPayment)
                        {
                            // This branch covers an operation saved in an earlier call. The
                            // terminal is asked about the saved reference instead of receiving the
                            // request again.
                            var terminal = await Task.Run(() => new JalreraTerminalClient(terminalSettings));
                            using (terminal)
                            {
                                progress.Report("Reviewing the saved terminal reference. The payment will not be resent.");
                                var recovered = await terminal.RecoverEwicAsync(operation);
                                // A recovered result is saved as the payment outcome only when it
                                // is approved, has items, and the operation had already reached
                                // the payment stage. In every other case the observed response is
                                // only output and the call fails, so the saved operation keeps its
                                // state for later review.
                                if (recovered.Payment.State == JalreraPaymentState.Approved && recovered.Items.Count > 0 &&
                                    (operation.State == EwicPaymentState.PaymentPending || operation.State == EwicPaymentState.UncertainPayment))
                                {
                                    recovered = recovered with { Payment = EnsureEwicResponseDetail(recovered.Payment) };
                                    await _session!.RecordEwicAsync(operation.Id, recovered);
                                    ScheduleEwicResponseOutput(operation.Id, authorization: false);
                                }
                                else
                                {
                                    recovered = recovered with { Payment = EnsureEwicResponseDetail(recovered.Payment) };
                                    ScheduleEwicRecoveryResponseOutput(operation.Id, recovered.Payment);
                                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(recovered.Payment.Message)
                                        ? "PINPAD did not confirm the saved eWIC transaction. Do not send it again."
                                        : recovered.Payment.Message);
                                }
                            }
                        }
                        // The operation is read again from Current because the session record
                        // calls replace the header, which leaves the local copy stale.
                        operation = Current.Header.EwicPayments.Single(item => item.Id == operation.Id);
                        if (operation.State != EwicPaymentState.Applied)
                        {
                            // After authorization, only the Authorized state may continue. The
                            // error message prefers the payment response, then the authorization
                            // response, then a fixed fallback.
                            if (operation.State != EwicPaymentState.Authorized)
                                throw new InvalidOperationException(operation.Response?.Payment.Message ??
                                    operation.AuthorizationResponse?.Payment.Message ?? "The eWIC authorization needs review.");
                            EwicPayments.ValidateAuthorization(operation, operation.AuthorizationResponse);
                            // Each basket item's line is looked up in OriginalLines by LineId, and
                            // Single throws if there is no match or more than one. Items are then
                            // keyed by barcode, keeping the first item of each group. For example,
                            // two items on lines with barcode "A" give the single entry "A" mapped
                            // to the first item.
                            var itemsByBarcode = operation.Basket.Items.GroupBy(
                                    item => operation.OriginalLines.Single(line => line.LineId == item.LineId).Barcode,
                                    StringComparer.Ordinal)
                                .ToDictionary(group => group.Key, group => group.First().Item, StringComparer.Ordinal);
                            // Benefits from the authorization response are allocated against the
                            // current sale using today's local date.
                            var basket = EwicBenefits.Allocate(
                                Current,
                                itemsByBarcode,
                                operation.AuthorizationResponse!.Benefits,
                                DateOnly.FromDateTime(DateTime.Today));
                            // When the review is declined, the session is told to cancel the
                            // review. createdPayment is still false at that point, so the
                            // cancellation handler records no payment cancellation.
                            if (!await review(basket))
                            {
                                await _session!.CancelEwicReviewAsync(operation.Id);
                                throw new OperationCanceledException("Review cancelled. No eWIC payment was submitted.");
                            }
                            // The program is checked again before moving to Paying, since the
                            // review may take time.
                            await CheckEwicProgramAsync(operation, cancellation);
                            // createdPayment is set only after the session accepts the send, so a
                            // failure before this point is not treated as a payment this call
                            // started.
                            await _session!.SendEwicPaymentAsync(operation.Id, basket);
                            createdPayment = true;
                            operation = Current.Header.EwicPayments.Single(item => item.Id == operation.Id);
                            var paymentTerminal = await Task.Run(() => new JalreraTerminalClient(terminalSettings));
                            using (paymentTerminal)
                            using (var requestStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                            {
                                setCancel(JalreraCancel(paymentTerminal, requestStop));
                                var request = paymentTerminal.PayEwicAsync(operation, requestStop.Token);
                                while (!request.IsCompleted)
                                {
                                    var progressSnapshot = await Task.Run(() => paymentTerminal.Progress);
                                    if (!request.IsCompleted) progress.Report(progressSnapshot.Message);
                                    await Task.WhenAny(request, Task.Delay(150, CancellationToken.None));
                                }
                                var result = await request;
                                setCancel(null);
                                progress.Report("Saving eWIC terminal response…");
                                result = result with { Payment = EnsureEwicResponseDetail(result.Payment) };
                                await _session!.RecordEwicAsync(operation.Id, result);
                                ScheduleEwicResponseOutput(operation.Id, authorization: false);
                            }
                            // The state is read again after the response is saved.
                            // UncertainPayment gets a reconciliation message that warns against
                            // collecting again.
                            operation = Current.Header.EwicPayments.Single(item => item.Id == operation.Id);
                            if (operation.State != EwicPaymentState.Applied)
                                throw new InvalidOperationException(operation.State == EwicPaymentState.UncertainPayment
                                    ? "The eWIC response needs reconciliation. Do not collect it again. Review the saved reference."
                                    : (operation.Response?.Payment.Message ?? "eWIC payment was not approved."));
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A Cancelled response is recorded only when this call created the step and
                    // the saved operation still sits in that pending state. Example: a stop during
                    // authorization with the state still AuthorizationPending records a cancelled
                    // authorization and schedules its output. In every case the original
                    // cancellation is rethrown.
                    if (operation is not null &&
                        EwicPayments.Pending(Current) is { } saved)
                    {
                        // The response carries zero amounts and empty strings because nothing was
                        // sent. Detail is added so the response output can print it.
                        var cancelledPayment = EnsureEwicResponseDetail(new JalreraPaymentResponse(
                            JalreraPaymentState.Cancelled, "", "Cancelled before sending.",
                            0m, "", "", "", "", "", "", "", 0m, 0m));
                        if (createdPayment && saved.State == EwicPaymentState.PaymentPending)
                        {
                            await _session!.RecordEwicAsync(
                                saved.Id,
                                new EwicPaymentResponse(cancelledPayment, "", null, [], []));
                            ScheduleEwicResponseOutput(saved.Id, authorization: false);
                        }
                        else if (createdAuthorization && saved.State == EwicPaymentState.AuthorizationPending)
                        {
                            await _session!.RecordEwicAuthorizationAsync(
                                saved.Id,
                                new EwicAuthorizationResponse(cancelledPayment, "", null, []));
                            ScheduleEwicResponseOutput(saved.Id, authorization: true);
                        }
                    }
                    throw;
                }
                catch (WpfEwicFlowException) { throw; }
                catch (Exception ex)
                {
                    throw new WpfEwicFlowException(ex.Message, EwicPayments.Pending(Current) is not null, ex);
                }

                // Completion is queued and the result published only when the payment reached
                // Applied or was already applied.
                QueuePaidSaleCompletion();
                PublishPaymentResult();
                return Settled ? CompletedSale.Read(Current) : null;
            }
            catch (Exception ex)
            {
                // Every failure, including wrapped and cancelled ones, first tries to read the
                // sale back. If the sale was completed, the completed sale is returned instead of
                // the exception.
                var completed = await ReadBackCompletedSaleAsync(saleId, ex);
                if (completed is not null) return completed;
                throw;
            }
        }
        finally { ReleasePaymentGate(setCancel); }
    }

    /// <summary>
    /// Rejects the operation when the store connection target, the program resolved from the card
    /// BIN, the direct-sale setting or the catalog version differs from the saved operation. It
    /// runs before the first session write and again after the review.
    /// </summary>
    private async Task CheckEwicProgramAsync(EwicPaymentOperation operation, CancellationToken cancellation)
    {
        if (operation.TargetId != _commercial!.TargetId) throw new SaleConflictException("Restore the saved store connection before continuing this eWIC operation.");
        var configuration = await _commercial.Gateway.ReadEwicConfigurationAsync(cancellation);
        configuration.RequireTerminal();
        var program = EwicProgram.Resolve(configuration.Programs, operation.Bin);
        var catalog = await Task.Run(() => _store!.ReadEwicCatalogVersion(program.Id), cancellation);
        if (program != operation.Program || configuration.DirectSale != operation.UseSale || catalog != operation.Catalog)
            throw new SaleConflictException("The eWIC program or its catalog changed. Close this authorization and review the sale again.");
    }

    /// <summary>
    /// Returns the response unchanged when it has a Detail. Otherwise it adds one built from the
    /// code and message, with three empty strings.
    /// </summary>
    private static JalreraPaymentResponse EnsureEwicResponseDetail(JalreraPaymentResponse response) => response.Detail is not null ? response :
        response with
        {
            Detail = JalreraResponseDetail.Create(response.Code, response.Message, "", "", "")
        };

    /// <summary>
    /// Uses one snapshot of Current for the sale id, revision and operation. Printing starts
    /// without being awaited, and only when the chosen response has a Detail and an automatic
    /// receipt is required. Synchronous failures are recorded rather than thrown, so the payment
    /// flow is not interrupted.
    /// </summary>
    private void ScheduleEwicResponseOutput(Guid operationId, bool authorization)
    {
        var snapshot = Current;
        var saleId = snapshot.Header.SaleId;
        try
        {
            var commercial = _commercial;
            var operation = snapshot.Header.EwicPayments?.SingleOrDefault(item => item.Id == operationId);
            if (commercial is null || operation is null) return;
            // The authorization flag selects which saved response is printed.
            var evidence = authorization ? operation.AuthorizationResponse?.Payment : operation.Response?.Payment;
            var detail = evidence?.Detail;
            if (detail is null || !JalreraResponseDetail.RequiresAutomaticReceipt(operation, authorization)) return;
            _ = commercial.PrintEwicResponseAsync(saleId, snapshot.Header.Revision, detail.Id);
        }
        catch (Exception ex)
        {
            RecordSaleFailure("eWIC.response-output", ex, "Original response retained; output preparation is pending.", saleId,
                @"D:\OblaRo WPF\src\OblaRo.Wpf\PracticeSaleWorkspace.Ewic.cs", 226, nameof(ScheduleEwicResponseOutput));
        }
    }

    /// <summary>
    /// Starts output of a response observed during recovery without awaiting it, whenever a
    /// commercial connection exists. Failures are recorded instead of thrown, like the response
    /// output above.
    /// </summary>
    private void ScheduleEwicRecoveryResponseOutput(Guid operationId, JalreraPaymentResponse observed)
    {
        var snapshot = Current;
        var saleId = snapshot.Header.SaleId;
        try
        {
            var commercial = _commercial;
            if (commercial is null) return;
            _ = commercial.PrintEwicRecoveryResponseAsync(
                saleId, snapshot.Header.Revision, operationId, observed);
        }
        catch (Exception ex)
        {
            RecordSaleFailure("eWIC.review-response-output", ex,
                "Original eWIC operation retained; review response output is pending.", saleId,
                @"D:\OblaRo WPF\src\OblaRo.Wpf\PracticeSaleWorkspace.Ewic.cs", 246, nameof(ScheduleEwicRecoveryResponseOutput));
        }
    }

    /// <summary>
    /// The permission check receives the caller's sale id and revision, and any block reason from
    /// the current sale stops the switch.
    /// </summary>
    public Task SelectGuestPaymentAsync(NamedOrderLink order, RestaurantGuestPaymentGroup group, Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            if (RestaurantGuestSwitch.BlockReason(session.Current) is { } reason)
                throw new InvalidOperationException(reason);
            await session.SelectRestaurantGuestCheckAsync(order, group);
        });
    }

    public Task CancelGuestPaymentAsync(Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            await RestaurantPermission(PosOperation.RestaurantOrder, saleId, revision);
            await session.CancelRestaurantGuestChecksAsync();
        });
    }

    /// <summary>
    /// Clearing is refused while any card or eWIC payment is pending or while either kind of saved
    /// order exists. The sale is then reset.
    /// </summary>
    public Task ClearKioskOrderAsync(Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            if (JalreraPayments.Pending(Current) is not null || EwicPayments.Pending(Current) is not null ||
                Current.Header.Order is not null || Current.Header.LegacyOrder is not null)
                throw new InvalidOperationException("Ask a team member to resolve this payment or saved order before clearing it.");
            await session.ResetTrialAsync();
        });
    }

    public Task RemoveKioskLineAsync(Guid lineId, Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            await session.VoidAsync(lineId);
        });
    }

    public Task ChangeKioskQuantityAsync(Guid lineId, decimal quantity, Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            await session.ChangeQuantityAsync(lineId, quantity);
        });
    }

    public Task SetKioskOrderNameAsync(string name)
    {
        return Execute(async session =>
        {
            RequireEditable();
            await session.SetKioskOrderNameAsync(_original!.Installation.KioskAskOrderName, name);
        });
    }

    /// <summary>
    /// Marks the kiosk order and assigns its daily number only when no card payment is pending. A
    /// repeated call with a pending payment only runs the checks.
    /// </summary>
    public async Task PrepareKioskCardPaymentAsync(decimal tip, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            if (_commercial is null) throw new InvalidOperationException("Card payment requires a configured terminal.");
            if (JalreraPayments.Pending(Current) is null)
            {
                KioskOrders.OrderName(_original!.Installation.KioskAskOrderName, Current.Header.KioskOrderName);
                await _session!.MarkKioskOrderAsync(tip);
                await _session!.AssignKioskDailyNumberAsync(DateOnly.FromDateTime(DateTime.Now));
                Publish();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The steps run in this order: check for at least one line whose Borrador is 0, check the
    /// order name, verify the order schema, mark the order with the tip, assign the daily number,
    /// then create the legacy order. For example, a sale whose lines all have a nonzero Borrador
    /// throws before anything is written.
    /// </summary>
    public async Task<SavedOriginalOrder> SaveKioskCashOrderAsync(decimal tip, CancellationToken cancellation)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            if (_commercial is null) throw new InvalidOperationException("Cash orders require a connected store register.");
            if (Current.Lines.All(line => line.Borrador != 0)) throw new InvalidOperationException("Choose at least one item before placing the order.");
            KioskOrders.OrderName(_original!.Installation.KioskAskOrderName, Current.Header.KioskOrderName);
            await _commercial.Gateway.VerifyKioskOrderSchemaAsync(cancellation);
            await _session!.MarkKioskOrderAsync(tip);
            await _session!.AssignKioskDailyNumberAsync(DateOnly.FromDateTime(DateTime.Now));
            var saved = await _session!.CreateLegacyOrderAsync(_commercial.Gateway,
                _commercial.Gateway.RequireNamedOrderTargetId(),
                KioskOrders.Reference(_session!.Current), cancellation);
            Publish();
            return saved;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Requires station maintenance authorization. Returns null when no destination is stored for
    /// this station.
    /// </summary>
    internal async Task<KitchenDisplayConnection?> ReadKitchenDisplayConnectionAsync()
    {
        await RequireAuthorizationAsync(PosOperation.StationMaintenance);
        var store = _store ?? throw new InvalidOperationException("Open the register first.");
        var reference = await Task.Run(() => store.ReadKitchenDisplayDestination(Station));
        return reference is null ? null : await KitchenDisplayConnection.LoadAsync(reference);
    }

    /// <summary>
    /// The destination is saved before the station points to it. A null destination clears the
    /// stored reference.
    /// </summary>
    internal async Task SaveKitchenDisplayConnectionAsync(KitchenDisplayConnection? destination)
    {
        await RequireAuthorizationAsync(PosOperation.StationMaintenance);
        var store = _store ?? throw new InvalidOperationException("Open the register first.");
        if (destination is not null) await destination.SaveAsync();
        await Task.Run(() => store.SetKitchenDisplayDestination(Station, destination?.Id));
    }

    /// <summary>
    /// The 20-second timeout is linked to the caller's token. The source is checked as unchanged
    /// before and after the search. The result carries the sale id, revision and workspace identity
    /// so that SelectLoyaltyAsync can reject a stale pick.
    /// </summary>
    public async Task<PracticeLoyaltySearch> FindLoyaltyAsync(string query, CancellationToken cancellation = default)
    {
        await _gate.WaitAsync(cancellation);
        try
        {
            await RequireRegister();
            RequireEditable();
            if (_original!.Catalog is not IPosLoyaltyCatalog catalog)
                throw new InvalidOperationException("Connect to the OblaRo catalog to find an existing loyalty member.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            var found = await catalog.FindLoyaltyAsync(query, timeout.Token);
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            return new PracticeLoyaltySearch(Array.AsReadOnly(found.ToArray()), Current.Header.SaleId,
                Current.Header.Revision, _original.Identity);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The member must come from this workspace's search and the sale must be unchanged. The
    /// timeout here is not linked to any caller token. The sale is checked again after the member
    /// is read, because the read can take time.
    /// </summary>
    public Task SelectLoyaltyAsync(PracticeLoyaltySearch search, LoyaltyMember member)
    {
        return Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(search.SaleId, search.Revision);
            if (_original!.Identity != search.WorkspaceIdentity || !search.Members.Contains(member))
                throw new SaleConflictException("The member selection changed. Search again.");
            IPosLoyaltyCatalog catalog = _original.Catalog!;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            var selection = await catalog.ReadLoyaltyAsync(member.Id, timeout.Token);
            await _original.Source.EnsureUnchangedAsync(timeout.Token);
            RequireUnchangedSale(search.SaleId, search.Revision);
            await session.SelectLoyaltyAsync(selection);
        });
    }

    /// <summary>
    /// Removing is selecting no member for the current, unchanged sale.
    /// </summary>
    public Task RemoveLoyaltyAsync(Guid saleId, long revision)
    {
        return Execute(async session =>
        {
            RequireEditable();
            RequireUnchangedSale(saleId, revision);
            await session.SelectLoyaltyAsync(null);
        });
    }

    /// <summary>
    /// The store read runs on the thread pool, so a missing store faults the returned task instead
    /// of throwing at the call.
    /// </summary>
    internal Task<SaleOutputStatus> ReadOutputStatusAsync(Guid saleId)
    {
        return Task.Run(() =>
        {
            var store = _store ?? throw new InvalidOperationException("Output journal unavailable.");
            return OutputProgress.Apply(saleId, store.ReadSaleOutputStatus(saleId));
        });
    }

    private void RequireLocalWorkspace()
    {
        if (_session is null || _store is null || _original is null)
            throw new InvalidOperationException("The local sale workspace is unavailable.");
    }
}
