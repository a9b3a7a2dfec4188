/*
 * Shows a modal card for adding or editing one row linked to a catalog item: a promotion, a vendor
 * or a modifier. The constructor builds text fields for the chosen kind and stores each one in
 * inputs by key. Focusing a field points the on-screen keyboard dock at it. Vendor and modifier
 * rows also get a chooser button, which opens a lookup and keeps the picked id and name. Apply
 * parses the fields into a record, passes it through CatalogItemRelationRules.Normalize and
 * completes Answer through Finish, while Cancel or closing completes Answer with null. The busy
 * and closing flags let only one action run at a time and stop the dialog from answering twice.
 */
using OblaRo.Connection;
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.App;

// Choosing names while editing rows never changes the page behind this
// dialog. The chosen identity is applied only when Apply is pressed.
internal sealed class CatalogItemRelationRowDialog : PosModalView
{
    private readonly FirebirdSaleGateway gateway;
    private readonly CatalogItemRelationKind kind;
    /// <summary>
    /// RunContinuationsAsynchronously means the caller awaiting Answer does not continue inline
    /// inside TrySetResult, so Finish still reaches DismissAsync first.
    /// </summary>
    private readonly TaskCompletionSource<object?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Apply and the Text and Number helpers look fields up by these keys, and only the keys for
    /// the current kind exist.
    /// </summary>
    private readonly Dictionary<string, Entry> inputs = new();
    /// <summary>
    /// Zero means nothing has been chosen yet, and the chooser then reads "Choose".
    /// </summary>
    private int selectedId;
    private string selectedName = "";
    /// <summary>
    /// This is assigned later in the constructor, after the chooser handler has been wired.
    /// </summary>
    private Label status = null!;
    private PosKeyboardDock keyboardDock = null!;
    private Button keyboardButton = null!;
    private bool busy;
    private bool closing;

    public Task<object?> Answer => answer.Task;

    public CatalogItemRelationRowDialog(
        FirebirdSaleGateway gateway,
        CatalogItemRelationKind kind,
        object? original)
    {
        this.gateway = gateway;
        this.kind = kind;

        // A new card starts on today’s date.
        string Today() => DateTime.Today.ToString(
            "yyyy-MM-dd", CultureInfo.InvariantCulture);

        VerticalStackLayout fields = new() { Spacing = 12 };
        Grid view = new()
        {
            Padding = 20,
            RowSpacing = 12,
            BackgroundColor = CatalogItemVisuals.Surface,
            RowDefinitions =
            {
                new(GridLength.Auto), new(GridLength.Star),
                new(GridLength.Auto), new(GridLength.Auto)
            }
        };
        // The dock may open only while no lookup is running and the dialog is not closing.
        keyboardDock = new(() => !busy && !closing);
        view.Add(CatalogItemVisuals.Label(
            (original == null ? "Add " : "Edit ") +
                CatalogItemRelationRules.Title(kind),
            25, true));

        // Decimal and SignedDecimal both map to the platform's Numeric keyboard, and only Text
        // maps to the default one.
        void AddLine(
            string name,
            string title,
            string value,
            int length = 40,
            PosKeyboardMode mode = PosKeyboardMode.Text)
        {
            fields.Add(CatalogItemVisuals.Label(title, 14, true));
            var input = new Entry
            {
                Text = value,
                MaxLength = length,
                Keyboard = mode == PosKeyboardMode.Text
                    ? Keyboard.Default : Keyboard.Numeric
            };
            inputs[name] = input;
            fields.Add(CatalogItemVisuals.Input(input));
            // Each focus points the dock at this field with its title and mode.
            input.Focused += (_, _) => keyboardDock.SetTarget(input,
                title, mode);
        }

        if (kind == CatalogItemRelationKind.Promotions)
        {
            var promotion = original as CatalogItemPromotion;
            AddLine("start", "Starting date (YYYY-MM-DD)",
                promotion?.StartingDate ?? Today(), 10);
            AddLine("end", "Ending date (YYYY-MM-DD)",
                promotion?.EndingDate ?? Today(), 10);
            AddLine("offer", "Price offer (2/5.00 or 2.50)",
                promotion?.SplitPrice ?? "");
            // The limit is shown as a plain integer, while the minimum uses two decimals, so 2.5
            // appears as "2.50".
            AddLine("limit", "Limit purchase",
                (promotion?.LimitPurchase ?? 0).ToString(CultureInfo.InvariantCulture),
                10, PosKeyboardMode.Numeric);
            AddLine("minimum", "Minimum purchase",
                (promotion?.MinimumPurchase ?? 0).ToString("0.00", CultureInfo.InvariantCulture),
                16, PosKeyboardMode.Decimal);
        }
        else
        {
            // When editing, the existing id and name are preselected; any other original gives 0
            // and "".
            selectedId = original is CatalogItemVendor v ? v.VendorId
                : original is CatalogItemModifier m ? m.ModifierId : 0;
            selectedName = original is CatalogItemVendor chosenVendor ? chosenVendor.VendorName
                : original is CatalogItemModifier modifier ? modifier.Description : "";
            // The click action is empty because the async handler below does the work.
            var chooser = CatalogItemVisuals.Button(selectedId == 0 ? "Choose" : selectedName,
                () => { }, "neutral", 16);
            chooser.Clicked += async (_, _) =>
            {
                // While busy is set, a second lookup cannot start, and Cancel, Apply and the
                // keyboard button are ignored.
                if (busy) return;
                busy = true;
                try
                {
                    string title = kind == CatalogItemRelationKind.Vendors
                        ? "Choose vendor" : "Choose modifier";
                    // Vendors are searched through the item-choice query with "VENDOR", and
                    // modifiers through their own query. Each row shows the name with "#" and the
                    // id, so id 42 appears as "#42".
                    var dialog = new PosLookupDialog<CatalogItemChoice>(
                        title,
                        "Name contains…",
                        async (query, token) => (await (kind == CatalogItemRelationKind.Vendors
                            ? gateway.FindCatalogItemChoicesAsync("VENDOR", query, token)
                            : gateway.FindCatalogModifierChoicesAsync(query, token)))
                            .Select(x => new LookupItem<CatalogItemChoice>(
                                x, x.Name, "#" + x.Id)).ToArray(),
                        "Enter a name and press Search.",
                        "Choose");
                    await ShowChildDialogAsync(dialog);
                    var choice = await dialog.Answer;
                    // A null answer from the lookup keeps the earlier selection.
                    if (choice != null)
                    {
                        selectedId = choice.Id;
                        selectedName = choice.Name;
                        chooser.Text = choice.Name;
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is reported in the status line, and the dialog stays open.
                    if (status != null)
                        status.Text = CatalogItemDiagnostics.Describe(
                            ex, "Choosing a linked item record");
                }
                finally
                {
                    busy = false;
                }
            };
            fields.Add(chooser);
            if (kind == CatalogItemRelationKind.Vendors)
            {
                var vendor = original as CatalogItemVendor;
                AddLine("date", "Date (YYYY-MM-DD)", vendor?.Date ?? Today(), 10);
                AddLine("cost", "Case cost",
                    (vendor?.CaseCost ?? 0).ToString("0.00", CultureInfo.InvariantCulture),
                    16, PosKeyboardMode.Decimal);
                AddLine("invoice", "Invoice", vendor?.Invoice ?? "");
                AddLine("balance", "Balance",
                    (vendor?.Balance ?? 0).ToString("0.00", CultureInfo.InvariantCulture),
                    16, PosKeyboardMode.SignedDecimal);
            }
        }

        Grid stage = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        stage.Add(new ScrollView { Content = fields }, 0, 0);
        stage.Add(keyboardDock, 0, 1);
        // The dock is resized to the stage height every time the stage changes size.
        stage.SizeChanged += (_, _) => keyboardDock.Resize(stage.Height);
        view.Add(stage, 0, 1);
        status = CatalogItemVisuals.Label("", 14, false, true);
        view.Add(status, 0, 2);
        Grid buttons = new()
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        keyboardButton = CatalogItemVisuals.Button("Keyboard", () =>
        {
            if (busy || closing) return;
            // If no field has been focused yet, the first entry in inputs gets focus so the dock
            // has a target before it opens.
            if (!keyboardDock.HasTarget) inputs.Values.FirstOrDefault()?.Focus();
            // The label and layout are updated only when Show reports that it changed the dock.
            if (keyboardDock.Show(!keyboardDock.IsVisible))
            {
                keyboardButton.Text = keyboardDock.IsVisible
                    ? "Hide keyboard" : "Keyboard";
                keyboardDock.Resize(stage.Height);
            }
        }, "neutral", 16);
        // Modifier rows have no text fields, so the keyboard button is disabled for them.
        keyboardButton.IsEnabled = inputs.Count > 0;
        buttons.Add(keyboardButton, 0, 0);
        buttons.Add(CatalogItemVisuals.Button("Cancel",
            () => { if (!busy) Finish(null); }, "red", 16), 1, 0);
        buttons.Add(CatalogItemVisuals.Button("Apply",
            Apply, "primary", 16), 2, 0);
        view.Add(buttons, 0, 3);
        AppAppearance.Preserve(view);
        SetCard(view, 680, 740);
    }

    /// <summary>
    /// The value is trimmed, and null text is read as "".
    /// </summary>
    private string Text(string key) => inputs[key].Text?.Trim() ?? "";
    /// <summary>
    /// Commas become dots, so "2,50" gives 2.50 and "-3.5" gives -3.5. Only a leading sign and a
    /// decimal point are allowed, so "1,000.00" becomes "1.000.00" and fails to parse.
    /// </summary>
    private decimal Number(string key) => decimal.Parse(Text(key).Replace(',', '.'),
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
        CultureInfo.InvariantCulture);

    private void Apply()
    {
        if (busy || closing) return;
        try
        {
            // Parse errors and exceptions from Normalize all land in the catch below, which keeps
            // the dialog open. A promotion is built with 0 as its fifth argument.
            object value = kind switch
            {
                CatalogItemRelationKind.Promotions => CatalogItemRelationRules.Normalize(
                    new CatalogItemPromotion(
                        Text("start"), Text("end"), Text("offer"),
                        int.Parse(Text("limit"), CultureInfo.InvariantCulture),
                        0,
                        Number("minimum"))),
                CatalogItemRelationKind.Vendors => CatalogItemRelationRules.Normalize(
                    new CatalogItemVendor(
                        selectedId, selectedName, Text("date"), Number("cost"),
                        Text("invoice"), Number("balance"))),
                _ => CatalogItemRelationRules.Normalize(
                    new CatalogItemModifier(selectedId, selectedName))
            };
            // Finish sets Answer before it awaits DismissAsync, so the discarded task does not
            // delay the result.
            _ = Finish(value);
        }
        catch (Exception ex)
        {
            // A blank exception message gives a generic prompt, and any other message is passed
            // through UserFacingMessages.
            status.Text = string.IsNullOrWhiteSpace(ex.Message)
                ? "Review the entered values." : UserFacingMessages.Text(ex.Message);
        }
    }

    private async Task Finish(object? value)
    {
        // This guard makes Finish run only once, even if Apply and Cancel both fire.
        if (closing) return;
        closing = true;
        answer.TrySetResult(value);
        await DismissAsync();
    }

    protected override void OnOpened()
    {
        // Focusing is deferred through the dispatcher until after the open completes, and it is
        // skipped if closing has already begun.
        Dispatcher.Dispatch(() =>
        {
            if (!closing)
                inputs.Values.FirstOrDefault()?.Focus();
        });
    }

    protected override void OnClosed()
    {
        // The dock's target is detached here. If the dialog closes without Finish, TrySetResult
        // completes Answer with null, and it has no effect when a value was already set.
        keyboardDock.SetTarget(null, "");
        answer.TrySetResult(null);
        closing = true;
    }
}
