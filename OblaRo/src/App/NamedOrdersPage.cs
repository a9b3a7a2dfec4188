using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Sync;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif
using Microsoft.Win32;
#if WINDOWS
using Windows.Media.Core;
using Windows.Media.Playback;
#endif
using MauiApplication = Microsoft.Maui.Controls.Application;
using MauiButton = Microsoft.Maui.Controls.Button;
using MauiEntry = Microsoft.Maui.Controls.Entry;
using MauiThickness = Microsoft.Maui.Thickness;
using ReceiptDocument = OblaRo.Core.ReceiptDocument;
using ReceiptDocumentKind = OblaRo.Core.ReceiptDocumentKind;

namespace OblaRo.App;

internal sealed class NamedOrdersPage : PosModalView
{
    private readonly CollectionView list;
    private readonly MauiEntry search;
    private readonly PosButton choose;
    private readonly PosButton view;
    private readonly PosButton recall;
    private readonly Label empty;
    private readonly TaskCompletionSource<OrderRequest?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;

    public Task<OrderRequest?> Answer => answer.Task;

    public NamedOrdersPage(IReadOnlyList<NamedOrderSummary> orders, bool hasItems)
    {
        var now = DateTimeOffset.UtcNow;
        var rows = orders.Select(order =>
        {
            var age = now - order.Order.CreatedAt;
            // A CreatedAt slightly ahead of this station's clock would give a negative age, so it
            // is floored at 0h 00m.
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            return new Row(
                order,
                order.Order.Name,
                order.Order.CreatedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture) +
                    $"   ·   {(int)age.TotalHours}h {age.Minutes:00}m   ·   {order.ItemCount} items",
                "Items $" + order.ItemTotal.ToString("0.00", CultureInfo.InvariantCulture) +
                    "   ·   Balance $" + order.Balance.ToString("0.00", CultureInfo.InvariantCulture));
        }).ToArray();
        var root = new Grid { Padding = 24, RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.Add(PosTheme.Text("Orders by Name", 28, "#FFFFFF", true));
        root.Add(PosTheme.Text(hasItems
            ? "Save these items to an order, or bring a saved order into this sale."
            : "Choose an order to continue with its original items and prices.",
            17, "#A8C8DE"), 0, 1);
        var filter = new Grid { ColumnSpacing = 8 };
        filter.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        filter.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(52)));
        filter.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(52)));
        filter.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(110)));
        search = new MauiEntry
        {
            Placeholder = "Find by name or scan ORDER reference",
            MaxLength = 38,
            FontSize = 23,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#A8C8DE"),
            BackgroundColor = PosTheme.C("#18374F"),
            ReturnType = ReturnType.Go
        };
        filter.Add(search);
        filter.Add(new PosButton("▲", "gold", null, 22, () => MoveSelection(-1), false), 1);
        filter.Add(new PosButton("▼", "gold", null, 22, () => MoveSelection(1), false), 2);
        var keyboard = new PosTextKeyboard(search, false, 42) { IsVisible = false };
        filter.Add(new PosButton("Keyboard", "blue", null, 15,
            () =>
            {
                keyboard.IsVisible = !keyboard.IsVisible;
                // Focus returns to the search box so on-screen key presses and scans go into it.
                search.Focus();
            }), 3);
        root.Add(filter, 0, 2);
        list = new CollectionView
        {
            ItemsSource = rows,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            ItemTemplate = new DataTemplate(() =>
            {
                var card = new VerticalStackLayout { Padding = 13, Spacing = 5 };
                foreach (var (property, size, color) in new[]
                {
                    ("Name", 23.0, "#FFFFFF"),
                    ("Detail", 15.0, "#A8C8DE"),
                    ("Amount", 18.0, "#D9F1FF")
                })
                {
                    var label = PosTheme.Text("", size, color,
                        bold: property == nameof(Row.Name));
                    label.SetBinding(Label.TextProperty, property);
                    card.Add(label);
                }
                var border = new Border
                {
                    Content = card,
                    Stroke = PosTheme.C("#36546D"),
                    Margin = new Thickness(0, 0, 0, 6),
                    StrokeShape = new RoundRectangle { CornerRadius = 9 }
                };
                // Visual state names must match "CommonStates", "Normal" and "Selected" for the
                // CollectionView to highlight the selected card.
                var states = new VisualStateGroup { Name = "CommonStates" };
                foreach (var (state, color) in new[]
                {
                    ("Normal", "#102A3E"), ("Selected", "#24587C")
                })
                {
                    var visual = new VisualState { Name = state };
                    visual.Setters.Add(new Setter
                    {
                        Property = Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
                        Value = PosTheme.C(color)
                    });
                    states.States.Add(visual);
                }
                Microsoft.Maui.Controls.VisualStateManager.SetVisualStateGroups(border, [states]);
                return border;
            })
        };
        empty = PosTheme.Text("No saved orders on this station for this cashier.", 20, "#A8C8DE");
        empty.HorizontalOptions = LayoutOptions.Center;
        empty.VerticalOptions = LayoutOptions.Center;
        // The list and the empty-state label share one cell, and only the label's visibility
        // changes with the match count.
        var content = new Grid { MinimumHeightRequest = 150 };
        content.Add(list);
        content.Add(empty);
        root.Add(content, 0, 3);
        root.Add(keyboard, 0, 4);
        var actions = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        choose = new PosButton(hasItems ? "Add to Order" : "Open Order", "green",
            null, 18, () => Select(OrderAction.Select)) { HeightRequest = 54 };
        view = new PosButton("View Order", "purple", "receipt", 18,
            () => Select(OrderAction.View)) { HeightRequest = 54 };
        actions.Add(choose);
        actions.Add(view, 1);
        var startNew = new PosButton("New Order", "blue", null, 18,
            () => Finish(new OrderRequest(OrderAction.New, null))) { HeightRequest = 54 };
        // A new order needs items from the current sale, so it is only offered when the sale has
        // items.
        startNew.IsEnabled = hasItems;
        startNew.Opacity = hasItems ? 1 : .45;
        actions.Add(startNew, 0, 1);
        recall = new PosButton(hasItems ? "Open into this sale" : "Recover Order", "slate",
            null, 18, () => Select(OrderAction.Recall)) { HeightRequest = 54 };
        actions.Add(recall, 1, 1);
        var cancel = new PosButton("Cancel", "red", null, 18,
            () => Finish(null)) { HeightRequest = 54 };
        actions.Add(cancel, 0, 2);
        Grid.SetColumnSpan(cancel, 2);
        root.Add(actions, 0, 5);
        list.SelectionChanged += (_, _) => EnableSelection();
        search.Completed += (_, _) =>
        {
            var text = search.Text?.Trim() ?? "";
            // A scanned reference that matches a listed order recovers it at once. An unmatched
            // reference does nothing, and it is not treated as a name search.
            if (NamedOrderRules.TryReference(text, out var id))
            {
                var row = rows.FirstOrDefault(x => x.Order.Order.Id == id);
                if (row is not null)
                {
                    list.SelectedItem = row;
                    Select(OrderAction.Recall);
                    return;
                }
            }
            else if (text.Length <= 20) Select(OrderAction.Select);
        };
        search.TextChanged += (_, _) =>
        {
            var prefix = search.Text?.Trim() ?? "";
            // Prefix match on either the customer name or the order reference, ignoring case. An
            // empty or all-space search matches every row.
            var matches = rows.Where(x => 
                x.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                x.Order.Order.Reference.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Selection is cleared before the source is swapped, so the selected item is never a
            // row missing from the new list. The first match is then selected so Go and the action
            // buttons act on it.
            list.SelectedItem = null;
            list.ItemsSource = matches;
            empty.IsVisible = matches.Length == 0;
            if (matches.Length > 0) list.SelectedItem = matches[0];
            EnableSelection();
        };
        empty.IsVisible = rows.Length == 0;
        if (rows.Length > 0) list.SelectedItem = rows[0];
        EnableSelection();
        SetCard(root, 860, 820);
    }

    private void EnableSelection()
    {
        // These three buttons work on the selected order, so they are disabled whenever no row is
        // selected. This happens when the list is empty or a search matches nothing.
        choose.IsEnabled = view.IsEnabled = recall.IsEnabled = list.SelectedItem is Row;
        choose.Opacity = view.Opacity = recall.Opacity = choose.IsEnabled ? 1 : .45;
    }

    private void MoveSelection(int direction)
    {
        // The list shows either the full row array or the filtered array, and both are Row[]. This
        // step keeps Up/Down within whatever is shown now.
        if (list.ItemsSource is not IEnumerable<Row> source) return;
        var rows = source.ToArray();
        if (rows.Length == 0) return;
        var current = list.SelectedItem is Row row ? Array.IndexOf(rows, row) : -1;
        // With nothing selected, Up and Down both land on the first row. Otherwise the index is
        // clamped to stay in range. For example, Down on the last of 5 rows stays at index 4.
        var next = rows[Math.Clamp(current < 0 ? 0 : current + direction, 0, rows.Length - 1)];
        list.SelectedItem = next;
        list.ScrollTo(next, null, ScrollToPosition.MakeVisible, false);
    }

    private void Select(OrderAction action)
    {
        if (list.SelectedItem is Row row)
            Finish(new OrderRequest(action, row.Order));
    }

    protected override void OnOpened() => Dispatcher.Dispatch(() =>
    {
        // The focus call is deferred to the dispatcher so it runs after the open completes. It is
        // skipped if a choice was already made in the meantime.
        if (!closing) search.Focus();
    });

    private async Task Finish(OrderRequest? value)
    {
        // Runs at most once per dialog: the first button press wins, and later taps or the
        // scanner's Go key during the dismiss animation are ignored.
        if (closing) return;
        closing = true;
        await DismissAsync();
        // The result is set only after DismissAsync completes, so the caller never acts on the
        // order while the dialog is still on screen. Continuations run asynchronously, so the
        // awaiting code does not run inside this call.
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // Covers closes that did not come through Finish. Answer then completes with null, the
        // same as Cancel, so the caller is never left waiting.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }

    private sealed record Row(
        NamedOrderSummary Order, string Name, string Detail, string Amount);
}
