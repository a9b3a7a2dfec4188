using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>Item catalogue for inquiry and maintenance in the main card area.</summary>
    private void ShowCatalogBrowser()
    {
        // Compact layout applies when either dimension is at or below its threshold, so a wide but
        // short window still gets the smaller sizes.
        var compact = ActualWidth <= 1100 || ActualHeight <= 800;
        var body = Ui.Grid(compact ? "Auto,42,50,Auto,*,42,50" : "Auto,46,58,Auto,*,46,54", "*", 0, compact ? 6 : 8);
        body.Margin = new Thickness(compact ? 8 : 12);
        // Card height is clamped between 560 and 680 (compact) or 850; for example a 900-high
        // regular window gives min(850, 882) = 850, and a 600-high one gives max(560, 512) = 560.
        body.Height = Math.Max(560, Math.Min(compact ? 680 : 850, ActualHeight - (compact ? 88 : 18)));
        Ui.Put(body, Ui.Text("Items", compact ? 24 : 28, true, "Ink"), 0, 0);
        // Placeholder until ShowEmbeddedCard returns the real close action, so handlers wired
        // earlier never call a null delegate.
        Action close = () => { };
        // Guards the teardown callback so SizeChanged is detached only once even if the card is
        // closed twice.
        var closed = false;
        var busy = false;
        var page = 0;
        var hasMore = false;
        var mode = CatalogItemSearch.Barcode;
        TextBox? search = null;
        TextBlock? status = null;
        TextBlock? range = null;
        DataGrid? table = null;
        Button? find = null;
        Button? previous = null;
        Button? next = null;
        Button? add = null;
        Button? done = null;
        string[] modeTitles = ["UPC / AUX / ID", "Starting With", "Reference", "Containing"];
        var modeButtons = Ui.Grid("*", "*,*,*,*", compact ? 5 : 6);
        var tabButtons = new Button[modeTitles.Length];
        for (var index = 0; index < modeTitles.Length; index++)
        {
            // Copy of the loop variable so each tab's click handler captures its own index rather
            // than the final value of the loop counter.
            var selectedIndex = index;
            var selectMode = Ui.Button(modeTitles[index], () => SelectMode(selectedIndex), "slate", size: compact ? 13 : 15);
            tabButtons[selectedIndex] = selectMode;
            selectMode.Margin = new Thickness(0);
            Ui.SetCornerRadius(selectMode, new CornerRadius(8));
            Ui.Put(modeButtons, selectMode, 0, index);
        }
        Ui.Put(body, modeButtons, 1, 0);
        var searchRow = Ui.Grid(compact ? "50" : "58", compact ? "*,145" : "*,160", compact ? 7 : 10);
        search = new TextBox { FontSize = compact ? 19 : 23, MaxLength = 60,
            Padding = new Thickness(12, 5, 12, 5) };
        PaintEditor(search);
        Ui.SetCornerRadius(search, new CornerRadius(6));
        Ui.Put(searchRow, search, 0, 0);
        find = Ui.Button("Search", () => Reset(), "blue", size: compact ? 16 : 20);
        CatalogButtonGlyph(find, "\uE721", "Search", compact ? 19 : 22);
        find.Margin = new Thickness(0);
        Ui.Put(searchRow, find, 0, 1);
        Ui.Put(body, searchRow, 2, 0);
        status = Ui.Text("Search for an item or create a new item.", compact ? 12 : 14, resource: "Muted");
        Ui.Put(body, status, 3, 0);
        var cellSize = compact ? 13d : 16;
        table = new DataGrid { SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            RowHeight = compact ? 44 : 56, ColumnHeaderHeight = compact ? 32 : 38, FontSize = cellSize,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = (Brush)FindResource("Edge"), BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        void column(string header, string field, DataGridLength width, TextAlignment alignment,
            double? fontSize = null, bool bold = false) => table.Columns.Add(new DataGridTextColumn {
            Header = header, Binding = new System.Windows.Data.Binding(field), Width = width,
            ElementStyle = ReadOnlyCellStyle(alignment, fontSize, bold) });
        column("UPC / BARCODE", "Barcode", compact ? 125 : 165, TextAlignment.Left);
        column("DESCRIPTION", "Description", new DataGridLength(2.5, DataGridLengthUnitType.Star),
            TextAlignment.Left, compact ? 15 : 18, true);
        column("REFERENCE", "Reference", compact ? 95 : 140, TextAlignment.Left);
        column("PRICE", "Price", compact ? 68 : 85, TextAlignment.Right, compact ? 16 : 20, true);
        column("MARKUP", "Markup", compact ? 70 : 85, TextAlignment.Right);
        column("BALANCE", "Balance", compact ? 68 : 85, TextAlignment.Right);
        column("CASE COST", "CaseCost", compact ? 74 : 95, TextAlignment.Right);
        var editFactory = new FrameworkElementFactory(typeof(Button));
        editFactory.SetValue(ContentControl.ContentProperty, "✎");
        editFactory.SetValue(Control.FontSizeProperty, compact ? 19d : 24d);
        editFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
        editFactory.SetResourceReference(Control.BackgroundProperty, "Accent");
        // The cell button starts the edit without awaiting; the returned task is discarded because
        // routed event handlers cannot be asynchronous.
        editFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, _) => _ = EditSelectedAsync()));
        var editTemplate = new DataTemplate { VisualTree = editFactory };
        table.Columns.Add(new DataGridTemplateColumn { Header = "EDIT", Width = compact ? 48 : 56, CellTemplate = editTemplate });
        Ui.Put(body, table, 4, 0);
        range = Ui.Text("0 items · Page 1", compact ? 13 : 15, resource: "Muted"); range.TextAlignment = TextAlignment.Center;
        var pager = Ui.Grid(compact ? "42" : "46", compact ? "105,*,105" : "140,*,140", compact ? 6 : 8);
        previous = Ui.Button("Previous", () => this.Change(page - 1), "slate", size: compact ? 14 : 16);
        next = Ui.Button("Next", () => this.Change(page + 1), "slate", size: compact ? 14 : 16);
        Ui.Put(pager, previous, 0, 0); Ui.Put(pager, range, 0, 1); Ui.Put(pager, next, 0, 2);
        Ui.Put(body, pager, 5, 0);
        var commands = Ui.Grid(compact ? "50" : "54", "*,*", compact ? 7 : 10);
        add = Ui.Button("Add", () => EditSelectedAsync(), "blue", size: compact ? 16 : 18);
        done = Ui.Button("Close", () => CloseAsync(), "red", size: compact ? 16 : 18);
        CatalogButtonGlyph(add, "\uE710", "Add", compact ? 18 : 20);
        CatalogButtonGlyph(done, "\uE711", "Close", compact ? 18 : 20);
        foreach (var command in new[] { add, done })
            command.Margin = new Thickness(0);
        Ui.Put(commands, add, 0, 0); Ui.Put(commands, done, 0, 1);
        Ui.Put(body, commands, 6, 0);
        // Enter runs the same search as the Search button, and marking the key handled stops it
        // from reaching other handlers.
        search.KeyDown += (_, keyArguments) => { if (keyArguments.Key == Key.Enter) { _ = Reset(); keyArguments.Handled = true; } };
        table.MouseDoubleClick += (_, _) => _ = EditSelectedAsync();
        // Subscribed here and removed in the close callback below; leaving it attached after the
        // card closes would keep resizing a card that is no longer shown.
        SizeChanged += Resize;
        // The callback passed here runs on close; the returned delegate replaces the placeholder
        // above.
        close = ShowEmbeddedCard(body, compact ? 960 : 1240, () => { if (!closed) { closed = true; SizeChanged -= Resize; }});
        // Tabs, commands and focus are set only after the card is shown, so the initial state
        // reflects the selected mode and the empty result list.
        PaintModeTabs();
        UpdateCommands();
        search.Focus();
    }

    /// <summary>New item manager, including complete nested specifications.</summary>
    private Task<CatalogItemSave?> ShowCatalogEditor(CatalogItem? before, string? initialBarcode = null)
    {
        // Continuations run asynchronously so code awaiting the editor does not resume inline
        // inside the close callback that completes the task.
        var answer = new TaskCompletionSource<CatalogItemSave?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        var closed = false;
        var busy = false;
        var painting = false;
        var tab = "Information";
        var taxes = _original.Installation.Taxes;
        // A new item starts from today's date; existing and new drafts are both stamped with USERS
        // set to 999 in invariant culture, so the value never depends on the current culture.
        var draft = (before ?? CatalogItemRules.New(DateOnly.FromDateTime(DateTime.Today)))
            .Set("USERS", 999.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var sectionMarkup = 0m;
        // A scanned or typed barcode pre-fills only a new item; for an existing item it is
        // ignored.
        if (before is null && !string.IsNullOrWhiteSpace(initialBarcode))
            draft = draft.Set("BARCODE", initialBarcode.Trim());
        // Ordinal comparers keep field-name lookups exact and culture independent.
        var controls = new Dictionary<string, System.Windows.Controls.Control>(StringComparer.Ordinal);
        var selectedNames = new Dictionary<string, string>(StringComparer.Ordinal);
        CatalogItemRelations? relations = null;
        TextBox? keyboardTarget = null;
        var compact = ActualWidth <= 1100 || ActualHeight <= 800;
        var body = Ui.Grid(compact ? "56,78,44,*,68" : "70,90,52,*,96", "*", 0, 0);
        body.Height = Math.Max(560, Math.Min(compact ? 680 : 860, ActualHeight - (compact ? 88 : 12)));
        var header = Ui.Grid("*", compact ? "*,52" : "*,60", compact ? 6 : 8);
        header.SetResourceReference(Panel.BackgroundProperty, "Column");
        var titles = new StackPanel { Margin = new Thickness(compact ? 8 : 12, compact ? 5 : 8, 0, compact ? 5 : 8) };
        titles.Children.Add(Ui.Text(before is null ? "New item" : "Edit item", compact ? 22 : 25, true, "Ink"));
        titles.Children.Add(Ui.Text("ITEMS", compact ? 10 : 11, true, "Ink"));
        Ui.Put(header, titles, 0, 0);
        var topClose = Ui.Button("×", () => CloseAsync(), "slate", size: compact ? 16 : 18);
        topClose.Margin = new Thickness(compact ? 4 : 6); Ui.Put(header, topClose, 0, 1);
        Ui.Put(body, header, 0, 0);
        var identity = Ui.Grid("Auto", "*,2*", compact ? 10 : 16);
        identity.Margin = new Thickness(compact ? 8 : 12, compact ? 6 : 12, compact ? 8 : 12, compact ? 4 : 8);
        Ui.Put(body, identity, 1, 0);
        StackPanel? fields = null;
        TextBlock? feedback = null;
        Button? keyboard = null, cancel = null, save = null;
        string[] tabs = ["Information", "Status", "Promotions", "Vendor info", "Aux. codes", "Modifiers"];
        var tabRow = Ui.Grid(compact ? "44" : "52",
            compact ? string.Join(",", Enumerable.Repeat("*", tabs.Length)) : string.Join(",", Enumerable.Repeat("155", tabs.Length)), compact ? 5 : 8);
        tabRow.Margin = new Thickness(compact ? 8 : 12, 0, compact ? 8 : 12, compact ? 4 : 6);
        var tabButtons = new Dictionary<string, Button>();
        for (var index = 0; index < tabs.Length; index++)
        {
            // Copy of the loop element so each tab button switches to its own view.
            var name = tabs[index];
            var button = Ui.Button(name, () => ChangeView(name), "slate", size: compact ? 12 : 15);
            button.Margin = new Thickness(0);
            Ui.SetCornerRadius(button, new CornerRadius(8));
            tabButtons[name] = button;
            Ui.Put(tabRow, button, 0, index);
        }
        Ui.Put(body, tabRow, 2, 0);
        fields = new StackPanel { Margin = new Thickness(compact ? 8 : 12, 0, 4, compact ? 6 : 12) };
        var scroller = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
        var keyboardPanel = Ui.Grid("*,*,*,*,*", "*", 4, 4);
        keyboardPanel.Height = compact ? 180 : 230; keyboardPanel.Visibility = Visibility.Collapsed;
        var workspace = Ui.Grid("*,Auto", "*", 0, compact ? 4 : 6);
        Ui.Put(workspace, scroller, 0, 0); Ui.Put(workspace, keyboardPanel, 1, 0);
        Ui.Put(body, workspace, 3, 0);
        var footer = Ui.Grid(compact ? "68" : "96", compact ? "*,132,108,140" : "*,Auto,110,150", compact ? 6 : 10);
        footer.SetResourceReference(Panel.BackgroundProperty, "Panel");
        feedback = Ui.Text("Review the item details before saving.", compact ? 12 : 14, resource: "Muted");
        feedback.Margin = new Thickness(compact ? 8 : 12, compact ? 6 : 8, 0, 0);
        feedback.VerticalAlignment = VerticalAlignment.Top;
        feedback.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Put(footer, feedback, 0, 0);
        keyboard = Ui.Button("Keyboard", () => ToggleKeyboard(), "slate", size: compact ? 13 : 15);
        cancel = Ui.Button("Cancel", () => CloseAsync(null), "red", size: compact ? 13 : 15);
        save = Ui.Button("Save item", () => SaveAsync(), "blue", size: compact ? 13 : 15);
        CatalogButtonGlyph(keyboard, "\uE765", "Keyboard", compact ? 16 : 18);
        CatalogButtonGlyph(cancel, "\uE711", "Cancel", compact ? 16 : 18);
        CatalogButtonGlyph(save, "\uE74E", "Save item", compact ? 16 : 18);
        foreach (var command in new[] { keyboard, cancel, save })
            command.Margin = compact ? new Thickness(3, 10, 3, 6) : new Thickness(4, 40, 4, 6);
        Ui.Put(footer, keyboard, 0, 1); Ui.Put(footer, cancel, 0, 2); Ui.Put(footer, save, 0, 3);
        Ui.Put(body, footer, 4, 0);
        SizeChanged += Resize;
        close = ShowEmbeddedCard(body, compact ? 960 : 1180,
            () => { if (!closed) { closed = true; SizeChanged -= Resize; answer.TrySetResult(null); }});
        PaintViewButtons();
        // Drawing starts without awaiting so the caller receives the pending task at once; the
        // task completes only when the card closes or the item is saved.
        _ = DrawAsync();
        return answer.Task;
    }

    /// <summary>Converts stored compatibility names to the labels Windows users read.</summary>
    private static string FieldTitle(CatalogItemField spec) => spec.Name switch
    {
        "DPTO" => "Department *", "SECTION" => "Section *", "FAMILY" => "Group", "MIX" => "Mix & Match",
        "ADDPLUSTAX" => "Tare weight", "CONTROLLED" => "Multi-price", "SERIAL" => "CAS PLU type",
        "VOLUMEN" => "Volume", "UNIT" => "Unit", "MARKUPDEF" => "Default mark-up %",
        "FOODSTAMP" => "EBT food", "XSORT" => "Sort order", _ => spec.Title
    };

    /// <summary>
    /// Replaces the button's content with an icon glyph followed by a caption; the caption reuses
    /// the button's current font size, so set FontSize before calling.
    /// </summary>
    private static void CatalogButtonGlyph(Button button, string glyph, string caption, double iconSize)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = iconSize, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) });
        content.Children.Add(new TextBlock { Text = caption, FontFamily = Ui.OriginalFont,
            FontSize = button.FontSize, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
    }

    /// <summary>Dynamic records opened inside the New item manager workspace.</summary>
    private Task<FrameworkElement> BuildBarcodePanel(CatalogItem item, List<CatalogBarcode> aliases, TextBlock feedback)
    {
        // The panel is built synchronously, so the task is already complete when it is returned.
        var completion = new TaskCompletionSource<FrameworkElement>();
        var panel = Ui.Grid("Auto,56,*,54", "*", 0, 10);
        panel.Children.Add(Ui.Text("Alternate barcodes", 20, true, "Ink"));
        // Columns are code entry, price-level choice (fixed 210) and the Add button (fixed 110).
        var entry = Ui.Grid("56", "*,210,110", 8, -1);
        var code = new TextBox { FontSize = 20, Padding = new Thickness(12, 6, 12, 6) };
        PaintEditor(code);
        var presentation = new ComboBox
        {
            ItemsSource = new[] { "None", "Price 1", "Price 2", "Price 3", "Price 4", "Price 5" },
            SelectedIndex = 0,
            FontSize = 16
        };
        PaintEditor(presentation);
        var list = new DataGrid {
            SelectionMode = DataGridSelectionMode.Single, AutoGenerateColumns = true,
            FontSize = 16, RowHeight = 50,
        };
        var add = Ui.Button("Add", () => Add(), "blue", size: 16);
        CatalogButtonGlyph(add, "\uE710", "Add", 18);
        Ui.Put(entry, code, 0, 0); Ui.Put(entry, presentation, 0, 1); Ui.Put(entry, add, 0, 2);
        Ui.Put(panel, entry, 1, 0); Ui.Put(panel, list, 2, 0);
        var commands = Ui.Grid("54", "*,*", 8, -1);
        var remove = Ui.Button("Delete selected", () => Remove(), "red", size: 15);
        var save = Ui.Button("Save barcodes", () => SaveAsync(), "green", size: 15);
        CatalogButtonGlyph(remove, "\uE74D", "Delete selected", 18);
        CatalogButtonGlyph(save, "\uE74E", "Save barcodes", 18);
        Ui.Put(commands, remove, 0, 0); Ui.Put(commands, save, 0, 1);
        Ui.Put(panel, commands, 3, 0);
        // Fills the grid from the current aliases before the card is returned.
        Refresh();
        var card = Ui.Card(panel, 9);
        card.Padding = new Thickness(18);
        completion.SetResult(card);
        return completion.Task;
    }

    /// <summary>
    /// Removes every entry equal to row in the list for the given kind; any kind other than
    /// Promotion or Vendor is treated as Modifiers.
    /// </summary>
    private static CatalogItemRelations RemoveRelation(CatalogItemRelations value,
        CatalogItemRelationKind kind, object row) => kind switch
    {
        CatalogItemRelationKind.Promotions => value with
        {
            Promotions = value.Promotions.Where(x => !Equals(x, row)).ToArray()
        },
        CatalogItemRelationKind.Vendors => value with { Vendors = value.Vendors.Where(x => !Equals(x, row)).ToArray() },
        _ => value with { Modifiers = value.Modifiers.Where(x => !Equals(x, row)).ToArray() }
    };

    /// <summary>
    /// Drops the entry equal to before and appends row at the end, so an edited entry moves to the
    /// last position; row must match the list's element type or the cast throws
    /// InvalidCastException.
    /// </summary>
    private static CatalogItemRelations ReplaceRelation(CatalogItemRelations value,
        CatalogItemRelationKind kind, object before, object row) => kind switch
    {
        CatalogItemRelationKind.Promotions => value with { Promotions = value.Promotions
            .Where(x => !Equals(x, before)).Append((CatalogItemPromotion)row).ToArray() },
        CatalogItemRelationKind.Vendors => value with { Vendors = value.Vendors
            .Where(x => !Equals(x, before)).Append((CatalogItemVendor)row).ToArray() },
        _ => value with { Modifiers = value.Modifiers
            .Where(x => !Equals(x, before)).Append((CatalogItemModifier)row).ToArray() }
    };
}
