/*
 * Shows a modal card for recording one inventory adjustment on a catalog item and reports the
 * outcome through Answer. The user picks a reason and a direction, enters a quantity in a child
 * numeric dialog, and confirms. Save then sends the change through the save delegate and keeps the
 * returned CatalogItemSave as pending until it reports Completed or Queued. While a save is
 * pending, the editing controls stay locked, the submit button resends that change, and Cancel
 * passes its OperationId to the cancel delegate. The busy and closing flags keep these async
 * actions from overlapping.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogInventoryPage : PosModalView
{
    readonly CatalogItemChange initial;
    readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    readonly Func<Guid, Task> cancel;
    readonly Picker reason, direction;
    readonly Label summary, feedback;
    readonly PosButton quantity, submit, close;
    /// <summary>
    /// Finish or OnClosed completes this through TrySetResult, so it gets at most one result. Its
    /// continuations run asynchronously, so a caller awaiting Answer does not resume inside the
    /// dismissal code.
    /// </summary>
    readonly TaskCompletionSource<CatalogItemSave?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once a save has started. From then on the page only rechecks or cancels this change, and
    /// each save result replaces it.
    /// </summary>
    CatalogItemSave? pending;
    decimal entered;
    /// <summary>
    /// busy rejects taps while a dialog or call is awaited. closing stops all work after dismissal.
    /// painting stops the picker handlers from reacting while one handler changes the other picker.
    /// </summary>
    bool busy, closing, painting;
    public Task<CatalogItemSave?> Answer => answer.Task;

    public CatalogInventoryPage(CatalogItemChange initial, Func<CatalogItemChange, Task<CatalogItemSave>> save, Func<Guid, Task> cancel, CatalogItemSave? pending = null)
    {
        this.initial = initial;
        this.save = save;
        this.cancel = cancel;
        this.pending = pending;
        // A resumed save shows its own change, so the quantity and pickers match what was sent
        // rather than initial.
        var item = pending?.Change ?? initial;
        entered = item.Inventory.Quantity;
        var panel = new VerticalStackLayout { Padding = 24, Spacing = 13 };
        panel.Add(PosTheme.Text("Inventory adjustment", 28, "#FFFFFF", true));
        panel.Add(PosTheme.Text($"{initial.Desired.Text("DESCRIP")}\n{initial.Desired.Text("BARCODE")}", 20, "#BBD9EB"));
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Reason and Direction values map to picker indexes minus one, so value 1 is index 0.
        // Draft adds the one back.
        reason = new Picker { Title = "Reason", ItemsSource = new[] { "Theft", "Store use", "General inventory" }, SelectedIndex = (int)item.Inventory.Reason - 1, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149"), FontSize = 20, HeightRequest = 55 };
        direction = new Picker { Title = "Adjustment", ItemsSource = new[] { "Subtract (−)", "Addition (+)" }, SelectedIndex = (int)item.Inventory.Direction - 1, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149"), FontSize = 20, HeightRequest = 55 };
        grid.Add(reason); grid.Add(direction, 1, 0); panel.Add(grid);
        quantity = new PosButton("Enter quantity", "blue", null, 24, () => EnterQuantity()) { HeightRequest = 75 }; panel.Add(quantity);
        summary = PosTheme.Text("", 20, "#DCEBF4"); panel.Add(summary);
        var before = item.Inventory.Before;
        panel.Add(PosTheme.Text($"Theft: {before.TheftQuantity:0.00}   ·   Cost: {before.TheftCost:0.00}\nStore use: {before.StoreQuantity:0.00}   ·   Cost: {before.StoreCost:0.00}\nGeneral: {before.GeneralQuantity:0.00}   ·   Cost: {before.GeneralCost:0.00}", 17, "#ABCBDC"));
        feedback = PosTheme.Text(pending is null ? "Enter the quantity to add or subtract. This does not change the active sale." : "Saved adjustment · Check confirmation before recording another movement.", 16, "#91D5EF"); panel.Add(feedback);
        var buttons = new Grid { ColumnSpacing = 8 }; buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        submit = new PosButton(pending is null ? "Save adjustment" : "Check confirmation", "green", null, 18, () => Save()) { HeightRequest = 56 };
        close = new PosButton("Close", "slate", null, 18, () => { if (!busy) Finish(null); }) { HeightRequest = 56 };
        buttons.Add(submit); buttons.Add(new PosButton("Cancel unsent", "red", null, 17, () => Cancel()) { HeightRequest = 56 }, 1, 0); buttons.Add(close, 2, 0); panel.Add(buttons);
        SetCard(panel, 840);
        // The handlers are attached after the initial indexes are set, so building the page does
        // not clear the entered quantity.
        reason.SelectedIndexChanged += (_, _) =>
        {
            if (painting || pending is not null)
                return;
            painting = true;
            // Theft and Store use (indexes 0 and 1) force Subtract. General inventory forces
            // Addition, and the user may still change it, because Paint enables direction only for
            // index 2. Any picker change resets the quantity to zero.
            direction.SelectedIndex = reason.SelectedIndex is 0 or 1 ? 0 : 1;
            entered = 0;
            painting = false;
            Paint();
        };
        direction.SelectedIndexChanged += (_, _) => { if (painting || pending is not null) return; entered = 0; Paint(); };
        Paint();
    }
    /// <summary>
    /// Starts from initial.Inventory, so its Before figures come from initial. At is read from the
    /// clock on every call, so each Paint and each Save gets a fresh stamp.
    /// </summary>
    InventoryAdjustment Draft() => initial.Inventory with { Quantity = entered, Reason = (InventoryReason)(reason.SelectedIndex + 1), Direction = (InventoryDirection)(direction.SelectedIndex + 1), At = EmployeeClockRules.LocalSecond(DateTime.Now) };
    void Paint()
    {
        // Called after every action. It recomputes all enabled states and captions from busy,
        // pending and the pickers.
        reason.IsEnabled = quantity.IsEnabled = !busy && pending is null;
        direction.IsEnabled = !busy && pending is null && reason.SelectedIndex == 2;
        submit.IsEnabled = close.IsEnabled = !busy;
        quantity.Caption = $"Quantity: {entered.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
        submit.Caption = pending is null ? "Save adjustment" : "Check confirmation";
        // When a save is pending, the summary uses the change that was sent rather than a fresh
        // draft.
        var inventory = pending?.Change.Inventory ?? Draft();
        var after = InventoryAdjustmentRules.After(initial.Desired, inventory);
        // The movement cost is entered times COST, passed to Pos01Calculator.Numeric with 2. For
        // example, 3 units at 1.25 give 3.75.
        summary.Text = $"On hand: {inventory.Before.OnHand:0.00}    →    {after.OnHand:0.00}\nUnit cost: {initial.Desired.Number("COST"):0.00}    ·    Movement cost: {Pos01Calculator.Numeric(entered * initial.Desired.Number("COST"), 2):0.00}";
    }
    async Task EnterQuantity()
    {
        if (busy || pending is not null || closing)
            return;
        busy = true;
        try
        {
            // The dialog's maximum is 99999.99. A null answer leaves entered unchanged.
            var page = new NumericEntryDialog(initial.Desired.Text("DESCRIP"), entered, PosNumericMode.InventoryQuantity, false, .01m, "Adjustment quantity", maximum: 99999.99m);
            await ShowChildDialogAsync(page);
            var value = await page.Answer;
            if (value is not null)
                entered = value.Value;
        }
        finally { busy = false; if (!closing) Paint(); }
    }
    async Task Save()
    {
        if (busy || closing)
            return;
        try
        {
            if (pending is null)
            {
                var inventory = Draft();
                // An exception from Validate lands in the catch below with pending still null, so
                // the user can keep editing.
                InventoryAdjustmentRules.Validate(initial.Desired, inventory);
                var after = InventoryAdjustmentRules.After(initial.Desired, inventory);
                var confirm = new PosChoiceDialog("Save inventory adjustment?", $"{reason.ItemsSource[reason.SelectedIndex]} · {direction.ItemsSource[direction.SelectedIndex]}\nQuantity: {entered:0.00}\nOn hand: {inventory.Before.OnHand:0.00} → {after.OnHand:0.00}", ["Save adjustment", "Keep editing"], "Keep editing");
                // busy is set before the dialog so other buttons ignore taps. If the user keeps
                // editing, the finally block clears busy and repaints.
                busy = true; await ShowChildDialogAsync(confirm);
                if (await confirm.Answer != "Save adjustment")
                    return;
                // pending is set before the call, so if save throws, the same change stays locked
                // in and the next press retries it.
                pending = new CatalogItemSave(initial with { Inventory = inventory });
            }
            busy = true; Paint(); feedback.Text = "Saving and checking the inventory movement…";
            // If the result is neither Completed nor Queued, the page stays open showing "Check
            // confirmation", and the next press resends the returned Change.
            pending = await save(pending.Change);
            if (pending.Completed || pending.Queued)
                await Finish(pending);
        }
        catch (Exception exception)
        {
            feedback.Text = UserFacingMessages.Text(exception.Message);
        }
        finally { busy = false; if (!closing) Paint(); }
    }
    async Task Cancel()
    {
        if (busy || closing)
            return;
        // Nothing has been sent yet, so the page closes with a null result without calling cancel.
        if (pending is null)
        {
            await Finish(null);
            return;
        }
        busy = true;
        try
        {
            var confirm = new PosChoiceDialog("Cancel unsent adjustment?", "The connection must prove that this inventory receipt was not committed.", ["Check and cancel", "Keep saved adjustment"], "Keep saved adjustment");
            await ShowChildDialogAsync(confirm);
            if (await confirm.Answer != "Check and cancel")
                return;
            // If cancel throws, the page stays open with pending intact and the error in feedback.
            await cancel(pending.Change.OperationId);
            await Finish(null);
        }
        catch (Exception exception)
        {
            feedback.Text = UserFacingMessages.Text(exception.Message);
        }
        finally { busy = false; }
    }
    async Task Finish(CatalogItemSave? result)
    {
        if (closing)
            return;
        // closing is set before dismissal, so if dismissal triggers OnClosed, that method leaves
        // the result to this one.
        closing = true;
        await DismissAsync();
        answer.TrySetResult(result);
    }
    protected override void OnClosed()
    {
        // Runs when the page closes some other way than through Finish, and answers null.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
