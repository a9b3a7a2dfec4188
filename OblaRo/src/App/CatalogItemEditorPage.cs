/*
 * Runs a modal editor that creates or edits one catalog item and reports the outcome through the
 * Answer task. The constructor builds the frame once. PaintFields then rebuilds the field controls
 * from the immutable draft each time the tab or data changes, and Capture reads those controls
 * back into a new draft, applying the normalization, pricing and mark-up rules. Shared flags gate
 * every handler: painting mutes change events during rebuilds, busy stops async work from
 * overlapping, closing stops everything after dismissal, and pending locks the form once a save
 * has been submitted. Save validates, confirms and calls the injected save delegate, and Finish
 * dismisses the view and completes Answer. Relation tabs get panels from a factory, and unsaved or
 * pending work in those panels blocks saving and closing.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using OblaRo.Connection;
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.App;

/// <summary>
/// Implements IPosBarcodeReceiver so that a scanned code can fill the barcode of a new item through
/// ReceiveBarcode. Whoever opens the editor awaits Answer to learn whether a save completed.
/// </summary>
sealed class CatalogItemEditorPage : PosModalView, IPosBarcodeReceiver
{
    /// <summary>
    /// Asynchronous continuations keep the code awaiting Answer from running inline inside Finish
    /// or OnClosed when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource<CatalogItemSave?> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly FirebirdSaleGateway gateway;
    /// <summary>
    /// Receives the built change and returns a save result. Its Completed and Queued flags decide
    /// whether the editor closes or stays on "Check confirmation".
    /// </summary>
    private readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    /// <summary>
    /// Called with the operation id when a submitted but unconfirmed save is discarded in
    /// CancelPending.
    /// </summary>
    private readonly Func<Guid, Task> cancel;
    /// <summary>
    /// When this is null, OpenAliases returns without doing anything, so the Aux. codes tab is
    /// inert.
    /// </summary>
    private readonly Func<int, Task<CatalogBarcodesPage>>? editAliases;
    /// <summary>
    /// Copied from the alias page's HasPendingSave after it closes. While it is true, Save refuses
    /// to run.
    /// </summary>
    private bool aliasesPending;
    /// <summary>
    /// Null means a new item. ResolveBarcode can fill it when the typed barcode belongs to an
    /// existing item, which turns the form into an edit of that item.
    /// </summary>
    private CatalogItem? before;
    private readonly BarcodeRules barcodeRules;
    private readonly TaxRates taxes;
    private readonly string target;
    private readonly int station;
    private readonly int cashier;
    /// <summary>
    /// Reused from a restored pending change, otherwise new, so resubmitting or cancelling refers
    /// to the same operation every time.
    /// </summary>
    private readonly Guid operation;
    private readonly VerticalStackLayout fields = new() { Spacing = 16 };
    /// <summary>
    /// Maps field name to its Entry for the controls on the current tab. PaintFields clears it, so
    /// Capture reads only visible entries.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CheckBox> checks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Picker> choices = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds pickers whose stored value had no list entry, as the synthetic index plus the raw
    /// value, so Capture can write that value back unchanged.
    /// </summary>
    private readonly Dictionary<string, (int Index, string Value)> existingChoices = new(StringComparer.Ordinal);
    /// <summary>
    /// Display names for lookup fields, shown on their buttons. A missing key falls back to
    /// "Choose" or "#id".
    /// </summary>
    private readonly Dictionary<string, string> selectedNames = new(StringComparer.Ordinal);
    private Label? feedback;
    private Label? heading;
    private Button? submit;
    private Button? close;
    /// <summary>
    /// The working item. Set returns a new item, so every change is assigned back to this field.
    /// </summary>
    private CatalogItem draft;
    /// <summary>
    /// Non-null once a save has been built. The form is then read-only and Save only resubmits this
    /// change.
    /// </summary>
    private CatalogItemSave? pending;
    /// <summary>
    /// Name of the selected tab. It must match one of the keys created in BuildLayout.
    /// </summary>
    private string group = "Information";
    /// <summary>
    /// Field whose value the user changed. Capture hands it to the pricing rules only if the
    /// captured value really differs, then clears it.
    /// </summary>
    private string? editedField;
    /// <summary>
    /// lastEntryField and lastMarkup record which control the on-screen keyboard should target.
    /// Each focus handler clears the other one.
    /// </summary>
    private string? lastEntryField;
    /// <summary>
    /// Mark-up of the chosen section. It is refreshed from the database context and passed to the
    /// pricing rules.
    /// </summary>
    private decimal sectionMarkup;
    private decimal openingQuantity;
    /// <summary>
    /// Set while any async step or child dialog runs, so overlapping taps return early.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once dismissal starts. Afterwards no repaint or save may run, and Answer is completed
    /// only once.
    /// </summary>
    private bool closing;
    /// <summary>
    /// True while controls are being rebuilt or written back, so their change events do not count
    /// as user edits.
    /// </summary>
    private bool painting;
    /// <summary>
    /// checkingBarcode marks a barcode lookup in progress. saveAfterBarcode records a Save tap
    /// during that lookup so the save resumes after it.
    /// </summary>
    private bool checkingBarcode;
    private bool saveAfterBarcode;
    private bool generateBarcode;
    /// <summary>
    /// validatedBarcode is the last barcode that passed the database check, and repeated checks of
    /// the same text are skipped. normalizedBarcode is the last PreparePrimary output, so it is not
    /// prepared twice.
    /// </summary>
    private string? validatedBarcode;
    private string? normalizedBarcode;
    /// <summary>
    /// Top row holding barcode and description, with the description given twice the barcode's
    /// width.
    /// </summary>
    private readonly Grid identity = new()
    {
        ColumnSpacing = 16,
        ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(2, GridUnitType.Star))
        }
    };
    private readonly Dictionary<string, Button> tabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Each Section grid with its field views and preferred column count. Reflow lays them out from
    /// the window width.
    /// </summary>
    private readonly List<(Grid Grid, View[] Items, int Columns)> responsive = [];
    private Grid? layout;
    private Grid? editorStage;
    private PosKeyboardDock? keyboardDock;
    private Button? keyboardButton;
    private Button? pendingCancel;
    /// <summary>
    /// Mark-up entries keyed by price level 1 to 5, rebuilt on every paint.
    /// </summary>
    private readonly Dictionary<int, Entry> markups = [];
    /// <summary>
    /// Price level whose mark-up text was typed. CaptureMarkup applies only that level.
    /// </summary>
    private int? editedMarkup;
    private int? lastMarkup;

    /// <summary>
    /// Completes with the save result when the save completed or was queued. It completes with null
    /// on cancel or close.
    /// </summary>
    public Task<CatalogItemSave?> Answer => answer.Task;

    public CatalogItemEditorPage(FirebirdSaleGateway gateway, CatalogItem? before,
        CatalogItem draft, TaxRates taxes, int station, int cashier,
        Func<CatalogItemChange, Task<CatalogItemSave>> save,
        Func<Guid, Task> cancel, CatalogItemSave? pending = null,
        decimal sectionMarkup = 0,
        IReadOnlyDictionary<string, string>? names = null,
        BarcodeRules? barcodeRules = null,
        Func<int, Task<CatalogBarcodesPage>>? editAliases = null,
        Func<int, CatalogItemRelationKind, Func<PosModalView, Task>, Action, Task<CatalogItemRelationsPanel>>? relationFactory = null)
    {
        this.gateway = gateway;
        this.before = before;
        this.draft = draft;
        this.taxes = taxes;
        // Used when the caller passes no barcode rules.
        this.barcodeRules = barcodeRules ?? new(false, false, false, false, false, false, 1, 2, "", 3, 5, 8, 4, false);
        this.editAliases = editAliases;
        this.relationFactory = relationFactory;
        target = gateway.TargetId;
        this.station = station;
        this.cashier = cashier;
        this.save = save;
        this.cancel = cancel;
        this.pending = pending;
        // A restored pending save brings back its operation id, opening quantity and
        // barcode-generation choice, so the form reopens in the same state.
        operation = pending?.Change.OperationId ?? Guid.NewGuid();
        openingQuantity = pending?.Change.InitialStock?.Quantity ?? 0;
        generateBarcode = pending?.Change.GenerateBarcode is not null;
        this.sectionMarkup = sectionMarkup;
        // Copies the caller's names instead of keeping the dictionary, because later lookups
        // overwrite and clear these entries.
        if (names is not null) foreach (var name in names) selectedNames[name.Key] = name.Value;
        // The layout must exist before painting, because PaintFields writes to heading, tabs,
        // pendingCancel and the keyboard controls.
        BuildLayout();
        PaintFields();
    }

    /// <summary>
    /// Lets the user set an opening stock quantity, which is allowed only for a brand-new item with
    /// no pending save. Capture runs first so the dialog shows the current description. A cancelled
    /// dialog keeps the previous quantity. The repaint in finally refreshes the button that shows
    /// the quantity.
    /// </summary>
    private async Task OpeningStock()
    {
        if (busy || closing || pending is not null || before is not null || !Capture()) return;
        busy = true;
        try
        {
            var keyboard = new NumericEntryDialog(draft.Text("DESCRIP"), openingQuantity,
                PosNumericMode.Quantity, false, 0, "Opening stock quantity", false,
                9999999.99m, null, true);
            await ShowChildDialogAsync(keyboard);
            if (await keyboard.Answer is { } quantity) openingQuantity = quantity;
        }
        finally
        {
            busy = false;
            if (!closing) PaintFields();
        }
    }

    /// <summary>
    /// Reads every control on the current tab into a new draft, normalizes it and applies pricing
    /// and mark-up. It then writes the results back into the entries. It returns false and shows a
    /// message when a rule rejects the input; in that case the draft is unchanged and the typed
    /// text stays. With a pending save there is nothing to capture, so it returns true.
    /// </summary>
    private bool Capture()
    {
        if (pending is not null) return true;
        try
        {
            var item = draft;
            foreach (var entry in entries)
            {
                // Single throws InvalidOperationException if the field is missing or listed twice,
                // and that exception is caught below like a rule failure.
                var spec = CatalogItemRules.Fields.Single(x => x.Name == entry.Key);
                if (spec.ReadOnly) continue;
                var text = entry.Value.Text ?? "";
                // Text equal to the draft's text is skipped, so untouched fields keep their stored
                // form and are not trimmed or rewritten.
                if (text == draft.Text(entry.Key)) continue;
                var value = text.Trim();
                if (entry.Key == "DESCRIP") value = CatalogItemEditorRules.Description(value);
                // Decimal fields accept an empty box as zero and a comma as the decimal mark. For
                // example, "12,5" becomes "12.5" and "" becomes "0".
                if (spec.Kind is CatalogFieldKind.Decimal or CatalogFieldKind.Decimal)
                    value = value.Length == 0 ? "0" : value.Replace(',', '.');
                item = item.Set(entry.Key, value);
            }
            // Every check box is written back as "1" or "0", whether or not it was toggled.
            foreach (var check in checks) item = item.Set(check.Key, check.Value.IsChecked ? "1" : "0");
            foreach (var choice in choices)
            {
                // A picker left on its synthetic "Existing value" entry restores the raw stored
                // value. Any other selection stores its index, and -1 (nothing selected) is
                // clamped to "0".
                var original = existingChoices.TryGetValue(choice.Key, out var existing) &&
                    choice.Value.SelectedIndex == existing.Index;
                item = item.Set(choice.Key, original
                    ? existing.Value
                    : Math.Max(0, choice.Value.SelectedIndex).ToString(
                        CultureInfo.InvariantCulture));
            }
            item = CatalogItemRules.Normalize(item);
            // The pricing rules receive the previous draft, the captured item, the edited field,
            // the tax rates and the section mark-up. They run only after Normalize and only when
            // that field's value actually changed.
            if (editedField is { } pricingField && item.Text(pricingField) != draft.Text(pricingField))
                item = CatalogItemEditorRules.Apply(draft, item, pricingField, taxes, sectionMarkup);
            // A typed mark-up is applied last, on top of any pricing changes.
            item = CaptureMarkup(item);
            draft = item;
            // Clearing the edit markers stops the next Capture from applying the same edit again.
            editedField = null;
            editedMarkup = null;
            // Writing values back while painting is set keeps the TextChanged handlers from
            // marking those fields as edited.
            painting = true;
            foreach (var entry in entries)
                if (entry.Value.Text != draft.Text(entry.Key)) entry.Value.Text = draft.Text(entry.Key);
            RefreshMarkup();
            painting = false;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            painting = false;
            feedback!.Text = UserFacingMessages.Text(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Integer fields get the numeric layout, decimal fields the decimal layout, and everything
    /// else the text layout.
    /// </summary>
    private static PosKeyboardMode KeyboardMode(CatalogItemField spec) => spec.Kind switch
    {
        CatalogFieldKind.Integer => PosKeyboardMode.Numeric,
        CatalogFieldKind.Decimal => PosKeyboardMode.Decimal,
        _ => PosKeyboardMode.Text
    };

    /// <summary>
    /// Opens or hides the docked keyboard. Before opening, it picks a target. If Show reports
    /// failure, there was no editable field to type into. The dock is resized to the editor area so
    /// it fits under the scrolling fields.
    /// </summary>
    private void ToggleKeyboard()
    {
        if (busy || closing || pending is not null || ChildBusy) return;
        if (!keyboardDock!.IsVisible) RefreshKeyboardTarget();
        if (!keyboardDock.Show(!keyboardDock.IsVisible))
        {
            feedback!.Text = "Choose a text or number field.";
            return;
        }
        keyboardButton!.Text = keyboardDock.IsVisible ? "Hide keyboard" : "Keyboard";
        keyboardDock.Resize(editorStage!.Height);
    }

    /// <summary>
    /// Chooses what the docked keyboard types into. A pending save or closing clears and hides it.
    /// A focused mark-up box wins when no entry was focused after it. Otherwise it uses the last
    /// focused editable entry, or the first editable entry in dictionary order.
    /// </summary>
    private void RefreshKeyboardTarget()
    {
        keyboardButton!.IsEnabled = !busy && !closing && pending is null;
        if (pending is not null || closing)
        {
            keyboardDock!.Show(false);
            keyboardDock!.SetTarget(null, "", PosKeyboardMode.Text);
            keyboardButton!.Text = "Keyboard";
            return;
        }
        if (lastEntryField is null && lastMarkup is { } focusedLevel && markups.TryGetValue(focusedLevel, out var amount))
        {
            keyboardDock!.SetTarget(amount, "Mark-up % · Price " + focusedLevel,
                PosKeyboardMode.SignedDecimal);
            return;
        }

        // Falls back when the remembered field is gone from this tab or is read-only.
        var name = lastEntryField is { } field && entries.TryGetValue(field, out var entry) && !entry.IsReadOnly
            ? field
            : entries.FirstOrDefault(x => !x.Value.IsReadOnly).Key;
        if (name is null) { keyboardDock!.SetTarget(null, "", PosKeyboardMode.Text); return; }
        var spec = CatalogItemRules.Fields.Single(x => x.Name == name);
        keyboardDock!.SetTarget(entries[name], Title(spec), KeyboardMode(spec));
    }

    /// <summary>
    /// Called when a field loses focus, completes, or is toggled. Fields with a Maximum of 1, such
    /// as check boxes, are marked as edited here so toggling them still triggers the pricing rules.
    /// </summary>
    private void CommitField(CatalogItemField spec)
    {
        if (painting || busy || pending is not null) return;
        if (spec.Maximum == 1) editedField = spec.Name;
        if (!Capture()) return;
        feedback!.Text = "Changes have not been saved yet.";
    }

    /// <summary>
    /// Opens a searchable lookup for a classification field and stores the chosen id. A section
    /// search is limited to the current department, so a department must be chosen first. The third
    /// dialog argument is false only for department and section. An early return still runs
    /// finally, which repaints the form.
    /// </summary>
    private async Task Choose(CatalogItemField spec)
    {
        if (busy || pending is not null || !Capture()) return;
        var departmentId = CatalogItemReferenceRules.LookupId(draft, "DPTO");
        if (spec.Name == "SECTION" && departmentId is null)
        {
            feedback!.Text = "Choose a department first.";
            return;
        }

        busy = true;
        try
        {
            var lookup = new CatalogClassificationDialog(Title(spec).TrimEnd(' ', '*'),
                (query, cancellation) => gateway.FindCatalogItemChoicesAsync(spec.Name,
                    query, cancellation, spec.Name == "SECTION" ? departmentId : null),
                spec.Name is not ("DPTO" or "SECTION"));
            await ShowChildDialogAsync(lookup);
            var selection = await lookup.Answer;
            if (selection is null) return;
            if (selection.Clear)
            {
                // Clearing stores "0", which Field later shows as "Choose".
                draft = draft.Set(spec.Name, "0");
                selectedNames.Remove(spec.Name);
                return;
            }
            var choice = selection.Choice!;
            draft = draft.Set(spec.Name, choice.Id.ToString(CultureInfo.InvariantCulture));
            selectedNames[spec.Name] = choice.Name;
            if (choice.Defaults is not null)
            {
                // Defaults from the choice overwrite draft fields. Their old display names are
                // dropped because they may no longer match, and tax flags are recomputed
                // afterwards.
                foreach (var pair in choice.Defaults)
                {
                    draft = draft.Set(pair.Key, pair.Value);
                    selectedNames.Remove(pair.Key);
                }
                draft = CatalogItemRules.TaxFlagsChanged(draft, taxes);
            }
            // Choosing a department resets the section mark-up to 0, and choosing a section takes
            // its mark-up. Both are then replaced by the database context read next.
            if (spec.Name == "SECTION") sectionMarkup = choice.Markup;
            else if (spec.Name == "DPTO") sectionMarkup = 0;
            // The context read has 15 seconds. It replaces all display names and the section
            // mark-up with values that match the new draft.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var context = await gateway.ReadCatalogItemContextAsync(draft, timeout.Token);
            selectedNames.Clear();
            foreach (var name in context.Names) selectedNames[name.Key] = name.Value;
            sectionMarkup = context.SectionMarkup;
        }
        catch (Exception exception)
        {
            feedback!.Text = UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            busy = false;
            PaintFields();
        }
    }

    /// <summary>
    /// Saves the item. Guards run in order: closing or a busy relation panel aborts silently;
    /// pending relation saves, unsaved relation edits and an unfinished alias save each show a
    /// reason. A Save tap during a barcode lookup is remembered and resumed afterwards. The first
    /// call builds the change; later calls resubmit the same pending change. confirmSave is false
    /// only from the keyboard dock's submit action.
    /// </summary>
    private async Task Save(bool confirmSave = true)
    {
        if (closing || ChildBusy) return;
        if (RelatedPending)
        {
            feedback!.Text = "Open the saved tab to check confirmation before saving the item.";
            return;
        }
        if (RelatedDrafts)
        {
            feedback!.Text = "Save the changes in Promotions, Vendor info or Modifiers before saving the item.";
            return;
        }
        if (aliasesPending)
        {
            feedback!.Text = "Open Aux. codes to finish its saved edit first.";
            return;
        }
        if (busy)
        {
            // Only a barcode check records the request. A Save tap during any other busy step is
            // dropped.
            if (checkingBarcode) saveAfterBarcode = true;
            return;
        }
        if (!Capture()) return;
        busy = true;
        identity.IsEnabled = fields.IsEnabled = submit!.IsEnabled = close!.IsEnabled = false;
        try
        {
            if (pending is null)
            {
                // Barcode generation applies only to a new item with the option ticked and an
                // empty barcode. Otherwise the barcode must pass ResolveBarcode, which returns
                // false when it loaded an existing item for review, and the save stops there.
                var generation = before is null && generateBarcode && draft.Text("BARCODE").Length == 0 ?
                    new CatalogBarcodeGeneration(barcodeRules.UpceToUpca, barcodeRules.RemoveUpcaCheck) : null;
                if (generation is null && !await ResolveBarcode()) return;
                // The sales enum uses 0 as "unspecified", and older databases read
                // NULL as the same unit. A POS item needs an explicit safe sold
                // unit, while the user can still change the field before saving.
                if (before is null) draft = draft.Set("UNITSALE1", "1");
                // DATEUP is set to today's date in yyyy-MM-dd form before validation. The last
                // argument tells the validator whether the barcode will be generated.
                draft = CatalogItemRules.ValidateForSave(draft.Set("DATEUP",
                    DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    generation is not null);
                // Opening stock is recorded only for a new item with a quantity above zero,
                // stamped with the local time from EmployeeClockRules.
                var opening = before is null && openingQuantity > 0
                    ? new CatalogInitialStock(openingQuantity,
                        EmployeeClockRules.LocalSecond(DateTime.Now)) : null;
                if (opening is not null) CatalogInitialStockRules.Validate(draft, opening);
                if (confirmSave)
                {
                    var confirm = new PosChoiceDialog("Save item?", draft.Text("DESCRIP") + "\nBarcode: " +
                        (generation is null ? draft.Text("BARCODE") : "Generate from the assigned item number") +
                        "\nPrice: $" + draft.Text("PRICE1") + (opening is null ? "" :
                        "\nOpening stock: " + opening.Quantity.ToString("0.00", CultureInfo.InvariantCulture)),
                        ["Save item", "Keep editing"], "Keep editing");
                    busy = true;
                    await ShowChildDialogAsync(confirm);
                    var choice = await confirm.Answer;
                    busy = false;
                    if (choice != "Save item") return;
                }
                // From here on the form is locked. If the save delegate throws, pending remains,
                // and the next Save resubmits this same change under the same operation id.
                pending = new CatalogItemSave(new CatalogItemChange(operation, target, station, cashier,
                    before, draft, taxes, null, null, opening, null, false, generation, null));
            }
            busy = true;
            identity!.IsEnabled = fields.IsEnabled = submit!.IsEnabled = close!.IsEnabled = false;
            feedback!.Text = "Saving and checking this catalog operation…";
            // The delegate's result replaces pending. If it is neither completed nor queued, the
            // editor stays open with "Check confirmation".
            pending = await save(pending.Change);
            if (pending.Completed || pending.Queued)
            {
                // A generated barcode is known only after the save, so it is shown to the user
                // before closing.
                if (pending.Completed && pending.Change.GenerateBarcode is not null)
                {
                    var assigned = new PosChoiceDialog(
                        "Item saved", pending.Result!.Text("DESCRIP") + "\nBarcode: " +
                        pending.Result.Text("BARCODE"), ["OK"], "OK");
                    await ShowChildDialogAsync(assigned);
                }
                // Finish sets closing, so the repaint-related steps in finally leave the dismissed
                // view alone. The buttons are still re-enabled there.
                await Finish(pending); return;
            }
        }
        catch (Exception exception)
        {
            feedback!.Text = UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            busy = false;
            submit!.IsEnabled = close!.IsEnabled = true;
            // After any outcome, the cancel-unsent button and the locked fields follow whether a
            // pending save remains.
            pendingCancel!.IsVisible = pending is not null;
            identity.IsEnabled = fields.IsEnabled = pending is null;
            submit.Text = pending is null ? "Save item" : "Check confirmation";
            RefreshKeyboardTarget();
        }
    }

    /// <summary>
    /// Closes the editor. Without a pending save, it closes at once. With one, it asks for
    /// confirmation, calls the cancel delegate with the operation id, and only then closes. If
    /// cancel throws, the editor stays open with the pending save and shows the error.
    /// </summary>
    private async Task CancelPending()
    {
        if (busy || closing) return;
        if (pending is null)
        {
            await Finish(null);
            return;
        }
        busy = true;
        try
        {
            var confirm = new PosChoiceDialog("Cancel unsent save?", "Check whether this operation could have been saved before discarding the pending edit.",
                ["Check and cancel", "Keep saved edit"], "Keep saved edit");
            await ShowChildDialogAsync(confirm);
            if (await confirm.Answer != "Check and cancel") return;
            await cancel(operation);
            await Finish(null);
        }
        catch (Exception exception)
        {
            feedback!.Text = UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Takes a scanned code for a new item only. It rejects codes longer than 16 characters, empty
    /// codes, and scans while busy or locked, and returns false for them. Clearing both barcode
    /// markers forces a fresh lookup, which runs in the background.
    /// </summary>
    public bool ReceiveBarcode(string code)
    {
        if (busy || closing || pending is not null || before is not null ||
            code.Length is < 1 or > 16) return false;
        normalizedBarcode = validatedBarcode = null;
        draft = draft.Set("BARCODE", code);
        if (entries.TryGetValue("BARCODE", out var box)) box.Text = code;
        _ = CheckBarcode();
        return true;
    }

    /// <summary>
    /// Validates the barcode field of a new item against the database unless that exact text
    /// already passed. Submit stays enabled during the check, so a Save tap is queued through
    /// saveAfterBarcode. The queued save resumes only if the barcode is new and the editor is still
    /// open.
    /// </summary>
    private async Task CheckBarcode()
    {
        if (busy || closing || pending is not null || before is not null ||
            !Capture() || draft.Text("BARCODE").Length == 0 ||
            validatedBarcode == draft.Text("BARCODE")) return;
        busy = checkingBarcode = true;
        identity!.IsEnabled = fields.IsEnabled = close!.IsEnabled = false;
        var valid = false;
        try { valid = await ResolveBarcode(); }
        catch (Exception exception) { feedback!.Text = UserFacingMessages.Text(exception.Message); }
        finally
        {
            busy = checkingBarcode = false;
            close!.IsEnabled = true;
            if (!closing) PaintFields();
        }
        var continueSave = saveAfterBarcode; saveAfterBarcode = false;
        if (continueSave && valid && !closing) await Save();
    }

    /// <summary>
    /// Prepares the barcode with the configured rules and looks it up by barcode. No match marks it
    /// validated and returns true. More than one match throws a conflict. Exactly one match loads
    /// that item into the form as an edit and returns false, so the caller stops and the user
    /// reviews it.
    /// </summary>
    private async Task<bool> ResolveBarcode()
    {
        if (pending is not null || before is not null || validatedBarcode == draft.Text("BARCODE")) return true;
        var submitted = draft.Text("BARCODE");
        // If the text equals the last prepared output, it is reused instead of being prepared
        // again.
        var value = normalizedBarcode is { } stored && stored == submitted ? stored
            : CatalogBarcodeRules.PreparePrimary(submitted, barcodeRules);
        draft = draft.Set("BARCODE", value);
        normalizedBarcode = value;
        if (entries.TryGetValue("BARCODE", out var box))
        {
            // The prepared value is written back while painting is set, so the entry change does
            // not count as a user edit.
            painting = true; box.Text = value; painting = false;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        feedback!.Text = "Checking barcode…";
        try
        {
            var matches = (await gateway.ReadCatalogItemsPageAsync(value,
                CatalogItemSearch.Barcode, 0, timeout.Token)).Items;
            if (matches.Count > 1)
                throw new SaleConflictException(
                    "This barcode matches multiple items. Review its existing assignments before editing.");
            if (matches.Count == 0)
            {
                validatedBarcode = value;
                feedback.Text = "New barcode · Enter the item details.";
                return true;
            }
            // A match that has disappeared by the time it is read counts as a conflict and is not
            // treated as a new barcode.
            var existing = await gateway.ReadCatalogItemAsync(
                matches[0].Id, timeout.Token) ??
                throw new SaleConflictException("The matching item changed. Check its barcode again.");
            var context = await gateway.ReadCatalogItemContextAsync(existing, timeout.Token);
            // From here on the form edits the existing item. Its opening stock is reset to 0,
            // because opening stock is offered only for new items.
            before = existing;
            draft = existing.Set("USERS", 999.ToString(CultureInfo.InvariantCulture));
            openingQuantity = 0;
            selectedNames.Clear();
            foreach (var name in context.Names) selectedNames[name.Key] = name.Value;
            sectionMarkup = context.SectionMarkup;
            validatedBarcode = draft.Text("BARCODE");
            feedback.Text = "This barcode already exists · Its item information is loaded for review.";
            PaintFields();
            return false;
        }
        catch { validatedBarcode = null; throw; }
    }

    /// <summary>
    /// Focus is deferred with Dispatch until the view is shown. A new item starts on the barcode
    /// field and an existing item on the description. Either way the whole text is selected so
    /// typing replaces it.
    /// </summary>
    protected override void OnOpened()
    {
        Dispatcher.Dispatch(() =>
        {
            if (closing || pending is not null) return;
            var focus = before is null ? "BARCODE" : "DESCRIP";
            if (!entries.TryGetValue(focus, out var box)) return;
            box.Focus();
            box.CursorPosition = 0;
            box.SelectionLength = box.Text?.Length ?? 0;
        });
    }

    /// <summary>
    /// Closes the editor with the given result. Discarding, meaning a null result, asks first when
    /// relation panels hold unsaved edits. closing is set before dismissal so handlers stop
    /// reacting, and Answer is completed afterwards.
    /// </summary>
    private async Task Finish(CatalogItemSave? result)
    {
        if (closing || ChildBusy) return;
        if (result is null && RelatedDrafts)
        {
            if (busy) return;
            busy = true;
            try
            {
                var confirm = new PosChoiceDialog("Discard item changes?", "There are unsaved changes in the item tabs.",
                    ["Discard changes", "Keep editing"], "Keep editing");
                await ShowChildDialogAsync(confirm);
                if (await confirm.Answer != "Discard changes") return;
            }
            finally
            {
                busy = false;
            }
        }
        closing = true;
        await DismissAsync();
        answer.TrySetResult(result);
    }

    /// <summary>
    /// Covers closing by any other route. It hides and clears the keyboard, and completes Answer
    /// with null unless Finish already started closing.
    /// </summary>
    protected override void OnClosed()
    {
        keyboardDock?.Show(false);
        keyboardDock?.SetTarget(null, "", PosKeyboardMode.Text);
        if (!closing) { closing = true; answer.TrySetResult(null); }
    }

    /// <summary>
    /// Builds the fixed frame with five rows: header, barcode and description row, tab strip,
    /// editor area and footer. The editor area takes the remaining height and stacks the scrolling
    /// fields above the keyboard dock. The dock can act only while nothing is busy, painting,
    /// pending or closing, and its submit calls Save without the confirmation dialog.
    /// </summary>
    private void BuildLayout()
    {
        var root = new Grid { BackgroundColor = CatalogItemVisuals.Surface, RowSpacing = 0 };
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout = root;
        AppAppearance.Preserve(layout);
        Grid header = new() { Padding = new Thickness(22, 16), BackgroundColor = CatalogItemVisuals.Header };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        VerticalStackLayout title = new() { Spacing = 2 };
        heading = CatalogItemVisuals.Label("", 25, true);
        heading.TextColor = CatalogItemVisuals.HeaderText;
        title.Add(heading);
        var caption = CatalogItemVisuals.Label("ITEMS", 11, true); caption.CharacterSpacing = 2;
        caption.TextColor = CatalogItemVisuals.HeaderText;
        title.Add(caption); header.Add(title);
        // Closing while busy is ignored, so a running save or lookup cannot be left without its
        // view.
        close = CatalogItemVisuals.Button("×", () => { if (!busy) _ = Finish(null); },
            "neutral", 16);
        close.WidthRequest = 48; SemanticProperties.SetDescription(close, "Close item editor");
        header.Add(close, 1);
        layout.Add(header);

        identity.Margin = new Thickness(22, 18, 22, 12);
        layout.Add(identity, 0, 1);

        HorizontalStackLayout tabHost = new()
        {
            Spacing = 8, Padding = new Thickness(22, 0, 22, 12)
        };
        // Every tab is a button that calls SelectTab. Aux. codes opens a dialog instead of
        // switching the page.
        foreach (var tab in new[] { "Information", "Status", "Promotions", "Vendor info",
            "Aux. codes", "Modifiers" })
        {
            var button = CatalogItemVisuals.Button(tab, () => _ = SelectTab(tab), "neutral", 16);
            button.WidthRequest = 155; button.HeightRequest = 46;
            tabs.Add(tab, button); tabHost.Add(button);
        }
        layout.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = tabHost }, 0, 2);
        fields.Margin = new Thickness(22, 2, 22, 18);
        editorStage = new() {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        editorStage.Add(new ScrollView { Content = fields,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always });
        keyboardDock = new(() => !busy && !closing && !painting && pending is null && !ChildBusy,
            () => _ = Save(false));
        editorStage.Add(keyboardDock, 0, 1);
        layout.Add(editorStage, 0, 3);
        // The dock is resized whenever the editor area changes height, and Reflow runs whenever
        // the whole card changes size.
        editorStage.SizeChanged += (_, _) => keyboardDock.Resize(editorStage.Height);
        VerticalStackLayout footer = new() { Spacing = 10, Padding = new Thickness(22, 14),
            BackgroundColor = CatalogItemVisuals.Panel };
        feedback = CatalogItemVisuals.Label(pending is null ? "Review the item details before saving." : "Check confirmation to finish the saved edit.",
            14, false, true);
        footer.Add(feedback);
        Grid actions = new() { ColumnSpacing = 10 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        keyboardButton = CatalogItemVisuals.Button("Keyboard", ToggleKeyboard, "neutral", 16);
        actions.Add(keyboardButton);
        pendingCancel = CatalogItemVisuals.Button("Cancel unsent save", () => _ = CancelPending(),
            "red", 14);
        pendingCancel.HorizontalOptions = LayoutOptions.End;
        actions.Add(pendingCancel, 1);
        actions.Add(CatalogItemVisuals.Button("Cancel", () => { if (!busy) _ = Finish(null); },
            "red", 16), 2);
        submit = CatalogItemVisuals.Button(pending is null ? "Save item" : "Check confirmation",
            () => _ = Save(), "primary", 16);
        submit.MinimumWidthRequest = 180; actions.Add(submit, 3);
        footer.Add(actions);
        layout.Add(footer, 0, 4);
        layout.SizeChanged += (_, _) => Reflow();
        SetCard(layout, 1180, 860);
    }

    /// <summary>
    /// Opens the alternate-barcode editor for a saved item. A new item has no id yet, so it gets a
    /// message instead. Afterwards it records whether the alias page left a save waiting for
    /// confirmation.
    /// </summary>
    private async Task OpenAliases()
    {
        // The alias editor has its own Save button. At this point the main
        // form has already been captured, so opening it cannot discard draft
        // edits and alternate barcodes remain outside the primary item save.
        if (busy || pending is not null || editAliases is null || !Capture()) return;
        if (before is null)
        {
            feedback!.Text = "Save the new item before adding alternate barcodes.";
            return;
        }
        busy = true;
        try
        {
            var aliases = await editAliases(before.Id);
            await ShowChildDialogAsync(aliases);
            var result = await aliases.Answer;
            aliasesPending = aliases.HasPendingSave;
            feedback!.Text = aliasesPending
                ? "The alternate-code edit needs confirmation. Open Aux. codes to finish it."
                : result?.Completed == true
                    ? "Alternate barcodes saved. Item details remain open for editing."
                    : "Item details remain open for editing.";
        }
        catch (Exception exception)
        {
            feedback!.Text = UserFacingMessages.Text(exception.Message);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Rebuilds every field control for the current tab from the draft. All control maps are
    /// cleared first, so they hold only the controls now on screen. The barcode and description row
    /// appears on every tab.
    /// </summary>
    private void PaintFields()
    {
        // PaintFields chooses pickers and entries while binding the form. A
        // user SelectedIndexChanged event can run synchronously in the middle
        // of that setup, then be cleared when Children.Clear repaints it.
        painting = true;
        try
        {
            heading!.Text = before is null ? "New item" : "Edit item";
            fields.Children.Clear(); identity.Children.Clear();
            responsive.Clear(); markups.Clear(); entries.Clear(); checks.Clear(); choices.Clear();
            existingChoices.Clear();
            identity.Add(Field("BARCODE", "UPC / Barcode *"));
            identity.Add(Field("DESCRIP", "Description *"), 1);
            foreach (var pair in tabs) CatalogItemVisuals.Tab(pair.Value, pair.Key == group);
            pendingCancel!.IsVisible = pending is not null;
            if (group == "Information")
            {
                Section("Classification", "Department and section are required.", "DPTO", "CATEGORY", "VENDOR", "SECTION", "FAMILY", "MIX", "KDS", "SELECTION", "ADDPLUSTAX", "REFERENCE", "LOCATION");
                Section("Cost and units", "", "MARKUPDEF", "CASEQTY", "CASECOST", "COST", "VOLUMEN", "UNIT", "UNITSYMBOL", "UNITPRICE", "MEASURE");
                var attributeNames = new List<string> { "FOODSTAMP", "WIC", "DELI", "KIT", "QTY_ASK",
                    "PRICE_ASK", "CONTROLLED" };
                // For example, with only Rate1 above zero and TAX3 stored as "1", the section
                // shows TAX1 and TAX3.
                decimal[] taxRates = [taxes.Rate1, taxes.Rate2, taxes.Rate3, taxes.Rate4,
                    taxes.Rate5];
                // Only show configured taxes, plus a stored nonzero flag for review.
                for (var i = 1; i <= 5; i++)
                    if (taxRates[i - 1] > 0 || draft.Text("TAX" + i) == "1") attributeNames.Add("TAX" + i);
                attributeNames.Add("SERIAL");
                Section("POS and tax behavior", "", attributeNames.ToArray());
                PriceLists();
                if (before is null) NewItemOptions();
            }
            else if (KindFor(group) is { } kind)
            {
                RelationFields(kind);
            }
            else
            { Section("Status", "", "POINT_BONUS", "XSORT", "DATECREATED", "DATEUP", "USERS", "MAXONHAND", "MINONHAND", "ORDER_POINT", "NOTDISCOUNT");
                Section("Image and references", "", "IMAGE_PATH", "NUMSTOCK1", "NUMSTOCK2", "NUMSTOCK3");
                fields.Add(CatalogItemVisuals.Button("Choose picture / Import / Paste / Camera",
                    () => _ = ChooseImage(), "primary", 16));
            }
            // The fields are enabled only with no pending save and nothing busy, and the new
            // section grids are laid out at once.
            identity.IsEnabled = fields.IsEnabled = pending is null && !busy; Reflow();
        }
        finally
        {
            painting = false;
            // Retargets the keyboard in finally, because the entries it pointed to were just
            // replaced.
            RefreshKeyboardTarget();
        }
    }

    /// <summary>
    /// Builds a titled card whose field views are created now. Their placement in the grid waits
    /// for Reflow, with a preferred width of three columns.
    /// </summary>
    private void Section(string title, string description, params string[] names)
    {
        VerticalStackLayout section = new() { Spacing = 14 };
        section.Add(CatalogItemVisuals.Label(title, 18, true));
        if (description.Length > 0) section.Add(CatalogItemVisuals.Label(description, 13, false, true));
        Grid grid = new() { ColumnSpacing = 14, RowSpacing = 14 };
        responsive.Add((grid, names.Select(name => Field(name)).ToArray(), 3));
        section.Add(grid); fields.Add(CatalogItemVisuals.Card(section));
    }

    /// <summary>
    /// Places each section's views into rows. A measured width below 740 uses two columns; an
    /// unmeasured width of 0 keeps the preferred count. A grid that already has the right columns
    /// and all its items is skipped. For example, 11 items in 3 columns fill 4 rows, and item 7
    /// goes to column 1, row 2.
    /// </summary>
    private void Reflow()
    {
        foreach (var item in responsive)
        {
            var columns = layout!.Width is > 0 and < 740 ? 2 : item.Columns;
            if (item.Grid.ColumnDefinitions.Count == columns &&
                item.Grid.Children.Count == item.Items.Length) continue;
            item.Grid.Children.Clear(); item.Grid.RowDefinitions.Clear(); item.Grid.ColumnDefinitions.Clear();
            for (var c = 0; c < columns; c++) item.Grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (var index = 0; index < item.Items.Length; index++)
            {
                if (index % columns == 0) item.Grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                item.Grid.Add(item.Items[index], index % columns, index / columns);
            }
        }
    }

    /// <summary>
    /// Screen labels for fields whose stored name differs from the wording shown. Other fields use
    /// the title from their spec.
    /// </summary>
    private static string Title(CatalogItemField spec) => spec.Name switch
    {
        "DPTO" => "Department *", "SECTION" => "Section *", "FAMILY" => "Group",
        "MIX" => "Mix & Match", "ADDPLUSTAX" => "Tare weight", "KIT" => "Prompt name",
        "CONTROLLED" => "Multi-price", "SERIAL" => "CAS PLU type", "VOLUMEN" => "Volume",
        "UNIT" => "Unit", "MARKUPDEF" => "Default mark-up %", "FOODSTAMP" => "EBT food",
        "WIC" => "WIC", "XSORT" => "Sort order", _ => spec.Title
    };

    /// <summary>
    /// Builds the view for one field. A field is locked when its spec is read-only, a save is
    /// pending, it is the barcode of an existing item, or it is UNITNAME1 while CONTROLLED is not
    /// "1". The view is a check box, a lookup button, a picker or a text entry.
    /// </summary>
    private View Field(string field, string? title = null)
    {
        var spec = CatalogItemRules.Fields.Single(x => x.Name == field);
        var locked = spec.ReadOnly || pending is not null ||
            (before is not null && field == "BARCODE") ||
            (field == "UNITNAME1" && draft.Text("CONTROLLED") != "1");
        VerticalStackLayout stack = new() { Spacing = 6 };
        var label = title ?? Title(spec);
        // A check box is used only when a single-value decimal field stores exactly "0" or "1".
        // Any other stored value appears as an entry, so it is not lost.
        if (spec.Maximum == 1 && spec.Kind == CatalogFieldKind.Decimal && draft.Text(field) is "0" or "1")
        {
            CheckBox check = new()
            { IsChecked = draft.Text(field) == "1", IsEnabled = !locked,
                Color = CatalogItemVisuals.Accent, WidthRequest = 42 };
            checks[field] = check; check.CheckedChanged += (_, _) => { if (!painting) CommitField(spec); };
            // Do not reuse the generic 50px input style here: a portrait
            // checkbox glyph is taller than that and can clip over the label.
            Grid row = new() { ColumnSpacing = 6, MinimumHeightRequest = 52 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Add(check);
            row.Add(CatalogItemVisuals.Label(label, 14, false), 1);
            SemanticProperties.SetDescription(check, label);
            stack.Add(CatalogItemVisuals.Card(row, new(5, 0)));
            return stack;
        }
        stack.Add(CatalogItemVisuals.Label(label, 13, true, true));
        // Lookup fields open Choose. The button shows the known name, "Choose" for "0", or "#"
        // plus the stored id.
        if (field is "DPTO" or "SECTION" or "CATEGORY" or "FAMILY" or "VENDOR" or "SELECTION"
            or "KDS" or "MIX" or "ADDPLUSTAX")
        {
            var selected = selectedNames.TryGetValue(field, out var name)
                ? name : draft.Text(field) == "0" ? "Choose" : "#" + draft.Text(field);
            var button = CatalogItemVisuals.Button(selected + "  ▾",
                () => _ = Choose(spec), "neutral", 15);
            button.IsEnabled = !locked; SemanticProperties.SetDescription(button, label + ": " + selected);
            stack.Add(button);
        }
        else if (field is "UNIT" or "MEASURE" or "SERIAL")
        {
            var values = field switch
            {
                "UNIT" => new List<string> { "None", "Ounce", "Pound", "Fluid ounce", "Pint", "Quart", "Gallon", "Milliliter", "Liter", "Count" },
                "SERIAL" => new List<string> { "NONE", "WEIGHT PRICE", "COUNT PRICE", "PCS PRICE" },
                _ => new List<string> { "None", "Each", "Case pack", "Kit", "Pound", "Ounce", "Bottle", "Count", "Boxes" }
            };
            var current = draft.Text(field);
            // A stored value that is not an index into the list gets an extra entry. For example,
            // UNIT stored as "12" adds "Existing value (12)" at index 10 and remembers that pair.
            if (!int.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
                index < 0 || index >= values.Count)
            {
                values.Add("Existing value (" + current + ")");
                index = values.Count - 1; existingChoices[field] = (index, current);
            }
            var picker = new Picker { ItemsSource = values, SelectedIndex = index, IsEnabled = !locked,
                TextColor = CatalogItemVisuals.Ink, TitleColor = CatalogItemVisuals.Muted,
                BackgroundColor = CatalogItemVisuals.Panel, FontSize = 16, HeightRequest = 49 };
            choices[field] = picker;
            picker.SelectedIndexChanged += (_, _) =>
            {
                if (painting || busy || pending is not null) return;
                editedField = field;
                CommitField(spec);
            };
            // Pickers take no typed input, so focusing one clears the keyboard target.
            picker.Focused += (_, _) => keyboardDock!.SetTarget(null, "", PosKeyboardMode.Text);
            SemanticProperties.SetDescription(picker, label);
            stack.Add(CatalogItemVisuals.Card(picker, new(0)));
        }
        else stack.Add(Input(spec, locked));
        return stack;
    }

    /// <summary>
    /// Builds a text entry bound to one field. Text fields are limited to the spec length, and
    /// numeric fields to 20 characters. Focus makes it the keyboard target. Typing marks it edited,
    /// and leaving or completing it commits it.
    /// </summary>
    private View Input(CatalogItemField spec, bool locked)
    {
        Entry input = new()
        { Text = draft.Text(spec.Name), IsReadOnly = locked,
          Keyboard = spec.Kind is CatalogFieldKind.Decimal or CatalogFieldKind.Decimal ? Keyboard.Numeric : Keyboard.Default,
          MaxLength = spec.Kind == CatalogFieldKind.Text ? spec.Length : 20 };
        entries[spec.Name] = input;
        SemanticProperties.SetDescription(input, Title(spec));
        input.Focused += (_, _) =>
        {
            if (locked)
            {
                keyboardDock!.SetTarget(null, "", PosKeyboardMode.Text);
                return;
            }
            lastEntryField = spec.Name;
            lastMarkup = null;
            keyboardDock!.SetTarget(input, Title(spec), KeyboardMode(spec));
        };
        input.TextChanged += (_, _) =>
        {
            if (!painting && !locked) editedField = spec.Name;
        };
        input.Unfocused += (_, _) =>
        {
            if (painting || busy || pending is not null) return;
            CommitField(spec);
            // On a new item, leaving the barcode field also runs the database check. The check is
            // dispatched to run after the focus change finishes.
            if (spec.Name == "BARCODE" && before is null) Dispatcher.Dispatch(() => _ = CheckBarcode());
        };
        input.Completed += (_, _) =>
        {
            CommitField(spec);
            if (spec.Name == "BARCODE" && before is null) _ = CheckBarcode();
        };
        return CatalogItemVisuals.Input(input);
    }

    /// <summary>
    /// Builds the five-level price table. Columns are levels 1 to 5, and rows are unit name,
    /// quantity, mark-up and price, with the row labels in column 0. Level 1's quantity is always
    /// read-only. Its unit name is editable only when CONTROLLED is "1". The 900-pixel minimum
    /// width scrolls sideways on narrow screens.
    /// </summary>
    private void PriceLists()
    {
        VerticalStackLayout section = new() { Spacing = 12 };
        section.Add(CatalogItemVisuals.Label("Prices", 18, true));
        Grid grid = new() { RowSpacing = 8, ColumnSpacing = 8, MinimumWidthRequest = 900 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(130)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var row = 0; row < 5; row++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var headers = new[] { "Unit name", "Qty sale", "Mark-up %", "Price sale" };
        for (var c = 0; c < headers.Length; c++)
        { var header = CatalogItemVisuals.Label(headers[c], 14, true, true); if (c == 3) header.TextColor = CatalogItemVisuals.Accent; grid.Add(header, 0, c + 1); }
        for (var level = 1; level <= 5; level++)
        {
            var level1 = level == 1;
            var unitName = CatalogItemRules.Fields.Single(x => x.Name == "UNITNAME" + level);
            var qty = CatalogItemRules.Fields.Single(x => x.Name == "UNITSALE" + level);
            var price = CatalogItemRules.Fields.Single(x => x.Name == "PRICE" + level);
            var levelLabel = CatalogItemVisuals.Label("Price " + level, 15, true, false);
            levelLabel.HorizontalTextAlignment = TextAlignment.Center;
            grid.Add(CatalogItemVisuals.Card(levelLabel, new(8, 10)), level, 0);
            grid.Add(Input(unitName, pending is not null || (level1 && draft.Text("CONTROLLED") != "1")), level, 1);
            grid.Add(Input(qty, pending is not null || level1), level, 2);
            grid.Add(MarkupInput(level), level, 3);
            grid.Add(Input(price, pending is not null), level, 4);
        }
        section.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal,
            Content = grid }); fields.Add(CatalogItemVisuals.Card(section));
    }

    /// <summary>
    /// Shown only for new items. The opening stock button displays the quantity and opens
    /// OpeningStock. The check box sets whether Save asks for a generated barcode; it is ignored
    /// while painting, busy or pending.
    /// </summary>
    private void NewItemOptions()
    {
        VerticalStackLayout stack = new() { Spacing = 12 };
        stack.Add(CatalogItemVisuals.Label("New item", 18, true));
        Grid grid = new() { ColumnSpacing = 18 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        VerticalStackLayout opening = new() { Spacing = 6 };
        opening.Add(CatalogItemVisuals.Label("Opening stock", 13, true, true));
        opening.Add(CatalogItemVisuals.Button(openingQuantity.ToString("0.00", CultureInfo.InvariantCulture),
            () => _ = OpeningStock(), "neutral", 16));
        grid.Add(opening);
        HorizontalStackLayout generateBox = new()
        { Spacing = 6, VerticalOptions = LayoutOptions.End, HeightRequest = 52 };
        var generate = new CheckBox { IsChecked = generateBarcode, IsEnabled = pending is null,
            Color = CatalogItemVisuals.Accent };
        generate.CheckedChanged += (_, _) => { if (!painting && !busy && pending is null) generateBarcode = generate.IsChecked; };
        generateBox.Add(generate); generateBox.Add(CatalogItemVisuals.Label("Generate barcode"));
        grid.Add(generateBox, 1);
        stack.Add(grid); fields.Add(CatalogItemVisuals.Card(stack));
    }

    /// <summary>
    /// Shows the mark-up for one price level, computed from the draft. Typing marks the level
    /// edited, and leaving or completing the box captures it. The keyboard target uses signed
    /// decimals so negative mark-ups can be entered.
    /// </summary>
    private View MarkupInput(int level)
    {
        var input = new Entry
        { Text = CatalogItemEditorRules.Markup(draft, level).ToString("0.00", CultureInfo.InvariantCulture),
          Keyboard = Keyboard.Numeric, MaxLength = 12,
          IsReadOnly = pending is not null };
        markups[level] = input;
        SemanticProperties.SetDescription(input, "Mark-up percentage " + level);
        input.Focused += (_, _) =>
        {
            lastMarkup = level;
            lastEntryField = null;
            keyboardDock!.SetTarget(input, "Mark-up % · Price " + level,
                PosKeyboardMode.SignedDecimal);
        };
        input.TextChanged += (_, _) => { if (!painting && pending is null) editedMarkup = level; };
        input.Completed += (_, _) => CommitField();
        input.Unfocused += (_, _) => CommitField();
        return CatalogItemVisuals.Input(input);
    }

    /// <summary>
    /// Commits mark-up edits. It leaves editedField alone, so only the typed mark-up level is
    /// applied.
    /// </summary>
    private void CommitField()
    {
        if (painting || busy || pending is not null) return;
        if (!Capture()) return;
        feedback!.Text = "Changes have not been saved yet.";
    }

    /// <summary>
    /// Turns the typed mark-up of the edited level into prices through
    /// CatalogItemEditorRules.WithMarkup. Only a leading sign and a decimal point are allowed, with
    /// a comma read as a point. For example, "-2,5" parses as -2.5. A parse failure throws
    /// ArgumentException, which Capture shows as a message.
    /// </summary>
    private CatalogItem CaptureMarkup(CatalogItem item)
    {
        if (editedMarkup is not { } level || !markups.TryGetValue(level, out var input)) return item;
        if (!decimal.TryParse(input.Text?.Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var markup))
            throw new ArgumentException("Enter a valid mark-up percentage.");
        return CatalogItemEditorRules.WithMarkup(item, level, markup, taxes);
    }

    /// <summary>
    /// Recomputes every mark-up box from the draft except the focused one, so text being typed is
    /// not overwritten.
    /// </summary>
    private void RefreshMarkup()
    {
        foreach (var pair in markups)
            if (!pair.Value.IsFocused)
                pair.Value.Text = CatalogItemEditorRules.Markup(draft, pair.Key).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Set by the relation panels' callback when they change something.
    /// </summary>
    public bool RelatedChanged { get; private set; }

    /// <summary>
    /// Relation panels keyed by kind. Each is created at most once and then reused on later visits
    /// to its tab.
    /// </summary>
    private readonly Dictionary<CatalogItemRelationKind, CatalogItemRelationsPanel> relationPanels = [];
    private readonly Func<int, CatalogItemRelationKind, Func<PosModalView, Task>, Action,
        Task<CatalogItemRelationsPanel>>? relationFactory;

    /// <summary>
    /// These three checks cover every loaded panel. Any busy, pending or unsaved panel blocks the
    /// matching editor actions.
    /// </summary>
    private bool ChildBusy => relationPanels.Values.Any(x => x.Busy);
    private bool RelatedPending => relationPanels.Values.Any(x => x.HasPendingSave);
    private bool RelatedDrafts => relationPanels.Values.Any(x => x.HasUnsavedChanges);

    private static CatalogItemRelationKind? KindFor(string tab) => tab switch
    {
        "Promotions" => CatalogItemRelationKind.Promotions,
        "Vendor info" => CatalogItemRelationKind.Vendors,
        "Modifiers" => CatalogItemRelationKind.Modifiers,
        _ => null
    };

    /// <summary>
    /// Switches tabs after capturing the current one, so its edits survive the repaint. For a saved
    /// item, a relation panel is created the first time its tab opens. If creation fails, no panel
    /// is stored, and the tab shows a Load button that retries.
    /// </summary>
    private async Task SelectTab(string tab)
    {
        if (busy || ChildBusy || !Capture()) return;
        if (tab == "Aux. codes") { await OpenAliases(); return; }
        group = tab;
        if (KindFor(tab) is { } kind && before is not null && relationFactory is not null &&
            !relationPanels.ContainsKey(kind))
        {
            busy = true; feedback!.Text = "Loading " + tab + "…";
            try
            {
                // The panel gets the item id, a way to show dialogs as children of this editor,
                // and a callback that sets RelatedChanged.
                relationPanels[kind] = await relationFactory(
                    before.Id, kind, p => ShowChildDialogAsync(p), () => RelatedChanged = true);
            }
            catch (Exception exception) { feedback!.Text = CatalogItemDiagnostics.Describe(exception, "Opening " + tab); }
            finally { busy = false; }
        }
        PaintFields();
    }

    /// <summary>
    /// Shows the loaded panel. A new item instead gets a note to save first, and a failed load gets
    /// a button that retries SelectTab.
    /// </summary>
    private void RelationFields(CatalogItemRelationKind kind)
    {
        if (relationPanels.TryGetValue(kind, out var panel))
        {
            fields.Add(panel);
            return;
        }
        if (before is null)
        {
            fields.Add(CatalogItemVisuals.Card(CatalogItemVisuals.Label(
                "Save the new item before adding " + CatalogItemRelationRules.Title(kind).ToLowerInvariant() + ".",
                17)));
            return;
        }
        fields.Add(CatalogItemVisuals.Button("Load " + CatalogItemRelationRules.Title(kind),
            () => _ = SelectTab(group), "primary", 16));
    }

    /// <summary>
    /// Opens the picture picker for the current IMAGE_PATH. A returned relative path is stored in
    /// the draft only and is applied by the next item save. The repaint in finally refreshes the
    /// Status tab with the new path.
    /// </summary>
    private async Task ChooseImage()
    {
        if (busy || ChildBusy || pending is not null || !Capture()) return;
        busy = true;
        try
        {
            var picker = new CatalogItemImagePickerPage(gateway,
                draft.Text("IMAGE_PATH"), station, cashier);
            await ShowChildDialogAsync(picker);
            if (await picker.Answer is { } relative)
            {
                draft = draft.Set("IMAGE_PATH", relative);
                feedback!.Text = "Picture selected. Save the item to apply it.";
            }
        }
        catch (Exception exception)
        {
            feedback!.Text = CatalogItemDiagnostics.Describe(exception, "Choosing the item picture");
        }
        finally
        {
            busy = false;
            PaintFields();
        }
    }
}
