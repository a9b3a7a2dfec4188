/*
 * Builds the page's options menu, runs the chosen entry and edits a cart line's price or quantity.
 * OnOptions puts together a label list that depends on Commercial mode, installation settings and
 * session state, and shows it in a PosOptionsDialog. Some choices are handled while the menu still
 * holds the page's editing flag: appearance, information dialogs and the clear-sale confirmation.
 * All other choices are stored in action and run only after the flag is cleared. EditLine either
 * writes a price typed into the input buffer directly or asks for a value through a
 * NumericEntryDialog, then applies it through Write.
 */
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Platform;
using Colors = Microsoft.Maui.Graphics.Colors;
using Font = Microsoft.Maui.Graphics.Font;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Handler for the options command. It does nothing while another edit, a load, a product-list
    /// load or a pending write is in progress, or when there is no session.
    /// </summary>
    private async void OnOptions()
    {
        if (editing || loading || loadingProductList || pendingWrites != 0 || session is null) return;
        // While the menu is open, editing stays true so guarded handlers such as EditLine refuse
        // to start. The finally block resets it.
        editing = true;
        var confirmed = false;
        string? action = null;
        try
        {
            // This label depends on state. A saved legacy order gives "Release saved order",
            // Commercial mode gives "Cancel sale", and anything else gives "Clear draft sale". A
            // later choice is compared against it to open the clear confirmation.
            var answer = session.Current.Header.LegacyOrder is not null ? "Release saved order"
                : Commercial ? "Cancel sale" : "Clear draft sale";
            var labels = new List<string> { "Suspend / Recall", "Sale / Return", "Discount item", "Discount sale",
                "Coupon off", "Remove sale tax", "Change description", "On Account", "Pay Account", "Starting Cash Amount", "Cash Out",
                "Tally Cash", "Daily report", "Clock In / Clock Out", "Appearance", "Button lighting", answer,
                "About this version" };
            // Exists only in Commercial mode with a non-blank CustomTender. For example, " Voucher
            // " becomes "Pay with Voucher".
            string? customTenderLabel = Commercial && !string.IsNullOrWhiteSpace(posInstallation?.CustomTender)
                ? $"Pay with {posInstallation!.CustomTender.Trim()}" : null;
            // Every index-9 insert lands just before "Starting Cash Amount" and pushes earlier
            // inserts down. In Commercial mode, the entries after "Pay Account" end up as Paid
            // Out, Instant games, Gift, Store Credit, the custom tender label, then Starting Cash
            // Amount.
            if (customTenderLabel is not null) labels.Insert(9, customTenderLabel);
            if (Commercial) labels.Insert(9, "Store Credit");
            if (Commercial && posInstallation?.ManualGift == true) labels.Insert(9, "Gift");
            if (Commercial) labels.Insert(9, "Instant games");
            if (Commercial)
            {
                labels.Insert(9, "Paid Out");
                labels.Add("Paid-out receipts");
                labels.Add("Cash-out receipts");
            }
            if (Commercial) labels.Add("Create Items");
            if (Commercial) labels.Add("PINPAD Manager");
            // The store reads run through Task.Run, off the calling thread. The || short-circuits,
            // so receipts are read only when no deferred details were found. The entry appears
            // when either read returns at least one row.
            if (Commercial && store is not null && await Task.Run(() =>
                store.ReadDeferredDetails(commercialGateway!.TargetId, 1, true).Count > 0 ||
                store.ReadDeferredReceipts(commercialGateway.TargetId, 1, true).Count > 0))
                labels.Add("Pending receipt details");
            if (Commercial) labels.Add("Synchronization");
            if (Commercial) labels.Add("Customer display");
            if (Commercial) labels.Add("Station / devices");
            if (Commercial) labels.Add("Cash drawer sensor");
            if (Commercial) labels.AddRange(["eWIC Balance", "APL Download", "eWIC Reversal review"]);
            if (Commercial && posInstallation?.PaymentVisibility.HideEbtFood != true)
                labels.Add("EBT Food Balance");
            if (Commercial && posInstallation?.PaymentVisibility.HideEbtCash != true)
                labels.Add("EBT Cash Balance");
            // These fixed-index inserts come after the index-9 inserts, so those positions were
            // counted against the base list. With Commercial, the top of the list becomes Suspend
            // / Recall, Saved orders, Saved order tickets, To stay / To go, Sale / Return.
            labels.Insert(1, "To stay / To go");
            if (Commercial) labels.Insert(1, "Saved orders");
            if (Commercial) labels.Insert(2, "Saved order tickets");
            if (Commercial && posInstallation?.SerialInput?.Inputs.Count > 0) labels.Add("Scanner / scale");
            // For a header status of TenderSettled or CashSettled, this entry is put ahead of
            // everything else.
            if (Commercial && session.Current.Header.Status is "TenderSettled" or "CashSettled")
                labels.Insert(0, "Review saved payments");
            // Removals run after all inserts, so a hidden entry is dropped wherever it landed.
            // List.Remove does nothing for a label that was never added.
            var customTender = posInstallation?.PaymentVisibility;
            if (customTender?.HideAccount == true) labels.Remove("On Account");
            if (customTender?.HideGift == true) labels.Remove("Gift");
            if (customTender?.HideCustom == true && customTenderLabel is not null)
                labels.Remove(customTenderLabel);
            // These four entries are added in every mode and always sit at the end.
            labels.Add("Device status");
            labels.Add("POS health & events");
            labels.Add("RemoteDesk");
            labels.Add("Update OblaRo");
            var dialog = new PosOptionsDialog(labels, answer);
            await ShowDialogAsync(dialog);
            var selected = await dialog.Answer;
            // A choice that opens another flow is only recorded here. It runs after the finally
            // block, once editing is false again, because those flows check that flag themselves.
            if (selected is
                "Void item" or "Change price" or "Change quantity" or "Open cash drawer"
                or "Refund item cash" or "Closing register" or "Search item" or "Repeat item" or "Reprint ticket"
                or "Loyalty member") action = selected;
            if (selected is "Discount item" or "Discount sale" or "Sale / Return" or "Suspend / Recall" or "Coupon off"
                or "Tally Cash" or "On Account" or "Remove sale tax" or "Change description" or "Cash Out" or "Starting Cash Amount"
                or "Clock In / Clock Out" or "Daily report" or "Pay Account") action = selected;
            // The custom tender label's text varies, so it maps to the fixed action "Other
            // tender".
            if (customTenderLabel is not null && selected == customTenderLabel) action = "Other tender";
            if (selected == "Store Credit") action = selected;
            if (selected == "Gift") action = selected;
            if (selected == "Instant games") action = selected;
            if (selected == "To stay / To go") action = selected;
            if (selected == "Saved orders") action = selected;
            if (selected == "Saved order tickets") action = selected;
            if (selected is "Review saved payments" or "Pending receipt details") action = selected;
            if (selected == "Scanner / scale") action = selected;
            if (selected == "Station / devices") action = selected;
            if (selected == "Create Items") action = selected;
            if (selected == "PINPAD Manager") action = selected;
            if (selected is "eWIC Balance" or "APL Download" or "eWIC Reversal review") action = selected;
            if (selected is "EBT Food Balance" or "EBT Cash Balance") action = selected;
            if (selected is "Paid Out" or "Paid-out receipts" or "Cash-out receipts") action = selected;
            // Both labels open the same appearance dialog.
            if (selected is "Appearance" or "Button lighting")
            {
                // The settings are read before the dialog so that the result can be compared
                // against what was in effect.
                var current = PosAppearanceSelection.Read();
                var appearanceDialog = new PosAppearanceDialog();
                await ShowDialogAsync(appearanceDialog);
                var next = await appearanceDialog.Answer;
                if (next is not null)
                {
                    next.Save();
                    // The comparison copies next with current's ShowSaleShortcuts. If that copy
                    // equals current, only the shortcut toggle changed, so the code refreshes just
                    // the shortcut row and cart actions. Otherwise the page applies the theme,
                    // soft buttons and center light and renders again.
                    if (next with { ShowSaleShortcuts = current.ShowSaleShortcuts } == current)
                    {
                        showSaleShortcuts = next.ShowSaleShortcuts;
                        saleShortcutLayout?.SetVisible(showSaleShortcuts);
                        RefreshCartQuickActions();
                        QueueSaleState();
                    }
                    else
                    {
                        // Restaurant mode always uses RestaurantTheme, whatever theme was picked.
                        appearance = Restaurant ? PosAppearance.RestaurantTheme : next.Theme; softButtons = next.SoftButtons; centerLight = next.CenterLight;
                        Render();
                    }
                }
            }
            else if (selected == answer)
            {
                // Here the user's answer is only recorded. The cancel itself runs at the end of
                // the method, after authorization. The wording is for a legacy order, an order, or
                // a plain set of items, in that order of precedence.
                confirmed = await DisplayAlertAsync(
                    session?.Current.Header.Order is null ? $"{answer}?" : "Cancel order?",
                    session?.Current.Header.LegacyOrder is { } release ? $"Discard this station's current edits to {release.Name}? Its saved original order stays available in BackOffice."
                        : session?.Current.Header.Order is { } cancel ? $"Cancel order {cancel.Name} and clear its items? The order will be removed from the available list." : "Clear the current items? Accepted payments must be resolved first.", "Clear", "Cancel");
            }
            else if (selected == "Synchronization") await ShowDialogAsync(new SyncNoticeDialog());
            else if (selected == "Device status") await ShowDeviceStatus();
            else if (selected == "RemoteDesk")
            {
                // If no ID is available, "Unavailable" is shown in its place, followed by the
                // reader's message.
                var remote = await RemoteDeskIdReader.GetSharedAsync(true);
                await ShowDialogAsync(new PosChoiceDialog("RemoteDesk", "RemoteDesk ID: " + (remote.Id ?? "Unavailable") + "\n\n" + remote.Message, ["OK"], "OK"));
            }
            else if (selected == "Update OblaRo") await ShowDialogAsync(new PosSoftwareUpdateDialog());
            else if (selected == "POS health & events") await ShowDialogAsync(new PosDiagnosticsDialog(store, commercialGateway?.TargetId));
            else if (selected == "Customer display") await ShowCustomerDisplay();
            else if (selected == "Cash drawer sensor") await ShowCashDrawerSensor();
            else if (selected == "About this version") await ShowDialogAsync(new PosChoiceDialog($"OblaRo {AppVersion.Label}",
                $"{AppVersion.Details}\n\n" + (Commercial ? "Cash, check, customer account and configured payments are available for this station. Integrated card, EBT and eWIC payments use PINPAD; interface None records payments confirmed outside the POS. Additional integrations and device validation remain in progress." :
                catalog is null ? "Design preview with sample products and taxes. No live payments." : "Products, menus, station settings, taxes and operation authorization are read from the server without changing its data. Drafts are saved locally. Payment, promotion, closing and device workflows are still being integrated. Items requiring unfinished workflows are not added."),
                ["OK"], "OK", false, true));
        }
        finally
        {
            // Runs even if a dialog throws, so the page never stays locked in editing mode.
            editing = false;
            FocusCode();
        }
        // action holds a single string, so at most one of the following branches runs.
        if (action == "Void item") await RequestVoid();
        if (action == "Change price")
        {
            // Price and quantity changes need a selected line. Without one, SelectHint is shown
            // instead.
            if (selectedLine is { } line) await EditLine(line, true);
            else SelectHint();
        }
        if (action == "Change quantity")
        {
            if (selectedLine is { } line) await EditLine(line, false);
            else SelectHint();
        }
        if (action == "Open cash drawer") await OpenCashDrawer();
        if (action == "Refund item cash") await ToggleRefund();
        if (action == "Search item") await Search();
        if (action == "Reprint ticket") await ShowJournal(false);
        if (action == "Closing register") await ShowPracticeRegister();
        if (action == "Repeat item") await Repeat();
        if (action == "Loyalty member") await ShowLoyalty();
        if (action == "Suspend / Recall") await SuspendRecall();
        if (action == "To stay / To go") await ChangeService();
        if (action == "Saved orders") await ShowOriginalOrders();
        if (action == "Saved order tickets") await ShowSavedOrderTickets();
        if (action == "Review saved payments") await CorrectSavedPayments();
        if (action == "Pending receipt details") await ShowPendingReceiptDetails();
        if (action == "Scanner / scale") await ShowScannerControls();
        if (action == "Station / devices") await ShowStationDevices();
        if (action == "Create Items") await ShowCatalogItems();
        if (action == "PINPAD Manager") await ShowJalreraHistory();
        if (action == "Paid Out") await ShowPaidOut();
        if (action == "Paid-out receipts") await ShowPaidOutReceipts();
        if (action == "Cash-out receipts") await ShowCashOutReceipts();
        if (action == "Cash Out") await ShowCashOut();
        if (action == "eWIC Balance") await ShowEwicBalance();
        if (action == "EBT Food Balance") await ShowEbtBalance(TenderKind.EbtFood);
        if (action == "EBT Cash Balance") await ShowEbtBalance(TenderKind.EbtCash);
        if (action == "eWIC Reversal review") await ShowEwicReversalReview();
        if (action == "APL Download") await ShowEwicCatalogs();
        if (action == "Tally Cash") await ShowCashTally();
        if (action == "Starting Cash Amount") await ChangeStartingCash();
        if (action == "Daily report") await ShowJournal(true);
        if (action == "Clock In / Clock Out") await ShowEmployeeClock();
        if (action == "Pay Account") await AccountPayment();
        if (action == "On Account") await ChargeCustomerAccount();
        if (action == "Other tender") await CommercialTender(TenderKind.Custom);
        if (action == "Store Credit") await CommercialTender(TenderKind.StoreCredit);
        if (action == "Gift") await CommercialTender(TenderKind.Gift);
        if (action == "Instant games") await ShowLottery();
        if (action == "Sale / Return") await ToggleReturn();
        if (action == "Coupon off") await Coupon();
        if (action == "Remove sale tax") await RemoveSaleTax();
        if (action == "Change description") await ChangeDescription();
        // Discount receives true only for a discount on the whole sale.
        if (action is "Discount item" or "Discount sale") await Discount(action == "Discount sale");
        // Because && short-circuits, authorization is requested only when a clear was confirmed
        // and the items can be edited.
        if (confirmed && CanEditItems() && await Authorize(PosOperation.SuspendRecall)) await CancelSaleWithReceipt();
    }

    /// <summary>
    /// id is matched against Noline, not LineId. Besides the usual busy checks, it also stops when
    /// CanEditItems returns false.
    /// </summary>
    private async Task EditLine(int id, bool price)
    {
        if (editing || loading || pendingWrites != 0 || session is null || !CanEditItems()) return;
        var item = session.Current.Lines.FirstOrDefault(x => x.Noline == id);
        if (item is null) return;
        // A price change on a department cash movement or a department coupon line goes to its own
        // editor, before any authorization check.
        if (price && OblaRo.Core.DepartmentCash.IsMovement(item)) { await EditDepartmentCash(item); return; }
        if (price && item.DepartmentCoupon) { await EditDepartmentCoupon(item); return; }
        // Authorization is requested only for lines whose Borrador is 0.
        if (item.Borrador == 0 && !await Authorize(price ? PosOperation.Price : PosOperation.Quantity)) return;
        // Only a price edit reads the typed buffer. The buffer and pendingQuantity are cleared in
        // both cases, so typed digits don't carry over to the next entry.
        var requested = price ? PosCodeInput.RequestedPrice(buffer) : null;
        buffer = "";
        pendingQuantity = 0m;
        UpdateInput();
        SelectLine(item.Noline);
        foreach (var open in swipeRows.Values) open.Close();
        // When the buffer already held a price, it is written at once and no dialog is shown.
        if (requested is decimal directPrice)
        {
            await Write(cart => cart.ChangePriceAsync(item.LineId, directPrice));
            return;
        }
        decimal number;
        editing = true;
        try
        {
            // For a price edit, the dialog starts from the absolute price and cost. For a quantity
            // edit, it starts from Cant with a cost of 0. A catalog override is offered only for
            // price edits in Commercial mode on lines with Id greater than 0.
            var entry = new NumericEntryDialog(item.Descrip, price ? Math.Abs(item.Price) : item.Cant,
                price ? PosNumericMode.Price : PosNumericMode.Quantity, false, price ? Math.Abs(item.Cost) : 0m,
                overrideChoice: price && Commercial && item.Id > 0 ? new PriceOverrideChoice(item.Id, Math.Abs(item.Price), item.Fs, item.Wic, item.Tax1) : null);
            await ShowDialogAsync(entry);
            if (await entry.Answer is not decimal value) return;
            number = value;
            if (entry.OverrideSelection is { } choice)
            {
                // The override call gets 15 seconds. If it throws, the catch below shows the
                // message and the line change is not written.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await commercialGateway!.OverrideCatalogPriceAsync(choice, cashier.Id, timeout.Token);
            }
        }
        catch (Exception exception)
        {
            await Message(price ? "Change price" : "Change quantity", UserFacingMessages.Text(exception.Message));
            return;
        }
        finally { editing = false; FocusCode(); }
        // The write happens outside the try block, after editing has been reset, using the value
        // confirmed in the dialog.
        await Write(cart => price ? cart.ChangePriceAsync(item.LineId, number) : cart.ChangeQuantityAsync(item.LineId, number));
    }
}
