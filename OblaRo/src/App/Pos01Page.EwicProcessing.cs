/*
 * Runs eWIC card payments for the point-of-sale page through a network PINPAD terminal, and opens
 * the eWIC catalog, history and balance screens plus kitchen tickets for suspended sales.
 * ProcessEwic either resumes the pending operation saved in the session or starts a new one. It
 * records each step in the session before or right after talking to the terminal, then reads the
 * operation back from the session to decide what comes next. The catalog, history and balance
 * entry points share the page's editing flag, which is set while their dialog is open and cleared
 * in finally. Kitchen output for a suspended sale claims a journal entry before writing to the
 * printer and confirms it only after the write returns.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Wpf;
using OblaRo.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace OblaRo.App;
public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Returns true when the operation ends approved and saved, or when a saved applied response is
    /// found after an exception. Returns false when the operation stops for review, decline or
    /// cancelled basket review, and rethrows anything else. newAuthorization and newPayment record
    /// whether this call itself saved the authorization or the payment; the cancellation handler
    /// writes cancelled responses only for those.
    /// </summary>
    async Task<bool> ProcessEwic(EwicBalanceView selected, CancellationToken cancellation, EwicPaymentDialog dialog)
    {
        // A non-null pending operation means this call resumes saved work instead of creating a
        // new operation, and it also sets which progress text is shown first.
        var operation = EwicPayments.Pending(session!.Current);
        var commercialResolved = operation is not null;
        var newAuthorization = false;
        var newPayment = false;
        try
        {
            // A saved operation belongs to the store target it was created against, so review is
            // refused while the gateway points at a different target.
            if (operation is not null && operation.TargetId != commercialGateway.TargetId)
                throw new SaleConflictException("Restore the saved store connection before reviewing this eWIC operation.");
            // An already approved operation needs no terminal contact and is only saved.
            if (operation?.State == EwicPaymentState.Approved)
                return await SaveApprovedEwicAsync(operation, dialog);
            dialog.Report(commercialResolved ? "Locating the original PINPAD terminal…" : "Checking the eWIC program…");
            var settings = await commercialGateway.ReadJalreraSettingsAsync(stationNumber, cancellation);
            // A resumed operation must use the serial saved with it, and a new one the terminal
            // found by the balance inquiry; a mismatch throws before any device is contacted.
            var expected = operation?.Terminal ?? selected.Terminal;
            if (settings.SerialNumber != expected.SerialNumber)
                throw new SaleConflictException("The station terminal serial changed. Use the original PINPAD terminal for this operation.");
            var located = await OblaRo.Connection.JalreraTerminalLocator.ResolveAsync(settings,
                new Progress<string>(dialog.Report), cancellation);
            // When the locator finds the device at a different address than the saved settings,
            // the new address is queued for this station while the payment continues with the
            // located terminal.
            if (located.Address != settings.Address)
                await QueueJalreraAddress(stationNumber, located.SerialNumber, located.Address,
                    cancellation);
            JalreraTerminalClient client;
            if (operation is null)
            {
                var config = await commercialGateway.ReadEwicConfigurationAsync(cancellation);
                config.RequireTerminal();
                await AssignCommercialInvoice();
                var id = Guid.NewGuid();
                // The invoice is assigned before the operation is built, so the new operation
                // carries the commercial receipt's invoice and target id from its first save.
                operation = new(id, TerminalEcrReference.Jalrera(id, 1), commercialReceipt!.Invoice,
                    cashier.Id, located, selected.Program, selected.Version, selected.Balance.Bin,
                    selected.Balance.LastFour, config.DirectSale, selected.Basket,
                    DateTimeOffset.Now, EwicPaymentState.AuthorizationPending, null, null)
                { TargetId = commercialReceipt!.TargetId };
                // The program check and cancellation test come before BeginEwicAsync, so
                // cancelling at this point leaves nothing saved in the session for this operation.
                await CheckEwicProgram(operation, cancellation);
                cancellation.ThrowIfCancellationRequested();
                await session!.BeginEwicAsync(operation);
                // Set only after the session has saved the operation, so a later cancellation
                // records a cancelled authorization for this call's own work and for nothing
                // older.
                newAuthorization = true;
                client = await Task.Run(() => new JalreraTerminalClient(located));
                try
                {
                    // The dialog is attached only around the terminal call; the outer finally
                    // detaches again, so a throwing call does not leave it attached.
                    dialog.Attach(client);
                    var reply = await client.AuthorizeEwicAsync(operation, cancellation);
                    dialog.Detach();
                    dialog.Report("Saving eWIC authorization…");
                    await session.RecordEwicAuthorizationAsync(operation.Id, reply);
                }
                finally { client?.Dispose(); }
            }
            else if (operation.State is EwicPaymentState.AuthorizationPending or EwicPaymentState.AuthorizationPending
                or EwicPaymentState.AuthorizationPending or EwicPaymentState.PaymentPending)
            {
                client = await Task.Run(() => new JalreraTerminalClient(located));
                try
                {
                    dialog.Report("Reviewing the saved terminal reference. The payment will not be resent.");
                    var recovered = await client.RecoverEwicAsync(operation);
                    // The recovered reply is recorded only when the terminal reports approval with
                    // at least one item; any other reply shows its message and leaves the
                    // operation pending for another review.
                    if (recovered.Payment.State == JalreraPaymentState.Approved &&
                        recovered.Items.Count > 0 &&
                        operation.State is EwicPaymentState.AuthorizationPending or EwicPaymentState.PaymentPending)
                    {
                        await session.RecordEwicAsync(operation.Id, recovered);
                    }
                    else
                    {
                        dialog.Report(recovered.Payment.Message);
                        return false;
                    }
                }
                finally { client?.Dispose(); }
            }
            // The record methods update the session, so the local operation is stale and is read
            // again by id; Single throws if the id is missing or repeated.
            operation = session!.Current.Header.EwicPayments.Single(x => x.Id == operation.Id);
            if (operation.State == EwicPaymentState.Approved)
                return await SaveApprovedEwicAsync(operation, dialog);
            if (operation.State != EwicPaymentState.Authorized)
            {
                // The most specific message is shown: the payment response first, then the
                // authorization response, then a generic text.
                dialog.Report(operation.Response?.Payment.Message ??
                    operation.AuthorizationResponse?.Payment.Message ??
                    "The eWIC authorization needs review.");
                return false;
            }
            EwicPayments.ValidateAuthorization(operation, operation.AuthorizationResponse);
            // Maps each barcode to one basket item: a basket line is matched to exactly one
            // original line by LineId, and Single throws otherwise. If two basket lines share
            // barcode A, the map holds only the first line's item under A, compared ordinally.
            var items = operation.Basket.Items.GroupBy(x => operation.OriginalLines
                .Single(l => l.LineId == x.LineId).Barcode)
                .ToDictionary(x => x.Key, x => x.First().Item, StringComparer.Ordinal);
            // Benefits from the saved authorization are allocated against today's date; the
            // cashier then reviews this basket before anything is sent.
            var basket = EwicBenefits.Allocate(session.Current, items, operation.AuthorizationResponse.Benefits,
                DateOnly.FromDateTime(DateTime.Today));
            if (!await dialog.ReviewBasket(basket, operation))
            {
                // Declining the review cancels it in the session, and no payment is saved or sent.
                await session.CancelEwicReviewAsync(operation.Id);
                dialog.Report("Review cancelled. No eWIC payment was submitted.");
                return false;
            }
            // The program is checked again after the cashier's review and before the payment is
            // saved as sent.
            await CheckEwicProgram(operation, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The payment is recorded in the session before the terminal is contacted, and
            // newPayment is set right after, so an interruption leaves a saved pending payment
            // that is recovered instead of resent.
            await session.SendEwicPaymentAsync(operation.Id, basket);
            newPayment = true;
            operation = session.Current.Header.EwicPayments.Single(x => x.Id == operation.Id);
            client = await Task.Run(() => new JalreraTerminalClient(located));
            try
            {
                dialog.Attach(client);
                var response = await client.PayEwicAsync(operation, cancellation);
                dialog.Detach();
                dialog.Report("Saving eWIC terminal response…");
                await session.RecordEwicAsync(operation.Id, response);
            }
            finally { client?.Dispose(); }
            // Read again because RecordEwicAsync sets the state from the terminal response.
            operation = session.Current.Header.EwicPayments.Single(x => x.Id == operation.Id);
            if (operation.State == EwicPaymentState.Approved)
                return await SaveApprovedEwicAsync(operation, dialog);
            // PaymentPending after recording means the response could not be settled, so the
            // cashier is told not to collect again and to use Review; any other state shows the
            // decline message.
            dialog.Report(operation.State == EwicPaymentState.PaymentPending
                ? "The eWIC response needs reconciliation. Do not collect it again. Use Review to consult the saved reference."
                : operation.Response?.Payment.Message ?? "eWIC payment was not approved.");
            return false;
        }
        catch (OperationCanceledException exception)
        {
            // Before anything is rolled back, the saved applied response is read back; if one
            // exists the payment is treated as done, the card-removal prompt is requested and the
            // cancellation is swallowed.
            if (operation is not null)
            {
                PaidSaleDiagnostics.Report("Kiosk.EwicCancellationReadback", session!.Current.Header.SaleId,
                    operation.Invoice, "Review", exception);
                var readback = await ReadAppliedEwicResponseAsync(operation.Id, session.Current.Header.SaleId);
                if (readback is not null)
                {
                    NotifySavedEwicCardRemoval(readback, dialog, session.Current.Header.SaleId);
                    return true;
                }
            }
            // Only an operation still pending in the session is touched. The cancelled response
            // has zero amounts and empty fields and is recorded only when this call set newPayment
            // or newAuthorization, so resumed work stays as saved.
            if (operation is not null && EwicPayments.Pending(session!.Current) is { } current)
            {
                var cancelled = new JalreraPaymentResponse(JalreraPaymentState.Cancelled, "", "Cancelled before sending.",
                    0, "", "", "", "", "", "", "", 0, 0, "");
                if (newPayment && current.State == EwicPaymentState.AuthorizationPending)
                    await session.RecordEwicAsync(current.Id, new EwicPaymentResponse(cancelled, "", null,
                        Array.Empty<EwicApprovedItem>(), Array.Empty<EwicBenefit>()));
                else if (newAuthorization && current.State == EwicPaymentState.AuthorizationPending)
                    await session.RecordEwicAuthorizationAsync(current.Id,
                        new EwicAuthorizationResponse(cancelled, "", null, Array.Empty<EwicBenefit>()));
            }
            // The cancellation is rethrown after any recording so the caller still sees it.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure gets the same readback, so a response already applied is not
            // reported as an error.
            if (operation is not null)
            {
                PaidSaleDiagnostics.Report("Kiosk.EwicResultReadback", session!.Current.Header.SaleId,
                    operation.Invoice, "Review", exception);
                var readback = await ReadAppliedEwicResponseAsync(operation.Id, session.Current.Header.SaleId);
                if (readback is not null)
                {
                    NotifySavedEwicCardRemoval(readback, dialog, session.Current.Header.SaleId);
                    return true;
                }
            }
            throw;
        }
        finally
        {
            // Runs on every exit; a detach failure is only logged so it cannot replace the result
            // or the exception in flight.
            try { dialog.Detach(); }
            catch (Exception exception)
            {
                PaidSaleDiagnostics.Report("Kiosk.EwicPresentationDetach",
                    session?.Current.Header.SaleId ?? Guid.Empty, operation?.Invoice ?? "",
                    "Review", exception);
            }
        }
    }
    /// <summary>
    /// Uses a copy of the saved terminal settings with a 2000 ms timeout. The remove-card prompt is
    /// shown only when the terminal answers true, and any failure is logged without reaching the
    /// caller.
    /// </summary>
    async Task NotifySavedEwicCardRemoval(EwicPaymentOperation operation, EwicPaymentDialog dialog,
        Guid saleId)
    {
        try
        {
            using var sensor = await Task.Run(() => new JalreraTerminalClient(operation.Terminal with
            {
                TimeoutMilliseconds = 2000
            }));
            if (await sensor.CardInsertedAsync() == true)
                await sensor.ShowRemoveCardAsync();
        }
        catch (Exception exception)
        {
            PaidSaleDiagnostics.Report("Kiosk.EwicCardRemoval",
                saleId, operation.Invoice, "Review", exception);
        }
    }
    /// <summary>
    /// Needs commercial mode, a store and a session, no edit, load or pending writes, and
    /// PayAccount authorization before the catalog dialog opens.
    /// </summary>
    async Task ShowEwicCatalogs()
    {
        if (!Commercial || store is null || session is null || editing || loading
            || pendingWrites != 0)
        {
            return;
        }
        if (!await Authorize(PosOperation.PayAccount)) return;
        editing = true;
        try
        {
            var config = await commercialGateway.ReadEwicConfigurationAsync();
            var dialog = new EwicAplDialog(config, store, commercialGateway);
            await ShowDialogAsync(dialog);
            await dialog.Answer;
        }
        catch (Exception exception) when (exception is IOException || exception is InvalidOperationException
            || exception is ArgumentException)
        {
            await Message("eWIC APL", UserFacingMessages.Text(exception.Message));
        }
        catch (Exception)
        {
            await Message("eWIC APL", "The eWIC settings could not be read. Check the store connection.");
        }
        finally
        {
            editing = false;
            // The estimate is dropped after the catalog dialog so UpdateTotals does not keep an
            // estimate computed before it.
            ewicEstimate = null;
            UpdateTotals();
            FocusCode();
        }
    }
    /// <summary>
    /// Requires CommercialRecovery authorization rather than the payment permission used for the
    /// catalog.
    /// </summary>
    async Task ShowEwicReversalReview()
    {
        if (!Commercial || store is null || editing || loading || pendingWrites != 0) return;
        if (!await Authorize(PosOperation.CommercialRecovery)) return;
        editing = true;
        try
        {
            // Reads at most 100 saved operations for this station and target, on a worker thread.
            var operations = await Task.Run(() => store.ReadEwicHistory(stationNumber,
                commercialGateway.TargetId, 100));
            var dialog = new EwicHistoryDialog(operations);
            await ShowDialogAsync(dialog);
            await dialog.Answer;
        }
        catch (Exception exception) when (exception is IOException || exception is InvalidOperationException
            || exception is ArgumentException)
        {
            await Message("eWIC history", UserFacingMessages.Text(exception.Message));
        }
        catch (Exception)
        {
            await Message("eWIC history", "The saved eWIC operations could not be read.");
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }
    async Task ShowEwicBalance()
    {
        if (!Commercial || store is null || session is null || editing || loading
            || pendingWrites != 0)
        {
            return;
        }
        // A balance inquiry is blocked while an eWIC or other terminal payment is pending in the
        // session, so the saved payment is reviewed first.
        if (EwicPayments.Pending(session.Current) is not null || JalreraPayments.Pending(session.Current) is not null)
        {
            Status("Review the saved terminal payment before starting a new balance inquiry.", false);
            return;
        }
        if (!await Authorize(PosOperation.EwicBalance)) return;
        editing = true;
        try
        {
            // Run as a plain inquiry with its result discarded; the estimate it stores is what
            // UpdateTotals sees afterwards.
            await QueryEwicBalance(false);
        }
        catch (Exception exception) when (exception is IOException||exception is InvalidOperationException
            || exception is ArgumentException)
        {
            await Message("eWIC balance", UserFacingMessages.Text(exception.Message));
        }
        catch (Exception)
        {
            await Message("eWIC balance", "The eWIC settings could not be read. Check the store connection.");
        }
        finally
        {
            editing = false;
            UpdateTotals();
            FocusCode();
        }
    }
    /// <summary>
    /// The dialog gets two callbacks: one locates the terminal and hands back an open client with
    /// its terminal, and one turns a card balance into a view with an estimate. forPayment picks
    /// the tender panel over a modal dialog and the dialog's answer is returned.
    /// </summary>
    async Task<EwicBalanceView> QueryEwicBalance(bool forPayment)
    {
        var config = await commercialGateway.ReadEwicConfigurationAsync();
        config.RequireTerminal();
        var dialog = new EwicBalanceDialog(forPayment, async (progress, cancellation) =>
        {
            var settings = await commercialGateway.ReadJalreraSettingsAsync(stationNumber, cancellation);
            var located = await OblaRo.Connection.JalreraTerminalLocator.ResolveAsync(settings,
                progress, cancellation);
            if (located.Address != settings.Address)
                await QueueJalreraAddress(stationNumber, located.SerialNumber, located.Address,
                    cancellation);
            var client = new JalreraTerminalClient(located);
            // On an exception in this block the client is disposed and the error rethrown, so no
            // open client is left behind.
            try
            {
                progress?.Report("Connected. Present the eWIC card when the terminal asks.");
                progress?.Report("Waiting for the eWIC card…");
                return (client, located);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }, async (balance, terminal) =>
        {
                // The configuration is read again when the balance arrives, and the program is
                // resolved from the card BIN and validated against that fresh copy.
                var current = await commercialGateway.ReadEwicConfigurationAsync();
                current.RequireTerminal();
                var program = EwicProgram.Resolve(current.Programs, balance.Bin);
                program.Validate();
                var sale = session!.Current;
                var view = await Task.Run(() =>
                {
                    // The catalog version is read before and after reading items and categories;
                    // if they differ the read throws, so an estimate never mixes two catalog
                    // versions.
                    var first = store!.ReadEwicCatalogVersion(program.Id) ??
                        throw new InvalidOperationException("The catalog for this BIN is not installed.");
                    var items = store.FindEwicItems(program, session!.Current.Lines.Select(x => x.Barcode));
                    var categories = store.ReadEwicCategories(program);
                    var second = store.ReadEwicCatalogVersion(program.Id) ??
                        throw new InvalidOperationException("The catalog for this BIN is not installed.");
                    if (second != first)
                        throw new InvalidDataException("The APL catalog changed while reading. Query the benefits again.");
                    var estimate = EwicBenefits.Allocate(sale, items, balance.Benefits,
                        DateOnly.FromDateTime(DateTime.Today));
                    return new EwicBalanceView(program, second, balance, categories, estimate, terminal);
                });
                // The estimate is stored with the sale id and revision it was computed from, along
                // with the view.
                ewicEstimate = (sale.Header.SaleId, sale.Header.Revision, view);
                return view;
        }, forPayment);
        if (forPayment) await ShowTenderPanelAsync(dialog); else await ShowDialogAsync(dialog);
        return await dialog.Answer;
    }
    async Task ShowHoldTicket(SuspendedSale hold)
    {
        // Printing and kitchen send actions are offered only in commercial mode, and null is
        // passed otherwise.
        if (store is null) return;
        try
        {
            var ticket = await Task.Run(() => store.ReadHoldTicket(hold));
            await ShowDialogAsync(new HoldTicketPage(ticket,
                Commercial ? () => PrintHoldTicket(hold) : null,
                Commercial ? () => SendHeldKitchen(hold, manual: true) : null));
        }
        catch (Exception exception) when (exception is IOException || exception is InvalidOperationException ||
            exception is SaleConflictException)
        {
            await Message("Suspended sale ticket", UserFacingMessages.Text(exception.Message));
        }
    }
    async Task OutputHeldKitchen(SuspendedSale hold)
    {
        if (!Commercial || store is null) return;
        try
        {
            var ticket = await Task.Run(() => store.ReadHoldTicket(hold));
            // Automatic output does nothing when the ticket has no kitchen items; any failure
            // becomes a status line pointing to Suspend / Recall.
            if (!KitchenRoutes.HasItems(ticket.Sale)) return;
            Status(await SendHeldKitchen(hold, manual: false), false);
        }
        catch (Exception)
        {
            Status("Sale suspended · Check its kitchen ticket from Suspend / Recall", false);
        }
    }
    async Task<string> SendHeldKitchen(SuspendedSale hold, bool manual)
    {
        var disk = store ?? throw new InvalidOperationException("The preparation journal is unavailable.");
        var ticket = await Task.Run(() => disk.ReadHoldTicket(hold));
        // Automatic sends go to every route that has lines, each in its own try, so one failing
        // route is recorded and reported without stopping the others; results are joined with " ·
        // ".
        if (!manual)
        {
            var routeResults = new List<string>();
            foreach (var route in KitchenRoutes.All.Where(r => KitchenTicket.Lines(ticket.Sale, r).Count > 0))
            {
                try { routeResults.Add(KitchenRoutes.Caption(route) + ": " + await SendHeldKitchen(hold, false, route)); }
                catch (Exception exception)
                {
                    UiDiagnostics.Record("Kitchen route needs attention", null, null, exception);
                    routeResults.Add(KitchenRoutes.Caption(route) + " needs attention · Saved preparation preserved");
                }
            }
            return string.Join(" · ", routeResults);
        }
        // Manual sends go only to the route the cashier picks; no choice sends nothing.
        KitchenRoute? selected = await ChooseKitchenRoute(ticket.Sale);
        return selected is null ? "No kitchen copy sent."
            : await SendHeldKitchen(hold, true, selected.Value);
    }
    async Task<string> SendHeldKitchen(SuspendedSale hold, bool manual, KitchenRoute route)
    {
        // A suspended sale's kitchen ticket can be sent only from its own station.
        if (store is null || commercialGateway is null || hold.Station != stationNumber)
        {
            throw new InvalidOperationException(
                "Use this suspended sale's station to print its kitchen ticket.");
        }
        var disk = store;
        var ticket = await Task.Run(() => disk.ReadHoldTicket(hold));
        var prior = await Task.Run(() => disk.ReadHeldKitchenOutput(hold.Id, route));
        if (prior is not null)
        {
            // Earlier output for this route makes automatic sends stop with a status: Started
            // means a claim exists without a confirmed write. Manual reprints need confirmation
            // first.
            if (!manual) return prior.State == ReceiptOutputState.Started
                ? "Sale suspended · Check the kitchen printer before another copy"
                : "Sale suspended · Kitchen ticket already sent";
            if (!await ConfirmAboveActiveDialogAsync("Print another kitchen copy?",
                "This suspended sale may already have been sent to the kitchen. Check it before preparing the same items twice.",
                "Print another copy", "Cancel"))
            {
                return "No additional copy sent.";
            }
        }
        // One 20-second timeout covers both preparing the printer target and the write.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var target = await PrepareKitchenTarget(stationNumber, route, timeout.Token, false);
        var plan = HeldKitchen.Create(ticket, target.Device, route);
        // Only a first send claims the journal entry; false means the entry was already claimed,
        // and nothing is printed. Reprints skip the claim.
        if (prior is null && !await Task.Run(() => disk.TryBeginHeldKitchen(plan)))
            return "Kitchen ticket already claimed · Check the printer";
        // WaitAsync with the same token stops waiting when the timeout fires, even if the write
        // itself does not observe it.
        var acknowledgement = await Write().WaitAsync(timeout.Token);
        return KitchenPrinterRouting.SentNotice(target.Device, route) + " · "
            + RawReceiptDevice.Acknowledgement(target.Device, acknowledgement);

        async Task<uint> Write()
        {
            // A failed write leaves the claim Started, which the journal reads as unconfirmed,
            // since the printer may have printed part of it.
            uint written = await KitchenEthernetPrinter.SendAsync(target,
                "OblaRo Suspended " + hold.Reference, plan.Bytes, timeout.Token);
            // Confirmed only after the write returns without error; a reprint keeps the first
            // confirmation.
            if (prior is null) await Task.Run(() => disk.ConfirmHeldKitchen(plan, written));
            return written;
        }
    }
}
