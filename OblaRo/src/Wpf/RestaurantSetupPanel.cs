/*
 * Provides the Setup screen for restaurant areas, tables and the service-charge tax choice,
 * arranged as three cards. The host pushes data in through Bind and BindGratuity, and user actions
 * go out only as events; the panel never stores anything itself. Each outgoing request passes
 * through Dispatch, which sets _pending and locks the controls until the host calls Bind,
 * SetBusy(false) or ReportError. Refresh recomputes every enabled and visible state from the
 * fields. _binding stays true while code changes controls, so the change handlers skip that work.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// Index is a bit position in the fee tax mask, so Index 2 stands for the value 4.
/// </summary>
internal sealed record RestaurantSetupTax(int Index, string Name, decimal Rate);

internal sealed class RestaurantSetupPanel : UserControl
{
    private readonly StackPanel _areaForm = new(), _tableForm = new(), _feeForm = new(), _taxes = new();
    private readonly ComboBox _area = Select(), _table = Select(), _tableArea = Select(), _taxMode = Select();
    private readonly TextBox _areaName = Input(40), _tableName = Input(40), _seats = Input(0);
    /// <summary>
    /// Both confirmation boxes stay collapsed until a delete button is pressed, and any edit or
    /// selection change collapses them again.
    /// </summary>
    private readonly Border _areaConfirm, _tableConfirm;
    private readonly Border _areaCard, _tableCard, _feeCard;
    private readonly TextBlock _areaHint = Label("Move or delete its tables first.", 12), _tableHint = Label("You can edit this table. Finish its open checks before deleting it.", 12), _error = Label("", 12);
    private readonly TextBlock _feePercent = Label("", 13);
    /// <summary>
    /// Each tax is kept next to its checkbox so Refresh can enable or disable the box by the tax's
    /// rate.
    /// </summary>
    private readonly List<(RestaurantSetupTax tax, CheckBox check)> _taxChecks = [];
    private readonly Button _saveArea, _deleteArea, _saveTable, _deleteTable, _saveFee, _confirmArea, _confirmTable;
    private readonly Grid _forms = new();
    private IReadOnlyList<RestaurantArea> _areas = [];
    private IReadOnlyList<RestaurantTable> _tables = [];
    private IReadOnlyList<RestaurantCheckSummary> _checks = [];
    private SaleSnapshot? _sale;
    /// <summary>
    /// The "+ New area" entry has Id "", and no area has been given that Id here, so a null
    /// ChosenArea means the form is in create mode.
    /// </summary>
    private RestaurantArea? ChosenArea => _areas.FirstOrDefault(x => x.Id == _area.SelectedValue as string);
    private RestaurantTable? ChosenTable => _tables.FirstOrDefault(x => x.Id == _table.SelectedValue as string);
    private bool AreaHasTables => ChosenArea is { } area && _tables.Any(t => t.AreaId == area.Id);
    /// <summary>
    /// A table counts as busy if any open check references it. It is also busy if the current sale
    /// is on it and has a line with Borrador 0 that was not removed by an edit. Because &amp;&amp;
    /// binds tighter than ||, the sale clause counts only when both of its parts hold.
    /// </summary>
    private bool BusyTable => ChosenTable is { } table && (_checks.Any(x => x.Restaurant.TableId == table.Id) || _sale?.Header.Restaurant?.TableId == table.Id && _sale.Lines.Any(x => x.Borrador == 0 && !x.ModifierRemovedByEdit));
    /// <summary>
    /// Uses invariant culture with NumberStyles.Float, so "4" and "4.0" pass, while "4.5", "0" and
    /// "100" fail, and "1e1" passes as 10.
    /// </summary>
    private bool SeatsValid => decimal.TryParse(_seats.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var raw) && raw is >= 1 and <= 99 && decimal.Truncate(raw) == raw;
    /// <summary>
    /// Area id supplied by the host, used by ValidArea as the fallback area for a new table.
    /// </summary>
    private string _selectedArea = "";
    /// <summary>
    /// _pending is set by Dispatch and cleared by Bind, SetBusy(false) or ReportError. _hasFee
    /// reveals the fee card once BindGratuity has run. _taxed mirrors the tax-mode picker.
    /// </summary>
    private bool _binding, _busy, _pending, _hasFee, _taxed;
    /// <summary>
    /// Bitmask of checked fee taxes. It is kept while the mode is "none", so the earlier picks come
    /// back when the user switches to taxed again.
    /// </summary>
    private int _feeMask;
    /// <summary>
    /// Last mask received from the host. It is null before the first BindGratuity, so the first
    /// call always adopts the host value.
    /// </summary>
    private int? _boundMask;

    public event Action? TablesRequested, ChecksRequested;
    public event Action<string>? CreateAreaRequested;
    public event Action<RestaurantArea, string>? UpdateAreaRequested;
    public event Action<RestaurantArea>? DeleteAreaRequested;
    /// <summary>
    /// Arguments are area id, trimmed table name and seat count.
    /// </summary>
    public event Action<string, string, int>? CreateTableRequested;
    /// <summary>
    /// Carries the original table and an edited copy of it.
    /// </summary>
    public event Action<RestaurantTable, RestaurantTable>? UpdateTableRequested;
    public event Action<RestaurantTable>? DeleteTableRequested;
    /// <summary>
    /// Receives the chosen mask, or 0 when the fee is set to untaxed.
    /// </summary>
    public event Action<int>? GratuityTaxesRequested;
    /// <summary>
    /// The bool is true only for the seats box, which marks it as the numeric field.
    /// </summary>
    public event Action<TextBox, bool>? TextInputRequested;

    public RestaurantSetupPanel()
    {
        RestaurantPalette.Apply(this);
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = RestaurantPalette.Background;
        // Star, 14 px gutter, star. ArrangeForms collapses the last two when the panel is narrow.
        _forms.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _forms.ColumnDefinitions.Add(new() { Width = new GridLength(14) });
        _forms.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        _forms.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _forms.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _forms.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _forms.Margin = new(2, 12, 2, 12);
        _areaCard = Card(_areaForm);
        _tableCard = Card(_tableForm);
        _feeCard = Card(_feeForm);
        // At first the area card sits in row 0 column 0, the table card in column 2 and the fee
        // card in row 1.
        _forms.Children.Add(_areaCard);
        _forms.Children.Add(_tableCard);
        _forms.Children.Add(_feeCard);
        Grid.SetColumn(_tableCard, 2);
        Grid.SetRow(_feeCard, 1);
        _feeCard.Margin = new(0, 14, 0, 0);
        _feeCard.Visibility = Visibility.Collapsed;
        _areaForm.Children.Add(Heading("Areas / Places"));
        Field(_areaForm, "Choose area", _area);
        Field(_areaForm, "Area name", _areaName);
        _saveArea = Button("Create area", SaveArea, primary: true);
        _deleteArea = Button("Delete area", () => ShowConfirm(true), danger: true);
        _areaForm.Children.Add(_saveArea);
        _areaForm.Children.Add(_deleteArea);
        _areaForm.Children.Add(_areaHint);
        // The area and its table count are checked again at confirm time, because data may have
        // changed after the prompt was shown.
        _areaConfirm = Confirmation(() => { if (ChosenArea is { } area && !AreaHasTables) Dispatch(() => DeleteAreaRequested?.Invoke(area)); }, out _confirmArea);
        _areaForm.Children.Add(_areaConfirm);
        _tableForm.Children.Add(Heading("Tables"));
        Field(_tableForm, "Choose table", _table);
        Field(_tableForm, "Area / Place", _tableArea);
        Field(_tableForm, "Table name", _tableName);
        Field(_tableForm, "Seats", _seats);
        // New tables start with 2 seats, which matches the default used when a table is deselected
        // or disappears.
        _seats.Text = "2";
        _saveTable = Button("Create table", SaveTable, primary: true);
        _deleteTable = Button("Delete table", () => ShowConfirm(false), danger: true);
        _tableForm.Children.Add(_saveTable);
        _tableForm.Children.Add(_deleteTable);
        _tableForm.Children.Add(_tableHint);
        _tableConfirm = Confirmation(() => { if (ChosenTable is { } table && !BusyTable) Dispatch(() => DeleteTableRequested?.Invoke(table)); }, out _confirmTable);
        _tableForm.Children.Add(_tableConfirm);
        _feeForm.Children.Add(Heading("Service charge"));
        _feeForm.Children.Add(_feePercent);
        _feeForm.Children.Add(Label("Calculated on the subtotal before taxes. Zero means no fee.", 12));
        // The Ids "none" and "taxed" are the values the tax-mode handler and BindGratuity compare
        // against.
        _taxMode.ItemsSource = new[] { new Choice("none", "No tax on fee"), new Choice("taxed", "Apply selected taxes") };
        Field(_feeForm, "Tax on this fee", _taxMode);
        _feeForm.Children.Add(_taxes);
        // In "none" mode this sends 0 even when _feeMask still has bits set.
        _saveFee = Button("Save service charge taxes", () => Dispatch(() => GratuityTaxesRequested?.Invoke(_taxed ? _feeMask : 0)), primary: true);
        _feeForm.Children.Add(_saveFee);
        _feeForm.Children.Add(Label("Applies to new checks at this station. Existing checks retain their saved settings.", 12));
        var content = new StackPanel();
        _error.Foreground = Ui.Brush("#ffadb8");
        _error.Visibility = Visibility.Collapsed;
        // The error text is an assertive live region, so screen readers announce it as soon as it
        // changes.
        AutomationProperties.SetLiveSetting(_error, AutomationLiveSetting.Assertive);
        content.Children.Add(_error);
        content.Children.Add(_forms);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Navigation row. Setup does nothing because this panel is the Setup view, and it is drawn
        // in the selection colours.
        foreach (var (caption, action) in new (string, Action)[] { ("Tables", () => TablesRequested?.Invoke()), ("Checks", () => ChecksRequested?.Invoke()), ("Setup", () => { }) })
        {
            var button = Button(caption, action);
            button.Margin = new(0, 0, 6, 0);
            button.MinHeight = 34;
            if (caption == "Setup") { button.Background = RestaurantPalette.Selection; button.BorderBrush = Ui.Brush(RestaurantPalette.Theme.ColorsFor("blue").Edge); }
            row.Children.Add(button);
        }
        var root = new Grid();
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(row);
        // Scrolling is vertical only, and content is scrolled by pixels rather than by item.
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly, CanContentScroll = false };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
        // Copies the chosen area's name into the edit box, or clears it for "+ New area". The
        // guard keeps Bind's own selection changes from overwriting text.
        _area.SelectionChanged += (_, _) => { if (_binding) return; _areaName.Text = ChosenArea?.Name ?? ""; ClearConfirm(); Refresh(); };
        _table.SelectionChanged += (_, _) =>
        {
            if (_binding) return;
            var table = ChosenTable;
            // _binding is raised while the three fields are filled, so their change handlers do
            // not refresh once per field. For "+ New table", ValidArea falls back to the host's
            // area and seats reset to 2.
            _binding = true; _tableName.Text = table?.Name ?? ""; _tableArea.SelectedValue = ValidArea(table?.AreaId ?? _selectedArea); _seats.Text = (table?.Seats ?? 2).ToString(CultureInfo.InvariantCulture); _binding = false;
            ClearConfirm(); Refresh();
        };
        _tableArea.SelectionChanged += (_, _) => { if (!_binding) { ClearConfirm(); Refresh(); } };
        // A touch goes to the host's text input when a subscriber exists and the panel is idle,
        // and marking it handled stops normal touch handling. Enter saves the area from the name
        // box; from the table name or seats box it saves the table.
        foreach (var input in new[] { _areaName, _tableName, _seats }) { input.TextChanged += (_, _) => { if (!_binding) { ClearConfirm(); Refresh(); } }; input.PreviewTouchDown += (_, e) => { if (TextInputRequested is not null && IsEnabled && !_busy && !_pending) { e.Handled = true; TextInputRequested(input, input == _seats); } }; input.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { if (input == _areaName) SaveArea(); else SaveTable(); e.Handled = true; } }; }
        _taxMode.SelectionChanged += (_, _) => { if (_binding) return; _taxed = _taxMode.SelectedValue as string == "taxed"; Refresh(); };
        // Switches between side-by-side and stacked cards as the width changes.
        SizeChanged += (_, _) => ArrangeForms();
        Refresh();
    }

    public void Bind(IReadOnlyList<RestaurantArea> areas, IReadOnlyList<RestaurantTable> tables, IReadOnlyList<RestaurantCheckSummary> checks, SaleSnapshot? current, string selectedArea)
    {
        // The current selections are read before ItemsSource is replaced, because replacing the
        // items can reset the selection.
        var selectedAreaId = _area.SelectedValue as string ?? "";
        var selectedTableId = _table.SelectedValue as string ?? "";
        // When nothing is picked yet, the host's selectedArea is used.
        var selectedAreaForTable = _tableArea.SelectedValue as string ?? selectedArea;
        // A new bind counts as the host's reply to a pending request, so the controls unlock.
        _binding = true; _areas = areas; _tables = tables; _checks = checks; _sale = current; _selectedArea = selectedArea; _pending = false;
        _area.ItemsSource = new[] { new Choice("", "+ New area") }.Concat(areas.Select(x => new Choice(x.Id, x.Name))).ToArray();
        // Labels read "Area · Table". A table whose area is missing gets " · Name".
        _table.ItemsSource = new[] { new Choice("", "+ New table") }.Concat(tables.Select(x => new Choice(x.Id, (areas.FirstOrDefault(a => a.Id == x.AreaId)?.Name + " · " + x.Name)))).ToArray();
        _tableArea.ItemsSource = areas.Select(x => new Choice(x.Id, x.Name)).ToArray();
        // A selection is kept only if its id still exists. Otherwise the picker falls back to the
        // "+ New" entry.
        _area.SelectedValue = areas.Any(x => x.Id == selectedAreaId) ? selectedAreaId : "";
        _table.SelectedValue = tables.Any(x => x.Id == selectedTableId) ? selectedTableId : "";
        _tableArea.SelectedValue = ValidArea(selectedAreaForTable);
        // If the previously chosen item is gone, its stale text is cleared. _binding is still
        // true, so these changes trigger no handlers.
        if (selectedAreaId.Length > 0 && ChosenArea is null) _areaName.Text = "";
        if (selectedTableId.Length > 0 && ChosenTable is null) { _tableName.Text = ""; _seats.Text = "2"; }
        _binding = false;
        ClearConfirm(); Refresh();
    }

    public void BindGratuity(decimal percent, int taxMask, IReadOnlyList<RestaurantSetupTax> taxes, string title = "Service charge")
    {
        _binding = true;
        _hasFee = true;
        // The host mask is adopted only when it differs from the last one received, so unsaved
        // checkbox edits survive repeated binds. Example: host sends 5 and the user unchecks bit
        // 0, leaving 4. Another bind with 5 keeps 4; after saving, the host sends 4, which
        // differs, so it is adopted.
        if (_boundMask != taxMask)
        {
            _feeMask = taxMask;
            _taxed = taxMask != 0;
            _boundMask = taxMask;
        }
        _taxMode.SelectedValue = _taxed ? "taxed" : "none";
        // "0.##" prints 10 as "10" and 12.5 as "12.5".
        _feePercent.Text = title + " · " + percent.ToString("0.##", CultureInfo.InvariantCulture) + "% (Firebird Setup)";
        _taxes.Children.Clear();
        _taxChecks.Clear();
        foreach (var tax in taxes)
        {
            // A box starts checked when its Index bit is set in _feeMask.
            var box = new CheckBox { Content = tax.Name + " · " + tax.Rate.ToString("0.00", CultureInfo.InvariantCulture) + "%", IsChecked = (_feeMask & (1 << tax.Index)) != 0, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center, Foreground = RestaurantPalette.Ink, FontFamily = FontFamily, FontSize = 13 };
            _taxChecks.Add((tax, box));
            _taxes.Children.Add(box);
            // Each handler captures its own tax, so it sets or clears only that bit.
            box.Checked += (_, _) => { if (!_binding) { _feeMask |= 1 << tax.Index; Refresh(); } };
            box.Unchecked += (_, _) => { if (!_binding) { _feeMask &= ~(1 << tax.Index); Refresh(); } };
        }
        _binding = false;
        Refresh();
    }

    public void SetBusy(bool value)
    {
        _busy = value;
        // Ending the busy state also ends any pending request.
        if (!value) _pending = false;
        Refresh();
    }

    public void ReportError(string? message)
    {
        // Clears pending so the user can correct the input and retry. A null or blank message
        // hides the error line.
        _pending = false;
        _error.Text = message ?? "";
        _error.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// Returns value if it names a known area, otherwise _selectedArea if known, otherwise the
    /// first area's id, and "" when there are no areas.
    /// </summary>
    private string ValidArea(string? value) => _areas.Any(x => x.Id == value) ? value! : _areas.Any(x => x.Id == _selectedArea) ? _selectedArea : _areas.FirstOrDefault()?.Id ?? "";

    private void SaveArea()
    {
        // Checking the button state makes the Enter-key path obey the same rules as a click.
        if (!_saveArea.IsEnabled) return;
        var name = _areaName.Text.Trim();
        if (ChosenArea is { } area) Dispatch(() => UpdateAreaRequested?.Invoke(area, name));
        else Dispatch(() => CreateAreaRequested?.Invoke(name));
    }

    private void SaveTable()
    {
        if (!_saveTable.IsEnabled) return;
        var area = _tableArea.SelectedValue as string ?? "";
        var name = _tableName.Text.Trim();
        // The button is enabled only when SeatsValid holds, so the text is a whole number from 1
        // to 99 and the cast loses nothing.
        var seats = (int)decimal.Parse(_seats.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        // The update keeps every other property of the original table through a with-copy.
        if (ChosenTable is { } table) Dispatch(() => UpdateTableRequested?.Invoke(table, table with { AreaId = area, Name = name, Seats = seats }));
        else Dispatch(() => CreateTableRequested?.Invoke(area, name, seats));
    }

    private void Dispatch(Action action)
    {
        // Drops the request while busy or while an earlier one awaits an answer.
        if (_busy || _pending) return;
        _pending = true;
        ClearConfirm();
        // Controls are locked before the event is raised, so a host that handles it synchronously
        // already sees the panel disabled.
        Refresh();
        action();
    }

    private void ClearConfirm() => _areaConfirm.Visibility = _tableConfirm.Visibility = Visibility.Collapsed;

    private void ShowConfirm(bool area)
    {
        ClearConfirm();
        var box = area ? _areaConfirm : _tableConfirm;
        // The first child of the confirmation panel is its prompt label, as built in Confirmation.
        if (box.Child is StackPanel panel && panel.Children[0] is TextBlock text) text.Text = "Delete " + (area ? ChosenArea?.Name : ChosenTable?.Name) + "?";
        box.Visibility = Visibility.Visible;
    }

    private void Refresh()
    {
        var canEdit = !_busy && !_pending;
        foreach (var control in new Control[] { _area, _areaName, _table, _tableName, _seats, _taxMode }) control.IsEnabled = canEdit;
        // The area picker for tables stays disabled when no areas exist.
        _tableArea.IsEnabled = canEdit && _areas.Count > 0;
        _saveArea.Content = ChosenArea is null ? "Create area" : "Save area";
        // Saving also needs a subscriber for whichever event matches the mode, create or update.
        _saveArea.IsEnabled = canEdit && !string.IsNullOrWhiteSpace(_areaName.Text) && (ChosenArea is null ? CreateAreaRequested is not null : UpdateAreaRequested is not null);
        _saveTable.Content = ChosenTable is null ? "Create table" : "Save table";
        // The table's area must be a known area id, so saving is blocked when no areas exist.
        _saveTable.IsEnabled = canEdit && SeatsValid && !string.IsNullOrWhiteSpace(_tableName.Text) && _areas.Any(x => x.Id == _tableArea.SelectedValue as string) && (ChosenTable is null ? CreateTableRequested is not null : UpdateTableRequested is not null);
        _deleteArea.Visibility = ChosenArea is null ? Visibility.Collapsed : Visibility.Visible;
        _deleteTable.Visibility = ChosenTable is null ? Visibility.Collapsed : Visibility.Visible;
        // The confirm button shares this state, so an open prompt cannot delete once the area
        // gains tables or the panel locks.
        _deleteArea.IsEnabled = _confirmArea.IsEnabled = canEdit && !AreaHasTables && DeleteAreaRequested is not null;
        _deleteTable.IsEnabled = _confirmTable.IsEnabled = canEdit && !BusyTable && DeleteTableRequested is not null;
        _areaHint.Visibility = ChosenArea is not null && AreaHasTables ? Visibility.Visible : Visibility.Collapsed;
        _tableHint.Visibility = ChosenTable is not null && BusyTable ? Visibility.Visible : Visibility.Collapsed;
        _feeCard.Visibility = _hasFee ? Visibility.Visible : Visibility.Collapsed;
        _taxes.Visibility = _taxed ? Visibility.Visible : Visibility.Collapsed;
        // Taxes with a zero rate are listed but cannot be toggled.
        foreach (var (tax, box) in _taxChecks) box.IsEnabled = canEdit && tax.Rate != 0;
        // In taxed mode at least one tax must be checked before saving.
        _saveFee.IsEnabled = canEdit && (!_taxed || _feeMask != 0) && GratuityTaxesRequested is not null;
    }

    private void ArrangeForms()
    {
        // Below 540 px the cards stack in one column: table in row 1, fee in row 2, and the gutter
        // and second column shrink to zero.
        var stacked = ActualWidth < 540;
        Grid.SetColumn(_tableCard, stacked ? 0 : 2);
        Grid.SetRow(_tableCard, stacked ? 1 : 0);
        Grid.SetRow(_feeCard, stacked ? 2 : 1);
        _tableCard.Margin = stacked ? new Thickness(0, 14, 0, 0) : new Thickness(0);
        _forms.ColumnDefinitions[1].Width = new GridLength(stacked ? 0 : 14);
        _forms.ColumnDefinitions[2].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// The confirm button is returned through out so Refresh can enable it. The prompt label must
    /// stay the first child for ShowConfirm to find it.
    /// </summary>
    private Border Confirmation(Action action, out Button confirm)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("", 12));
        confirm = Button("Confirm delete", action, danger: true);
        panel.Children.Add(confirm);
        panel.Children.Add(Button("Cancel", ClearConfirm));
        var border = new Border { Child = panel, Padding = new(10), BorderThickness = new(1), BorderBrush = Ui.Brush("#c95060"), CornerRadius = new(4), Visibility = Visibility.Collapsed };
        AutomationProperties.SetLiveSetting(border, AutomationLiveSetting.Assertive);
        return border;
    }

    private static Border Card(StackPanel panel) => new() { Child = panel, VerticalAlignment = VerticalAlignment.Top, Padding = new(16), Background = RestaurantPalette.Panel, BorderBrush = RestaurantPalette.Edge, BorderThickness = new(1), CornerRadius = new(4) };
    private static TextBlock Heading(string value) { var label = Label(value, 17); label.FontWeight = FontWeights.SemiBold; label.Margin = new(0, 0, 0, 2); return label; }
    /// <summary>
    /// Size 12 text uses the muted colour, and every other size uses the normal text colour.
    /// </summary>
    private static TextBlock Label(string value, double size) => new() { Text = value, FontSize = size, FontFamily = new("Segoe UI"), Foreground = Ui.Brush(size == 12 ? RestaurantPalette.Theme.Muted : RestaurantPalette.Theme.Text), TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) };
    private static void Field(Panel parent, string caption, Control control)
    {
        var field = new StackPanel { Margin = new(0, 14, 0, 0) };
        var label = Label(caption, 13);
        label.Margin = new(0, 0, 0, 6);
        field.Children.Add(label);
        field.Children.Add(control);
        // The field caption doubles as the control's accessible name.
        AutomationProperties.SetName(control, caption);
        parent.Children.Add(field);
    }
    /// <summary>
    /// A MaxLength of 0 means the TextBox has no length limit, as used for the seats box.
    /// </summary>
    private static TextBox Input(int max) => new() { MaxLength = max, MinHeight = 38, Padding = new(8, 5, 8, 5), FontSize = 13, FontFamily = new("Segoe UI"), Background = RestaurantPalette.Panel, Foreground = RestaurantPalette.Ink, BorderBrush = RestaurantPalette.Edge, BorderThickness = new(1), VerticalContentAlignment = VerticalAlignment.Center };
    private static ComboBox Select()
    {
        // Displays Choice.Name and reports Choice.Id as SelectedValue.
        var box = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 38, FontSize = 13, FontFamily = new("Segoe UI"), Background = RestaurantPalette.Panel, Foreground = RestaurantPalette.Ink, BorderBrush = RestaurantPalette.Edge, BorderThickness = new(1), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        MainWindow.PaintEditor(box);
        return box;
    }
    private static Button Button(string caption, Action action, bool primary = false, bool danger = false)
    {
        var tone = danger ? "red" : primary ? "blue" : "slate";
        var button = new Button { Content = caption, FontFamily = new("Segoe UI"), FontSize = 13, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Medium, MinHeight = 40, Margin = new(0, 19, 0, 0), Padding = new(10, 6, 10, 6), Background = RestaurantPalette.ButtonFill(tone), Foreground = RestaurantPalette.ButtonText(tone), BorderBrush = RestaurantPalette.ButtonEdge(tone), BorderThickness = new(1) };
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // The custom template draws one rounded Border and binds its fill, edge, thickness and
        // padding to the button, so the palette values set above show through.
        foreach (var name in new[] { "Background", "BorderBrush", "BorderThickness", "Padding" }) factory.SetBinding(name == "Background" ? Border.BackgroundProperty : name == "BorderBrush" ? Border.BorderBrushProperty : name == "BorderThickness" ? Border.BorderThicknessProperty : Border.PaddingProperty, new System.Windows.Data.Binding(name) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = factory };
        // Disabled buttons switch to the muted foreground.
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(ForegroundProperty, RestaurantPalette.Muted));
        template.Triggers.Add(disabled);
        button.Template = template;
        button.Click += delegate { action(); };
        return button;
    }
    /// <summary>
    /// Item type for all pickers: Id is the selected value and Name is the shown text.
    /// </summary>
    private sealed record Choice(string Id, string Name);
}
