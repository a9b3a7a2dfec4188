/*
 * Runs the register page's sale actions: finishing or unwinding checkout, practice tenders,
 * refund-next and return modes, item and sale discounts, coupons, tax removal, description edits,
 * the journal and ticket screens, suspend and recall, and the department menu. The handlers share
 * page state (`editing`, `loading`, `pendingWrites`, `session`, `lines`, `selectedLine`). Most
 * return at once while another action is busy. They set `editing` while a dialog is open and clear
 * it and refocus the code entry in `finally`. Each dialog is shown and then its `Answer` is
 * awaited, and a null answer means the user backed out. Sale changes go through `Write` with a
 * cart delegate or straight through `session`.
 */
using Microsoft.Maui.Controls.Shapes;
using System.Data.Common;
using Microsoft.Maui;
using System.IO.Compression;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Color = Microsoft.Maui.Graphics.Color;
using MauiApplication = Microsoft.Maui.Controls.Application;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Pending card voids, pending eWIC payments and pending card captures are checked in that
    /// order and resumed before the busy guard below, so an interrupted payment can be picked up
    /// even while `editing`, `loading` or queued writes would otherwise block checkout.
    /// </summary>
    private async Task ResolveCheckout()
    {
        if (session is not null &&
            JalreraPaymentVoids.Pending(session.Current) is not null)
        {
            await ResumeJalreraVoidAsync();
            return;
        }
        if (session is not null &&
            EwicPayments.Pending(session.Current) is not null)
        {
            await EwicTender();
            return;
        }
        if (session is not null &&
            JalreraPayments.Pending(session.Current) is JalreraPaymentOperation pendingCapture)
        {
            await JalreraTender(pendingCapture.Kind);
            return;
        }
        if (session is null || editing || loading || pendingWrites != 0) return;
        // Captured before the try so that recovery reports against the sale being completed, even
        // if the session's current sale changes during the awaited steps.
        var completionSaleId = session.Current.Header.SaleId;
        editing = true;
        try
        {
            // Statuses other than the three handled here fall through with no action apart from
            // refreshing the totals.
            switch (session.Current.Header.Status)
            {
                case "CashSettled":
                case "TenderSettled":
                    // On a store register the receipt must be sent first. If sending reports
                    // failure, the method returns before the sale is shown as completed, and
                    // `finally` still clears `editing`.
                    if (Commercial && !await SendCommercialReceipt()) return;
                    await ShowCompletedSale();
                    break;
                case "Tendering":
                    var payments = session.Current.Header.Tenders.Active;
                    // Captions are numbered from 1 in the order of the active tenders. The number
                    // keeps two payments with the same description and amount distinct, so the
                    // chosen caption maps back to exactly one entry in `payments`.
                    var captions = payments.Select((p, i) =>
                        $"{i + 1}. {p.Description}   ${N(p.Amount)}").ToArray();
                    var view = await DisplayActionSheetAsync(
                        "Entered payments", "Keep payments", null, captions);
                    // The index is -1 when the sheet is dismissed or "Keep payments" is chosen,
                    // and then nothing is cancelled.
                    var index = Array.IndexOf(captions, view);
                    if (index >= 0 && await DisplayAlertAsync(
                        "Cancel this payment?", captions[index], "Cancel payment", "Keep payment"))
                        await CancelSelectedPaymentAsync(payments[index]);
                    break;
                case "CashTendering":
                    // Only the cash entry is dropped; the items stay on the sale so the tender can
                    // be entered again.
                    await session.CancelCashEntryAsync();
                    Status("Cash entry cancelled · Items preserved · Enter the tender again when ready");
                    break;
            }
            UpdateTotals();
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or SaleConflictException)
        {
            // A paid sale may still be completed by `RecoverPaidCompletion`. When it reports
            // success the error alert is skipped.
            if (await RecoverPaidCompletion(completionSaleId, exception, "ResolvePaidCheckout")) return;
            await DisplayAlertAsync("Unable to continue",
                "The saved sale was preserved. " + UserFacingMessages.Text(exception.Message), "OK");
        }
        catch (Exception exception)
        {
            // Any other failure gets the same recovery attempt and then a generic storage message
            // instead of the exception text.
            if (await RecoverPaidCompletion(completionSaleId, exception, "ResolvePaidCheckout")) return;
            await DisplayAlertAsync("Unable to save",
                "The sale and cash entry were preserved. Check access to the local Data folder.", "OK");
        }
        finally { editing = false; FocusCode(); }
    }

    /// <summary>
    /// A cash prompt is shown the same way as any other tender panel.
    /// </summary>
    private Task ShowCashPanelAsync(PaymentEntryDialog prompt) => ShowTenderPanelAsync(prompt);

    /// <summary>
    /// Hides the ordinary tools header while the tender panel is up and puts the previous
    /// `cashPanelPresented` value back afterwards.
    /// </summary>
    private async Task ShowTenderPanelAsync(PosModalView prompt)
    {
        // The prior value is restored rather than false, so a panel opened while another tender
        // panel was already marked as presented leaves that state intact.
        var wasPresented = cashPanelPresented;
        var restored = false;
        try
        {
            cashPanelPresented = true;
            UpdateCashHeaderVisibility();
            if (Kiosk)
            {
                // Docked over the kiosk's screen: the placement hides the panel until its anchor has a size, so the
                // panel cannot be its own anchor.
                await ShowDockedDialogAsync(prompt, () => root, null);
            }
            else
            {
                // The main-panel path restores the header through its close callback. `restored`
                // then stops `finally` from restoring it a second time.
                await ShowMainPanelAsync(prompt, () => normalRight!, () =>
                {
                    cashPanelPresented = wasPresented;
                    UpdateCashHeaderVisibility();
                    restored = true;
                });
            }
        }
        finally
        {
            // Covers the kiosk path, which never sets `restored`, and any exception thrown before
            // the callback ran.
            if (!restored )
            {
                cashPanelPresented = wasPresented;
                UpdateCashHeaderVisibility();
            }
        }
    }

    /// <summary>
    /// With no tools header the method does nothing. Without a session the sale id is `Guid.Empty`,
    /// and without a commercial receipt the invoice is empty.
    /// </summary>
    private void UpdateCashHeaderVisibility()
    {
        if (ordinaryToolsHeader is not { } toolbar) return;
        var saleId = session?.Current.Header.SaleId ?? Guid.Empty;
        var invoice = commercialReceipt?.Invoice ?? "";
        // A failing header update is reported against the sale rather than thrown, so one broken
        // component does not stop the other.
        void Guard(Action update, string component)
        {
            try { update(); }
            catch (Exception exception)
            {
                PaidSaleDiagnostics.Report("Kiosk.CashHeader." + component, saleId, invoice, "Review", exception);
            }
        }
        // Either flag hides the header, so closing one panel does not show it again while the
        // other is still open.
        Guard(() => toolbar.Opacity = cashPanelPresented || modifierPanelPresented ? 0 : 1, "Opacity");
        Guard(() => toolbar.InputTransparent = cashPanelPresented || modifierPanelPresented, "InputTransparent");
    }

    /// <summary>
    /// A modifier panel also hides and disables the product list's own toolbar when that list
    /// exists.
    /// </summary>
    private void UpdateModifierHeaderVisibility()
    {
        UpdateCashHeaderVisibility();
        if (productListPanel is not null)
        {
            productListPanel.Toolbar.Opacity = modifierPanelPresented ? 0 : 1;
            productListPanel.Toolbar.InputTransparent = modifierPanelPresented;
        }
    }

    private async Task PracticeCash(decimal? amount, bool exact = false,
        bool cashPanel = false)
    {
        await ChargePractice(amount, exact, cashPanel);
    }

    /// <summary>
    /// Opens a practice payment prompt for the given tender kind. On a store register the
    /// commercial tender flow is used instead.
    /// </summary>
    private async Task PracticeTender(TenderKind kind, decimal? amount,
        bool exact = false, bool cashPanel = false)
    {
        // A store register takes the tender through its invoice and the commercial cart.
        if (Commercial)
        {
            await CommercialTender(kind, amount, exact, null, cashPanel);
            return;
        }
        try
        {
            decimal value;
            // For an exact tender the prompt starts on the unpaid total. A transaction type of -1
            // uses its absolute value (-12.50 becomes 12.50); any other type clamps a negative
            // balance to 0 (-3 becomes 0).
            if (exact)
            {
                // With no session the throw goes to the catch below and is shown as a message.
                var current = session?.Current ?? throw new InvalidOperationException("Start a sale before paying.");
                var due = Pos01Calculator.UnpaidTotals(lines).Total;
                value = current.Header.TransactionType == -1
                    ? Math.Abs(due)
                    : Math.Max(due, 0);
            }
            else
            {
                // Without an amount the dialog opens on the unpaid total with the typed digits.
                value = amount ?? Pos01Calculator.UnpaidTotals(lines).Total;
            }
            var title = kind == TenderKind.Cash ? "Cash"
                : kind == TenderKind.Credit ? "Credit / Debit" : "Check";
            var prompt = new PaymentEntryDialog(kind, value, amount is null && !exact ? buffer : null, practice: true, caption: title, cashPanel: cashPanel);
            // The panel path does not set `editing` here. The dialog path sets it, and `finally`
            // clears it for both.
            if (cashPanel)
            {
                await ShowTenderPanelAsync(prompt);
            }
            else
            {
                editing = true;
                await ShowDialogAsync(prompt);
            }
            // A null answer means the prompt was cancelled, and nothing is written.
            var request = await prompt.Answer;
            if (request is null) return;
            // Each acceptance gets a new Guid. Cash goes through its own cart call, and credit and
            // check go through the general tender call.
            await Write(cart => kind == TenderKind.Cash
                ? cart.AcceptCashAsync(Guid.NewGuid(), request.Value)
                : cart.AcceptTenderAsync(Guid.NewGuid(), kind, request.Value), false);
        }
        catch (Exception exception)
        {
            // Every failure, including a missing session, is reported as a message instead of
            // being thrown out of the button handler.
            await Message("Unable to apply payment", UserFacingMessages.Text(exception.Message));
        }
        finally { editing = false; FocusCode(); }
    }

    /// <summary>
    /// Shows a plain alert and blocks other actions while it is open. It restores the caller's
    /// previous `editing` value rather than clearing it, so a caller that already holds `editing`
    /// keeps it.
    /// </summary>
    private async Task Message(string title, string text)
    {
        var previous = editing;
        editing = true;
        try
        {
            await DisplayAlertAsync(title, text, "OK");
        }
        finally
        {
            editing = previous;
            FocusCode();
        }
    }

    /// <summary>
    /// Refund-next is only offered in a transaction of type 1 that is not an eWIC sale.
    /// Authorization is asked only when switching it on; switching it off needs none.
    /// </summary>
    private async Task ToggleRefund()
    {
        if (editing || !CanEditItems()) return;
        if (session?.Current.Header.TransactionType != 1 ||
            session.Current.Header.EwicSale != 0)
        {
            Status("Refund next item is available in an ordinary sale.");
            return;
        }
        if (!refundNext && !await Authorize(PosOperation.DiscountSale)) return;
        // The flag covers only the next item added, as the status text states.
        refundNext = !refundNext;
        UpdateTotals();
        Status(refundNext
            ? "Scan the item to refund · The next item only"
            : "Sale mode · Next item will be added normally");
        FocusCode();
    }

    /// <summary>
    /// Switches between sale and return mode on an empty sale. When an invoice is passed, as from
    /// the tickets screen, return mode is turned on and that receipt is opened directly.
    /// </summary>
    private async Task ToggleReturn(string? invoice = null)
    {
        if (editing || loading || pendingWrites != 0 || session is null || !CanEditItems()) return;
        if (lines.Count != 0 || session.Current.Header.EwicSale != 0)
        {
            Status("Start an empty sale before changing Sale / Return mode.");
            return;
        }
        if (!await Authorize(PosOperation.RefundItem)) return;
        // With no invoice this is a toggle: a sale already in type 2 (return) is switched back,
        // and any other type is switched to return. With an invoice it always enables.
        var enabled = invoice is not null || session.Current.Header.TransactionType != 2;
        ReturnMethod? method = invoice is null ? null : ReturnMethod.Invoice;
        // The method picker is shown only when enabling without an invoice. Cancelling it leaves
        // the mode unchanged.
        if (enabled && invoice is null)
        {
            editing = true;
            try
            {
                var picker = new ReturnMethodDialog();
                await ShowDialogAsync(picker);
                method = await picker.Answer;
            }
            finally { editing = false; }
            if (method is null)
            {
                FocusCode();
                return;
            }
        }
        // After the mode write, refund-next, the pending quantity and the typed buffer are reset
        // so no sale-mode input carries into the new mode.
        await Write(cart => cart.SetReturnModeAsync(enabled));
        refundNext = false;
        pendingQuantity = 0;
        buffer = "";
        UpdateInput();
        UpdateTotals();
        // Stops when return mode was turned off or the write did not leave the sale in type 2.
        if (!enabled || session.Current.Header.TransactionType != 2) return;
        Status("Return mode · Scan items to return");
        if (method != ReturnMethod.Invoice) return;
        // Receipt lookup needs a catalog that can read returns. Otherwise return mode stays on for
        // scanned returns and only the lookup is refused.
        if (catalog is not IPosReturnCatalog receipts)
        {
            await Message("Receipt lookup unavailable",
                "The sales database connection is required to read receipts.");
            return;
        }
        editing = true;
        try
        {
            if (store is null) throw new InvalidOperationException("The local return history is unavailable.");
            // The session and sale id are captured so the callback can detect that the page moved
            // on to another sale while products were loading.
            var returnSession = session;
            var saleId = returnSession.Current.Header.SaleId;
            var page = new ReceiptReturnPage(receipts, store, stationNumber,
                async (selection, cancellation) =>
                {
                    // Every selected receipt line must still exist in the catalog. One missing
                    // product fails the whole selection, naming that item.
                    var products = await receipts.FindReturnProductsAsync(
                        selection.Lines.Select(x => x.ProductId).ToArray(), cancellation);
                    var loaded = new List<(ReceiptSaleLine Line, PosProduct Product)>();
                    foreach (var line in selection.Lines)
                    {
                        if (!products.TryGetValue(line.ProductId, out var product))
                            throw new InvalidOperationException(line.Description +
                                " is no longer in the product catalog. Deselect it or try again after restoring the item.");
                        loaded.Add((line, product));
                    }
                    // Cancellation and the sale-change check both run before anything is added, so
                    // receipt lines never land in a different sale or on an inactive page.
                    cancellation.ThrowIfCancellationRequested();
                    if (!active || session != returnSession ||
                        returnSession.Current.Header.SaleId != saleId)
                        throw new SaleConflictException(
                            "The sale changed while the receipt was loading. Cancel and reopen Return Items.");
                    await returnSession.AddReceiptReturnAsync(selection.Reference,
                        loaded, selection.Source);
                }, invoice);
            await ShowDialogAsync(page);
            var selected = await page.Answer;
            // Closing the receipt page without a selection switches return mode back off through
            // the session directly.
            if (selected is null)
            {
                await session.SetReturnModeAsync(false);
                UpdateTotals();
                return;
            }
            // Selects the last line, which is the newest one loaded, and scrolls to it.
            selectedLine = lines.LastOrDefault()?.Noline;
            RebuildRows();
            UpdateTotals();
            ScrollToSelected(false);
            Status("Return items loaded from receipt " + selected.Reference);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or ArgumentException or SaleConflictException)
        {
            await DisplayAlertAsync("Unable to load return",
                UserFacingMessages.Text(exception.Message), "OK");
        }
        catch (OperationCanceledException)
        {
            await DisplayAlertAsync("Unable to load return",
                "The catalog lookup timed out. The return was not added; try again.", "OK");
        }
        finally
        {
            editing = false;
            FocusCode();
        }
    }

    /// <summary>
    /// Needs a selected line whose `Borrador` and `Deal` are both 0. Authorization depends on
    /// whether the whole sale or one item is discounted.
    /// </summary>
    private async Task Discount(bool wholeSale)
    {
        if (editing || !CanEditItems()) return;
        var item = lines.FirstOrDefault(x => x.Noline == selectedLine &&
            x.Borrador == 0 && x.Deal == 0);
        if (item is null)
        {
            SelectHint();
            return;
        }
        if (!await Authorize(wholeSale ? PosOperation.DiscountSale : PosOperation.DiscountItem))
            return;
        int? chosen;
        editing = true;
        try
        {
            // The entry starts on the item's current percentage and accepts up to 99999.99.
            var input = new NumericEntryDialog(wholeSale ? "All active items" : item.Descrip,
                item.Discountp, PosNumericMode.Percentage, false, 0,
                wholeSale ? "Discount Sale" : "Discount Item",
                maximum: 99999.99m);
            await ShowDialogAsync(input);
            var answer = await input.Answer;
            if (answer is null) return;
            // The cast truncates the entered value, so 12.7 becomes a 12 percent discount.
            chosen = (int)answer.Value;
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        // The write runs after `finally` has cleared `editing`, so it happens only once the dialog
        // is closed.
        if (chosen is int discount)
        {
            await Write(cart => cart.DiscountAsync(item.LineId, discount, wholeSale));
        }
    }

    private async Task Coupon()
    {
        // Coupons are refused on eWIC sales and on items with a non-zero `Aplcant` or `Aplvalue`,
        // before any authorization is asked.
        if (editing || pendingWrites != 0 || !CanEditItems()) return;
        var item = lines.FirstOrDefault(x => x.Noline == selectedLine && x.Borrador == 0);
        if (item is null)
        {
            SelectHint();
            return;
        }
        if (session?.Current.Header.EwicSale != 0 ||
            item.Aplcant != 0 || item.Aplvalue != 0)
        {
            Status("Coupon changes require the completed eWIC workflow for allocated items.");
            return;
        }
        if (!await Authorize(PosOperation.Coupon)) return;
        decimal? amount;
        editing = true;
        try
        {
            // The entry starts on the size of the current coupon whatever its sign, and is capped
            // at 99.99.
            var signed = new NumericEntryDialog(item.Descrip, Math.Abs(item.Coupon),
                PosNumericMode.Price, false, 0, "Coupon Off", maximum: 99.99m);
            await ShowDialogAsync(signed);
            amount = await signed.Answer;
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        if (amount is decimal value)
        {
            await Write(cart => cart.CouponAsync(item.LineId, value));
        }
    }

    /// <summary>
    /// Needs at least one line with `Borrador` 0; otherwise there is nothing to untax and the
    /// action does nothing.
    /// </summary>
    private async Task RemoveSaleTax()
    {
        if (editing || pendingWrites != 0 || !CanEditItems() ||
            !lines.Any(x => x.Borrador == 0)) return;
        if (!await Authorize(PosOperation.RemoveSaleTax)) return;
        await Write(cart => cart.RemoveSaleTaxAsync());
    }

    /// <summary>
    /// Renames the selected line after authorization. A cancelled entry returns null and nothing is
    /// written.
    /// </summary>
    private async Task ChangeDescription()
    {
        if (editing || pendingWrites != 0 || !CanEditItems()) return;
        var item = lines.FirstOrDefault(x => x.Noline == selectedLine && x.Borrador == 0);
        if (item is null)
        {
            SelectHint();
            return;
        }
        if (!await Authorize(PosOperation.Description)) return;
        string? value;
        editing = true;
        try
        {
            var entry = new DescriptionEntryDialog(item.Descrip);
            await ShowDialogAsync(entry);
            value = await entry.Answer;
        }
        finally { editing = false; FocusCode(); }
        if (value is not null)
        {
            await Write(cart => cart.ChangeDescriptionAsync(item.LineId, value));
        }
    }

    /// <summary>
    /// Reprint on a store register opens the tickets screen, which can hand back an invoice to
    /// return. The report and ordinary reprint open the local journal.
    /// </summary>
    private async Task ShowJournal(bool report)
    {
        if (editing || loading || pendingWrites != 0 || store is null) return;
        if (!await Authorize(report ? PosOperation.RegisterReport : PosOperation.ReprintTicket))
            return;
        editing = true;
        string? returnInvoice = null;
        try
        {
            if (Commercial && !report)
            {
                var tickets = new PosTicketsPage(store, stationNumber, commercialGateway.TargetId,
                    PrintSavedDocument, PrintSavedReceipt,
                    () => NewJournalPage(false));
                await ShowDialogAsync(tickets);
                returnInvoice = tickets.ReturnInvoice;
            }
            else await ShowDialogAsync(NewJournalPage(report));
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        // `ToggleReturn` returns early while `editing` is set, so it can only be called after
        // `finally` has cleared it.
        if (returnInvoice is not null) await ToggleReturn(returnInvoice);
    }

    /// <summary>
    /// `store` is non-null here because `ShowJournal` returns early without it. The printing and
    /// kitchen callbacks are passed only on a store register.
    /// </summary>
    private LocalJournalPage NewJournalPage(bool report) =>
        new(store!, stationNumber, cashier.Id, catalog == null, report, Commercial,
            Commercial ? PrintRegisterText : null, commercialGateway?.TargetId,
            Commercial ? ReprintKitchen : null, Commercial ? PrintSavedDocument : null,
            Commercial ? PrintSavedReceipt : null);

    /// <summary>
    /// With items on the sale this suspends it under a name from the dialog. On an empty sale it
    /// recalls one, either by reference or from the list of suspended sales.
    /// </summary>
    private async Task SuspendRecall(string? reference = null)
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null) return;
        if (!CanEditItems()) return;
        // Recall by reference is refused while the current sale has items, so it cannot replace
        // them.
        if (reference is not null && lines.Count != 0)
        {
            Status("Suspend or finish the current sale before recalling another one.");
            return;
        }
        if (!await Authorize(PosOperation.SuspendRecall)) return;
        editing = true;
        try
        {
            if (reference is not null)
            {
                await RecallReference(reference);
                return;
            }
            bool justSuspended = false;
            SuspendedSale saved;
            string message;
            // Suspend is chosen whenever the current sale has items. An empty sale goes to recall.
            if (reference is null && lines.Count > 0)
            {
                var page = new SuspendSalePage();
                await ShowDialogAsync(page);
                var answer = await page.Answer;
                if (answer is null) return;
                saved = await session.SuspendAsync(answer.Name);
                justSuspended = true;
                message = "Sale " + saved.Name + " suspended · Reference " + saved.Reference;
            }
            else
            {
                SuspendedSale? chosen;
                if (reference is not null) chosen = await session.FindSuspendedAsync(reference);
                else
                {
                    var holds = await session.ListSuspendedAsync();
                    // Ticket text for a hold is read on the thread pool. Printing and kitchen
                    // resend are offered only on a store register.
                    var page = new RecallSalePage(holds, hold => Task.Run(() => store.ReadHoldTicket(hold)),
                        Commercial ? PrintHoldTicket : null, Commercial ? hold => SendHeldKitchen(hold, true) : null);
                    await ShowDialogAsync(page);
                    chosen = await page.Answer;
                }
                if (chosen is null)
                {
                    if (reference is not null) Status("No suspended sale matches this local reference.");
                    return;
                }
                await session.RecallAsync(chosen.Id);
                saved = chosen;
                message = "Sale " + saved.Name + " recalled · Original items and prices restored";
            }
            // After either a suspend or a recall, the selection, age check, refund-next, quantity,
            // buffer, menu notes, à la carte state and product list are reset so nothing from the
            // previous sale carries over.
            selectedLine = lines.LastOrDefault()?.Noline;
            verifiedAge = 0;
            refundNext = false;
            pendingQuantity = 0;
            buffer = "";
            menuNotes.Clear();
            alaCarte.Clear();
            productListOpen = false;
            if (!productListState.IsWindowed) productListState.SetFilter("");
            UpdateProductListVisibility();
            RebuildRows();
            UpdateTotals();
            UpdateInput();
            ScrollToSelected(false);
            Status(message);
            // Kitchen output and the hold ticket are produced only for a sale suspended just now,
            // not for a recalled one.
            if (justSuspended)
            {
                await OutputHeldKitchen(saved);
                await ShowHoldTicket(saved);
            }
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or ArgumentException or SaleConflictException)
        {
            await DisplayAlertAsync("Suspend / Recall", UserFacingMessages.Text(exception.Message), "OK");
        }
        catch (OperationCanceledException)
        {
            // A cancelled confirmation leaves every saved sale as it was and reports this in the
            // status line rather than in an alert.
            Status("Recall was not confirmed · The saved sales were preserved; use the list to choose the sale");
        }
        catch (Exception)
        {
            await DisplayAlertAsync("Unable to save",
                "The current sale and suspended sale were preserved. Check access to the local Data folder.", "OK");
        }
        finally { editing = false; FocusCode(); }
    }

    private void RefreshCategories()
    {
        // Queues the sale state, then rebuilds the category area from the current menu parent and
        // page.
        QueueSaleState();
        if (categoryPanel is not null) categoryPanel.Content = Categories();
        FocusCode();
    }

    /// <summary>
    /// With a catalog or in layout preview this builds the installation menu panel. Otherwise it
    /// builds a fixed grid of sample departments.
    /// </summary>
    private View Categories()
    {
        var grid = G(new double[] { 1, 1, 1, 1 }, new double[] { 1, 1, 1 }, 8);
        if (catalog is not null || layoutPreview)
        {
            // An explicit `menuItems` list wins. Otherwise it uses the installation's menu entries
            // under `menuParent`, and an empty array when there is no installation menu.
            var menu = menuItems ?? posInstallation?.Menu?.Where(x => x.Parent == menuParent).ToArray() ?? Array.Empty<PosMenu>();
            var tones = new[] { "blue", "silver", "orange", "green", "purple", "green", "blue", "red", "yellow", "green" };
            return new MainMenuPanel(menu, categoryPage, factor,
                (item, select) => B(item.Name, tones[Math.Abs(item.Color % tones.Length)],
                    item.AlaCarteFolder ? "a_la_carte" : "basket", 14, select), item => _ = MenuClick(item),
                page =>
                {
                    menuNotes.Clear();
                    categoryPage = page;
                    FocusCode();
                },
                () =>
                {
                    menuNotes.Clear();
                    // Back at the root with nothing changed, there is nothing to rebuild.
                    if (menuItems is null && menuParent == 0 && categoryPage == 0) return;
                    // Back always returns to the installation's root Departments list.
                    menuItems = null;
                    menuParent = 0;
                    categoryPage = 0;
                    RefreshCategories();
                }, menuParent != 0 || menuItems is not null,
                (button, item) =>
                {
                    var tone = tones[Math.Abs(item.Color % tones.Length)];
                    var peach = Preferences.Default.Get("pos-login-buttons",
                        false);
                    // SuperLite always uses the standard palette. Otherwise the
                    // "pos-login-buttons" preference selects the login-button palette, which also
                    // turns off soft buttons and forces the centered light.
                    button.RebindPalette(tone, appearance.SuperLite ? appearance.ColorsFor(tone)
                        : peach ? PosAppearance.LoginButtonColors(tone) : appearance.ColorsFor(tone),
                        !peach && softButtons, peach || centerLight);
                });
        }
        ValueTuple<string, string, string>[] items =
        {
            ("GROCERY ITEMS", "blue", "basket"), ("PAO", "silver", "bread"), ("OLIVES", "orange", "leaf"),
            ("40 PK POLAND SPRING", "green", "leaf"), ("GROCERY TAX", "purple", "receipt"),
            ("PRODUCE LIST", "green", "apple"), ("MISC", "blue", "cube"), ("ICE", "red", "ice"),
            ("BAGS", "yellow", "bag"), ("CORONA", "green", "bottle"), ("CHARCOAL", "red", "fire")
        };
        // The 11 sample items fill a 4-column grid row by row (column i % 4, row i / 4). Item 10
        // lands at column 2, row 2, leaving cell (3, 2) for ALL ITEMS.
        for (var i = 0; i < items.Length; i++)
        {
            var entry = items[i];
            grid.Add(B(entry.Item1, entry.Item2, entry.Item3, 14,
                entry.Item1 == "PRODUCE LIST" ? OpenTrialProductList : () => Search(entry.Item1)),
                i % 4, i / 4);
        }
        grid.Add(B("ALL ITEMS", "gold", "search", 15, () => Search(null)), 3, 2);
        return grid;
    }

    private async Task MenuClick(PosMenu menu)
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || (catalog is null && !layoutPreview)) return;
        // Authorization is needed only when the sale already has active lines, a refund-next, an
        // open à la carte, or pending menu notes. Browsing an empty sale needs none.
        if ((lines.Any(x => x.Borrador == 0) || refundNext || alaCarte.Open || menuNotes.Text.Length != 0) &&
            !await Authorize(PosOperation.CreateItems)) return;
        if (menu.AlaCarteFolder)
        {
            OpenAlaCarte(menu);
            return;
        }
        if (menu.HeadPage > 0) mainHeadPage = menu.Id;
        // A menu with a product source or a list opens that list; one with a code sells it; any
        // other menu is a folder.
        var source = menu.ProductSource == PosProductListSource.Normal ? null : menu.ProductSource;
        if (source is not null || menu.List > 0)
        {
            menuNotes.Navigate(menu);
            // A source list is opened by the menu's own id, and a plain list by its `List` number.
            await OpenProductList(source is null ? menu.List : menu.Id, false, source);
            return;
        }
        if (menu.Code.Length > 0)
        {
            await ChooseProductTile(menu);
            return;
        }
        if (menu.Lottery)
        {
            await ShowLottery();
            return;
        }
        // A folder records the navigation in the menu notes, becomes the new parent, and the
        // category view restarts at page 0.
        menuNotes.Navigate(menu);
        menuParent = menu.Id;
        menuItems = null;
        categoryPage = 0;
        RefreshCategories();
    }
}
