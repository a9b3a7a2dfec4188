/*
 * Runs a modal editor for an item's alternate barcodes, where each code carries a price level
 * index. Scanned or typed codes are prepared, checked for duplicates and validated against the
 * item before they join a normalized draft list. Save asks for confirmation, wraps the edit in a
 * CatalogItemSave and hands it to the save delegate. While a save is pending, editing is locked
 * and the submit button resubmits that same change instead. The busy and closing flags keep
 * dialogs, awaits and dismissal from overlapping, and Answer completes once, with the finished or
 * queued save or with null.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogBarcodesPage : PosModalView, IPosBarcodeReceiver
{
    /// <summary>
    /// The picker's selected index becomes CatalogBarcode.Presentation, and the converter maps it
    /// back to one of these names; index 0 is the choice the status text describes as using the
    /// station price.
    /// </summary>
    private static readonly string[] PriceChoices =
    ["None", "Price1", "Price2", "Price3", "Price4", "Price5"];

    /// <summary>
    /// Asynchronous continuations keep code awaiting Answer from running inline inside Finish or
    /// OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<CatalogItemSave?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    private readonly Func<Guid, Task> cancel;
    private readonly CatalogItemChange initial;
    private readonly BarcodeRules rules;
    private readonly Entry code;
    private readonly Picker presentation;
    private readonly CollectionView list;
    private readonly Label status;
    private readonly PosButton add;
    private readonly PosButton remove;
    private readonly PosButton submit;
    private readonly PosButton close;
    private List<CatalogBarcode> draft;
    /// <summary>
    /// A save already begun, either passed in to resume it or created by Save; while it is set, the
    /// editing controls stay disabled and the submit button reads "Check confirmation".
    /// </summary>
    private CatalogItemSave? pending;
    /// <summary>
    /// Set across awaited dialogs and saves so that other handlers ignore input until they finish.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once by Finish or OnClosed, so Answer is resolved a single time and nothing repaints
    /// after dismissal.
    /// </summary>
    private bool closing;

    public Task<CatalogItemSave?> Answer => answer.Task;
    /// <summary>
    /// Reads pending into a local so all three checks apply to the same instance.
    /// </summary>
    public bool HasPendingSave { get { var save = pending; return save != null && !save.Completed && !save.Cancelled; } }

    public CatalogBarcodesPage(CatalogItemChange initial, BarcodeRules rules,
        Func<CatalogItemChange, Task<CatalogItemSave>> save,
        Func<Guid, Task> cancel, CatalogItemSave? pending = null)
    {
        this.initial = initial;
        this.rules = rules;
        this.save = save;
        this.cancel = cancel;
        this.pending = pending;
        // When a pending save is resumed, the draft starts from its desired barcodes rather than
        // the initial ones.
        draft = CatalogBarcodeRules.Normalize((pending?.Change ?? initial).Barcodes.Desired)
            .ToList();

        var card = new Grid
        {
            Padding = 24,
            RowSpacing = 12,
            RowDefinitions =
            {
                new(GridLength.Auto),
                new(GridLength.Auto),
                new(GridLength.Auto),
                new(GridLength.Star),
                new(GridLength.Auto),
                new(GridLength.Auto),
                new(GridLength.Auto)
            }
        };

        card.Add(PosTheme.Text("Alternate barcodes", 28, bold: true));
        card.Add(PosTheme.Text(
            $"{initial.Desired.Text("DESCRIP")}\nPrimary barcode: {initial.Desired.Text("BARCODE")}",
            18, "#BCD9EB"), 0, 1);

        var entry = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new(GridLength.Star),
                new(new(210)),
                new(new(110))
            }
        };
        code = new Entry
        {
            Placeholder = "Scan or enter barcode…",
            MaxLength = 16,
            MinimumHeightRequest = 54,
            FontSize = 22,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#A8C8DE"),
            BackgroundColor = PosTheme.C("#163149")
        };
        presentation = new Picker
        {
            TextColor = Colors.White,
            FontSize = 18,
            BackgroundColor = PosTheme.C("#163149"),
            ItemsSource = PriceChoices,
            SelectedIndex = 0
        };
        add = new PosButton("Add", "blue", null, 18, Add, false)
        {
            HeightRequest = 54
        };
        entry.Add(code);
        entry.Add(presentation, 1, 0);
        entry.Add(add, 2, 0);
        card.Add(entry, 0, 2);
        // Pressing Enter in the entry adds the code, the same as the Add button.
        code.Completed += (_, _) => Add();

        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = new DataTemplate(() =>
            {
                var row = new Grid
                {
                    Padding = 14,
                    ColumnDefinitions =
                    {
                        new(GridLength.Star),
                        new(GridLength.Star)
                    }
                };
                var caption = PosTheme.Text("", 22, bold: true);
                caption.SetBinding(Label.TextProperty, nameof(CatalogBarcode.Code));
                row.Add(caption);
                var detail = PosTheme.Text("", 18, "#BCD9EB");
                // Shows the presentation index as its price choice name through the converter.
                detail.SetBinding(Label.TextProperty,
                    new Binding(nameof(CatalogBarcode.Presentation),
                        converter: PriceChoiceConverter.Instance));
                row.Add(detail, 1, 0);
                // The Normal and Selected states in the CommonStates group change the row
                // background when it is selected.
                var states = new VisualStateGroup { Name = "CommonStates" };
                foreach (var (state, color) in new[]
                {
                    ("Normal", "#102A3E"), ("Selected", "#24587C")
                })
                {
                    var normal = new VisualState { Name = state };
                    normal.Setters.Add(new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = PosTheme.C(color)
                    });
                    states.States.Add(normal);
                }
                VisualStateManager.SetVisualStateGroups(row, new VisualStateGroupList { states });
                return row;
            })
        };
        card.Add(list, 0, 3);

        // An on-screen keyboard that types into the code entry; it stays hidden until the Keyboard
        // button toggles it.
        var keyboard = new PosTextKeyboard(code)
        {
            IsVisible = false
        };
        card.Add(keyboard, 0, 4);
        status = PosTheme.Text(
            "None uses the station price. Review changes, then save.", 16, "#A8C8DE");
        card.Add(status, 0, 5);
        var buttons = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new(GridLength.Star),
                new(GridLength.Star),
                new(GridLength.Star),
                new(GridLength.Star),
                new(GridLength.Star)
            }
        };
        remove = new PosButton("Delete selected", "red", "trash", 16, () =>
        {
            // Deleting changes only the draft and is ignored while busy or while a save is
            // pending.
            if (busy || pending != null || list.SelectedItem is not CatalogBarcode row) return;
            draft.Remove(row);
            Paint();
            status.Text = "Barcode removed from the draft · Save to confirm.";
        })
        { MinimumHeightRequest = 64, IsEnabled = false };
        remove.SetFontSize(16);
        submit = new PosButton(pending == null ? "Save barcodes" : "Check confirmation",
            "green", null, 17, () => _ = Save()) { MinimumHeightRequest = 64 };
        close = new PosButton("Close", "red", null, 18, () =>
        {
            if (!busy) _ = Finish(null);
        }) { MinimumHeightRequest = 64 };
        buttons.Add(remove);
        buttons.Add(submit, 1, 0);
        buttons.Add(new PosButton("Cancel unsent save", "slate", null, 15, () => _ = Cancel())
        { MinimumHeightRequest = 64 }, 2, 0);
        buttons.Add(new PosButton("Keyboard", "blue", null, 17, () =>
        {
            if (busy || pending != null) return;
            keyboard.IsVisible = !keyboard.IsVisible;
            code.Focus();
        }) { MinimumHeightRequest = 64 }, 3, 0);
        buttons.Add(close, 4, 0);
        card.Add(buttons, 0, 6);

        SetCard(card, 1020, 710);
        // Delete is enabled only while a row is selected and editing is allowed; Paint clears the
        // selection and disables it again.
        list.SelectionChanged += (_, _) => remove.IsEnabled = !busy && pending == null &&
            list.SelectedItem is CatalogBarcode;
        Paint();
    }

    private void Paint()
    {
        // Passing a fresh array means later changes to the draft appear only after the next Paint.
        list.SelectedItem = null;
        list.ItemsSource = draft.ToArray();
        // Editing controls need the page to be idle with no pending save, while submit and close
        // only need it to be idle.
        code.IsEnabled = presentation.IsEnabled = add.IsEnabled = !busy && pending == null;
        remove.IsEnabled = false;
        submit.IsEnabled = close.IsEnabled = !busy;
        submit.Caption = pending == null ? "Save barcodes" : "Check confirmation";
    }

    private void Add()
    {
        if (busy || pending != null || closing) return;
        try
        {
            // Prepare can throw, and the catch below shows its message in the status label.
            var value = CatalogBarcodeRules.Prepare(code.Text ?? "", rules);
            // Codes are compared after preparation, so the same code with a different price level
            // is rejected rather than replaced.
            if (draft.Any(x => x.Code == value))
            {
                status.Text = "This barcode is already listed. Delete its old entry before changing the price level.";
                return;
            }
            // The candidate list is validated before it replaces the draft, so a rejected code
            // leaves the draft unchanged.
            var next = draft.Append(new CatalogBarcode(value, presentation.SelectedIndex)).ToArray();
            CatalogBarcodeRules.Validate(
                initial.Desired, new CatalogBarcodeEdit(initial.Barcodes.Before, next));
            draft = CatalogBarcodeRules.Normalize(next).ToList();
            code.Text = "";
            Paint();
            // Paint cleared the selection, so the new row is looked up by its code in the
            // normalized draft, then selected and scrolled into view.
            list.SelectedItem = draft.Single(x => x.Code == value);
            list.ScrollTo(list.SelectedItem);
            status.Text = "Barcode added to the draft · Save to confirm.";
        }
        catch (Exception error)
        {
            status.Text = UserFacingMessages.Text(error.Message);
        }
        finally
        {
            // Focus returns to the entry even after an error, so the next scan lands there.
            code.Focus();
        }
    }

    private async Task Save()
    {
        if (busy || closing) return;
        try
        {
            if (pending == null)
            {
                // If the draft's fingerprint matches the original list, nothing changed, and the
                // page closes with a null answer without saving.
                if (CatalogBarcodeRules.Fingerprint(draft) ==
                    CatalogBarcodeRules.Fingerprint(initial.Barcodes.Before))
                {
                    await Finish(null);
                    return;
                }
                var desired = new CatalogBarcodeEdit(
                    initial.Barcodes.Before,
                    CatalogBarcodeRules.Normalize(draft));
                CatalogBarcodeRules.Validate(initial.Desired, desired);
                var confirm = new PosChoiceDialog(
                    "Save alternate barcodes?",
                    "These codes will select this item at the POS. Its current sale lines will keep their original values.",
                    ["Save barcodes", "Keep editing"], "Keep editing");
                // Busy stays set while the confirmation dialog is open, so other buttons and scans
                // are ignored until it is answered.
                busy = true;
                await ShowChildDialogAsync(confirm);
                var choice = await confirm.Answer;
                busy = false;
                if (choice != "Save barcodes") return;
                // The pending save is created before the save call, so if the call throws, the
                // page stays in "Check confirmation" mode and resubmits this same change.
                pending = new CatalogItemSave(initial with { Barcodes = desired });
            }
            busy = true;
            Paint();
            status.Text = "Saving and checking the barcode list…";
            // The returned save replaces pending; the page closes only when it is completed or
            // queued, and otherwise stays open to check again.
            pending = await save(pending.Change);
            if (pending.Completed || pending.Queued) await Finish(pending);
        }
        catch (Exception error)
        {
            status.Text = UserFacingMessages.Text(error.Message);
        }
        finally
        {
            // Clears busy and repaints on every path unless the page is already closing.
            busy = false;
            if (!closing) Paint();
        }
    }

    private async Task Cancel()
    {
        if (busy || closing) return;
        // With nothing pending, cancelling just closes the page with a null answer.
        if (pending == null)
        {
            await Finish(null);
            return;
        }
        busy = true;
        try
        {
            var confirm = new PosChoiceDialog(
                "Cancel unsent barcode edit?",
                "The original barcode list must still be present in BackOffice.",
                ["Check and cancel", "Keep saved edit"], "Keep saved edit");
            await ShowChildDialogAsync(confirm);
            if (await confirm.Answer != "Check and cancel") return;
            // The pending change's operation id is passed to the cancel delegate; if that throws,
            // the error is shown and the pending save remains.
            await cancel(pending.Change.OperationId);
            await Finish(null);
        }
        catch (Exception error)
        {
            status.Text = UserFacingMessages.Text(error.Message);
        }
        finally
        {
            // No Paint here, because busy was set without repainting, so the controls were never
            // changed.
            busy = false;
        }
    }

    public bool ReceiveBarcode(string value)
    {
        // Returns false when the page cannot accept a scan; otherwise it returns true even if Add
        // rejects the value.
        if (busy || pending != null || closing) return false;
        code.Text = value;
        Add();
        return true;
    }

    protected override void OnOpened()
    {
        // Focuses the entry only when editing is possible.
        if (pending == null) code.Focus();
    }

    private sealed class PriceChoiceConverter : IValueConverter
    {
        public static readonly PriceChoiceConverter Instance = new();

        public object Convert(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
        {
            // Anything that is not an int in range shows as empty text; for example, 3 gives
            // "Price3" and 7 gives "".
            var index = value is int choice ? choice : -1;
            return index >= 0 && index < PriceChoices.Length ? PriceChoices[index] : "";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
        {
            // Only one-way display bindings use this converter.
            throw new NotSupportedException();
        }
    }

    private async Task Finish(CatalogItemSave? value)
    {
        // Closing is set before the await, so a second call during dismissal returns at once; the
        // answer is set only after dismissal finishes.
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // Closed by some means other than Finish, so the answer becomes null; TrySetResult does
        // nothing if a result was already set.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
