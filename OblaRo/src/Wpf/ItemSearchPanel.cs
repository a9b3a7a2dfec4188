/*
 * A touch-oriented product search overlay for a WPF point-of-sale screen. The user picks one of
 * four search criteria, enters text with the physical keyboard, the on-screen keyboard or a
 * scanned barcode, and pages through results from an injected asynchronous lookup delegate. Find
 * is the only caller of that lookup: it sets _busy, disables controls through Enable, applies a
 * 15-second timeout linked to the panel lifetime, and maps each returned item to a Result row.
 * Changing the text or the criterion clears the results and resets paging. Finish raises
 * CloseRequested at most once, then cancels the lifetime token so any lookup still running stops;
 * Dispose cancels the same way if Finish never ran.
 */
using System.Linq;

namespace OblaRo.Wpf;

internal sealed class ItemSearchPanel : System.Windows.Controls.UserControl, System.IDisposable
{
    /// <summary>
    /// Raised with the chosen product, or with null when the panel is closed through Close, Escape
    /// or unloading.
    /// </summary>
    public event System.Action<OblaRo.Core.PosProduct?>? CloseRequested;

    /// <summary>
    /// Takes the query text, search mode, zero-based page index and a cancellation token, and
    /// returns a page whose Items and HasMore drive the grid and the paging buttons.
    /// </summary>
    private readonly System.Func<string, OblaRo.Core.PosProductSearchMode, int, System.Threading.CancellationToken, System.Threading.Tasks.Task<OblaRo.Core.PosProductSearchPage>> _lookup;
    /// <summary>
    /// Linked to the caller's token, so cancellation from outside, from Finish or from Dispose
    /// reaches every lookup started by Find.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _lifetime;
    /// <summary>
    /// Passed to Presentation for each product to choose which price the Price column shows.
    /// </summary>
    private readonly int _priceLevel;
    private readonly System.Windows.Controls.TextBox _search;
    private readonly System.Windows.Controls.TextBlock _status;
    private readonly System.Windows.Controls.TextBlock _range;
    private readonly System.Windows.Controls.TextBlock _hint;
    private readonly System.Windows.Controls.DataGrid _list;
    /// <summary>
    /// A button's index doubles as its mode value: the constructor casts the index to a mode, and
    /// PaintCriteria compares the index with the mode cast back to int.
    /// </summary>
    private readonly System.Windows.Controls.Button[] _criteria = new System.Windows.Controls.Button[4];
    private readonly System.Windows.Controls.Button _find;
    private readonly System.Windows.Controls.Button _previous;
    private readonly System.Windows.Controls.Button _next;
    private readonly System.Windows.Controls.Button _choose;
    private readonly System.Windows.Controls.Button _keyboardButton;
    private readonly System.Windows.Controls.Grid _keyboard = new();
    private readonly System.Windows.Controls.Grid _stage = new();
    private readonly System.Windows.Controls.Border _card;
    private OblaRo.Core.PosProductSearchMode _mode = OblaRo.Core.PosProductSearchMode.Barcode;
    /// <summary>
    /// True while a lookup is awaited; every input handler and Enable check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once by Finish or Dispose and never cleared, so the panel cannot be reused after
    /// closing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// The HasMore flag of the last page, which is the only thing that enables Next.
    /// </summary>
    private bool _more;
    /// <summary>
    /// Loaded can fire again if the control is re-parented; this flag limits the automatic initial
    /// search to the first load.
    /// </summary>
    private bool _started;
    private bool _lower;
    private bool _symbols;
    private bool _disposed;
    /// <summary>
    /// Zero-based index of the page currently shown.
    /// </summary>
    private int _page;

    internal ItemSearchPanel(System.Func<string, OblaRo.Core.PosProductSearchMode, int, System.Threading.CancellationToken, System.Threading.Tasks.Task<OblaRo.Core.PosProductSearchPage>> lookup, int priceLevel, System.Threading.CancellationToken lifetime, bool dim)
    {
        _lookup = lookup;
        _priceLevel = priceLevel;
        _lifetime = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Tag = "FixedScale";
        // Even the fully transparent brush is non-null, so the backdrop still takes hit tests and
        // blocks clicks to whatever lies beneath the overlay.
        Background = Ui.Brush(dim ? "#99030A12" : "#00000000");

        var search = new System.Windows.Controls.TextBox
        {
            MaxLength = 60,
            FontSize = 17,
            FontFamily = Ui.OriginalFont,
            MinHeight = 48
        };
        _search = search;
        var status = Ui.Text("Choose a criterion and press Search.", 15, false, "Muted");
        _status = status;
        var range = Ui.Text("0 products · Page 1", 16, false, "Muted");
        _range = range;
        var hint = Ui.Text("UPC, alternate barcode or item ID", 17, false, "Muted");
        _hint = hint;
        var list = new System.Windows.Controls.DataGrid
        {
            RowHeight = 56,
            ColumnHeaderHeight = 38,
            SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single,
            SelectionUnit = System.Windows.Controls.DataGridSelectionUnit.FullRow,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            CanUserResizeColumns = false,
            FontFamily = Ui.OriginalFont
        };
        _list = list;

        // Rows from top to bottom: title, criteria strip, query box, status line, stage holding
        // the list and keyboard, paging bar, and action buttons.
        var card = Ui.Grid("Auto,46,Auto,Auto,*,46,52", "*");
        card.Margin = new System.Windows.Thickness(20);
        Ui.Put(card, Ui.Text("Search products", 28, true, "Ink"), 0, 0);
        var modes = Ui.Grid("*", "*,*,*,*", gap: 6);
        string[] labels = ["UPC / AUX / ID", "Starting With", "Reference", "Containing"];
        for (var i = 0; i < 4; i++)
        {
            // A copy of the loop variable; a for-loop variable is shared across iterations, so
            // capturing i directly would give every lambda the final value.
            int index = i;
            _criteria[i] = Key(labels[i], () => SelectMode((OblaRo.Core.PosProductSearchMode)index), 16, "slate");
            Ui.Put(modes, _criteria[i], 0, i);
        }
        Ui.Put(card, modes, 1, 0);

        var query = Ui.Grid("Auto", "*,140", gap: 10);
        var input = new System.Windows.Controls.Grid();
        input.Children.Add(search);
        hint.Margin = new System.Windows.Thickness(12, 0, 12, 0);
        // The hint sits over the text box as a placeholder; turning off hit testing lets taps pass
        // through it to the box.
        hint.IsHitTestVisible = false;
        input.Children.Add(hint);
        Ui.Put(query, input, 0, 0);
        _find = Key("Search", () => Find(), 19, "blue");
        Ui.Put(query, _find, 0, 1);
        Ui.Put(card, query, 2, 0);
        Ui.Put(card, status, 3, 0);

        // Widths above 100 are read as pixels and smaller ones as star weights. For example, 165
        // gives a fixed 165-pixel barcode column, while 3.0 and 1.2 split the remaining width 3 to
        // 1.2 between description and reference.
        foreach (var column in new[] {
            (Header: "UPC / BARCODE", Bind: "Barcode", Width: 165.0, Size: 16.0, Bold: false),
            (Header: "DESCRIPTION", Bind: "Description", Width: 3.0, Size: 18.0, Bold: true),
            (Header: "REFERENCE", Bind: "Reference", Width: 1.2, Size: 15.0, Bold: false),
            (Header: "PRICE", Bind: "Price", Width: 110.0, Size: 21.0, Bold: true)})
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontSizeProperty, column.Size));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontWeightProperty, column.Bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis));
            style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(12, 0, 12, 0)));
            if (column.Bind == "Price") style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right));
            list.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = column.Header,
                Binding = new System.Windows.Data.Binding(column.Bind),
                Width = new System.Windows.Controls.DataGridLength(column.Width, column.Width > 100 ? System.Windows.Controls.DataGridLengthUnitType.Pixel : System.Windows.Controls.DataGridLengthUnitType.Star),
                ElementStyle = style
            });
        }
        // Turning off horizontal scrolling and allowing only vertical panning lets touch drags
        // scroll the rows without shifting the columns sideways.
        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
        System.Windows.Controls.ScrollViewer.SetPanningMode(list, System.Windows.Controls.PanningMode.VerticalOnly);
        // The list takes the star row and the keyboard the auto row below it, so showing the
        // keyboard shrinks the list instead of covering it.
        _stage.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        _stage.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        _stage.Children.Add(list);
        _keyboard.Visibility = System.Windows.Visibility.Collapsed;
        _keyboard.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        System.Windows.Controls.Grid.SetRow(_keyboard, 1);
        _stage.Children.Add(_keyboard);
        Ui.Put(card, _stage, 4, 0);
        var paging = Ui.Grid("*", "130,*,130", gap: 8);
        // Both buttons request a neighbouring page; Find refuses negative pages and pages beyond
        // the last one that reported HasMore.
        _previous = Key("Previous", () => Find(_page - 1), 16);
        _next = Key("Next", () => Find(_page + 1), 16);
        range.TextAlignment = System.Windows.TextAlignment.Center;
        Ui.Put(paging, _previous, 0, 0);
        Ui.Put(paging, range, 0, 1);
        Ui.Put(paging, _next, 0, 2);
        Ui.Put(card, paging, 5, 0);
        var actions = Ui.Grid("*", "*,*,*", gap: 10);
        _keyboardButton = Key("Keyboard", ToggleKeyboard, 18);
        // Acts only when no lookup is running and a grid row is selected.
        _choose = Key("Select", () =>
        {
            if (!_busy && _list.SelectedItem is Result selected) Finish(selected.Product);
        }, 19, "blue");
        Ui.Put(actions, _keyboardButton, 0, 0);
        Ui.Put(actions, _choose, 0, 1);
        Ui.Put(actions, Key("Close", () => Finish(null), 19, "red"), 0, 2);
        Ui.Put(card, actions, 6, 0);
        _card = new System.Windows.Controls.Border { Child = card, CornerRadius = new System.Windows.CornerRadius(14), BorderThickness = new System.Windows.Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Panel");
        _card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Edge");
        Content = _card;

        // Any edit clears the grid and paging, so a shown page never belongs to a different query
        // than the one in the box.
        search.TextChanged += (_, _) => { hint.Visibility = search.Text.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; ClearResults(); };
        // The returned task is discarded because Find catches its own exceptions.
        search.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; _ = Find(); } };
        list.SelectionChanged += (_, _) => Enable();
        // A preview handler, so Escape closes the panel before a focused child can consume the
        // key.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Finish(null); } };
        // The initial search runs with whatever text is in the box, which on first load is empty.
        Loaded += (_, _) => { if (!_started) { _started = true; search.Focus(); _ = Find(); } };
        // Unloading counts as a close with no product; Finish does nothing if the panel is already
        // closing.
        Unloaded += (_, _) => Finish(null);
        SizeChanged += (_, _) =>
        {
            // The card is capped at 1120×840, keeps a 20-pixel margin and never goes negative; a
            // 900-pixel-wide panel gives an 880-pixel card.
            _card.Width = System.Math.Max(0, System.Math.Min(1120, ActualWidth - 20));
            _card.Height = System.Math.Max(0, System.Math.Min(840, ActualHeight - 20));
            ResizeKeyboard();
        };
        _stage.SizeChanged += (_, _) => ResizeKeyboard();
        System.Windows.Input.KeyboardNavigation.SetTabNavigation(this, System.Windows.Input.KeyboardNavigationMode.Cycle);
        System.Windows.Automation.AutomationProperties.SetName(search, "UPC, alternate barcode or item ID");
        PaintCriteria();
        Enable();
    }

    /// <summary>
    /// Shared factory for every button in the panel: rounded corners, a 44-pixel minimum width for
    /// touch, and tight horizontal padding.
    /// </summary>
    private static System.Windows.Controls.Button Key(string text, System.Action action, double size, string tone = "slate")
    {
        var button = Ui.Button(text, action, tone, null, size);
        Ui.SetCornerRadius(button, new System.Windows.CornerRadius(10));
        button.MinWidth = 44;
        button.Padding = new System.Windows.Thickness(6, 0, 6, 0);
        return button;
    }

    /// <summary>
    /// Ignored while busy or closing, or when the mode is unchanged, so reselecting the current
    /// criterion keeps the typed text.
    /// </summary>
    private void SelectMode(OblaRo.Core.PosProductSearchMode mode)
    {
        if (_busy || _closing || _mode == mode) return;
        _mode = mode;
        _search.Text = "";
        ClearResults();
        PaintCriteria();
        _hint.Text = mode switch
        {
            OblaRo.Core.PosProductSearchMode.Barcode => "UPC, alternate barcode or item ID",
            OblaRo.Core.PosProductSearchMode.StartingWith => "Description starts with",
            OblaRo.Core.PosProductSearchMode.Reference => "Reference starts with",
            _ => "Description contains"
        };
        System.Windows.Automation.AutomationProperties.SetName(_search, _hint.Text);
        _search.Focus();
    }

    private void PaintCriteria()
    {
        for (var i = 0; i < _criteria.Length; i++)
        {
            // Resource references rather than fixed brushes, so a theme change repaints both the
            // selected and the unselected criteria.
            _criteria[i].SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, i == (int)_mode ? "Selection" : "Button.slate.Fill");
            _criteria[i].SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, i == (int)_mode ? "Accent" : "Button.slate.Edge");
            _criteria[i].SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, i == (int)_mode ? "SelectionInk" : "Button.slate.Text");
        }
    }

    /// <summary>
    /// Resetting _more and _page disables Next and Previous until a new search returns.
    /// </summary>
    private void ClearResults()
    {
        _list.ItemsSource = null;
        _page = 0;
        _more = false;
        _range.Text = "0 products · Page 1";
        _status.Text = "Press Search to display matching products.";
        Enable();
    }

    /// <summary>
    /// All inputs lock while busy or closing; beyond that, Previous needs a page after the first,
    /// Next needs HasMore, and Select needs a selected row.
    /// </summary>
    private void Enable()
    {
        _search.IsEnabled = _keyboardButton.IsEnabled = _find.IsEnabled = !_busy && !_closing;
        foreach (var criterion in _criteria) criterion.IsEnabled = !_busy && !_closing;
        _previous.IsEnabled = !_busy && !_closing && _page > 0;
        _next.IsEnabled = !_busy && !_closing && _more;
        _choose.IsEnabled = !_busy && !_closing && _list.SelectedItem is Result;
    }

    private async System.Threading.Tasks.Task Find(int target = 0)
    {
        // Since && binds tighter than ||, forward paging is refused only when there is no further
        // page. For example, with _page 2 and _more false, target 3 returns at once, while target
        // 0 (a new search) is always allowed.
        if (_busy || _closing || target < 0 || target > _page && !_more) return;
        // The keyboard is hidden for every search so the results have the full stage height.
        _keyboard.Visibility = System.Windows.Visibility.Collapsed;
        SetKeyboardCaption();
        _busy = true;
        Enable();
        _status.Text = "Searching…";
        try
        {
            // This per-request source is cancelled either by the 15-second timer or by the panel
            // lifetime, and both surface as OperationCanceledException.
            using var request = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            request.CancelAfter(System.TimeSpan.FromSeconds(15));
            var result = await _lookup(_search.Text, _mode, target, request.Token);
            // If the panel closed while the lookup was pending, the results are dropped without
            // touching the UI.
            if (_closing) return;
            // An empty reference is shown as a dash, and the price is taken at the panel's price
            // level and formatted by Ui.Money.
            _list.ItemsSource = result.Items
                .Select(x => new Result(x.Product, x.Product.Barcode, x.Product.Name, x.Reference.Length == 0 ? "—" : x.Reference, Ui.Money(x.Product.Presentation(_priceLevel).Price)))
                .ToArray();
            _page = target;
            _more = result.HasMore;
            // The counts assume ten items per page: page index 2 with 7 items reads "21–27 · Page
            // 3".
            _range.Text = result.Items.Count == 0 ? $"0 products · Page {_page + 1}" : $"{_page * 10 + 1}–{_page * 10 + result.Items.Count} · Page {_page + 1}";
            _status.Text = result.Items.Count == 0 ? "No products match this search." : "Choose a product, then press Select.";
        }
        catch (System.OperationCanceledException)
        {
            // When the panel is not closing, every cancellation is reported as a timeout.
            if (!_closing) _status.Text = "The search timed out. Try again.";
        }
        catch (System.Exception)
        {
            if (!_closing) _status.Text = "Searching products failed. Try again.";
        }
        finally
        {
            // Cleared on every path, including failures, so the controls never stay locked.
            _busy = false;
            if (!_closing)
            {
                Enable();
                _search.Focus();
            }
        }
    }

    /// <summary>
    /// The keyboard is built on first use and then toggled between visible and collapsed.
    /// </summary>
    private void ToggleKeyboard()
    {
        if (_busy || _closing) return;
        if (_keyboard.Children.Count == 0) BuildKeyboard();
        _keyboard.Visibility = _keyboard.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SetKeyboardCaption();
        ResizeKeyboard();
        _search.Focus();
    }

    /// <summary>
    /// Changes the caption only when the button content is a StackPanel holding a TextBlock; with
    /// any other content this does nothing.
    /// </summary>
    private void SetKeyboardCaption()
    {
        if (_keyboardButton.Content is System.Windows.Controls.StackPanel panel)
            if (panel.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault() is { } label)
                label.Text = _keyboard.Visibility == System.Windows.Visibility.Visible ? "Hide keyboard" : "Keyboard";
    }

    private void ResizeKeyboard()
    {
        // Height = min(250, stage−8, max(170, 0.55·(stage−8))). A 400-pixel stage gives 215.6, a
        // 200-pixel stage gives 170, and a 100-pixel stage gives 92.
        if (_keyboard.Visibility == System.Windows.Visibility.Visible)
            _keyboard.Height = System.Math.Min(250, System.Math.Min(System.Math.Max(0, _stage.ActualHeight - 8), System.Math.Max(170, (_stage.ActualHeight - 8) * 0.55)));
    }

    /// <summary>
    /// Rebuilt from scratch whenever the case or the symbol layer toggles: four character rows from
    /// the active layer, plus a fifth row of control keys.
    /// </summary>
    private void BuildKeyboard()
    {
        _keyboard.Children.Clear();
        _keyboard.RowDefinitions.Clear();
        for (var i = 0; i < 5; i++)
            _keyboard.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        string[] rows = _symbols ? ["1234567890", "!@#$%&*()=", "_+[]{}<>:;", "\\|~`?,\"-/"] : ["1234567890", "QWERTYUIOP", "ASDFGHJKLÑ", "ZXCVBNM-.'/"];
        for (var r = 0; r < 4; r++)
        {
            // One star column per character, so the 10- and 11-key rows each fill the full width
            // evenly.
            var row = Ui.Grid("*", string.Join(",", rows[r].Select(_ => "*")), gap: 5);
            for (var c = 0; c < rows[r].Length; c++)
            {
                string value = _lower ? rows[r][c].ToString().ToLowerInvariant() : rows[r][c].ToString();
                var key = Key(value, () => Edit(value), 18);
                // Non-focusable keys keep keyboard focus and the caret in the search box, which
                // Edit reads.
                key.Focusable = false;
                Ui.Put(row, key, 0, c);
            }
            row.Margin = new System.Windows.Thickness(0, 0, 0, 5);
            System.Windows.Controls.Grid.SetRow(row, r);
            _keyboard.Children.Add(row);
        }
        var bottom = Ui.Grid("*", "*,*,3*,*,*", gap: 6);
        var actions = new System.Collections.Generic.List<(string Text, System.Action Action, string Tone)>
        {
            ("Clear", () => { _search.Clear(); _search.Focus(); }, "red"),
            (_lower ? "⇧ abc" : "⇧ ABC", () => { _lower = !_lower; BuildKeyboard(); }, "slate"),
            ("Space", () => Edit(" "), "slate"),
            (_symbols ? "ABC" : "#+=", () => { _symbols = !_symbols; BuildKeyboard(); }, "slate"),
            ("Del", () => Edit(null), "purple")
        };
        for (var i = 0; i < actions.Count; i++)
        {
            var (text, action, tone) = actions[i];
            var k = Key(text, action, 13, tone);
            k.Focusable = false;
            Ui.Put(bottom, k, 0, i);
        }
        System.Windows.Controls.Grid.SetRow(bottom, 4);
        _keyboard.Children.Add(bottom);
    }

    /// <summary>
    /// A null value means backspace. The current selection is replaced with the value; with no
    /// selection and the caret past the start, the preceding character is removed. For example,
    /// "ABC" with the caret at 3 becomes "AB" with the caret at 2, while the caret at 0 leaves the
    /// text unchanged.
    /// </summary>
    private void Edit(string? value)
    {
        if (_busy || _closing) return;
        var start = _search.SelectionStart;
        var length = _search.SelectionLength;
        if (value is null && length == 0 && start > 0) { start--; length = 1; }
        var next = _search.Text.Remove(start, length).Insert(start, value ?? "");
        // Setting Text in code is not limited by the box's MaxLength, so the same 60-character
        // limit is enforced here.
        if (next.Length > 60) return;
        _search.Text = next;
        _search.Select(start + (value?.Length ?? 0), 0);
        _search.Focus();
    }

    /// <summary>
    /// Returns false and does nothing while busy or closing, or for a code that is empty, longer
    /// than 60 characters, or contains control characters. Otherwise it switches to barcode mode,
    /// replaces the text (clearing old results through TextChanged) and starts a search.
    /// </summary>
    internal bool ReceiveBarcode(string code)
    {
        if (_busy || _closing || code.Length < 1 || code.Length > 60 || code.Any(char.IsControl)) return false;
        SelectMode(OblaRo.Core.PosProductSearchMode.Barcode);
        _search.Text = code;
        _ = Find();
        return true;
    }

    /// <summary>
    /// Cancelling before raising the event stops any pending lookup, and the _closing flag makes
    /// Find skip its UI updates afterwards.
    /// </summary>
    private void Finish(OblaRo.Core.PosProduct? product)
    {
        if (_closing) return;
        _closing = true;
        _lifetime.Cancel();
        CloseRequested?.Invoke(product);
    }

    /// <summary>
    /// Repeated calls do nothing. When Finish has not run, the lookups are cancelled without
    /// raising CloseRequested.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_closing)
        {
            _closing = true;
            _lifetime.Cancel();
        }
        _list.ItemsSource = null;
        _lifetime.Dispose();
    }

    /// <summary>
    /// The grid row model; its property names match the column bindings, and Product is carried so
    /// Select can return it.
    /// </summary>
    private sealed record Result(OblaRo.Core.PosProduct Product, string Barcode, string Description, string Reference, string Price);
}
