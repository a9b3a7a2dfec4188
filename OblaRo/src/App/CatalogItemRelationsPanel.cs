/*
 * Edits one kind of item relation (promotions, vendors or modifiers, taken from the initial
 * change) as a local draft list, shown ten rows per page, and saves the whole list as one change.
 * Add and edit open a row dialog through the show callback and wait for its answer, while remove
 * drops the selected row; each writes back through Replace and then Paint. Save normalises the
 * before and desired lists, stops when their fingerprints match, and otherwise sends the change
 * through the save callback. A queued or completed result becomes the new baseline and calls
 * changed. While a save is pending, the list is locked and only resubmitting or cancelling is
 * offered.
 */
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class CatalogItemRelationsPanel : ContentView
{
    /// <summary>
    /// Rows per page: page p shows draft rows p*10 through p*10+9.
    /// </summary>
    private const int Page = 10;
    private readonly FirebirdSaleGateway gateway;
    private readonly Func<PosModalView, Task> show;
    private readonly Func<CatalogItemChange, Task<CatalogItemSave>> save;
    private readonly Func<Guid, Task> cancel;
    private readonly Action changed;
    /// <summary>
    /// Holds the baseline change. Its Relations.Before is what the draft is compared against, and
    /// it is replaced after a successful save.
    /// </summary>
    private CatalogItemChange initial;
    /// <summary>
    /// Working copy of the relation lists; only the list that matches Kind is read or rewritten.
    /// </summary>
    private CatalogItemRelations draft;
    /// <summary>
    /// The last save handed in or returned by the callback that is still tracked; it is null when
    /// no save is outstanding.
    /// </summary>
    private CatalogItemSave? pending;
    private readonly CollectionView list;
    private readonly Label status, range;
    private readonly Button add, edit, remove, submit, cancelSave, previous, next;
    private int page;
    private bool busy;
    /// <summary>
    /// Relations must be set on the initial change, because this null-forgiving access throws
    /// otherwise.
    /// </summary>
    private CatalogItemRelationKind Kind => initial.Relations!.Kind;
    /// <summary>
    /// A save passed to the constructor that is queued but not completed still counts as pending
    /// here.
    /// </summary>
    public bool HasPendingSave => pending is not null && !(pending.Completed || pending.Cancelled);
    /// <summary>
    /// Reports false while a save is pending, even if the draft differs from the baseline.
    /// </summary>
    public bool HasUnsavedChanges => !HasPendingSave
        && CatalogItemRelationRules.Fingerprint(initial.Relations!.Before, Kind) != CatalogItemRelationRules.Fingerprint(draft, Kind);
    public bool Busy => busy;

    public CatalogItemRelationsPanel(FirebirdSaleGateway gateway, CatalogItemChange initial,
        Func<PosModalView, Task> show, Func<CatalogItemChange, Task<CatalogItemSave>> save,
        Func<Guid, Task> cancel, Action changed, CatalogItemSave? pending = null)
    {
        this.gateway = gateway; this.initial = initial; this.show = show; this.save = save;
        this.cancel = cancel; this.changed = changed; this.pending = pending;
        // When resuming a pending save, the draft starts from the lists that were sent, not from
        // the baseline.
        draft = (pending?.Change ?? initial).Relations!.Desired;
        VerticalStackLayout panel = new() { Spacing = 10 };
        panel.Add(CatalogItemVisuals.Label(CatalogItemRelationRules.Title(Kind), 20, true, false));
        status = CatalogItemVisuals.Label("Add or edit records, then save this tab.", 14, false, true);
        panel.Add(status);
        list = new() { HeightRequest = 275, SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        list.ItemTemplate = new DataTemplate(() =>
        {
            Label label = CatalogItemVisuals.Label("", 16, false, false); label.Margin = new(10, 7);
            // Binds to the item itself, so the text shown comes from Row.ToString.
            label.SetBinding(Label.TextProperty, ".");
            Border card = CatalogItemVisuals.Card(label, 0);
            card.Margin = new(0, 0, 0, 5);
            VisualStateGroup group = new() { Name = "CommonStates" };
            // These visual states highlight the card of the selected row.
            foreach ((string name, Color color) in new[] { ("Normal", CatalogItemVisuals.Panel), ("Selected", CatalogItemVisuals.AccentSoft) })
            {
                VisualState state = new() { Name = name };
                state.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = color });
                group.States.Add(state);
            }
            VisualStateManager.SetVisualStateGroups(card, new VisualStateGroupList { group });
            AppAppearance.ThemeSelection(card);
            return card;
        });
        // Changing the selection recomputes whether edit and remove are enabled.
        list.SelectionChanged += (_, _) => Enable();
        panel.Add(list);
        Grid pages = new() { ColumnSpacing = 8 };
        pages.ColumnDefinitions.Add(new(GridLength.Auto));
        pages.ColumnDefinitions.Add(new(GridLength.Star));
        pages.ColumnDefinitions.Add(new(GridLength.Auto));
        previous = CatalogItemVisuals.Button("Previous", () => { if (page > 0) { page--; Paint(); } }, "neutral", 16);
        // Next only advances while another page begins before the end. With 25 rows, page index 2
        // (rows 21–25) is the last one, because 3*10 is not below 25.
        next = CatalogItemVisuals.Button("Next", () => { if ((page + 1) * Page < Rows().Count) { page++; Paint(); } }, "neutral", 16);
        range = CatalogItemVisuals.Label("", 14, false, true);
        range.HorizontalTextAlignment = TextAlignment.Center;
        pages.Add(previous); pages.Add(range, 1); pages.Add(next, 2);
        panel.Add(pages);
        Grid actions = new() { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new(GridLength.Star)); actions.ColumnDefinitions.Add(new(GridLength.Star));
        actions.ColumnDefinitions.Add(new(GridLength.Star)); actions.ColumnDefinitions.Add(new(GridLength.Star));
        add = CatalogItemVisuals.Button("Add", () => Edit(false), "primary", 16);
        edit = CatalogItemVisuals.Button("Edit selected", () => Edit(true), "neutral", 16);
        remove = CatalogItemVisuals.Button("Remove", Remove, "red", 16);
        submit = CatalogItemVisuals.Button("Save " + CatalogItemRelationRules.Title(Kind), () => Save(), "primary", 15);
        actions.Add(add); actions.Add(edit, 1); actions.Add(remove, 2); actions.Add(submit, 3);
        panel.Add(actions);
        cancelSave = CatalogItemVisuals.Button("Cancel unsent save", () => Cancel(), "red", 16);
        panel.Add(cancelSave);
        AppAppearance.Preserve(panel);
        Content = CatalogItemVisuals.Card(panel);
        Paint();
    }

    /// <summary>
    /// Index is the row's position in the full draft list, not on the current page, so edit and
    /// remove act on the right element after paging.
    /// </summary>
    private sealed record Row(int Index, string Text) { public override string ToString() => Text; }

    /// <summary>
    /// Returns a new list on each call, so callers can change it freely and commit it through
    /// Replace.
    /// </summary>
    private List<object> Rows() => Kind switch
    {
        CatalogItemRelationKind.Promotions => draft.Promotions.Cast<object>().ToList(),
        CatalogItemRelationKind.Vendors => draft.Vendors.Cast<object>().ToList(),
        _ => draft.Modifiers.Cast<object>().ToList()
    };

    private static string Display(object row) => row switch
    {
        CatalogItemPromotion r => $"{r.StartingDate} → {r.EndingDate}   •   {r.SplitPrice}\nUnit price {r.Price:0.00}   ·   Limit {r.LimitPurchase}   ·   Minimum purchase {r.MinimumPurchase:0.00}",
        CatalogItemVendor r => $"{r.VendorName}   •   {r.Date}\nInvoice {r.Invoice}   ·   Case cost {r.CaseCost:0.00}   ·   Balance {r.Balance:0.00}",
        CatalogItemModifier r => $"{r.ModifierId}   •   {r.Description}",
        _ => ""
    };

    private void Replace(List<object> rows)
    {
        draft = Kind switch
        {
            CatalogItemRelationKind.Promotions => draft with { Promotions = rows.Cast<CatalogItemPromotion>().ToArray() },
            CatalogItemRelationKind.Vendors => draft with { Vendors = rows.Cast<CatalogItemVendor>().ToArray() },
            _ => draft with { Modifiers = rows.Cast<CatalogItemModifier>().ToArray() }
        };
    }

    private void Paint()
    {
        List<object> rows = Rows();
        // Pulls the page back after rows are removed. With 20 rows, (20-1)/10 = 1, so page 2
        // becomes 1; with no rows it becomes 0.
        page = Math.Min(page, Math.Max(0, (rows.Count - 1) / Page));
        list.SelectedItem = null;
        // Indexes are assigned before Skip, so each Row keeps its position in the full list.
        list.ItemsSource = rows.Select((x, i) => new Row(i, Display(x))).Skip(page * Page).Take(Page).ToArray();
        range.Text = rows.Count == 0 ? "No records"
            : $"{page * Page + 1}–{Math.Min((page + 1) * Page, rows.Count)} of {rows.Count} · Page {page + 1}";
        Enable();
    }

    private void Enable()
    {
        bool available = CatalogItemRelationRules.Available(draft, Kind);
        add.IsEnabled = !busy && !HasPendingSave && available;
        edit.IsEnabled = remove.IsEnabled = add.IsEnabled && list.SelectedItem is Row;
        // Submit stays enabled while a save is pending, so it becomes "Check confirmation" and
        // resends that same change.
        submit.IsEnabled = !busy && available;
        submit.Text = HasPendingSave ? "Check confirmation" : "Save " + CatalogItemRelationRules.Title(Kind);
        cancelSave.IsVisible = HasPendingSave; cancelSave.IsEnabled = !busy;
        list.IsEnabled = !busy && !HasPendingSave;
        previous.IsEnabled = !busy && page > 0;
        next.IsEnabled = !busy && (page + 1) * Page < Rows().Count;
        // Overwrites any other status message whenever the tab is unavailable.
        if (!available) status.Text = "This tab is not available in the configured database.";
    }

    private async Task Edit(bool existing)
    {
        if (busy || HasPendingSave) return;
        // Editing needs a selected row; adding uses index -1.
        int index = existing && list.SelectedItem is Row selected ? selected.Index : -1;
        if (existing && index < 0) return;
        busy = true; Enable();
        try
        {
            List<object> rows = Rows();
            CatalogItemRelationRowDialog dialog = new(gateway, Kind, index < 0 ? null : rows[index]);
            await show(dialog);
            // A null answer means the dialog was closed without a value; finally still runs and
            // repaints.
            object? value = await dialog.Answer;
            if (value is null) return;
            if (index < 0) rows.Add(value); else rows[index] = value;
            if (Kind == CatalogItemRelationKind.Modifiers)
            {
                // Duplicate modifier ids throw before Replace runs, so the draft stays unchanged
                // and the catch writes the message to status.
                if (rows.Cast<CatalogItemModifier>().Select(x => x.ModifierId).Distinct().Count() != rows.Count)
                    throw new ArgumentException("Modifier classes cannot be duplicated.");
            }
            // Moves to the page that shows the added or edited row. Adding an 11th row gives index
            // 10, which is page 1.
            Replace(rows); page = (index < 0 ? rows.Count - 1 : index) / Page;
            status.Text = "Changes have not been saved yet.";
        }
        catch (Exception ex) { status.Text = CatalogItemDiagnostics.Describe(ex, "Editing linked item records"); }
        finally { busy = false; Paint(); }
    }

    private void Remove()
    {
        // The selected Row's Index points into the full list, so the right draft element is
        // removed on any page.
        if (busy || HasPendingSave || list.SelectedItem is not Row selected) return;
        List<object> rows = Rows();
        rows.RemoveAt(selected.Index); Replace(rows); Paint();
        status.Text = "Removed from this draft. Save this tab to confirm.";
    }

    private async Task Save()
    {
        if (busy) return;
        busy = true; Enable();
        try
        {
            // A new operation is built only when no save is pending. Otherwise the pending change
            // is resent with its existing OperationId.
            if (!HasPendingSave)
            {
                CatalogItemRelationsEdit edit = CatalogItemRelationRules.Normalize(
                    new CatalogItemRelationsEdit(Kind, initial.Relations!.Before, draft));
                // Compares the normalised lists, so a draft that normalises back to the baseline
                // is not sent.
                if (CatalogItemRelationRules.Fingerprint(edit.Before, Kind) == CatalogItemRelationRules.Fingerprint(edit.Desired, Kind))
                {
                    status.Text = "No changes to save."; return;
                }
                // pending is set before the await. If save throws, it stays pending, which locks
                // editing and shows the cancel button.
                pending = new(initial with { OperationId = Guid.NewGuid(), Relations = edit }, null, false, false);
            }
            // The returned save replaces pending. If it is neither completed nor queued, it stays
            // pending for the next check.
            status.Text = "Saving and checking this tab…"; pending = await save(pending!.Change);
            if (pending.Completed || pending.Queued)
            {
                bool queued = pending.Queued && !pending.Completed;
                draft = pending.Change.Relations!.Desired;
                // Before and desired both become the saved lists, so HasUnsavedChanges turns
                // false.
                initial = initial with { Relations = new(Kind, draft, draft) };
                pending = null;
                status.Text = queued ? "Saved in local queue · Waiting for server confirmation."
                    : "Saved. You can continue editing the item.";
                // Tells the owner that the saved data changed.
                changed();
            }
        }
        catch (Exception ex) { status.Text = CatalogItemDiagnostics.Describe(ex, "Saving linked item records"); }
        finally { busy = false; Paint(); }
    }

    private async Task Cancel()
    {
        if (busy || !HasPendingSave) return;
        busy = true; Enable();
        try
        {
            // If cancel throws, pending and the draft are kept and the error goes to status.
            await cancel(pending!.Change.OperationId);
            // Cancelling throws away the draft and restores the baseline lists.
            pending = null; draft = initial.Relations!.Before;
            status.Text = "Unsent save cancelled.";
        }
        catch (Exception ex) { status.Text = CatalogItemDiagnostics.Describe(ex, "Checking linked item records"); }
        finally { busy = false; Paint(); }
    }
}
