/*
 * A modal picker lets the user search a catalog by name, page through the results ten at a time,
 * and return a chosen item, a clear request or null through the Answer task. The constructor
 * builds the layout and wires the buttons. Find calls the supplied lookup with a 15-second timeout
 * tied to the dialog's lifetime, then Paint shows the current page. The busy flag blocks
 * overlapping actions while a search or add runs. The closing flag lets only the first of Finish
 * or OnClosed settle the answer and cancel pending work.
 */
using OblaRo.Connection;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class CatalogClassificationDialog : PosModalView
{
    private const int PageSize = 10;

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Answer from running inline inside Finish
    /// or OnClosed when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<CatalogClassificationSelection?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled once when the dialog closes; Find links its timeout to this token, so an in-flight
    /// lookup is abandoned when the dialog goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<CatalogItemChoice>>> lookup;
    /// <summary>
    /// The "+ Add" button appears, and Add runs, only when both this and createdResult are
    /// supplied; createdResult reads the chosen item from the form after the form closes.
    /// </summary>
    private readonly Func<Task<PosModalView>>? createForm;
    private readonly Func<PosModalView, Task<CatalogItemChoice?>>? createdResult;
    private readonly Entry search;
    private readonly CollectionView list;
    private readonly Label message;
    private readonly Button select;
    private readonly Button find;
    private readonly Button previous;
    private readonly Button next;
    private readonly PosTextKeyboard keyboard;
    /// <summary>
    /// Holds the full result set from the last lookup; Paint slices it into pages of PageSize.
    /// </summary>
    private IReadOnlyList<CatalogItemChoice> matches = Array.Empty<CatalogItemChoice>();
    private bool busy;
    private bool closing;
    /// <summary>
    /// Zero-based index of the page being shown from matches.
    /// </summary>
    private int page;

    public Task<CatalogClassificationSelection?> Answer => answer.Task;

    public CatalogClassificationDialog(
        string title,
        Func<string, CancellationToken, Task<IReadOnlyList<CatalogItemChoice>>> lookup,
        bool allowClear,
        Func<Task<PosModalView>>? createForm = null,
        Func<PosModalView, Task<CatalogItemChoice?>>? createdResult = null)
    {
        this.lookup = lookup;
        this.createForm = createForm;
        this.createdResult = createdResult;

        var stack = new Grid
        {
            BackgroundColor = CatalogItemVisuals.Surface,
            Padding = 22,
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        AppAppearance.Preserve(stack);
        stack.Add(CatalogItemVisuals.Label(title, 25, bold: true));

        search = new Entry
        {
            Placeholder = "Search by name…",
            MaxLength = 60,
            ReturnType = ReturnType.Search
        };
        search.Completed += (_, _) => Find();
        // Editing the query discards the old results and returns to page zero; while busy the
        // results are left in place.
        search.TextChanged += (_, _) =>
        {
            if (!busy)
            {
                matches = Array.Empty<CatalogItemChoice>();
                page = 0;
                Paint();
            }
        };

        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        row.Add(CatalogItemVisuals.Input(search));
        find = CatalogItemVisuals.Button("Search", () => Find());
        row.Add(find, 1, 0);
        stack.Add(row, 0, 1);

        list = new CollectionView { SelectionMode = SelectionMode.Single, VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var item = new Grid
            {
                Padding = new Thickness(14, 10),
                ColumnSpacing = 14,
                MinimumHeightRequest = 56,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            var name = CatalogItemVisuals.Label("", 17, bold: true);
            name.SetBinding(Label.TextProperty, nameof(CatalogItemChoice.Name));
            name.LineBreakMode = LineBreakMode.TailTruncation;
            var code = CatalogItemVisuals.Label("", 14, muted: true);
            // Shows the id with a '#' prefix, so an Id of 42 shows as "#42".
            code.SetBinding(Label.TextProperty, nameof(CatalogItemChoice.Id), stringFormat: "#{0}");
            item.Add(name);
            item.Add(code, 1, 0);
            var states = new VisualStateGroup { Name = "CommonStates" };
            // Selected rows get the soft accent background and other rows the panel colour,
            // through the CommonStates visual state group.
            foreach (var (state, color) in new[] { ("Normal", CatalogItemVisuals.Panel), ("Selected", CatalogItemVisuals.AccentSoft) })
            {
                var visual = new VisualState { Name = state };
                visual.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = color });
                states.States.Add(visual);
            }
            VisualStateManager.SetVisualStateGroups(item, new VisualStateGroupList { states });
            AppAppearance.ThemeSelection(item);
            return item;
        });
        stack.Add(CatalogItemVisuals.Card(list, new Thickness(0)), 0, 2);

        var paging = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        previous = CatalogItemVisuals.Button("‹", () =>
        {
            if (!busy && page > 0)
            {
                page--;
                Paint();
            }
        }, "neutral");
        next = CatalogItemVisuals.Button("›", () =>
        {
            // Moves forward only if another page exists. With 25 matches on page 1, (1+1)*10 = 20
            // < 25, so page 2 opens and shows items 21–25.
            if (!busy && (page + 1) * CatalogClassificationDialog.PageSize < matches.Count)
            {
                page++;
                Paint();
            }
        }, "neutral");
        message = CatalogItemVisuals.Label("", 14, muted: true);
        message.HorizontalTextAlignment = TextAlignment.Center;
        paging.Add(previous);
        paging.Add(message, 1, 0);
        paging.Add(next, 2, 0);
        stack.Add(paging, 0, 3);

        // A hidden on-screen keyboard that types into the search box; the Keyboard button toggles
        // its visibility.
        keyboard = new PosTextKeyboard(search, false)
        {
            IsVisible = false
        };
        stack.Add(keyboard, 0, 4);

        var buttons = new Grid { ColumnSpacing = 8 };
        select = CatalogItemVisuals.Button("OK", () =>
        {
            if (!busy && list.SelectedItem is CatalogItemChoice choice)
            {
                _ = Finish(new CatalogClassificationSelection(choice, false));
            }
        });
        // OK comes first and Cancel last, with the optional Clear and + Add buttons and then
        // Keyboard in between; each button gets an equal star-width column.
        var actions = new List<Button> { select };
        if (allowClear)
        {
            // Clear returns a selection with a null item and the flag set, which callers can tell
            // apart from Cancel's null result.
            actions.Add(CatalogItemVisuals.Button("Clear", () => { if (!busy) _ = Finish(new CatalogClassificationSelection(null, true)); }, "neutral"));
        }
        if (createForm is not null && createdResult is not null)
        {
            actions.Add(CatalogItemVisuals.Button("+ Add", () => _ = Add(), "neutral"));
        }
        actions.Add(CatalogItemVisuals.Button("Keyboard", () =>
        {
            if (busy)
            {
                return;
            }
            keyboard.IsVisible = !keyboard.IsVisible;
            search.Focus();
        }, "neutral", 14));
        actions.Add(CatalogItemVisuals.Button("Cancel", () => { if (!busy) _ = Finish(null); }, "red"));
        for (var i = 0; i < actions.Count; i++)
        {
            buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            buttons.Add(actions[i], i, 0);
        }
        stack.Add(buttons, 0, 5);

        // OK is enabled only when a row is selected and no search or add is running.
        list.SelectionChanged += (_, _) => select.IsEnabled = !busy && list.SelectedItem is CatalogItemChoice;
        SetCard(stack, 820, 740, false);
        // The first paint shows "No matches" with paging disabled until the search started in
        // OnOpened returns.
        Paint();
    }

    private void Paint()
    {
        // Clearing the selection on each repaint keeps a row from an earlier page from staying
        // selected; OK is disabled again below.
        list.SelectedItem = null;
        list.ItemsSource = matches.Skip(page * PageSize).Take(PageSize).ToArray();
        // Shows a one-based range. Page 2 of 25 matches gives 2*10+1 = 21 and min(30, 25) = 25, so
        // the label reads "21–25 of 25".
        message.Text = matches.Count == 0
            ? "No matches"
            : $"{page * PageSize + 1}–{Math.Min((page + 1) * PageSize, matches.Count)} of {matches.Count}";
        previous.IsEnabled = !busy && page > 0;
        next.IsEnabled = !busy && (page + 1) * PageSize < matches.Count;
        select.IsEnabled = false;
    }

    private async Task Find()
    {
        // A second Enter or Search press during a lookup, or any press after closing has begun, is
        // ignored.
        if (busy || closing) return;
        busy = true;
        // Locks the inputs during the lookup so the user cannot edit the query or pick a row from
        // stale results.
        find.IsEnabled = list.IsEnabled = search.IsEnabled = false;
        message.Text = "Searching…";
        try
        {
            // The linked source is cancelled either after 15 seconds or when the dialog closes,
            // and it is disposed when the try block ends.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // Null text becomes an empty string; the trimmed query is passed to lookup as it is,
            // even when empty.
            matches = await lookup(search.Text?.Trim() ?? "", timeout.Token);
            page = 0;
            // Once the dialog is closing, the controls are not repainted.
            if (!closing) Paint();
        }
        catch (Exception ex)
        {
            // Failures after close, including cancellation through the lifetime token, are dropped
            // silently.
            if (closing) return;
            matches = Array.Empty<CatalogItemChoice>();
            page = 0;
            Paint();
            // Paint has just written "No matches"; the error's user-facing text replaces it.
            message.Text = UserFacingMessages.Text(ex.Message);
        }
        finally
        {
            busy = false;
            find.IsEnabled = list.IsEnabled = search.IsEnabled = true;
            // Paint ran while busy was still true and so disabled paging; the buttons are
            // recomputed here with the same rules now that busy is cleared.
            previous.IsEnabled = page > 0;
            next.IsEnabled = (page + 1) * PageSize < matches.Count;
        }
    }

    private async Task Add()
    {
        // Add sets busy but disables no controls; the busy checks in each handler keep them inert
        // until the flow ends.
        if (busy || closing || createForm is null || createdResult is null) return;
        busy = true;
        try
        {
            var form = await createForm();
            // The created item is read only after the child form has closed.
            await ShowChildDialogAsync(form);
            var chosen = await createdResult(form);
            // If no item comes back, the dialog stays open with its previous results.
            if (chosen is not null) await Finish(new CatalogClassificationSelection(chosen, false));
        }
        catch (Exception ex)
        {
            // Errors appear in the paging label and the dialog remains open.
            message.Text = UserFacingMessages.Text(ex.Message);
        }
        finally
        {
            busy = false;
        }
    }

    protected override void OnOpened()
    {
        search.Focus();
        // Runs an initial search with the current text, so the list fills without the user having
        // to press Search.
        _ = Find();
    }

    private async Task Finish(CatalogClassificationSelection? result)
    {
        // Finish runs only once; later calls from other buttons return here.
        if (closing)
        {
            return;
        }

        closing = true;
        // Cancels any in-flight lookup before the dialog is dismissed.
        lifetime.Cancel();
        await DismissAsync();
        // The answer is set only after DismissAsync completes, so callers awaiting Answer resume
        // once the dialog is gone.
        answer.TrySetResult(result);
    }

    protected override void OnClosed()
    {
        // Any close that does not go through Finish resolves Answer to null, the same as Cancel.
        // If Finish has already set closing, nothing happens here and Finish supplies the result.
        if (!closing)
        {
            closing = true;
            lifetime.Cancel();
            answer.TrySetResult(null);
        }
    }
}
