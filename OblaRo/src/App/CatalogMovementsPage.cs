/*
 * Shows a modal report of one catalogue item's movements between two dates, grouped by day, week,
 * month or year. The query runs off the UI thread through the gateway, with a 25-second limit
 * linked to a token that is cancelled when the page closes. The busy flag stops overlapping
 * searches, and the closing flag stops any late result or error from touching the UI after the
 * page is dismissed. A search starts when the page opens and again whenever the grouping changes.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class CatalogMovementsPage : PosModalView
{
    /// <summary>
    /// itemId is copied from the summary at construction, so every search queries that one item.
    /// </summary>
    private readonly FirebirdSaleGateway gateway; private readonly int itemId;
    private readonly DatePicker from, to;
    private readonly Picker period;
    private readonly CollectionView rows;
    private readonly Label status, summary;
    private readonly PosButton search;
    private bool busy, closing;
    private readonly CancellationTokenSource lifetime = new();
    public CatalogMovementsPage(FirebirdSaleGateway gateway, CatalogItemSummary item)
    {
        // Both pickers start at today, so the first search covers a single day.
        this.gateway = gateway; itemId = item.Id; DatePicker Date() => new() { Date = DateTime.Today, MinimumDate = new(1900, 1, 1), MaximumDate = new(9998, 12, 31), Format = "MM/dd/yyyy", TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149"), FontSize = 19, MinimumHeightRequest = 52 };
        Microsoft.Maui.Controls.Grid root = new() { Padding = 24, RowSpacing = 12, RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) } };
        root.Add(PosTheme.Text("Movement by date · " + item.Description + "\n" + item.Barcode, 24, "#FFFFFF", true));
        Microsoft.Maui.Controls.Grid query = new() { ColumnSpacing = 12, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) } };
        from = Date(); to = Date();
        query.Add(new VerticalStackLayout { Spacing = 4, Children = { PosTheme.Text("From", 15, "#BCD9EB", false), from } });
        query.Add(new VerticalStackLayout { Spacing = 4, Children = { PosTheme.Text("Through", 15, "#BCD9EB", false), to } }, 1, 0);
        period = new() { ItemsSource = new[] { "Day", "Week", "Month", "Year" }, SelectedIndex = 0, TextColor = Colors.White, BackgroundColor = PosTheme.C("#163149"), FontSize = 20, MinimumHeightRequest = 52 }; query.Add(new VerticalStackLayout { Spacing = 4, Children = { PosTheme.Text("Group by", 15, "#BCD9EB", false), period } }, 2, 0);
        search = new PosButton("Show movements", "blue", clicked: () => _ = Search()) { HeightRequest = 55, VerticalOptions = LayoutOptions.End }; Microsoft.Maui.Controls.Grid.SetColumn(search, 3); query.Add(search);
        root.Add(query, 0, 1);
        // Columns from index 2 onward are numeric and right-aligned. The header and the data rows
        // share Line() so their columns line up.
        var head = Line(); string[] names = ["Start", "Stop", "Avg price", "Quantity", "Cost", "Amount", "Markup %", "Profit"];
        for (var i = 0; i < names.Length; i++) head.Add(Cell(names[i], i > 1, true), i, 0);
        root.Add(head, 0, 2);
        rows = new() { SelectionMode = SelectionMode.Single, VerticalScrollBarVisibility = ScrollBarVisibility.Always, HorizontalScrollBarVisibility = ScrollBarVisibility.Never, ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem };
        // The binding paths follow the same column order as the header. The first two columns are
        // formatted as MM/dd/yyyy dates and the rest as two-decimal numbers. The Normal and
        // Selected visual states swap the row background when a row is picked.
        rows.ItemTemplate = new DataTemplate(() => { var grid = Line(); grid.BackgroundColor = PosTheme.C("#102A3E"); string[] p = ["Start", "End", "AveragePrice", "Quantity", "Cost", "Amount", "Markup", "Profit"]; for (var i = 0; i < p.Length; i++) { var cell = Cell("", i > 1); cell.SetBinding(Label.TextProperty, new Binding(p[i], stringFormat: i < 2 ? "{0:MM/dd/yyyy}" : "{0:0.00}")); grid.Add(cell, i, 0); } var states = new VisualStateGroup { Name = "CommonStates" }; foreach (var (name, color) in new[] { ("Normal", "#102A3E"), ("Selected", "#24587C") }) { VisualState state = new() { Name = name }; state.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C(color) }); states.States.Add(state); } VisualStateManager.SetVisualStateGroups(grid, new VisualStateGroupList { states }); return grid; }); root.Add(rows, 0, 3);
        summary = PosTheme.Text("", 18, "#FFFFFF", true); root.Add(summary, 0, 4);
        Microsoft.Maui.Controls.Grid foot = new() { ColumnSpacing = 12, ColumnDefinitions = { new(GridLength.Star), new(new GridLength(150)) } }; status = PosTheme.Text("", 15, "#ABCBDC", false); foot.Add(status);
        foot.Add(new PosButton("Close", "slate", clicked: () => _ = Finish()) { HeightRequest = 55 }, 1, 0); root.Add(foot, 0, 5);
        SetCard(root, 1240, 730, false);
        // Only a change of grouping re-runs the search automatically. Date changes wait for the
        // button.
        period.SelectedIndexChanged += (_, _) => { if (!busy && !closing) _ = Search(); };
    }
    /// <summary>
    /// The two date columns are 1.25 stars wide and the six figure columns 1 star each.
    /// </summary>
    private static Microsoft.Maui.Controls.Grid Line() => new() { Padding = new(8, 12), ColumnSpacing = 8, MinimumHeightRequest = 49,
        ColumnDefinitions = { new(new GridLength(1.25, GridUnitType.Star)), new(new GridLength(1.25, GridUnitType.Star)), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) } };
    private static Label Cell(string value, bool number, bool bold = false) => new() { Text = value, TextColor = Colors.White, FontSize = 16, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, HorizontalTextAlignment = number ? TextAlignment.End : TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.NoWrap };
    private async Task Search()
    {
        // A DatePicker date can be null here. Both must be set before anything is disabled or
        // cleared.
        if (busy || closing) return; if (from.Date is not { } begin || to.Date is not { } last) { status.Text = "Choose both dates."; return; }
        // The inputs are disabled and the old rows and summary cleared before loading, so stale
        // figures never sit beside a new query.
        busy = true; search.IsEnabled = from.IsEnabled = to.IsEnabled = period.IsEnabled = false; rows.ItemsSource = null; summary.Text = ""; status.Text = "Loading movements…";
        try
        {
            // The cast relies on the picker order Day, Week, Month, Year matching the enum's
            // numeric values.
            CatalogMovementPeriod grouping = (CatalogMovementPeriod)period.SelectedIndex;
            // The range is used only for the status line after loading. The gateway receives the
            // raw dates and the grouping.
            CatalogMovementRange range = CatalogMovementRules.Range(DateOnly.FromDateTime(begin), DateOnly.FromDateTime(last), grouping);
            // The linked token cancels when either 25 seconds pass or the page's lifetime token is
            // cancelled on close.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(25));
            // Task.Run keeps the database call off the UI thread. After the await, execution
            // returns to the UI context, so the controls below can be updated directly.
            IReadOnlyList<CatalogMovementRow> result = await Task.Run(() => gateway.ReadCatalogMovementsAsync(itemId, DateOnly.FromDateTime(begin), DateOnly.FromDateTime(last), grouping, timeout.Token));
            // If the page closed during the query, the result is dropped rather than written into
            // a dismissed view.
            if (closing) return; rows.ItemsSource = result; var totals = CatalogMovementRules.Summary(result);
            summary.Text = FormattableString.Invariant($"{totals.PeriodCount} period(s)  ·  Avg price: {totals.AveragePrice:0.00}  ·  Qty: {totals.Quantity:0.00}\nCost: {totals.Cost:0.00}  ·  Amount: {totals.Amount:0.00}  ·  Avg markup: {totals.AverageMarkup:0.00}%  ·  Profit: {totals.Profit:0.00}");
            status.Text = range.Start.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " – " + range.End.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "\nIncludes periods with a positive total cost, as in the original movement report.";
        }
        catch (OperationCanceledException) { if (!closing) status.Text = "The report timed out. Choose a shorter date range and try again."; }
        catch (Exception ex) { if (!closing) status.Text = UserFacingMessages.Text(ex.Message); }
        finally { busy = false; if (!closing) search.IsEnabled = from.IsEnabled = to.IsEnabled = period.IsEnabled = true; }
    }
    /// <summary>
    /// Opening the page starts the first search with the default dates and Day grouping.
    /// </summary>
    protected override void OnOpened() => _ = Search();
    /// <summary>
    /// closing is set before cancelling so the in-flight search sees it once its await ends. The
    /// guard stops a second tap from dismissing twice.
    /// </summary>
    private async Task Finish() { if (closing) return; closing = true; lifetime.Cancel(); await DismissAsync(); }
    /// <summary>
    /// This handles dismissal by any other route, with the same cancel-and-suppress effect as
    /// Finish.
    /// </summary>
    protected override void OnClosed() { closing = true; lifetime.Cancel(); }
}
