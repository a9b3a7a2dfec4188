/*
 * A WPF panel for returns against an earlier invoice: the operator types or scans an invoice
 * number, pages through its sold lines ten at a time, ticks the returnable ones and hands the
 * chosen row numbers to a caller-supplied accept callback. The read callback supplies a
 * PracticeReceiptReturnView. Render rebuilds the visible page from it, UpdateSelection recomputes
 * the count and subtotal, and Enable derives which controls are usable from the _busy, _accepting
 * and _closed flags. The outcome is exposed through the Answer task, completed by Finish or
 * HostClosed, whichever runs first. The shared cancellation source cancels the token given to the
 * read callback when the panel closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.App;
using OblaRo.Core;
using OblaRo.Remote;

namespace OblaRo.Wpf;

internal sealed class ReceiptReturnPanel : UserControl
{
    /// <summary>
    /// Ten rows per page. BuildKeyboard also uses this as the key grid's column count, so changing
    /// it moves the keys.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// Asynchronous continuations keep code awaiting Answer from running inline inside Finish or
    /// HostClosed.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by Finish or HostClosed. Only the read callback receives its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Func<string, CancellationToken, Task<PracticeReceiptReturnView>> _read;
    private readonly Func<PracticeReceiptReturnView, IReadOnlyList<int>, Task> _accept;
    /// <summary>
    /// MaxLength 64 matches the limit Append checks for the on-screen keyboard.
    /// </summary>
    private readonly TextBox _receipt = new() { MaxLength = 64, FontSize = 22, MinHeight = 54 };
    private readonly TextBlock _invoice = Ui.Text("No invoice selected", 17, true);
    private readonly TextBlock _message = Ui.Text("Enter an invoice number or scan its barcode.", 15, resource: "Muted");
    private readonly ScrollViewer _list;
    private readonly StackPanel _rows = new();
    private readonly TextBlock _pageLabel = Ui.Text("0 items", 16, resource: "Muted");
    private readonly TextBlock _selected = Ui.Text("0 items selected", 19, true);
    private readonly TextBlock _subtotal = Ui.Text("Subtotal $0.00", 23, true);
    /// <summary>
    /// Holds line Row values rather than positions on the page, so a selection survives paging. It
    /// is emptied whenever results are cleared.
    /// </summary>
    private readonly HashSet<int> _selectedRows = [];
    private readonly Button _search;
    private readonly Button _choose;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _all;
    private readonly Button _none;
    private readonly Button _keyboardButton;
    private readonly Button _cancel;
    private readonly PosGrid _keyboard;
    /// <summary>
    /// Null until a search completes. Available, Render and Enable all treat null as "no lines".
    /// </summary>
    private PracticeReceiptReturnView? _view;
    /// <summary>
    /// True while a read or an accept callback is awaiting. Most handlers return early while it is
    /// set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only during Accept; it keeps Cancel and the Cancel button disabled while the return is
    /// being committed.
    /// </summary>
    private bool _accepting;
    private bool _closed;
    /// <summary>
    /// Zero-based page index.
    /// </summary>
    private int _page;

    public ReceiptReturnPanel(
        Func<string, CancellationToken, Task<PracticeReceiptReturnView>> read,
        Func<PracticeReceiptReturnView, IReadOnlyList<int>, Task> accept)
    {
        _read = read;
        _accept = accept;
        Tag = "FixedScale";
        MinWidth = 0;
        // Seven rows, top to bottom: title, search, document actions, item table with keyboard
        // (the only star row), paging, summary, action buttons.
        var root = Ui.Grid("Auto,Auto,Auto,*,Auto,Auto,Auto", "*", 0, 10);
        root.Margin = new Thickness(16);
        var title = Ui.Grid("Auto", "42,*", 12, -1);
        Ui.Put(title, new System.Windows.Controls.Image { Source = Ui.ReadIcon("receipt", "#F5F5F5"), Width = 38, Height = 38 }, 0, 0);
        var titleText = new StackPanel();
        titleText.Children.Add(Ui.Text("Return by invoice", 28, true));
        titleText.Children.Add(Ui.Text("Choose the items from the original invoice.", 16, resource: "Muted"));
        Ui.Put(title, titleText, 0, 1);
        Ui.Put(root, title, 0, 0);
        _receipt.Padding = new Thickness(12, 0, 12, 0);
        _receipt.VerticalContentAlignment = VerticalAlignment.Center;
        _receipt.BorderThickness = new(2);
        _receipt.SetResourceReference(Control.BackgroundProperty, "Panel");
        _receipt.SetResourceReference(Control.ForegroundProperty, "Ink");
        _receipt.SetResourceReference(Control.BorderBrushProperty, "Edge");
        Ui.SetCornerRadius(_receipt, new(6));
        var search = Ui.Grid("56", "*,150", 10, -1);
        Ui.Put(search, _receipt, 0, 0);
        _search = Ui.Button("Search", () => Find(), "blue", "search", 18);
        Ui.HorizontalButton(_search, 21);
        StyleButton(_search);
        Ui.Put(search, _search, 0, 1);
        Ui.Put(root, search, 1, 0);
        var documentActions = Ui.Grid("44", "*,126,126", 8, -1);
        Ui.Put(documentActions, _invoice, 0, 0);
        _all = Ui.Button("Select all", () => SelectAll(true), "blue", null, 15);
        _none = Ui.Button("Deselect all", () => SelectAll(false), "slate", null, 15);
        StyleButton(_all);
        StyleButton(_none);
        Ui.Put(documentActions, _all, 0, 1);
        Ui.Put(documentActions, _none, 0, 2);
        Ui.Put(root, documentActions, 2, 0);
        var content = Ui.Grid("*,Auto", "*", 0, 8);
        var itemView = Ui.Grid("38,*","*",0,-1);
        var columns = Columns();
        columns.SetResourceReference(Panel.BackgroundProperty,"Panel");
        string[] headers = ["", "ITEM / UPC", "SOLD QTY", "PRICE", "AMOUNT"];
        for (var i = 0; i < headers.Length; i++)
        {
            var header = Ui.Text(headers[i], 12,true);
            if (i >= 2) header.TextAlignment = TextAlignment.Right;
            Ui.Put(columns, header, 0, i);
        }
        Ui.Put(itemView, columns, 0, 0);
        _list = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly,
            Padding = new(6),
        };
        Ui.Put(itemView, _list, 1, 0);
        var itemTable = Ui.Card(itemView,4);
        itemTable.Padding = new(1);
        Ui.Put(content, itemTable, 0, 0);
        // Five rows of ten columns. The 37 character keys fill rows 0–3, and row 4 holds Clear,
        // Delete and Search spanning 3, 3 and 4 columns.
        _keyboard = Ui.Grid("*,*,*,*,*","*,*,*,*,*,*,*,*,*,*",5,5);
        _keyboard.Height = 240;
        _keyboard.MaxWidth = 560;
        _keyboard.HorizontalAlignment = HorizontalAlignment.Center;
        _keyboard.Visibility = Visibility.Collapsed;
        Ui.Put(content, _keyboard, 1, 0);
        BuildKeyboard();
        Ui.Put(root, content, 3, 0);

        var paging = Ui.Grid("44", "128,*,128", 8, -1);
        _previous = Ui.Button("Previous", () => Page(_page - 1), "slate", null, 16); _next = Ui.Button("Next", () => Page(_page + 1), "blue", null, 16);
        StyleButton(_previous);
        StyleButton(_next);
        _pageLabel.TextAlignment = TextAlignment.Center;
        Ui.Put(paging, _previous, 0, 0);
        Ui.Put(paging, _pageLabel, 0, 1);
        Ui.Put(paging, _next, 0, 2);
        Ui.Put(root, paging, 4, 0);
        var summary = Ui.Grid("Auto,Auto", "*,Auto", 14, 6);
        summary.Margin = new Thickness(14, 10, 14, 10);
        Ui.Put(summary, _selected, 0, 0);
        _subtotal.TextAlignment = TextAlignment.Right;
        Ui.Put(summary, _subtotal, 0, 1);
        Ui.Put(summary, _message, 1, 0, 1, 2);
        var summaryPanel = new Border { Child = summary, CornerRadius = new(8) };
        summaryPanel.SetResourceReference(Border.BackgroundProperty, "Panel");
        Ui.Put(root, summaryPanel, 5, 0);
        var bottom = Ui.Grid("58", "*,180,150", 10, -1);
        _choose = Ui.Button("Return selected", () => Accept(), "green", "sale_return", 19);
        _keyboardButton = Ui.Button("Keyboard", ToggleKeyboard, "slate", null, 18);
        _cancel = Ui.Button("Cancel", Cancel, "red", null, 18);
        Ui.HorizontalButton(_choose, 22);StyleButton(_choose);StyleButton(_keyboardButton);StyleButton(_cancel);
        Ui.Put(bottom, _choose, 0, 0);
        Ui.Put(bottom, _keyboardButton, 0, 1);
        Ui.Put(bottom, _cancel, 0, 2);
        Ui.Put(root, bottom, 6, 0);
        Content = root;
        // Any edit discards the loaded invoice and selection, so Accept cannot act on lines from a
        // number that no longer matches the box. Edits during a search or after closing leave the
        // state alone.
        _receipt.TextChanged += (_, _) => { if (!_busy && !_closed) ClearResults(); };
        _receipt.PreviewKeyDown += (_, e) =>
        {
            // IsRepeat stops a held Enter key from firing repeated searches; Find also ignores
            // calls while busy.
            if (e.Key == Key.Enter) { e.Handled = true; if (!e.IsRepeat) _ = Find(); }
        };
        PreviewKeyDown += (_, e) =>
        {
            // Escape anywhere in the panel cancels, but Cancel itself ignores it while an accept
            // is running.
            if (e.Key == Key.Escape) { e.Handled = true; Cancel(); }
        };
        Loaded += (_, _) =>_receipt.Focus();
        // The keyboard takes 30% of the panel height, clamped to 100–240: 600 px gives 180, 1000
        // px gives 240, 200 px gives 100.
        SizeChanged += (_, _) => _keyboard.Height = Math.Max(100, Math.Min(240, ActualHeight * 0.30));
        // The first Render shows the empty-state text and runs Enable through UpdateSelection.
        Render();
        AutomationProperties.SetName(_receipt, "Invoice number or receipt barcode");
    }

    /// <summary>
    /// Completes with true after a successful accept and with false after Cancel, Escape or
    /// HostClosed.
    /// </summary>
    public Task<bool> Answer => _answer.Task;
    /// <summary>
    /// Set just before Finish(true), so it is non-null only when Answer is true.
    /// </summary>
    public string? AcceptedReference { get; private set; }
    /// <summary>
    /// Raised only by Finish; HostClosed completes Answer without raising it.
    /// </summary>
    public event Action? Finished;

    private static void StyleButton(Button button)
    {
        Ui.SetCornerRadius(button, new(6));
        button.BorderThickness = new(1);
        button.Padding = new(12, 4, 12, 4);
    }

    private static PosGrid Columns()
    {
        var grid = Ui.Grid("*","42,*,90,100,110", 10, -1);
        grid.Margin = new(10, 0, 10, 0);
        return grid;
    }

    /// <summary>
    /// Setting the text fires TextChanged, which clears old results first. Before the panel is
    /// loaded, the search waits for the first Loaded event, and the handler removes itself so it
    /// runs once.
    /// </summary>
    public void StartWithInvoice(string invoice)
    {
        _receipt.Text = invoice;
        if (IsLoaded) _ = Find();
        else Loaded += Start;

        void Start(object sender, RoutedEventArgs args)
        {
            Loaded -= Start;
            _ = Find();
        }
    }

    /// <summary>
    /// A line is returnable only if an invoice is loaded, its row is not in ReturnedRows, its
    /// quantity is positive and its total is not negative. Checkbox enabling, Select all and the
    /// subtotal all use this.
    /// </summary>
    private bool Available(ReceiptSaleLine line)
        => _view is not null && !_view.ReturnedRows.Contains(line.Row) && line.Quantity > 0 && line.Total >= 0;

    private void ClearResults()
    {
        _view = null;
        _page = 0;
        _selectedRows.Clear();
        _invoice.Text = "No invoice selected";
        _message.Text = "Press Search to load this invoice.";
        Render();
    }

    /// <summary>
    /// ClearResults runs before the await, so a failed read leaves no lines from the previous
    /// invoice. The _closed check after the await keeps a late result from touching a closed panel.
    /// </summary>
    private async Task Find()
    {
        if (_busy || _closed) return;
        HideKeyboard();
        ClearResults();
        _busy = true;
        Enable();
        Ui.SetWorking(_search, true);
        _message.Text = "Finding invoice…";
        try
        {
            var view = await _read(_receipt.Text, _lifetime.Token);
            if (_closed) return;
            _view = view;
            _invoice.Text = "Invoice " + view.Receipt.Reference;
            Render();
            // An invoice with no lines is reported as not found. Otherwise the message says how
            // many lines ReturnedRows already marks as returned.
            _message.Text = view.Receipt.Lines.Count == 0
                ? "Invoice not found. Check the number and try again."
                : view.ReturnedRows.Count == 0 ? "Select the items to return. Their original prices and amounts are retained."
                : view.ReturnedRows.Count + " line(s) already returned at this station. Select the remaining items.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by closing sets _closed, so this message appears only for
            // other cancellations surfaced by the read callback.
            if (!_closed) _message.Text = "The invoice search timed out. Try again.";
        }
        catch (Exception exception)
        {
            if (!_closed) _message.Text = UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            // This runs on every path, so the search button never stays in its working state.
            // Focus returns to the box for the next scan.
            _busy = false;
            Ui.SetWorking(_search, false);
            if (!_closed)
            {
                Enable();
                _receipt.Focus();
            }
        }
    }

    /// <summary>
    /// Rebuilds only the current page. With 23 lines on page index 2, Skip(20).Take(10) yields 3
    /// rows and the label reads "21–23 of 23 · Page 3 of 3", since (23 + 9) / 10 = 3.
    /// </summary>
    private void Render()
    {
        _rows.Children.Clear();
        var lines = _view?.Receipt.Lines ?? [];
        foreach (var sold in lines.Skip(_page * PageSize).Take(PageSize))
        {
            var available = Available(sold);
            var columns = Columns();
            columns.Height = 70;
            // IsChecked is restored before the Checked and Unchecked handlers are attached, so
            // rebuilding a page does not fire ToggleRow.
            var box = new CheckBox { IsChecked = _selectedRows.Contains(sold.Row), IsEnabled = available, VerticalAlignment = VerticalAlignment.Center };
            Ui.Put(columns, box, 0, 0);
            var itemText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var description = Ui.Text(sold.Description, 18, true);
            description.TextTrimming = TextTrimming.CharacterEllipsis;
            description.TextWrapping = TextWrapping.Wrap;
            itemText.Children.Add(description);
            // Returned rows say "Already returned here" and other unavailable rows say "Not
            // returnable". Available non-deli lines add an inventory-unit note only when
            // InventoryQuantity exists and differs from Quantity.
            var barcode = Ui.Text(_view!.ReturnedRows.Contains(sold.Row) ? sold.Barcode + " · Already returned here" : available ? sold.Barcode + (sold.SoldDeli == 0 && sold.InventoryQuantity is { } units && units != sold.Quantity ? " · " + units.ToString("0.####", CultureInfo.InvariantCulture) + " inventory units" : "") : sold.Barcode + " · Not returnable", 14, resource: "Muted");
            barcode.TextTrimming = TextTrimming.CharacterEllipsis;
            barcode.TextWrapping = TextWrapping.Wrap;
            itemText.Children.Add(barcode);
            Ui.Put(columns, itemText, 0, 1);
            // Deli lines show InventoryQuantity, falling back to Quantity, with " lb". Other lines
            // show Quantity. Up to four decimals in invariant culture: 1.25 prints "1.25" and 2
            // prints "2".
            var quantity = (sold.SoldDeli > 0 ? sold.InventoryQuantity ?? sold.Quantity : sold.Quantity).ToString("0.####", CultureInfo.InvariantCulture) + (sold.SoldDeli > 0 ? " lb" : "");
            string[] values = [quantity, Ui.Money(sold.Price), Ui.Money(sold.Total)];
            for (var i = 0; i < 3; i++)
            {
                var value = Ui.Text(values[i], i == 2 ? 21 : 18, i == 2);
                value.TextAlignment = TextAlignment.Right;
                Ui.Put(columns, value, 0, i + 2);
            }
            var row = new Border { Child = columns, Margin = new(0, 0, 0, 6), Opacity = available ? 1 : .5, CornerRadius = new(4), BorderThickness = new(1) };
            row.SetResourceReference(Border.BorderBrushProperty, "Edge");
            // Selected rows use the Selection brush. Others alternate by Row parity, not by
            // position on the page.
            void UpdateSelectedRow() => row.SetResourceReference(Border.BackgroundProperty, _selectedRows.Contains(sold.Row) ? "Selection" : sold.Row % 2 == 0 ? "RowEven" : "RowOdd");
            UpdateSelectedRow();
            // Both Checked and Unchecked route here, and the checkbox's new state decides whether
            // the row is added or removed.
            void ToggleRow()
            {
                if (_busy || _closed || !available) return;
                if (box.IsChecked == true) _selectedRows.Add(sold.Row); else _selectedRows.Remove(sold.Row);
                UpdateSelectedRow();
                UpdateSelection();
            }
            box.Checked += (_, _) => ToggleRow();
            box.Unchecked += (_, _) => ToggleRow();
            // Clicking the description toggles the checkbox, and that change reaches ToggleRow
            // through the checkbox events.
            itemText.MouseLeftButtonUp += (_, e) =>
            {
                if (_busy || _closed || !available) return;
                box.IsChecked = box.IsChecked != true;
                e.Handled = true;
            };
            _rows.Children.Add(row);
        }
        if (lines.Count == 0)
        {
            var empty = Ui.Text("Search an invoice to see its items and prices.", 18, resource: "Muted");
            empty.Margin = new(20);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            _rows.Children.Add(empty);
        }
        _pageLabel.Text = lines.Count == 0 ? "0 items" : $"{_page * PageSize + 1}–{Math.Min((_page + 1) * PageSize, lines.Count)} of {lines.Count} · Page {_page + 1} of {(lines.Count + PageSize - 1) / PageSize}";
        // Each new page or search starts scrolled to the top.
        _list.ScrollToTop();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // Counts lines on every page, not just the visible one, and skips any selected row that is
        // no longer available.
        var selected = _view?.Receipt.Lines.Where(x => Available(x) && _selectedRows.Contains(x.Row)).ToArray() ?? [];
        _selected.Text = selected.Length + " item(s) selected";
        _subtotal.Text = "Subtotal $" + Ui.Money(selected.Sum(x => x.Total));
        Enable();
    }

    private void Enable()
    {
        var free = !_busy && !_closed;
        // Chained assignment: the text box, Search, Keyboard and the list share one enabled state.
        _receipt.IsEnabled = _search.IsEnabled = _keyboardButton.IsEnabled = _list.IsEnabled=free;
        _choose.IsEnabled = free && _selectedRows.Count > 0;
        _all.IsEnabled = free && _view?.Receipt.Lines.Any(x => Available(x) && !_selectedRows.Contains(x.Row)) == true;
        _none.IsEnabled = free && _selectedRows.Count > 0;
        _previous.IsEnabled = free && _page > 0;
        // Next is enabled only while another page exists. With 20 lines on page index 1, (1 + 1) *
        // 10 < 20 is false.
        _next.IsEnabled = free && (_page + 1) * PageSize < (_view?.Receipt.Lines.Count ?? 0);
        _cancel.IsEnabled = !_accepting && !_closed;
        _keyboard.IsEnabled = free;
    }

    private void Page(int page)
    {
        // Requests outside 0 to the last page are ignored, using the same bound as the Next
        // button.
        if (_busy || _closed || page < 0 || page * PageSize >= (_view?.Receipt.Lines.Count ?? 0)) return;
        _page = page;
        Render();
    }

    /// <summary>
    /// Replaces the selection with every available line on all pages, or empties it, then rebuilds
    /// the page so the checkboxes match.
    /// </summary>
    private void SelectAll(bool selected)
    {
        if (_busy || _closed || _view is null) return;
        _selectedRows.Clear();
        if (selected)
            foreach (var line in _view.Receipt.Lines.Where(Available))
                _selectedRows.Add(line.Row);
        Render();
    }

    /// <summary>
    /// While _accepting is set, Cancel and Escape are ignored, and the selection is kept if the
    /// callback fails so the operator can retry.
    /// </summary>
    private async Task Accept()
    {
        if (_busy || _closed || _view is null || _selectedRows.Count == 0) return;
        _busy = _accepting = true;
        Enable();
        Ui.SetWorking(_choose, true);
        _message.Text = "Loading selected return items…";
        try
        {
            // The selected rows are copied into a new array, so later changes to _selectedRows do
            // not reach the callback.
            await _accept(_view, [.. _selectedRows]);
            if (_closed) return;
            AcceptedReference = _view.Receipt.Reference;
            // Finish sets _closed before the finally block runs, so Enable is skipped after a
            // successful accept.
            Finish(true);
        }
        catch (Exception exception)
        {
            if (!_closed)
                _message.Text = exception is OperationCanceledException
                    ? "The lookup timed out. Your selection is still here; try again."
                    : UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            _busy = _accepting = false;
            Ui.SetWorking(_choose, false);
            if (!_closed) Enable();
        }
    }

    /// <summary>
    /// Does nothing while an accept is in progress or after the panel has finished.
    /// </summary>
    public void Cancel()
    {
        if (!_closed && !_accepting) Finish(false);
    }

    /// <summary>
    /// Used when the host closes the panel. It completes Answer with false and cancels the pending
    /// read, but does not raise Finished.
    /// </summary>
    public void HostClosed()
    {
        if (_closed) return;
        _closed = true;
        _lifetime.Cancel();
        _answer.TrySetResult(false);
    }

    /// <summary>
    /// Guarded by _closed so the result is set and Finished is raised at most once. Cancelling
    /// _lifetime first stops a pending read from updating the panel.
    /// </summary>
    private void Finish(bool accepted)
    {
        if (_closed) return;
        _closed = true;
        _lifetime.Cancel();
        _answer.TrySetResult(accepted);
        Finished?.Invoke();
    }

    /// <summary>
    /// Focus goes back to the box so typing or scanning continues after the toggle.
    /// </summary>
    private void ToggleKeyboard()
    {
        if (_busy || _closed) return;
        _keyboard.Visibility = _keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        _keyboardButton.Content = _keyboard.Visibility == Visibility.Visible ? "Hide keyboard" : "Keyboard";
        _receipt.Focus();
    }

    /// <summary>
    /// Has no guards because Find calls it at the start of every search.
    /// </summary>
    private void HideKeyboard()
    {
        _keyboard.Visibility = Visibility.Collapsed;
        _keyboardButton.Content = "Keyboard";
    }

    /// <summary>
    /// Key i goes to row i / 10, column i % 10: "A" (index 20) lands at row 2, column 0, and "M"
    /// (index 36) at row 3, column 6.
    /// </summary>
    private void BuildKeyboard()
    {
        const string characters = "1234567890QWERTYUIOPASDFGHJKL-ZXCVBNM";
        for (var i = 0; i < characters.Length; i++)
        {
            var value = characters[i].ToString();
            Ui.Put(_keyboard, Ui.Button(value, () => Append(value), "slate", null, 18), i / PageSize, i % PageSize);
        }
        // Clearing fires TextChanged, which also drops any loaded invoice.
        Ui.Put(_keyboard, Ui.Button("Clear", () => { if (!_busy) _receipt.Clear(); }, "red", null, 16), 4, 0, 1, 3);
        // Removes the last character regardless of caret position, then moves the caret to the
        // end.
        Ui.Put(_keyboard, Ui.Button("Delete", () => { if (!_busy && _receipt.Text.Length > 0) { _receipt.Text = _receipt.Text[..^1]; _receipt.CaretIndex = _receipt.Text.Length; } }, "slate", null, 16), 4, 3, 1, 3);
        Ui.Put(_keyboard, Ui.Button("Search", () => Find(), "blue", null, 17), 4, 6, 1, 4);
    }

    /// <summary>
    /// Inserts at the caret or replaces selected text, and refuses keys that would pass the
    /// 64-character limit.
    /// </summary>
    private void Append(string value)
    {
        if (_busy || _closed || _receipt.Text.Length + value.Length > 64) return;
        _receipt.SelectedText = value;
        _receipt.CaretIndex = _receipt.Text.Length;
        _receipt.Focus();
    }
}
