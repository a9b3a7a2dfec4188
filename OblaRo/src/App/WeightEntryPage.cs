/*
 * A modal weighing dialog that takes a gross weight from a live scale callback or from typed
 * input, subtracts the container tare, and returns the net weight through the Answer task. Each
 * change to the entry text reruns UpdateWeight. UpdateWeight validates the gross, recomputes the
 * net weight and final price, and enables the Choose button. Live readings arrive through
 * SetDeviceWeight and close the dialog by themselves once it has opened and a usable positive
 * weight and price exist. Manual weights need Choose or the entry's Completed event. The closing
 * and editing flags gate every path, so Finish runs once and no reading lands while a child dialog
 * is open.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class WeightEntryPage : PosModalView
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Answer from running inline inside
    /// TrySetResult, which is called from Finish or OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<decimal?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry input;
    private readonly Label finalPrice;
    private readonly Label priceLabel;
    private readonly decimal tare;
    private readonly Label netWeight;
    private readonly Label weightCaption;
    private readonly Label automaticHint;
    private readonly Func<decimal?>? deviceWeight;
    private readonly bool allowsPriceEntry;
    /// <summary>
    /// Starts true only when no scale callback is given; Change Weight sets it true and "Use live
    /// scale" sets it false.
    /// </summary>
    private bool manualWeight;
    /// <summary>
    /// Written only by SetDeviceWeight; UpdateWeight rejects a live reading while this is false.
    /// </summary>
    private bool deviceReadingUsable;
    private readonly GlossyButton accept;
    private decimal price;
    private decimal weight;
    /// <summary>
    /// closing is set once by Finish or OnClosed and never cleared; editing is true while a child
    /// NumericEntryDialog is awaited.
    /// </summary>
    private bool closing, editing;
    /// <summary>
    /// Before the dispatched OnOpened callback sets this, live readings update the display but do
    /// not finish the dialog.
    /// </summary>
    private bool opened;
    public Task<decimal?> Answer => answer.Task;
    public decimal UnitPrice => price;
    public bool PriceChanged { get; private set; }
    public bool AcceptedLiveWeight { get; private set; }

    public WeightEntryPage(string name, WeightEntryPlan plan, string? imagePath, decimal tare = 0m, Func<decimal?>? deviceWeight = null)
    {
        // A tare of 999 or more would leave no gross value that UpdateWeight accepts, because it
        // needs gross > tare and gross <= 999.
        if (tare < 0m || tare >= 999m || tare != Pos01Calculator.Numeric(tare, 4)) throw new ArgumentException("The configured tare weight is invalid.");
        this.tare = tare;
        this.deviceWeight = deviceWeight;
        manualWeight = deviceWeight is null;
        price = plan.InitialPrice;
        allowsPriceEntry = plan.AllowsPriceEntry;
        var root = new VerticalStackLayout { Spacing = 13, Padding = 22 };
        root.Add(PosTheme.Text(name, 23, "#FFFFFF", true));
        if (!AppAppearance.IsSuperLite && imagePath is not null)
            root.Add(new PosThumbnailImage { FilePath = imagePath, Aspect = Aspect.AspectFit, HeightRequest = 200, BackgroundColor = Colors.White });
        var priceRow = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        priceRow.Add(PosTheme.Text("Price / lb", 18, "#C3DDF1"), 0, 0);
        priceLabel = PosTheme.Text("$" + price.ToString("0.00", CultureInfo.InvariantCulture), 21, "#FFFFFF", true);
        priceLabel.HorizontalTextAlignment = TextAlignment.End;
        priceRow.Add(priceLabel, 1, 0);
        root.Add(priceRow);
        // Nine characters hold the largest accepted gross, "999.0000", which is eight.
        input = new Entry { Placeholder = "0.0000", Text = "", Keyboard = Keyboard.Numeric, TextColor = Colors.White, PlaceholderColor = PosTheme.C("#8FABBF"), BackgroundColor = PosTheme.C("#163149"), FontSize = 28, HorizontalTextAlignment = TextAlignment.Center, MaxLength = 9 };
        weightCaption = PosTheme.Text(manualWeight ? "Manual gross weight (lb)" : "Live scale · Gross weight (lb)", 16, "#C3DDF1");
        input.IsReadOnly = !manualWeight;
        root.Add(weightCaption);
        root.Add(input);
        if (tare > 0m) root.Add(PosTheme.Text("Container tare   " + tare.ToString("0.####", CultureInfo.InvariantCulture) + " lb", 16, "#A9C6DA"));
        netWeight = PosTheme.Text("Net weight   0.0000 lb", 17, "#79D7FF", true);
        netWeight.IsVisible = tare > 0m;
        root.Add(netWeight);
        // This also fires for text set in code by SetDeviceWeight and ChangeValue, so every path
        // recalculates.
        input.TextChanged += (_, _) => UpdateWeight();
        var chooser = new Grid { ColumnSpacing = 8 };
        chooser.ColumnDefinitions.Add(new(GridLength.Star));
        if (allowsPriceEntry) chooser.ColumnDefinitions.Add(new(GridLength.Star));
        if (allowsPriceEntry) chooser.Add(new PosButton("Change Price", "purple", null, 16, () => ChangeValue(name, true)){ HeightRequest = 58 }, 0);
        chooser.Add(new PosButton("Change Weight", "blue", null, 16, () => ChangeValue(name, false)){ HeightRequest = 58 }, allowsPriceEntry ? 1 : 0);
        root.Add(chooser);
        if (deviceWeight is not null) root.Add(new PosButton("Use live scale", "slate", null, 16, () => {
            if (closing || editing) return;
            manualWeight = false;
            input.IsReadOnly = true;
            SetDeviceWeight(deviceWeight());
        }) { HeightRequest = 48 });
        finalPrice = PosTheme.Text("$0.00", 28, "#FFFFFF", true);
        var priceStrip = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        priceStrip.Add(PosTheme.Text("Final Price", 19, "#C3DDF1", true), 0, 0);
        finalPrice.HorizontalTextAlignment = TextAlignment.End;
        priceStrip.Add(finalPrice, 1, 0);
        root.Add(priceStrip);
        automaticHint = PosTheme.Text("Stable weight is added automatically", 15, "#79D7FF");
        automaticHint.IsVisible = !manualWeight;
        root.Add(automaticHint);
        accept = new PosButton("Choose", "green", null, 18, AcceptWeight) { HeightRequest = 58, IsEnabled = false, Opacity = .5, IsVisible = manualWeight };
        root.Add(accept);
        root.Add(new PosButton("Exit", "red", null, 16, () => Finish(null)) { HeightRequest = 50 });
        SetCard(root, 440);
        input.Completed += (_, _) => AcceptWeight();
    }

    private async Task ChangeValue(string name, bool changePrice)
    {
        // Ignores a second tap while a child dialog is open or the page is closing.
        if (editing || closing || (changePrice && !allowsPriceEntry)) return;
        editing = true;
        try
        {
            // The weight dialog is seeded with the gross, net plus tare, because the entry holds
            // gross. For example, net 1.2500 with tare 0.1000 shows 1.3500.
            var dialog = new NumericEntryDialog(name,
                changePrice ? price : weight > 0 ? weight + tare : 0,
                PosNumericMode.DecimalQuantity, false, 0,
                changePrice ? "Change Price / lb" : "Change Weight",
                changePrice,
                changePrice ? 99999.99m : 999m);
            await ShowChildDialogAsync(dialog);
            var value = await dialog.Answer;
            if (closing || value is null) return;
            if (changePrice)
            {
                price = value.Value;
                PriceChanged = true;
                priceLabel.Text = "$" + price.ToString("0.00", CultureInfo.InvariantCulture);
                UpdateWeight();
                return;
            }
            // A typed weight switches to manual mode. Setting input.Text then reaches UpdateWeight
            // through TextChanged.
            manualWeight = true;
            input.IsReadOnly = false;
            weightCaption.Text = "Manual gross weight (lb)";
            input.Text = value.Value.ToString("0.0000", CultureInfo.InvariantCulture);
        }
        finally
        {
            editing = false;
            // Also runs on cancel. In live mode it re-reads the scale, because readings were
            // ignored while editing was true, and that read may finish the dialog.
            if (!closing)
            {
                UpdateWeight();
                if (!manualWeight) SetDeviceWeight(deviceWeight?.Invoke());
                if (!closing) input.Focus();
            }
        }
    }
    public void SetDeviceWeight(decimal? gross, bool usable = true, string? state = null)
    {
        // Readings are dropped in manual mode, while closing or editing, and while the view is
        // disabled.
        if (manualWeight || closing || editing || !IsEnabled) return;
        deviceReadingUsable = usable && gross is not null;
        weightCaption.Text = state is not null ? "Live scale · " + state
            : gross is null ? "Waiting for a scale response…"
            : "Live scale · Gross weight (lb)";
        var text = gross?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "";
        // Identical text raises no TextChanged, so UpdateWeight is called directly to apply a
        // changed usable flag. A null gross empties the entry, which makes the weight 0.
        if (input.Text != text) input.Text = text;
        else UpdateWeight();
        // Only the live path finishes automatically; manual mode relies on AcceptWeight.
        if (opened && deviceReadingUsable && weight > 0m && price > 0m) Finish(weight);
    }
    private void AcceptWeight()
    {
        if (closing || editing || !manualWeight) return;
        if (weight > 0m && price > 0m) Finish(weight);
    }
    private void UpdateWeight()
    {
        // Commas become dots, so "1,25" reads as 1.25. AllowDecimalPoint permits no sign or group
        // separators, so "-1" fails.
        var valid = decimal.TryParse(input.Text?.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var gross)
            && (manualWeight || deviceReadingUsable)
            && gross > tare && gross > 0m && gross <= 999m && gross == Pos01Calculator.Numeric(gross, 4);
        weight = valid ? PosTare.NetWeight(gross, tare) : 0m;
        netWeight.Text = "Net weight   " + weight.ToString("0.0000", CultureInfo.InvariantCulture) + " lb";
        // The total is price times net weight, passed through Numeric at 2 places before
        // formatting.
        finalPrice.Text = "$" + Pos01Calculator.Numeric(price * weight, 2).ToString("0.00", CultureInfo.InvariantCulture);
        accept.IsEnabled = valid && price > 0m;
        accept.Opacity = accept.IsEnabled ? 1 : .5;
        accept.IsVisible = manualWeight;
        automaticHint.IsVisible = !manualWeight;
        automaticHint.Text = price <= 0m ? "Enter a price to continue" : "Stable weight is added automatically";
    }
    private async Task Finish(decimal? value)
    {
        if (closing) return;
        closing = true;
        // True only for a positive weight accepted in live mode from a usable reading.
        AcceptedLiveWeight = value is > 0m && !manualWeight && deviceReadingUsable;
        // The result is set after dismissal. OnClosed sees closing already true and leaves the
        // value to this line.
        await DismissAsync();
        answer.TrySetResult(value);
    }
    protected override void OnOpened()
    {
        // Dispatched so it runs after opening; it rechecks closing because the dialog may already
        // have been closed.
        Dispatcher.Dispatch(() =>
        {
            if (closing) return;
            opened = true;
            if (!manualWeight) SetDeviceWeight(deviceWeight?.Invoke());
            if (!closing) input.Focus();
        });
    }
    protected override void OnClosed()
    {
        base.OnClosed();
        // A close that did not come through Finish completes Answer with null.
        if (!closing) { closing = true; answer.TrySetResult(null); }
    }
}
