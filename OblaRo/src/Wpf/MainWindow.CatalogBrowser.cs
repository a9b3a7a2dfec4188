/*
 * Builds two cards that are embedded in the main window. One is a paged item catalogue search. The
 * other is an item editor with tabs, a barcode sub-panel, and relation lists. The browser keeps
 * its state (page, mode, busy, closed) in locals that its nested functions capture. Searches go
 * through _cart.ReadCatalogItemsAsync, and editing awaits ShowCatalogEditor, whose Task completes
 * with the save result when the editor closes; the browser then re-reads the current page. The
 * editor holds a draft CatalogItem. CaptureIdentity folds the on-screen controls into it before
 * each tab change or save, and RefreshTab rebuilds the controls from it. Each remote call runs
 * under a timeout token linked to _lifetime.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>Item catalogue for inquiry and maintenance in the main card area.</summary>
    private void ShowCatalogBrowser()
    {
        // The layout is compact when the window is at most 1100 wide or at most 800 tall. For
        // example, 1280×768 is compact because of its height. This choice is made once at open,
        // and Resize later changes only the height.
        var compact = ActualWidth <= 1100 || ActualHeight <= 800;
        // Seven rows: title, mode tabs, search row, status, results table (the star row), pager
        // and commands. They match the row indexes 0 to 6 passed to Ui.Put below.
        var body = Ui.Grid(compact ? "Auto,42,50,Auto,*,42,50" : "Auto,46,58,Auto,*,46,54", "*", 0, compact ? 6 : 8);
        body.Margin = new Thickness(compact ? 8 : 12);
        // Height is the window height minus a reserve, clamped between 560 and 680 (compact) or
        // 850. For example, a wide window 900 tall gives 900−18=882, which is capped to 850. A
        // compact window 700 tall gives 700−88=612. Anything under 560 is raised to 560.
        body.Height = Math.Max(560, Math.Min(compact ? 680 : 850, ActualHeight - (compact ? 88 : 18)));
        Ui.Put(body, Ui.Text("Items", compact ? 24 : 28, true, "Ink"), 0, 0);
        // Starts as a no-op and is replaced by the delegate that ShowEmbeddedCard returns.
        // CloseAsync invokes it.
        Action close = () => { };
        // Once set, nothing updates the card's controls again, including work that finishes after
        // an await.
        var closed = false;
        // Serializes work. Search, paging, editing and close are all refused while a request or
        // the editor is in progress.
        var busy = false;
        // Zero-based page index. It changes only after a page loads successfully.
        var page = 0;
        var hasMore = false;
        // The mode is the tab position. SelectMode casts the button index to CatalogItemSearch and
        // PaintModeTabs compares (int)mode, so modeTitles must list the tabs in the enum's order.
        var mode = CatalogItemSearch.Barcode;
        // These controls are declared up front so the nested local functions below can capture
        // them before they are assigned.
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
            // The loop variable is copied so each button's lambda selects its own tab, not the
            // final index.
            var selectedIndex = index;
            var selectMode = Ui.Button(modeTitles[index], () => SelectMode(selectedIndex), "slate", size: compact ? 13 : 15);
            tabButtons[selectedIndex] = selectMode;
            selectMode.Margin = new Thickness(0);
            Ui.SetCornerRadius(selectMode, new CornerRadius(8));
            Ui.Put(modeButtons, selectMode, 0, index);
        }
        Ui.Put(body, modeButtons, 1, 0);
        // One row: the query box fills the width beside a fixed-width Search button.
        var searchRow = Ui.Grid(compact ? "50" : "58", compact ? "*,145" : "*,160", compact ? 7 : 10);
        // Queries are limited to 60 characters.
        search = new TextBox { FontSize = compact ? 19 : 23, MaxLength = 60,
            Padding = new Thickness(12, 5, 12, 5) };
        PaintEditor(search);
        Ui.SetCornerRadius(search, new CornerRadius(6));
        Ui.Put(searchRow, search, 0, 0);
        // Search always restarts at the first page through Reset.
        find = Ui.Button("Search", () => Reset(), "blue", size: compact ? 16 : 20);
        // Replaces the plain caption with a Segoe MDL2 glyph followed by the caption text.
        CatalogButtonGlyph(find, "\uE721", "Search", compact ? 19 : 22);
        find.Margin = new Thickness(0);
        Ui.Put(searchRow, find, 0, 1);
        Ui.Put(body, searchRow, 2, 0);
        status = Ui.Text("Search for an item or create a new item.", compact ? 12 : 14, resource: "Muted");
        Ui.Put(body, status, 3, 0);
        // Default cell font size, used by ReadOnlyCellStyle when a column gives no size of its
        // own.
        var cellSize = compact ? 13d : 16;
        // Single full-row selection makes SelectedItem one CatalogBrowserRow for double-click
        // editing. With horizontal scrolling disabled, the star-width Description column absorbs
        // whatever width the fixed columns leave.
        table = new DataGrid { SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            RowHeight = compact ? 44 : 56, ColumnHeaderHeight = compact ? 32 : 38, FontSize = cellSize,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = (Brush)FindResource("Edge"), BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Adds a text column bound by property name to CatalogBrowserRow. The styled TextBlock is
        // used for display, and a number passed as the width converts to a pixel DataGridLength.
        void column(string header, string field, DataGridLength width, TextAlignment alignment,
            double? fontSize = null, bool bold = false) => table.Columns.Add(new DataGridTextColumn {
            Header = header, Binding = new System.Windows.Data.Binding(field), Width = width,
            ElementStyle = ReadOnlyCellStyle(alignment, fontSize, bold) });
        column("UPC / BARCODE", "Barcode", compact ? 125 : 165, TextAlignment.Left);
        // Description takes 2.5 star shares of the remaining width, shown bold and larger.
        column("DESCRIPTION", "Description", new DataGridLength(2.5, DataGridLengthUnitType.Star),
            TextAlignment.Left, compact ? 15 : 18, true);
        column("REFERENCE", "Reference", compact ? 95 : 140, TextAlignment.Left);
        column("PRICE", "Price", compact ? 68 : 85, TextAlignment.Right, compact ? 16 : 20, true);
        column("MARKUP", "Markup", compact ? 70 : 85, TextAlignment.Right);
        column("BALANCE", "Balance", compact ? 68 : 85, TextAlignment.Right);
        column("CASE COST", "CaseCost", compact ? 74 : 95, TextAlignment.Right);
        // The Edit column is built from a factory so that every row gets its own button. Its
        // DataContext is that row's CatalogBrowserRow, which EditClicked reads.
        var editFactory = new FrameworkElementFactory(typeof(Button));
        editFactory.SetValue(ContentControl.ContentProperty, "✎");
        editFactory.SetValue(Control.FontSizeProperty, compact ? 19d : 24d);
        editFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
        // A resource reference, so the button background follows the "Accent" resource if it
        // changes.
        editFactory.SetResourceReference(Control.BackgroundProperty, "Accent");
        editFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(EditClicked));
        var editTemplate = new DataTemplate { VisualTree = editFactory };
        table.Columns.Add(new DataGridTemplateColumn { Header = "EDIT", Width = compact ? 48 : 56, CellTemplate = editTemplate });
        Ui.Put(body, table, 4, 0);
        // Placeholder until the first search fills in the item span and page.
        range = Ui.Text("0 items · Page 1", compact ? 13 : 15, resource: "Muted"); range.TextAlignment = TextAlignment.Center;
        var pager = Ui.Grid(compact ? "42" : "46", compact ? "105,*,105" : "140,*,140", compact ? 6 : 8);
        // Change ignores page −1 and ignores forward moves when the last result reported no more
        // items. UpdateCommands also disables these buttons in those cases.
        previous = Ui.Button("Previous", () => Change(page - 1), "slate", size: compact ? 14 : 16);
        next = Ui.Button("Next", () => Change(page + 1), "slate", size: compact ? 14 : 16);
        Ui.Put(pager, previous, 0, 0); Ui.Put(pager, range, 0, 1); Ui.Put(pager, next, 0, 2);
        Ui.Put(body, pager, 5, 0);
        var commands = Ui.Grid(compact ? "50" : "54", "*,*", compact ? 7 : 10);
        add = Ui.Button("Add", () => OpenCatalogItem(null), "blue", size: compact ? 16 : 18);
        // Refused while busy, so the card cannot close while a search or the editor is open.
        done = Ui.Button("Close", () => CloseAsync(), "red", size: compact ? 16 : 18);
        CatalogButtonGlyph(add, "\uE710", "Add", compact ? 18 : 20);
        CatalogButtonGlyph(done, "\uE711", "Close", compact ? 18 : 20);
        foreach (var command in new[] { add, done })
            command.Margin = new Thickness(0);
        Ui.Put(commands, add, 0, 0); Ui.Put(commands, done, 0, 1);
        Ui.Put(body, commands, 6, 0);
        // Enter in the query box runs the same restart-at-page-0 search as the button. Marking it
        // handled stops further key processing.
        search.KeyDown += (_, keyArguments) => { if (keyArguments.Key == Key.Enter) { _ = Reset(); keyArguments.Handled = true; } };
        // Double-clicking edits the selected row. With no row selected it does nothing.
        table.MouseDoubleClick += (_, _) => _ = EditSelectedAsync();
        // The card height tracks the window. The handler is detached in the close callback below.
        SizeChanged += Resize;
        // The callback passed here marks the browser closed and detaches Resize; the closed flag
        // makes that happen at most once.
        close = ShowEmbeddedCard(body, compact ? 960 : 1240, () => { if (!closed) { closed = true; SizeChanged -= Resize; }});
        PaintModeTabs();
        UpdateCommands();
        search.Focus();

        // Builds the TextBlock style for one column's cells: vertically centred, aligned as given,
        // margins depending on layout, trimmed with an ellipsis, and sized by the column's size or
        // else cellSize.
        Style ReadOnlyCellStyle(TextAlignment align, double? size, bool bold)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, align));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(compact ? 6 : 10, 0, compact ? 6 : 10, 0)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size ?? cellSize));
            if (bold)
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            return style;
        }

        // The sender's DataContext is the row bound to this cell's template, so the click edits
        // that row even if it is not selected.
        void EditClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is CatalogBrowserRow row)
                _ = OpenCatalogItem(row.Item);
        }

        // Returns a completed task when nothing is selected, so the double-click handler needs no
        // separate check.
        Task EditSelectedAsync() =>
            table.SelectedItem is CatalogBrowserRow row ? OpenCatalogItem(row.Item) : Task.CompletedTask;

        // The card is not closed while busy. closed is set before close() so any later
        // continuation or callback sees it.
        void CloseAsync()
        {
            if (!busy)
            {
                closed = true;
                close();
            }
        }

        // Highlights the tab whose index equals mode with the "Key" background, an "Accent" border
        // and a 1.2 thickness. The others get "Panel"/"Edge" and 1. The bound of 4 matches the
        // four entries in modeTitles.
        void PaintModeTabs()
        {
            for (int index = 0; index < 4; index++)
            {
                bool selected = index == (int)mode;
                tabButtons[index].SetResourceReference(Control.BackgroundProperty, selected ? "Key" : "Panel");
                tabButtons[index].SetResourceReference(Control.BorderBrushProperty, selected ? "Accent" : "Edge");
                tabButtons[index].BorderThickness = new Thickness(selected ? 1.2 : 1d);
            }
        }

        // Switching mode discards the query, the rows and the paging, because they belong to the
        // previous search type. It is ignored while busy or when the current tab is clicked again.
        void SelectMode(int index)
        {
            var value = (CatalogItemSearch)index;
            if (busy || mode == value) return;
            mode = value;
            search.Clear();
            // The hint text follows the mode. The default arm covers the fourth tab, Containing.
            search.ToolTip = value switch
            {
                CatalogItemSearch.Barcode => "UPC, alternate barcode or item ID",
                CatalogItemSearch.DescriptionStartsWith => "Description starts with",
                CatalogItemSearch.ReferenceStartsWith => "Reference starts with",
                _ => "Description contains"
            };
            // Clears the table and resets the pager so Next cannot page through the other mode's
            // results.
            table.ItemsSource = null;
            page = 0;
            hasMore = false;
            range.Text = "0 items · Page 1";
            status.Text = "Enter your search, then press Search.";
            PaintModeTabs();
            search.Focus();
        }

        // The one place where busy, page and hasMore become enabled states. Previous needs a page
        // after the first, and Next needs hasMore from the last result.
        void UpdateCommands()
        {
            // The chained assignment sets all five controls to !busy.
            search.IsEnabled = table.IsEnabled = find.IsEnabled = add.IsEnabled = done.IsEnabled = !busy;
            foreach (var button in tabButtons)
                button.IsEnabled = !busy;
            previous.IsEnabled = !busy && page > 0;
            next.IsEnabled = !busy && hasMore;
            // Shows the Search button's working indicator during a request.
            Ui.SetWorking(find, busy);
        }

        Task Reset() => Change(0);

        // Loads page target for the current query and mode. The guard rejects busy, closed and
        // negative targets, and forward moves without hasMore. Reloading the same page is allowed.
        // Example: with page=2 and hasMore=false, Change(3) returns, while Change(1) and Change(2)
        // run.
        async Task Change(int target)
        {
            if (busy || closed || target < 0 || (target > page && !hasMore)) return;
            // busy is set and the controls are disabled before the first await, so repeated clicks
            // or Enter cannot start a second request.
            busy = true;
            UpdateCommands();
            status.Text = "Searching catalog…";
            try
            {
                // The token cancels when the window lifetime ends or after 15 seconds, whichever
                // comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var result = await _cart.ReadCatalogItemsAsync(search.Text, mode, target, timeout.Token);
                // If the card closed during the await, the result is dropped without touching its
                // controls. The finally block still clears busy.
                if (closed) return;
                var rows = result.Items.Select(x => new CatalogBrowserRow(x)).ToArray();
                table.ItemsSource = rows;
                // page and hasMore are updated only here, so a failed request leaves the pager on
                // the page it showed before.
                page = target;
                hasMore = result.HasMore;
                // Numbering assumes 10 items per page. Example: page 2 (the third page) with 7
                // rows gives first=21 and "21–27 · Page 3". An empty result shows "0 items · Page
                // 3".
                int first = rows.Length == 0 ? 0 : page * 10 + 1;
                range.Text = rows.Length == 0
                    ? "0 items · Page " + (page + 1)
                    : $"{first}–{first + rows.Length - 1}   ·   Page {page + 1}";
                status.Text = rows.Length == 0
                    ? "No items to display."
                    : "Use the pencil to edit an item, or Add to create one.";
            }
            catch (Exception ex)
            {
                // Any failure, including the 15-second cancellation, becomes a user-facing status
                // message. The table keeps its previous rows.
                status.Text = OblaRo.App.UserFacingMessages.Text(ex.Message);
            }
            finally
            {
                // busy is always cleared, but controls are repainted only while the card is still
                // open.
                busy = false;
                if (!closed) UpdateCommands();
            }
        }

        // A null selection creates a new item. The browser stays busy for the whole time the
        // editor is open, so its own controls stay disabled until the editor's Task completes.
        async Task OpenCatalogItem(CatalogItemSummary? selected)
        {
            if (busy || closed) return;
            busy = true;
            UpdateCommands();
            CatalogItemSave? saved = null;
            try
            {
                CatalogItem? item = null;
                if (selected is not null)
                {
                    status.Text = $"Opening {selected.Description}…";
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    // The full record is read again by id instead of using the summary row. A null
                    // answer becomes an exception, so its message appears in the status line.
                    item = await _cart.ReadCatalogItemAsync(selected.Id, timeout.Token)
                        ?? throw new InvalidOperationException("This item is no longer available.");
                }
                // Completes when the editor card closes, with the save result or null if nothing
                // was saved.
                saved = await ShowCatalogEditor(item, null);
                if (saved is not null)
                    status.Text = saved.Completed ? "Item saved · Catalog updated." : "Item saved locally · Synchronization pending.";
            }
            catch (Exception ex) { status.Text = OblaRo.App.UserFacingMessages.Text(ex.Message); }
            finally { busy = false; if (!closed) UpdateCommands(); }
            // Runs after finally has cleared busy, since Change would otherwise refuse. Reloading
            // the same page shows the saved values, or a new item if it falls on this page.
            if (saved is not null && !closed) await Change(page);
        }

        void Resize(object sender, SizeChangedEventArgs e)
        {
            // Same clamp as at open. compact keeps the value chosen when the card opened.
            body.Height = Math.Max(560d, Math.Min(compact ? 680 : 850, ActualHeight - (compact ? 88 : 18)));
        }
    }

    /// <summary>New item manager, including complete nested specifications.</summary>
    private Task<CatalogItemSave?> ShowCatalogEditor(CatalogItem? before, string? initialBarcode = null)
    {
        // The Task returned to the caller. It completes with the save result from CloseAsync, or
        // with null from Cancel or the close callback; TrySetResult lets only the first of these
        // count. Continuations run asynchronously, so the awaiting browser does not resume inside
        // SaveAsync before its finally has run.
        var answer = new TaskCompletionSource<CatalogItemSave?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        var closed = false;
        var busy = false;
        // True while RefreshTab rebuilds controls. CaptureIdentity then returns at once, so
        // half-built editors are never written into the draft.
        var painting = false;
        var tab = "Information";
        // The installation's taxes feed the price rules in CatalogItemEditorRules.Apply.
        var taxes = _original.Installation.Taxes;
        // The draft starts as a copy of the existing item, or as a new item dated today. USERS is
        // forced to "999" with invariant formatting here and again after every capture.
        var draft = (before ?? CatalogItemRules.New(DateOnly.FromDateTime(DateTime.Today)))
            .Set("USERS", 999.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Stays 0 for new items. For existing items DrawAsync replaces it with the section's
        // markup before the first tab is drawn.
        var sectionMarkup = 0m;
        // A starting barcode is applied only to a new item, trimmed. It is ignored if blank or if
        // an item is being edited.
        if (before is null && !string.IsNullOrWhiteSpace(initialBarcode))
            draft = draft.Set("BARCODE", initialBarcode.Trim());
        // Maps each field name to its editor, for the identity row plus the current tab only.
        // RefreshTab clears and refills it, and CaptureIdentity reads every entry.
        var controls = new Dictionary<string, System.Windows.Controls.Control>(StringComparer.Ordinal);
        // Display names from the item context. Choice uses them to label a stored id that the
        // current choice list does not contain.
        var selectedNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // Relations are loaded on the first relation tab and then kept. Removals and edits to a
        // list therefore survive tab switches until they are saved or the card closes.
        CatalogItemRelations? relations = null;
        // The last focused editable TextBox. The on-screen keyboard types into it.
        TextBox? keyboardTarget = null;
        var compact = ActualWidth <= 1100 || ActualHeight <= 800;
        // Five rows: header, identity fields, tabs, scrolling workspace (the star row) and footer.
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
        // Barcode and description sit above the tabs, so they stay editable on every tab. The
        // description gets twice the barcode's width.
        var identity = Ui.Grid("Auto", "*,2*", compact ? 10 : 16);
        identity.Margin = new Thickness(compact ? 8 : 12, compact ? 6 : 12, compact ? 8 : 12, compact ? 4 : 8);
        Ui.Put(body, identity, 1, 0);
        StackPanel? fields = null;
        TextBlock? feedback = null;
        Button? keyboard = null, cancel = null, save = null;
        string[] tabs = ["Information", "Status", "Promotions", "Vendor info", "Aux. codes", "Modifiers"];
        // In compact layout the tabs share the width equally. Otherwise each tab is 155 wide.
        var tabRow = Ui.Grid(compact ? "44" : "52",
            compact ? string.Join(",", Enumerable.Repeat("*", tabs.Length)) : string.Join(",", Enumerable.Repeat("155", tabs.Length)), compact ? 5 : 8);
        tabRow.Margin = new Thickness(compact ? 8 : 12, 0, compact ? 8 : 12, compact ? 4 : 6);
        var tabButtons = new Dictionary<string, Button>();
        for (var index = 0; index < tabs.Length; index++)
        {
            // Copied per iteration so each tab button's lambda switches to its own tab.
            var name = tabs[index];
            var button = Ui.Button(name, () => ChangeView(name), "slate", size: compact ? 12 : 15);
            button.Margin = new Thickness(0);
            Ui.SetCornerRadius(button, new CornerRadius(8));
            tabButtons[name] = button;
            Ui.Put(tabRow, button, 0, index);
        }
        Ui.Put(body, tabRow, 2, 0);
        fields = new StackPanel { Margin = new Thickness(compact ? 8 : 12, 0, 4, compact ? 6 : 12) };
        // Touch panning scrolls vertically only, matching the disabled horizontal scrollbar.
        var scroller = new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
        // Five rows: four character rows and an action row. The panel is empty and collapsed until
        // the first toggle builds it.
        var keyboardPanel = Ui.Grid("*,*,*,*,*", "*", 4, 4);
        keyboardPanel.Height = compact ? 180 : 230; keyboardPanel.Visibility = Visibility.Collapsed;
        // The field scroller takes the free height, and the keyboard takes its own height beneath
        // it when visible.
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
        // null tells the caller nothing was saved. CloseAsync ignores it while a save is running.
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
        // If the card runs this callback, the editor is marked closed, Resize is detached and the
        // caller receives null. Because TrySetResult accepts only one result, whichever of this
        // and CloseAsync completes first wins.
        close = ShowEmbeddedCard(body, compact ? 960 : 1180,
            () => { if (!closed) { closed = true; SizeChanged -= Resize; answer.TrySetResult(null); }});
        PaintViewButtons();
        // Started without awaiting. DrawAsync reports its own errors in the feedback line.
        _ = DrawAsync();
        // The caller gets the Task at once and awaits the editor's outcome, not its drawing.
        return answer.Task;

        // Rebuilds the draft from every registered control. On success the draft is replaced once,
        // at the end. If a rule throws, the draft keeps its old value, the message is shown and
        // false stops the tab change or save.
        bool CaptureIdentity()
        {
            if (painting) return true;
            try
            {
                var item = draft;
                foreach (var (name, control) in controls)
                {
                    // TextBox values are trimmed. CheckBoxes give "1"/"0". A lookup ComboBox gives
                    // the chosen item's Id. The plain UNIT/MEASURE/SERIAL combos give their
                    // selected index, with −1 clamped to 0. Any other control keeps the draft's
                    // current text.
                    var text = control switch
                    {
                        TextBox input => input.Text.Trim(),
                        CheckBox box => box.IsChecked == true ? "1" : "0",
                        ComboBox combo => combo.SelectedItem is CatalogItemChoice choice
                            ? choice.Id.ToString(CultureInfo.InvariantCulture)
                            : Math.Max(0, combo.SelectedIndex).ToString(CultureInfo.InvariantCulture),
                        _ => item.Text(name)
                    };
                    // An empty decimal field is stored as "0", so clearing a price box saves zero
                    // rather than blank text.
                    var control_kind = CatalogItemRules.Fields.Single(x => x.Name == name).Kind;
                    if (control_kind is CatalogFieldKind.Decimal
                        && text.Length == 0) text = "0";
                    // The description is passed through CatalogItemEditorRules.Description before
                    // it is stored.
                    if (name == "DESCRIP") text = CatalogItemEditorRules.Description(text);
                    item = item.Set(name, text);
                    // After any price, volume price, volume, tax, case cost or unit field, Apply
                    // recalculates dependent values. It receives the draft from before this
                    // capture, the item built so far, the installation taxes and sectionMarkup.
                    if (name is "PRICE1" or "PRICE2" or "PRICE3" or "PRICE4" or "PRICE5"
                        or "VPRICE1" or "VPRICE2" or "VPRICE3" or "VPRICE4" or "VPRICE5"
                        or "VOLUMEN" or "TAX1" or "TAX2" or "TAX3" or "TAX4" or "TAX5"
                        or "CASECOST" or "UNIT")
                        item = CatalogItemEditorRules.Apply(draft, item, name, taxes, sectionMarkup);
                }
                // Only this assignment changes the draft, and it reapplies USERS "999".
                draft = item.Set("USERS",
                    999.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); return false; }
        }

        // If the capture fails, the user stays on the current tab with the values as typed.
        async Task ChangeView(string selected)
        {
            if (busy || closed || tab == selected || !CaptureIdentity()) return;
            tab = selected;
            await RefreshTab();
        }

        // Every editing area, the tab buttons and the commands follow busy. Save also shows its
        // working indicator.
        void PaintViewButtons()
        {
            bool enabled = !busy, editing = !busy;
            identity.IsEnabled = enabled;
            fields.IsEnabled = enabled;
            keyboard.IsEnabled = editing;
            save.IsEnabled = editing;
            cancel.IsEnabled = topClose.IsEnabled = !busy;
            foreach (var item in tabButtons.Values) item.IsEnabled = enabled;
            Ui.SetWorking(save, busy);
        }

        // Captures, validates with CatalogItemRules.ValidateChange against the original item,
        // saves with a 30-second timeout, then closes with the result. On any failure the card
        // stays open with the draft intact and the message in the footer.
        async Task SaveAsync()
        {
            if (busy || closed || !CaptureIdentity()) return;
            busy = true; PaintViewButtons();
            feedback.Text = "Validating and saving item…";
            try
            {
                var item = CatalogItemRules.ValidateChange(draft, before, false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var result = await _cart.SaveCatalogItemAsync(before, item, timeout.Token);
                // Although busy is still true here, a non-null result passes CloseAsync's check,
                // which refuses only null results while busy.
                CloseAsync(result);
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
            finally { busy = false; if (!closed) PaintViewButtons(); }
        }

        void CloseAsync(CatalogItemSave? result = null)
        {
            // Cancel and the × button pass null and are refused while a save runs. A second call
            // after closing does nothing.
            if (closed || (busy && result == null)) return;
            // closed is set before close() so the card's callback and pending continuations see
            // the editor as finished.
            closed = true;
            close();
            answer.TrySetResult(result);
        }

        // Relation records need a stored item id, so a new item shows only a note. Otherwise the
        // relations are read once and one list is shown with Add, Edit, Remove and Save actions.
        async Task ShowCatalogRelations(CatalogItemRelationKind kind)
        {
            if (before == null) { fields.Children.Add(Group(CatalogItemRelationRules.Title(kind), "Save the new item before adding linked records.", [], 3)); return; }
            if (relations == null)
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    relations = await _cart.ReadCatalogItemRelationsAsync(before.Id, timeout.Token);
                }
            }
            // Chooses the list shown for this tab. Modifiers is the default arm.
            IEnumerable<object> rows = kind switch
            { CatalogItemRelationKind.Promotions => relations.Promotions.Cast<object>(), CatalogItemRelationKind.Vendors => relations.Vendors.Cast<object>(), _ => relations.Modifiers.Cast<object>() };
            var panel = Ui.Grid("Auto,*,50,54", "*", 0, 8);
            panel.Children.Add(Ui.Text(CatalogItemRelationRules.Title(kind), 20, true, "Ink"));
            // Columns are generated from the public properties of the row type.
            var table = new DataGrid { ItemsSource = rows.ToArray(), SelectionMode = DataGridSelectionMode.Single, AutoGenerateColumns = true, FontSize = 15, RowHeight = 48 };
            Ui.Put(panel, table, 1, 0, 1, 1);
            var pager = Ui.Grid("50", "110,*,110", 8, -1);
            Ui.Put(pager, Ui.Button("Previous", () => { }, "slate", null, 15), 0, 0, 1, 1);
            // Shows "n record(s)", or "No records" when the list is empty.
            var count = Ui.Text(rows.Any() ? rows.Count() + " record(s)" : "No records", 14, false, "Muted");
            count.TextAlignment = TextAlignment.Center;
            Ui.Put(pager, count, 0, 1, 1, 1);
            Ui.Put(pager, Ui.Button("Next", () => { }, "slate", null, 15), 0, 2, 1, 1);
            Ui.Put(panel, pager, 2, 0, 1, 1);
            var actions = Ui.Grid("54", "*,*,*,*", 8, -1);
            var add = Ui.Button("Add", () => EditCatalogRelation(kind, null), "blue", null, 16);
            var edit = Ui.Button("Edit selected", () => EditCatalogRelation(kind, table.SelectedItem), "slate", null, 16);
            // Removal changes only the in-memory relations and redraws the tab. Nothing is stored
            // until the Save button for this tab.
            var remove = Ui.Button("Remove", () => { if (table.SelectedItem is { } row) { relations = RemoveRelation(relations, kind, row); _ = RefreshTab(); } }, "red", null, 16);
            // Saves only this tab's list, as SaveCatalogRelations below shows.
            var save = Ui.Button($"Save {CatalogItemRelationRules.Title(kind)}", () => SaveCatalogRelations(kind), "blue", null, 15);
            CatalogButtonGlyph(add, "\uE710", "Add", 18);
            CatalogButtonGlyph(edit, "\uE70F", "Edit selected", 18);
            CatalogButtonGlyph(remove, "\uE74D", "Remove", 18);
            CatalogButtonGlyph(save, "\uE74E", "Save " + CatalogItemRelationRules.Title(kind), 18);
            Ui.Put(actions, add, 0, 0, 1, 1); Ui.Put(actions, edit, 0, 1, 1, 1); Ui.Put(actions, remove, 0, 2, 1, 1); Ui.Put(actions, save, 0, 3, 1, 1);
            Ui.Put(panel, actions, 3, 0, 1, 1);
            var card = Ui.Card(panel, 9);
            card.Padding = new(18);
            fields.Children.Add(card);
        }

        // Reads the stored relations again and replaces only this tab's list with the edited one.
        // It passes both versions to SaveCatalogRelationsAsync. Example: saving Vendors sends the
        // stored Promotions and Modifiers unchanged, alongside the locally edited Vendors.
        async Task SaveCatalogRelations(CatalogItemRelationKind kind)
        {
            if (before == null || relations == null || busy) return;
            busy = true; PaintViewButtons();
            feedback.Text = "Saving " + CatalogItemRelationRules.Title(kind) + "…";
            try
            {
                // One 30-second budget covers both the fresh read and the save.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var persisted = await _cart.ReadCatalogItemRelationsAsync(before.Id, timeout.Token);
                var normalized = kind switch
                {
                    CatalogItemRelationKind.Promotions => persisted with { Promotions = relations!.Promotions },
                    CatalogItemRelationKind.Vendors => persisted with { Vendors = relations!.Vendors },
                    _ => persisted with { Modifiers = relations!.Modifiers }
                };
                var result = await _cart.SaveCatalogRelationsAsync(before, kind, persisted, normalized, timeout.Token);
                // The local relations are kept after saving, so the other tabs still show their
                // own unsaved edits.
                feedback.Text = result.Completed ? "Tab saved successfully." : "Tab saved locally · Synchronization pending.";
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
            finally { busy = false; if (!closed) PaintViewButtons(); }
        }

        // Opens the row dialog for a new row (existing null) or the selected one. A null answer
        // means it was cancelled. The accepted row replaces the old one, is held in memory, and is
        // stored only when the tab is saved.
        async Task EditCatalogRelation(CatalogItemRelationKind kind, object? existing)
        {
            if (before == null || relations == null || busy) return;
            var accepted = await ShowCatalogRelationRow(kind, existing);
            if (accepted == null) return;
            relations = ReplaceRelation(relations, kind, existing, accepted);
            await RefreshTab();
        }

        // For a saved item, reads its alternate barcodes afresh every time this tab is drawn and
        // hosts the BuildBarcodePanel card. Draft barcode changes live only in that panel.
        async Task BuildBarcodeEditor()
        {
            if (before == null)
            {
                fields.Children.Add(Group("Alternate barcodes", "Save the new item before adding alternate barcodes.", [], 3));
                return;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // 15-second limit, also cancelled when the window lifetime ends.
            var raw = await _cart.ReadCatalogBarcodesAsync(before.Id, timeout.Token);
            var aliases = raw.ToList();
            var section = fields.Children;
            section.Add(await BuildBarcodePanel(before, aliases, feedback));
        }

        void Resize(object sender, SizeChangedEventArgs e)
        {
            body.Height = Math.Max(560, Math.Min(compact ? 680 : 860, ActualHeight - (compact ? 88 : 12)));
        }

        // For an existing item, loads the section markup and stored lookup names first, under 12
        // seconds, so prices and choice labels are right on the first draw. If that read fails,
        // only the message is shown and no tab is drawn.
        async Task DrawAsync()
        {
            try
            {
                if (before != null)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    var context = await _cart.ReadCatalogItemContextAsync(before, timeout.Token);
                    sectionMarkup = context.SectionMarkup;
                    foreach (var (key, value) in context.Names) selectedNames[key] = value;
                }
                await RefreshTab();
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
        }

        // Builds the keyboard on first use, flips its visibility and updates the caption. Focus
        // returns to the last text box so typing can continue.
        void ToggleKeyboard()
        {
            if (busy || closed) return;
            if (keyboardPanel.Children.Count == 0) BuildKeyboard();
            keyboardPanel.Visibility = keyboardPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            CatalogButtonGlyph(keyboard, "\uE765", keyboardPanel.Visibility == Visibility.Visible ? "Hide keyboard" : "Keyboard", 18);
            keyboardTarget?.Focus();
        }

        // Four rows of character keys and an action row. Keys are not focusable, so a click leaves
        // keyboard focus and the caret in the target box.
        void BuildKeyboard()
        {
            string[] rows = ["1234567890", "QWERTYUIOP", "ASDFGHJKLÑ", "ZXCVBNM-.'/"];
            for (int i = 0; i < 4; i++)
            {
                // One star column per character. For example, "1234567890" makes 10 equal columns.
                PosGrid row = Ui.Grid("*", string.Join(',', rows[i].Select(_ => "*")), 4, -1);
                for (int l = 0; l < rows[i].Length; l++)
                {
                    // Copied so each key's lambda types its own character.
                    string value = rows[i][l].ToString();
                    Button key = Ui.Button(value, () => Type(value), "slate", null, 16);
                    key.Focusable = false;
                    key.Margin = new(1);
                    Ui.Put(row, key, 0, l);
                }
                Ui.Put(keyboardPanel, row, i, 0);
            }
            // Column shares 2:3:2:2 make Space the widest action.
            PosGrid actions = Ui.Grid("*", "2*,3*,2*,2*", 5, -1);
            Button clear = Ui.Button("Clear", ClearTarget, "red", null, 14);
            Button space = Ui.Button("Space", Space, "slate", null, 14);
            Button delete = Ui.Button("Delete", Backspace, "purple", null, 14);
            // Hide calls ToggleKeyboard, which collapses the visible panel.
            Button hide = Ui.Button("Hide", ToggleKeyboard, "blue", null, 14);
            CatalogButtonGlyph(clear, "\uE738", "Clear", 17);
            CatalogButtonGlyph(delete, "\uE74D", "Delete", 17);
            Ui.Put(actions, clear, 0, 0);
            Ui.Put(actions, space, 0, 1);
            Ui.Put(actions, delete, 0, 2);
            Ui.Put(actions, hide, 0, 3);
            Ui.Put(keyboardPanel, actions, 4, 0);
        }

        void ClearTarget()
        {
            // Does nothing until an editable box has had focus.
            if (keyboardTarget is null) return;
            TextBox box = keyboardTarget;
            box.Clear();
            box.Focus();
        }

        void Space() => Type(" ");

        void Backspace() => Type(null);

        // Replaces the selection with value at the caret. null means backspace. Example: "ABC"
        // with caret 3 and no selection, backspace gives start 2 and length 1, so "AB" with caret
        // 2. Typing "D" over "BC" selected in "ABC" gives "AD" with caret 2.
        void Type(string? value)
        {
            if (keyboardTarget is not { IsReadOnly: false } box) return;
            int start = box.SelectionStart;
            int length = box.SelectionLength;
            // Backspace at position 0 with no selection removes and inserts nothing, leaving the
            // text unchanged.
            if (value is null && length == 0 && start > 0)
            {
                start--;
                length = 1;
            }
            string text = box.Text.Remove(start, length).Insert(start, value ?? "");
            // An edit that would exceed MaxLength is dropped entirely rather than truncated.
            if (box.MaxLength > 0 && text.Length > box.MaxLength) return;
            box.Text = text;
            box.Select(start + (value?.Length ?? 0), 0);
            box.Focus();
        }

        // Builds a captioned editor for one catalogue field and registers it in controls for
        // CaptureIdentity. It is a checkbox for 0/1 flags, a ComboBox that stores an index for
        // UNIT, MEASURE and SERIAL, and otherwise a TextBox.
        FrameworkElement Field(string name, string? caption = null)
        {
            CatalogItemField definition = CatalogItemRules.Fields.Single(x => x.Name == name);
            var panel = new StackPanel { Margin = new(6) };
            panel.Children.Add(Ui.Text(caption ?? FieldTitle(definition), 12, false, "Accent"));
            Control editor;
            // Read-only definitions are locked, and so is the primary barcode of an existing item,
            // which therefore cannot change after creation.
            bool locked = definition.ReadOnly || before is not null && name == "BARCODE";
            // The pattern applies to the field's text. A decimal field with maximum 1 becomes a
            // checkbox only when its current text is exactly "0" or "1". Text such as "1.00" would
            // get a TextBox.
            bool flag = definition.Maximum == 1 && definition.Kind == CatalogFieldKind.Decimal && draft.Text(name) is "0" or "1";
            if (flag)
            {
                var check = new CheckBox
                {
                    IsChecked = draft.Text(name) == "1",
                    Content = caption ?? FieldTitle(definition),
                    MinHeight = 48,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                editor = check;
                // The checkbox carries its own caption, so the separate label is removed.
                panel.Children.Clear();
                Border card = Ui.Card(check, 7);
                card.Padding = new(10, 0, 10, 0);
                panel.Children.Add(card);
            }
            else if (name is "UNIT" or "MEASURE" or "SERIAL")
            {
                string[] options = name switch
                {
                    "UNIT" => ["None", "Ounce", "Pound", "Fluid ounce", "Pint", "Quart", "Gallon", "Milliliter", "Liter", "Count"],
                    "SERIAL" => ["None", "Weight price", "Count price", "Pieces price"],
                    _ => ["None", "Each", "Case pack", "Kit", "Pound", "Ounce", "Bottle", "Count", "Boxes"]
                };
                var combo = new ComboBox
                {
                    ItemsSource = options,
                    SelectedIndex = int.TryParse(draft.Text(name), out int index) && index >= 0 && index < options.Length ? index : 0,
                    FontSize = 16
                };
                PaintEditor(combo);
                editor = combo;
                panel.Children.Add(combo);
            }
            else
            {
                var box = new TextBox
                {
                    Text = draft.Text(name),
                    IsReadOnly = locked,
                    FontSize = 16,
                    MinHeight = 48,
                    Padding = new(11, 6, 11, 6),
                    MaxLength = definition.Kind == CatalogFieldKind.Text ? definition.Length : 20
                };
                PaintEditor(box);
                Ui.SetCornerRadius(box, new CornerRadius(5));
                box.GotFocus += (_, _) =>
                {
                    // Only editable boxes become the on-screen keyboard's target.
                    if (!box.IsReadOnly) keyboardTarget = box;
                };
                editor = box;
                panel.Children.Add(box);
            }
            // Locked editors are disabled as well.
            editor.IsEnabled = !locked;
            controls[name] = editor;
            // The automation name uses the same caption as the visible label.
            AutomationProperties.SetName(editor, caption ?? FieldTitle(definition));
            return panel;
        }

        // Loads the lookup options for one field and selects the draft's id. For SECTION the list
        // is filtered by the draft's department when DPTO parses as a positive id. A department
        // changed on screen therefore affects sections only after a capture and redraw.
        async Task<FrameworkElement> Choice(string name, string caption)
        {
            int? department = name == "SECTION" && int.TryParse(draft.Text("DPTO"), out int id) && id > 0 ? id : null;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            IReadOnlyList<CatalogItemChoice> choices = await _cart.ReadCatalogChoicesAsync(name, "", department, timeout.Token);
            var panel = new StackPanel { Margin = new(6), Children = { Ui.Text(caption, 12, false, "Accent") } };
            var combo = new ComboBox { ItemsSource = choices, SelectedValuePath = "Id", FontSize = 16, MinHeight = 48 };
            PaintEditor(combo);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Each option is shown by its Name, trimmed with an ellipsis.
            combo.ItemTemplate = new DataTemplate { VisualTree = text };
            // If the stored id is not among the options, a placeholder option is prepended. It
            // uses the context name or "Existing value #42" for id 42, so the id stays selected
            // and a capture writes it back unchanged.
            int? selected = CatalogItemReferenceRules.LookupId(draft, name);
            combo.SelectedValue = selected;
            if (combo.SelectedIndex < 0 && selected.HasValue)
            {
                combo.ItemsSource = choices.Prepend(new CatalogItemChoice(selected.Value, selectedNames.GetValueOrDefault(name, "Existing value #" + selected), null, 0)).ToArray();
                combo.SelectedValue = selected;
            }
            controls[name] = combo;
            panel.Children.Add(combo);
            return panel;
        }

        // Rebuilds the identity row and the current tab's editors from the draft. painting is true
        // throughout, so no capture happens mid-build. finally always clears painting and repaints
        // the buttons.
        async Task RefreshTab()
        {
            if (closed) return;
            painting = true;
            // Clearing controls means only the identity fields and this tab's fields take part in
            // the next capture.
            fields.Children.Clear(); controls.Clear(); identity.Children.Clear();
            Ui.Put(identity, Field("BARCODE", "UPC / Barcode *"), 0, 0);
            Ui.Put(identity, Field("DESCRIP", "Description *"), 0, 1);
            foreach (var item in tabButtons)
            {
                bool active = item.Key == tab;
                item.Value.SetResourceReference(Control.BackgroundProperty, active ? "Key" : "Panel");
                item.Value.SetResourceReference(Control.BorderBrushProperty, active ? "Accent" : "Edge");
            }
            try
            {
                if (tab == "Information")
                {
                    var classification = new List<FrameworkElement>();
                    // The choice lists are loaded one after another in this order. Any failure
                    // stops the tab and shows its message.
                    foreach ((string name, string caption) in new (string, string)[] { ("DPTO", "Department *"), ("CATEGORY", "Category"), ("VENDOR", "Vendor"), ("SECTION", "Section *"), ("FAMILY", "Group"), ("MIX", "Mix & Match"), ("ADDPLUSTAX", "Tare weight") })
                        classification.Add(await Choice(name, caption));
                    classification.Add(Field("REFERENCE", "Reference")); classification.Add(Field("LOCATION", "Location"));
                    fields.Children.Add(Group("Classification", "Department and section are required.", classification, 3));
                    fields.Children.Add(Group("Cost and units", "", [Field("MARKUPDEF", null), Field("CASEQTY", null), Field("CASECOST", null), Field("COST", null), Field("VOLUMEN", null), Field("UNIT", null), Field("UNITSYMBOL", null), Field("UNITPRICE", null), Field("MEASURE", null)], 3));
                    var behavior = new List<FrameworkElement>();
                    foreach (string name in new[] { "FOODSTAMP", "WIC", "DELI", "KIT", "QTY_ASK", "PRICE_ASK", "CONTROLLED", "TAX1", "TAX2", "TAX3", "TAX4", "TAX5", "SERIAL" }) behavior.Add(Field(name, null));
                    fields.Children.Add(Group("POS and tax behavior", "", behavior, 3));
                    var prices = new List<FrameworkElement>();
                    // Three fields per price level, 1 to 5, so each level fills one row of the
                    // three-column group.
                    for (int i = 1; i <= 5; i++) { prices.Add(Field($"UNITNAME{i}", $"Price {i} · Unit name")); prices.Add(Field($"UNITSALE{i}", $"Price {i} · Qty sale")); prices.Add(Field($"PRICE{i}", $"Price {i} · Price sale")); }
                    fields.Children.Add(Group("Prices", "", prices, 3));
                }
                else if (tab == "Status")
                {
                    fields.Children.Add(Group("Status", "", [Field("POINT_BONUS", null), Field("XSORT", null), Field("DATECREATED", null), Field("DATEUP", null), Field("USERS", null), Field("MAXONHAND", null), Field("MINONHAND", null), Field("ORDER_POINT", null), Field("NOTDISCOUNT", null)], 3));
                    fields.Children.Add(Group("Image and references", "", [Field("IMAGE_PATH", null), Field("NUMSTOCK1", null), Field("NUMSTOCK2", null), Field("NUMSTOCK3", null)], 3));
                }
                else if (tab == "Aux. codes") await BuildBarcodeEditor();
                else await ShowCatalogRelations(tab == "Promotions" ? CatalogItemRelationKind.Promotions : tab == "Vendor info" ? CatalogItemRelationKind.Vendors : CatalogItemRelationKind.Modifiers);
                // Reset only after the tab has drawn without error.
                feedback.Text = "Review the item details before saving.";
            }
            catch (Exception ex) { feedback.Text = UserFacingMessages.Text(ex.Message); }
            finally { painting = false; PaintViewButtons(); }
        }

        // Wraps the editors in a card: a title, an optional hint, and a grid with the given number
        // of equal-width columns.
        FrameworkElement Group(string title, string hint, IEnumerable<FrameworkElement> items, int columns)
        {
            var content = new StackPanel();
            content.Children.Add(Ui.Text(title, compact ? 17 : 19, true, "Ink"));
            if (hint.Length > 0) content.Children.Add(Ui.Text(hint, compact ? 12 : 13, false, "Muted"));
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = columns, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var item in items) grid.Children.Add(item);
            content.Children.Add(grid);
            var card = Ui.Card(content, 9);
            card.Padding = new Thickness(compact ? 10 : 14);
            card.Margin = new Thickness(0, 0, 0, compact ? 8 : 12);
            return card;
        }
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
    /// Replaces the button's content with a glyph and its caption. The caption copies the button's
    /// current FontSize, so this call must come after the size is set. Calling it again replaces
    /// the content, which is how ToggleKeyboard changes its caption.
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
        // The card is built synchronously, so the source is completed before it is returned.
        var completion = new TaskCompletionSource<FrameworkElement>();
        // A snapshot of the stored barcodes. It is compared by Fingerprint to detect changes, sent
        // as the before-state, and replaced after each successful save.
        CatalogBarcode[] saved = aliases.ToArray();
        var busy = false;
        // Four rows: title, entry line, list (the star row) and commands.
        var panel = Ui.Grid("Auto,56,*,54", "*", 0, 10);
        panel.Children.Add(Ui.Text("Alternate barcodes", 20, true, "Ink"));
        var entry = Ui.Grid("56", "*,210,110", 8, -1);
        var code = new TextBox { FontSize = 20, Padding = new Thickness(12, 6, 12, 6) };
        PaintEditor(code);
        // Index 0 is "None" and 1 to 5 are the price levels. The index is stored in
        // CatalogBarcode.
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
        Refresh();
        var card = Ui.Card(panel, 9);
        card.Padding = new Thickness(18);
        completion.SetResult(card);
        return completion.Task;

        // A fresh array each time, so the grid shows the list's current contents.
        void Refresh() => list.ItemsSource = aliases.ToArray();

        // Prepares the typed code through _cart and rejects a code already listed. It validates
        // the proposed list against the item and the saved list, then replaces the draft with the
        // normalized list. Any error shows its message, and focus always returns to the code box.
        void Add()
        {
            try
            {
                var value = _cart.PrepareCatalogBarcode(code.Text ?? "");
                // The check compares only the prepared code, so re-adding a code at a different
                // price level is refused.
                if (aliases.Any(x => x.Code == value))
                {
                    feedback.Text = "This barcode is already listed. Delete its old entry before changing the price level.";
                    return;
                }
                var next = aliases.Append(new CatalogBarcode(value, presentation.SelectedIndex)).ToArray();
                CatalogBarcodeRules.Validate(item, new CatalogBarcodeEdit(saved, next));
                aliases.Clear();
                // The draft list changes only after Validate accepts it.
                aliases.AddRange(CatalogBarcodeRules.Normalize(next));
                code.Text = "";
                Refresh();
                feedback.Text = "Barcode added to the draft · Save to confirm.";
            }
            catch (Exception error) { feedback.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
            finally { code.Focus(); }
        }

        void Remove()
        {
            if (list.SelectedItem is not CatalogBarcode row) return;
            // Removal changes only the draft. The stored barcodes change on Save.
            aliases.Remove(row);
            Refresh();
            feedback.Text = "Barcode removed from the draft · Save to confirm.";
        }

        // Skips saving when the draft's fingerprint matches the saved snapshot. Otherwise it sends
        // the snapshot and the draft with a 30-second timeout; busy blocks a second click while
        // that runs.
        async Task SaveAsync()
        {
            if (busy) return;
            if (CatalogBarcodeRules.Fingerprint(aliases) == CatalogBarcodeRules.Fingerprint(saved))
            {
                feedback.Text = "No barcode changes to save.";
                return;
            }
            busy = true;
            feedback.Text = "Saving alternate barcodes…";
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var result = await _cart.SaveCatalogBarcodesAsync(item, saved, aliases.ToArray(), timeout.Token);
                // On success the snapshot becomes the normalized draft, so pressing Save again
                // reports no changes. A failure keeps the old snapshot, so a retry sends the same
                // change.
                saved = CatalogBarcodeRules.Normalize(aliases.ToArray()).ToArray();
                feedback.Text = result.Completed ? "Barcodes saved successfully." : "Barcodes saved locally · Synchronization pending.";
            }
            catch (Exception error) { feedback.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
            finally { busy = false; }
        }
    }

    /// <summary>
    /// Returns a copy of the relations with the row removed from the list for its kind. Every
    /// element that Equals the row is dropped, so two equal rows are removed together.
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
    /// Drops the old row and appends the new one at the end of the list for its kind. For an added
    /// row, before is null, and Equals with null is false for every stored element, so nothing is
    /// dropped. The cast requires row to match the list's element type.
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
