/*
 * Modal picker for resuming a suspended sale: it lists the given sales, filters them as the user
 * types, and completes Answer with the chosen sale, or with null on Cancel or when the dialog
 * closes any other way. When readTicket is supplied, a View ticket button loads the selected
 * sale's ticket and opens it in a child dialog with the optional print callbacks. The busy and
 * closing flags keep the actions apart: while a ticket is loading no sale can be recalled, and
 * once Finish starts nothing else runs.
 */
using OblaRo.Core;
namespace OblaRo.App;

internal sealed class RecallSalePage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not resume inside
    /// TrySetResult on this page's call stack.
    /// </summary>
    private readonly TaskCompletionSource<SuspendedSale?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task<SuspendedSale?> Answer => answer.Task;
    private readonly CollectionView list;
    private readonly GlossyButton choose;
    private readonly Label empty;
    private readonly Func<SuspendedSale, Task<SuspendedSaleTicket>>? readTicket;
    private readonly Func<SuspendedSale, Task<string>>? printTicket, printKitchen;
    private readonly PosButton ticket;
    /// <summary>
    /// busy is true while a ticket is being read or shown; closing is set once a result is about to
    /// be delivered.
    /// </summary>
    private bool closing, busy;
    public RecallSalePage(IReadOnlyList<SuspendedSale> sales,
        Func<SuspendedSale, Task<SuspendedSaleTicket>>? readTicket = null,
        Func<SuspendedSale, Task<string>>? printTicket = null,
        Func<SuspendedSale, Task<string>>? printKitchen = null)
    {
        this.readTicket = readTicket;
        this.printTicket = printTicket;
        this.printKitchen = printKitchen;
        Grid content = new() { Padding = 24, RowSpacing = 13, RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        content.Add(PosTheme.Text("Recall Sale", 28, "#FFFFFF", true));
        Entry search = new()
        {
            Placeholder = "Find by name or reference", FontSize = 21,
            TextColor = Colors.White, PlaceholderColor = PosTheme.C("#9EBBD0"), BackgroundColor = PosTheme.C("#163149")
        };
        content.Add(search, 0, 1);
        list = new() { SelectionMode = SelectionMode.Single, ItemsSource = sales,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        list.ItemTemplate = new DataTemplate(() =>
        {
            Grid item = new() { Padding = 14, ColumnSpacing = 15,
                ColumnDefinitions = { new(new(2, GridUnitType.Star)), new(GridLength.Star) },
                RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) } };
            Label name = PosTheme.Text("", 21, "#FFFFFF", true);
            name.SetBinding(Label.TextProperty, nameof(SuspendedSale.Name));
            item.Add(name);
            Label reference = PosTheme.Text("", 15, "#9EBBD0", false);
            reference.SetBinding(Label.TextProperty, nameof(SuspendedSale.Reference));
            item.Add(reference, 0, 1);
            Label date = PosTheme.Text("", 13, "#9EBBD0", false);
            // SavedAt is formatted by hand on each rebinding, converted to local time and always
            // in US month/day order with AM/PM, whatever the device culture.
            date.BindingContextChanged += (_, _) => date.Text = (date.BindingContext as SuspendedSale)?.SavedAt.ToLocalTime().ToString(
                "MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")) ?? "";
            item.Add(date, 0, 2);
            Label total = PosTheme.Text("", 24, "#FFFFFF", true);
            total.HorizontalTextAlignment = TextAlignment.End;
            // A Total of 12.5 shows as $12.50.
            total.SetBinding(Label.TextProperty, new Binding(nameof(SuspendedSale.Total), stringFormat: "${0:0.00}"));
            item.Add(total, 1, 0);
            Label count = PosTheme.Text("", 15, "#9EBBD0", false);
            count.HorizontalTextAlignment = TextAlignment.End;
            count.SetBinding(Label.TextProperty, new Binding(nameof(SuspendedSale.ItemCount), stringFormat: "{0} items"));
            item.Add(count, 1, 1);
            Border row = new() { Content = item, Stroke = PosTheme.C("#36546D"), Padding = 0,
                Margin = new Thickness(0, 0, 0, 6),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 } };
            VisualStateManager.SetVisualStateGroups(row, new VisualStateGroupList
            {
                new VisualStateGroup { Name = "CommonStates", States =
                {
                    new VisualState { Name = "Normal", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C("#102A3E") } } },
                    new VisualState { Name = "Selected", Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C("#24587C") } } }
                } }
            });
            return row;
        });
        empty = PosTheme.Text("No suspended sales", 21, "#9EBBD0", false);
        empty.HorizontalOptions = LayoutOptions.Center;
        empty.VerticalOptions = LayoutOptions.Center;
        empty.IsVisible = sales.Count == 0;
        Grid listArea = new() { MinimumHeightRequest = 250 };
        listArea.Add(list);
        listArea.Add(empty);
        content.Add(listArea, 0, 2);
        choose = new PosButton("Recall", "green", null, 19, () =>
        { if (list.SelectedItem is SuspendedSale sale) _ = Finish(sale); }) { HeightRequest = 56, IsEnabled = false, Opacity = .45 };
        ticket = new("View ticket", "blue", "receipt", 18, () => _ = ShowTicket()) { HeightRequest = 56, IsEnabled = false, IsVisible = readTicket is not null };
        list.SelectionChanged += (_, _) => EnableActions();
        search.TextChanged += (_, _) =>
        {
            string filter = search.Text?.Trim() ?? "";
            // An empty filter matches every sale because Contains of an empty string is true;
            // names match ignoring case, references only with exact case.
            IReadOnlyList<SuspendedSale> visible = [.. sales.Where(x => x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.Reference.Contains(filter, StringComparison.Ordinal))];
            // Selection is cleared before the source is swapped, so a sale hidden by the filter
            // cannot still be recalled; if something was selected, the resulting SelectionChanged
            // disables the buttons.
            list.SelectedItem = null;
            list.ItemsSource = visible;
            empty.IsVisible = visible.Count == 0;
        };
        Grid actions = new() { ColumnSpacing = 10,
            ColumnDefinitions = { new(GridLength.Star), new(readTicket is null ? new(0) : GridLength.Star), new(GridLength.Star) } };
        actions.Add(choose);
        actions.Add(ticket, 1, 0);
        actions.Add(new PosButton("Cancel", "red", null, 19, () => _ = Finish(null)) { HeightRequest = 56 }, 2, 0);
        content.Add(actions, 0, 3);
        SetCard(content, 710, 620);
    }

    private void EnableActions()
    {
        choose.IsEnabled = !busy && !closing && list.SelectedItem is SuspendedSale;
        choose.Opacity = choose.IsEnabled ? 1 : .45;
        // View ticket follows Recall's state, so it is off while busy, while closing, or when
        // nothing is selected.
        ticket.IsEnabled = choose.IsEnabled && readTicket is not null;
    }

    private async Task ShowTicket()
    {
        if (busy || closing || readTicket is null || list.SelectedItem is not SuspendedSale hold)
            return;
        // Set before the await, so repeated taps and Recall are refused until the finally block
        // clears it.
        busy = true;
        EnableActions();
        try
        {
            SuspendedSaleTicket value = await readTicket(hold);
            await ShowChildDialogAsync(new HoldTicketPage(
                value,
                printTicket is null ? null : () => printTicket(hold),
                printKitchen is null ? null : () => printKitchen(hold)));
        }
        catch (Exception error)
        {
            // Only IOException, InvalidOperationException and SaleConflictException messages reach
            // the user, through UserFacingMessages.Text; any other failure shows a fixed message.
            await ShowChildDialogAsync(new PosTextReportPage("Suspended sale",
                error is IOException or InvalidOperationException or SaleConflictException ? UserFacingMessages.Text(error.Message)
                    : "The saved ticket could not be read.", null, "Print receipt", false));
        }
        finally
        {
            busy = false;
            EnableActions();
        }
    }
    private async Task Finish(SuspendedSale? result)
    {
        if (closing || busy) return;
        // closing is set before dismissing, so OnClosed, if it fires during DismissAsync, does not
        // overwrite the chosen sale with null; TrySetResult keeps only the first result anyway.
        closing = true;
        await DismissAsync();
        answer.TrySetResult(result);
    }
    protected override void OnClosed()
    {
        base.OnClosed();
        // Handles closes that did not go through Finish, so a caller awaiting Answer is not left
        // waiting.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
