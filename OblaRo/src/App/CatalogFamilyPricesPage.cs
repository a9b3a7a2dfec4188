/*
 * Lets the user choose which catalog items take the selected item's cost, Price 1, units per case
 * and case cost, then sends that group update through the save delegate and reports the outcome
 * through Answer. Each candidate's Selected flag is two-way bound to a row checkbox. Selection
 * changes call Paint, which derives captions, enabled states and the feedback line from busy,
 * pending and the selections. Once a group update is built it stays in pending, the list locks,
 * and further presses resend the same change until it completes or is queued. Cancel unsent
 * cancels it by operation id.
 */
using System.Linq;
using OblaRo.Core;
using System.ComponentModel;
namespace OblaRo.App;

/// <summary>Modal list of items that receive cost and sale values for an explicit group.</summary>
internal sealed class CatalogFamilyPricesPage : PosModalView
{
    private readonly CatalogItemChange initial;
    private readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    private readonly Func<Guid, Task> cancel;
    private readonly Candidate[] candidates;
    private readonly CollectionView items;
    private readonly Label feedback;
    private readonly PosButton submit;
    private readonly PosButton close;
    private readonly PosButton all;
    private readonly TaskCompletionSource<CatalogItemSave?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CatalogItemSave? pending;
    private bool busy, closing;

    public Task<CatalogItemSave?> Answer => answer.Task;

    public CatalogFamilyPricesPage(CatalogItemChange initial,
        Func<CatalogItemChange, Task<CatalogItemSave>> save,
        Func<Guid, Task> cancel,
        CatalogItemSave? pending = null)
    {
        this.initial = initial; this.save = save; this.cancel = cancel; this.pending = pending;
        // When resuming a saved update, rows come from that update's own group and all start
        // checked, so a pending group of three gives three checked rows. Otherwise rows come from
        // initial and start unchecked.
        candidates = (pending?.Change ?? initial).FamilyPrices.Before.Select(x => new Candidate(x) { Selected = pending is not null }).ToArray();
        CatalogItem selected = initial.Desired; Grid panel = new() { Padding = new Thickness(24), RowSpacing = 12 };
        for (int i = 0; i < 3; i++) panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new() { Height = GridLength.Star }); panel.RowDefinitions.Add(new() { Height = GridLength.Auto }); panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.Add(PosTheme.Text("Change prices by family", 28, "#FFFFFF", true));
        panel.Add(PosTheme.Text("Copy from " + selected.Text("DESCRIP") + "\nCost: " + selected.Text("COST") + "   ·   Price 1: " + selected.Text("PRICE1") + "\nUnits per case: " + selected.Text("CASEQTY") + "   ·   Case cost: " + selected.Text("CASECOST"), 20, "#BCD9EB", false), 0, 1);
        // Checks every row unless all are already checked, in which case it clears them. With no
        // candidates All is true, so the value is false. selectingAll blocks per-row repaints so
        // that Paint runs once at the end.
        all = new PosButton("Select all", "blue", null, 18, () => { if (busy || pending is not null) return; bool value = !candidates.All(x => x.Selected); selectingAll = true; foreach (Candidate item in candidates) item.Selected = value; selectingAll = false; Paint(); }) { HeightRequest = 48 };
        panel.Add(all, 0, 2);
        items = new CollectionView { SelectionMode = SelectionMode.None, ItemsSource = candidates, VerticalScrollBarVisibility = ScrollBarVisibility.Always, ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem };
        items.ItemTemplate = new DataTemplate(() => {
            Grid row = new() { Padding = new Thickness(12), ColumnSpacing = 12, Margin = new Thickness(0,0,0,5), BackgroundColor = PosTheme.C("#102A3E") };
            row.ColumnDefinitions.Add(new() { Width = 48 }); row.ColumnDefinitions.Add(new() { Width = GridLength.Star }); row.RowDefinitions.Add(new() { Height = GridLength.Auto }); row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            CheckBox check = new() { Color = PosTheme.C("#23CC8C") }; check.SetBinding(CheckBox.IsCheckedProperty, "Selected", BindingMode.TwoWay); row.Add(check); Grid.SetRowSpan(check, 2);
            Label name = PosTheme.Text("", 21, "#FFFFFF", true); name.SetBinding(Label.TextProperty, "Description"); row.Add(name, 1, 0);
            Label detail = PosTheme.Text("", 17, "#ABCBDC", false); detail.SetBinding(Label.TextProperty, "Detail"); row.Add(detail, 1, 1);
            return row;
        }); panel.Add(items, 0, 3);
        feedback = PosTheme.Text("", 16, "#9CDDF5", false); panel.Add(feedback, 0, 4);
        Grid actions = new() { ColumnSpacing = 8 }; for (int i=0;i<3;i++) actions.ColumnDefinitions.Add(new() { Width=GridLength.Star });
        submit = new("Apply selected", "green", null, 18, () => Save()) { HeightRequest = 55 };
        close = new("Close", "slate", null, 18, () => { if (!busy) Finish(null); }) { HeightRequest = 55 };
        actions.Add(submit); actions.Add(new PosButton("Cancel unsent", "red", null, 17, () => Cancel()) { HeightRequest = 55 }, 1, 0); actions.Add(close, 2, 0);
        panel.Add(actions, 0, 5);
        SetCard(panel, 980, 740);
        // Repaints on each single checkbox change so the count and the Select all caption follow
        // the list.
        foreach (Candidate candidate in candidates) candidate.PropertyChanged += (_, e) => { if (!selectingAll && e.PropertyName == nameof(Candidate.Selected)) Paint(); };
        Paint();
    }

    private void Paint()
    {
        // The list and Select all lock once a group update exists, so its selection cannot change
        // after it was sent.
        all.IsEnabled = items.IsEnabled = !busy && pending is null;
        submit.IsEnabled = close.IsEnabled = !busy;
        all.Caption = candidates.All(x => x.Selected) ? "Clear selection" : "Select all";
        submit.Caption = pending is null ? "Apply selected" : "Check confirmation";
        feedback.Text = pending is null ? candidates.Count(x => x.Selected).ToString(System.Globalization.CultureInfo.InvariantCulture) + " selected · Only checked items will receive these values." : "Saved group update · Check confirmation before editing its selection.";
    }

    private async Task Save()
    {
        if (busy || closing) return;
        try
        {
            if (pending is null)
            {
                // The group holds only checked items, ordered by Id. Validation runs before the
                // dialog, and any exception it throws is shown in feedback by the catch.
                CatalogFamilyPrices selected = new(candidates.Where(x => x.Selected).Select(x => x.Item).OrderBy(x => x.Id).ToArray());
                CatalogFamilyPriceRules.Validate(initial.Desired, selected);
                PosChoiceDialog confirm = new("Apply family prices?",
                    selected.Before.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " selected item(s) will receive the displayed cost, Price 1, units per case and case cost.",
                    ["Apply prices", "Keep selection"], "Keep selection", false, false);
                // busy is set before the dialog so the other buttons ignore presses while it is
                // open. Declining returns through finally, which clears busy.
                busy = true; await ShowChildDialogAsync(confirm);
                if (await confirm.Answer != "Apply prices") return;
                pending = new CatalogItemSave(initial with { FamilyPrices = selected }, null, false, false);
            }
            busy = true; Paint(); feedback.Text = "Saving and checking the selected group…";
            pending = await save(pending.Change);
            // A result that is neither completed nor queued stays in pending and the page stays
            // open. The next press then skips the block above and resends pending.Change.
            if (pending.Completed || pending.Queued) await Finish(pending);
        }
        catch (Exception ex) { feedback.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; submit.IsEnabled = close.IsEnabled = true; all.IsEnabled = items.IsEnabled = pending is null; submit.Caption = pending is null ? "Apply selected" : "Check confirmation"; }
    }

    private async Task Cancel()
    {
        if (busy || closing) return;
        if (pending is null) { await Finish(null); return; }
        busy = true;
        try
        {
            PosChoiceDialog confirm = new("Cancel unsent group update?",
                "Each selected item must still have its original values.",
                ["Check and cancel", "Keep saved update"], "Keep saved update", false, false);
            // Declining keeps pending unchanged, and finally clears busy.
            await ShowChildDialogAsync(confirm); if (await confirm.Answer != "Check and cancel") return;
            await cancel(pending.Change.OperationId); await Finish(null);
        }
        catch (Exception ex) { feedback.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; }
    }

    private async Task Finish(CatalogItemSave? result)
    {
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(result);
    }
    /// <summary>
    /// An outside close resolves Answer to null at once, even while a save or cancel is still
    /// running.
    /// </summary>
    protected override void OnClosed()
    {
        if (closing) return;
        closing = true;
        answer.TrySetResult(null);
    }

    /// <summary>
    /// True only while Select all is setting rows, so the PropertyChanged handler skips per-row
    /// repaints.
    /// </summary>
    private bool selectingAll;

    private sealed class Candidate(CatalogItem item) : Microsoft.Maui.Controls.BindableObject
    {
        private bool selected;
        public CatalogItem Item { get; } = item;
        public string Description => Item.Text("DESCRIP");
        public string Detail => Item.Text("BARCODE") + "   ·   Cost: " + Item.Text("COST") + "   ·   Price: " + Item.Text("PRICE1");
        /// <summary>
        /// Raises PropertyChanged only on a real change, so when the two-way binding writes back
        /// the same value, no extra repaint follows.
        /// </summary>
        public bool Selected { get => selected; set { if (selected == value) return; selected = value; OnPropertyChanged(nameof(Selected)); } }
    }
}
