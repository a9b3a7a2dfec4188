/*
 * Builds and drives the point-of-sale main window: the constructor assembles the header, the cart
 * column with its shortcut rail, the layered sale panels, the product viewport, the footer and a
 * detail overlay, then hooks cart, keyboard, size and closing events. Cart changes go through
 * Dispatch into RefreshSaleProjection and then UpdateCart, which keeps dual-pricing credit lines
 * keyed by line id. OpenCashTally shows an embedded count-per-denomination dialog and hands back
 * the counts, or null on cancel, through a task. Product lists are read in pages behind a shared
 * read semaphore with a 15-second timeout. Each RequestProducts call bumps a generation number, so
 * only the newest read applies its result or reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Connection;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole element tree before anything is shown: the root stays collapsed while it
    /// becomes Content, and MountEntryScreens runs last, after every field it could touch has been
    /// created and wired.
    /// </summary>
    internal MainWindow()
    {
        Title = "OblaRo";
        MinWidth = 1024;
        MinHeight = 700;
        WindowState = WindowState.Maximized;
        SetResourceReference(BackgroundProperty, "Background");
        _msiPath = OriginalPosSession.DefaultMsiPath();

        // Header: the company name, station and cashier, and the header actions over the sale
        // area (the sale tools, or the way back from the product list).
        _headerGrid = Ui.Grid("Auto", "268,*,Auto", 15);
        // The company name sits in the header's fixed 268-wide first column, and long names are
        // cut with an ellipsis instead of pushing the station and cashier fields aside.
        _companyText.FontSize = 20;
        _companyText.FontWeight = FontWeights.Bold;
        _companyText.VerticalAlignment = VerticalAlignment.Center;
        _companyText.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Put(_headerGrid, _companyText, 0, 0);
        var info = Ui.Grid("Auto", ".55*,1.4*", 15);
        // Each tuple gives a caption, the text block that shows its value, a font size and a
        // column. Station is drawn larger (25) than cashier (19), while the cashier field gets the
        // wider 1.4* column.
        foreach (var (caption, value, size, column) in new[] { ("Station", _stationText, 25d, 0), ("Cashier", _cashierText, 19d, 1) })
        {
            var field = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            field.Children.Add(Ui.Text(caption, 12, false, "Muted"));
            value.FontSize = size;
            value.FontWeight = FontWeights.Bold;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            field.Children.Add(value);
            Ui.Put(info, field, 0, column);
        }
        Ui.Put(_headerGrid, info, 0, 1);
        // Six equal columns, one for each tool button placed by the loop below. Adding a tool to
        // the array needs another column here, or the extra button would land in the last column.
        _normalHeader = Ui.Grid("Auto", "*,*,*,*,*,*", 7);
        var tools = new (string Caption, string Tone, string Icon, Action Action)[]
        {
            ("Options", "slate", "tool", ShowOptions), ("Register Report", "red", "receipt", ShowPracticeRegisterReport),
            ("Open Drawer", "gold", "drawer", OpenOriginalDrawer), ("Ticket", "purple", "receipt", ShowPracticeTickets),
            ("Scan Price", "red", "barcode", CheckPrice), ("Log Off", "gold", "power", TryLogOff)
        };
        for (var index = 0; index < tools.Length; index++)
            Ui.Put(_normalHeader, Ui.Button(tools[index].Caption, tools[index].Action, tools[index].Tone, tools[index].Icon, 11), 0, index);
        // The product header starts Hidden rather than Collapsed, so it still takes part in
        // layout. The shared actions column is therefore sized for the larger of the two headers
        // and keeps its width when they swap.
        _productHeader = Ui.Grid("Auto", "*,Auto", 7);
        _productHeader.Visibility = Visibility.Hidden;
        var back = Ui.Button("Main", ReturnFromProducts, "blue", "home", 13);
        Ui.HorizontalButton(back);
        Ui.Put(_productHeader, back, 0, 0);
        _keyboardToggle = Ui.Button("Show Keyboard", ToggleProductKeyboard, "slate", "keyboard", 13);
        Ui.HorizontalButton(_keyboardToggle);
        Ui.Put(_productHeader, _keyboardToggle, 0, 1);
        // A plain Grid with no rows or columns stacks both headers in the same cell, so the two
        // sets of actions can swap places by changing their visibility.
        var actions = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_normalHeader);
        actions.Children.Add(_productHeader);
        // The same actions host is handed to ProductViewport below, which lets the viewport frame
        // the product list together with these header controls.
        _headerActions = actions;
        Ui.Put(_headerGrid, _headerActions, 0, 2);
        _headerChrome = Ui.Card(_headerGrid, 18);
        _headerChrome.SetResourceReference(Border.BackgroundProperty, "Chrome");

        // The cart column: the shortcut rail beside the cart, the totals under it.
        _cartGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            Background = System.Windows.Media.Brushes.Transparent,
            RowBackground = System.Windows.Media.Brushes.Transparent
        };
        _cartGrid.SetResourceReference(ForegroundProperty, "Ink");
        // The columns are not generated automatically, so the cart lines only show through the
        // columns that BuildCartColumns defines.
        _cartGrid.ItemsSource = _cart.Lines;
        BuildCartColumns();
        var cart = new Grid();
        cart.Children.Add(_cartGrid);
        _empty.Text = "No items in the sale";
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        // The empty-cart message overlays the grid in the same cell, and turning off hit testing
        // lets touches and clicks pass through to the grid under it.
        _empty.IsHitTestVisible = false;
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        cart.Children.Add(_empty);
        // The cart card takes the remaining height (row "*"), and the totals host below it sizes
        // to its content.
        var cartColumn = Ui.Grid("*,Auto", "*", 0, 10);
        Ui.Put(cartColumn, Ui.Card(BuildCartInteractionHost(cart), 10), 0, 0);
        Ui.Put(cartColumn, _totalsHost, 1, 0);
        // Seven equal rows, one for each rail button that the loop below places by row index.
        _rail = Ui.Grid("*,*,*,*,*,*,*", "*", 0, 6);
        _repeatButton = Ui.Button("Repeat Items", () =>
        {
            // When the installation turns on the customer button, this rail slot opens customer
            // selection instead of repeating items. A null session falls through to RepeatItem.
            if (_original?.Installation.CustomerButton == true) ShowCustomerSelection(); else RepeatItem();
        }, "green", "refresh", 12);
        var rail = new[]
        {
            Ui.Button("Void", () => Execute(CancelMarkedLines()), "slate", "void", 12),
            Ui.Button("Search", OpenItemSearch, "blue", "search", 12),
            Ui.Button("Qty", QuantityKey, "purple", "edit", 12),
            Ui.Button("Refund Cash", ToggleRefund, "green", "money", 12),
            _repeatButton,
            Ui.Button("▲", () => MoveCartSelection(-1), "gold", null, 22),
            Ui.Button("▼", () => MoveCartSelection(1), "gold", null, 22)
        };
        for (var row = 0; row < rail.Length; row++) Ui.Put(_rail, rail[row], row, 0);
        _left = Ui.Grid("*", "Auto,*", 12);
        Ui.Put(_left, _rail, 0, 0);
        Ui.Put(_left, cartColumn, 0, 1);

        // The sale area: menus and keypad, tenders, the paid-sale screen and the payment panels,
        // one shown at a time by Present.
        _main = Ui.Grid("325*,Auto,385*", "*", 0, 10);
        _controls = Ui.Grid("*", "42*,58*", 10);
        BuildMain();
        BuildComplete();
        _layers.Children.Add(_main);
        // Every payment panel and the completed-sale screen go into the same layer cell after
        // _main and start Hidden. Hidden panels are still measured, so switching which one shows
        // does not change the layer's size.
        foreach (var panel in new FrameworkElement[] { _cash, _credit, _debit, _check, _ebtFood, _ebtCash, _account, _custom, _complete, _customerCheckout, _ewic })
        {
            panel.Visibility = Visibility.Hidden;
            _layers.Children.Add(panel);
        }
        // The body splits into two equal columns: the rail and cart on the left, the layered sale
        // area on the right.
        _body = Ui.Grid("*", "*,*", 12);
        Ui.Put(_body, _left, 0, 0);
        Ui.Put(_body, _layers, 0, 1);

        // The product list, framed over the sale area by the product viewport.
        _products = Ui.Grid("Auto,54,*,48,Auto", "*", 0, 8);
        _productViewChrome = Ui.Grid("Auto,Auto", "*", 0, 0);
        _productAlaCarteHeading = Ui.Grid("Auto", "*,Auto", 10);
        _productArea = Ui.Grid("*", "25*,75*", 7);
        _keyboard = new StackPanel();
        _keyboard.Visibility = Visibility.Collapsed;
        BuildProducts();
        _productViewport = new ProductViewport(_products, _layers, _headerActions);

        _footerGrid = Ui.Grid("Auto", "*,2*,155,*", 12);
        BuildFooter();
        BuildDetail();
        _detail.Visibility = Visibility.Hidden;

        // The header row sizes to its content but never drops below 70.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 70 });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _body.Margin = new Thickness(0, 10, 0, 10);
        Ui.Put(_root, _headerChrome, 0, 0);
        Ui.Put(_root, _body, 1, 0);
        Ui.Put(_root, _footerChrome, 2, 0);
        // The product viewport and the detail overlay both span all three root rows. The detail
        // overlay's Z index of 10000 draws it above everything else, including the viewport that
        // is added before it.
        Grid.SetRowSpan(_productViewport, 3);
        _root.Children.Add(_productViewport);
        Grid.SetRowSpan(_detail, 3);
        Panel.SetZIndex(_detail, 10000);
        _root.Children.Add(_detail);

        _restaurantFloor = new RestaurantFloorPanel();
        _restaurantChecks = new RestaurantChecksPanel();
        _restaurantPayment = new RestaurantPaymentPanel();
        _restaurantSetup = new RestaurantSetupPanel();
        _restaurantCatalog = new RestaurantCatalogPanel();
        _restaurantSplit = new RestaurantSplitPanel();
        _restaurantDrag = new RestaurantDragCoordinator();

        // The cart asks the window for authorization through this callback, and its notices and
        // change events are routed through Dispatch before they touch any element.
        _cart.RequestAuthorizationAsync = RequestAuthorization;
        _cart.OperatorNotice += message => Dispatch(() => Notice(message));
        // The projection is refreshed before UpdateCart, so the cart redraws against the credit
        // lines of the sale it is showing.
        _cart.Changed += () => Dispatch(() => { RefreshSaleProjection(); UpdateCart(); });
        BindScanKeys();
        _search.TextChanged += (_, _) => SearchChanged();
        // Layout of the source panels is queued again on every size change and once after load,
        // when real sizes are known.
        SizeChanged += (_, _) => QueueSourceLayout();
        Loaded += (_, _) => QueueSourceLayout();
        Closing += (_, e) =>
        {
            // An exit check or sign-in still running keeps the window open; it closes the window
            // itself once it is done.
            if (_signingIn || _working) { e.Cancel = true; return; }
            // _closing is set before the lifetime token is cancelled. Catalog work cut short by
            // the cancellation sees the flag and skips its unavailable notices (see
            // RequestProducts).
            _closing = true;
            _lifetime.Cancel();
        };
        // Devices are stopped only once the window has actually closed, after any cancelled
        // Closing attempts.
        Closed += (_, _) => StopOriginalDevices();
        _root.Visibility = Visibility.Collapsed;
        Content = _root;
        MountEntryScreens();
    }

    /// <summary>The height of a full-height dialog body, kept inside the window.</summary>
    private double DialogBodyHeight() =>
        Math.Max(320, Math.Min(900, (ActualHeight <= 0 ? Height : ActualHeight) - 100));

    /// <summary>
    /// Takes the current sale as the one the cart's amount columns show; with dual pricing its
    /// credit lines and their totals are kept by line id for the regular-price columns.
    /// </summary>
    private void RefreshSaleProjection()
    {
        // Both dictionaries are rebuilt from scratch, so lines removed from the sale don't keep
        // stale credit entries. A line id that repeats keeps the last line the quote returns.
        _creditDetailLines.Clear();
        _creditLineTotals.Clear();
        // The projection is null until the cart is Ready, and the dictionaries then stay empty.
        _quoteSource = _cart.Ready ? _cart.Current : null;
        if (_quoteSource is { } sale && DualActive)
            foreach (var line in DualPricing.Quote(sale, sale.Header.ValueFeeC).CreditLines)
            {
                _creditDetailLines[line.LineId] = line;
                _creditLineTotals[line.LineId] = line.Priceext;
            }
        // The dependency property is set only after both dictionaries are rebuilt, so anything
        // reacting to the change finds them matching the new sale.
        SetValue(SaleProjectionProperty, _quoteSource);
    }

    /// <summary>Moves the cart selection one line up or down (the rail's ▲ and ▼).</summary>
    private void MoveCartSelection(int step)
    {
        // Ignored while a modal or a command is running, and when the cart has no lines.
        if (_modal || _working || _cartGrid.Items.Count == 0) return;
        // With no selection, a step down starts from -1 and a step up starts from Count, so ▼
        // selects the first line and ▲ the last. Otherwise the index moves by step and is clamped:
        // with 5 lines at index 4, ▼ gives 5, which clamps back to 4.
        var index = Math.Clamp(_cartGrid.SelectedIndex < 0 ? (step > 0 ? -1 : _cartGrid.Items.Count) + step
            : _cartGrid.SelectedIndex + step, 0, _cartGrid.Items.Count - 1);
        _cartGrid.SelectedIndex = index;
        _cartGrid.ScrollIntoView(_cartGrid.SelectedItem);
    }

    /// <summary>
    /// The returned task completes with the normalized counts on accept, or with null on Cancel or
    /// dismiss. Continuations run asynchronously, so code awaiting the result doesn't run inside
    /// the button's click handler.
    /// </summary>
    private Task<IReadOnlyList<CashCount>?> OpenCashTally(IReadOnlyList<CashCount>? previous = null)
    {
        TaskCompletionSource<IReadOnlyList<CashCount>?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Earlier counts are normalized and keyed by denomination. Clear later restores these
        // values rather than zeros.
        var initial = previous is null ? new Dictionary<decimal, int>() : CashTally.Normalize(previous).ToDictionary(x => x.Denomination, x => x.Count);
        var denominations = CashTally.Denominations;
        // Denominations missing from the earlier counts start at 0.
        var counts = denominations.Select(value => initial.TryGetValue(value, out var count) ? count : 0).ToArray();
        var entries = new TextBox[denominations.Count];
        var amounts = new TextBlock[denominations.Count];
        // State shared by the local functions below: active is the row the keypad writes to, and
        // changing is set while code rewrites a box, so its TextChanged handler does not parse the
        // text again.
        int active = 0;
        bool changing = false;
        bool closed = false;
        // A no-op placeholder until ShowEmbeddedCard supplies the real close action; total,
        // feedback and accept are likewise assigned before Refresh first runs.
        Action close = () => { };
        TextBlock? total = null, feedback = null;
        Button? accept = null;
        // Compact sizing applies when the window is at most 800 high or at most 1100 wide.
        bool compact = ActualHeight <= 800 || ActualWidth <= 1100;
        PosGrid body = Ui.Grid("Auto,*,Auto,Auto,Auto", "*", 0, compact ? 7 : 12);
        body.Margin = new Thickness(compact ? 16 : 24);
        body.Height = DialogBodyHeight();
        Ui.Put(body, Ui.Text("Tally Cash", compact ? 24 : 28, true), 0);
        PosGrid work = Ui.Grid("*", $"*,{(compact ? 180 : 190)}", compact ? 10 : 15);
        var rows = new StackPanel();
        for (int row = 0; row < denominations.Count; row++)
        {
            // The for-loop variable is a single variable shared by all iterations, so each handler
            // captures this per-row copy instead.
            int index = row;
            decimal value = denominations[index];
            PosGrid line = Ui.Grid(compact ? "39" : "48", compact ? "78,38,*,38,92" : "85,42,*,42,100", compact ? 4 : 6);
            line.Margin = new Thickness(0, 0, 0, compact ? 3 : 6);
            var denomination = Ui.Text("$" + value.ToString("0.00", CultureInfo.InvariantCulture), compact ? 16 : 20, true);
            denomination.VerticalAlignment = VerticalAlignment.Center;
            Ui.Put(line, denomination, 0);
            Ui.Put(line, Ui.Button("−", () => Change(index, -1), "slate", null, compact ? 18 : 22), 0, 1);
            // MaxLength 7 matches the 9,999,999 cap that the keypad enforces.
            var input = new TextBox { Text = counts[index].ToString(CultureInfo.InvariantCulture), FontSize = compact ? 18 : 22, TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 7 };
            input.SetResourceReference(BackgroundProperty, "InputBackground");
            input.SetResourceReference(ForegroundProperty, "Ink");
            // Focusing a box makes it the keypad's target row.
            input.GotKeyboardFocus += (_, _) => active = index;
            // Typed text and pasted text are both refused unless every character is an ASCII
            // digit.
            input.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(c => !char.IsAsciiDigit(c));
            DataObject.AddPastingHandler(input, (_, e) => { if (e.DataObject.GetData(DataFormats.Text) is not string text || text.Any(c => !char.IsAsciiDigit(c))) e.CancelCommand(); });
            // Any accepted edit is normalized and totalled again through Entered.
            input.TextChanged += (_, _) => Entered(index);
            entries[index] = input;
            Ui.Put(line, input, 0, 2);
            Ui.Put(line, Ui.Button("+", () => Change(index, 1), "slate", null, compact ? 18 : 22), 0, 3);
            amounts[index] = Ui.Text("0.00", compact ? 16 : 18, resource: "Accent");
            amounts[index].TextAlignment = TextAlignment.Right;
            amounts[index].VerticalAlignment = VerticalAlignment.Center;
            Ui.Put(line, amounts[index], 0, 4);
            rows.Children.Add(line);
        }
        // Only compact mode scrolls. Otherwise every denomination row is expected to fit within
        // the dialog height.
        var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = compact ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
        Ui.Put(work, scroll, 0);
        PosGrid pad = Ui.Grid(compact ? "39,39,39,39,39" : "44,44,44,44,44", "*,*,*", compact ? 5 : 6, compact ? 5 : 6);
        pad.VerticalAlignment = VerticalAlignment.Center;
        // Each key's grid cell comes from its index in the 3x3 list: "4" is at index 3, which
        // gives row 1, column 0.
        foreach (string key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3" })
            Ui.Put(pad, Ui.Button(key, () => Keypad(key), "slate", null, compact ? 17 : 20), Array.IndexOf(new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3" }, key) / 3, Array.IndexOf(new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3" }, key) % 3);
        // Zero spans all three columns of the fourth row.
        Ui.Put(pad, Ui.Button("0", () => Keypad("0"), "slate", null, compact ? 17 : 20), 3, 0, 1, 3);
        // Clear restores the counts the dialog opened with, not zeros.
        Ui.Put(pad, Ui.Button("Clear", () => SetCounts(initial), "orange", compact ? null : "clear", compact ? 12 : 14), 4);
        Ui.Put(pad, Ui.Button("Del", Delete, "purple", null, 14), 4, 1, 1, 2);
        Ui.Put(work, pad, 0, 1);
        Ui.Put(body, work, 1);
        total = Ui.Text("Total $0.00", compact ? 25 : 31, true);
        total.TextAlignment = TextAlignment.Center;
        Ui.Put(body, total, 2);
        feedback = Ui.Text("Select a count. Use the keypad or + and −.", compact ? 13 : 16, resource: "Accent");
        Ui.Put(body, feedback, 3);
        PosGrid commands = Ui.Grid(compact ? "50" : "56", "*,*", 8);
        accept = Ui.Button("Accept count", Accept, "green", null, compact ? 17 : 19);
        // Cancel closes the card and completes the task with null.
        var cancel = Ui.Button("Cancel", () => { close(); answer.TrySetResult(null); }, "red", null, compact ? 17 : 19);
        Ui.Put(commands, accept, 0, 0); Ui.Put(commands, cancel, 0, 1);
        Ui.Put(body, commands, 4);
        // The body height follows the window so the dialog stays inside it while it is resized.
        SizeChangedEventHandler resize = (_, _) => body.Height = DialogBodyHeight();
        SizeChanged += resize;
        // The dismiss callback also completes the task with null. TrySetResult makes whichever
        // path completes first win, so a later dismiss can't replace an accepted count.
        close = ShowEmbeddedCard(body, 840, () => answer.TrySetResult(null), true);
        // Fills the amounts, the total and the validation message before the operator touches
        // anything.
        Refresh();
        // Focusing the first box makes row 0 the keypad's starting target.
        entries[0].Focus();
        return answer.Task;

        // Parses the box (0 if unreadable), adds the delta and floors the result at zero: pressing
        // − on 0 gives -1, which clamps to 0.
        void Change(int index, int delta) => SetCount(index, Math.Clamp((int.TryParse(entries[index].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0) + delta, 0, int.MaxValue));
        // The changing flag brackets the text write, so the TextChanged handler returns early
        // instead of rewriting the box again.
        void SetCount(int index, int count) { changing = true; entries[index].Text = count.ToString(CultureInfo.InvariantCulture); changing = false; Refresh(); }
        void SetCounts(IReadOnlyDictionary<decimal, int> values) { changing = true; for (int row = 0; row < denominations.Count; row++) entries[row].Text = values.TryGetValue(denominations[row], out int count) ? count.ToString(CultureInfo.InvariantCulture) : "0"; changing = false; Refresh(); }
        // A lone "0" is replaced by the digit rather than extended: "0" then 5 gives "5", and "12"
        // then 5 gives "125". Text that overflows int, or any value above the cap, becomes
        // 9,999,999. The caret is moved to the end because rewriting the text resets it.
        void Keypad(string digit) { var entry = entries[active]; string next = entry.Text == "0" ? digit : (entry.Text + digit); SetCount(active, int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? Math.Min(count, 9_999_999) : 9_999_999); entry.CaretIndex = entry.Text.Length; }
        // Drops the last digit, and the result never goes below "0": "5" becomes the empty string,
        // which fails to parse and is set to 0.
        void Delete() { var entry = entries[active]; if (entry.Text != "0") SetCount(active, int.TryParse(entry.Text[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0); entry.CaretIndex = entry.Text.Length; }
        // Keeps at most the first seven digits of what was typed, with empty text becoming 0, then
        // writes the result back through SetCount. Clearing a box by hand therefore shows "0"
        // again.
        void Entered(int index) { if (changing) return; string digits = new(entries[index].Text.Where(char.IsAsciiDigit).Take(7).ToArray()); if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) count = 0; SetCount(index, count); entries[index].CaretIndex = entries[index].Text.Length; }
        // Each row's amount is its denomination times its count, and the rows add up to the total.
        // Row amounts use invariant two-decimal text, while the total uses the current culture's
        // currency format. Accept is enabled only when validation finds no errors, and the first
        // error is shown.
        void Refresh() { var value = Count(); decimal sum = 0; for (int row = 0; row < denominations.Count; row++) { int count = int.TryParse(entries[row].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0; decimal amount = denominations[row] * count; sum += amount; amounts[row].Text = amount.ToString("0.00", CultureInfo.InvariantCulture); } total.Text = "Total " + sum.ToString("C", CultureInfo.CurrentCulture); var errors = Validation(value); feedback.Text = errors.FirstOrDefault() ?? "Count is ready to accept."; accept.IsEnabled = errors.Count == 0; }
        // Validation runs again on accept instead of trusting the button state, and the result is
        // set before the dialog closes, so the dismiss callback cannot turn it into null.
        void Accept() { var value = Count(); var errors = Validation(value); feedback.Text = errors.FirstOrDefault() ?? "Count is ready to accept."; accept.IsEnabled = errors.Count == 0; if (errors.Count > 0) return; answer.TrySetResult(value); close(); }
        // An empty result from Count is an error, as is any box whose text does not parse as a
        // non-negative integer.
        List<string> Validation(IReadOnlyList<CashCount> value) { var errors = new List<string>(); if (value.Count == 0) errors.Add("Add at least one denomination before accepting the cash count."); for (int index = 0; index < entries.Length; index++) { if (!int.TryParse(entries[index].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count < 0) errors.Add($"Count must be a number of zero or more for ${denominations[index]:0.00}."); } return errors; }
        // Every denomination gets a CashCount with its parsed count floored at zero (unreadable
        // text counts as 0), and the list then passes through CashTally.Normalize.
        IReadOnlyList<CashCount> Count() => CashTally.Normalize(Enumerable.Range(0, denominations.Count).Select(row => new CashCount(denominations[row], int.TryParse(entries[row].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? Math.Max(0, count) : 0)));
    }

    /// <summary>
    /// Cached filters and new queries are compared in this form, so " cola " and "COLA" count as
    /// the same search.
    /// </summary>
    static string NormalizeFilter(string value) => value.Trim().ToUpperInvariant();

    /// <summary>
    /// The a la carte folder key wins while browsing. Otherwise the selected list's key is used, or
    /// "search" when no list is selected.
    /// </summary>
    string SelectedListKey => _alaCarte.Browsing
        ? $"alacarte:{_alaCarte.FolderId}"
        : _productList?.Key(_original!) ?? "search";

    /// <summary>
    /// Returns true when there is no first list or its first page was applied, and false when the
    /// read failed or timed out. Cancellation of the caller's token is not caught and reaches the
    /// caller.
    /// </summary>
    private async Task<bool> PrepareInitialProductRecords(OriginalPosSession original, CancellationToken cancellation)
    {
        OriginalProductListRequest? source = OriginalProductListRequest.First(original);
        if (source is null)
            return true;
        string key = source.Key(original);
        bool entered = false;
        using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source adds a 15-second limit on top of the caller's cancellation.
        request.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            // Reads share _catalogReads with RequestProducts. The entered flag makes sure the
            // semaphore is released only if the wait actually succeeded.
            await _catalogReads.WaitAsync(request.Token);
            entered = true;
            ProductListWindowResult result = await source.ReadAsync(original, 0, "", request.Token);
            // A timeout that fires just as the read returns still discards the result, through the
            // catch below.
            request.Token.ThrowIfCancellationRequested();
            ApplyProductRecords(original, key, result);
            _unavailableInitialProductKey = null;
            return true;
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested)
        {
            // With no catalog window marked, EnsureSelectedProducts requests the list again the
            // next time products are shown.
            _hasCatalogWindow = false;
            _unavailableInitialProductKey = null;
            _catalogEmptyText = "Products are temporarily unavailable. Select the menu to retry.";
            LocalRecoveryEvents.Record(
                "initial product list",
                "Main opened without the initial product page. Product loading remains available for retry.",
                original.Station,
                error: exception);
            return false;
        }
        finally
        {
            if (entered)
                _catalogReads.Release();
        }
    }

    /// <summary>
    /// Waits two seconds, then retries the first page once. It gives up if the window is closing,
    /// the session has changed or a catalog window already exists. Lifetime cancellation ends it
    /// quietly, and the products are redrawn only on success for the same session.
    /// </summary>
    private async void RetryInitialProductRecordsInBackground(OriginalPosSession original)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
            if (_closing || !ReferenceEquals(_original, original) || _hasCatalogWindow)
                return;
            if (await PrepareInitialProductRecords(original, _lifetime.Token) && ReferenceEquals(_original, original))
            {
                PopulateProducts(false);
                RefreshProductPaging();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplyProductRecords(OriginalPosSession original, string key, ProductListWindowResult result)
    {
        _originalProductWindow.ApplyWindow(result);
        ProjectProductRecords(original, key);
    }

    private void ProjectProductRecords(OriginalPosSession original, string key)
    {
        // The window's snapshot uses pages of 16: an offset of 32 gives first page 2, while the
        // current page and page count come from the window itself.
        ProductListWindowResult result = _originalProductWindow.Snapshot;
        _catalogProducts = [.. _originalProductWindow.Snapshot.Items.Select(item => Project(item, original))];
        _catalogKey = key;
        _catalogFilter = _originalProductWindow.Filter;
        _hasCatalogWindow = true;
        _catalogFirstPage = result.Offset / 16;
        _catalogPage = result.Page;
        _catalogPageCount = _originalProductWindow.PageCount;
        _catalogPageSize = 16;
        _catalogEmptyText = "No matching products\nTry another name or clear the search.";
        // Photos no longer used by the projected products are dropped from the cache.
        ReleaseRetiredPhotos();
    }

    private void ReleaseRetiredPhotos()
    {
        // Photo keys are matched without regard to case. The removal list is copied with ToArray
        // first, because the dictionary can't be changed while it is being enumerated.
        HashSet<string> retained = _catalogProducts
            .Select(p => p.Photo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string key in _photos.Keys.Where(k => !retained.Contains(k)).ToArray())
            _photos.Remove(key);
    }

    /// <summary>
    /// Ignored under a modal or with no session. An open a la carte view is closed unless the
    /// request came from it.
    /// </summary>
    private void SelectProductList(OriginalProductListRequest source, bool fromAlaCarte = false)
    {
        if (_modal || _original is null)
            return;
        RequestProductEntrance();
        if (!fromAlaCarte && _alaCarte.Open)
            ClearAlaCarte();
        _productList = source;
        // The flag stops SearchChanged from requesting page 0 while the box is cleared, and the
        // finally block resets it even if Clear throws. ShowProducts then opens the new list.
        _suppressSearchChanged = true;
        try
        {
            _search.Clear();
        }
        finally
        {
            _suppressSearchChanged = false;
        }
        ShowProducts();
    }

    private void EnsureSelectedProducts()
    {
        if (_original is null || _closing)
            return;
        if (_alaCarte.Browsing)
        {
            if (!_catalogRendered)
                BindAlaCarteWindow();
            else
                PreparePhotos();
            return;
        }
        // A loaded window is reused when both the list key and the normalized filter match. It is
        // redrawn only if the pager is out of step or nothing is rendered yet; otherwise only
        // photos are prepared.
        if (_hasCatalogWindow && _catalogKey == SelectedListKey && _catalogFilter == NormalizeFilter(_search.Text))
        {
            if (_pager.Count != _catalogPageCount || _pager.Page != _catalogPage || !_catalogRendered)
                PopulateProducts(false);
            else
                PreparePhotos();
            return;
        }
        // Any other case starts a fresh read of page 0.
        RequestProducts(0);
    }

    private async void EnsureProductPage()
    {
        // Pager changes made while the catalog is being bound are ignored.
        if (_bindingCatalog || _original is null)
            return;
        _catalogPage = _pager.Page;
        if (_alaCarte.Browsing)
        {
            // The a la carte window moves one page per call toward the pager's page. It is bound
            // again when the page falls outside the three pages that start at _catalogFirstPage.
            while (_originalProductWindow.Page != _catalogPage)
                _originalProductWindow.Move(Math.Sign(_catalogPage - _originalProductWindow.Page));
            if (_catalogPage < _catalogFirstPage || _catalogPage >= _catalogFirstPage + 3)
                BindAlaCarteWindow();
            return;
        }
        // The pages already loaded are ceil(count / page size), and at least 1. For example, 40
        // products at 16 per page gives 3 pages, so from first page 2 pages 2 to 4 are local and
        // page 5 needs a new read.
        if (_pager.Page < _catalogFirstPage ||
            _pager.Page >= _catalogFirstPage + Math.Max(1, (_catalogProducts.Count + _catalogPageSize - 1) / _catalogPageSize))
        {
            RequestProducts(_pager.Page);
        }
        else if (_productList is not null && _originalProductWindow.IsWindowed)
        {
            // A windowed list moves step by step toward the target page and stops early if a move
            // fails.
            while (_originalProductWindow.Page != _pager.Page)
            {
                int direction = Math.Sign(_pager.Page - _originalProductWindow.Page);
                if (!await _originalProductWindow.MoveAsync(direction))
                    break;
            }
        }
    }

    private void SearchChanged()
    {
        // While browsing a la carte, any pending catalog read is retired and the filter is applied
        // to the window, which is then bound again. Outside a la carte, a new search always
        // restarts at page 0.
        if (!_suppressSearchChanged && _onProducts && _alaCarte.Browsing)
        {
            RetireCatalogRequest();
            _originalProductWindow.SetFilter(_search.Text);
            BindAlaCarteWindow();
            return;
        }
        if (!_suppressSearchChanged && _onProducts)
            RequestProducts(0);
    }

    private async void RequestProducts(int page)
    {
        if (_original is null || _closing)
            return;
        // The session, list, key and query are captured up front, so edits made while awaiting
        // can't mix into this read.
        OriginalPosSession original = _original;
        OriginalProductListRequest? source = _productList;
        string key = SelectedListKey;
        string query = NormalizeFilter(_search.Text);
        CancelProductPrefetch();
        _catalogRequest?.Cancel();
        _photoRequest?.Cancel();
        // Only the newest generation may apply a result or report an error; older reads drop their
        // results after the await.
        int generation = ++_catalogGeneration;
        // A list that failed when the sale opened is not read again. It shows an empty page with
        // its own message instead.
        if (key == _unavailableInitialProductKey)
        {
            _catalogProducts = [];
            _hasCatalogWindow = false;
            _catalogRendered = false;
            _catalogPage = _catalogFirstPage = 0;
            _catalogPageCount = 1;
            _originalProductWindow.Load([]);
            _catalogEmptyText = "This list was unavailable when the sale opened.\nSign in again to prepare it.";
            _photos.Clear();
            PopulateProducts(false);
            return;
        }
        CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _catalogRequest = request;
        request.CancelAfter(TimeSpan.FromSeconds(15));
        bool entered = false;
        // A new list or filter clears the page to a loading state at once. The same list and
        // filter keep the current items on screen while another page loads.
        if (_catalogKey != key || _catalogFilter != query)
        {
            _catalogProducts = [];
            _hasCatalogWindow = false;
            _catalogPage = _catalogFirstPage = 0;
            _catalogPageCount = 1;
            _originalProductWindow.Load([]);
            _catalogEmptyText = "Loading products…";
            _photos.Clear();
            PopulateProducts(false);
        }
        UpdateCatalogProgress();
        RefreshProductPaging();
        try
        {
            // The semaphore serializes this read with the initial product read.
            await _catalogReads.WaitAsync(request.Token);
            entered = true;
            if (source is not null)
            {
                ProductListWindowResult result = await source.ReadAsync(original, page, query, request.Token);
                // Results are dropped if a newer request started, the token was cancelled or the
                // session changed during the await.
                if (generation != _catalogGeneration || request.IsCancellationRequested || !ReferenceEquals(_original, original))
                    return;
                ApplyProductRecords(original, key, result);
            }
            else
            {
                PosProductSearchPage product = await ProductListLoading.ReadAsync(
                    token => original.Catalog.SearchPageAsync(query, PosProductSearchMode.Barcode, page, cancellation: token),
                    request.Token);
                if (generation != _catalogGeneration || request.IsCancellationRequested || !ReferenceEquals(_original, original))
                    return;
                // Without a selected list, the query runs as a barcode-mode search, priced at the
                // installation's price level.
                _catalogProducts = [.. product.Items.Select(row => new PreviewProduct(row.Product.Id, row.Product.Name, row.Product.Presentation(original.Installation.PriceLevel).Price, original.PhotoPath(row.Product.Image), row.Product.Name){Code = row.Product.Barcode})];
                _originalProductWindow.Load([]);
                _catalogKey = key;
                _catalogFilter = query;
                _hasCatalogWindow = true;
                _catalogPage = _catalogFirstPage = page;
                // The search reports only whether more rows exist, so the page count reaches one
                // page beyond the current one: page 2 with more rows gives 4 pages, letting the
                // pager advance once.
                _catalogPageCount = page + 1 + (product.HasMore ? 1 : 0);
                // Search pages hold 10 products, while list windows use 16.
                _catalogPageSize = 10;
                _catalogEmptyText = "No matching products\nTry another name or clear the search.";
                ReleaseRetiredPhotos();
            }
            PopulateProducts(false);
        }
        catch (OperationCanceledException)
        {
            // The unavailable message appears only for the newest request while the window stays
            // open.
            if (generation == _catalogGeneration && !_closing)
                CatalogUnavailable("The product list could not be read in time. Select the menu again to retry.");
        }
        catch (Exception)
        {
            if (generation == _catalogGeneration && !_closing)
                CatalogUnavailable("The original product list is unavailable. Check the installed connection.");
        }
        finally
        {
            if (entered)
                _catalogReads.Release();
            // _catalogRequest is cleared only if it still points to this request, so a newer
            // request's source is left alone.
            if (ReferenceEquals(_catalogRequest, request))
                _catalogRequest = null;
            UpdateCatalogProgress();
            RefreshProductPaging();
            QueueSaleFocus();
            request.Dispose();
        }
    }

    private void CatalogUnavailable(string message)
    {
        Notice(message);
        // With nothing loaded, the message replaces the empty-list text. Otherwise the products
        // stay, and the page returns to one that is actually loaded: the window's current page, or
        // the first loaded page.
        if (_catalogProducts.Count == 0)
        {
            _catalogEmptyText = message;
            PopulateProducts(false);
            return;
        }
        _catalogPage = _originalProductWindow.IsWindowed ? _originalProductWindow.Page : _catalogFirstPage;
        PopulateProducts(false);
    }

    private async void ShowCatalogItems()
    {
        // Ignored while busy, under a modal or before the cart is ready. The catalog browser opens
        // only if the maintenance authorization command succeeds.
        if (_working || _modal || !_cart.Ready)
            return;
        if (!await RunSaleCommand(_cart.AuthorizeCatalogMaintenanceAsync))
            return;
        ShowCatalogBrowser();
    }
}
