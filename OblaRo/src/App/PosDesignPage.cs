/*
 * Builds a scaled, full-screen sale-screen mockup in code and rebuilds the whole scene on any
 * qualifying resize or after a new appearance is chosen. Render puts the header, cart, totals,
 * category grid, keypad and tender buttons into one grid scaled by factor. It keeps the input,
 * hint and total labels in fields so handlers can update them without another rebuild. Cart lines
 * live in an in-memory list: each edit, removal or bulk change calls RebuildRows to recreate the
 * swipe rows and then UpdateTotals to recompute subtotal, tax and balance. The editing flag stops
 * removals and edits from overlapping while a prompt is open.
 */
using Microsoft.Maui.Controls.Shapes;

namespace OblaRo.App;

public sealed class PosDesignPage : ModalHostPage
{
    /// <summary>
    /// Size at the last render, compared against new sizes so that small resize jitter does not
    /// rebuild the whole scene.
    /// </summary>
    private double lastWidth, lastHeight;
    public PosDesignPage()
    {
        BackgroundColor = PosTheme.C("#030F1C");
        // Skips zero-size layouts and re-renders only when width or height moved by 8 or more; for
        // example, going from 1640 to 1645 wide at the same height is ignored. The constructor
        // never calls Render, so the first draw waits for the first size that qualifies.
        SizeChanged += (_, _) => { if (Width >= 1 && Height >= 1 && (Math.Abs(lastWidth - Width) >= 8 || Math.Abs(lastHeight - Height) >= 8)) { lastWidth = Width; lastHeight = Height; Render(); } };
    }

    /// <summary>
    /// Scale for fonts, gaps and padding; Render sets it from the window size before it builds any
    /// view.
    /// </summary>
    private double factor = 1;
    /// <summary>
    /// Sale lines shown in the cart. Ids must be unique because they key swipeRows and the
    /// selection.
    /// </summary>
    private readonly List<DesignCartLine> lines = DesignCartLine.Examples();
    /// <summary>
    /// Line id to its swipe row; every RebuildRows clears it and fills it again.
    /// </summary>
    private readonly Dictionary<int, CartSwipeRow> swipeRows = new();
    /// <summary>
    /// Captured during Render so handlers and UpdateTotals can write to them; null until the first
    /// render.
    /// </summary>
    private Label? input, hint, subtotalLabel, taxLabel, balanceLabel;
    private VerticalStackLayout? cartTable;
    private ScrollView? cartScroll;
    /// <summary>
    /// Holds the line id rather than an index, so the selection survives row rebuilds; null when
    /// nothing is selected.
    /// </summary>
    private int? selectedLine;
    /// <summary>
    /// Keypad text. The digit handler stops appending at 18 characters.
    /// </summary>
    private string buffer = "";
    /// <summary>
    /// True while a price or quantity prompt is open.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Read from preferences with defaults; ShowOptions replaces both after the appearance dialog
    /// is saved.
    /// </summary>
    private PosAppearance appearance = PosAppearance.ById(Preferences.Default.Get("design-style", "midnight"));
    private bool softButtons = Preferences.Default.Get("design-soft-buttons", true);

    /// <summary>
    /// Font is scaled but never below 10; for example, 12 at factor .72 gives 8.64, which is raised
    /// to 10.
    /// </summary>
    private Label L(string value, double font = 14, string? color = null, bool bold = false) => PosTheme.Text(value, Math.Max(10, font * factor), color ?? appearance.Text, bold);
    /// <summary>
    /// Every row and column is a star weight, so arrays such as [100, 730, 60] are ratios, not
    /// pixels.
    /// </summary>
    private Grid G(double[] columns, double[] rows, double gap = 7) => new()
    {
        ColumnSpacing = gap * factor,
        RowSpacing = gap * factor,
        ColumnDefinitions = new ColumnDefinitionCollection(columns.Select(x => new ColumnDefinition(new GridLength(x, GridUnitType.Star)) as ColumnDefinition).ToArray()),
        RowDefinitions = new RowDefinitionCollection(rows.Select(x => new RowDefinition(new GridLength(x, GridUnitType.Star)) as RowDefinition).ToArray())
    };
    /// <summary>
    /// With no action given, the button writes its caption into the hint, so buttons without
    /// behaviour still give feedback.
    /// </summary>
    private GlossyButton B(string caption, string tone = "slate", string? icon = null, double size = 14, Action? action = null, bool horizontal = false) => new PosButton(caption, tone, icon, Math.Max(10, size * factor),
        action ?? (() => { if (hint != null) hint.Text = caption + " · Design preview"; }), horizontal, appearance, softButtons, null, true);
    private Border Surface(View view, double padding = 0) => new()
    {
        Content = view,
        Padding = padding * factor,
        Stroke = PosTheme.C(appearance.Border),
        StrokeThickness = 1,
        Background = PosTheme.Gradient(appearance.PanelTop, appearance.PanelBottom),
        StrokeShape = new RoundRectangle { CornerRadius = 9 }
    };

    /// <summary>
    /// Rebuilds the entire visual tree and reassigns the label fields and cartScroll, so references
    /// from the previous render are dropped.
    /// </summary>
    private void Render()
    {
        // Read before Cart() replaces cartScroll with a new ScrollView.
        var previousScroll = cartScroll?.ScrollY ?? 0;
        BackgroundColor = PosTheme.C(appearance.Background);
        // Fits a 1640 by 920 reference layout using the smaller ratio, clamped to .72 to 1.5; for
        // example, 1280 by 800 gives min(.780, .870) = .780, and 3000 by 2000 gives 1.83, clamped
        // to 1.5.
        factor = Math.Clamp(Math.Min(Width / 1640.0, Height / 920.0), .72, 1.5);
        var scene = G([1], [100, 730, 60], 10); scene.Padding = new Thickness(10 * factor, 6 * factor);
        var header = G([245, 390, 285, 575], [1], 9);
        var brand = new Grid();
        brand.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(60 * factor)));
        brand.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        brand.ColumnSpacing = 8 * factor;
        brand.VerticalOptions = LayoutOptions.Center;
        brand.Add(new GraphicsView { Drawable = new Mark(), WidthRequest = 60 * factor, HeightRequest = 64 * factor });
        var title = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        var logo = L("", 25, null, true);
        logo.FormattedText = new FormattedString
        {
            Spans =
            {
                new Span { Text = "Galaxy", TextColor = Colors.White },
                new Span { Text = "POS", TextColor = PosTheme.C("#00B8FF") }
            }
        };
        title.Add(logo);
        title.Add(L("Simple. Reliable. Everyday.", 10, "#FFFFFF"));
        brand.Add(title, 1, 0);
        header.Add(brand);
        var info = G([1, .7, 1.25], [1], 10);
        foreach (var (column, caption, value) in new[] { (0, "# Invoice", "00001234"), (1, "# Station", "01"), (2, "Cashier", "JORDAN (002)") })
        {
            var cell = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
            cell.Add(L(caption, 15, "#56D4FF", true));
            cell.Add(L(value, 14, "#FFFFFF"));
            info.Add(cell, column, 0);
        }
        header.Add(info, 1, 0);
        var status = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
        var sale = L("** SALE **", 26, "#00E770", true); sale.HorizontalTextAlignment = TextAlignment.Center; status.Add(sale);
        var weight = L("0.00 lb", 27, "#FFFFFF", true); weight.HorizontalTextAlignment = TextAlignment.Center; status.Add(weight);
        var scale = L("Weight Scale: 30 LBS @ 0.001 LBS", 11, "#FFFFFF"); scale.HorizontalTextAlignment = TextAlignment.Center; status.Add(scale);
        header.Add(status, 2, 0);

        var actions = G([1, 1, 1, 1, 1, 1], [1], 6);
        // The task is discarded; the action sheet runs asynchronously.
        actions.Add(B("Options", "slate", "tool", 11, () => _ = ShowOptions()));
        actions.Add(B("Z-OUT Report", "red", "receipt", 11), 1, 0);
        actions.Add(B("Open Drawer", "gold", "drawer", 11), 2, 0);
        actions.Add(B("Ticket", "purple", "receipt", 11), 3, 0);
        actions.Add(B("Scan Price", "red", "barcode", 11), 4, 0);
        // Closes the hosting window; nothing happens when the page is not attached to one.
        actions.Add(B("Salir", "gold", "power", 12, () =>
        {
            var window = Window;
            if (window != null) Microsoft.Maui.Controls.Application.Current?.CloseWindow(window);
        }), 5, 0);
        header.Add(actions, 3, 0);
        header.Background = PosTheme.Gradient(appearance.HeaderTop, appearance.HeaderBottom);
        scene.Add(header);

        // Column 0 is sized to the action rail, and the cart and catalog share the rest as .455 to
        // .545; row 1 is sized to the totals panel.
        var body = G([1, .455, .545], [520, 190], 10);
        body.RowDefinitions[1].Height = GridLength.Auto;
        body.ColumnDefinitions[0].Width = GridLength.Auto;
        body.ColumnSpacing = 12 * factor;
        body.Add(Cart(), 1, 0);
        // Void and Qty act on the selected line and otherwise show a hint; the arrows step the
        // selection.
        var rail = PosSaleActionRail.Create(factor, [
            B("Void", "slate", "void", 12, () => { if (selectedLine is { } id) RemoveLine(id); else SelectHint(); }),
            B("Search", "blue", "search", 12),
            B("Qty", "purple", "edit", 12, () => { if (selectedLine is { } id) _ = EditLine(id, false); else SelectHint(); }),
            B("Refund Cash", "green", "money", 12),
            B("Repeat Items", "green", "refresh", 12),
            B("▲", "gold", null, 22, () => MoveSelection(-1)),
            B("▼", "gold", null, 22, () => MoveSelection(1))
        ]);
        body.Add(rail);

        var totals = G([1], [105, 75], 8);
        var summaries = G([1, 1], [1], 18);
        // These starting values are placeholders. Summary captures the SubTotal and Tax labels,
        // and UpdateTotals overwrites them at the end of Render; EBT and WIC stay as shown.
        summaries.Add(Summary([("EBT", "0.00"), ("WIC", "0.00")]));
        summaries.Add(Summary([("SubTotal", "28.21"), ("Tax", "1.87"), ("Discount", "0.00")]), 1, 0);
        totals.Add(summaries);
        var balance = G([1, 1], [1], 7);
        var balanceCaption = L("Balance", 36, null, true);
        balanceCaption.VerticalOptions = LayoutOptions.Center;
        // Captured below and replaced by UpdateTotals.
        var balanceValue = L("30.08", 42, null, true);
        balanceValue.HorizontalTextAlignment = TextAlignment.End;
        balanceValue.VerticalOptions = LayoutOptions.Center;
        balanceLabel = balanceValue;
        balance.Add(balanceCaption);
        balance.Add(balanceValue, 1, 0);
        totals.Add(Surface(balance, 9), 0, 1);
        body.Add(Surface(totals, 10), 1, 1);

        var catalog = G([1], [325, 385], 10);
        catalog.Add(Categories());
        var entry = G([.42, .58], [1], 10);
        // Five rows: Del and the display on top, then four rows of three keys.
        var pad = G([1, 1, 1], [65, 70, 70, 70, 85], 7);
        // Drops the last character; an empty buffer stays empty.
        pad.Add(B("Del", "red", null, 23, () => { buffer = buffer.Length <= 0 ? "" : buffer[..^1]; if (input != null) input.Text = buffer; }));
        // Built from the current buffer, so typed digits survive a re-render.
        input = L(buffer, 26); input.VerticalTextAlignment = TextAlignment.Center;
        var display = Surface(input, 5); pad.Add(display, 1, 0); Grid.SetColumnSpan(display, 2);
        var letters = new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "Enter" };
        // Keys go to column i % 3 and row 1 + i / 3; for example, "00" (i = 9) lands in column 0,
        // row 4, and Enter (i = 11) in column 2, row 4.
        for (int i = 0; i < letters.Length; i++)
        {
            // Copied into a local so each lambda captures its own caption.
            var caption = letters[i];
            pad.Add(B(caption, caption == "Enter" ? "blue" : "slate", null, caption == "Enter" ? 21 : 30, () =>
            {
                // Enter echoes the buffer to the hint and clears it; the other keys append only
                // while the buffer is under 18 characters.
                if (caption == "Enter") { if (hint != null) hint.Text = "Entrada de ejemplo: " + buffer; buffer = ""; }
                else if (buffer.Length < 18) buffer += caption;
                if (input != null) input.Text = buffer;
            }), i % 3, 1 + i / 3);
        }
        entry.Add(pad);

        var payments = G([1], [77, 130, 77, 85], 7);
        var quick = G([1, 1, 1, 1, 1], [1], 6);
        foreach (var (column, caption) in new[] { (0, "$1"), (1, "$5"), (2, "$10"), (3, "$20"), (4, "Exact") })
            quick.Add(B(caption, column == 4 ? "slate" : "green", null, 22), column, 0);
        payments.Add(quick);
        var tenders = G([1, 1, 1], [1], 7);
        tenders.Add(B("Cash", "green", "cash", 21));
        tenders.Add(B("Credit & Debit", "red", "card", 15), 1, 0);
        var cards = G([1], [1, 1], 7);
        cards.Add(B("Wic", "yellow", "card", 16, horizontal: true));
        cards.Add(B("Debit Swipe", "red", "card", 12, horizontal: true), 0, 1);
        tenders.Add(cards, 2, 0);
        payments.Add(tenders, 0, 1);
        var benefits = G([1, 1, 1], [1], 7);
        benefits.Add(B("Check", "yellow", "check", 16, horizontal: true));
        benefits.Add(B("EBT Food", "blue", "card", 14, horizontal: true), 1, 0);
        benefits.Add(B("EBT Cash", "blue", "card", 14, horizontal: true), 2, 0);
        payments.Add(benefits, 0, 2);
        var others = G([1, 1, 1], [1], 7);
        others.Add(B("Point Reward", "silver", "gift", 12, horizontal: true));
        others.Add(B("On Account", "purple", "account_payment", 14, horizontal: true), 1, 0);
        others.Add(B("ORDER", "slate", "receipt", 15, horizontal: true), 2, 0);
        payments.Add(others, 0, 3);
        entry.Add(payments, 1, 0);
        catalog.Add(entry, 0, 1);
        // The catalog spans both body rows, beside the cart and the totals.
        body.Add(catalog, 2, 0); Grid.SetRowSpan(catalog, 2);
        scene.Add(body, 0, 1);

        var footer = G([1, 1.6, 1], [1], 12);
        var store = L("Galaxy Grocery     •     New York, NY", 14, "#FFFFFF");
        store.VerticalOptions = LayoutOptions.Center;
        footer.Add(store);
        // Reset on every render to show the active appearance name.
        hint = L("MAQUETA · " + appearance.Name + " · SIN COBROS", 12, "#99DCFF");
        hint.VerticalOptions = LayoutOptions.Center;
        hint.HorizontalTextAlignment = TextAlignment.Center;
        footer.Add(hint, 1, 0);
        var style = L("Options → Cambiar estilo", 13, "#FFFFFF");
        style.VerticalOptions = LayoutOptions.Center;
        style.HorizontalTextAlignment = TextAlignment.End;
        footer.Add(style, 2, 0);
        footer.Background = PosTheme.Gradient(appearance.HeaderTop, appearance.HeaderBottom);
        scene.Add(footer, 0, 2);

        // UpdateTotals must run after the scene is built, because it writes to labels created
        // above.
        SetScene(scene);
        UpdateTotals();
        // Restores the cart scroll position through the dispatcher, after the new ScrollView
        // exists; skipped when the cart was at the top.
        if (previousScroll > 0) Dispatcher.Dispatch(async () => { if (cartScroll != null) await cartScroll.ScrollToAsync(0, previousScroll, false); });
    }
    /// <summary>
    /// One grid row per pair. The SubTotal and Tax value labels are found by caption text, so
    /// renaming those captions stops UpdateTotals from reaching them.
    /// </summary>
    private View Summary((string, string)[] rows)
    {
        var g = G([1, 1], rows.Select(_ => 1d).ToArray(), 3);
        for (int i = 0; i < rows.Length; i++)
        {
            g.Add(L(rows[i].Item1, 16, null, true), 0, i);
            var value = L(rows[i].Item2, 16);
            value.HorizontalTextAlignment = TextAlignment.End;
            g.Add(value, 1, i);
            if (rows[i].Item1 == "SubTotal") subtotalLabel = value;
            if (rows[i].Item1 == "Tax") taxLabel = value;
        }
        return g;
    }
    private View Cart()
    {
        var page = G([1], [1, 9], 0);
        // Nine weights, one for each header name. RebuildRows uses the same array so that cells
        // line up under the headers.
        var widths = new double[] { 38, 199, 122, 28, 56, 60, 65, 75, 30 };
        var header = G(widths, [1], 0);
        header.Background = PosTheme.Gradient(appearance.ColumnTop, appearance.ColumnBottom);
        header.Padding = new Thickness(0, 0, 24, 0);
        var names = new[] { "#", "ITEM NAME", "UPC", "F", "W", "QTY", "PRICE", "TOTAL", "T" };
        for (int i = 0; i < names.Length; i++)
        {
            var label = L(names[i], 12, appearance.ColumnText, true);
            label.Margin = 5 * factor;
            label.VerticalOptions = LayoutOptions.Center;
            header.Add(label, i, 0);
        }
        page.Add(header);
        cartTable = new VerticalStackLayout { Spacing = 0 };
        // Needs cartTable assigned first; otherwise RebuildRows returns without adding rows.
        RebuildRows();
        cartScroll = new ScrollView { Content = cartTable, Orientation = ScrollOrientation.Vertical, BackgroundColor = Colors.Transparent, VerticalScrollBarVisibility = ScrollBarVisibility.Always, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        // Any scroll closes every open swipe row.
        cartScroll.Scrolled += (_, _) => { foreach (var swipe in swipeRows.Values) swipe.Close(); };
        // The watermark sits under the scroll view; ZIndex 1 keeps the rows on top.
        var surface = new Grid(); surface.Add(new CartWatermark(appearance)); cartScroll.ZIndex = 1; surface.Add(cartScroll); page.Add(surface, 0, 1);
        return Surface(page);
    }
    private void RebuildRows()
    {
        // Does nothing before Cart has built the table. Clearing swipeRows first lets the same ids
        // be added again without a duplicate-key exception.
        if (cartTable == null) return; swipeRows.Clear(); cartTable.Children.Clear();
        var widths = new double[] { 38, 199, 122, 28, 56, 60, 65, 75, 30 };
        for (int r = 0; r < lines.Count; r++)
        {
            // Cells receives the 1-based display position, not the id.
            var item = lines[r]; var values = item.Cells(r + 1);
            var row = G(widths, [1], 0);
            // At least 48 high, growing only above factor 1.2; for example, 1.5 gives 60.
            row.HeightRequest = Math.Max(48, 40 * factor);
            // Alternating stripe, also passed to the swipe row.
            var stripe = PosTheme.C(r % 2 == 0 ? appearance.RowEven : appearance.RowOdd);
            row.BackgroundColor = stripe;
            for (int c = 0; c < values.Length; c++)
            {
                // Column 2, the UPC column, uses a smaller font.
                var label = L(values[c], c == 2 ? 12 : 13);
                label.LineBreakMode = LineBreakMode.TailTruncation;
                label.VerticalOptions = LayoutOptions.Center;
                label.Margin = new Thickness(7 * factor, 0);
                row.Add(label, c, 0);
                // A one-unit divider on each cell's right edge; InputTransparent lets touches
                // reach the row.
                var divider = new BoxView { Color = PosTheme.C(appearance.Border), WidthRequest = 1, HorizontalOptions = LayoutOptions.End, InputTransparent = true };
                row.Add(divider, c, 0);
            }
            // Callbacks capture the line id rather than its index, so they stay valid as the list
            // changes: tap selects, then remove, edit price, edit quantity.
            var swipe = new CartSwipeRow(row, stripe,
                () => SelectLine(item.Id),
                () => RemoveLine(item.Id),
                () => _ = EditLine(item.Id, true),
                () => _ = EditLine(item.Id, false), PosTheme.C(appearance.Selection), PosTheme.C(appearance.SelectionText));
            // Re-applies the highlight to the previously selected line after a rebuild.
            swipeRows.Add(item.Id, swipe); swipe.SetSelected(selectedLine == item.Id, false); cartTable.Add(swipe);
        }
        // Empty-state message in place of rows.
        if (lines.Count == 0)
            cartTable.Add(L("No hay productos en esta venta de ejemplo.", 16, "#99B4D2", false));
    }
    private void SelectHint()
    {
        if (hint != null) hint.Text = "Selecciona una línea de producto primero.";
    }
    /// <summary>
    /// Only changes the highlight on the existing rows; no rebuild.
    /// </summary>
    private void SelectLine(int id)
    {
        selectedLine = id;
        foreach (var (rowId, swipe) in swipeRows) swipe.SetSelected(rowId == id, false);
        if (hint != null) hint.Text = "← Precio / Cantidad     •     Borrar →";
    }
    /// <summary>
    /// With no selection, or when the selected id is gone, the first line is chosen whatever the
    /// step; otherwise the index is clamped, so with 5 lines, stepping +1 from index 4 stays on 4.
    /// </summary>
    private void MoveSelection(int step)
    {
        if (lines.Count == 0) return;
        var current = selectedLine == null ? -1 : lines.FindIndex(x => x.Id == selectedLine);
        var next = Math.Clamp(current < 0 ? 0 : current + step, 0, lines.Count - 1);
        SelectLine(lines[next].Id);
        // Scrolls so the newly selected row is visible.
        if (selectedLine is { } id && cartScroll != null && swipeRows.TryGetValue(id, out var swipe)) _ = cartScroll.ScrollToAsync(swipe, ScrollToPosition.MakeVisible, true);
    }
    /// <summary>
    /// Acts on the returned caption. Closing or cancelling falls through to the last check and
    /// returns without changes.
    /// </summary>
    private async Task ShowOptions()
    {
        var selected = await DisplayActionSheetAsync("Opciones de la maqueta", "Cerrar", null,
            "Probar scroll con 24 artículos", "Restablecer artículos de ejemplo", "Appearance");
        if (selected == "Appearance")
        {
            var dialog = new PosAppearanceDialog();
            await ShowDialogAsync(dialog);
            var answer = await dialog.Answer;
            // A null answer means the dialog was dismissed, so nothing changes.
            if (answer == null) return;
            answer.Save();
            appearance = answer.Theme;
            softButtons = answer.SoftButtons;
            // Full Render, so the new theme reaches every view.
            Render();
            return;
        }
        if (selected == "Probar scroll con 24 artículos")
        {
            // New ids start above the current maximum, so they never collide. The list is padded
            // to 24 by cycling examples by current count; if it already holds 24 or more, nothing
            // is added.
            var examples = DesignCartLine.Examples(); var nextId = lines.Count == 0 ? 1 : lines.Max(x => x.Id) + 1;
            while (lines.Count < 24)
            {
                var example = examples[lines.Count % examples.Count];
                lines.Add(example with { Id = nextId++ });
            }
            RebuildRows(); UpdateTotals();
            return;
        }
        if (selected != "Restablecer artículos de ejemplo") return;
        // Restores the examples and clears the selection.
        lines.Clear(); lines.AddRange(DesignCartLine.Examples()); selectedLine = null; RebuildRows(); UpdateTotals();
    }
    /// <summary>
    /// Ignored while a prompt is open or when the id is unknown. The selection moves to the line
    /// that took the removed line's place, or to the new last line; for example, removing index 2
    /// of 3 gives min(2, 1) = 1.
    /// </summary>
    private void RemoveLine(int id)
    {
        if (editing) return;
        var index = lines.FindIndex(x => x.Id == id);
        if (index < 0) return;
        var name = lines[index].Name;
        lines.RemoveAt(index);
        selectedLine = lines.Count == 0 ? null : lines[Math.Min(index, lines.Count - 1)].Id;
        RebuildRows(); UpdateTotals(); if (hint != null) hint.Text = name + " · Borrado de la maqueta";
    }
    /// <summary>
    /// editing is set before the first await so a second tap is blocked; finally clears it on
    /// cancel, invalid input or success.
    /// </summary>
    private async Task EditLine(int id, bool price)
    {
        if (editing) return;
        var line = lines.Find(x => x.Id == id);
        if (line == null) return;
        editing = true;
        SelectLine(id);
        foreach (var swipe in swipeRows.Values) swipe.Close();
        try
        {
            // Formatted with the invariant culture: a price shows two decimals, a quantity up to
            // four.
            var current = price ? line.Price : line.Quantity;
            var raw = await DisplayPromptAsync(price ? "Editar precio $$$" : "Editar cantidad", line.Name,
                "Guardar", "Cancelar", maxLength: 12, keyboard: Keyboard.Numeric,
                initialValue: current.ToString(price ? "0.00" : "0.####", System.Globalization.CultureInfo.InvariantCulture));
            if (raw is null) return;
            // Trims the input, turns a comma into a period and allows only a decimal point, so
            // signs and thousands separators fail. A price must be 0 to 999999.99 and a quantity
            // above 0 up to 99. The rounding comparison rejects extra decimals; for example, a
            // price of 1.005 rounds to 1.01, does not equal itself, and is refused.
            if (!decimal.TryParse(raw.Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ||
                (price ? value < 0 || value > 999999.99m : value <= 0 || value > 99) ||
                value != decimal.Round(value, price ? 2 : 4))
            {
                await DisplayAlertAsync("Valor no válido",
                    price ? "Usa un precio entre 0 y 999999.99, con hasta 2 decimales." :
                    "Usa una cantidad mayor que 0 y hasta 99, con hasta 4 decimales.", "Entendido");
                return;
            }
            // Looked up again because the list may have changed while the prompt was open; a
            // missing line discards the value.
            var index = lines.FindIndex(x => x.Id == id);
            if (index < 0) return;
            // Record copy with one field changed replaces the entry in place.
            lines[index] = price ? line with { Price = value } : line with { Quantity = value };
            RebuildRows(); UpdateTotals(); if (hint != null) hint.Text = (price ? "Precio actualizado" : "Cantidad actualizada") + " · Maqueta";
        }
        finally
        {
            editing = false;
        }
    }
    /// <summary>
    /// The subtotal sums every line total. Tax applies .06625 to taxable lines only, rounded to
    /// cents, with midpoints rounded away from zero; for example, taxable 10.20 gives 0.67575,
    /// shown as 0.68. The balance is subtotal plus tax.
    /// </summary>
    private void UpdateTotals()
    {
        var subtotal = lines.Sum(x => x.Total);
        var tax = decimal.Round(lines.Where(x => x.Taxable).Sum(x => x.Total) * .06625m, 2, MidpointRounding.AwayFromZero);
        // Invariant formatting always uses a period as the decimal separator.
        if (subtotalLabel != null) subtotalLabel.Text = subtotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (taxLabel != null) taxLabel.Text = tax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (balanceLabel != null) balanceLabel.Text = (subtotal + tax).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Eleven categories fill the first eleven cells of a 4 by 3 grid (i = 10 goes to column 2, row
    /// 2). The paging buttons take the last cell.
    /// </summary>
    private View Categories()
    {
        var page = G([1, 1, 1, 1], [1, 1, 1], 8);
        var categories = new (string, string, string)[]
        {
            ("GROCERY ITEMS", "blue", "basket"),
            ("PAO", "silver", "bread"),
            ("OLIVES", "orange", "leaf"),
            ("40 PK POLAND SPRING", "green", "leaf"),
            ("GROCERY TAX", "purple", "receipt"),
            ("PRODUCE LIST", "green", "apple"),
            ("MISC", "blue", "cube"),
            ("ICE", "red", "ice"),
            ("BAGS", "yellow", "bag"),
            ("CORONA", "green", "bottle"),
            ("CHARCOAL", "red", "fire")
        };
        for (int i = 0; i < categories.Length; i++)
        {
            (string Caption, string Tone, string Icon) item = categories[i];
            page.Add(B(item.Caption, item.Tone, item.Icon, 14), i % 4, i / 4);
        }
        // The arrows take two thirds of the height. None of these buttons has an action, so each
        // falls back to the caption hint.
        var nav = G([1, 1], [2, 1], 6);
        nav.Add(B("◀", "gold", null, 27), 0, 0);
        nav.Add(B("▶", "gold", null, 27), 1, 0);
        var pageButton = B("1 of 2", "gold", null, 12); nav.Add(pageButton, 0, 1); Grid.SetColumnSpan(pageButton, 2);
        page.Add(nav, 3, 2);
        return page;
    }

    /// <summary>
    /// Draws five curved arms of 11 dots in a 100-unit space, scaled to the shorter side of the
    /// rect.
    /// </summary>
    private sealed class Mark : IDrawable
    {
        public void Draw(ICanvas canvas, RectF rect)
        {
            canvas.Antialias = true;
            var unit = Math.Min(rect.Width, rect.Height) / 100f;
            for (int arm = 0; arm < 5; arm++)
            {
                for (int dot = 0; dot < 11; dot++)
                {
                    // Arms are 72 degrees apart, and each dot turns a further .18 radians. Radius
                    // grows by 3.5 per dot while dot size shrinks: dot 0 sits at radius 10 with
                    // size 4, dot 10 at radius 45 with size 1.7.
                    var angle = arm * Math.PI * 2 / 5 + dot * .18;
                    var radius = 10 + dot * 3.5;
                    // The first two arms use one color and the other three another.
                    canvas.FillColor = PosTheme.C(arm < 2 ? "#FF392C" : "#00B8FF");
                    canvas.FillCircle(rect.Center.X + (float)(Math.Cos(angle) * radius) * unit,
                        rect.Center.Y + (float)(Math.Sin(angle) * radius) * unit, (4f - dot * .23f) * unit);
                }
            }
        }
    }
}
