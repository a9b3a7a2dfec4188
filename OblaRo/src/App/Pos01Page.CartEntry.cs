/*
 * Builds the point-of-sale cart panel and carries keypad, scan, search and price-check input
 * through to new sale lines. Cart() rebuilds the panel and resets the row bookkeeping that
 * RebuildRows and the swipe rows use, while Status, SelectLine and MoveSelection keep the footer
 * hint, kiosk state and selection highlight in step. Typed keys collect in buffer until Enter
 * hands the code to AddCode, which checks it against the catalog one scan at a time (or against
 * the sample catalog) and then calls AddCatalogProduct or AddProduct. Those methods run their
 * dialogs with the editing flag set, so keys and new adds are held off, and commit through Write.
 * Write counts pending writes, refreshes rows, totals and status, and finishes a settled sale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using OblaRo.Core;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Rebuilds the cart panel from scratch: the quick-action target, displayed rows, swipe rows
    /// and mounted indexes are cleared before RebuildRows fills the new table, so a second call
    /// leaves nothing pointing at the previous view's rows.
    /// </summary>
    View Cart()
    {
        cartQuickActionTarget = null;
        // The header uses the same column widths as each row from CreateCartRow, which keeps
        // header captions over their cells.
        var widths = CartColumnWidths();
        var header = G(widths, [1], 0);
        // The header is at least 48 high and grows with factor; for example, factor 1.5 gives 72,
        // while factor 0.8 still gives 48.
        header.MinimumHeightRequest = Math.Max(48, 48 * factor);
        header.Background = PosTheme.Gradient(appearance.ColumnTop, appearance.ColumnBottom);
        header.Padding = new Thickness(0, 0, 24, 0);
        // Both arrays have nine captions, so the index checks below (3, 5, 6 and 7) style the same
        // positions in dual and single pricing. Dual pricing blanks the UPC caption and shows cash
        // and credit totals in place of price and total.
        string[] names = DualActive
            ? ["#", "ITEM NAME", "", "F", "W", "QTY", "TOTAL CASH", "TOTAL CREDIT", "T"]
            : ["#", "ITEM NAME", "UPC", "F", "W", "QTY", "PRICE", "TOTAL", "T"];
        for (int i = 0; i < names.Length; i++)
        {
            var cell = L(names[i], 12, appearance.ColumnText, true);
            // Index 3 is the "F" caption, and the description gives screen readers the meaning of
            // the single letter.
            if (i == 3) SemanticProperties.SetDescription(cell, "F: EBT Food eligible");
            // Columns 6 and 7 hold money amounts, so their captions are end-aligned and kept to
            // one line to match the right-aligned amounts in the rows.
            if (i is 6 or 7)
            {
                cell.HorizontalTextAlignment = TextAlignment.End;
                cell.LineBreakMode = LineBreakMode.NoWrap;
                cell.MaxLines = 1;
            }
            if (i == 5) { cell.LineBreakMode = LineBreakMode.NoWrap; cell.MaxLines = 1; }
            // Under dual pricing every caption gets the wider 7-by-5 margin; otherwise only the
            // two money captions do, and the rest get 5 on all sides.
            cell.Margin = DualActive || i is 6 or 7
                ? new Thickness(7 * factor, 5 * factor)
                : new Thickness(5 * factor);
            cell.VerticalOptions = LayoutOptions.Center;
            // The logical index goes through VisualCartColumn, as it does for row cells, so the
            // display order of columns can differ from the order of the captions array.
            header.Add(cell, VisualCartColumn(i), 0);
        }
        cartTable = new VerticalStackLayout { Spacing = 0 };
        displayed.Clear();
        swipeRows.Clear();
        mountedCartIndexes.Clear();
        // Both spacers start at zero height and are input-transparent, so they take no taps away
        // from the rows.
        cartBeforeSpace = new ContentView { InputTransparent = true, HeightRequest = 0 };
        cartAfterSpace = new ContentView { InputTransparent = true, HeightRequest = 0 };
        cartEmptyMessage = null;
        cartTable.Add(cartBeforeSpace);
        cartTable.Add(cartAfterSpace);
        cartScroll = new ScrollView
        {
            Content = cartTable,
            Orientation = ScrollOrientation.Vertical,
            BackgroundColor = Colors.Transparent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never
        };
        // A local copy is captured so that these handlers keep queuing viewport work for the
        // scroll view they were attached to, even after a later Cart() call replaces the
        // cartScroll field.
        var currentCartScroll = cartScroll;
        cartScroll.Scrolled += (_, _) =>
        {
            // Scrolling resets the double-tap state on every mounted row.
            foreach (var row in swipeRows.Values) row.ResetDoubleTap();
            QueueCartViewport(currentCartScroll);
        };
        cartScroll.SizeChanged += (_, _) => QueueCartViewport(currentCartScroll);
        RebuildRows();
        // ZIndex 1 draws the scroll view above sibling views left at the default of 0.
        cartScroll.ZIndex = 1;
        // The checkout notice starts hidden; its "Next sale" button runs ResolveCheckout, the same
        // step PrepareForNewItem takes before a new item on a settled sale.
        checkoutNotice = G([2, 1], [1], 6);
        checkoutNotice.HeightRequest = Math.Max(64, 62 * factor);
        checkoutNotice.Padding = 6;
        checkoutNotice.BackgroundColor = PosTheme.C(appearance.HeaderTop);
        // The message colour comes from AppearanceContrast.Readable, given white and the header
        // and text colours.
        checkoutMessage = L("",14,null,true); checkoutMessage.FontSize=Math.Max(14,14*factor); checkoutMessage.TextColor = AppearanceContrast.Readable(Colors.White, PosTheme.C(appearance.HeaderTop), PosTheme.C(appearance.HeaderBottom), PosTheme.C(appearance.Text)); checkoutMessage.VerticalOptions = LayoutOptions.Center;
        checkoutNotice.Add(checkoutMessage);
        checkoutAction = B("Next sale","green",null,13,() => ResolveCheckout());
        checkoutAction.SetFontSize(Math.Max(14,14*factor));
        checkoutNotice.Add(checkoutAction, 1, 0);
        checkoutNotice.IsVisible = false;
        // The star row holds the header, rows, watermark and checkout notice; the auto row below
        // holds the quick actions and the modifier edit button.
        var cart = new Grid();
        cart.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        cart.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The watermark is left out in SuperLite mode, and the last argument repeats the header's
        // minimum height.
        cart.Add(new CartPanelLayout(
            header,
            cartScroll,
            appearance.SuperLite ? null : new CartWatermark(appearance),
            checkoutNotice,
            Math.Max(48, 48 * factor)));
        var cartFooter = new VerticalStackLayout { Spacing = 0 };
        cartFooter.Children.Add(CreateCartQuickActions());
        cartFooter.Children.Add(CreateCartModifierEditButton());
        cart.Add(cartFooter, 0, 1);
        return Surface(cart, 0);
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always a period whatever the
    /// device locale; for example, 3.5m becomes "3.50".
    /// </summary>
    static string N(decimal value, string format = "0.00") => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the swipeable row for one line; index is the line's position in the display and sets
    /// the even or odd background.
    /// </summary>
    CartSwipeRow CreateCartRow(DetailLine item, int index)
    {
        var widths = CartColumnWidths();
        var cells = CartCells(item, index);
        // A line with a ModifierParentId belongs to another line: it is drawn in the smaller font,
        // and its name cell is indented 19 instead of 7.
        bool modifier = item.ModifierParentId != Guid.Empty;
        var row = G(widths, [1], 0);
        row.HeightRequest = CartRowHeight(item);
        // A manager-authorized line gets a second auto-height row for the authorization note added
        // below.
        if (item.AgeAuthorizedAt != null) row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var rowColor = PosTheme.C(index % 2 == 0 ? appearance.RowEven : appearance.RowOdd);
        row.BackgroundColor = rowColor;
        for (int i = 0; i < cells.Length; i++)
        {
            // Modifier lines and column 2 use size 12, other cells 13; a line with Borrador equal
            // to 1 is muted and struck through.
            var cell = L(cells[i], modifier || i == 2 ? 12 : 13, item.Borrador == 1 ? appearance.Muted : appearance.Text);
            if (i is 6 or 7) cell.HorizontalTextAlignment = TextAlignment.End;
            cell.LineBreakMode = LineBreakMode.TailTruncation;
            cell.VerticalOptions = LayoutOptions.Center;
            if (item.Borrador == 1) cell.TextDecorations = TextDecorations.Strikethrough;
            cell.Margin = new Thickness((modifier && i == 1 ? 19 : 7)*factor, 0, 7*factor, 0);
            row.Add(cell, VisualCartColumn(i));
            // Each cell gets a one-unit BoxView at its right edge in the same visual column,
            // serving as the column divider.
            row.Add(new BoxView { Color=PosTheme.C(appearance.Border), WidthRequest=1, HorizontalOptions=LayoutOptions.End, InputTransparent=true }, VisualCartColumn(i));
        }
        if (item.AgeAuthorizedAt != null)
        {
            // The authorization time is converted to local time and formatted with the invariant
            // culture, so the month/day/year pattern is the same on any locale.
            var note = L("Manager authorized · " + item.AgeAuthorizedAt.Value.ToLocalTime().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 11, "#F2BD63");
            note.Margin = new Thickness(7*factor, 0, 7*factor, 3);
            note.LineBreakMode = LineBreakMode.TailTruncation;
            SemanticProperties.SetDescription(note, "Item manager authorization date");
            // The note goes in grid column 1 of the second row and spans every remaining column;
            // this column is not mapped through VisualCartColumn.
            row.Add(note, 1, 1);
            Grid.SetColumnSpan(note, widths.Length - 1);
        }
        // Every callback captures the line number (and LineId for quick actions), so each row acts
        // on its own line whatever the selection is when it fires.
        var swipeRow = new CartSwipeRow(row, rowColor,
            () => SelectLine(item.Noline),
            () => RemoveLine(item.Noline),
            () => EditLine(item.Noline, true),
            () => EditLine(item.Noline, false),
            PosTheme.C(appearance.Selection), PosTheme.C(appearance.SelectionText),
            () => OpenCartQuickActions(item.Noline, item.LineId));
        // The first flag marks lines in the highlighted modifier group and the second marks the
        // selected line itself.
        swipeRow.SetSelected(highlightedCartLines.Contains(item.Noline), selectedLine == item.Noline);
        return swipeRow;
    }

    /// <summary>
    /// A printer notice counts as an error and also takes the hint's place ahead of the status
    /// text.
    /// </summary>
    bool HasStatusError => printerNotice.Length > 0 || statusIsError;
    Color FooterErrorColor => AppearanceContrast.Readable(Color.FromArgb("#FF7B7B"), Color.FromArgb(appearance.HeaderTop), Color.FromArgb(appearance.HeaderBottom), AppAppearance.Text);
    void RefreshStatusHint()
    {
        if (hint == null) return;
        hint.Text = printerNotice.Length > 0 ? printerNotice : statusText;
        hint.TextColor = HasStatusError ? FooterErrorColor : Color.FromArgb("#99DCFF");
    }
    /// <summary>
    /// The text is first passed through TechnicalAlerts.Include, then stored, shown in the hint,
    /// queued into the sale state and, on the kiosk, sent as the kiosk notice.
    /// </summary>
    void Status(string text, bool error = false)
    {
        text = TechnicalAlerts.Include(text);
        statusText = text;
        statusIsError = error;
        RefreshStatusHint();
        QueueSaleState();
        if (Kiosk)
        {
            kioskNotice = text;
            SendKioskState();
        }
    }

    void StatusError(string text) => Status(text, true);

    void SelectHint() => Status("Select a product line first.");

    /// <summary>
    /// Only a change to a different line clears the quick-action target and pending double taps;
    /// reselecting the same line keeps them. The highlight is recomputed so a line and its
    /// modifiers show as one group, and the swipe hint depends on the Restaurant mode.
    /// </summary>
    void SelectLine(int id)
    {
        if (selectedLine != id)
        {
            cartQuickActionTarget = null;
            foreach (var row in swipeRows.Values) row.ResetDoubleTap();
        }
        selectedLine = id;
        highlightedCartLines = PosModifierSelectionGroup.Highlight(lines, selectedLine);
        foreach (var item in swipeRows) item.Value.SetSelected(highlightedCartLines.Contains(item.Key), selectedLine == item.Key);
        RefreshCartModifierEditButton();
        RefreshCartQuickActions();
        Status(Restaurant
            ? "Swipe left: Void   ·   Swipe right: Quantity / Price / Modify"
            : "Swipe right: Void   ·   Swipe left: Price / Quantity");
        FocusCode();
    }

    /// <summary>
    /// With nothing selected, the first displayed line is chosen whatever the step; otherwise the
    /// move is clamped, so with 5 lines on the last (index 4), a step of +1 gives 5 and clamps back
    /// to 4.
    /// </summary>
    void MoveSelection(int step)
    {
        if (lines.Count == 0) return;
        var cardItems = CartDisplayLines;
        int current = cardItems.ToList().FindIndex(x => x.Noline == selectedLine);
        int next = current < 0 ? 0 : current + step;
        next = Math.Clamp(next, 0, cardItems.Count - 1);
        SelectLine(cardItems[next].Noline);
        ScrollToSelected(false);
    }

    /// <summary>
    /// The single path for committing cart changes. It refuses without a session or when items
    /// can't be edited, and keeps the sale id for recovery. pendingWrites stays raised for the
    /// whole command, which makes CheckPrice refuse, and the finally block lowers it even on
    /// failure.
    /// </summary>
    async Task Write(Func<CartSession, Task> command, bool highlightAcceptedItem = false)
    {
        if (session == null)
        {
            StatusError("The local sale is not available yet.");
            return;
        }
        if (!CanEditItems()) return;
        var completionSaleId = session.Current.Header.SaleId;
        // The ids of the existing lines are taken before the command runs, so RecordCartAddition
        // can tell which lines the command added.
        HashSet<Guid>? previousIdentities = highlightAcceptedItem
            ? session.Current.Lines.Select(x => x.LineId).ToHashSet()
            : null;
        pendingWrites++;
        try
        {
            await command(session);
            await RefreshEwicEstimate();
            RebuildRows();
            UpdateTotals();
            if (previousIdentities != null) RecordCartAddition(previousIdentities);
            ScrollToSelected(highlightAcceptedItem);
            // The saved message depends on the mode: commercial, training (no catalog) or a local
            // draft.
            Status(Commercial
                ? "Saved"
                : catalog == null
                    ? "Saved locally · TRAINING · No live payments"
                    : "Draft saved locally · No live payments");
            // A command that settles the tender completes the sale here. In commercial mode the
            // receipt must be sent first, and a failed send stops before the completed-sale
            // screen; in training mode the screen is shown directly, and a non-commercial sale
            // with a catalog shows nothing here.
            if (session.Current.Header.Status == "TenderSettled")
            {
                if (Commercial)
                {
                    if (!await SendCommercialReceipt()) return;
                    await ShowCompletedSale();
                }
                else if (catalog == null)
                {
                    await ShowCompletedSale();
                }
            }
        }
        catch (Exception error)
        {
            // Recovery of a paid completion gets the first chance with the sale id captured before
            // the command; if it handles the error, no message is shown. Otherwise the message is
            // chosen by exception type.
            if (await RecoverPaidCompletion(completionSaleId, error, "LocalSaleCommand"))
                return;
            if (error is SaleConflictException)
                await Message("Sale changed in another window", "Reopen OblaRo to reload the saved sale before continuing.");
            else if (error is InvalidOperationException)
                await Message("Operation unavailable", UserFacingMessages.Text(error.Message));
            else if (error is ArgumentException)
                await Message("Invalid value", UserFacingMessages.Text(error.Message));
            else
                await Message("Unable to save", "The change was not accepted. Check access to the local Data folder and try again.");
        }
        finally
        {
            pendingWrites--;
            FocusCode();
        }
    }

    /// <summary>
    /// Keys are ignored while the page is inactive, a dialog is editing, or the restaurant payment
    /// panel is visible.
    /// </summary>
    void Key(string key)
    {
        if (!active || editing) return;
        if (RestaurantPaymentVisible) return;
        if (key == "Enter")
        {
            if (buffer.Length > 0)
            {
                // The buffer is cleared before AddCode starts and is not awaited, so keys typed
                // during the lookup begin a new code.
                var code = buffer;
                buffer = "";
                UpdateInput();
                _ = AddCode(code);
            }
        }
        else if (key == "Backspace")
        {
            // Backspace removes the last character and does nothing on an empty buffer.
            if (buffer.Length > 0) buffer = buffer[..^1];
            UpdateInput();
        }
        else if (buffer.Length + key.Length <= 17)
        {
            buffer += key;
            UpdateInput();
        }
        FocusCode();
    }

    void UpdateInput()
    {
        QueueSaleState();
        if (codeEntry != null)
        {
            codeEntry.Text = PosCodeInput.Display(buffer);
            FitCodeInput();
        }
    }

    /// <summary>
    /// Sizes the code entry font to its width after 28 is reserved. Empty text uses available/8.5
    /// clamped to 10–14, so width 148 gives 120/8.5 ≈ 14.1, clamped to 14. With text it divides by
    /// max(7, length) × 0.62: width 228 with 12 characters gives 200/7.44 ≈ 26.9, clamped to
    /// max(18, 26×factor), which is 26 at factor 1.
    /// </summary>
    void FitCodeInput()
    {
        if (codeEntry == null || codeEntry.Width <= 0) return;
        double available = Math.Max(1, codeEntry.Width - 28);
        codeEntry.FontSize = string.IsNullOrEmpty(codeEntry.Text)
            ? Math.Clamp(available / 8.5, 10, 14)
            : Math.Clamp(available / (Math.Max(7, codeEntry.Text.Length) * 0.62), 12, Math.Max(18, 26 * factor));
    }

    /// <summary>
    /// With digits buffered, the key sets the quantity for the next item, from 1 to 99; the buffer
    /// is cleared whether or not the number was accepted. With an empty buffer it opens the
    /// quantity edit for the selected line, or asks for a selection.
    /// </summary>
    void QuantityKey()
    {
        if (editing) return;
        if (buffer.Length > 0)
        {
            if (int.TryParse(buffer, out int quantity) && quantity is > 0 and <= 99)
            {
                pendingQuantity = quantity;
                Status($"Next item quantity: {quantity}");
            }
            else StatusError("Quantity must be from 1 to 99.");
            buffer = "";
            UpdateInput();
            FocusCode();
        }
        else if (selectedLine is int id) EditLine(id, false);
        else SelectHint();
    }

    /// <summary>
    /// The menu note is captured before any await. Catalog lookups are serialized by the scans
    /// semaphore, so a second scan waits for the first; the page state is checked again once the
    /// wait is over. Returns inside the try still release the semaphore in the finally block.
    /// </summary>
    async Task AddCode(string code)
    {
        var menuNote = menuNotes.Capture(null);
        if (catalog != null)
        {
            await scans.WaitAsync();
            try
            {
                if (posInstallation == null)
                {
                    Status("Reopen OblaRo to load the POS configuration.");
                    return;
                }
                if (!active || editing || IsModalOpen || session == null) return;
                // The sale id is taken before the lookup and compared after it, so a product found
                // for a sale that has since changed is not added to the new one.
                var scanSale = session.Current.Header.SaleId;
                var input = PosBarcode.Prepare(code, posInstallation.Barcodes, false);
                if (input.Recall) { await SuspendRecall(input.Original); return; }
                if (!input.Accepted) { StatusError("Invalid item code."); return; }
                var product = await catalog.FindAsync(input.Code, posInstallation);
                if (!active || editing || IsModalOpen || session.Current.Header.SaleId != scanSale)
                {
                    Status("Sale changed during lookup · Scan the item again when ready");
                    return;
                }
                if (product == null) { await MissingCatalogItem(input.Code); return; }
                await AddCatalogProduct(product, menuNote);
            }
            catch (Exception error) when (error is IOException or InvalidOperationException)
            {
                await Message("Item lookup failed", UserFacingMessages.Text(error.Message));
            }
            finally
            {
                scans.Release();
            }
            return;
        }
        // Without a catalog, codes beginning with "4444" go to SuspendRecall, and the others must
        // match a sample barcode exactly.
        if (code.StartsWith("4444", StringComparison.Ordinal)) { await SuspendRecall(code); return; }
        var item = TrialProduct.All.FirstOrDefault(x => x.Barcode == code);
        if (item == null) { StatusError("Item not found in the sample catalog: " + code); return; }
        await AddProduct(item);
    }

    /// <summary>
    /// Searching needs a catalog, configuration, session and the Search authorization. editing is
    /// held while the browser is open, and a section that isn't a whole number searches with no
    /// section id.
    /// </summary>
    async Task SearchCatalog(string section)
    {
        if (editing || catalog == null || posInstallation == null || session == null) return;
        if (!await Authorize(PosOperation.Search)) return;
        editing = true;
        PosProduct? chosen = null;
        try
        {
            var sectionId = int.TryParse(section, out var parsed) ? parsed : (int?)null;
            var browser = new ProductSearchPage((query, mode, page, cancellation) =>
                catalog.SearchPageAsync(query, mode, page, sectionId, cancellation),
                posInstallation.PriceLevel);
            await ShowDialogAsync(browser);
            chosen = await browser.Answer;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException)
        {
            await DisplayAlertAsync("Catalog unavailable",
                UserFacingMessages.Text(error.Message), "OK");
        }
        finally
        {
            editing = false;
            FocusCode();
        }

        // The chosen product is added after the finally block has cleared editing, which
        // AddCatalogProduct requires before it will proceed.
        if (chosen != null) await AddCatalogProduct(chosen);
    }

    async Task CheckPrice()
    {
        // The price check is refused while data is loading or any cart write is still pending.
        if (editing || loading || loadingProductList || pendingWrites != 0) return;
        if (catalog != null && posInstallation == null) return;
        editing = true;
        string? code = null;
        try
        {
            // Without an installation, a fixed set of default barcode rules is used.
            var barcodeRules = posInstallation?.Barcodes ?? new BarcodeRules(false, false, false, false, false, false, 1, 2, "", 3, 5, 8, 4);
            // The sample catalog lookup wraps a matching sample product as a PriceCheckItem, and
            // returns null when nothing matches.
            var page = new PriceCheckPage(barcodeRules, (scanned, token) =>
                catalog != null
                    ? catalog.CheckPriceAsync(scanned, barcodeRules, token)
                    : Task.FromResult(TrialProduct.All.FirstOrDefault(x => x.Barcode == scanned) is { } trial
                        ? new PriceCheckItem(trial.Barcode, trial.Name, trial.Price, true, false, trial.Taxable)
                        : null));
            await ShowDialogAsync(page);
            code = await page.Answer;
        }
        finally
        {
            editing = false;
            // The keypad buffer is cleared whether the check was answered or cancelled.
            buffer = "";
            UpdateInput();
            FocusCode();
        }
        // A code returned by the price check is added as though it had been scanned.
        if (code != null) await AddCode(code);
    }

    /// <summary>
    /// A catalog without availability checking counts every product as available. The check has
    /// eight seconds; a timeout or I/O failure shows the lookup message, and an unavailable product
    /// also clears the pending quantity. Both cases return false.
    /// </summary>
    async Task<bool> CatalogProductAvailable(int id)
    {
        if (catalog is not IPosProductAvailability availability) return true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            if (await availability.IsProductAvailableAsync(id, timeout.Token)) return true;
            pendingQuantity = 0;
            StatusError("Item not found · Choose another product");
        }
        catch (Exception error) when (error is IOException or OperationCanceledException)
        {
            StatusError("Product lookup unavailable · Try again");
        }
        return false;
    }

    /// <summary>
    /// Adds a catalog product through the steps it needs: department workflows, age, weight,
    /// quantity, price, offer, surcharge and modifiers. The kiosk screen passes the modifier
    /// choices, quantity and extra counts it collected; the other callers leave them null.
    /// </summary>
    async Task AddCatalogProduct(PosProduct product, PosMenuNote? note = null,
        PosModifierCatalog? modifiers = null, IReadOnlyList<string>? selected = null, int? quantity = null,
        IReadOnlyDictionary<string, int>? counts = null, IReadOnlyDictionary<string, decimal>? extraPrices = null)
    {
        if (editing || session == null || catalog == null || posInstallation == null) return;
        if (!await PrepareForNewItem()) return;
        var config = posInstallation;
        // Coupon and cash-in or cash-out departments build their own lines.
        if (DepartmentCoupons.Matches(product, config.CouponDepartment)) { await AddDepartmentCoupon(product); return; }
        var direction = DepartmentCash.Direction(product.Department, config.PayinDepartment, config.PayoutDepartment);
        if (direction != DepartmentCashDirection.None) { await AddDepartmentCash(product, direction); return; }
        if (!await CatalogProductAvailable(product.Id)) return;
        // The snapshot taken here is what the final conflict check and the offer count refer to.
        var before = session.Current;
        // A quantity passed by the kiosk takes precedence, and the pending keypad quantity is
        // consumed either way.
        decimal requested = quantity ?? pendingQuantity;
        pendingQuantity = 0;
        // A tare id of 0 means no container; an id that is not found leaves null.
        var tare = product.TareId == 0 ? 0m : config.Tares?.SingleOrDefault(x => x.Id == product.TareId)?.Weight;
        // tare is null when the tare id isn't found; a positive tare is accepted only on an item
        // sold by weight (Deli not 0).
        if (tare is null || tare > 0 && product.Deli == 0)
            throw new InvalidOperationException("This item's tare is missing or assigned to an item that is not sold by weight. Review it in Items.");
        // Embedded-price labels already carry the net amount, so no container tare is taken off.
        var enteredTare = product.EmbeddedPrice.HasValue ? 0m : tare.Value;
        // SingleOrDefault also throws if more than one deposit or surcharge entry matches.
        var deposit = config.Deposits?.SingleOrDefault(x => x.Id == product.DepositId);
        var surcharge = config.Surcharges?.SingleOrDefault(x => x.Section == product.Section);
        if (product.SectionCharge > 0 && surcharge is null)
            throw new InvalidOperationException("Reopen OblaRo to load this section's surcharge schedule.");
        if (product.DepositId != 0 && deposit is null)
            throw new InvalidOperationException("The item's configured container deposit was not found.");

        // Runs one numeric dialog with editing set and returns its answer, which callers treat as
        // cancelled when null.
        async Task<decimal?> Ask(NumericEntryDialog dialog)
        {
            editing = true;
            try
            {
                await ShowDialogAsync(dialog);
                return await dialog.Answer;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }

        DateTimeOffset? ageAuthorizedAt = null;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A verified age is remembered only for the day it was checked.
        if (ageVerifiedOn != today) verifiedAge = 0;
        // For example, a customer verified as 21 earlier today passes an 18-year item with no
        // dialog, while a 21-year item after an 18 verification asks again.
        if (config.AskAge && product.MinimumAge > verifiedAge)
        {
            // Manager authorization is offered to the dialog only when the catalog implements
            // IPosMasterAccess.
            var ageDialog = new AgeVerificationPage(product.Name, product.MinimumAge,
                config.ReceiptFormat.Departments?.GetValueOrDefault(product.Department) ?? "Department " + product.Department,
                catalog is IPosMasterAccess master ? master.AuthorizeMasterAsync : null);
            int? age;
            editing = true;
            // Identification scans reach only the age dialog published here.
            Volatile.Write(ref liveAgeDialog, ageDialog);
            try
            {
                await ShowDialogAsync(ageDialog);
                age = await ageDialog.Answer;
            }
            finally
            {
                Volatile.Write(ref liveAgeDialog, null);
                editing = false;
                FocusCode();
            }
            // Cancelling also clears the remembered age, so the next restricted item asks again.
            if (age == null)
            {
                verifiedAge = 0;
                return;
            }
            // A manager override approves only this item; only a customer's age is remembered.
            if (ageDialog.ManagerAuthorizedAt == null)
            {
                verifiedAge = age.Value;
                ageVerifiedOn = today;
            }
            ageAuthorizedAt = ageDialog.ManagerAuthorizedAt;
        }

        // With ValueFeeC set, Price 1 is both price and Vprice whatever the price level.
        var presentation = config.ValueFeeC > 0
            ? new ItemPresentation(product.Presentations[0].Price, product.Presentations[0].Price, 1, "")
            : product.Presentation(config.PriceLevel);
        // Any preset quantity counts, whether from the keypad or from the kiosk.
        bool hadQuantity = requested > 0;
        decimal count = hadQuantity ? requested : 1m;
        decimal price = presentation.Price;
        // Any of these makes the line more than a plain scan, so it is not posted line by line.
        bool special = product.AskQuantity || product.AskPrice || product.Deli != 0 || hadQuantity ||
            product.SelectedPresentation != 0 || config.PriceLevel > 1 || surcharge is not null;
        bool acceptedLiveWeight = false;
        if (product.Deli != 0)
        {
            if (product.EmbeddedPrice is { } embedded)
            {
                // The label value divided by the unit price gives the weight, e.g. 7.50 at 2.50 per
                // lb is 3.0000 lb. With no unit price the label value is the price of one unit.
                count = price == 0 ? 1m : Pos01Calculator.Numeric(embedded / price, 4);
                if (price == 0) price = embedded;
            }
            else
            {
                // The plan combines the scanner and scale modes, the ask-price flag, the unit
                // price and the current gross weight.
                var plan = PosWeightEntry.Plan(config.ScannerMode, config.ScaleMode, product.AskPrice, price, CurrentGrossWeight);
                price = plan.InitialPrice;
                // The current reading is taken directly only when it exceeds the tare.
                if (plan.AcceptCurrentWeight && plan.InitialWeight > enteredTare)
                {
                    count = PosTare.NetWeight(plan.InitialWeight, enteredTare);
                    acceptedLiveWeight = true;
                }
                else
                {
                    var weightPage = new WeightEntryPage(product.Name, plan,
                        ProductImages.Resolve(config.ImageRoot, product.Image), enteredTare,
                        plan.Mode != WeightEntryMode.Manual ? () => CurrentDeviceGrossWeight : null);
                    decimal? measured;
                    editing = true;
                    // Scale readings reach the weight dialog only while it is the live one.
                    liveWeightDialog = weightPage;
                    try
                    {
                        await ShowDialogAsync(weightPage);
                        measured = await weightPage.Answer;
                    }
                    finally
                    {
                        liveWeightDialog = null;
                        editing = false;
                        FocusCode();
                    }
                    if (measured == null) return;
                    count = measured.Value;
                    // The weight dialog's unit price replaces the price and Vprice, since the
                    // price may be entered or changed there.
                    price = weightPage.UnitPrice;
                    acceptedLiveWeight = weightPage.AcceptedLiveWeight;
                    presentation = presentation with { Vprice = price };
                }
            }
        }
        else if (product.AskQuantity && !hadQuantity)
        {
            // The quantity dialog appears only when no quantity was preset; a cancel ends the add.
            var entered = await Ask(new NumericEntryDialog(product.Name, 0m, PosNumericMode.Quantity, false, 0m, "Quantity"));
            if (entered == null) return;
            count = entered.Value;
        }
        if (product.Deli == 0 && product.AskPrice)
        {
            // The price may not be set below the product's absolute cost.
            var entered = await Ask(new NumericEntryDialog(product.Name, price, PosNumericMode.Price, false,
                Math.Abs(product.Cost), "Price"));
            if (entered == null) return;
            price = entered.Value;
        }

        PosSplitOffer? configuredOffer = null, splitOffer = null;
        int splitUnits = 0;
        string splitPrice = "";
        // Offers are skipped for embedded-price labels, and the offer lookup has 15 seconds.
        if (product.HasOffer && product.EmbeddedPrice == null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            configuredOffer = await catalog.OfferAsync(product.Id, timeout.Token);
            if (configuredOffer != null)
            {
                // The offer price depends on how many of this product the sale already holds.
                price = configuredOffer.NextPrice(before.Lines.Count(x => x.Id == product.Id));
                presentation = presentation with { Vprice = price };
                splitPrice = configuredOffer.SplitPrice;
                special = true;
                // Only a whole quantity above 1 of an item not sold by weight is split across offer
                // units.
                if (hadQuantity && product.Deli == 0 && count > 1m)
                {
                    splitOffer = configuredOffer;
                    // splitUnits is the whole-number quantity that AddSplitOfferAsync spreads
                    // across offer units.
                    splitUnits = (int)count;
                }
            }
        }
        if (surcharge != null)
        {
            // The surcharge follows the local time of day; Price is kept to 2 places, Vprice to 5.
            var at = TimeOnly.FromDateTime(DateTime.Now);
            price = Pos01Calculator.Numeric(surcharge.Apply(price, at), 2);
            presentation = presentation with { Vprice = Pos01Calculator.Numeric(surcharge.Apply(presentation.Vprice, at), 5) };
        }
        ZeroPriceChoice? zeroPrice = null;
        // Split-price offers are left out because they expect a zero base price.
        if (config.AskZeroPrice && product.Deli == 0 && price == 0 && splitPrice.Length == 0)
        {
            var entered = await Ask(new NumericEntryDialog(product.Name, 0m, PosNumericMode.Price, false,
                Math.Abs(product.Cost), "Set item price"));
            // Zero or a cancelled entry keeps the item at price zero instead of stopping the add.
            if (entered is > 0m)
            {
                // The entered price is saved to the catalog only at the end, after the line has
                // been accepted into the cart.
                zeroPrice = ZeroPriceChoice.Create(product, config.Taxes, entered.Value);
                price = zeroPrice.Price;
                presentation = presentation with { Vprice = zeroPrice.Vprice };
                special = true;
            }
        }
        // The kiosk screen brings its own choices; elsewhere they are chosen here.
        if (modifiers == null && !Kiosk && product.Deli == 0 && catalog is IPosModifierCatalog modifierCatalog)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            modifiers = await modifierCatalog.LoadModifiersAsync(product.Id, timeout.Token);
            if (modifiers.Groups.Count > 0)
            {
                // An item with modifier groups needs a whole quantity from 1 to 99; for example,
                // an entered quantity of 2.5 is refused.
                if (count < 1m || count > 99m || count != decimal.Truncate(count))
                    throw new InvalidOperationException("Choose a whole quantity from 1 to 99 for an item with modifiers.");
                var dialog = new CashierModifierDialog(product.Name, modifiers, config.ImageRoot, product.Image, count,
                    fillRestaurantPane: Restaurant);
                IReadOnlyList<string>? chosen;
                editing = true;
                try
                {
                    // The answer is awaited first, and the panel task after it, so the panel has
                    // finished before the add continues.
                    var show = ShowModifierPanelAsync(dialog);
                    chosen = await dialog.Answer;
                    await show;
                }
                finally
                {
                    editing = false;
                    FocusCode();
                }
                if (chosen == null) return;
                // The modifier dialog may change the quantity, so its value replaces the earlier
                // count.
                count = dialog.Quantity;
                selected = chosen;
                // A single unit has nothing to split across the offer.
                if (count == 1m) splitOffer = null;
            }
        }
        // The dialogs above wait on people, so the line is added only to the sale they started on.
        if (session.Current.Header.SaleId != before.Header.SaleId || session.Current.Header.Revision != before.Header.Revision)
        {
            Status("Sale changed during product entry · Choose the item again when ready");
            return;
        }
        if (modifiers != null) RememberCartTrack(modifiers);
        var item = product.Line(count, price, presentation, deposit) with
        {
            Splitprice = splitPrice, Cparent = note?.Text ?? "", Tweight = enteredTare, AgeAuthorizedAt = ageAuthorizedAt,
            RestaurantGuest = Restaurant ? RestaurantGuestSelection.ForEntry(before, restaurantGuest) : 0
        };
        // The refund flag is cleared only inside Write after acceptance, so a failed add leaves it
        // set for the next item.
        if (refundNext)
        {
            item = item with { Refund = 1, Descrip = "* REFUND * " + item.Descrip };
            special = true;
        }
        Guid? acceptedId = null;
        // The add method is chosen in order: kiosk configured units with counts, several
        // configured units, a split offer, one configured unit, a quick kiosk scan, then a plain
        // scan. A plain scan posts line by line for non-weighed items when ValueFeeC is set, and
        // otherwise when LineByLine is set and the line is not special.
        await Write(async cart =>
        {
            if (Kiosk && modifiers?.Groups.Count > 0 && counts != null)
                acceptedId = await cart.AddKioskConfiguredProductsAsync(item, modifiers, selected ?? Array.Empty<string>(),
                    (int)count, counts, extraPrices!, splitOffer ?? configuredOffer);
            else if (modifiers?.Groups.Count > 0 && count > 1)
                acceptedId = await cart.AddKioskConfiguredProductsAsync(item, modifiers, selected ?? Array.Empty<string>(),
                    (int)count, splitOffer ?? configuredOffer);
            else if (splitOffer != null)
            {
                await cart.AddSplitOfferAsync(item, splitOffer, splitUnits, item.Price, item.Vprice);
                // AddSplitOfferAsync returns no id, so the accepted line is the one appended last.
                acceptedId = cart.Current.Lines.Last().LineId;
            }
            else if (modifiers?.Groups.Count > 0)
                acceptedId = await cart.AddConfiguredProductAsync(item, modifiers, selected ?? Array.Empty<string>());
            else if (Kiosk && quantity.HasValue && !product.Rename && !product.AskPrice && !product.AskQuantity)
                acceptedId = await cart.ScanKioskProductAsync(item);
            else
                acceptedId = await cart.ScanAsync(item, config.ValueFeeC > 0 ? item.Deli == 0 : config.LineByLine && !special);
            // Single throws if the accepted id is not in the cart, so the later steps run only
            // after the line is confirmed present.
            selectedLine = cart.Current.Lines.Single(x => x.LineId == acceptedId).Noline;
            // The menu note is marked accepted and the refund flag cleared only after the line is
            // confirmed present.
            if (note != null) menuNotes.Accepted(note);
            refundNext = false;
            // The confirmation sound plays only for a live weight read through a Legacy-protocol
            // scale input.
            var inputs = config.SerialInput?.Inputs;
            // The protocol of the scale input is used, falling back to the scanner input when no
            // scale input is configured.
            if (acceptedLiveWeight && (inputs?.FirstOrDefault(x => x.Role == PosSerialRole.Scale)
                    ?? inputs?.FirstOrDefault(x => x.Role == PosSerialRole.Scanner))?.Protocol == PosSerialProtocol.Legacy)
                PosWeightSound.Confirm();
        }, true);
        // Write handles its own errors, so a failed add leaves acceptedId null and skips the
        // rename and the zero-price save; both also need the line to still be in the cart.
        if (acceptedId is not { } accepted || session.Current.Lines.FirstOrDefault(x => x.LineId == accepted) is not { } added) return;
        if (product.Rename)
        {
            string? name;
            editing = true;
            try
            {
                var entry = new DescriptionEntryDialog(added.Descrip);
                await ShowDialogAsync(entry);
                name = await entry.Answer;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
            // The new description is a second Write, and a cancelled entry keeps the catalog name.
            if (name != null) await Write(cart => cart.ChangeDescriptionAsync(added.LineId, name));
        }
        if (zeroPrice != null) await SaveZeroCatalogPrice(zeroPrice);
    }

    /// <summary>
    /// A completed sale is closed the same way as the Next sale button before a new item starts
    /// the next one; the item is refused while the sale cannot take items.
    /// </summary>
    async Task<bool> PrepareForNewItem()
    {
        // Both settled statuses are resolved first, and the check on whether items can be edited
        // is then made on the sale that results.
        if (session?.Current.Header.Status is "CashSettled" or "TenderSettled") await ResolveCheckout();
        return CanEditItems();
    }

    /// <summary>
    /// Adds an item from the sample catalog. The quantity is the pending keypad quantity, or 1 when
    /// it is zero; weighed items instead take the quantity and unit price from a weight dialog with
    /// zero modes, and a cancel ends the add.
    /// </summary>
    async Task AddProduct(TrialProduct product)
    {
        if (editing || session == null) return;
        if (!await PrepareForNewItem()) return;
        decimal quantity = pendingQuantity == 0 ? 1 : pendingQuantity;
        pendingQuantity = 0;
        decimal price = product.Price;
        if (product.Weighed)
        {
            editing = true;
            try
            {
                var weightPage = new WeightEntryPage(product.Name, PosWeightEntry.Plan(0, 0, false, product.Price), null);
                await ShowDialogAsync(weightPage);
                var measured = await weightPage.Answer;
                if (measured == null) return;
                quantity = measured.Value;
                price = weightPage.UnitPrice;
            }
            finally
            {
                editing = false;
                FocusCode();
            }
        }
        // Price and Vprice are both set to the same price, the sample price or the dialog's unit
        // price.
        var item = product.Line(quantity) with { Price = price, Vprice = price };
        if (refundNext) item = item with { Refund = 1, Descrip = "* REFUND * " + item.Descrip };
        await Write(async cart =>
        {
            await cart.AddAsync(item);
            // The line appended last is selected as the one just added, and the refund flag is
            // cleared only once the add has succeeded.
            selectedLine = cart.Current.Lines.Last().Noline;
            refundNext = false;
        }, true);
    }
}
