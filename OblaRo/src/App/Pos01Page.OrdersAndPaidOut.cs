/*
 * Runs the ORDER button, named orders kept on this computer or through the commercial gateway,
 * saved kitchen tickets, paid-out expenses, and a background dispatcher for paid output. The entry
 * points share one `editing` flag. Each one refuses to start while it is set, sets it for its own
 * work, and clears it in `finally` before refocusing the code entry. That is why one method that
 * hands off to another clears `editing` first. After any change to the current sale,
 * `OrderChanged` resets the cashier's input state. The dispatcher's start, stop and restart share
 * `paidOutputStop`, `paidOutputWorker` and `paidOutputRestart` under the `paidOutputLifecycle`
 * lock.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Sync;
using OblaRo.Storage;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Lists the station's saved kitchen tickets for the named-order target, and lets the cashier
    /// send one again through `SendSavedOrderKitchen(id, true)`. It does nothing while another
    /// operation holds `editing`, or when the store or commercial gateway is missing.
    /// </summary>
    private async Task ShowSavedOrderTickets()
    {
        if (editing || loading || store is null || commercialGateway is null)
        {
            return;
        }
        editing = true;
        try
        {
            // The store read runs on a worker thread so the page stays responsive while the
            // history is loaded.
            var tickets = await Task.Run(() => store.ReadOriginalOrderTickets(stationNumber));
            // A custom ORDER guide may share the station history with
            // the hardware-button ORDER. Preserve the button's own order.
            tickets = tickets.Where(x => x.Saved.Origin.TargetId == commercialGateway.NamedOrderTargetId).ToArray();
            await ShowDialogAsync(new SavedOrderTicketsPage(
                tickets,
                id => SendSavedOrderKitchen(id, true)));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // I/O, invalid-operation and argument errors have their text passed through
            // `UserFacingMessages`. Every other exception gets the fixed message below, so raw
            // exception text is never shown.
            await Message("Saved order tickets", UserFacingMessages.Text(ex.Message));
        }
        catch (Exception)
        {
            await Message("Saved order tickets", "The saved preparation history could not be opened.");
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Decides what ORDER does. When custom payment is hidden it does nothing. With a commercial
    /// connection and a non-empty custom tender name, the button becomes a tender. Otherwise it
    /// opens the order list.
    /// </summary>
    private async Task ConfiguredOrderButton()
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null)
        {
            return;
        }
        if (posInstallation?.PaymentVisibility.HideCustom == true)
        {
            return;
        }
        // The name is trimmed before use. For example, " wic " becomes "wic", which matches "WIC"
        // in the case-insensitive test below. A name that is only spaces trims to empty and falls
        // through to `ShowOrders`.
        var tender = posInstallation?.CustomTender.Trim() ?? "";
        if (Commercial && tender.Length > 0)
        {
            // The typed buffer is cleared first so the tender flow does not read leftover digits
            // as an amount.
            buffer = "";
            UpdateInput();
            if (tender.Equals("WIC", StringComparison.OrdinalIgnoreCase))
            {
                await WicTender();
            }
            else
            {
                await CommercialTender(TenderKind.Custom);
            }
            return;
        }
        await ShowOrders(false);
    }

    /// <summary>
    /// Picks an order flow. Commercial mode goes to the original-order menu, unless `localOnly` is
    /// set. A sale that already carries a legacy order is saved back. Otherwise the local
    /// named-order list is used.
    /// </summary>
    private async Task ShowOrders(bool localOnly = false)
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null || !CanEditItems())
        {
            return;
        }
        if (Commercial && !localOnly)
        {
            await ShowOriginalOrderMenu();
            return;
        }
        if (session.Current.Header.LegacyOrder is not null)
        {
            await SaveOriginalOrder();
            return;
        }
        editing = true;
        try
        {
            // An exception from this rule check goes to the outer handlers, so no order dialog
            // opens and nothing is saved.
            NamedOrderRules.RequireSale(session.Current, false);
            // A sale already tied to a local order is saved under that order directly, with no
            // list shown.
            if (session.Current.Header.Order is not null)
            {
                var saved = await session.SaveOrderAsync();
                OrderChanged("Order " + saved.Order.Name + " saved · Ready for the next customer");
                return;
            }
            // Each pass reads the order list again. Viewing an order, cancelling the name dialog,
            // or declining a confirmation returns to a fresh list instead of closing the flow.
            while (true)
            {
                var available = await session.ListOrdersAsync();
                bool hasItems = session.Current.Lines.Count > 0;
                var page = new NamedOrdersPage(available, hasItems);
                await ShowDialogAsync(page);
                var request = await page.Answer;
                // A null answer means the list dialog was closed, so the loop ends and `finally`
                // clears `editing`.
                if (request is null)
                {
                    return;
                }
                try
                {
                    if (request.Action == OrderAction.New)
                    {
                        // The dialog gets the existing order names. A null answer means it was
                        // cancelled and control returns to the list.
                        var namePage = new OrderNamePage(available.Select(x => x.Order.Name));
                        await ShowDialogAsync(namePage);
                        string? name = await namePage.Answer;
                        if (name is null)
                        {
                            continue;
                        }
                        var saved = await session.SaveOrderAsync(name);
                        OrderChanged("Order " + saved.Order.Name + " saved on this computer");
                        return;
                    }
                    var chosen = request.Order;
                    // Every action except New needs a chosen order. Without one, the list is shown
                    // again.
                    if (chosen is null)
                    {
                        continue;
                    }
                    if (request.Action == OrderAction.View)
                    {
                        var snapshot = await session.ReadOrderAsync(chosen.Order);
                        await ShowDialogAsync(new OrderDetailsPage(snapshot));
                        continue;
                    }
                    if (request.Action == OrderAction.Recall)
                    {
                        // The confirmation appears only when the sale has items, because recalling
                        // merges into them. An empty sale recalls with no prompt.
                        if (hasItems && !await DisplayAlertAsync("Recover order", "Keep the current items and bring " + chosen.Order.Name + " into this sale?", "Recover order", "Cancel"))
                        {
                            continue;
                        }
                        await session.RecallOrderAsync(chosen.Order);
                        OrderChanged("Order " + chosen.Order.Name + " recovered · Original items and prices retained");
                        return;
                    }
                    // Any action other than New, View or Recall ends here. With items, the current
                    // lines are appended to the chosen order. With an empty sale, the order is
                    // opened.
                    if (hasItems)
                    {
                        if (!await DisplayAlertAsync("Add items to order", "Add the current items to " + chosen.Order.Name + " and save the order?", "Add items", "Cancel"))
                        {
                            continue;
                        }
                        await session.AppendToOrderAsync(chosen.Order);
                        OrderChanged("Items added to " + chosen.Order.Name + " · Order saved");
                        return;
                    }
                    await session.OpenOrderAsync(chosen.Order);
                    OrderChanged("Order " + chosen.Order.Name + " opened · Original prices restored");
                    return;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SaleConflictException)
                {
                    // Errors inside the loop are shown and the loop continues, so the cashier can
                    // try another order without starting again.
                    await Message("Orders", UserFacingMessages.Text(ex.Message));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or SaleConflictException)
        {
            // Errors from outside the loop, such as the rule check or the first list read, end the
            // flow after the message.
            await Message("Orders", UserFacingMessages.Text(ex.Message));
        }
        catch (Exception) { await Message("Orders", "The order could not be saved. Reopen OblaRo to recover the saved items before trying again."); }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Brings the screen back in line after the session's current sale is replaced. The selection
    /// moves to the last line, or to null for an empty sale. Age verification, the refund flag, the
    /// pending quantity, typed input, menu notes and the product filter are all cleared. Rows,
    /// totals and input are then rebuilt before the status text is shown.
    /// </summary>
    private void OrderChanged(string message)
    {
        selectedLine = session?.Current.Lines.LastOrDefault()?.Noline;
        verifiedAge = 0;
        refundNext = false;
        pendingQuantity = 0;
        buffer = "";
        menuNotes.Clear();
        productListOpen = false;
        productListState.SetFilter("");
        UpdateProductListVisibility();
        RebuildRows();
        UpdateTotals();
        UpdateInput();
        ScrollToSelected(false);
        Status(message);
    }

    /// <summary>
    /// Routes ORDER in commercial mode. An unfinished save in the station's journal, or a loaded
    /// legacy order, goes to `SaveOriginalOrder`, which retries it. A local order goes to the local
    /// flow. Anything else opens the original-order list.
    /// </summary>
    private async Task ShowOriginalOrderMenu()
    {
        if (session is null || store is null || commercialGateway is null || editing)
        {
            return;
        }
        // `editing` covers only the journal read and is cleared in `finally` before routing. Each
        // target method returns at once while `editing` is true.
        editing = true;
        bool resume;
        try
        {
            resume = await Task.Run(() =>
                store.ReadPendingOrderSave(stationNumber)) is not null;
        }
        catch (Exception)
        {
            // When the journal cannot be read, nothing is routed, so a half-finished save is never
            // skipped over.
            await Message("Orders", "The saved order operation could not be read. Reopen OblaRo to recover it.");
            return;
        }
        finally
        {
            editing = false;
        }
        if (resume || session.Current.Header.LegacyOrder is not null)
        {
            await SaveOriginalOrder();
            return;
        }
        if (session.Current.Header.Order is not null)
        {
            await ShowOrders(true);
            return;
        }
        // `addingItems` is true when at least one line has `Borrador` equal to 0.
        await ShowOriginalOrders(session.Current.Lines.Any(x => x.Borrador == 0), true);
    }

    /// <summary>
    /// With no `newName`, the current legacy order is saved again. With a name, a new order is
    /// created under the gateway's named-order target. On success the screen is reset and the
    /// kitchen output follows. On failure the local journal decides whether anything remains to
    /// review or discard.
    /// </summary>
    private async Task SaveOriginalOrder(string? newName = null)
    {
        if (editing || loading || pendingWrites != 0 || session is null || store is null ||
            commercialGateway is null)
        {
            return;
        }
        editing = true;
        try
        {
            SavedOriginalOrder saved;
            try
            {
                // The token cancels after 25 seconds. A cancellation exception is not one of the
                // listed types below, so it would get the generic "not confirmed" text.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                Status("Saving original order…");
                saved = newName is null
                    ? await session.SaveLegacyOrderAsync(commercialGateway, timeout.Token)
                    : await session.CreateLegacyOrderAsync(commercialGateway,
                        commercialGateway.RequireNamedOrderTargetId(), newName, timeout.Token);
                OrderChanged("Original order saved · Ready for the next customer");
                // Kitchen output runs after `OrderChanged`, so the screen is already cleared for
                // the next customer while tickets are sent.
                await OutputSavedOrderKitchen(saved);
                return;
            }
            catch (NamedOrderConnectionException ex)
            {
                // Keep the sale and its save journal. A connection loss
                // and an inconclusive gateway result are different states:
                // never present them as a definitely safe retry or discard.
                StatusError("Order connection unavailable · Current items retained");
                await Message("Order connection unavailable", UserFacingMessages.Text(ex.Message));
                return;
            }
            catch (Exception ex)
            {
                // Expected exception types show their own text. Any other failure is reported only
                // as unconfirmed, because the gateway result is unknown.
                string message = ex is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                    ? UserFacingMessages.Text(ex.Message)
                    : "The original order save has not been confirmed.";
                LegacyOrderSaveCommand? pending;
                try
                {
                    pending = await Task.Run(() =>
                        store.ReadPendingOrderSave(stationNumber));
                }
                catch (Exception)
                {
                    await Message("Original order", "The local save journal could not be read. Reopen OblaRo to recover the saved working copy.");
                    return;
                }
                // With no journal entry there is nothing to keep or discard, so only the message
                // is shown.
                if (pending is null) { await Message("Original order", message); return; }
                // Local abandonment is destructive; it still cannot undo
                // BackOffice changes. Keep it behind an explicit two-step
                // confirmation and two buttons whose labels match the scope
                // of the database work.
                if (await DisplayAlertAsync("Original order needs review",
                    message + "\n\nKeep this working copy to retry with ORDER, or discard its local edits and use the order saved in BackOffice.",
                    "Keep for review", "Discard local edits"))
                {
                    // "Keep for review" leaves the journal entry in place. The next ORDER finds it
                    // in `ShowOriginalOrderMenu` and retries through this method.
                    Status("Original order save needs confirmation · Use ORDER to retry the saved operation");
                    return;
                }
                // This second prompt names the order being released. Its accept button is the
                // discard, so declining keeps the journal entry.
                if (!await DisplayAlertAsync("Discard local edits?",
                    "Release the working copy of " + pending.Original.Name +
                    "? Nothing saved in BackOffice will be changed or undone. The submitted copy remains in this app's operation history.",
                    "Discard local edits", "Keep"))
                {
                    Status("Original order save needs confirmation · Use ORDER to retry the saved operation");
                    return;
                }
                // The failure is noted here and reported after the catch, so the message dialog is
                // not awaited inside the exception handler.
                int failed = 0;
                try
                {
                    // `OrderChanged` runs only if the abandon succeeds, so a failed release leaves
                    // the screen showing the working copy.
                    await session.AbandonLegacyOrderSaveAsync();
                    OrderChanged("Working copy released · Saved BackOffice data was preserved");
                }
                catch (Exception)
                {
                    failed = 1;
                }
                if (failed == 1)
                {
                    await Message("Original order", "The working copy could not be released. Reopen OblaRo to reload its saved state.");
                    return;
                }
            }
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Opens the gateway's list of original orders. Normally this needs an empty sale with no order
    /// attached. With `addingItems`, current lines are allowed and may be appended to a chosen
    /// order. The actual save happens after `finally` clears `editing`.
    /// </summary>
    private async Task ShowOriginalOrders(bool addingItems = false, bool orderMenu = false)
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null ||
            commercialGateway is null || !CanEditItems())
        {
            return;
        }
        // Example: with three lines and `addingItems` false, the first test is true and the
        // cashier is told to finish or suspend first. With `addingItems` true, only an attached
        // legacy or local order blocks.
        if ((!addingItems && session.Current.Lines.Count > 0) ||
            session.Current.Header.LegacyOrder is not null ||
            session.Current.Header.Order is not null)
        {
            await Message("Saved orders", "Finish or suspend the current items before opening an original order.");
            return;
        }
        bool saveAddedItems = false;
        string? newName = null;
        editing = true;
        try
        {
            IReadOnlyList<LegacyNamedOrderSummary> orders;
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                orders = await commercialGateway.ReadNamedOrdersAsync(timeout.Token);
            }
            // Each single-order read gets its own 15-second token, so a slow earlier read does not
            // shorten a later one.
            async Task<LegacyNamedOrder> ReadOrder(string name)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                return await commercialGateway.ReadNamedOrderAsync(name, timeout.Token);
            }
            // The print callback reads the order again by name and compares its `Origin`. If the
            // order changed since the list was read, it throws `SaleConflictException` instead of
            // printing stale items.
            var page = new LegacyNamedOrdersPage(orders, ReadOrder, addingItems,
                async order => (await ReadOrder(order.Origin.Name)).Origin != order.Origin
                    ? throw new SaleConflictException("This order changed. Reopen Orders before printing its current items.")
                    : await PrintRegisterText(commercialGateway.TargetId,
                        "Order " + order.Origin.Number, order.Format()),
                orderMenu && addingItems);
            await ShowDialogAsync(page);
            var chosen = await page.Answer;
            if (page.CreateNewRequested)
            {
                var namePage = new OrderNamePage(orders.Select(x => x.Name));
                await ShowDialogAsync(namePage);
                newName = await namePage.Answer;
            }
            else if (chosen is not null && addingItems)
            {
                if (!await DisplayAlertAsync("Add items to order",
                    "Add the current items to " + chosen.Origin.Name +
                    " and save the combined order?", "Add items", "Cancel")) { return; }
                // The combined order is checked with a throwaway save command. A validation
                // exception stops the flow before `session.AppendLegacyOrderAsync` runs.
                var combined = LegacyNamedOrders.Append(session.Current, chosen);
                commercialGateway.ValidateNamedOrderSave(new LegacyOrderSaveCommand(
                    Guid.NewGuid(), combined, DateTimeOffset.UtcNow));
                await session.AppendLegacyOrderAsync(chosen);
                // The save is only flagged here. `SaveOriginalOrder` would return at once while
                // `editing` is still true.
                saveAddedItems = true;
                OrderChanged("Saving additional items to " + chosen.Origin.Name + "…");
            }
            else if (chosen is not null)
            {
                await session.LoadLegacyOrderAsync(chosen);
                OrderChanged("Order " + chosen.Origin.Name + " opened · Original quantities and amounts restored");
            }
        }
        catch (NamedOrderConnectionException ex)
        {
            await Message("Order connection unavailable",
                UserFacingMessages.Text(ex.Message));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or SaleConflictException)
        {
            await Message("Saved orders", UserFacingMessages.Text(ex.Message));
        }
        catch (Exception)
        {
            await Message("Saved orders", "The original order could not be loaded. Its saved data was preserved.");
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        // Runs after `finally`, once `editing` is false. A new name and added items come from
        // separate branches, so at most one save starts.
        if (newName is not null) { await SaveOriginalOrder(newName); }
        else if (saveAddedItems) { await SaveOriginalOrder(); }
    }

    /// <summary>
    /// Records an expense taken from the register. A journal entry left unresolved on the station
    /// is resumed first. Only when none exists is a new request built from a vendor, a department
    /// and an amount. Every write goes to local storage before the gateway.
    /// </summary>
    private async Task ShowPaidOut()
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 ||
            store is null || session is null)
        {
            return;
        }
        // Paid Out belongs to the commercial register, not to a local
        // stand-alone kiosk session. Fail before the manager code overlay.
        if (!Commercial)
        {
            Status("Configure the sales connection before recording a paid out.");
            return;
        }
        // Authorization comes after the commercial check, so a kiosk without a sales connection
        // never shows the manager code overlay.
        if (!await Authorize(PosOperation.PaidOut))
        {
            return;
        }
        editing = true;
        try
        {
            var disk = store;
            var gateway = commercialGateway;
            var unresolved = await Task.Run(() => disk.ReadPaidOuts(true));
            // At most one unresolved paid out is expected. `SingleOrDefault` throws when there are
            // two, and the general handler below shows that error.
            var pending = unresolved.SingleOrDefault();
            bool saved = pending is not null;
            // A saved entry can only be checked by the cashier who created it. The id is padded to
            // three digits, so cashier 7 is shown as "007".
            if (pending is not null && pending.Request.Cashier != cashier.Id)
            {
                await Message("Saved paid out", $"Sign in as cashier {pending.Request.Cashier:000} to check this saved payment.");
                return;
            }
            if (!gateway.Online)
            {
                Status("Use the online connection before recording or confirming paid outs.");
                return;
            }
            // This must succeed first, because `commercialRegister` is dereferenced when the
            // request is built.
            if (!await EnsureCommercialRegisterAsync(false))
            {
                return;
            }
            if (pending is null)
            {
                // A new paid out needs the current sale to be in status "Open". A saved entry can
                // still be resumed without it.
                if (session.Current.Header.Status != "Open")
                {
                    Status("Finish the current payment before recording a paid out.");
                    return;
                }
                var vendor = await ChooseParty(true);
                if (vendor is null)
                {
                    return;
                }
                var department = await ChooseParty(false);
                if (department is null)
                {
                    return;
                }
                // Amounts are capped at 99999.99. A cancelled or non-positive entry, such as 0,
                // ends the flow with nothing stored.
                var amountPage = new NumericEntryDialog(vendor.Name + " · " + department.Name, 0,
                    PosNumericMode.DecimalQuantity, false, 0, "Paid Out", false, 99999.99m, null, false);
                await ShowDialogAsync(amountPage);
                decimal? amount = await amountPage.Answer;
                if (amount is null || amount.Value <= 0)
                {
                    return;
                }
                var request = new PaidOutRequest(
                    Guid.NewGuid(), gateway.TargetId, commercialRegister!.Number.RegisterId,
                    stationNumber, cashier.Id, vendor, department, amount.Value,
                    EmployeeClockRules.LocalSecond(DateTime.Now));
                int? initialId = null;
                // A new record has no database id yet. `saved` is still false, so the page treats
                // it as not yet on disk.
                pending = new PaidOutRecord(request, initialId, false, false);
            }
            // The page gets two callbacks. Publish stores the request, then sends it with a
            // 25-second limit. Cancel withdraws an unposted operation by id with a 20-second
            // limit. Both use the `disk` and `gateway` captured above.
            var page = new PaidOutPage(
                pending,
                saved,
                async request =>
                {
                    // Persist before touching the network so a connection
                    // failure cannot lose a register-time expense.
                    await Task.Run(() => disk.RecordPaidOut(request));
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                    return await Task.Run(() => PaidOutRules.PublishAsync(
                        disk, gateway, request.OperationId, timeout.Token));
                },
                async id =>
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    return await Task.Run(() => PaidOutRules.CancelUnpostedAsync(
                        disk, gateway, id, timeout.Token));
                });
            await ShowDialogAsync(page);
            var record = await page.Answer;
            if (record is null)
            {
                // Closing the page leaves the stored operation in the journal, so the next Paid
                // Out resumes it.
                Status("Paid Out closed · Any unconfirmed operation remains saved for review");
                return;
            }
            if (record.Completed)
            {
                Status("Paid out saved · Receipt " + record.DatabaseId);
                // A print failure only changes the status line. The receipt below is still shown
                // and a copy can be printed later.
                try
                {
                    await PrintCashMovementOnce("Paid Out " + record.DatabaseId,
                        PaidOutRules.Format(record), () =>
                            disk.ClaimPaidOutOutput(record.Request.OperationId));
                }
                catch (Exception)
                {
                    StatusError("Paid out recorded · Check printer and drawer before using Paid-out receipts for a copy");
                }
            }
            await ShowPaidOutReceipt(record);
        }
        catch (Exception ex)
        {
            await Message("Paid Out", UserFacingMessages.Text(ex.Message));
        }
        finally
        {
            // Pending operations are refreshed on every exit, including the early returns above.
            await RefreshPendingStationOperations();
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Searches the gateway's vendors, or its departments when `vendor` is false. Each result is
    /// listed by name with "#" and its id. Returns null when the dialog is closed, and callers
    /// treat that as a cancel.
    /// </summary>
    private async Task<PaidOutParty?> ChooseParty(bool vendor)
    {
        var page = new PosLookupDialog<PaidOutParty>(
            vendor ? "Choose vendor" : "Choose department", "Name starts with…",
            async (query, cancellation) => (await commercialGateway!.FindPaidOutPartiesAsync(
                vendor, query, cancellation)).Select(
                    x => new LookupItem<PaidOutParty>(x, x.Name, "#" + x.Id)).ToArray(),
            "Enter a name and press Search.", "Choose", "green", 64, true, false);
        await ShowDialogAsync(page);
        return await page.Answer;
    }

    /// <summary>
    /// Lists up to 100 completed paid outs for this station and gateway target, then shows the one
    /// the cashier picks.
    /// </summary>
    private async Task ShowPaidOutReceipts()
    {
        if (editing || loading || pendingWrites != 0 || !Commercial || store is null)
        {
            return;
        }
        if (!await Authorize(PosOperation.PaidOut))
        {
            return;
        }
        editing = true;
        try
        {
            var all = await Task.Run(() => store.ReadPaidOuts(false));
            var records = all.Where(x => x.Completed && x.Request.TargetId == commercialGateway!.TargetId &&
                x.Request.Station == stationNumber).Take(100).ToArray();
            if (records.Length == 0)
            {
                Status("No confirmed paid-out receipts on this station.");
                return;
            }
            // Each caption shows the receipt number, vendor name, amount to two decimals, and
            // month/day with 24-hour time.
            var captions = records.Select(x =>
                $"#{x.DatabaseId} · {x.Request.Vendor.Name} · ${x.Request.Amount:0.00} · {x.Request.At:MM/dd HH:mm}")
                .ToArray();
            var choice = await DisplayActionSheetAsync(
                "Paid-out receipts", "Close", null, captions);
            // The action sheet returns the chosen caption text, and `IndexOf` maps it back to its
            // record. "Close" or a dismissed sheet gives -1, so nothing opens.
            int index = Array.IndexOf(captions, choice);
            if (index >= 0)
            {
                await ShowPaidOutReceipt(records[index]);
            }
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Print copy is offered only for completed records. Unconfirmed ones can be viewed but not
    /// reprinted.
    /// </summary>
    private Task ShowPaidOutReceipt(PaidOutRecord record)
    {
        string text = PaidOutRules.Format(record);
        return ShowDialogAsync(new PosTextReportPage(
            "Paid-out receipt", text,
            record.Completed ? () => PrintRegisterText(commercialGateway!.TargetId, "Paid Out", text) : null,
            "Print copy", false, null, null, "Close"));
    }

    /// <summary>
    /// Any exception from attaching the sale store goes to the diagnostics log instead of the
    /// caller.
    /// </summary>
    private async Task AttachPaidSaleStoreInBackground(string path)
    {
        try
        {
            // Do not block startup or pending-output refresh on attaching
            // the sale store.
            await Task.Run(() => SyncProcessManager.AttachSaleStoreAsync(path));
        }
        catch (Exception ex)
        {
            OblaRo.Core.PaidSaleDiagnostics.Record(
                "Kiosk.SyncSaleStoreAttach", Guid.Empty, "", "Pending", ex);
        }
    }

    // This dispatcher belongs to the commercial kiosk session, not to the
    // cashier's currently selected order.
    private void StartPaidOutputDispatcher()
    {
        // The store, target and token source are captured under the lock, so the worker keeps
        // working on the values it started with even if the page's fields change later.
        CancellationTokenSource stop;
        SqliteSaleStore disk;
        string target;
        lock (paidOutputLifecycle)
        {
            if (!active || !Commercial || store is null)
            {
                return;
            }
            // If a worker is still running and its stop has already been requested, a restart is
            // queued for when it finishes. Otherwise the running worker is only woken.
            if (!paidOutputWorker.IsCompleted)
            {
                paidOutputRestart = paidOutputStop?.IsCancellationRequested == true;
                WakePaidOutput();
                return;
            }
            disk = store;
            target = commercialGateway!.TargetId;
            stop = new CancellationTokenSource();
            paidOutputStop = stop;
            paidOutputRestart = false;
            // A stopped run's `finally` sets `paidOutputWorker` to a completed task, which lets
            // the check above start a new one.
            paidOutputWorker = Task.Run(() => RunPaidOutputDispatcher(disk, target, stop));
        }
    }

    /// <summary>
    /// Wakes the paid-output and applied E-WIC loops. `SemaphoreFullException` means the semaphore
    /// is already at its maximum count, so this wake is not needed and is ignored.
    /// </summary>
    private void WakePaidOutput()
    {
        try
        {
            paidOutputWake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        // Applied-E-WIC recovery has its own wake signal.
        try
        {
            appliedEwicWake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Clears any queued restart before cancelling, so a run that is stopping does not start itself
    /// again.
    /// </summary>
    private void StopPaidOutputDispatcher()
    {
        lock (paidOutputLifecycle)
        {
            paidOutputRestart = false;
            paidOutputStop?.Cancel();
            WakePaidOutput();
        }
    }

    /// <summary>
    /// Runs the paid-output, applied E-WIC and kitchen display loops together until one fails or
    /// the token is cancelled. Cancellation caused by this run's own token is expected and
    /// swallowed.
    /// </summary>
    private async Task RunPaidOutputDispatcher(SqliteSaleStore disk, string target,
        CancellationTokenSource stop)
    {
        var token = stop.Token;
        try
        {
            await Task.WhenAll(
                RunPaidOutputLoop(disk, target, token),
                RunAppliedEwicLoop(disk, target, token),
                RunKitchenDisplayLoopAsync(disk, token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            bool restart;
            lock (paidOutputLifecycle)
            {
                // The shared fields are cleared only if they still hold this run's token source,
                // so an older run cannot clear a newer run's state.
                if (ReferenceEquals(paidOutputStop, stop))
                {
                    paidOutputStop = null;
                    paidOutputWorker = Task.CompletedTask;
                }
                // A restart happens only when one was queued and the page is still active.
                // Example: a stop followed by a start before this run ends sets the flag, and the
                // run then starts again.
                restart = paidOutputRestart && active;
                paidOutputRestart = false;
            }
            stop.Dispose();
            if (restart)
            {
                // This call comes after the fields are reset and `stop` is disposed, so
                // `StartPaidOutputDispatcher` sees a completed worker and creates a new token
                // source.
                StartPaidOutputDispatcher();
            }
        }
    }
}
