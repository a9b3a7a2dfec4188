/*
 * Shows a modal list of saved order tickets and lets the user open one as a kitchen-ticket
 * preview. Selecting a row enables the view button, and View opens a child report page that
 * previews the ticket and can print it through the injected send delegate. A shared busy flag is
 * set while that child dialog is open. During that time it blocks Close, a second View and
 * re-enabling the button.
 */
using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class SavedOrderTicketsPage : PosModalView
{
    private readonly CollectionView list;
    /// <summary>
    /// Called with the saved command's Id when the user prints from the preview; its string result
    /// goes back to the report page.
    /// </summary>
    private readonly Func<Guid, Task<string>> send;
    private readonly PosButton view;
    /// <summary>
    /// True only while View awaits the child dialog; Close, the selection handler and View itself
    /// check it.
    /// </summary>
    private bool busy;

    public SavedOrderTicketsPage(
        IReadOnlyList<OriginalOrderTicket> tickets,
        Func<Guid, Task<string>> send)
    {
        this.send = send;
        var c = new Grid();
        c.Padding = 24; c.RowSpacing = 12;
        c.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        c.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        c.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        c.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        c.Add(PosTheme.Text("Saved order tickets", 28, "#FFFFFF", true));
        c.Add(PosTheme.Text(tickets.Count == 0
            ? "No confirmed orders have been saved at this station."
            : "Recent saved preparations · Choose a ticket to view or print.", 16, "#AEC9DE"), 0, 1);
        list = new CollectionView
        {
            ItemsSource = tickets,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var panel = new VerticalStackLayout
            {
                Padding = 14,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 6),
                BackgroundColor = PosTheme.C("#173149")
            };
            var name = PosTheme.Text("", 23, "#FFFFFF", true);
            var summary = PosTheme.Text("", 16, "#AEC9DE");
            panel.Add(name);
            panel.Add(summary);
            // Rows are filled when their binding context changes, not through bindings, so a
            // recycled row shows its new ticket; any context that is not a ticket leaves the
            // labels unchanged.
            panel.BindingContextChanged += (_, _) =>
            {
                if (panel.BindingContext is not OriginalOrderTicket item) return;
                name.Text = item.Saved.Origin.Name + " · " +
                    item.Saved.Origin.Number;
                // A snapshot without kitchen items shows a fixed text instead of the ticket's
                // preparation status.
                var status = KitchenRoutes.HasItems(item.Saved.PreparationSnapshot)
                    ? item.PreparationStatus
                    : "No kitchen items";
                // The time is converted to local time and formatted with the invariant culture, so
                // 14:05 always reads "2:05 PM" whatever the device language.
                summary.Text = item.Saved.Command.RequestedAt
                    .ToLocalTime()
                    .ToString("MM/dd/yyyy h:mm tt",
                        CultureInfo.InvariantCulture) + " · " + status;
            };
            // The group must be named CommonStates for the Selected state to apply on selection;
            // Normal repeats the panel's own background so deselected rows return to it.
            var states = new VisualStateGroup { Name = "CommonStates" };
            foreach (var (state, color) in new[]
                     { ("Normal", "#173149"),
                       ("Selected", "#24587C") })
                states.States.Add(new VisualState
                {
                    Name = state,
                    Setters =
                    {
                        new Setter
                        {
                            Property = VisualElement.BackgroundColorProperty,
                            Value = PosTheme.C(color)
                        }
                    }
                });
            VisualStateManager.SetVisualStateGroups(panel,
                new VisualStateGroupList { states });
            return panel;
        });
        c.Add(list, 0, 2);
        // The button starts disabled because nothing is selected yet.
        view = new PosButton("View kitchen ticket", "blue", "receipt", 18,
            () => View())
        { HeightRequest = 56, IsEnabled = false };
        var buttons = new Grid { ColumnSpacing = 10 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.Add(view);
        buttons.Add(new PosButton("Close", "slate", clicked: () =>
        {
            if (!busy) DismissAsync();
        }) { HeightRequest = 56 }, 1, 0);
        c.Add(buttons, 0, 3);
        SetCard(c, 850, 730);
        list.SelectionChanged += (_, _) => view.IsEnabled =
            !busy && list.SelectedItem is OriginalOrderTicket;
    }

    private async Task View()
    {
        // Returning here stops double taps from opening a second preview.
        if (busy || list.SelectedItem is not OriginalOrderTicket ticket) return;
        busy = true;
        view.IsEnabled = false;
        try
        {
            await ShowChildDialogAsync(new PosTextReportPage(
                ticket.Saved.Origin.Name,
                OblaRo.Core.KitchenTicket.FormatAllPreviews(ticket.Saved.PreparationSnapshot),
                !KitchenRoutes.HasItems(ticket.Saved.PreparationSnapshot)
                    ? null
                    : () => send(ticket.Saved.Command.Id),
                "Print kitchen ticket", false,
                closeCaption: "Close"));
        }
        finally
        {
            busy = false;
            // Re-enables the button only if a ticket is still selected after the dialog closes.
            view.IsEnabled = list.SelectedItem is OriginalOrderTicket;
        }
    }
}
