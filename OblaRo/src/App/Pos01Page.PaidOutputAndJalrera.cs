using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using OblaRo.Connection;
using OblaRo.Storage;
using OblaRo.Kitchen;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Drains saved receipt and kitchen output in batches of 20 sales. For each sale it works the
    /// customer receipt first, then the front kitchen, then the back kitchen. A failure on one
    /// channel is recorded as Pending and the other channels still run.
    /// </summary>
    private async Task RunPaidOutputLoop(SqliteSaleStore disk, string target, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var work = disk.ReadPendingPaidOutput(target, 20);
                    var progressed = 0;
                    foreach (var posting in work)
                    {
                        if (token.IsCancellationRequested) break;
                        foreach (var channel in new[] { ReceiptOutputChannel.Receipt, ReceiptOutputChannel.Kitchen, ReceiptOutputChannel.KitchenSecond })
                        {
                            if (token.IsCancellationRequested) break;
                            try
                            {
                                // The batch is read once, but channels finish one at a time. This
                                // check skips a channel that is already completed so it is not
                                // output twice.
                                if (!disk.HasPendingPaidOutput(posting.SaleId, channel)) continue;
                                // The true argument marks these as background dispatches; the same
                                // output calls are used with this flag for receipt and kitchen
                                // work.
                                var outcome = channel == ReceiptOutputChannel.Receipt
                                    ? await OutputConfirmedReceipt(posting, true, disk)
                                    : await OutputConfirmedKitchen(posting,
                                        channel == ReceiptOutputChannel.Kitchen ? KitchenRoute.First : KitchenRoute.Second, disk, true);
                                // Completion is saved per channel, so a failed front ticket does
                                // not hold back the customer receipt or the back ticket of the
                                // same sale.
                                disk.CompletePaidOutputWork(posting.SaleId, outcome, channel);
                                progressed++;
                            }
                            catch (Exception exception)
                            {
                                RecordPaidSaleEvent(posting, "Output work history", exception, "Pending", disk);
                            }
                        }
                    }
                    // progressed counts channels, not sales, so it can exceed work.Count. Example:
                    // 20 sales with 3 channels each can give 60. A full batch where every item
                    // advanced is re-read at once. A short or partly failed batch waits for a wake
                    // signal instead.
                    if (work.Count == 20 && progressed >= work.Count && !token.IsCancellationRequested)
                        continue;
                }
                catch (Exception exception)
                {
                    // Errors outside a single channel, such as the batch read, are recorded with
                    // an empty sale id. The loop keeps running after the wait.
                    PaidSaleDiagnostics.Record("Kiosk.PaidOutputDispatcher", Guid.Empty, "", "Pending", exception);
                }
                // Waits up to 10 seconds unless woken. Cancelling the token makes this throw
                // OperationCanceledException, and the outer filter ends the loop quietly only in
                // that case.
                await paidOutputWake.WaitAsync(TimeSpan.FromSeconds(10), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Runs on a background task and is not awaited. The dispatcher is started in finally so queued
    /// output still runs when recovery throws. Each failure is recorded under its own diagnostic
    /// name.
    /// </summary>
    private void QueueAppliedEwicWork(Guid saleId, string invoice, SqliteSaleStore disk)
    {
        _ = Task.Run(() =>
        {
            try { disk.RecoverAppliedEwicWork(saleId); }
            catch (Exception exception)
            { PaidSaleDiagnostics.Record("Kiosk.AppliedEwicRecovery", saleId, invoice, "Pending", exception); }
            finally
            {
                try { StartPaidOutputDispatcher(); }
                catch (Exception exception) { PaidSaleDiagnostics.Record("Kiosk.AppliedEwicStartup", saleId, invoice, "Pending", exception); }
            }
        });
    }
    /// <summary>
    /// Delivers saved eWIC postings in batches of 20 and saves an outcome for each one. Batching,
    /// waking and cancellation follow the paid output loop.
    /// </summary>
    private async Task RunAppliedEwicLoop(SqliteSaleStore disk, string target, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var work = disk.ReadPendingAppliedEwic(target, 20);
                    var progressed = 0;
                    foreach (var item in work)
                    {
                        if (token.IsCancellationRequested) break;
                        var outcome = "Completed";
                        try
                        {
                            // Each delivery stops at 20 seconds or when the loop token is
                            // cancelled, whichever comes first. A slow gateway therefore cannot
                            // stall the batch.
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                            timeout.CancelAfter(TimeSpan.FromSeconds(20));
                            await commercialGateway.PersistEwicAsync(item.Operation, item.Station, timeout.Token);
                        }
                        catch (Exception exception)
                        {
                            // A sale conflict always becomes Review. Other errors get the outcome
                            // chosen by PaidSaleDiagnostics.OutputOutcome.
                            outcome = exception is SaleConflictException ? "Review" : PaidSaleDiagnostics.OutputOutcome(exception, false);
                            // When the diagnostic record is not saved, the outcome falls back to
                            // Pending. The item is then retried rather than closed without a
                            // record.
                            if (!PaidSaleDiagnostics.Record("Kiosk.AppliedEwicDelivery", item.SaleId,
                                item.Operation.Invoice, outcome, exception))
                                outcome = "Pending";
                        }
                        // progressed rises only after the outcome is saved. An item whose history
                        // write fails stays pending.
                        try { disk.CompleteAppliedEwicWork(item.Operation.Id, outcome); progressed++; }
                        catch (Exception exception)
                        { PaidSaleDiagnostics.Record("Kiosk.AppliedEwicHistory", item.SaleId,
                            item.Operation.Invoice, "Pending", exception); }
                    }
                    // Unlike the paid output loop, this needs every item saved. One failed history
                    // write therefore makes the loop wait instead of re-reading at once.
                    if (work.Count == 20 && progressed == work.Count && !token.IsCancellationRequested)
                        continue;
                }
                catch (Exception exception)
                { PaidSaleDiagnostics.Record("Kiosk.AppliedEwicDispatcher", Guid.Empty, "", "Pending", exception); }
                await appliedEwicWake.WaitAsync(TimeSpan.FromSeconds(10), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Refreshes the screen after a checkout step. Each part runs on its own, so a failed row
    /// rebuild does not prevent the totals update or the input focus. Each failure is reported as
    /// Review against the original sale.
    /// </summary>
    private void RefreshAfterCheckout(Guid originalSaleId, string invoice, bool rebuildRows = false)
    {
        void Refresh(Action action, string component)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                PaidSaleDiagnostics.Report("Kiosk.CheckoutPresentation." + component,
                    originalSaleId, invoice, "Review", exception);
            }
        }

        // Cleared first so the register accepts input again even if a refresh below fails.
        editing = false;
        if (rebuildRows)
            Refresh(RebuildRows, "Rows");
        Refresh(UpdateTotals, "Totals");
        Refresh(FocusCode, "InputFocus");
    }
    private CartSession RecoveredSession(SaleSnapshot snapshot)
    {
        return new CartSession(store!, snapshot, posInstallation?.DepartmentDiscounts,
            posInstallation?.MixMatch, posInstallation?.ValueFeeC ?? 0, posInstallation?.Taxes);
    }
    /// <summary>
    /// Accepts a successor only when it is a new, empty, open sale at revision 0 with a different
    /// id, on the same station and for the same cashier. Both checks below compare JSON text, so
    /// any field difference fails them.
    /// </summary>
    private async Task<bool> VerifySavedPaidSuccessor(SaleSnapshot paid, SaleSnapshot successor)
    {
        if (store is null || successor.Header.SaleId == paid.Header.SaleId ||
            successor.Header.Status != "Open" || successor.Header.Revision != 0 ||
            successor.Lines.Count != 0 || successor.Header.Station != paid.Header.Station ||
            successor.Header.Cashier != paid.Header.Cashier) return false;
        var disk = store;
        return await Task.Run(() =>
        {
            // Runs off the UI thread. The archived copy must match the paid snapshot exactly.
            var archived = disk.ReadArchived(paid.Header.SaleId);
            if (archived is null || JsonSerializer.Serialize(archived) !=
                JsonSerializer.Serialize(paid)) return false;
            // Replays StartNextCashSale and requires its result to match the successor shown on
            // screen.
            return JsonSerializer.Serialize(disk.StartNextCashSale(paid, successor)) ==
                JsonSerializer.Serialize(successor);
        });
    }
    /// <summary>
    /// Called after a failed persist step to check whether the sale was in fact finalized on disk.
    /// Returns true only when the saved state is confirmed and either shown or matched by its
    /// successor.
    /// </summary>
    private async Task<bool> RecoverPaidCompletion(Guid originalSaleId,
        Exception error, string component)
    {
        if (originalSaleId == Guid.Empty || store is null || session is null)
            return false;
        var disk = store;
        // The invoice is known only when the pending commercial receipt belongs to this sale.
        // Otherwise diagnostics get an empty invoice.
        var invoice = commercialReceiptSale == originalSaleId ? commercialReceipt?.Invoice ?? ""
            : "";
        PaidSaleDiagnostics.Report("Kiosk." + component, originalSaleId, invoice,
            "Review", error);
        try
        {
            var finalization = await Task.Run(() => disk.ReadFinalization(originalSaleId));
            // A finalization from another station is never adopted here.
            if (finalization is null || finalization.Snapshot.Header.Station != stationNumber)
                return false;

            CompletedSale.Read(finalization.Snapshot);
            // When the register has already moved to another sale, that sale is verified as the
            // paid sale's successor and is not replaced.
            if (session.Current.Header.SaleId != originalSaleId)
                return await VerifySavedPaidSuccessor(finalization.Snapshot,
                    session.Current);
            // A different cashier on the same sale blocks recovery.
            if (session.Current.Header.Cashier != finalization.Snapshot.Header.Cashier)
                return false;

            session = RecoveredSession(finalization.Snapshot);
            await ShowCompletedSale();
            return true;
        }
        catch (Exception readError)
        {
            // Read or verification errors are reported under a separate LocalReadback component.
            // They leave the sale as it is and return false.
            PaidSaleDiagnostics.Report("Kiosk." + component + "LocalReadback",
                originalSaleId, invoice, "Review", readError);
            return false;
        }
    }

    // Repeat of ApplySavedJalrera in Pos01Page.SavedPaymentApply.cs (the fuller copy, built); kept out of the build.
#if REPEATED_COPY
    /// <summary>
    /// The pending JALRERA operation must still be the one shown before the response is read. After the
    /// read it is checked again and the method returns quietly if it changed, because the session
    /// can move on during the wait.
    /// </summary>
    private async Task ApplySavedJalrera(Guid operationId)
    {
        if (session is null) return;
        var before = OblaRo.Core.JalreraPayments.Pending(session.Current);
        if (before is null || before.Id != operationId || before.State != JalreraPaymentState.Pending)
            throw new InvalidOperationException("The PINPAD response is no longer displayed.");
        var response = await ReadAppliedJalreraResponse(session.Current.Header.SaleId, operationId);
        if (session is null) return;
        var after = OblaRo.Core.JalreraPayments.Pending(session.Current);
        if (after is null || after.Id != operationId || after.State != JalreraPaymentState.Pending)
            return;
        try
        {
            // The declined-promotion lookup runs before the resolve. Its result travels with the
            // response into the saved payment.
            await session.ResolveJalreraAsync(operationId,
                new NormalizedJalreraResponse(response, await commercialGateway.ResolveDeclinedJalreraPromotionAsync(response)),
                cashier.Id, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            // A failed save triggers completion recovery. Its result is ignored and the screen is
            // left as recovery set it.
            await RecoverPaidCompletion(session.Current.Header.SaleId, exception,
                "AppliedJalreraPersist");
            return;
        }
        editing = false;
        RebuildRows();
        UpdateTotals();
        FocusCode();
        StartCheckoutPresentation();
    }
#endif
    // Repeat of ApplySavedEwic in Pos01Page.SavedPaymentApply.cs (the fuller copy, built); kept out of the build.
#if REPEATED_COPY
    private async Task ApplySavedEwic(Guid operationId)
    {
        if (session is null) return;
        var before = OblaRo.Core.EwicPayments.Pending(session.Current);
        if (before is null || before.Id != operationId || before.State != OblaRo.Core.PaymentState.Pending)
            throw new InvalidOperationException("The eWIC response is no longer displayed.");
        var response = await ReadAppliedEwicResponse(session.Current.Header.SaleId, operationId);
        if (session is null) return;
        var after = OblaRo.Core.EwicPayments.Pending(session.Current);
        if (after is null || after.Id != operationId || after.State != OblaRo.Core.PaymentState.Pending)
            return;
        try
        {
            await session.ResolveEwicAsync(operationId, response, cashier.Id, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            await RecoverPaidCompletion(session.Current.Header.SaleId, exception,
                "AppliedEwicPersist");
            return;
        }
        editing = false;
        RebuildRows();
        UpdateTotals();
        FocusCode();
        StartCheckoutPresentation();
    }
#endif
    // Repeat of ReadAppliedJalreraResponseAsync and ReadAppliedEwicResponseAsync in
    // Pos01Page.PaidRecovery.cs (the copies on the current parts, built); kept out of the build.
#if REPEATED_COPY
    /// <summary>
    /// Polls the saved customer response up to 200 times: 20 ms after the first check, then 50 ms.
    /// That is about 20 + 199 × 50 = 9,970 ms before asking the gateway. Read errors and parse
    /// errors are swallowed so that polling continues.
    /// </summary>
    private async Task<JalreraPaymentResponse> ReadAppliedJalreraResponse(Guid saleId, Guid operationId)
    {
        for (var check = 1; check <= 200 && commercialGateway is not null; check++)
        {
            try
            {
                var document = await Task.Run(() => store?.ReadJalreraPaidOutput(saleId,
                    operationId, ReceiptOutputChannel.Receipt));
                if (document is not null)
                {
                    var parsed = OblaRo.Connection.JalreraResponseText.Parse(document.Text);
                    if (string.IsNullOrWhiteSpace(parsed.Error))
                        return new JalreraPaymentResponse(parsed.ResultCode, parsed.Message,
                            parsed.ResponseCode, parsed.HostResponseCode, parsed.AuthCode,
                            parsed.RefNumber, parsed.TraceNumber, parsed.CardType,
                            parsed.MaskedAccount, parsed.EntryMode, parsed.StateCode, parsed.CardLabel,
                            parsed.ApprovedAmountCents, parsed.CashbackAmountCents,
                            parsed.TaxAmountCents, parsed.TipAmountCents,
                            parsed.RemainingBalanceCents, parsed.TransactionTime,
                            parsed.ApplicationLabel, parsed.TerminalReference,
                            BatchNumber: parsed.BatchNumber,
                            TraceCode: parsed.TraceCode,
                            PosMerchantId: parsed.PosMerchantId,
                            SequenceNumber: parsed.SequenceNumber);
                }
            }
            catch { }
            // The short first delay covers a response that was saved just before this call.
            await Task.Delay(check == 1 ? TimeSpan.FromMilliseconds(20) : TimeSpan.FromMilliseconds(50));
        }
        if (commercialGateway is null) throw new InvalidOperationException("PINPAD settings are unavailable.");
        // The gateway answer fills only the fields listed below. The batch, trace, merchant and
        // sequence fields keep their defaults.
        var normalized = await commercialGateway.ReadPendingJalreraAsync(saleId, operationId);
        return new JalreraPaymentResponse(normalized.ResultCode, normalized.Message,
            normalized.ResponseCode, normalized.HostResponseCode, normalized.AuthCode,
            normalized.RefNumber, normalized.TraceNumber, normalized.CardType,
            normalized.MaskedAccount, normalized.EntryMode, normalized.StateCode, normalized.CardLabel,
            normalized.ApprovedAmountCents, normalized.CashbackAmountCents,
            normalized.TaxAmountCents, normalized.TipAmountCents,
            normalized.RemainingBalanceCents, normalized.TransactionTime,
            normalized.ApplicationLabel, normalized.TerminalReference);
    }
    /// <summary>
    /// Same polling schedule and gateway fallback as the JALRERA read, for the saved eWIC response.
    /// </summary>
    private async Task<OblaRo.Core.EwicPaymentOperation> ReadAppliedEwicResponse(Guid saleId, Guid operationId)
    {
        for (var check = 1; check <= 200 && commercialGateway is not null; check++)
        {
            try
            {
                var document = await Task.Run(() => store?.ReadEwicPaidOutput(saleId,
                    operationId, ReceiptOutputChannel.Receipt));
                if (document is not null)
                    return EwicResponseText.Parse(document.Text);
            }
            catch { }
            await Task.Delay(check == 1 ? TimeSpan.FromMilliseconds(20) : TimeSpan.FromMilliseconds(50));
        }
        if (commercialGateway is null) throw new InvalidOperationException("PINPAD settings are unavailable.");
        return await commercialGateway.ReadPendingEwicAsync(saleId, operationId);
    }
#endif
    /// <summary>
    /// Runs only when no PINPAD request, response save or modal is active. A pending operation that
    /// carries a CodePay terminal is left alone.
    /// </summary>
    private async Task ContinueInactivePinpadAsync()
    {
        if (session is null || pinpadRequestActive || pinpadResponseAwaitingSave || IsModalOpen) return;
        var pending = OblaRo.Core.JalreraPayments.Pending(session.Current);
        if (pending is null || pending.State is not (JalreraPaymentState.Pending or JalreraPaymentState.Uncertain) ||
            pending.Terminal.CodePay is not null) return;
        // Marks the attempt unconfirmed under a new continuation id rather than resolving it. The
        // cashier must check the terminal before charging again.
        await session.ContinueUnconfirmedJalreraAsync(pending.Id, new JalreraUnconfirmedContinuation(
            Guid.NewGuid(), cashier.Id, DateTimeOffset.UtcNow));
        Status("PINPAD attempt kept as unconfirmed · Continue this order · Check the terminal before charging again.", false);
    }
    private async Task ShowEbtBalance(TenderKind kind)
    {
        if (!Commercial || session is null || editing || loading || pendingWrites != 0 || loadingProductList) return;
        if (posInstallation?.PaymentVisibility.Hidden(kind) == true)
        { Status("This payment method is hidden in Setup.", false); return; }
        // A saved JALRERA or eWIC transaction must be settled before any inquiry, so a balance
        // response cannot be mixed with it.
        if (OblaRo.Core.JalreraPayments.Pending(session.Current) is not null ||
            OblaRo.Core.EwicPayments.Pending(session.Current) is not null)
        { Status("Review the saved terminal transaction before starting a balance inquiry.", false); return; }
        if (!await Authorize(kind == TenderKind.EbtFood
            ? PosOperation.EbtCashBalance : PosOperation.EwicBalance)) return;
        editing = true;
        try
        {
            var prompt = new EbtBalanceDialog(kind, async (progress, cancellation) =>
            {
                if (await commercialGateway!.ReadPaymentInterfaceAsync(cancellation)
                    != 3)
                    throw new InvalidOperationException(
                        "PINPAD Ethernet must be selected before a balance inquiry.");
                var settings = await commercialGateway.ReadJalreraSettingsAsync(
                    stationNumber, cancellation);
                // The locator may return a different address than the saved settings. This inquiry
                // uses it without saving it.
                settings = await JalreraTerminalLocator.ResolveAsync(settings, progress, cancellation);
                // Each terminal call is limited to 5 seconds.
                var terminal = new JalreraTerminalClient(settings with { TimeoutMilliseconds = 5_000 });
                return (terminal, settings);
            });
            await ShowDialogAsync(prompt);
            await prompt.Answer;
        }
        finally { editing = false; FocusCode(); }
    }
    private async Task ShowJalreraHistory()
    {
        if (!Commercial || session is null || editing || loading || pendingWrites != 0) return;
        if (!await Authorize(PosOperation.RegisterReport)) return;
        editing = true;
        try
        {
            var prompt = new JalreraHistoryDialog(async (progress, cancellation) =>
            {
                if (await commercialGateway!.ReadPaymentInterfaceAsync(cancellation)
                    != 3)
                    throw new InvalidOperationException(
                        "PINPAD Manager requires payment interface PINPAD Payment.");
                var settings = await commercialGateway.ReadJalreraSettingsAsync(
                    stationNumber, cancellation);
                var terminal = await JalreraTerminalLocator.ResolveAsync(settings, progress, cancellation);
                // A changed terminal address is queued for saving so later requests find the
                // terminal.
                if (terminal.Address != settings.Address)
                    await QueueJalreraAddress(stationNumber, terminal.SerialNumber, terminal.Address, cancellation);
                return await Task.Run<IJalreraHistoryClient>(() => new JalreraTerminalClient(
                    terminal with { TimeoutMilliseconds = 5_000 }));
            });
            await ShowDialogAsync(prompt);
            await prompt.Answer;
        }
        finally { editing = false; FocusCode(); }
    }
    // Repeat of JalreraTender in Pos01Page.Jalrera.Tender.cs (the copy on the current parts, built); kept
    // out of the build.
#if REPEATED_COPY
    private async Task JalreraTender(TenderKind kind, decimal kioskTip = 0, decimal? initialAmount = null)
    {
        var paymentInterface = await commercialGateway!.ReadPaymentInterfaceAsync();
        if (paymentInterface == PaymentInterfaceIntegration.JalreraEthernet)
        { await IntegratedJalreraTender(kind, kioskTip, initialAmount); return; }
        var dialog = new JalreraPaymentDialog(session!, kind, store!, cashier.Id,
            posInstallation?.BarcodeActionMap.ForAction(HardwareScannerActionSettings.JalreraPayment, "[0]"),
            kioskTip, out _)
        { InitialAmount = initialAmount };
        // Quantity, scan and paste input arriving while the PINPAD request is pending asks the
        // dialog to cancel. The cancel request is saved before the screen refreshes.
        void OverlapRequest()
        {
            if (editing || dialog.State != JalreraPaymentState.Pending) return;
            _ = dialog.FinishQueuedCancel(async codeFormat =>
            {
                // This flag blocks ContinueInactivePinpadAsync while the cancel request is saved.
                // It is cleared in finally, before that call runs.
                pinpadResponseAwaitingSave = true;
                try
                {
                    await session!.RecordPendingJalreraAsync(dialog.Operation.Id, "CancelRequest");
                    RebuildRows();
                    UpdateTotals();
                }
                finally
                {
                    pinpadResponseAwaitingSave = false;
                    RetryPendingRefreshes();
                }
                _ = ContinueInactivePinpadAsync();
            });
        }
        void ScanOverlap(string scanned)
        {
            // The scan is consumed once per operation, keyed by action and scanned text. A
            // repeated scan is ignored, and the key is committed only when the cancel goes ahead.
            if (editing || !session!.TryConsumeIdempotentScan(
                    string.Concat(HardwareScannerActionSettings.JalreraPayment, ":", scanned),
                    dialog.Operation.Id, out _))
                return;
            _ = dialog.FinishQueuedCancel(async _ =>
            {
                _ = session!.TryCommitIdempotentScan(
                    string.Concat(HardwareScannerActionSettings.JalreraPayment, ":", scanned),
                    dialog.Operation.Id);
                pinpadResponseAwaitingSave = true;
                try
                {
                    await session!.RecordPendingJalreraAsync(dialog.Operation.Id, "CancelRequest");
                    RebuildRows();
                    UpdateTotals();
                }
                finally
                {
                    pinpadResponseAwaitingSave = false;
                    RetryPendingRefreshes();
                }
                _ = ContinueInactivePinpadAsync();
            });
        }
        void PasteOverlap()
        {
            if (editing || dialog.State != JalreraPaymentState.Pending) return;
            _ = dialog.FinishQueuedCancel(async _ =>
            {
                pinpadResponseAwaitingSave = true;
                try
                {
                    await session!.RecordPendingJalreraAsync(dialog.Operation.Id, "CancelRequest");
                    RebuildRows();
                    UpdateTotals();
                }
                finally
                {
                    pinpadResponseAwaitingSave = false;
                    RetryPendingRefreshes();
                }
                _ = ContinueInactivePinpadAsync();
            });
        }
        editing = true;
        JalreraPaymentResult result;
        // Cleared right after the dialog and again in the outer finally, so the flag never
        // outlives the request.
        pinpadRequestActive = true;
        try
        { result = await LockForTendering(() =>
        {
            dialog.QuantityRequested = OverlapRequest;
            dialog.ScanRequested = ScanOverlap;
            dialog.FullDroneRequested = PasteOverlap;
            return dialog.ShowAsync(DialogHost);
        }); }
        finally { pinpadRequestActive = false; }
        try
        {
            if (result.Resolved)
            {
                // A resolved result must carry the saved operation id. The response is applied
                // from disk rather than from the dialog.
                await ApplySavedJalrera(result.SavedOperationId!.Value);
            }
            else
            {
                UpdateTotals();
                FocusCode();
                StartCheckoutPresentation();
            }
        }
        finally
        {
            RetryPendingRefreshes();
            pinpadRequestActive = false;
            editing = false;
        }
    }

#endif

    private async Task IntegratedJalreraTender(TenderKind kind, decimal kioskTip = 0, decimal? initialAmount = null)
    {
        if (session is null) return;
        var pending = OblaRo.Core.JalreraPayments.Pending(session.Current);
        var completionSaleId = session.Current.Header.SaleId;
        string? jalreraPrintWarning = null;
        // An applied payment leaves the dialog open with its result until the checkout below closes it.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        JalreraPaymentDialog dialog;
        try
        {
            dialog = new JalreraPaymentDialog(kind, session.Current,
                async (amount, cancellation, prompt) =>
                {
                    var response = (await CollectJalreraPaymentAsync(prompt, amount, cancellation,
                        kind, kioskTip, pending, completionSaleId, notice => jalreraPrintWarning = notice))!;
                    if (response.State == JalreraPaymentState.Applied) applied.TrySetResult();
                    return response;
                },
                true, kioskTip, Kiosk, initialAmount);
        }
        catch (Exception error)
        {
            await Message("PINPAD request could not start", error.Message);
            return;
        }
        if (checkoutPanel is not null)
        { await Message("PINPAD request could not start", "A payment is already being saved."); return; }
        editing = true;
        pinpadRequestActive = true;
        bool paid;
        try
        {
            var showing = ShowTenderPanelAsync(dialog);
            await Task.WhenAny(dialog.Answer, applied.Task, showing);
            paid = applied.Task.IsCompleted;
            // The approved dialog is parked as the checkout panel; EndCheckoutProgress closes it.
            if (paid && !showing.IsCompleted) { checkoutPanel = dialog; checkoutPanelShowing = showing; }
            else await showing;
        }
        finally
        {
            pinpadRequestActive = false;
        }
        try
        {
            if (jalreraPrintWarning is not null) ShowPrinterNotice(jalreraPrintWarning);
            if (paid)
            {
                // The response was applied from disk by the send; a settled sale is presented here.
                await ShowCompletedSale();
            }
            await EndCheckoutProgress();
            RebuildRows();
            UpdateTotals();
            FocusCode();
        }
        finally
        {
            pinpadRequestActive = false;
            editing = false;
        }
    }
    private async Task NotifySavedJalreraCardRemoval(JalreraTerminalSettings terminal,
        JalreraPaymentDialog dialog, Guid saleId, string invoice)
    {
        try
        {
            // A short 2-second timeout. Card-removal feedback is only advisory, and failures are
            // reported as Review.
            using var sensor = await Task.Run(() => new JalreraTerminalClient(terminal with
            { TimeoutMilliseconds = 2_000 }));
            if ((await sensor.CardInsertedAsync()) == true)
                await sensor.ShowRemoveCardAsync();
        }
        catch (Exception error)
        {
            PaidSaleDiagnostics.Report("Kiosk.JalreraCardRemoval", saleId, invoice,
                "Review", error);
        }
    }

    private async Task<(bool Printed, string Message)> PrintJalreraResponse(Guid saleId, Guid documentId)
    {
        try
        {
            var outputs = await Task.Run(() => store!.ReadReceiptDocuments(saleId));
            var document = outputs.Single(candidate => candidate.Id == documentId
                && candidate.Kind == ReceiptDocumentKind.JalreraResponse);
            // Possible outcomes: Suppressed means nothing more to print, Spooled means already
            // sent, and Ready means print now. Anything else leaves the print attempt unconfirmed.
            var outcome = await Task.Run(() => store!.ReadJalreraResponseOutput(documentId));
            if (outcome == "Suppressed")
                return (true, "Approved response saved. No additional PINPAD response receipt.");
            if (outcome == "Spooled")
                return (true, "PINPAD response receipt sent to printer.");
            if (outcome != "Ready")
                return (false, "PINPAD response receipt saved in Ticket. Check the printer before reprinting; the previous attempt is unconfirmed.");
            // Printing stops after 20 seconds. Any exception reports the receipt as saved but not
            // confirmed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await PrintDocumentCopies(
                new[] { document },
                timeout.Token,
                false,
                async () =>
                {
                    if (!await Task.Run(() => store!.TryBeginJalreraResponseOutput(documentId)))
                        throw new InvalidOperationException("The PINPAD response print attempt was already claimed.");
                },
                acknowledgement => Task.Run(() => store!.ConfirmJalreraResponseOutput(documentId, acknowledgement)));
            return (true, "PINPAD response receipt sent to printer.");
        }
        catch (Exception)
        {
            return (false, "PINPAD response receipt saved in Ticket. Printing is not confirmed; check the printer and reprint from Ticket.");
        }
    }
    private async Task<bool> AuthorizePaymentCancellationAsync()
    {
        if (catalog is not IPosMasterAccess master)
        { await Message("Authorization unavailable", "The Store Setup Master PIN could not be verified. The payment was kept."); return false; }
        // Each PIN check is limited to 15 seconds. WaitAsync returns control at the timeout even
        // if the check ignores its token.
        var prompt = new ManagerApprovalPage("Cancel payment", async (code, cancellation) =>
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            return await master.AuthorizeMasterAsync(code, timeout.Token).WaitAsync(timeout.Token);
        }, true, null);
        await ShowAuthorizationDialogAsync(prompt);
        return await prompt.Answer;
    }
    private async Task CancelSelectedPaymentAsync(TenderEntry payment)
    {
        if (editing || session is null || loading) return;
        editing = true;
        try
        {
            // Authorization, the card void of a PINPAD payment and the tender cancel all run in
            // the entry cancellation.
            await CancelPaymentEntryAsync(payment);
            RebuildRows();
            UpdateTotals();
        }
        catch (Exception error)
        {
            UiDiagnostics.Record("Payment cancellation unavailable", error: error);
            await Message("Payment cancellation unavailable", error.Message);
            RebuildRows();
            UpdateTotals();
        }
        finally { editing = false; FocusCode(); }
    }
    private async Task ResumeJalreraVoidAsync()
    {
        if (session is null || editing || loading || pendingWrites != 0 || loadingProductList) return;
        var cart = session;
        var pending = OblaRo.Core.JalreraPaymentVoids.Pending(cart.Current);
        if (pending is null) return;
        editing = true;
        try
        {
            if (!await AuthorizePaymentCancellationAsync()) return;
            // The PIN prompt is asynchronous. The session and the pending void are checked again
            // afterwards, and a change raises a conflict instead of voiding.
            if (session != cart || OblaRo.Core.JalreraPaymentVoids.Pending(cart.Current)?.Id != pending.Id)
                throw new SaleConflictException("The saved cancellation changed. Check its current status before continuing.");
            await ProcessJalreraVoidAsync(pending.OriginalPaymentId, pending);
        }
        catch (Exception error)
        {
            UiDiagnostics.Record("PINPAD cancellation recovery unavailable", error: error);
            await Message("Cancellation needs review", "The saved payment and cancellation were preserved. Review the saved cancellation before collecting another payment.");
        }
        finally { editing = false; UpdateTotals(); FocusCode(); }
    }
    private async Task ProcessJalreraVoidAsync(Guid paymentId, OblaRo.Core.JalreraPaymentVoidOperation? recovery = null)
    {
        if (session is null) return;
        var original = session.Current.Header.JalreraPayments?.SingleOrDefault(candidate => candidate.Id == paymentId)
            ?? throw new SaleConflictException("The original PINPAD payment was not found.");
        try
        {
            var operation = recovery;
            // A void the terminal already approved only needs its saved local update.
            if (operation?.State != JalreraVoidState.Approved)
            {
                // A new cancellation targets the terminal that took the payment; recovery reuses
                // the terminal saved with the void.
                var terminal = operation?.Terminal ?? original.Terminal with { SerialNumber = original.Response?.TerminalSerial ?? "" };
                if (terminal.CodePay is null && string.IsNullOrWhiteSpace(terminal.SerialNumber))
                    throw new SaleConflictException("The original terminal serial number is unavailable. The payment was kept.");
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                Status(operation is null ? "Locating the original PINPAD…" : "Checking the saved cancellation…", false);
                var found = await JalreraTerminalLocator.ResolveAsync(terminal, new Progress<string>(text => Status(text, false)), timeout.Token);
                // Voiding on another device could leave the original charge standing.
                if (found.SerialNumber != terminal.SerialNumber)
                    throw new SaleConflictException("The located terminal does not match the original payment. The payment was kept.");
                using var client = await Task.Run(() => new StationPaymentTerminal(found,
                    (phase, error) => UiDiagnostics.Record(string.Concat("PINPAD ", phase, " failed"), error: error)));
                JalreraPaymentResponse response;
                if (operation is null)
                {
                    // The intent is saved before the terminal is contacted, so an interrupted void
                    // is recovered instead of sent twice.
                    var voidId = Guid.NewGuid();
                    await session.BeginJalreraVoidAsync(paymentId, voidId, TerminalEcrReference.Create(voidId, found),
                        DateTimeOffset.UtcNow);
                    operation = OblaRo.Core.JalreraPaymentVoids.Pending(session.Current)
                        ?? throw new SaleConflictException("The cancellation intent could not be saved.");
                    UpdateTotals();
                    Status("Cancelling the card payment on PINPAD…", false);
                    response = await client.VoidAsync(operation, timeout.Token);
                }
                else
                {
                    Status("Checking the original cancellation result…", false);
                    response = await client.RecoverVoidAsync(operation);
                }
                Status("Saving the terminal cancellation result…", false);
                await session.RecordJalreraVoidResponseAsync(operation.Id, response);
                if (response.Detail is { } detail && JalreraResponseDetail.RequiresAutomaticReceipt(response))
                    _ = PrintJalreraResponse(session.Current.Header.SaleId, detail.Id);
                operation = session.Current.Header.JalreraVoids!.Single(item => item.Id == operation.Id);
            }
            // No approved void means the outcome is unknown or refused. The payment stays in the
            // sale.
            if (operation.State != JalreraVoidState.Approved)
            {
                UpdateTotals();
                Status(operation.State == JalreraVoidState.Declined
                    ? "PINPAD declined the cancellation · Original payment kept"
                    : "Cancellation needs review. The payment remains in the sale.", false);
                return;
            }
            await session.ApplyJalreraVoidAsync(operation.Id, DateTimeOffset.UtcNow);
        }
        finally
        {
            RebuildRows();
            UpdateTotals();
            FocusCode();
        }
        // Reached only after a saved void has been applied.
        Status("Payment cancelled and requested stock returned.", false);
    }
    private void UpdateJalreraVoidNotice()
    {
        if (session is null || checkoutNotice is null || checkoutMessage is null || checkoutAction is null) return;
        var pending = OblaRo.Core.JalreraPaymentVoids.Pending(session.Current);
        if (pending is null) return;
        checkoutNotice.IsVisible = true;
        // Approved means the terminal accepted the void and only the local update is left. Any
        // other state keeps the original payment.
        checkoutMessage.Text = pending.State == JalreraVoidState.Approved
            ? "Card cancellation approved · Finish its saved local update"
            : "Card cancellation unconfirmed · Keep the original payment until reviewed";
        checkoutAction.Caption = "Review cancellation";
    }
    private async Task CorrectSavedPayments()
    {
        var confirmation = new PosChoiceDialog(
            "Correct completed payments",
            string.Join("\n", new[] {"This reverses accounting while preserving the original rows.",
                "Stock only returns when a JALRERA void or eWIC clear succeeds.",
                "An unreconciled card payment remains continuity."}),
            ["Correct", "Cancel"], "Cancel");
        await ShowDialogAsync(confirmation);
        await confirmation.Answer;
    }
    private void PrepareMainPaymentControls()
    {
        try
        {
            PrepareMainPaymentControlsCore();
        }
        catch (Exception error)
        {
            // Each release is attempted on its own so one failure does not stop the other or the
            // reset below.
            try { if (preparedCash is not null) ReleasePreparedMainPanel(preparedCash); } catch { }
            try { if (preparedManualTender is not null) ReleasePreparedMainPanel(preparedManualTender); } catch { }
            ForgetPreparedPayments();
            UiDiagnostics.Record("Empty payment preparation unavailable", error: error);
        }
    }
}
