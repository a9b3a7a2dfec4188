/*
 * Builds the saved-ticket browser as an embedded card, plus the tips settlement view and the
 * helpers that lay out the cart's totals panel. The browser keeps its state in locals captured by
 * nested functions. Every search box, filter, pager and on-screen key ends in RefreshTicketPage,
 * which lets only one query run at a time, queues at most one more, and throws away results that
 * come back after the card closed or the page moved. The changing flag stops handlers from
 * reacting while code itself sets the controls. The tips view reads saved PREAUTHs, runs a
 * POSTAUTH with a tip the cashier enters, and then reads the list again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using OblaRo.Kitchen;
using OblaRo.Sync;
using OblaRo.Remote;
using OblaRo.Storage;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace OblaRo.Wpf;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a task that completes only when Exit is pressed. "Other receipts", Vouchers and
    /// "Return by invoice" close the card without completing it.
    /// </summary>
    Task OpenPracticeTicketPanel(OriginalPosSession original)
    {
        // With asynchronous continuations, code awaiting the returned task does not run inline
        // inside the Exit button's click handler when TrySetResult is called.
        TaskCompletionSource answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked to the window's token, so cancelling either one cancels the queries started here.
        // It is cancelled on the first window resize after the card has closed.
        CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // closed is set by the card's close callback and checked after every await. busy means a
        // query is in flight. changing silences the control handlers while code sets the controls.
        bool closed = false, busy = false, dirty = false, changing = false;
        // page is zero-based and total is the match count of the last query. With pageSize 10, a
        // total of 25 gives pages 0-2.
        int generation = 0, page = 0, total = 0, pageSize = 10;
        string loadedInvoice = "";
        DateOnly? loadedDate = null;
        decimal? loadedAmount = null;
        ReceiptDocumentKind? loadedKind = null;
        ReceiptDocument? selected = null;
        // Replaced by the action ShowEmbeddedCard returns, once the card is shown at the end of
        // this method.
        Action close = () => { };
        // Each rendered tile is paired with its receipt so ChooseTicket can reset every border
        // before it highlights the chosen one.
        List<(ReceiptDocument Receipt, Border Tile)> tiles = [];

        PosGrid body = Ui.Grid("Auto,*,Auto,Auto", "*", 0, 12);
        body.Margin = new Thickness(14);
        // The body height is clamped between 520 and 720. A 900-pixel window gives 720, and a
        // 500-pixel window gives 520.
        body.Height = Math.Max(520, Math.Min(720, ActualHeight - 70));

        PosGrid topBar = Ui.Grid("52", "*,160,100", 10);
        Ui.Put(topBar, Ui.Text("Ticket", 30, true, "Ink"), 0, 0);
        // Ignored while a query runs. Otherwise it closes this card before it opens the register
        // report, and the returned task stays pending.
        Button other = Ui.Button("Other receipts", () =>
        {
            if (busy) return;
            close();
            ShowPracticeRegisterReport();
        }, "slate", "receipt", 15), exit = Ui.Button("Exit", () =>
        {
            if (busy) return;
            close();
            answer.TrySetResult();
        }, "red", "cancel", 17);
        Ui.HorizontalButton(other, 20);
        Ui.HorizontalButton(exit, 18);
        Ui.Put(topBar, other, 0, 1);
        Ui.Put(topBar, exit, 0, 2);
        Ui.Put(body, topBar, 0, 0);

        PosGrid panels = Ui.Grid("*", "1.05*,1.2*", 16);
        Ui.Put(body, panels, 1, 0);

        PosGrid search = Ui.Grid("Auto,Auto,Auto,*,Auto", "*", 0, 8);
        Ui.Put(panels, search, 0, 0);

        PosGrid invoiceRow = Ui.Grid("52", "*,104,106", 8);
        TextBox invoice = PosTextBox("# Invoice", 20, 11, out TextBlock invoiceHint);
        Ui.Put(invoiceRow, invoiceHint, 0, 0);
        Ui.Put(invoiceRow, invoice, 0, 0);
        // Created with empty actions. Their real handlers are attached through Click near the end
        // of the method.
        Button find = Ui.Button("Search", () => { }, "blue", "search", 15), clear = Ui.Button("Clear", () => { }, "orange", "broom", 15);
        Ui.HorizontalButton(find, 20);
        Ui.HorizontalButton(clear, 20);
        Ui.Put(invoiceRow, find, 0, 1);
        Ui.Put(invoiceRow, clear, 0, 2);
        Ui.Put(search, invoiceRow, 0, 0);

        PosGrid filterGrid = Ui.Grid("Auto", "1.05*,.85*,1.2*", 10);
        PosGrid dateCell = Ui.Grid("24,46", "*", 0, 4), dateRow = Ui.Grid("*", "*,Auto");
        Ui.Put(dateRow, Ui.Text("DATE", 12, true, "Muted"), 0, 0);
        // Starts checked, so the first page lists tickets of every date.
        CheckBox allDates = new()
        {
            Content = "All dates",
            IsChecked = true,
            FontSize = 12,
            MinHeight = 22,
            VerticalAlignment = VerticalAlignment.Center,
        };
        allDates.SetResourceReference(Control.ForegroundProperty, "Ink");
        Ui.Put(dateRow, allDates, 0, 1);
        Ui.Put(dateCell, dateRow, 0, 0);
        PosGrid datePicker = Ui.Grid("46", "*,46", 6);
        // Read-only and not focusable: the date changes only through the calendar popup, which a
        // click opens through OpenDatePicker.
        TextBox dateText = new()
        {
            Text = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            IsReadOnly = true,
            Focusable = false,
            FontSize = 15,
            Padding = new(12, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        PaintEditor(dateText);
        Ui.SetCornerRadius(dateText, new(6));
        System.Windows.Controls.Calendar calendar = new()
        {
            SelectedDate = DateTime.Today,
            DisplayDate = DateTime.Today,
            Background = Ui.Brush(Ui.Appearance.PanelTop),
            Foreground = Ui.Brush(Ui.Appearance.Text),
            BorderBrush = Ui.Brush(Ui.Appearance.Border),
            BorderThickness = new(1),
        };
        // StaysOpen false lets a click outside the popup close it without choosing a date.
        Popup datePopup = new()
        {
            Placement = PlacementMode.Bottom,
            PlacementTarget = datePicker,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        Border datePopupCard = Ui.Card(calendar, 7);
        datePopupCard.Padding = new Thickness(7);
        datePopup.Child = datePopupCard;
        // Toggles the popup, so a second press closes it.
        Button calendarButton = Ui.Button("", () => datePopup.IsOpen = !datePopup.IsOpen, "blue", null, 20);
        calendarButton.Content = new TextBlock
        {
            Text = "\uE787",
            FontFamily = new("Segoe MDL2 Assets"),
            FontSize = 21,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        calendarButton.Padding = new(0);
        calendarButton.ToolTip = "Choose date";
        Ui.SetCornerRadius(calendarButton, new(6));
        Ui.Put(datePicker, dateText, 0, 0);
        Ui.Put(datePicker, calendarButton, 0, 1);
        Ui.Put(dateCell, datePicker, 1, 0);
        Ui.Put(filterGrid, dateCell, 0, 0);
        PosGrid amountCell = Ui.Grid("24,46", "*", 0, 4);
        Ui.Put(amountCell, Ui.Text("AMOUNT", 12, true, "Muted"), 0, 0);
        TextBox amount = PosTextBox("All amounts", 17, 16, out TextBlock amountHint);
        PosGrid amountBox = Ui.Grid("46", "*", 0);
        Ui.Put(amountBox, amountHint, 0, 0);
        Ui.Put(amountBox, amount, 0, 0);
        Ui.Put(amountCell, amountBox, 1, 0);
        Ui.Put(filterGrid, amountCell, 0, 1);
        PosGrid typeCell = Ui.Grid("24,46", "*", 0, 4);
        Ui.Put(typeCell, Ui.Text("DOCUMENT TYPE", 12, true, "Muted"), 0, 0);
        ComboBox types = new()
        {
            FontSize = 15,
            MinHeight = 46,
            ItemsSource = new[] { "All types", "Sale / return", "Cancellation", "Account payment (RP)", "PINPAD response" },
            SelectedIndex = 0,
            Padding = new(10, 0, 8, 0),
        };
        PaintEditor(types);
        Ui.SetCornerRadius(types, new(6));
        Ui.Put(typeCell, types, 1, 0);
        Ui.Put(filterGrid, typeCell, 0, 2);
        Ui.Put(search, filterGrid, 1, 0);

        PosGrid header = TicketGrid();
        // Uses the same TicketGrid columns as the rows, so the headings line up with the tile
        // values. TOTAL and TYPE are right-aligned.
        string[] headings = ["INVOICE", "DATE", "TIME", "TOTAL", "TYPE"];
        for (int index = 0; index < headings.Length; index++)
        {
            TextBlock label = Ui.Text(headings[index], 11, true, "Muted");
            if (index >= 3) label.TextAlignment = TextAlignment.Right;
            Ui.Put(header, label, 0, index);
        }
        Ui.Put(search, header, 2, 0);
        StackPanel rows = new();
        ScrollViewer list = new()
        {
            Content = rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
        };
        Ui.Put(search, list, 3, 0);
        PosGrid pager = Ui.Grid("48", "56,*,56", 6);
        // The pager buttons also get empty actions here, and ChangePage is wired to them later
        // through Click.
        Button previous = Ui.Button("◀", () => { }, "slate", null, 19), next = Ui.Button("▶", () => { }, "blue", null, 19);
        TextBlock pageLabel = Ui.Text("", 13, false, "Muted");
        pageLabel.TextAlignment = TextAlignment.Center;
        pageLabel.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(pager, previous, 0, 0);
        Ui.Put(pager, pageLabel, 0, 1);
        Ui.Put(pager, next, 0, 2);
        Ui.Put(search, pager, 4, 0);

        PosGrid preview = Ui.Grid("Auto,*,Auto", "*", 0, 10);
        Ui.Put(panels, preview, 0, 1);
        Ui.Put(preview, Ui.Text("Receipt preview", 19, true, "Ink"), 0, 0);
        TextBlock status = Ui.Text("Reading saved tickets…", 14, false, "Muted");
        TextBox previewText = new()
        {
            Text = "Select a ticket to view its receipt.",
            IsReadOnly = true,
            FontFamily = new("Consolas"),
            FontSize = 15,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Ui.Brush("#FFFFFF"),
            Foreground = Ui.Brush("#17212B"),
            Padding = new(22, 18, 22, 18),
            BorderBrush = Ui.Brush("#DCE3E9"),
            BorderThickness = new(1),
        };
        Border previewStage = new()
        {
            Child = previewText,
            Background = Ui.Brush("#EEF2F5"),
            Padding = new(12),
            CornerRadius = new(10),
            BorderBrush = Ui.Brush("#36546D"),
            BorderThickness = new(1),
        };
        // Refits the preview only while a ticket is selected. ChooseTicket sets the width when a
        // ticket is first picked.
        previewStage.SizeChanged += (_, _) =>
        {
            if (selected is null) return;
            // Keeps 44 pixels for the stage's padding and border, clamped to 240-620. A 500-pixel
            // stage gives 456, and a 900-pixel stage gives 620.
            previewText.Width = Math.Max(240, Math.Min(620, previewStage.ActualWidth - 44));
        };
        Ui.Put(preview, previewStage, 1, 0);
        PosGrid previewActions = Ui.Grid("52,56", "*,*", 10, 8);
        // The Return button takes ReturnByInvoice as its action directly. Vouchers and Print are
        // wired through Click later.
        Button vouchers = Ui.Button("Vouchers", () => { }, "purple", "card", 16), printButton = Ui.Button("Print", () => { }, "green", "printer", 17), markReturn = Ui.Button("Return by invoice", ReturnByInvoice, "blue", "sale_return", 18);
        Ui.HorizontalButton(vouchers, 21);
        Ui.HorizontalButton(printButton, 21);
        Ui.HorizontalButton(markReturn, 22);
        Ui.Put(previewActions, vouchers, 0, 0);
        Ui.Put(previewActions, printButton, 0, 1);
        Ui.Put(previewActions, markReturn, 1, 0, 1, 2);
        Ui.Put(preview, previewActions, 2, 0);

        PosGrid footer = Ui.Grid("46", "*,130", 10);
        status.VerticalAlignment = VerticalAlignment.Center;
        Button keyboardButton = Ui.Button("Keyboard", () => { }, "slate", null, 16);
        Ui.Put(footer, status, 0, 0);
        Ui.Put(footer, keyboardButton, 0, 1);
        Ui.Put(body, footer, 2, 0);

        // Five rows of ten cells. BuildOnScreenKeyboard fills rows 0-3 with keys and row 4 with
        // the action buttons.
        PosGrid keyboard = Ui.Grid("*,*,*,*,*", "*,*,*,*,*,*,*,*,*,*", 5, 5);
        keyboard.Height = 210;
        keyboard.Visibility = Visibility.Collapsed;
        Ui.Put(body, keyboard, 3, 0);

        // The box that on-screen keys type into. It starts on the invoice box and follows focus
        // through InvoiceGotFocus and AmountGotFocus.
        TextBox keyboardInput = invoice;
        SizeChangedEventHandler? resize = null;
        // Set when a refresh is asked for while another is running. The running refresh's finally
        // block then starts one more, so quick typing costs at most one extra query.
        bool refreshQueued = false;
        // Resets the date and amount filters under changing, so the Checked and TextChanged
        // handlers do not start more refreshes.
        void ClearDateAndAmountFilters()
        {
            changing = true;
            allDates.IsChecked = true;
            amount.Text = "";
            amountHint.Visibility = Visibility.Visible;
            changing = false;
        }

        async Task LookupByInvoice(string invoiceText)
        {
            // Text that is not a whole number cannot match any invoice: the date and amount
            // filters are reset and the list shows "No ticket found".
            if (!long.TryParse(invoiceText, out long invoiceNumber))
            {
                ClearDateAndAmountFilters();
                ShowLookupResult(null);
                return;
            }
            // The generation is taken before the await, and after it a result is shown only if the
            // card is still open and the generation is the same.
            int generationAtStart = generation;
            SetOriginalTicketSearchBusy(true);
            try
            {
                ReceiptDocument? result = await FindReceiptByInvoice(invoiceNumber);
                if (!closed && generation == generationAtStart)
                {
                    ShowLookupResult(result);
                }
            }
            finally
            {
                // Busy is cleared only for a request that is still current.
                if (!closed && generation == generationAtStart) SetOriginalTicketSearchBusy(false);
            }
        }

        string InvoiceLookupText()
        {
            string value = invoice.Text.Trim();
            // Normalizes digit input, so "0042" is searched as "42".
            if (long.TryParse(value, out long number)) return number.ToString();
            // Other text is returned as it is. The lookup then fails to parse it and shows "No
            // ticket found".
            return value;
        }

        // Reads one page of tickets for the current filters, or looks up a single invoice when the
        // invoice box has text. It starts without being awaited from every control handler.
        async Task RefreshTicketPage()
        {
            if (closed) return;
            // A call that arrives while another is running does not start a second query. It only
            // asks for one more run, which the finally block below starts.
            if (busy)
            {
                refreshQueued = true;
                return;
            }
            // Clears the request flag before the work starts, so a change that arrives during the
            // await queues a new run.
            refreshQueued = false;
            int generationAtStart = generation;
            int requestedPage = page;
            SetOriginalTicketSearchBusy(true);
            try
            {
                // Any invoice text takes priority: the date, amount and type filters are skipped
                // and a single-invoice lookup runs instead.
                string invoiceText = invoice.Text.Trim();
                if (invoiceText.Length > 0)
                {
                    await LookupByInvoice(InvoiceLookupText());
                    return;
                }
                // Null means every date. Otherwise the date shown in the box is used, and if that
                // text does not parse as MM/dd/yyyy, today is used.
                DateOnly? filterDate = allDates.IsChecked == true
                    ? null : DateOnly.TryParseExact(dateText.Text, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsedDate) ? parsedDate : DateOnly.FromDateTime(DateTime.Today);
                // Parsed with the current culture. Empty or unparsable text means no amount
                // filter, so "12.50" in an en-US culture filters on 12.50.
                decimal? filterAmount = decimal.TryParse(amount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal parsedAmount) ? parsedAmount : null;
                // Follows the order of the combo's items. Index 0 ("All types") and any other
                // index mean no kind filter.
                ReceiptDocumentKind? filterKind = types.SelectedIndex switch
                {
                    1 => ReceiptDocumentKind.Sale,
                    2 => ReceiptDocumentKind.Cancellation,
                    3 => ReceiptDocumentKind.AccountPayment,
                    4 => ReceiptDocumentKind.JalreraResponse,
                    _ => null,
                };
                // An empty first argument asks for the filtered page instead of a single invoice,
                // as the lookup in FindReceiptByInvoice passes the invoice number in that place.
                Task<ReceiptBrowserPage> historyQuery = _cart.ReadReceiptBrowserAsync(
                    "", page, filterDate, filterAmount, filterKind, lifetime.Token);
                ReceiptBrowserPage result;
                string currentText = invoice.Text.Trim();
                bool looksLikeInvoice = currentText.Length >= 3 && currentText.Any(Char.IsDigit);
                Task<ReceiptDocument?> permanentQuery = looksLikeInvoice && long.TryParse(currentText, out long currentInvoiceNumber)
                    ? FindReceiptByInvoice(currentInvoiceNumber)
                    : Task.FromResult<ReceiptDocument?>(null);
                // Both queries are awaited together. Neither result is used until the checks below
                // have passed.
                await Task.WhenAll(historyQuery, permanentQuery);
                // Drops the result if the card closed, the generation moved, or the user paged
                // away during the await.
                if (closed || generation != generationAtStart || page != requestedPage) return;
                result = await historyQuery;
                ReceiptDocument? permanent = await permanentQuery;
                string latestText = invoice.Text.Trim();
                // When the lookup result does not match the shape of the text, or the text changed
                // during the await, this result is thrown away and another refresh is queued.
                if (looksLikeInvoice != (permanent is not null) || (looksLikeInvoice && latestText != currentText))
                {
                    refreshQueued = true;
                    return;
                }
                // A receipt found by invoice counts only when it also passes the date, amount and
                // kind filters, compared field by field.
                int permanentTotal = permanent is not null &&
                    (filterDate is null || permanent.CreatedAt.Date == filterDate.Value.ToDateTime(TimeOnly.MinValue)) &&
                    (filterAmount is null || permanent.Total == filterAmount.Value) &&
                    (filterKind is null || permanent.Kind == filterKind.Value) ? 1 : 0;
                // Uses the page's total, except that a matching invoice receipt with an empty page
                // counts as one.
                total = permanentTotal > 0 && result.Tickets.Count == 0 ? 1 : result.Total;
                IReadOnlyList<ReceiptDocument> receipts = result.Tickets;
                // With exactly one match, only that receipt is shown. The invoice result is
                // preferred over the page's first ticket.
                if (total == 1 && (permanent is not null || result.Tickets.Count > 0))
                {
                    receipts = [permanent ?? result.Tickets[0]];
                    permanentTotal = 1;
                }
                // At least one page even when nothing matched. A total of 25 gives ceil(2.5) = 3
                // pages.
                int pages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
                // Pulls the page back to the last one when the results shrank. The nested call
                // finds busy still set and only queues, so the finally block below runs the
                // refresh for the corrected page.
                if (page >= pages && (total > 0 || looksLikeInvoice))
                {
                    page = pages - 1;
                    await RefreshTicketPage();
                    return;
                }
                // A new page clears the selection, so the preview text and the action buttons are
                // reset together below.
                selected = null;
                ShowTicketTiles(receipts, looksLikeInvoice && total == 0);
                // With total 25 on page 2, this reads "25 POS tickets found. Showing 21-25."; the
                // upper bound is capped by the total.
                status.Text = total == 0
                    ? filterDate is null && filterAmount is null && filterKind is null ? "No POS tickets were found in the original database." : "No POS tickets match the filters."
                    : total == 1 ? "1 POS ticket found."
                    : $"{total} POS tickets found. Showing {page * pageSize + 1}-{Math.Min(total, page * pageSize + pageSize)}.";
                previewText.Text = "Select a ticket to view its receipt.";
                pageLabel.Text = $"Page {page + 1} of {pages}";
                // Vouchers, Print and Return stay disabled until a tile is chosen.
                vouchers.IsEnabled = printButton.IsEnabled = markReturn.IsEnabled = false;
            }
            catch (Exception exception)
            {
                // An error message is shown only for a request that is still current.
                if (!closed && generation == generationAtStart) status.Text = exception.Message;
            }
            finally
            {
                // busy is cleared directly as well, because the helper below is skipped for a
                // stale request and the queued check needs busy to be false.
                busy = false;
                if (!closed && generation == generationAtStart) SetOriginalTicketSearchBusy(false);
                // Runs the one refresh that was queued while this one was busy.
                if (refreshQueued && !closed) _ = RefreshTicketPage();
            }
        }

        // The refresh is started and not awaited, so the scroll happens at once, before the new
        // rows arrive.
        void OpenTicketPage(int target, bool scrollToTop)
        {
            page = target;
            _ = RefreshTicketPage();
            if (scrollToTop) list.ScrollToTop();
        }

        // Shows the outcome of an invoice lookup as a one-page list of zero or one tile, and sets
        // total so that the pager has no further page.
        void ShowLookupResult(ReceiptDocument? result)
        {
            if (closed) return;
            selected = null;
            // total and page are set to match the single result, so ChangePage sees one page.
            total = result is not null ? 1 : 0;
            page = 0;
            pageLabel.Text = result is not null ? "Found record" : "";
            ShowTicketTiles(result is null ? [] : [result], true);
            status.Text = result is not null ? "Found 1 ticket." : "No ticket found with that invoice.";
            if (result is null) previewText.Text = "Select a ticket to view its receipt.";
        }

        // Reads the saved ticket with this invoice number of the station, or null when there is
        // none.
        async Task<ReceiptDocument?> FindReceiptByInvoice(long invoiceNumber)
        {
            // The invoice is passed as invariant digits, asking for page 0 with no date, amount or
            // kind filter. The first ticket returned is taken as the match.
            ReceiptBrowserPage found = await _cart.ReadReceiptBrowserAsync(
                invoiceNumber.ToString(CultureInfo.InvariantCulture), 0, null, null, null, lifetime.Token);
            return found.Tickets.FirstOrDefault();
        }

        // Locks the list, search, clear and pager controls while a query or print runs. The busy
        // flag it sets is what queues or rejects other requests.
        void SetOriginalTicketSearchBusy(bool value)
        {
            busy = value;
            list.IsEnabled = find.IsEnabled = clear.IsEnabled = previous.IsEnabled = next.IsEnabled = !value;
        }

        // Rebuilds the list from scratch, one clickable card per receipt, with the same column
        // layout as the header.
        void ShowTicketTiles(IReadOnlyList<ReceiptDocument> receipts, bool scrollToTop = false)
        {
            rows.Children.Clear();
            foreach (ReceiptDocument receipt in receipts)
            {
                PosGrid rowGrid = TicketGrid();
                TextBlock totalText = Ui.Text(ReceiptDisplayText.ByMoney(receipt.Total), 16, false, "Ink");
                totalText.TextAlignment = TextAlignment.Right;
                TextBlock[] values =
                [
                    Ui.Text("#" + ReceiptDisplayText.ByInvoice(receipt.Invoice), 16, false, "Ink"),
                    Ui.Text(ReceiptDisplayText.ByDate(receipt.CreatedAt, CultureInfo.InvariantCulture), 14, false, "Muted"),
                    Ui.Text(receipt.CreatedAt.ToString("hh:mm tt", CultureInfo.CurrentCulture), 14, false, "Muted"),
                    totalText,
                    Ui.Text(ReceiptDisplayText.ByKind(receipt.Kind), 14, false, "Ink")
                ];
                for (int index = 0; index < values.Length; index++) Ui.Put(rowGrid, values[index], 0, index);
                TextBlock chevron = Ui.Text("›", 24, false, "Muted");
                chevron.TextAlignment = TextAlignment.Center;
                Ui.Put(rowGrid, chevron, 0, 5);
                Border tile = Ui.Card(rowGrid, 7);
                tile.Padding = new(6);
                tile.Focusable = true;
                tile.Cursor = Cursors.Hand;
                tile.BorderThickness = new(1);
                tile.SetResourceReference(Border.BorderBrushProperty, "Edge");
                // The click handler captures this receipt and its tile, so a later rebuild does
                // not change which ticket the click selects.
                tile.MouseLeftButtonUp += (_, _) => ChooseTicket(receipt, tile);
                System.Windows.Automation.AutomationProperties.SetName(tile, $"Receipt {ReceiptDisplayText.ByInvoice(receipt.Invoice)}, {ReceiptDisplayText.ByKind(receipt.Kind)}");
                rows.Children.Add(tile);
                tiles.Add((receipt, tile));
            }
            // An empty muted line is added only when no results came back and the list is not
            // being scrolled to the top.
            if (receipts.Count == 0 && !scrollToTop)
            {
                TextBlock empty = Ui.Text("", 13, false, "Muted");
                empty.TextAlignment = TextAlignment.Center;
                rows.Children.Add(empty);
            }
            if (scrollToTop) list.ScrollToTop();
        }

        // Makes the receipt the selection: the border highlights it, the preview shows its text,
        // and the three actions are enabled.
        void ChooseTicket(ReceiptDocument receipt, Border tile)
        {
            selected = receipt;
            // Every known tile goes back to a thin border first, so only one tile is highlighted
            // at a time.
            foreach ((_, Border other) in tiles) other.BorderThickness = new(1);
            tile.BorderThickness = new(2);
            // Applies the same clamp as the stage's SizeChanged handler, because that handler does
            // nothing until a ticket is selected.
            previewText.Width = Math.Max(240, Math.Min(620, previewStage.ActualWidth - 44));
            previewText.Text = ReceiptDocuments.DisplayText(receipt);
            vouchers.IsEnabled = printButton.IsEnabled = markReturn.IsEnabled = true;
            status.Text = $"Invoice {ReceiptDisplayText.ByInvoice(receipt.Invoice)} on {ReceiptDisplayText.ByDate(receipt.CreatedAt)} selected.";
        }

        // Builds the on-screen keyboard: 37 keys, 10 per row, fill rows 0-3, and row 4 holds
        // Clear, Delete and Search.
        void BuildOnScreenKeyboard()
        {
            keyboard.Children.Clear();
            const string keys = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM";
            // The index splits into row index/10 and column index%10. Index 29 ('-') lands in row
            // 2, column 9, and the last key, 'M' at index 36, lands in row 3, column 6.
            for (int index = 0; index < keys.Length; index++)
            {
                string value = keys[index].ToString();
                // Each key's text is copied into its own local, so every button's closure sends
                // its own character.
                Ui.Put(keyboard, Ui.Button(value, () => OnScreenKeyPressed(value), "slate", null, 17), index / 10, index % 10);
            }
            Ui.Put(keyboard, Ui.Button("Clear", () => OnScreenKeyPressed("Clear"), "red", null, 15), 4, 0, 1, 3);
            Ui.Put(keyboard, Ui.Button("Delete", () => OnScreenKeyPressed("Delete"), "slate", null, 15), 4, 3, 1, 3);
            Ui.Put(keyboard, Ui.Button("Search", () => OnScreenKeyPressed("Search"), "blue", null, 16), 4, 6, 1, 4);
        }
        // Picks the ready message from the original session, then the cart's readiness.
        void ShowReadyStatus()
        {
            if (original is not null) status.Text = "Ready to read saved original POS tickets.";
            else if (_cart.Ready) status.Text = "Practice mode. No POS database has been pulled from a backup.";
            else status.Text = "Ready. Choose a practice cashier, or sign in with an original POS cashier.";
        }

        void OnScreenKeyPressed(string value)
        {
            ShowReadyStatus();
            // Falls back to the invoice box if no box has been focused.
            TextBox target = keyboardInput ?? invoice;
            switch (value)
            {
                case "Delete": if (target.Text.Length > 0) target.Text = target.Text[..^1]; break;
                case "Clear": target.Text = ""; break;
                case "Hide": keyboard.Visibility = Visibility.Collapsed; break;
                case "Search": FindButtonClicked(null, new()); break;
                case "Up": list.LineUp(); break;
                case "Down": list.LineDown(); break;
                case "Previous": ChangePage(-1); break;
                case "Next": ChangePage(1); break;
                case "Shift": break;
                default:
                    // Any other key is appended to the target box. That fires its TextChanged
                    // handler, so each key press also refreshes the list.
                    if (!value.EndsWith(" ", StringComparison.Ordinal)) target.Text += value;
                    break;
            }
        }

        // Moves the page by direction within the page range and refreshes only when the page
        // changes or nothing was found.
        void ChangePage(int direction)
        {
            int pages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
            // Clamped to 0..pages-1. With total 25 on page 2, +1 stays at 2 and no query runs.
            int next = Math.Max(0, Math.Min(pages - 1, page + direction));
            // With total 0 the refresh runs even without a page change, so the pager can retry an
            // empty result.
            if (next != page || total == 0)
            {
                page = next;
                _ = RefreshTicketPage();
            }
        }

        // Shared TextChanged path for both search boxes. Any edit returns to page 0 and refreshes.
        void SearchTextChanged(TextBox box, TextBlock hint)
        {
            // Typing an amount while a specific date is set turns "All dates" back on. changing
            // keeps the Checked handler from starting its own refresh.
            if (!changing && box == amount && box.Text.Length > 0 &&
                allDates.IsChecked != true)
            {
                changing = true;
                allDates.IsChecked = true;
                changing = false;
            }
            // Skipped when code is setting the text, so a reset that fires several events costs a
            // single refresh.
            if (!changing)
            {
                page = 0;
                _ = RefreshTicketPage();
            }
        }

        // A date or type change starts a fresh filter search: the invoice and amount texts are
        // cleared, then one refresh runs from page 0.
        void FilterChanged()
        {
            if (changing) return;
            // The boxes are cleared under changing, so their TextChanged handlers do not start
            // refreshes of their own.
            if (invoice.Text.Length > 0 || amount.Text.Length > 0)
            {
                changing = true;
                invoice.Text = "";
                amount.Text = "";
                changing = false;
            }
            page = 0;
            _ = RefreshTicketPage();
        }

        void InvoiceTextChanged(object? sender, TextChangedEventArgs e)
        {
            SearchTextChanged(invoice, invoiceHint);
        }

        void AmountTextChanged(object? sender, TextChangedEventArgs e)
        {
            SearchTextChanged(amount, amountHint);
        }

        void TypeSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            FilterChanged();
        }

        void AllDatesChecked(object? sender, RoutedEventArgs e)
        {
            FilterChanged();
        }

        void AllDatesUnchecked(object? sender, RoutedEventArgs e)
        {
            FilterChanged();
        }

        // A picked date turns off "All dates", shows the date as MM/dd/yyyy and closes the popup.
        // Only the FilterChanged call at the end refreshes.
        void CalendarDateChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (calendar.SelectedDate is not DateTime date) return;
            // Guards the Unchecked event of allDates, so only the FilterChanged call at the end
            // refreshes.
            changing = true;
            allDates.IsChecked = false;
            dateText.Text = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            datePopup.IsOpen = false;
            changing = false;
            FilterChanged();
        }

        // Opens the calendar when the date box is clicked, but not while a query runs.
        void OpenDatePicker(object? sender, MouseButtonEventArgs e)
        {
            // The list is disabled during a query, so either check blocks a click that comes
            // during a search.
            if (!list.IsEnabled || busy) return;
            e.Handled = true;
            datePopup.IsOpen = true;
        }

        // Points the on-screen keyboard at the invoice box.
        void InvoiceGotFocus(object? sender, RoutedEventArgs e)
        {
            keyboardInput = invoice;
            ShowReadyStatus();
        }

        void AmountGotFocus(object? sender, RoutedEventArgs e)
        {
            keyboardInput = amount;
            ShowReadyStatus();
        }

        // Enter runs a search with the current page. Marking it handled keeps it from going to
        // other handlers.
        void SearchBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _ = RefreshTicketPage();
            }
        }

        // Ignored while busy. A new search starts from the first page.
        void FindButtonClicked(object? sender, RoutedEventArgs e)
        {
            if (closed || busy) return;
            page = 0;
            _ = RefreshTicketPage();
        }

        // Resets every filter to its default under changing, so the events this fires start no
        // refreshes, then runs one refresh from page 0.
        void ClearSearch(object? sender, RoutedEventArgs e)
        {
            changing = true;
            invoice.Text = amount.Text = "";
            allDates.IsChecked = true;
            types.SelectedIndex = 0;
            changing = false;
            page = 0;
            _ = RefreshTicketPage();
        }

        void PreviousPageClicked(object? sender, RoutedEventArgs e)
        {
            ChangePage(-1);
        }

        void NextPageClicked(object? sender, RoutedEventArgs e)
        {
            ChangePage(1);
        }

        // The card is closed before the vouchers view opens, so the two are not shown together.
        void VouchersButtonClicked(object? sender, RoutedEventArgs e)
        {
            if (closed || busy || selected is null) return;
            close();
            if (selected is not null) _ = ShowVouchers(selected);
        }

        // Shows every saved document of the ticket's sale, one at a time, in a card of its own.
        async Task ShowVouchers(ReceiptDocument ticket)
        {
            try
            {
                // Reads every document of the ticket's sale under the window's token, not the
                // card's lifetime token.
                IReadOnlyList<ReceiptDocument> documents = await _cart.ReadReceiptDocumentsAsync(ticket.SaleId, _lifetime.Token);
                StackPanel content = new() { Margin = new Thickness(20) };
                content.Children.Add(Ui.Text("Vouchers", 26, true, "Ink"));
                ComboBox choices = new()
                {
                    ItemsSource = documents.Select(x => $"{x.Kind} · {x.Invoice}").ToArray(),
                    SelectedIndex = 0,
                    MinHeight = 44
                };
                content.Children.Add(choices);
                TextBox text = new()
                {
                    IsReadOnly = true,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 15,
                    Height = Math.Max(220, ActualHeight - 260),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                content.Children.Add(text);
                // Shows the text of the chosen document. The index check keeps an unselected combo
                // (index -1), such as one with no documents, from indexing the list.
                void Select()
                {
                    if (choices.SelectedIndex >= 0) text.Text = ReceiptDocuments.DisplayText(documents[choices.SelectedIndex]);
                }
                choices.SelectionChanged += (_, _) => Select();
                Select();
                // A placeholder, so the Close button's lambda can call the action that
                // ShowEmbeddedCard returns, assigned below.
                Action closeView = () => { };
                Button closeButton = Ui.Button("Close", () => closeView(), "red", null, 18);
                closeButton.Height = 50;
                content.Children.Add(closeButton);
                closeView = ShowEmbeddedCard(content, 760);
                closeButton.Focus();
            }
            catch (Exception exception)
            {
                Notice(exception.Message);
            }
        }

        // Ignored unless a ticket is selected and no query is running.
        void PrintButtonClicked(object? sender, RoutedEventArgs e)
        {
            if (closed || busy || selected is null) return;
            _ = PrintSavedTicket(selected);
        }

        // Voids and card-terminal returns reprint the terminal's response slip; every other kind
        // reprints the full receipt package of the sale.
        async Task PrintSavedTicket(ReceiptDocument ticket)
        {
            // With no station devices, nothing is sent and no status is shown.
            if (_stationDevices is null) return;
            SetOriginalTicketSearchBusy(true);
            status.Text = "Sending the saved receipt…";
            try
            {
                // The documents are always read first, though only the full-receipt branch uses
                // them.
                IReadOnlyList<ReceiptDocument> documents = await _cart.ReadReceiptDocumentsAsync(ticket.SaleId, lifetime.Token);
                status.Text = ticket.Kind is ReceiptDocumentKind.Cancellation or ReceiptDocumentKind.Card
                    ? await _cart.ReprintJalreraResponseAsync(ticket, lifetime.Token)
                    : await _stationDevices.PrintReceiptAsync(new PracticeSaleWorkspace.ReceiptPackage(ticket.Invoice, documents), lifetime.Token, true);
            }
            catch (Exception exception)
            {
                if (!closed) status.Text = exception.Message;
            }
            finally
            {
                if (!closed) SetOriginalTicketSearchBusy(false);
            }
        }

        // Closes the card and opens sale-return mode for the selected ticket's invoice.
        void ReturnByInvoice()
        {
            if (closed || busy || selected is null) return;
            close();
            SwitchSaleReturnMode(selected.Invoice, () => { });
        }

        // Shows or hides the on-screen keyboard row, but not while a query runs.
        void KeyboardButtonClicked(object? sender, RoutedEventArgs e)
        {
            if (closed || busy) return;
            keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        // Keeps the body fitted to the window while the card is open, and removes itself once the
        // card has closed.
        void FitPanelToWindow(object? sender, SizeChangedEventArgs e)
        {
            // On the first resize after closing, the handler is removed and the card's lifetime is
            // cancelled, which stops any query still running.
            if (closed)
            {
                SizeChanged -= resize;
                lifetime.Cancel();
                return;
            }
            // Clamped to 520-820 here. A 1000-pixel window gives 820.
            body.Height = Math.Max(520, Math.Min(820, ActualHeight - 70));
        }

        // The controls are wired only after every local function exists. The first refresh starts
        // after the card is shown.
        BuildOnScreenKeyboard();
        BindPlaceholder(invoice, invoiceHint);
        BindPlaceholder(amount, amountHint);
        invoice.TextChanged += InvoiceTextChanged;
        amount.TextChanged += AmountTextChanged;
        types.SelectionChanged += TypeSelectionChanged;
        allDates.Checked += AllDatesChecked;
        allDates.Unchecked += AllDatesUnchecked;
        calendar.SelectedDatesChanged += CalendarDateChanged;
        dateText.MouseLeftButtonUp += OpenDatePicker;
        dateText.Opacity = 0.55;
        invoice.GotFocus += InvoiceGotFocus;
        amount.GotFocus += AmountGotFocus;
        invoice.KeyDown += SearchBoxKeyDown;
        amount.KeyDown += SearchBoxKeyDown;
        find.Click += FindButtonClicked;
        clear.Click += ClearSearch;
        previous.Click += PreviousPageClicked;
        next.Click += NextPageClicked;
        vouchers.Click += VouchersButtonClicked;
        printButton.Click += PrintButtonClicked;
        keyboardButton.Click += KeyboardButtonClicked;
        // Stored in a variable so FitPanelToWindow can later remove itself from SizeChanged.
        resize = FitPanelToWindow;
        SizeChanged += resize;
        // The card's close callback sets closed, which every async path checks before it touches
        // the controls.
        close = ShowEmbeddedCard(body, 1220, () => closed = true);
        // Loads page 0 with the default filters: every date, amount and type.
        OpenTicketPage(0, true);
        exit.Focus();
        // The returned task completes when Exit is pressed.
        return answer.Task;
    }

    // A text box with a muted hint laid over it; BindPlaceholder shows the hint while the box is
    // empty.
    TextBox PosTextBox(string placeholder, double size, int maxLength, out TextBlock hint)
    {
        // The hint is not added to any container here. Callers put the hint and then the box in
        // the same cell, so the hint lies over the box.
        TextBox box = new()
        {
            FontSize = size,
            MaxLength = maxLength,
            Padding = new(12, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        PaintEditor(box);
        Ui.SetCornerRadius(box, new(6));
        hint = Ui.Text(placeholder, size, false, "Muted");
        hint.IsHitTestVisible = false;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Margin = new(14, 0, 14, 0);
        return box;
    }

    /// <summary>
    /// Sets the hint's visibility once for the current text, then again on every edit. Hidden keeps
    /// the hint's layout space.
    /// </summary>
    static void BindPlaceholder(TextBox box, TextBlock hint)
    {
        hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Shared by the header and every ticket row: five value columns plus a fixed 34-pixel column
    /// for the chevron, so headings and values line up.
    /// </summary>
    static PosGrid TicketGrid()
    {
        PosGrid row = Ui.Grid("*", "1.1*,1.15*,.9*,.95*,*,34", 6);
        row.Margin = new Thickness(10, 0, 10, 0);
        return row;
    }

    /// <summary>
    /// Opens the tips settlement view unless other work or a modal is active, or no cart is ready.
    /// </summary>
    void ShowTipsSettlement()
    {
        if (_working || _modal || !_cart.Ready) return;
        // Linked to the window's token and cancelled by the view's close callback, which ends any
        // read or settlement still running.
        CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        bool busy = false, closed = false;
        PosGrid body = Ui.Grid("Auto,8,*,Auto,Auto", "*", 0, 8);
        TextBlock explanation = Ui.Text("PREAUTH → POSTAUTH · Manual terminal batch close", 15, false, "Muted");
        explanation.TextWrapping = TextWrapping.Wrap;
        Ui.Put(body, explanation, 0, 0);
        ProgressBar progress = new() { IsIndeterminate = true, Height = 8, Visibility = Visibility.Collapsed };
        Ui.Put(body, progress, 1, 0);
        DataGrid list = new()
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserReorderColumns = false,
            CanUserResizeRows = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            RowHeight = 52,
            ColumnHeaderHeight = 42,
            FontFamily = Ui.OriginalFont,
        };
        // Adds one star-width text column bound to the named property of each row item.
        void tip_column(string title, string path, double width) => list.Columns.Add(new DataGridTextColumn
        {
            Header = title,
            Binding = new Binding(path),
            Width = new DataGridLength(width, DataGridLengthUnitType.Star)
        });
        tip_column("INVOICE", "Invoice", 1.15);
        tip_column("ACCOUNT", "Account", 1.10);
        tip_column("REFERENCE", "Reference", 1.25);
        tip_column("PURCHASE", "Purchase", 0.90);
        tip_column("TIP", "Tip", 0.80);
        tip_column("TOTAL", "Total", 0.90);
        tip_column("STATUS", "Status", 1.15);
        Ui.Put(body, list, 2, 0);
        TextBlock totals = Ui.Text("Purchase $0.00     Tip $0.00     Total $0.00", 18, true, "Accent");
        totals.TextAlignment = TextAlignment.Right;
        totals.TextWrapping = TextWrapping.Wrap;
        Ui.Put(body, totals, 3, 0);
        TextBlock status = Ui.Text("Reading PREAUTH transactions…", 15, false, "Muted");
        status.TextWrapping = TextWrapping.Wrap;
        PosGrid footer = Ui.Grid("Auto,54", "*,*", 10, 6);
        Ui.Put(footer, status, 0, 0, 1, 2);
        Button? settle = null, exit = null;
        Action close = () => { };
        settle = Ui.Button("Settle tip", () => _ = Settle(), "green", "receipt_check", 18);
        exit = Ui.Button("Close", () => { if (!busy && !closed) close(); }, "red", null, 18);
        Ui.Put(footer, settle, 1, 0);
        Ui.Put(footer, exit, 1, 1);
        Ui.Put(body, footer, 4, 0);

        // The list and body heights are held between 260 and 500. A 700-pixel window gives 455.
        void layout() => body.Height = list.Height = Math.Min(500, Math.Max(260, ActualHeight - 245));
        SizeChanged += (_, _) => layout();
        layout();
        // Settle is enabled only for a selected row whose source can be settled, and never while
        // busy.
        list.SelectionChanged += (_, _) => settle!.IsEnabled = !busy && list.SelectedItem is TipRow row && row.Source.CanSettle;
        // The close callback marks the view closed and cancels its lifetime. The exit button calls
        // close only when the view is idle.
        close = ShowUtility("Tips Settlement", body, () => { closed = true; lifetime.Cancel(); },
            980, false, false, false);
        _ = Load();

        // Lists the saved PREAUTHs; the row given in select is reselected when it is still listed.
        async Task Load(Guid? select = null)
        {
            // A second load while one runs, or after closing, is ignored.
            if (busy || closed) return;
            busy = true;
            settle.IsEnabled = exit.IsEnabled = list.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            try
            {
                IReadOnlyList<SavedTipAuthorization> authorizations = await _cart.ReadTipAuthorizationsAsync(lifetime.Token);
                // A result that arrives after the view was closed is thrown away.
                if (closed) return;
                TipRow[] tipRows = authorizations.Select(ToTipRow).ToArray();
                list.ItemsSource = tipRows;
                // Reselects the row with the given operation id. If it is gone, FirstOrDefault
                // leaves nothing selected.
                list.SelectedItem = select is null
                    ? tipRows.FirstOrDefault()
                    : tipRows.FirstOrDefault(x => x.Source.OperationId == select);
                (decimal purchase, decimal tip, decimal total) = FoxProTipAuthorization.Totals(
                    authorizations.Select(x => new FoxProTipRow(
                        x.Invoice, "**** " + x.LastFour, x.OriginalReference, x.OriginalAuthorization,
                        x.Purchase, x.Tip, "", "")));
                // The totals cover every listed authorization, not only the selected one.
                totals.Text = $"Purchase ${purchase:0.00}     Tip ${tip:0.00}     Total ${total:0.00}";
                // With no rows, the status says nothing is waiting. Otherwise the cashier is asked
                // to pick a PREAUTH.
                status.Text = tipRows.Length == 0
                    ? "No PREAUTH transactions are waiting for tip settlement."
                    : "Select a PREAUTH with no tip.";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (!closed) status.Text = OblaRo.App.UserFacingMessages.Text(exception.Message); }
            finally
            {
                // The controls are re-enabled only while the view is open. Settle follows the same
                // rule as the selection handler.
                busy = false;
                if (!closed)
                {
                    list.IsEnabled = exit.IsEnabled = true;
                    settle.IsEnabled = list.SelectedItem is TipRow row && row.Source.CanSettle;
                    progress.Visibility = Visibility.Collapsed;
                }
            }
        }

        // POSTAUTH of the selected PREAUTH with the tip the cashier enters, then the list is read again.
        async Task Settle()
        {
            // Proceeds only for a selected row whose source can be settled.
            if (busy || closed || list.SelectedItem is not TipRow { Source.CanSettle: true } row) return;
            decimal? tip = await ReadNumber("Tip", PosNumericMode.Price, "Invoice " + row.Invoice);
            // Null, zero and negative tips are all rejected, as is a view that closed while the
            // number was being entered.
            if (tip is not > 0m || closed) return;
            // The controls are locked for the settlement. Progress texts reach the status line,
            // but only while the view is open.
            busy = true;
            settle.IsEnabled = exit.IsEnabled = list.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            try
            {
                // Progress<string> runs its callback on the context it was created on, so the
                // status text is set from the UI thread.
                var result = await _cart.SettleTipAuthorizationAsync(row.Source.OperationId, tip.Value,
                    new Progress<string>(text => { if (!closed) status.Text = text; }), lifetime.Token);
                if (!closed) status.Text = "POSTAUTH approved · Invoice " + result.Authorization.Invoice;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { if (!closed) status.Text = OblaRo.App.UserFacingMessages.Text(exception.Message); }
            finally { busy = false; }
            // busy was cleared in finally, so Load's guard passes and the list is read again with
            // the settled row reselected, even after a failed settlement.
            await Load(row.Source.OperationId);
        }
    }

    /// <summary>
    /// True when the cart is ready and any line of kind Borrador.Line has a positive Idcontdep and
    /// a nonzero Tcontdep. This adds the Deposit row in BuildTotalsShape.
    /// </summary>
    bool HasSaleDeposit => _cart.Ready && _cart.Current.Lines.Any(line =>
        line.Borrador == Borrador.Line && line.Idcontdep > 0 && line.Tcontdep != 0);

    /// <summary>
    /// Dual mode is on when the header's ValueFeeC is positive.
    /// </summary>
    bool DualActive => _cart.Ready && _cart.Current.Header.ValueFeeC > 0;
    /// <summary>
    /// In dual mode, four columns move in a cycle: FoodStampsSwitch shows at SecondAmount,
    /// SecondAmount at SecondTaxes, SecondTaxes at DiscountSwitch, and DiscountSwitch at
    /// FoodStampsSwitch. Every other index, and every index outside dual mode, maps to itself.
    /// </summary>
    int VisualCartColumn(int index) => DualActive ? index switch
    {
        (int)CartColumn.FoodStampsSwitch => (int)CartColumn.SecondAmount,
        (int)CartColumn.SecondAmount => (int)CartColumn.SecondTaxes,
        (int)CartColumn.SecondTaxes => (int)CartColumn.DiscountSwitch,
        (int)CartColumn.DiscountSwitch => (int)CartColumn.FoodStampsSwitch,
        _ => index,
    } : index;
    /// <summary>
    /// Always five rates. All are zero when no cart is ready.
    /// </summary>
    decimal[] ConfiguredRates() => _cart.Ready
        ? [_cart.Current.Header.Taxes.Rate1, _cart.Current.Header.Taxes.Rate2, _cart.Current.Header.Taxes.Rate3,
            _cart.Current.Header.Taxes.Rate4, _cart.Current.Header.Taxes.Rate5]
        : new decimal[5];
    /// <summary>
    /// index is zero-based, 0-4. A blank configured name falls back to "Tax n", so index 2 gives
    /// "Tax 3".
    /// </summary>
    string TaxCaption(int index)
    {
        // Without an original installation, a profile with the default names "TAX 1" to "TAX 5" is
        // used.
        ReceiptFormatProfile profile = _original?.Installation.ReceiptFormat ?? new(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        string[] names = [profile.TaxName1, profile.TaxName2, profile.TaxName3, profile.TaxName4, profile.TaxName5];
        return string.IsNullOrWhiteSpace(names[index]) ? $"Tax {index + 1}" : names[index].Trim();
    }

    /// <summary>
    /// Rebuilds the totals panel for the given tax indexes, with one layout for single pricing and
    /// another for dual pricing.
    /// </summary>
    void BuildTotalsShape(int[] taxes)
    {
        _summaryValues.Clear();
        _balanceCaption = null;
        // Single pricing: EBT, eWIC and an optional Deposit on the left, the subtotal, taxes and
        // discount on the right, and a large Balance card below.
        if (!DualActive)
        {
            PosGrid grid = Ui.Grid("Auto", "*,*", 18);
            StackPanel state = new(), rows = new();
            state.Children.Add(CreateSummaryRow("EBT", "EBT", 16));
            state.Children.Add(CreateSummaryRow("eWIC", "WIC", 16));
            if (HasSaleDeposit) state.Children.Add(CreateSummaryRow("Deposit", "Deposit", 16));
            rows.Children.Add(CreateSummaryRow("SubTotal", "Subtotal", 16));
            foreach (int tax in taxes) rows.Children.Add(CreateSummaryRow(TaxCaption(tax), "Tax" + tax, 16));
            // With no configured taxes, one generic Tax row keeps a tax line on the panel.
            if (taxes.Length == 0) rows.Children.Add(CreateSummaryRow("Tax", "Tax", 16));
            rows.Children.Add(CreateSummaryRow("Discount", "Discount", 16));
            Ui.Put(grid, state, 0, 0);
            Ui.Put(grid, rows, 0, 1);
            PosGrid card = Ui.Grid("Auto,Auto", "*", 0, 8);
            card.Margin = new(10);
            Ui.Put(card, grid, 0, 0);
            PosGrid balance = Ui.Grid("Auto", "*,Auto", 4);
            balance.Margin = new(9);
            _balanceCaption = Ui.Text("Balance", 36, true, "Ink");
            Ui.Put(balance, _balanceCaption, 0, 0);
            Ui.Put(balance, CreateSummaryValue("Balance", 42, true), 0, 1);
            Ui.Put(card, Ui.Card(balance, 9), 1, 0);
            _totalsHost.Content = Ui.Card(card, 10);
            return;
        }
        // Dual pricing: an EBT/eWIC header card above a grid of labelled total rows.
        // _balanceCaption stays null in this layout.
        StackPanel dual = new();
        PosGrid taxHeader = Ui.Grid("Auto", "*,1,*", 12);
        taxHeader.Margin = new(8);
        Ui.Put(taxHeader, CreateSummaryRow("EBT", "EBT", 15, true), 0, 0);
        Border divider = new();
        divider.SetResourceReference(Border.BackgroundProperty, "Edge");
        Ui.Put(taxHeader, divider, 0, 1);
        Ui.Put(taxHeader, CreateSummaryRow("eWIC", "WIC", 15, true), 0, 2);
        dual.Children.Add(Ui.Card(taxHeader, 10));
        Grid totalRows = new() { Margin = new(0, 10, 18, 10) };
        // Nine star columns. Those with width 0 take no space, so only columns 1, 6, 7 and 8 share
        // the width in the ratio 371:60:120:120.
        foreach (double width in new double[] { 0, 371, 0, 0, 0, 0, 60, 120, 120 }) totalRows.ColumnDefinitions.Add(new() { Width = new(width, GridUnitType.Star) });
        totalRows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Puts the two column titles over the columns given by their SummaryColumn values.
        foreach ((string title, int index) in new[] { ("CASH DISCOUNT", (int)SummaryColumn.DualCashDiscount), ("REGULAR PRICE", (int)SummaryColumn.DualRegularPrice) })
        {
            TextBlock label = Ui.Text(title, 12, true, "Ink");
            label.TextAlignment = TextAlignment.Right;
            label.TextWrapping = TextWrapping.Wrap;
            label.Margin = new(7, 0, 7, 4);
            PlaceInRows(totalRows, label, 0, index, 1);
        }
        AddSummaryRow(totalRows, "Subtotal", "Subtotal", false);
        foreach (int tax in taxes) AddSummaryRow(totalRows, "Tax" + tax, TaxCaption(tax), false);
        AddSummaryRow(totalRows, "Discount", "Discount", false);
        // In dual mode, the Deposit row is always added, whether or not the sale has a deposit.
        AddSummaryRow(totalRows, "Deposit", "Deposit", false);
        AddSummaryRow(totalRows, "Balance", "Balance", true);
        Border totalsCard = Ui.Card(totalRows, 10);
        totalsCard.Margin = new(0, 6, 0, 0);
        dual.Children.Add(totalsCard);
        _totalsHost.Content = dual;
    }

}
