using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogSignEditorPage : PosModalView, IPosBarcodeReceiver
{
    private readonly FirebirdSaleGateway gateway;
    private readonly BarcodeRules rules;
    private readonly string imageDirectory;
    private readonly Func<CatalogSign, Task> save;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the caller awaiting Answer from resuming inline inside
    /// Finish or OnClosed while this page is still dismissing.
    /// </summary>
    private readonly TaskCompletionSource<CatalogSign?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<string, Entry> inputs = new();
    private readonly CheckBox showRegular;
    private readonly Picker special;
    private readonly Picker color;
    private readonly Label status;
    private readonly Grid form;
    private CatalogSign sign;
    private bool busy;
    private bool closing;
    private string lastField = "Description";

    public Task<CatalogSign?> Answer => answer.Task;

    public CatalogSignEditorPage(FirebirdSaleGateway gateway, CatalogSign sign, BarcodeRules rules,
        string imageDirectory, Func<CatalogSign, Task> save)
    {
        this.gateway = gateway;
        this.sign = sign;
        this.rules = rules;
        this.imageDirectory = imageDirectory;
        this.save = save;
        var panel = new Grid { Padding = 24, RowSpacing = 12 };
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.RowDefinitions.Add(new(GridLength.Star));
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.Add(PosTheme.Text("Sign detail", 27, "#FFFFFF", true));

        form = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
        form.ColumnDefinitions.Add(new(GridLength.Star)); form.ColumnDefinitions.Add(new(GridLength.Star));
        var fields = new[]
        {
            ("Barcode", "Barcode", 16), ("Description", "Description", 50),
            ("Price", "Price / Offer (3/5.00)", 12), ("RegularPrice", "Regular price", 12),
            ("Measure", "Measure (EA, LB…)", 12), ("UnitSize", "Package size", 20),
            ("Starting", "Starting date (MM/DD/YYYY)", 10), ("Ending", "Ending date (MM/DD/YYYY)", 10),
            ("MinimumPurchase", "Minimum purchase", 12), ("LimitQuantity", "Quantity limit", 12),
            ("Note", "Note", 100), ("Picture", "Picture path", 512)
        };
        for (var index = 0; index < fields.Length; index++)
        {
            // Fields fill two columns, so a new row is added for every even index; twelve fields
            // give six rows, followed by the option rows.
            if (index % 2 == 0) form.RowDefinitions.Add(new(GridLength.Auto));
            var spec = fields[index];
            var cell = new VerticalStackLayout { Spacing = 4 };
            cell.Add(PosTheme.Text(spec.Item2, 16, "#BBD9EB", true));
            var input = new Entry
                { MaxLength = spec.Item3, FontSize = 20, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149"), MinimumHeightRequest = 51 };
            inputs[spec.Item1] = input;
            cell.Add(input);
            form.Add(cell, index % 2, index / 2);
            // Focusing a field selects all its text so typing replaces it, and records which field
            // the Keyboard button should edit.
            input.Focused += (_, _) => { lastField = spec.Item1; input.CursorPosition = 0; input.SelectionLength = input.Text?.Length ?? 0; };
            if (spec.Item1 == "Barcode") input.Completed += (_, _) => _ = Find();
            if (spec.Item1 == "Price") input.Unfocused += (_, _) =>
            {
                // The price is normalised as soon as the field loses focus; when the text is
                // rejected the field keeps what was typed and the reason appears in the status
                // line.
                try { input.Text = CatalogSignRules.Price(input.Text ?? ""); }
                catch (ArgumentException ex) { if (status is not null) status.Text = UserFacingMessages.Text(ex.Message); }
            };
        }
        var optionRow = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new(GridLength.Auto));
        special = new Picker { Title = "Special title", ItemsSource = new[] { "", "ON SALE", "MANAGER SPECIAL", "HOLIDAY SALE" }, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149") };
        color = new Picker { Title = "Sign color", ItemsSource = new[] { "ORANGE", "BLUE", "GREEN", "RED", "OTHER" }, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149") };
        var specialBox = new VerticalStackLayout { Spacing = 4 };
        specialBox.Add(PosTheme.Text("Special title", 16, "#BBD9EB", true)); specialBox.Add(special);
        form.Add(specialBox, 0, optionRow);
        var regularRow = new HorizontalStackLayout { Spacing = 6 };
        showRegular = new CheckBox { Color = PosTheme.C("#21C78B") };
        regularRow.Add(showRegular);
        regularRow.Add(PosTheme.Text("Show regular price", 17, "#FFFFFF", false));
        form.Add(regularRow, 1, optionRow);
        form.RowDefinitions.Add(new(GridLength.Auto));
        form.Add(color, 0, optionRow + 1);
        panel.Add(new ScrollView { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Always }, 0, 1);

        status = PosTheme.Text("Edit the sign, or find an item to load its price and current promotion.", 16, "#9CDDF5");
        panel.Add(status, 0, 2);
        var actions = new Grid { ColumnSpacing = 8 };
        Button("Find item", "blue", () => _ = Find()); Button("Keyboard", "slate", () => _ = KeyboardInput());
        Button("Preview", "blue", () => _ = Preview()); Button("Save sign", "green", () => _ = SaveSign());
        // Cancel is ignored while a lookup, preview or save is running.
        Button("Cancel", "red", () => { if (!busy) _ = Finish(null); });
        panel.Add(actions, 0, 3);
        SetCard(panel, 980, 760);
        Paint();

        void Button(string caption, string tone, Action action)
        {
            var index = actions.ColumnDefinitions.Count;
            actions.ColumnDefinitions.Add(new(GridLength.Star));
            var button = new PosButton(caption, tone, clicked: action, fontSize: 17) { HeightRequest = 54 };
            actions.Add(button, index, 0);
        }
    }

    private CatalogSign Capture()
    {
        string V(string name) => inputs[name].Text ?? "";
        return sign with
        {
            Barcode = V("Barcode"), Description = V("Description"), Price = V("Price"),
            RegularPrice = V("RegularPrice"), Measure = V("Measure"), UnitSize = V("UnitSize"),
            Starting = V("Starting"), Ending = V("Ending"), MinimumPurchase = V("MinimumPurchase"),
            LimitQuantity = V("LimitQuantity"), Note = V("Note"), Picture = V("Picture"),
            ShowRegularPrice = showRegular.IsChecked, Special = special.SelectedItem as string ?? sign.Special,
            Color = color.SelectedItem as string ?? sign.Color
        };
    }

    private void Paint()
    {
        foreach (var pair in inputs)
            pair.Value.Text = pair.Key switch
            {
                "Barcode" => sign.Barcode, "Description" => sign.Description, "Price" => sign.Price,
                "RegularPrice" => sign.RegularPrice, "Measure" => sign.Measure, "UnitSize" => sign.UnitSize,
                "Starting" => sign.Starting, "Ending" => sign.Ending, "MinimumPurchase" => sign.MinimumPurchase,
                "LimitQuantity" => sign.LimitQuantity, "Note" => sign.Note, "Picture" => sign.Picture, _ => ""
            };
        showRegular.IsChecked = sign.ShowRegularPrice;
        // A value that is not in the picker's list leaves it unselected, and Capture then falls
        // back to the stored value.
        special.SelectedItem = sign.Special;
        color.SelectedItem = sign.Color;
    }

    private async Task Find()
    {
        if (busy || closing) return;
        busy = true; form.IsEnabled = false;
        try
        {
            // Each database step gets its own 15 second limit, so time spent in the lookup dialog
            // does not use up the budget for reading the sign.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            CatalogItemSummary? selected = null;
            var barcode = inputs["Barcode"].Text?.Trim() ?? "";
            if (barcode.Length > 0)
            {
                var prepared = CatalogBarcodeRules.Prepare(barcode, rules);
                var matches = (await gateway.ReadCatalogItemsPageAsync(prepared, CatalogItemSearch.Exact, 0, timeout.Token)).Items;
                // An exact barcode match with one row loads directly; no match falls through to
                // the name search, and more than one row is reported as a conflict instead of
                // guessing.
                if (matches.Count == 1) selected = matches[0];
                else if (matches.Count > 1) throw new SaleConflictException("This barcode has multiple catalog assignments.");
            }
            if (selected is null)
            {
                var picker = new PosLookupDialog<CatalogItemSummary>("Find item for sign", "Item name contains…", async (query, cancellation) =>
                    (await gateway.ReadCatalogItemsPageAsync(query, CatalogItemSearch.Contains, 0, cancellation)).Items
                        .Select(x => new LookupItem<CatalogItemSummary>(x, x.Description, x.Barcode)).ToArray(),
                    "Enter a name and press Search.", "Choose", "green");
                await ShowChildDialogAsync(picker);
                selected = await picker.Answer;
                // A cancelled name search leaves the current sign untouched.
                if (selected is null) return;
            }
            status.Text = "Reading item and promotion…";
            using var loadTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var loaded = await Task.Run(() => gateway.ReadCatalogSignAsync(selected.Id, imageDirectory, loadTimeout.Token));
            // Capture runs after the awaits so that edits made while the lookup dialog was open
            // are kept.
            var current = Capture();
            // Identity and copy count stay with the sign being edited, and the note, special
            // title, colour and regular-price choice keep what the user typed; only the item data
            // and promotion come from the loaded record.
            sign = loaded with { Id = sign.Id, Copies = sign.Copies, Note = current.Note, Special = current.Special, Color = current.Color, ShowRegularPrice = current.ShowRegularPrice };
            Paint(); status.Text = "Item loaded · Review the printed price and dates.";
        }
        catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; form.IsEnabled = true; }
    }

    private async Task KeyboardInput()
    {
        if (busy || closing) return;
        busy = true;
        try
        {
            var input = inputs[lastField];
            var dialog = new PosInputDialog(lastField, "Edit the sign text.", "Apply", "Cancel", "", input.MaxLength, Keyboard.Default, input.Text ?? "");
            await ShowChildDialogAsync(dialog);
            var value = await dialog.Answer;
            if (value is not null) input.Text = value;
        }
        finally { busy = false; }
    }

    private async Task Preview()
    {
        if (busy || closing) return;
        busy = true;
        try
        {
            // Preview always renders a single copy, whatever copy count the sign holds.
            var current = CatalogSignRules.Normalize(Capture() with { Copies = 1 });
            var html = await Task.Run(() => CatalogSignReport.Html([current], CatalogSignLayout.Thermal4x2,
                CatalogSignTheme.Modern, DateOnly.FromDateTime(DateTime.Today), CatalogSignsPage.LocalImage));
            await ShowChildDialogAsync(new CatalogSignPreviewPage(html));
        }
        catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; }
    }

    private async Task SaveSign()
    {
        if (busy || closing) return;
        busy = true; form.IsEnabled = false;
        try
        {
            // The normalised sign is both saved and returned, so the caller gets exactly what was
            // stored; if save throws, the page stays open with the error shown.
            var normalized = CatalogSignRules.Normalize(Capture());
            status.Text = "Saving sign…";
            await save(normalized);
            await Finish(normalized);
        }
        catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; form.IsEnabled = true; }
    }

    public bool ReceiveBarcode(string code)
    {
        // Scans are ignored while another action runs or the page closes, and codes longer than 16
        // characters would not fit the Barcode field's MaxLength.
        if (busy || closing || code.Length is < 1 or > 16) return false;
        inputs["Barcode"].Text = code;
        _ = Find();
        return true;
    }

    protected override void OnOpened() => inputs["Description"].Focus();
    private async Task Finish(CatalogSign? result)
    {
        // Finish and OnClosed both set closing first, so only the first of them completes Answer;
        // a save result is not overwritten by the null from the close that DismissAsync triggers.
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(result);
    }
    protected override void OnClosed()
    {
        // A close not started by Finish, such as the host dismissing the modal, still completes
        // Answer with null so the caller never waits forever.
        if (closing) return;
        closing = true;
        answer.TrySetResult(null);
    }
}

internal sealed class CatalogSignPreviewPage : PosModalView
{
    private readonly WebView preview;
    private readonly Label status;
    private readonly PosButton print;
    private bool ready;

    public CatalogSignPreviewPage(string html)
    {
        var panel = new Grid { Padding = 20, RowSpacing = 10 };
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.RowDefinitions.Add(new(GridLength.Star));
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.RowDefinitions.Add(new(GridLength.Auto));
        panel.Add(PosTheme.Text("Print signs", 27, "#FFFFFF", true));
        preview = new WebView { Source = new HtmlWebViewSource { Html = html }, BackgroundColor = PosTheme.C("#243347") };
        panel.Add(preview, 0, 1);
        status = PosTheme.Text("Loading the selected sign copies…", 15, "#BBD9EB");
        panel.Add(status, 0, 2);
        print = new PosButton("Print…", "green", clicked: Print, fontSize: 19) { HeightRequest = 54, IsEnabled = false };
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new(GridLength.Star)); actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.Add(print);
        actions.Add(new PosButton("Back", "blue", clicked: () => _ = DismissAsync(), fontSize: 19) { HeightRequest = 54 }, 1, 0);
        panel.Add(actions, 0, 3);
        // Only the initial inline HTML and about: pages may load; any link in the sign markup is
        // blocked so the preview cannot leave the rendered sign.
        preview.Navigating += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Url) && !e.Url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };
        // Printing is enabled only after the HTML loaded successfully.
        preview.Navigated += (_, e) => { ready = e.Result == WebNavigationResult.Success; print.IsEnabled = ready;
            status.Text = ready ? "Review price, dates and copies. Use the print dialog to choose paper and printer." : "The sign preview could not load. Reopen it before printing."; };
        SetCard(panel, 1180, 800);
    }

    private void Print()
    {
        if (!ready) return;
        try
        {
            // Printing uses the WebView2 control underneath the MAUI WebView, so this works only
            // where the handler's platform view is WebView2.
#if WINDOWS
            var webview = preview.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
            if (webview?.CoreWebView2 is null) throw new InvalidOperationException("The print preview is still loading.");
#endif
            // The browser print dialog lets the user pick printer and paper; the call does not
            // report whether anything was printed.
#if WINDOWS
            webview.CoreWebView2.ShowPrintUI(Microsoft.Web.WebView2.Core.CoreWebView2PrintDialogKind.Browser);
#endif
            status.Text = "The print dialog was opened. Check the printer before requesting another copy.";
        }
        catch (Exception ex) { status.Text = UserFacingMessages.Text(ex.Message); }
    }

    protected override void OnClosed()
    {
        ready = false;
        // Disconnecting the handler releases the WebView2 instance once the preview closes; ready
        // is cleared first so a late Print call does nothing.
        preview.Handler?.DisconnectHandler();
    }
}
