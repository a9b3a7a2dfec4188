/*
 * Shows a list of commercial registers ten at a time in a modal card and returns the one the user
 * taps through the awaitable Answer task. The constructor builds a header with a Back button,
 * column titles, a scrolling row area and previous/next controls, then fills the first page.
 * ShowPage rebuilds the rows whenever the page changes. Each row is a bordered card with a
 * transparent button laid over it, and a click passes that register to Finish. Finish and OnClosed
 * share the closing flag: the task gets the chosen register, or null after Back or when the dialog
 * closes some other way.
 */
using OblaRo.Core;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

/// <summary>Paged register picker.</summary>
internal sealed class PosRegisterPickerDialog : PosModalView
{
    private const int PageSize = 10;
    private readonly IReadOnlyList<CommercialRegister> registers;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Answer from running inline inside
    /// TrySetResult, which here is called from click handlers and the close hook.
    /// </summary>
    private readonly TaskCompletionSource<CommercialRegister?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly VerticalStackLayout rows = new() { Spacing = 4 };
    private readonly ScrollView scroll;
    private readonly Label range;
    private readonly Label pageLabel;
    private readonly PosButton previous;
    private readonly PosButton next;
    private int page;
    /// <summary>
    /// Set once Finish starts. After that, page changes and further taps are ignored, and OnClosed
    /// leaves the result alone.
    /// </summary>
    private bool closing;

    public Task<CommercialRegister?> Answer => answer.Task;

    /// <summary>
    /// Ceiling division with a floor of one page. For example, 23 registers gives (23 + 9) / 10 = 3
    /// pages, and an empty list still counts as one page, so the label reads "Page 1 of 1".
    /// </summary>
    private int PageCount => Math.Max(1, (registers.Count + PageSize - 1) / PageSize);

    public PosRegisterPickerDialog(IReadOnlyList<CommercialRegister> registers)
    {
        this.registers = registers;
        var content = new Grid
        {
            Padding = 16,
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        var header = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                PosTheme.Text("Station register", 26, "#FFFFFF", true),
                PosTheme.Text("Select a register to view its report", 14, "#A8C8DE")
            }
        }, 0, 0);
        header.Add(new PosButton("Back", "red", null, 17,
            () => _ = Finish(null)) { WidthRequest = 100, HeightRequest = 48 }, 1, 0);
        content.Add(header);

        // The header uses the same column layout as every row, so titles line up with cells. The
        // blank last title sits over the chevron column, and title 4 is centred like the status
        // badge.
        var columns = RowGrid();
        string[] names = ["#", "REGISTER", "OPENED ON", "TIME", "STATUS", ""];
        for (int column = 0; column < names.Length; column++)
        {
            var label = PosTheme.Text(names[column], 12, AppAppearance.Current.Muted, true);
            label.VerticalOptions = LayoutOptions.Center;
            if (column == 4) label.HorizontalTextAlignment = TextAlignment.Center;
            columns.Add(label, column, 0);
        }
        content.Add(columns, 0, 1);

        scroll = new ScrollView { Content = rows, Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default };
        content.Add(scroll, 0, 2);

        var navigation = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        previous = new PosButton("← Previous", "slate", null, 16,
            () => ShowPage(page - 1)) { WidthRequest = 132, HeightRequest = 48 };
        next = new PosButton("Next →", "blue", null, 16,
            () => ShowPage(page + 1)) { WidthRequest = 132, HeightRequest = 48 };
        range = PosTheme.Text("", 16, "#FFFFFF", true);
        range.HorizontalTextAlignment = TextAlignment.Center;
        pageLabel = PosTheme.Text("", 13, "#A8C8DE");
        pageLabel.HorizontalTextAlignment = TextAlignment.Center;
        navigation.Add(previous);
        navigation.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children = { range, pageLabel } }, 1, 0);
        navigation.Add(next, 2, 0);
        content.Add(navigation, 0, 3);

        // The first page is filled before the card is sized. The height allows 52 per visible row
        // plus 174, with at least 330. Three registers give exactly 330, and ten or more give 694.
        ShowPage(0);
        SetCard(content, 880, Math.Max(330, 174 + Math.Min(PageSize, registers.Count) * 52));
    }

    /// <summary>
    /// Position and chevron columns have fixed widths, and the other four share the remaining width
    /// by star weight.
    /// </summary>
    private static Grid RowGrid() => new()
    {
        Padding = new Thickness(12, 0),
        ColumnSpacing = 10,
        ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(30)),
            new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(1.15, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(18))
        }
    };

    private void ShowPage(int value)
    {
        if (closing) return;
        // The clamp turns out-of-range requests, such as Previous on page 0, into the nearest
        // valid page. Because PageCount is at least 1, the upper bound is never negative.
        page = Math.Clamp(value, 0, PageCount - 1);
        rows.Children.Clear();
        int first = page * PageSize;
        // With 23 registers on page index 2, first = 20 and last = 23, so three rows show and the
        // range reads "21–23 of 23 registers".
        int last = Math.Min(first + PageSize, registers.Count);
        for (int index = first; index < last; index++)
            rows.Add(RegisterRow(registers[index], index + 1));
        // With no registers, first and last are both 0, so the loop adds nothing and the count
        // text is replaced by "No registers".
        range.Text = registers.Count == 0 ? "No registers" : $"{first + 1}–{last} of {registers.Count} registers";
        pageLabel.Text = $"Page {page + 1} of {PageCount}";
        previous.IsEnabled = page > 0;
        next.IsEnabled = page + 1 < PageCount;
        // During construction the view is not loaded yet, so scrolling back to the top only
        // happens on later page changes.
        if (scroll.IsLoaded) _ = scroll.ScrollToAsync(0, 0, false);
    }

    private View RegisterRow(CommercialRegister register, int position)
    {
        // Invariant culture keeps the output the same on any device. The closeout number is
        // zero-padded to eight digits, so 42 becomes "00000042".
        string number = register.Number.Closeout.ToString("00000000", System.Globalization.CultureInfo.InvariantCulture);
        string date = register.OpenedAt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        string time = register.OpenedAt.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        // Only Open, Closed and Closing have their own labels; any other state shows REVIEW. Each
        // colour has a light-theme and a dark-theme variant.
        var (statusText, statusColor) = register.State switch
        {
            CommercialRegisterState.Open => ("OPEN", AppAppearance.IsLight ? "#08734D" : "#6FE3B3"),
            CommercialRegisterState.Closed => ("CLOSED", AppAppearance.IsLight ? "#176C9E" : "#86CEF5"),
            CommercialRegisterState.Closing => ("CLOSING", AppAppearance.IsLight ? "#875300" : "#FFD080"),
            _ => ("REVIEW", AppAppearance.IsLight ? "#AD263D" : "#FFA8B0")
        };
        var theme = AppAppearance.Current;
        var grid = RowGrid();
        void Cell(string text, int column, string color, double size = 16, bool bold = false)
        {
            var label = PosTheme.Text(text, size, color, bold);
            label.VerticalOptions = LayoutOptions.Center;
            label.LineBreakMode = LineBreakMode.NoWrap;
            grid.Add(label, column, 0);
        }
        // Position is the register's overall one-based index, not its place on the page, so the
        // first row of page 3 shows 21.
        Cell(position.ToString(System.Globalization.CultureInfo.InvariantCulture), 0, theme.Muted, 13);
        Cell(number, 1, theme.Text, 18, true);
        Cell(date, 2, theme.Text);
        Cell(time, 3, theme.Muted, 15);
        Cell("›", 5, theme.Muted, 24);
        var status = PosTheme.Text(statusText, 12, statusColor, true);
        status.HorizontalTextAlignment = TextAlignment.Center;
        status.VerticalOptions = LayoutOptions.Center;
        grid.Add(new Border
        {
            Content = status,
            Stroke = PosTheme.C(statusColor).WithAlpha(0.4f),
            BackgroundColor = PosTheme.C(statusColor).WithAlpha(0.09f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
            Padding = new Thickness(8, 3),
            HeightRequest = 28,
            MaximumWidthRequest = 112,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        }, 4, 0);

        var card = new Border
        {
            Content = new Grid { Children = { grid } },
            BackgroundColor = PosTheme.C(theme.PanelTop),
            Stroke = PosTheme.C(theme.Border),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            HeightRequest = 48
        };
        AppAppearance.Preserve(card);
        AppAppearance.TrackSelection(card);
        // The empty, transparent button is added last to the card's inner grid, so it covers the
        // row and takes taps and keyboard focus. The fresh Style replaces any implicit button
        // style.
        var button = new Button
        {
            Style = new Style(typeof(Button)),
            Text = "",
            BackgroundColor = Colors.Transparent,
            TextColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = 0,
            CornerRadius = 10,
            MinimumHeightRequest = 0
        };
        // Gives assistive technologies a spoken summary of the row, because the button itself has
        // no text.
        SemanticProperties.SetDescription(button, $"Register {number}, {date} {time}, {statusText}. View report.");
        button.Clicked += (_, _) => _ = Finish(register);
        // Pressing or focusing the row draws the accent outline. Releasing or losing focus
        // restores the theme border.
        button.Pressed += (_, _) => card.Stroke = AppAppearance.Accent;
        button.Released += (_, _) => card.Stroke = PosTheme.C(theme.Border);
        button.Focused += (_, _) => card.Stroke = AppAppearance.Accent;
        button.Unfocused += (_, _) => card.Stroke = PosTheme.C(theme.Border);
        // Hover highlights the card and sets the selected-row flag; leaving the row resets both.
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, _) =>
        {
            card.BackgroundColor = PosTheme.C(theme.Selection);
            card.SetValue(AppAppearance.SelectedRowProperty, true);
        };
        hover.PointerExited += (_, _) =>
        {
            card.BackgroundColor = PosTheme.C(theme.PanelTop);
            card.SetValue(AppAppearance.SelectedRowProperty, false);
        };
        button.GestureRecognizers.Add(hover);
        ((Grid)card.Content).Add(button);
        return card;
    }

    /// <summary>
    /// Setting closing before the await means a second tap during dismissal returns at once. The
    /// result is set only after DismissAsync finishes, so the awaiting caller resumes with the
    /// dialog already gone.
    /// </summary>
    private async Task Finish(CommercialRegister? selected)
    {
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(selected);
    }
    protected override void OnClosed()
    {
        // If the dialog closes without going through Finish, the caller still gets an answer,
        // which is null.
        if (!closing) answer.TrySetResult(null);
    }
}
