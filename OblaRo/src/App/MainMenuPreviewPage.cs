/*
 * Shows a fixed-size preview of the main menu panel filled with sample data, next to a label that
 * reports the last tapped menu and buttons that open sample dialogs. Twenty-six sample menus feed
 * a MainMenuPanel, which is placed in a ContentView so one of its callbacks can swap in a fresh
 * panel. A completed-sale preview builds a one-line cash sale through the core checkout types
 * before it shows the dialog.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class MainMenuPreviewPage : ModalHostPage
{
    public MainMenuPreviewPage()
    {
        BackgroundColor = PosTheme.C(AppAppearance.Current.PanelBottom);
        var ordinary = new[]
        {
            "GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING", "GROCERY TAX", "PRODUCE LIST",
            "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL", "DAIRY"
        };
        // Menu ids run 1 to 26; the first twelve take names from ordinary and the rest are named
        // by id, so i = 12 gives "Menu 13".
        var menus = Enumerable.Range(0, 26)
            .Select(i => new PosMenu(i + 1, i < ordinary.Length ? ordinary[i] : $"Menu {i+1}", "", 0, i % 4, 0, false))
            .ToArray();
        var layout = new Grid { Padding = 14, ColumnSpacing = 12, WidthRequest = 1024, HeightRequest = 768, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(new GridLength(250)));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        var title = PosTheme.Text("Menu preview · Sample data · 1024 × 768", 22, AppAppearance.Current.Text, true);
        layout.Add(title);
        Grid.SetColumnSpan(title, 2);
        var selected = PosTheme.Text("Selected: none", 18, AppAppearance.Current.Text);
        layout.Add(selected, 0, 1);
        // The factory is declared before it is assigned so its own last callback can call it and
        // replace the holder's panel with a new one.
        Func<MainMenuPanel> build = null!;
        var holder = new ContentView();
        // item.Color indexes a four-name array, so any color outside 0 to 3 throws when a button
        // is made.
        build = () => new MainMenuPanel(menus, 0, .72,
            (item, action) => new PosButton(item.Name, new[] { "orange", "blue", "purple", "green" }[item.Color], "basket", 11, action),
            item => selected.Text = "Selected: " + item.Name,
            page => { },
            () => holder.Content = build());
        holder.Content = build();
        layout.Add(holder, 1, 1);
        var controls = new VerticalStackLayout { Spacing = 14, VerticalOptions = LayoutOptions.Start, Padding = new Thickness(0, 20) };
        controls.Add(new PosButton("Options preview", "blue", "tool", 17, () => _ = ShowDialogAsync(new PosOptionsDialog(["eWIC Balance", "APL Download", "eWIC Reversal review", "Appearance"], "Cancel sale"))));
        controls.Add(new PosButton("Completed sale preview", "green", "receipt", 17, () =>
        {
            // Zero tax rates, one line priced at 40 and a cash tender of 40 make up the sample
            // sale.
            var snapshot = SaleSnapshot.Create(1, 1, new TaxRates(0, 0, 0, 0, 0));
            var line = Pos01Calculator.CalculateLine(new DetailLine { Descrip = "Sample", Qty = 1, Cant = 1, Price = 40, Vprice = 40 }, snapshot.Header);
            var cash = CashCheckout.Accept(snapshot with { Lines = [line] }, Guid.NewGuid(), 40, DateTimeOffset.UtcNow);
            // The two ten-second delays stand in for slow commands while the dialog is shown.
            _ = ShowDialogAsync(new SaleCompleteDialog(CompletedSale.Read(cash), "SAMPLE", false,
                () => Task.CompletedTask,
                async () => { await Task.Delay(10000); return "Simulated command finished"; },
                async () => { await Task.Delay(10000); return "Simulated command finished"; }));
        }));
        layout.Add(controls, 0, 2);
        SetScene(layout);
    }
}
