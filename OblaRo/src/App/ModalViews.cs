/*
 * A modal search-and-pick dialog: the user types a query or a barcode is received, the supplied
 * lookup delegate runs under a 20-second timeout linked to the dialog's lifetime, and its results
 * fill a single-selection list. Choosing a row, pressing Cancel or an outside close completes the
 * Answer task, with null when nothing was chosen. The busy and closing flags are shared by search,
 * choose and barcode handling, so one lookup runs at a time and controls are left alone once
 * closing starts. Finish cancels the lifetime and awaits dismissal before completing Answer, and
 * OnClosed covers closes that bypass Finish.
 */
using Microsoft.Maui.Controls.Shapes;
using CollectionView = Microsoft.Maui.Controls.CollectionView;
using DataTemplate = Microsoft.Maui.Controls.DataTemplate;
using Grid = Microsoft.Maui.Controls.Grid;
using SelectionChangedEventArgs = Microsoft.Maui.Controls.SelectionChangedEventArgs;
using SelectionMode = Microsoft.Maui.Controls.SelectionMode;
using TextChangedEventArgs = Microsoft.Maui.Controls.TextChangedEventArgs;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;
using VisualStateGroup = Microsoft.Maui.Controls.VisualStateGroup;
using VisualStateGroupList = Microsoft.Maui.Controls.VisualStateGroupList;
using VisualState = Microsoft.Maui.Controls.VisualState;
using Setter = Microsoft.Maui.Controls.Setter;
using VisualElement = Microsoft.Maui.Controls.VisualElement;
using VisualStateManager = Microsoft.Maui.Controls.VisualStateManager;
using BindableObjectExtensions = Microsoft.Maui.Controls.BindableObjectExtensions;
using GridExtensions = Microsoft.Maui.Controls.GridExtensions;
using ScrollBarVisibility = Microsoft.Maui.ScrollBarVisibility;
using CornerRadius = Microsoft.Maui.CornerRadius;
using GridLength = Microsoft.Maui.GridLength;
using IView = Microsoft.Maui.IView;
using Thickness = Microsoft.Maui.Thickness;

namespace OblaRo.App;

/// <summary>
/// Value is what Answer yields when the row is chosen; Title and Detail are bound by property name
/// in the row template.
/// </summary>
internal sealed record LookupItem<T>(
    T Value,
    string Title,
    string Detail);

internal sealed class PosLookupDialog<T> : PosModalView, IPosBarcodeReceiver where T : class
{
    /// <summary>
    /// Receives the trimmed query and a token that fires on timeout or when the dialog closes; the
    /// returned list becomes the ItemsSource as is.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<LookupItem<T>>>> lookup;
    /// <summary>
    /// Asynchronous continuations keep code awaiting Answer from running inline inside Finish or
    /// OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<T?> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled by Finish and OnClosed; each search links its timeout to it, so a pending lookup
    /// sees cancellation once the dialog goes away.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Entry search;
    private readonly CollectionView list;
    private readonly Label message;
    private readonly PosButton find;
    private readonly PosButton choose;
    private readonly string instructions;
    private readonly bool allowEmptyQuery;
    private readonly bool acceptsBarcode;
    /// <summary>
    /// busy is true only while a lookup is awaited; closing is set once and never cleared.
    /// </summary>
    private bool busy;
    private bool closing;

    public Task<T?> Answer => answer.Task;

    public PosLookupDialog(
        string title,
        string placeholder,
        Func<string, CancellationToken, Task<IReadOnlyList<LookupItem<T>>>> lookup,
        string instructions = "Enter a name and press Search.",
        string chooseCaption = "Choose",
        string chooseTone = "green",
        int maxLength = 64,
        bool allowEmptyQuery = false,
        bool acceptsBarcode = false)
    {
        this.lookup = lookup;
        this.instructions = instructions;
        this.allowEmptyQuery = allowEmptyQuery;
        this.acceptsBarcode = acceptsBarcode;

        Grid content = new() { Padding = 24, RowSpacing = 12 };
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.Add(PosTheme.Text(title, 28, "#FFFFFF", true));

        Grid searchRow = new() { ColumnSpacing = 8 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        search = new Entry
        {
            Placeholder = placeholder,
            FontSize = 22,
            MaxLength = maxLength,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#9EBBD0"),
            BackgroundColor = PosTheme.C("#163149"),
            MinimumHeightRequest = 55
        };
        // Enter in the entry runs the same search as the Search button.
        search.Completed += async (_, _) => await Find();
        find = new PosButton(
            "Search",
            "blue",
            fontSize: 18,
            clicked: () => Find())
        {
            WidthRequest = 125,
            HeightRequest = 55
        };
        searchRow.Add(search);
        GridExtensions.Add(searchRow, find, 1, 0);
        GridExtensions.Add(content, searchRow, 0, 1);

        message = PosTheme.Text(instructions, 16, "#A8C8DE", false);
        GridExtensions.Add(content, message, 0, 2);

        list = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never
        };
        // Each row is a bordered two-line card whose CommonStates group gives the selected row a
        // lighter background than unselected rows.
        list.ItemTemplate = new DataTemplate(() =>
        {
            VerticalStackLayout stack = new() { Padding = 14, Spacing = 6 };
            Label title = PosTheme.Text("", 21, "#FFFFFF", true);
            title.SetBinding(Label.TextProperty, nameof(LookupItem<T>.Title));
            stack.Add(title);
            Label detail = PosTheme.Text("", 16, "#A8C8DE", false);
            detail.SetBinding(Label.TextProperty, nameof(LookupItem<T>.Detail));
            stack.Add(detail);
            Border row = new()
            {
                Content = stack,
                Padding = 0,
                Stroke = PosTheme.C("#36546D"),
                Margin = new Thickness(0, 0, 0, 6),
                StrokeShape = new RoundRectangle { CornerRadius = 9 }
            };

            VisualStateGroup selectionStates = new() { Name = "CommonStates" };
            foreach ((string state, string background) in new[]
            {
                ("Normal", "#102A3E"),
                ("Selected", "#24587C")
            })
            {
                VisualState visual = new() { Name = state };
                visual.Setters.Add(new Setter
                {
                    Property = VisualElement.BackgroundColorProperty,
                    Value = PosTheme.C(background)
                });
                selectionStates.States.Add(visual);
            }
            VisualStateManager.SetVisualStateGroups(row, new VisualStateGroupList { selectionStates });
            return row;
        });
        GridExtensions.Add(content, list, 0, 3);

        // Hidden until the Keyboard button toggles it; it types into the search entry.
        PosTextKeyboard keyboard = new(search) { IsVisible = false };
        GridExtensions.Add(content, keyboard, 0, 4);

        Grid actions = new() { ColumnSpacing = 9 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        choose = new PosButton(
            chooseCaption,
            chooseTone,
            fontSize: 19,
            clicked: () =>
            {
                if (!busy && list.SelectedItem is LookupItem<T> item)
                {
                    // Fire-and-forget: a second tap is absorbed because Finish returns at once
                    // when closing is already set.
                    _ = Finish(item.Value);
                }
            })
        {
            HeightRequest = 55,
            IsEnabled = false,
            Opacity = .45
        };
        // Choose is enabled only when a row is selected and no lookup is running; 0.45 opacity
        // marks it disabled.
        list.SelectionChanged += (_, _) =>
        {
            choose.IsEnabled = !busy && list.SelectedItem is LookupItem<T>;
            choose.Opacity = choose.IsEnabled ? 1 : .45;
        };
        // Any edit discards the current results, so a choice can never come from a list that no
        // longer matches the text, including text set by ReceiveBarcode.
        search.TextChanged += (_, _) =>
        {
            list.SelectedItem = null;
            list.ItemsSource = null;
        };
        actions.Add(choose);
        actions.Add(new PosButton("Keyboard", "slate", fontSize: 18,
            clicked: () =>
            {
                keyboard.IsVisible = !keyboard.IsVisible;
                search.Focus();
            })
        {
            HeightRequest = 55
        }, 1, 0);
        actions.Add(new PosButton("Cancel", "red", fontSize: 19,
            clicked: () => Finish(null))
        {
            HeightRequest = 55
        }, 2, 0);
        GridExtensions.Add(content, actions, 0, 5);
        SetCard(content, 760, 720);
    }

    private async Task Find()
    {
        if (busy || closing)
        {
            return;
        }
        // A null entry text counts as empty; surrounding spaces are removed before the query is
        // used.
        string query = search.Text?.Trim() ?? "";
        list.SelectedItem = null;
        list.ItemsSource = null;
        // Without allowEmptyQuery a blank query only restores the instructions and refocuses; no
        // lookup runs.
        if (query.Length == 0 && !allowEmptyQuery)
        {
            message.Text = instructions;
            search.Focus();
            return;
        }
        // The entry is disabled too, because typing during the lookup would fire TextChanged and
        // clear the results as they arrive.
        busy = true;
        find.IsEnabled = false;
        search.IsEnabled = false;
        message.Text = "Searching…";
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The linked token fires after 20 seconds or as soon as the lifetime is cancelled,
            // whichever comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            IReadOnlyList<LookupItem<T>> found = await lookup(query, timeout.Token);
            // The dialog may have closed while the lookup was pending; its results are then
            // dropped rather than shown.
            if (closing)
            {
                return;
            }
            list.ItemsSource = found;
            // For example 0 results shows "No matches found.", 5 shows "5 match(es) · Select one
            // to continue.", and 80 or more asks the user to refine the search.
            message.Text = found.Count == 0
                ? "No matches found."
                : found.Count >= 80
                    ? "80 or more matches · Refine the search if needed."
                    : $"{found.Count} match(es) · Select one to continue.";
        }
        catch (OperationCanceledException) when (closing)
        {
        }
        catch (Exception exception) when (
            exception is IOException or InvalidOperationException
            or ArgumentException or OperationCanceledException)
        {
            // Cancellation during closing was already swallowed by the catch above; exception
            // types not listed propagate out of Find.
            if (!closing)
            {
                // A cancellation while still open is reported as a timeout; other errors are
                // turned into user text through UserFacingMessages.Text.
                message.Text = exception is OperationCanceledException
                    ? "The search timed out. Try again."
                    : UserFacingMessages.Text(exception.Message);
            }
        }
        finally
        {
            // busy is cleared even when closing; Choose is recomputed because the selection was
            // cleared when the search began.
            busy = false;
            if (!closing)
            {
                find.IsEnabled = true;
                search.IsEnabled = true;
                choose.IsEnabled = list.SelectedItem is LookupItem<T>;
                choose.Opacity = choose.IsEnabled ? 1 : .45;
                search.Focus();
            }
        }
    }

    /// <summary>
    /// With allowEmptyQuery the dialog searches immediately on opening, so results appear before
    /// anything is typed.
    /// </summary>
    protected override void OnOpened()
    {
        search.Focus();
        if (allowEmptyQuery)
        {
            _ = Find();
        }
    }

    /// <summary>
    /// Returns false to decline the code: barcode input off, a search running, closing, an empty
    /// code, one longer than the entry's MaxLength (64 by default) or one with control characters.
    /// </summary>
    public bool ReceiveBarcode(string code)
    {
        if (!acceptsBarcode || busy || closing || code.Length == 0 ||
            code.Length > search.MaxLength || code.Any(char.IsControl))
        {
            return false;
        }
        // Setting Text fires TextChanged, clearing old results before the new search starts.
        search.Text = code;
        _ = Find();
        return true;
    }

    /// <summary>
    /// closing is set first so repeated calls return early; the lookup is cancelled, the view is
    /// dismissed, and only then does Answer complete, so awaiting code resumes after the dialog is
    /// gone.
    /// </summary>
    private async Task Finish(T? value)
    {
        if (closing)
        {
            return;
        }
        closing = true;
        lifetime.Cancel();
        await DismissAsync();
        answer.TrySetResult(value);
    }

    /// <summary>
    /// Handles closes that did not go through Finish by completing Answer with null; when Finish
    /// already ran, its result stands.
    /// </summary>
    protected override void OnClosed()
    {
        lifetime.Cancel();
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
