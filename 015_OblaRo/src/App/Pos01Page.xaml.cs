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
    /// Pending card-terminal work is resolved before the busy guard below, so an interrupted void,
    /// eWIC tender or capture resumes even while another operation holds the page. A pending void
    /// is checked first, ahead of any new eWIC tender or card capture.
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
        // The remaining paths change the saved sale, so they run only when no edit, load or queued
        // write is in progress.
        if (session is null || editing || loading || pendingWrites != 0) return;
        // The sale id is captured before the switch so recovery after a failure refers to the sale
        // that was being completed, even if the session has moved on by then.
        var completionSaleId = session.Current.Header.SaleId;
        editing = true;
        try
        {
            switch (session.Current.Header.Status)
            {
                case "CashSettled":
                case "TenderSettled":
                    // A commercial receipt that fails to send leaves the sale in its settled
                    // state, so checkout can be retried without completing it twice.
                    if (Commercial && !await SendCommercialReceipt()) return;
                    await ShowCompletedSale();
                    break;
                case "Tendering":
                    var payments = session.Current.Header.Tenders.Active;
                    // Each caption is numbered, so two payments with the same description and
                    // amount still produce distinct captions and IndexOf finds the right one.
                    var captions = payments.Select((p, i) =>
                        $"{i + 1}. {p.Description}   ${N(p.Amount)}").ToArray();
                    var view = await DisplayActionSheetAsync(
                        "Entered payments", "Keep payments", null, captions);
                    // The "Keep payments" button and dismissing the sheet both return a value that
                    // is not among the captions, so the index is -1 and nothing is cancelled.
                    var index = Array.IndexOf(captions, view);
                    if (index >= 0 && await DisplayAlertAsync(
                        "Cancel this payment?", captions[index], "Cancel payment", "Keep payment"))
                        await CancelSelectedPaymentAsync(payments[index]);
                    break;
                case "CashTendering":
                    await session.CancelCashEntryAsync();
                    Status("Cash entry cancelled · Items preserved · Enter the tender again when ready");
                    break;
            }
            UpdateTotals();
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException or SaleConflictException)
        {
            // If the sale was already paid, recovery completes it and no error alert is shown.
            if (await RecoverPaidCompletion(completionSaleId, exception, "ResolvePaidCheckout")) return;
            await DisplayAlertAsync("Unable to continue",
                "The saved sale was preserved. " + UserFacingMessages.Text(exception.Message), "OK");
        }
        catch (Exception exception)
        {
            if (await RecoverPaidCompletion(completionSaleId, exception, "ResolvePaidCheckout")) return;
            await DisplayAlertAsync("Unable to save",
                "The sale and cash entry were preserved. Check access to the local Data folder.", "OK");
        }
        finally { editing = false; FocusCode(); }
    }

    private Task ShowCashPanelAsync(PaymentEntryDialog prompt) => ShowTenderPanelAsync(prompt);

    private async Task ShowTenderPanelAsync(PosModalView prompt)
    {
        // The previous presented state is restored afterwards rather than set to false, so nested
        // tender panels leave the outer panel's header state intact.
        var wasPresented = cashPanelPresented;
        var restored = false;
        try
        {
            cashPanelPresented = true;
            UpdateCashHeaderVisibility();
            if (Kiosk)
            {
                await ShowDockedDialogAsync(prompt, () => prompt, null);
            }
            else
            {
                await ShowMainPanelAsync(prompt, () => new Border
                {
                    BackgroundColor = appearance.SuperLite
                        ? appearance.BackgroundFor(PosRegion.BuilderFrame)
                        : Theme.NavyDark.WithAlpha(0.96f),
                    Padding = 16,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 10,
                        Children =
                        {
                            prompt
                        }
                    }
                }, () =>
                {
                    // This runs when the panel closes. It marks the state as restored so the
                    // finally block does not restore it a second time.
                    cashPanelPresented = wasPresented;
                    UpdateCashHeaderVisibility();
                    restored = true;
                });
            }
        }
        finally
        {
            // This covers the kiosk path and any exception before the close callback runs, so the
            // cash header never stays hidden.
            if (!restored )
            {
                cashPanelPresented = wasPresented;
                UpdateCashHeaderVisibility();
            }
        }
    }

    private void UpdateModifierHeaderVisibility()
    {
        UpdateCashHeaderVisibility();
        if (productListPanel is not null)
        {
            // The toolbar is hidden and made input-transparent while modifiers show, so taps
            // cannot reach the buttons beneath it.
            productListPanel.Toolbar.Opacity = modifierPanelPresented ? 0 : 1;
            productListPanel.Toolbar.InputTransparent = modifierPanelPresented;
        }
    }

    private async Task PracticeCash(decimal? amount, bool exact = false,
        bool cashPanel = false)
    {
        await PracticeTender(TenderKind.Cash, amount, exact, cashPanel);
    }

    private async Task PracticeTender(TenderKind kind, decimal? amount,
        bool exact = false, bool cashPanel = false)
    {
        try
        {
            decimal value;
            if (exact)
            {
                var current = session?.Current ?? throw new InvalidOperationException("Start a sale before paying.");
                // An exact tender on a return (type 2) pays back the absolute ticket amount. If
                // FsPay is 0, the amount is 0. Otherwise it is the total less the a la carte
                // portion, floored at zero. For example, a total of 20.00 with 25.00 a la carte
                // gives 0, not -5.00.
                value = current.Header.TransactionType == 2
                    ? Math.Abs(current.Header.SaleTk)
                    : current.Header.Customer.FsPay == 0
                        ? 0
                        : Math.Max(current.Header.Total - current.Header.AlaCarte.Total, 0);
            }
            else
            {
                // A tender that is not exact needs an amount, and the exception below becomes the
                // alert text.
                value = amount ?? throw new InvalidOperationException("Enter a payment amount first.");
            }
            var title = kind == TenderKind.Cash ? "Cash"
                : kind == TenderKind.Credit ? "Credit / Debit" : "Check";
            var prompt = cashPanel
                ? PaymentEntryDialog.RequestPanel(title, kind, value)
                : PaymentEntryDialog.Request(title, kind, value);
            if (cashPanel)
            {
                await ShowTenderPanelAsync(prompt);
            }
            else
            {
                editing = true;
                await ShowDialogAsync(prompt);
            }
            var request = await prompt.Answer;
            // A null answer means the dialog was dismissed, and no tender is written.
            if (request is null) return;
            await Write(cart => cart.ApplyTenderAsync(request), false);
        }
        catch (Exception exception)
        {
            await Message("Unable to apply payment", UserFacingMessages.Text(exception.Message));
        }
    }

    private async Task Message(string title, string text)
    {
        // The previous editing flag is restored instead of cleared, so a message shown in the
        // middle of another operation keeps that operation's guard in place.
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

    private async Task ToggleRefund()
    {
        if (editing || !CanEditItems()) return;
        // Refund-next applies only to an ordinary sale (type 1) with no eWIC. Returns and eWIC
        // sales keep their own rules.
        if (session?.Current.Header.TransactionType != 1 ||
            session.Current.Header.EwicSale != 0)
        {
            Status("Refund next item is available in an ordinary sale.");
            return;
        }
        // Authorization is asked only when turning refund mode on. Turning it off is always
        // allowed.
        if (!refundNext && !await Authorize(PosOperation.DiscountSale)) return;
        refundNext = !refundNext;
        UpdateTotals();
        Status(refundNext
            ? "Scan the item to refund · The next item only"
            : "Sale mode · Next item will be added normally");
        FocusCode();
    }

    private async Task ToggleReturn(string? invoice = null)
    {
        if (editing || loading || pendingWrites != 0 || session is null || !CanEditItems()) return;
        // Sale/Return mode changes the whole transaction type, so it is allowed only on an empty
        // sale without eWIC.
        if (lines.Count != 0 || session.Current.Header.EwicSale != 0)
        {
            Status("Start an empty sale before changing Sale / Return mode.");
            return;
        }
        if (!await Authorize(PosOperation.RefundItem)) return;
        // A receipt invoice always enables return mode. Without one, the call switches the mode
        // off when the sale is already a return (type 2) and on otherwise.
        var enabled = invoice is not null || session.Current.Header.TransactionType != 2;
        ReturnMethod? method = invoice is null ? null : ReturnMethod.Invoice;
        // The method picker appears only when turning return mode on by hand. Dismissing it leaves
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
        await Write(cart => cart.SetReturnModeAsync(enabled));
        // Pending quantity, refund-next and typed input are reset so nothing typed in one mode
        // carries into the other.
        refundNext = false;
        pendingQuantity = 0;
        buffer = "";
        UpdateInput();
        UpdateTotals();
        // The mode is read back from the session after the write, because the cart may have left
        // the sale as an ordinary one.
        if (!enabled || session.Current.Header.TransactionType != 2) return;
        Status("Return mode · Scan items to return");
        // Only the Invoice method goes on to load lines from a receipt. The other methods just
        // scan items.
        if (method != ReturnMethod.Invoice) return;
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
            var returnSession = session;
            var saleId = returnSession.Current.Header.SaleId;
            var page = new ReceiptReturnPage(receipts, store, stationNumber,
                async (selection, cancellation) =>
                {
                    var products = await receipts.FindReturnProductsAsync(
                        selection.Lines.Select(x => x.ProductId).ToArray(), cancellation);
                    var loaded = new List<(ReceiptSaleLine Line, PosProduct Product)>();
                    foreach (var line in selection.Lines)
                    {
                        // Every selected receipt line must still be in the catalog. One missing
                        // product fails the whole selection, so a return is never added partially.
                        if (!products.TryGetValue(line.ProductId, out var product))
                            throw new InvalidOperationException(line.Description +
                                " is no longer in the product catalog. Deselect it or try again after restoring the item.");
                        loaded.Add((line, product));
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // The catalog lookup is asynchronous, so the page, the session and the sale id
                    // are checked again before anything is added. This stops receipt lines landing
                    // in a different sale.
                    if (!active || session != returnSession ||
                        returnSession.Current.Header.SaleId != saleId)
                        throw new SaleConflictException(
                            "The sale changed while the receipt was loading. Cancel and reopen Return Items.");
                    await returnSession.AddReceiptReturnAsync(selection.Reference,
                        loaded, selection.Source);
                }, invoice);
            await ShowDialogAsync(page);
            var selected = await page.Answer;
            if (selected is null)
            {
                // Backing out of the receipt page switches return mode off again, so the empty
                // sale is not left as a return with no lines.
                await session.SetReturnModeAsync(false);
                UpdateTotals();
                return;
            }
            // The last line is selected, so the loaded return lines are scrolled into view.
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

    private async Task Discount(bool wholeSale)
    {
        if (editing || !CanEditItems()) return;
        // Discounts target only the selected line, and never a line where Borrador or Deal is
        // nonzero.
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
            var input = new NumericEntryDialog(wholeSale ? "All active items" : item.Descrip,
                item.Discountp, PosNumericMode.Percentage, false, 0,
                wholeSale ? "Discount Sale" : "Discount Item",
                maximum: 99999.99m);
            await ShowDialogAsync(input);
            var answer = await input.Answer;
            if (answer is null) return;
            // The percentage is truncated to an integer, so 12.75 becomes 12.
            chosen = (int)answer.Value;
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        if (chosen is int discount)
        {
            await Write(cart => cart.DiscountAsync(item.LineId, discount, wholeSale));
        }
    }

    private async Task Coupon()
    {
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
            // The dialog starts from the absolute coupon value, so a stored negative coupon is
            // shown as a positive amount.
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

    private async Task RemoveSaleTax()
    {
        if (editing || pendingWrites != 0 || !CanEditItems() ||
            !lines.Any(x => x.Borrador == 0)) return;
        if (!await Authorize(PosOperation.RemoveSaleTax)) return;
        await Write(cart => cart.RemoveSaleTaxAsync());
    }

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
                    () => new PosJournalPage(store, stationNumber, false, PrintSavedDocument));
                await ShowDialogAsync(tickets);
                // The tickets page may ask for a return from a chosen invoice. That request is
                // carried out after the finally block, because ToggleReturn refuses to run while
                // editing is set.
                returnInvoice = tickets.ReturnInvoice;
            }
            else await ShowDialogAsync(new PosJournalPage(store, stationNumber, report));
        }
        finally
        {
            editing = false;
            FocusCode();
        }
        if (returnInvoice is not null) await ToggleReturn(returnInvoice);
    }

    private async Task ShowOptions()
    {
        if (editing || loading || pendingWrites != 0 || store is null) return;
        if (!await Authorize(PosOperation.StationMaintenance)) return;
        editing = true;
        try
        {
            var options = await store.ReadOptionsAsync();
            // SingleOrDefault throws if more than one line has the selected number.
            var item = session?.Current.Lines.SingleOrDefault(x => x.Noline == selectedLine);
            var pickup = new OrderPickupPage(options.PickupAnnouncementMethod);
            await ShowDialogAsync(pickup);
            // A changed pickup announcement is saved first, and the buttons page is then built
            // from the updated options.
            if (await pickup.Answer is PickupAnnouncementChanged change)
            {
                options = await store.SaveOptionsAsync(options with
                { PickupAnnouncementMethod = change.Method });
            }
            var page = new OrderButtonsPage(moveX: item?.MovX ?? 0, moveY: item?.MovY ?? 0,
                options: options);
            await ShowDialogAsync(page);
            // A null answer means the buttons page was dismissed, so no action runs.
            if ((await page.Answer) is null) return;
            switch (page.Result)
            {
                case OrderButtonAction.SendTicket:
                    await SendSelectedToKitchen();
                    break;
                case OrderButtonAction.SendAll:
                    await SendAllToKitchen();
                    break;
                case OrderButtonAction.CreateA1:
                    await Message("Auto1", "Enter this department's employee number to start Auto mode at the menu.");
                    if (operators is not null) await UseOperator();
                    break;
                case OrderButtonAction.SelectPickup:
                    await ToggleHelp();
                    break;
                case OrderButtonAction.SaveLayout:
                    // -1 is passed when no line is selected.
                    var move = await store.SaveMovementAsync(willCall, selectedLine ?? -1);
                    await Message("Layout Preset",
                        "Saved Move X " + move.X + (willCall ? " and Arrow Y " : " and Move Y ") + move.Y +
                        ". OblaRo restores them when this ticket is selected.");
                    break;
                case OrderButtonAction.Move:
                    var request = await PercentagePositionDialog.RequestAsync(
                        "Move", N(item?.MovX ?? default), N(item?.MovY ?? default),
                        PosNumericMode.Percentage, true);
                    await ShowDialogAsync(request);
                    var result = await request.Answer;
                    // A dismissed move dialog returns before the write, so positions are
                    // unchanged.
                    if (result?.Value is null) return;
                    await Write(cart => cart.MoveAsync(
                        selectedLine ?? -1, result.Value.X, result.Value.Y));
                    // The last line is selected after the move.
                    selectedLine = lines.LastOrDefault()?.Noline;
                    RebuildRows();
                    ScrollToSelected(false);
                    Status("Move X " + result.Value.X +
                        (willCall ? " and Order Y " : " and Move Y ") + result.Value.Y + " saved");
                    break;
            }
        }
        finally { editing = false; FocusCode(); }
    }

    private async Task SuspendRecall(string? reference = null)
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null) return;
        if (!CanEditItems()) return;
        // Recalling by reference would replace the current sale, so it is allowed only when the
        // sale has no lines.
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
            // A sale that has lines is suspended. An empty sale opens the recall list instead.
            if (reference is null && lines.Count > 0)
            {
                var page = new SuspendSalePage();
                await ShowDialogAsync(page);
                var answer = await page.Answer;
                // A null name means suspend was cancelled, and the sale stays open.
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
                // Recall replaces the current lines, so the per-sale UI state below is reset for
                // either path.
                await session.RecallAsync(chosen.Id);
                saved = chosen;
                message = "Sale " + saved.Name + " recalled · Original items and prices restored";
            }
            selectedLine = lines.LastOrDefault()?.Noline;
            // The age check is cleared so a verification from the previous sale does not carry
            // over to the sale now shown.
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
            // Kitchen output and the hold ticket are produced only after a suspend, and only once
            // the screen shows the cleared sale.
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
            // A cancelled recall confirmation changes nothing, so only a status line is shown.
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
        QueueSaleState();
        if (categoryPanel is not null) categoryPanel.Content = Categories();
        FocusCode();
    }

    private View Categories()
    {
        var grid = G(new double[] { 1, 1, 1, 1 }, new double[] { 1, 1, 1 }, 8);
        if (catalog is not null || layoutPreview)
        {
            // Injected menu items take precedence. Otherwise the installation menu is filtered to
            // the current parent, and an empty array is used when neither exists.
            var menu = menuItems ?? posInstallation?.Menu?.Where(x => x.Parent == menuParent).ToArray() ?? Array.Empty<PosMenu>();
            // Menu Color values index this palette cyclically.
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
                    // Back does nothing when the page is already at the root's first page, which
                    // avoids a redundant rebuild.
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
                    // The super-lite appearance overrides the login-button palette preference.
                    button.RebindPalette(tone, appearance.SuperLite ? appearance.ColorsFor(tone)
                        : peach ? PosAppearance.LoginButtonColors(tone) : appearance.ColorsFor(tone),
                        !peach && softButtons, peach || centerLight);
                });
        }
        // The fixed layout below is used only when there is no catalog and no layout preview.
        ValueTuple<string, string, string>[] items =
        {
            ("GROCERY ITEMS", "blue", "basket"), ("PAO", "silver", "bread"), ("OLIVES", "orange", "leaf"),
            ("40 PK POLAND SPRING", "green", "leaf"), ("GROCERY TAX", "purple", "receipt"),
            ("PRODUCE LIST", "green", "apple"), ("MISC", "blue", "cube"), ("ICE", "red", "ice"),
            ("BAGS", "yellow", "bag"), ("CORONA", "green", "bottle"), ("CHARCOAL", "red", "fire")
        };
        // Eleven tiles fill a 4-column grid row by row. Index i goes to column i % 4 and row i /
        // 4, so the tiles cover cells 0 through 10 and leave column 3 of row 2 free for ALL ITEMS.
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
        // Changing department needs authorization only while the sale or an entry is in progress:
        // active lines, refund-next, an a la carte entry or menu notes.
        if ((lines.Any(x => x.Borrador == 0) || refundNext || alaCarte.Active || menuNotes.Active) &&
            !await Authorize(PosOperation.CreateItems)) return;
        // An a la carte entry left without touch is cleared first. If the operator chooses to
        // continue, its timer restarts and the menu click is dropped.
        if (alaCarte.Timeout(EffectiveAlaCarteSeconds, out var total))
        {
            await ClearAbandonedPreview(Environment.TickCount64);
            if (await TimeoutCancelPage.RequestContinueAsync(this,
                "A la carte entry timed out. OblaRo will clear the unfinished entry and return to the main menu in ",
                total))
            Status($"A la carte ended after {total} seconds without touch · Main menu restored");
            else
            {
                alaCarte.Restart(Environment.TickCount64);
                Status("A la carte continued at your request");
                return;
            }
        }
        // This follows the same timeout rule as a la carte, applied to unfinished menu notes.
        if (menuNotes.Timeout(EffectiveNoteSeconds, out total))
        {
            await ClearAbandonedPreview(Environment.TickCount64);
            if (await TimeoutCancelPage.RequestContinueAsync(this,
                "Menu note entry timed out. OblaRo will clear the unfinished entry and return to the main menu in ",
                total))
            Status($"Note ended after {total} seconds without touch · Main menu restored");
            else
            {
                menuNotes.Restart(Environment.TickCount64);
                Status("Menu note continued at your request");
                return;
            }
        }
        editing = true;
        loading = true;
        QueueSaleState();
        loadingProductList = true;
        OnPropertyChanged(nameof(ProductListBlockEnabled));
        // The progress dialog must be completed on every path, and the finally block does that.
        var productListProgress = BlockProgressDialog.Required(this, BusyMessage,
            BlockProgressDialog.RemainingFrom(session));
        FocusCode();
        try
        {
            var list = await (catalog is null ? Task.FromResult(posInstallation!.ProductLists.First(x => x.Id == menu.List))
                : Task.Run(() => catalog.GetProductListAsync(menu.List)));
            // A non-folder menu whose list hides products acts as a modifier. It applies to the
            // selected line, with the list discount truncated to an integer.
            if (!menu.IsFolder && !list.ShowProducts)
            {
                var selected = lines.FirstOrDefault(x => x.Noline == selectedLine && x.Borrador == 0);
                if (selected is null) SelectHint();
                else await Write(cart => cart.IncludeAsync(selected.LineId, menu, (int)list.DiscountPercentage));
                return;
            }
            productListState.Open(list);
            productListOpen = true;
            // The loading flag is cleared and the thread yields so the product list draws before
            // any folder or modifier work that follows.
            loadingProductList = false;
            UpdateProductListVisibility();
            OnPropertyChanged(nameof(ProductListBlockEnabled));
            await Task.Yield();
            if (menu.IsFolder)
            {
                // A folder becomes the new menu parent, shown from its first page.
                var children = await Task.Run(() => catalog!.GetMenusAsync(menu.Id));
                menuParent = menu.Id;
                menuItems = children;
                categoryPage = 0;
            }
            else
            {
                // The a la carte path is used when an entry is pending or the menu has an active a
                // la carte child folder.
                if (alaCarte.Selected is not null || (posInstallation?.Menu?.Any(x =>
                    x.AlaCarteFolder && x.Parent == menu.Id && x.Active) ?? false))
                {
                    if (alaCarte.Selected is null)
                    {
                        var choice = await DepartmentAccessDialog.RequestAsync(
                            selectedLine is null
                                ? "Select a departmental item, or search before entering its additional keypad."
                                : "Select/search the item to receive this department code, or browse its saved codes.",
                            posInstallation?.Menu?.Where(x => !x.IsFolder && x.Parent == menu.Id &&
                            (!x.AlaCarteFolder || x.Active)).Select(x => x.Id) ?? Array.Empty<int>());
                        await ShowModalAsync(choice);
                        var toggle = await choice.Answer;
                        if (toggle?.Value is DepartmentAccessChoice access && access.Choice ==
                            DepartmentAccessChoices.Browse && selectedLine is not null)
                        {
                            var selector = new DepartmentSelectionPage(menu.Id.ToString(),
                                new Dictionary<string, string>(), access.SelectedMenuIds,
                                (reference, cancellation) => Task.Run(() => catalog!.GetMenusAsync(reference.Menu is null
                                    ? posInstallation?.Root ?? 0 : int.Parse(reference.Menu), cancellation), cancellation),
                                (menuId, _) => Task.Run(() => catalog!.GetProductListAsync(menuId)));
                            await ShowModalAsync(selector);
                            var selectedProduct = await selector.Answer as PosProduct;
                            if (selectedProduct is not null)
                            {
                                await Write(cart => cart.IncludeAsync(selectedLine!.Value,
                                    product: selectedProduct, walkPath: selectedProduct.Tree));
                                return;
                            }
                        }
                        // Any choice other than Enter Products ends the click here, including a
                        // browse that selected nothing.
                        if (toggle?.Value is not DepartmentAccessChoice enter || enter.Choice !=
                            DepartmentAccessChoices.EnterProducts)
                            return;
                        var capture = Task.Run(() => catalog!.GetProductsAsync(menu.List));
                        var request = new AlaCarteEntryRequest(this, menu.Name,
                            await capture, CalculatorLayout.Standard, 0.5d, null,
                            () => store?.ReadOptionsAsync() ?? Task.FromResult(
                                new SalesmanOptionsSnapshot()), null, true, false, AlaCarteMode.Products);
                        await ShowModalAsync(request);
                        var additional = await request.Answer;
                        if (additional is null) return;
                        await Write(cart => cart.AdditionalProductRequestAsync(lines.DetailId(selectedLine),
                            additional.Product.ProductId, additional.Product.Tree,
                            additional.Weight, additional.Publish, -1, additional.Name,
                            additional.List, additional.Source), false);
                        return;
                    }
                    var currentLine = lines.FirstOrDefault(x => x.Noline == selectedLine);
                    // A prepared a la carte code must be attached to a line or cleared before
                    // another department is opened.
                    if (currentLine is not null && alaCarte.Selected is not null)
                    {
                        var selected = alaCarte.Selected;
                        var attach = selected.Voice ? "With" : selected.Verbal ? "Check-off value" : "No";
                        await Message("A la carte already prepared",
                            attach + (selected.Verbal ? " to " : " → ") + currentLine.Descrip +
                            (selected.Verbal
                                ? ": " + selected.Description + "."
                                : " → " + selected.Description +
                                  (selected.UnitValue == 0 ? "." : " → $" + N(selected.UnitValue) + ".") +
                                 " Select a compatible item, or clear the pending additional code before changing departments."));
                        return;
                    }
                    var window = new AlaCarteMenuWindow(menu.Name, menu.List, productListState, alaCarte, catalog,
                        (cart, publishedCode, code, unitValue) => cart.IncludeAsync(cart.Current.Lines.Last().LineId,
                            walkPath: unitValue == 0 ? code + "99999" : publishedCode + code,
                            description: code + " - " + AlaCartePresentation.DescriptionText(unitValue),
                            quantity: NumericInput.Value(buffer, 1), fixedPrice: true,
                            usePluPrice: true, pluValue: unitValue, holdQuantity: code == 999),
                        getMainMenuPage: store is null ? null : () => Task.Run(() => store.ReadMainMenuPageAsync()),
                        getOptions: store is null ? null : () => store.ReadOptionsAsync(),
                        getSalesman: store is null ? null : () => store.ReadSalesmanPolicyAsync(saveCount: false),
                        adjustSalesmanDailyItems: store is null ? null : delta =>
                            Task.Run(() => store.AdjustSalesmanDailyItemCountAsync(delta)));
                    await ShowModalAsync(window);
                    if (await window.Answer is EwicVendorCodeSelection focus)
                    {
                        var openLine = lines.LastOrDefault()?.Noline;
                        await RecallReference(focus.SaleReference);
                        // The vendor selection's line is used when it still exists. Otherwise the
                        // line that was open is used, then the nearest line numbered at or below
                        // it, then the last line.
                        if (focus.LineNumber is int fresh && lines.Any(x => x.Noline == fresh))
                            selectedLine = fresh;
                        else
                        {
                            var preferred = lines.FirstOrDefault(x => x.Noline == openLine);
                            var nearest = lines.Where(x => openLine is not null && x.Noline <= openLine.Value)
                                .OrderBy(x => Math.Abs(x.Noline - openLine ?? x.Noline)).FirstOrDefault();
                            selectedLine = preferred?.Noline ?? nearest?.Noline ?? lines.LastOrDefault()?.Noline;
                        }
                        RebuildRows();
                        UpdateTotals();
                        ScrollToSelected(false);
                        Status($"Opened suspended sale {focus.SaleReference}, line {focus.LineNumber ?? selectedLine ?? 1}");
                        return;
                    }
                }
                else
                {
                    // The selection is read before the write, which adds a line.
                    var selected = selectedLine.HasValue;
                    await Write(cart => cart.IncludeAsync(
                        cart.Current.Lines.Last().LineId, menu));
                    if (selected) return;
                }
            }
        }
        catch (Exception exception) when (
            exception is TimeoutException or InvalidOperationException or OperationCanceledException)
        {
            // A failed folder resets browsing to the root. A failed product menu clears
            // refund-next so the flag does not apply to a later item.
            if (menu.IsFolder)
            {
                menuParent = 0;
                menuItems = null;
            }
            else refundNext = false;
            await Message("Departmental menu unavailable",
                "The requested menu is unavailable. Choose another department or try again.");
        }
        finally
        {
            productListProgress.Complete();
            loading = false;
            loadingProductList = false;
            editing = false;
            // All busy flags are cleared before the categories are rebuilt, so the panel renders
            // as enabled.
            QueueSaleState();
            RefreshCategories();
        }
    }
}
