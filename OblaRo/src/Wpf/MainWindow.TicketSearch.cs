/*
 * Runs the ticket search modal: the operator filters by invoice, amount, exact date or all dates,
 * and document type, then pages through matches and previews a receipt. From there the receipt can
 * be printed, its seal verified or its sale returned, or other reports opened. The method builds
 * the controls, wires the handlers and returns, leaving its local functions to share state for the
 * modal's life. search sends TicketList.Search to the thread pool and openResult brings the answer
 * back on the dispatcher, where a generation counter and FreshView drop replies that are no longer
 * current. The dirty flag keeps paging and ticket actions disabled until changed criteria are
 * applied by Search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    void ShowTicketSearchModal()
    {
        // While _allowWindowClose is false, the modal is not opened and only the status bar
        // explains why.
        if (!_allowWindowClose)
        {
            StatusText.Text = "Unable to open ticket search right now";
            return;
        }
        // busy marks a query in flight, closed a modal that is gone, changing a programmatic edit
        // whose events must not count as operator changes, and dirty results that no longer match
        // the criteria. dirty starts true, so nothing can be paged or printed before the first
        // search.
        bool busy = false, closed = false, changing = false, dirty = true;
        bool compact = ResponsiveRules.UseCompactLayout(ActualWidth, ActualHeight) || UiSizing.IsNarrow840OnelineTouch21;
        // page is zero-based and total is the match count from the last result. generation rises
        // with every query so that replies to older queries can be recognised.
        int page = 0, pageSize = compact ? 6 : 8, total = 0, generation = 0;
        // The loaded values hold the criteria of the last successful query; search compares them
        // with the current ones to skip a repeat query.
        string loadedInvoice = "";
        DateOnly? loadedDate = null;
        decimal? loadedAmount = null;
        ReceiptDocumentKind? loadedKind = null;
        ReceiptDocument? selected = null;
        var tiles = new List<(ReceiptDocument item, Border border)>();
        CancellationTokenSource? lifetime = null;
        // The current _original is captured so FreshView can drop results that arrive after it has
        // been replaced.
        var original = _original;
        TaskCompletionSource answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        PosGrid body = PosGrid.Create(
            [new(1, GridUnitType.Star)],
            [
                new(62),
                new(1, GridUnitType.Star)
            ]);
        // Non-compact, the height is ActualHeight minus 40 held between 600 and 720, so a
        // 700-pixel window gives 660. The resize handler reapplies it.
        body.Height = Math.Max(compact ? 600 : 600, Math.Min(compact ? 900 : 720, ActualHeight - (compact ? 90 : 40)));
        var header = PosGrid.Create(
            [new(180), new(72), new(1, GridUnitType.Star), new(92), new(160)],
            [new(1, GridUnitType.Star)]);
        header.Add(UiFactory.Text(
            session.DisplayMode == SessionDisplayMode.Practice ? "Practice Sales" : "Sales",
            26, true, Ui.Brush("#EAF3FB")), 0, 0);
        var keyboardButton = UiFactory.Button("🖩", "Open number keypad", compact ? 52 : 72, compact ? 34 : 46, compact ? 28 : 40);
        header.Add(keyboardButton, 1, 0);
        var invoice = UiFactory.Input(18, "Invoice number");
        AutomationProperties.SetName(invoice, "Invoice number");
        // The hint shares a grid cell with the input and ignores hit testing, so clicks pass
        // through to the box. UpdateInputHint runs on every text change.
        var invoiceHint = new TextBlock
        {
            Text = "Invoice number", FontSize = 15,
            Foreground = Ui.Brush("#7E8B98"),
            IsHitTestVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var invoiceField = new Grid();
        invoiceField.Children.Add(invoice);
        invoiceField.Children.Add(invoiceHint);
        var amount = UiFactory.Input(18, "Amount");
        AutomationProperties.SetName(amount, "Ticket amount");
        var amountHint = new TextBlock
        {
            Text = "Amount", FontSize = 15,
            Foreground = Ui.Brush("#7E8B98"),
            IsHitTestVisible = false,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var amountField = new Grid();
        amountField.Children.Add(amount);
        amountField.Children.Add(amountHint);
        // keyboardInput follows focus between invoice and amount, and it is the box the on-screen
        // keypad types into.
        TextBox keyboardInput = invoice;
        var dateText = UiFactory.Input(18, "Date");
        // The date box starts with the placeholder Date, cannot be typed into, and is dimmed while
        // All dates is checked; a real value only arrives from the calendar.
        dateText.Text = "Date";
        AutomationProperties.SetName(dateText, "Ticket date");
        dateText.IsReadOnly = true;
        dateText.Opacity = 0.55;
        dateText.Cursor = Cursors.Hand;
        var calendarButton = UiFactory.Button("🗓", "Choose ticket date", compact ? 42 : 52, compact ? 34 : 46, compact ? 22 : 28);
        var calendar = new System.Windows.Controls.Calendar();
        var calendarPopup = new Popup
        {
            Child = calendar,
            PlacementTarget = dateText,
            Placement = PlacementMode.Bottom,
            StaysOpen = false
        };
        var dateField = PosGrid.Create(
            [new(1, GridUnitType.Star), new(compact ? 42 : 52)],
            [new(1, GridUnitType.Star)]);
        dateField.Add(dateText, 0, 0);
        dateField.Add(calendarButton, 1, 0);
        var types = UiFactory.Combo(ReceiptDocuments.SearchTypeFilters, 0, compact ? 18 : 23);
        AutomationProperties.SetName(types, "Ticket type filter");
        var find = UiFactory.Button("Search", "Search tickets", compact ? 84 : 104, compact ? 34 : 46, compact ? 18 : 22);
        var clear = UiFactory.Button("✕", "Clear search filters", compact ? 42 : 58, compact ? 34 : 46, compact ? 18 : 22);
        var controls = PosGrid.Create(
            [new(1.2, GridUnitType.Star), new(1, GridUnitType.Star), new(1.2, GridUnitType.Star), new(1.2, GridUnitType.Star), new(compact ? 88 : 108), new(compact ? 46 : 62)],
            [new(1, GridUnitType.Star)]);
        controls.Add(invoiceField, 0, 0);
        controls.Add(amountField, 1, 0);
        controls.Add(dateField, 2, 0);
        controls.Add(types, 3, 0);
        controls.Add(find, 4, 0);
        controls.Add(clear, 5, 0);
        header.Add(controls, 2, 0);
        var allDates = UiFactory.Check("All dates", true);
        AutomationProperties.SetName(allDates, "Search all ticket dates");
        header.Add(allDates, 3, 0);
        var closeButton = UiFactory.Button("X", "Close ticket search", compact ? 42 : 48, compact ? 34 : 38, compact ? 30 : 34, false);
        header.Add(closeButton, 4, 0);

        var detail = PosGrid.Create(
            [new(1, GridUnitType.Star), new(1, GridUnitType.Star)],
            [new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto]);
        var rows = new StackPanel { Margin = new(10, 0, 10, 10) };
        var list = new ScrollViewer { Content = rows, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        detail.Add(list, 0, 0);
        var preview = UiFactory.Input(15);
        preview.IsReadOnly = true; preview.TextWrapping = TextWrapping.Wrap; preview.AcceptsReturn = true;
        preview.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        preview.MaxWidth = 560;
        AutomationProperties.SetName(preview, "Selected receipt preview");
        preview.FontFamily = new(AppearanceTokens.ReceiptFontFamily);
        var previewStage = new Border
        {
            Padding = new(10),
            Child = preview
        };
        // A 700-pixel stage minus 10 + 10 padding leaves 680, which is capped at 560; a 250-pixel
        // stage leaves 230, which is raised to 300.
        previewStage.SizeChanged += (_, _) =>
        {
            // Leave a little stage margin around the receipt.
            preview.Width = Math.Max(300, Math.Min(560, previewStage.ActualWidth - previewStage.Padding.Left - previewStage.Padding.Right));
        };
        var previewBorder = UiFactory.SurfaceBorder(previewStage);
        detail.Add(previewBorder, 1, 0);
        var keyboard = PosGrid.Create(
            [new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)],
            [new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)]);
        // The keypad goes into the same cell as the preview, so when shown it sits over the
        // receipt.
        keyboard.Visibility = Visibility.Collapsed;
        // Keys fill a three-by-four grid by k % 3 and k / 3. The <BS> label is drawn as a
        // backspace glyph and handled by typeKey.
        string[] keyLabels = ["7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "<BS>"];
        for (int k = 0; k < keyLabels.Length; k++)
        {
            string key = keyLabels[k];
            var keyButton = UiFactory.Button(key == "<BS>" ? "⌫" : key, key == "<BS>" ? "Delete last character" : $"Type {key}", compact ? 64 : 88, compact ? 40 : 56, compact ? 22 : 30);
            keyButton.Click += (_, _) => typeKey(key);
            keyboard.Add(keyButton, k % 3, k / 3);
        }
        detail.Add(keyboard, 1, 0);
        var status = UiFactory.Text(
            "Start with a ticket number and press Search.", 14,
            foregroundKey: UiTokens.StatusWarningText);
        detail.Add(status, 0, 1);
        Grid.SetColumnSpan(status, 2);
        double footerWidth = compact ? 92 : 120, footerHeight = compact ? 38 : 50, footerFont = compact ? 15 : 18;
        var previous = UiFactory.Button("Previous", "Previous page", footerWidth, footerHeight, footerFont);
        var next = UiFactory.Button("Next", "Next page", footerWidth, footerHeight, footerFont);
        var print = UiFactory.Button("Print", "Print selected ticket", footerWidth, footerHeight, footerFont);
        var vouchers = UiFactory.Button("Verify seal", "Verify selected ticket seal", footerWidth, footerHeight, footerFont);
        var returnSale = UiFactory.Button("Return invoice", "Return selected invoice", footerWidth, footerHeight, footerFont);
        var other = UiFactory.Button("Other reports", "Open other reports", footerWidth, footerHeight, footerFont);
        var exit = UiFactory.Button("Close", "Close ticket search", footerWidth, footerHeight, footerFont);
        var pageLabel = UiFactory.Text("", foregroundKey: UiTokens.StatusInfoText);
        pageLabel.VerticalAlignment = VerticalAlignment.Center;
        var footer = new UniformGrid { Rows = 1, Columns = 8, Children = { pageLabel, previous, next, print, vouchers, returnSale, other, exit } };
        detail.Add(footer, 0, 2);
        Grid.SetColumnSpan(footer, 2);
        body.Add(header, 0, 0);
        body.Add(detail, 0, 1);

        SizeChangedEventHandler resize = (_, _) => body.Height = Math.Max(compact ? 600 : 600, Math.Min(compact ? 900 : 720, ActualHeight - (compact ? 90 : 40)));
        SizeChanged += resize;
        // AddModal takes dismissed as its callback and returns the close action that print,
        // return, report and exit use.
        var close = AddModal(body, dismissed);

        // Every criteria edit marks the results dirty; programmatic edits in clearSearch are held
        // off by the changing flag.
        invoice.TextChanged += (_, _) => { UpdateInputHint(invoice, invoiceHint); invalidateResults(); };
        amount.TextChanged += (_, _) => { UpdateInputHint(amount, amountHint); invalidateResults(); };
        types.SelectionChanged += (_, _) => invalidateResults();
        allDates.Checked += (_, _) => { dateText.Opacity = 0.55; calendarPopup.IsOpen = false; invalidateResults(); };
        allDates.Unchecked += (_, _) => { dateText.Opacity = 1; invalidateResults(); };
        calendar.SelectedDatesChanged += (_, _) => calendarChanged();
        // Clicking the date unchecks All dates, which fires Unchecked and marks the results dirty,
        // and then opens the calendar.
        dateText.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (busy) return;
            allDates.IsChecked = false;
            calendarPopup.IsOpen = true;
        };
        invoice.GotFocus += (_, _) => keyboardInput = invoice;
        amount.GotFocus += (_, _) => keyboardInput = amount;
        // Enter searches with initial set, which forces a new query even when the criteria match
        // the loaded ones. Repeats from a held key are ignored.
        body.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                e.Handled = true;
                search(0, true);
            }
        };
        calendarButton.Click += (_, _) => toggleCalendar();
        keyboardButton.Click += (_, _) => keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        find.Click += (_, _) => search();
        clear.Click += (_, _) => clearSearch();
        previous.Click += (_, _) => search(page - 1);
        next.Click += (_, _) => search(page + 1);
        print.Click += (_, _) => PrintSelected();
        vouchers.Click += (_, _) => { if (!busy && selected is not null) ShowVoucherAuthority(selected); };
        returnSale.Click += (_, _) => returnSelected();
        other.Click += (_, _) => openPracticeReport();
        exit.Click += (_, _) => exitSearch();
        closeButton.Click += (_, _) => exitSearch();
        // The first select fills the preview placeholder and applies the initial disabled state;
        // no query runs until the operator searches.
        select(null);
        return;

        // The caret moves to the end first, so keypad input always appends or deletes the last
        // character. Typing stops at 18 characters, and each change fires TextChanged, which marks
        // the results dirty.
        void typeKey(string value)
        {
            var target = keyboardInput;
            target.Focus();
            target.SelectionStart = target.Text.Length;
            if (value == "<BS>")
            {
                if (target.Text.Length > 0)
                {
                    target.Text = target.Text.Remove(target.Text.Length - 1, 1);
                    target.SelectionStart = target.Text.Length;
                }
            }
            else if (target.Text.Length < 18)
            {
                target.Text += value;
                target.SelectionStart = target.Text.Length;
            }
        }
        // A reply is used only while the modal is open, the window is not closing, _original is
        // still the captured instance and no newer query has started.
        bool FreshView(int request) => !closed && !_closing && ReferenceEquals(original, _original) && request == generation;
        void refreshState()
        {
            // Once the operator changes a criterion, the current results are no longer authoritative.
            // Require an explicit Search instead of paging against a stale document snapshot.
            bool enabled = !busy && !dirty;
            // Inputs depend only on busy, while paging and ticket actions also need results that
            // are not dirty.
            invoice.IsEnabled = amount.IsEnabled = types.IsEnabled = allDates.IsEnabled = find.IsEnabled = clear.IsEnabled = list.IsEnabled = keyboardButton.IsEnabled = other.IsEnabled = exit.IsEnabled = !busy;
            dateText.IsEnabled = calendarButton.IsEnabled = !busy;
            previous.IsEnabled = enabled && page > 0;
            // Next stays enabled while rows remain after this page: with 8 per page and 17
            // matches, page 1 gives 16 < 17 and enables it, while page 2 gives 24 and does not.
            next.IsEnabled = enabled && (page + 1) * pageSize < total;
            print.IsEnabled = enabled && selected is not null;
            vouchers.IsEnabled = enabled && selected?.Kind is ReceiptDocumentKind.Sale or ReceiptDocumentKind.KitchenTicket;
            // Return is offered only for a sale whose total is not negative and whose entry is not
            // marked removed.
            returnSale.IsEnabled = enabled && selected is { Kind: ReceiptDocumentKind.Sale, Total: >= 0, EntryRemoved: false };
        }
        void invalidateResults()
        {
            if (changing) return;
            dirty = true;
            status.Text = "Press Search to apply invoice, date, amount and document type.";
            refreshState();
        }
        // The chosen date is written as MM/dd/yyyy in the invariant culture, the text that search
        // later reads back through TicketList.ExactDate.
        void calendarChanged()
        {
            var selectedDate = calendar.SelectedDate;
            if (selectedDate is not null) dateText.Text = selectedDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            calendarPopup.IsOpen = false;
            invalidateResults();
        }
        void toggleCalendar()
        {
            allDates.IsChecked = false;
            calendarPopup.IsOpen = !calendarPopup.IsOpen;
        }
        void select(ReceiptDocument? document)
        {
            selected = document;
            preview.Text = document is null ? "Select a ticket to view its receipt." : ReceiptDocuments.DisplayText(document);
            preview.ScrollToHome();
            foreach (var (item, border) in tiles)
            {
                bool match = item.Id == document?.Id;
                border.Background = Ui.Brush(match ? "#24587C" : "#102A3E");
                border.BorderBrush = Ui.Brush(match ? "#6AAFF3" : "#36546D");
            }
            refreshState();
        }
        // tiles is rebuilt together with rows so select can recolour each border for its document.
        // The page label uses ceiling division, so 17 matches at 8 per page give 3 pages. The
        // first document, if any, is selected.
        void showRows(IEnumerable<ReceiptDocument> documents)
        {
            rows.Children.Clear();
            tiles.Clear();
            foreach (var document in documents)
            {
                var tile = new Border
                {
                    Margin = new(0, 0, 0, 6),
                    Padding = new(10, 6, 10, 6),
                    BorderThickness = new(1),
                    Cursor = Cursors.Hand,
                    Child = UiFactory.Text($"{document.Kind} {document.Invoice}   ${document.Total:0.00}", 16)
                };
                tile.MouseLeftButtonUp += (_, _) => { if (!busy) select(document); };
                rows.Children.Add(tile);
                tiles.Add((document, tile));
            }
            pageLabel.Text = total == 0 ? "" : $"Page {page + 1} of {(total + pageSize - 1) / pageSize}";
            list.ScrollToHome();
            select(documents.FirstOrDefault());
        }
        void search(int pageNumber = 0, bool initial = false)
        {
            if (busy || closed) return;
            string invoiceText = invoice.Text.Trim();
            // With All dates checked no date is sent; otherwise the date text is parsed by
            // TicketList.ExactDate.
            DateOnly? requested = allDates.IsChecked == true
                ? null
                : TicketList.ExactDate(dateText.Text, null);
            // Amounts are parsed with currency number styles in the invariant culture. 12.50
            // filters by that amount, while 0 or text that does not parse means no amount filter.
            decimal? amountValue = decimal.TryParse(amount.Text, NumberStyles.Currency, CultureInfo.InvariantCulture, out decimal parsed) && parsed != 0 ? parsed : null;
            var kind = TicketSearchState.KindForSelection(((ComboBoxItem)types.SelectedItem).Tag?.ToString());
            // With no invoice, All dates unchecked and no readable date, there is nothing to
            // search on, so the results are cleared. loadedInvoice becomes null, which never
            // equals a trimmed invoice, so the next Search always queries.
            if (invoiceText.Length == 0 && allDates.IsChecked != true && requested is null)
            {
                total = 0;
                loadedInvoice = null!;
                loadedDate = null;
                loadedAmount = null;
                loadedKind = null;
                dirty = true;
                status.Text = "Enter at least one search value or check All dates.";
                showRows([]);
                return;
            }
            // A Search with the same page and criteria as the last load only clears dirty and
            // restores the status. For example, changing the amount and back again re-enables
            // paging without a new query.
            if (!initial && pageNumber == page && string.Equals(loadedInvoice, invoiceText, StringComparison.OrdinalIgnoreCase)
                && loadedDate == requested
                && loadedAmount == amountValue
                && loadedKind == kind)
            {
                dirty = false;
                status.Text = selected is null
                    ? "No sale, return, or received on-account ticket matched" : $"Ticket {selected.Invoice} selected";
                refreshState();
                return;
            }
            // The previous query's token is cancelled and generation is raised, so its reply is
            // dropped by FreshView even if it completes.
            lifetime?.Cancel();
            generation++;
            int request = generation;
            // page is set before the offset is computed, so page 2 at 8 per page skips 16 matches.
            var token = (lifetime = new()).Token;
            page = pageNumber;
            // The request carries the invoice after TicketList.ScannedInvoice, while the loaded
            // criteria keep the trimmed text, so later comparisons match what the operator typed.
            string scanned = TicketList.ScannedInvoice(invoiceText);
            busy = true;
            selected = null;
            status.Text = $"Searching sales ticket {scanned}...";
            refreshState();
            TicketSearchRequest ticketRequest = new(
                scanned,
                requested,
                amountValue,
                kind,
                pageSize,
                page * pageSize,
                token);
            // ContinueWith runs whether the query succeeds, faults or is cancelled, and
            // Dispatcher.InvokeAsync moves openResult onto the UI thread for every outcome.
            _ = Task.Run(() => TicketList.Search(ticketRequest), token)
                .ContinueWith(task => Dispatcher.InvokeAsync(() => openResult(task, request, (invoiceText, requested, amountValue, kind))), TaskScheduler.Default);
        }
        void openResult(Task<TicketSearchResult> task, int request, (string Invoice, DateOnly? Date, decimal? Amount, ReceiptDocumentKind? Kind) criteria)
        {
            if (closed) return;
            busy = false;
            // A stale or cancelled reply leaves the current rows as they are and only refreshes
            // the buttons.
            if (!FreshView(request) || task.IsCanceled)
            {
                refreshState();
                return;
            }
            // A failed query empties the list and clears the loaded criteria, so the next Search
            // queries again.
            if (task.IsFaulted)
            {
                status.Text = "Ticket search is unavailable now";
                total = 0;
                dirty = false;
                loadedInvoice = null!;
                loadedDate = null;
                loadedAmount = null;
                loadedKind = null;
                showRows([]);
                return;
            }

            // A successful reply records the criteria captured when its query started, which later
            // Search calls compare against.
            var result = task.Result;
            total = result.Total;
            dirty = false;
            (loadedInvoice, loadedDate, loadedAmount, loadedKind) = criteria;
            status.Text = total == 0
                ? "No sale, return, or received on-account ticket matched"
                : $"{total} tickets found";
            showRows(result.Matches);
        }
        void clearSearch()
        {
            // changing holds off invalidation while every filter is reset; the final search then
            // forces a query over all dates with the first type filter.
            if (busy || closed) return;
            changing = true;
            invoice.Clear();
            amount.Clear();
            allDates.IsChecked = true;
            types.SelectedIndex = 0;
            changing = false;
            search(0, true);
        }
        void PrintSelected()
        {
            // A print error is reported through OperatorResult and keeps the modal open with its
            // selection; only a successful print closes it. While the window is closing, the
            // problem is reported as a closing fault with the wait-for-shutdown option.
            if (selected is null || busy) return;
            var document = selected;
            try
            {
                PrintDocument(document);
            }
            catch (Exception exception)
            {
                OperatorResult(false, OblaRo.App.OperatorSurfaceGuard.Problem("Print ticket", _closing ? OblaRo.App.OperatorSurfaceGuard.ClosingFault : OblaRo.App.OperatorSurfaceGuard.PrintFailure, _closing ? OperatorRecoveryOptions.WaitForShutdown : OperatorRecoveryOptions.PrintTicket, exception));
                return;
            }
            close();
        }
        void returnSelected()
        {
            if (selected is not { } document)
            {
                status.Text = "Select a sale receipt first.";
                return;
            }
            if (_cart.Current.Lines.Count != 0)
            {
                status.Text = "Finish or clear the current sale before returning an invoice.";
                return;
            }
            string selectedInvoice = document.Invoice;
            // The modal closes first and the return is queued at ApplicationIdle, so it starts
            // after the dispatcher has handled higher-priority work. It receives only the invoice
            // text.
            close();
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => StartReturnSale(selectedInvoice, null)));
        }
        void openPracticeReport()
        {
            if (busy) return;
            close();
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ShowPracticeRegisterReport));
        }
        void exitSearch()
        {
            if (!busy) close();
        }
        void dismissed()
        {
            // Dismissal cancels any running query's token, removes the resize handler and sets
            // closed, so late replies and further clicks do nothing.
            lifetime?.Cancel();
            SizeChanged -= resize;
            closed = true;
            answer.TrySetResult();
        }
    }
}
