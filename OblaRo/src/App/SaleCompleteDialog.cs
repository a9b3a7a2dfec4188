/*
 * Shows the summary after a sale or refund and lets the operator open the cash drawer, print a
 * receipt or start the next sale. The constructor builds the whole layout once. The drawer and
 * print buttons both go through Run, and Next Sale goes through Next. The busy, startingNext and
 * closing flags are shared by Run, Next and OnClosed so that a device command, the next-sale step
 * and closing do not overlap. Answer becomes true only after nextSale finishes, and false when the
 * dialog closes without that. Every UI change goes through Present, which reports a failure
 * instead of throwing it.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class SaleCompleteDialog : PosModalView
{
    private readonly Label feedback;
    private readonly Grid actions;
    private readonly Label drawerStatus;
    private readonly Func<CashDrawerClient?>? startDrawerMonitor;
    private readonly PosButton drawerButton;
    private readonly PosButton printButton;
    private CashDrawerClient? drawerMonitor;
    private IDispatcherTimer? statusTimer;
    /// <summary>
    /// busy marks a running drawer or print command, startingNext marks a running Next, and closing
    /// means the dialog is being dismissed; once closing is set, no handler starts new work.
    /// </summary>
    private bool busy, startingNext, closing;
    private readonly Guid saleId;
    private readonly string invoice;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
    /// TrySetResult in Next's finally block or in OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task<bool> Answer => answer.Task;
    internal override bool UsesTenderPanel { get; }
    public SaleCompleteDialog(CompletedSale sale, string invoice, bool practice, Func<Task> nextSale,
        Func<Task<string>> drawer, Func<Task<string>> print, Func<CashDrawerClient?>? startDrawerMonitor = null,
        bool embeddedPanel = false, Guid saleId = default)
    {
        this.saleId = saleId; this.invoice = invoice; this.startDrawerMonitor = startDrawerMonitor; UsesTenderPanel = embeddedPanel;
        var stack = new VerticalStackLayout { Padding = 28, Spacing = 18 };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        header.Add(PosTheme.Text(practice ? "Practice sale complete" : sale.IsRefund ? "Refund complete" : "Sale complete", 27, "#F2F6FF", true));
        var invoiceLabel = PosTheme.Text(invoice, 17, AppAppearance.Current.Muted);
        invoiceLabel.VerticalOptions = LayoutOptions.Center;
        header.Add(invoiceLabel, 1, 0);
        stack.Add(header);
        var tenders = new VerticalStackLayout { Spacing = 8 };
        foreach (var tender in sale.Payments)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 20 };
            row.Add(PosTheme.Text((sale.IsRefund ? "Refund " : "Tender ") + tender.Name, 20, "#F2F6FF", true));
            row.Add(PosTheme.Text("$" + Money(tender.Amount), 23, "#F2F6FF", true), 1, 0); tenders.Add(row);
        }
        stack.Add(new ScrollView { Content = tenders, MaximumHeightRequest = 210, VerticalScrollBarVisibility = ScrollBarVisibility.Default });
        var total = PosTheme.Text("Total  $" + Money(Math.Abs(sale.Totals.Total)), 19, AppAppearance.Current.Muted);
        total.HorizontalTextAlignment = TextAlignment.Center; stack.Add(total);
        var changeLabel = PosTheme.Text(sale.IsRefund ? "CASH REFUNDED" : "CASH CHANGE", 25, "#F2F6FF", true);
        changeLabel.HorizontalTextAlignment = TextAlignment.Center; stack.Add(changeLabel);
        // For a refund this shows the sum of the cash tenders only. For example, a refund paid as
        // 5.00 cash plus 10.00 card shows $5.00. A sale shows its change instead.
        var cash = sale.IsRefund ? sale.Payments.Where(x => x.Kind == TenderKind.Cash).Sum(x => x.Amount) : sale.Change;
        var change = PosTheme.Text("$" + Money(cash), 78, AppAppearance.IsLight ? "#D94B00" : "#FF6A00", true);
        AppAppearance.Preserve(change);
        change.HorizontalTextAlignment = TextAlignment.Center; stack.Add(change);
        var drawerStatusRow = new HorizontalStackLayout
        {
            Spacing = 10, HorizontalOptions = LayoutOptions.Center, MinimumHeightRequest = 42
        };
        drawerStatusRow.Add(new Image { Source = "pos_drawer" + (AppAppearance.IsLight ? "_dark.png" : ".png"), WidthRequest = 26, HeightRequest = 26 });
        drawerStatus = PosTheme.Text("Drawer status unavailable", 18, AppAppearance.Current.Muted, true);
        drawerStatus.VerticalOptions = LayoutOptions.Center;
        AppAppearance.Preserve(drawerStatus);
        drawerStatusRow.Add(drawerStatus);
        // Practice sales hide the drawer status row, though the monitor and timer are still
        // started in OnOpened.
        drawerStatusRow.IsVisible = !practice;
        stack.Add(drawerStatusRow);
        feedback = PosTheme.Text("", 16, AppAppearance.Current.Muted); feedback.HorizontalTextAlignment = TextAlignment.Center; feedback.IsVisible = false; stack.Add(feedback);
        actions = new Grid { ColumnSpacing = 10 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // When no drawer callback is given, the button has no action, is disabled and is dimmed to
        // 0.42 opacity; the print button below follows the same rule.
        drawerButton = new("Open Cash Drawer", "green", "drawer", 17, drawer == null ? null : () => { _ = Run(drawer); })
            { HeightRequest = 90, IsEnabled = drawer != null, Opacity = drawer == null ? .42 : 1 };
        actions.Add(drawerButton);
        actions.Add(new PosButton("Next Sale", "blue", "enter", 21, () => { _ = Next(nextSale); })
            { HeightRequest = 90 }, 1, 0);
        printButton = new("Print Receipt", "gold", "receipt", 17, print == null ? null : () => { _ = Run(print); })
            { HeightRequest = 90, IsEnabled = print != null, Opacity = print == null ? .42 : 1 };
        actions.Add(printButton, 2, 0);
        stack.Add(actions);
        if (embeddedPanel)
        {
            stack.Padding = 20; stack.Spacing = 12;
            var embedded = new ScrollView { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Default, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
            SetEmbeddedPanel(embedded, true);
            // Narrow widths stack the three buttons in one column; wider widths put them side by
            // side and use a larger change amount.
            SizeChanged += (_, _) =>
            {
                var stacked = Width < 540;
                // A stacked layout has 3 rows and a wide one has 1. The grid starts with no row
                // definitions, so the first resize always rebuilds it, and later resizes rebuild
                // only when crossing the 540 threshold.
                if (actions.RowDefinitions.Count == (stacked ? 3 : 1)) return;
                actions.ColumnDefinitions.Clear(); actions.RowDefinitions.Clear();
                for (var i = 0; i < (stacked ? 1 : 3); i++) actions.ColumnDefinitions.Add(new(GridLength.Star));
                for (var i = 0; i < (stacked ? 3 : 1); i++) actions.RowDefinitions.Add(new(GridLength.Auto));
                for (var i = 0; i < actions.Children.Count; i++)
                {
                    // Each button is moved to its own cell: in the stacked layout child i goes to
                    // row i of column 0, and in the wide layout to column i of row 0.
                    var child = (VisualElement)(View)actions.Children[i];
                    Grid.SetColumn(child, stacked ? 0 : i); Grid.SetRow(child, stacked ? i : 0);
                    child.HeightRequest = stacked ? 58 : 76;
                }
                change.FontSize = stacked ? 58 : 78;
            };
        }
        else SetCard(stack, 940);
    }

    /// <summary>
    /// Runs a drawer or print command with both buttons disabled and shows the string it returns. A
    /// failure is reported and the feedback line is hidden, without showing the error text.
    /// </summary>
    private async Task Run(Func<Task<string>> operation)
    {
        // A second tap while a command, the next-sale step or closing is under way is ignored
        // rather than queued.
        if (busy || startingNext || closing) return;
        var canDraw = false;
        var canPrint = false;
        try
        {
            // The enabled states are captured before disabling, so the finally block restores a
            // button that was never available to disabled rather than enabling it.
            busy = true; canDraw = drawerButton.IsEnabled; canPrint = printButton.IsEnabled;
            Present(() => drawerButton.IsEnabled = false, "DrawerBusy");
            Present(() => printButton.IsEnabled = false, "PrinterBusy");
            Present(() => { feedback.IsVisible = true; feedback.Text = "Sending command… You can continue to the next sale."; }, "DeviceProgress");
            var result = await operation();
            if (!closing) Present(() => feedback.Text = result, "DeviceResult");
        }
        catch (Exception ex)
        {
            PaidSaleDiagnostics.Report("Kiosk.CompletedSaleDeviceCommand", saleId, invoice, "Review", ex);
            if (!closing) Present(() => { feedback.Text = ""; feedback.IsVisible = false; }, "DeviceFeedback");
        }
        finally
        {
            busy = false;
            if (!closing)
            {
                Present(() => drawerButton.IsEnabled = canDraw, "DrawerAvailable");
                Present(() => printButton.IsEnabled = canPrint, "PrinterAvailable");
            }
        }
    }

    /// <summary>
    /// Disables all buttons, awaits nextSale, then dismisses the dialog. The dialog stays open with
    /// a message if nextSale fails.
    /// </summary>
    private async Task Next(Func<Task> nextSale)
    {
        if (startingNext || closing) return;
        var confirmed = false;
        try
        {
            startingNext = true;
            Present(() => actions.IsEnabled = false, "NextProgress");
            await nextSale();
            confirmed = true;
            // If OnClosed ran while nextSale was pending, the dialog is already going away, so
            // dismissal is skipped; the finally block still answers true.
            if (closing) return;
            closing = true;
            try { await DismissAsync(); }
            catch (Exception ex) { PaidSaleDiagnostics.Report("Kiosk.CompletedSaleDismiss", saleId, invoice, "Review", ex); }
        }
        catch (Exception ex)
        {
            PaidSaleDiagnostics.Report("Kiosk.CompletedSaleNext", saleId, invoice, "Review", ex);
            if (!closing) Present(() => { feedback.IsVisible = true; feedback.Text = "Local sale storage could not confirm the next sale. The saved payment is preserved."; }, "NextLocalStorageFeedback");
        }
        finally
        {
            startingNext = false;
            // OnClosed leaves Answer to Next while startingNext is set, so this block is what
            // completes it. It answers true after confirmation, false if closed after a failure,
            // and otherwise re-enables the buttons for a retry.
            if (confirmed) { closing = true; answer.TrySetResult(true); }
            else if (closing) answer.TrySetResult(false);
            else Present(() => actions.IsEnabled = true, "NextAvailable");
        }
    }

    /// <summary>
    /// Uses a fixed two-decimal format with no culture separators; for example, 12.5 becomes
    /// "12.50".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    private void Present(Action update, string component)
    {
        try { update(); }
        catch (Exception ex) { PaidSaleDiagnostics.Report("Kiosk.CompletedSalePresentation." + component, saleId, invoice, "Review", ex); }
    }

    protected override void OnOpened()
    {
        // If the monitor factory throws, the failure is reported and drawerMonitor stays null, so
        // the status reads "Drawer status unavailable".
        try { drawerMonitor = startDrawerMonitor?.Invoke(); }
        catch (Exception ex) { PaidSaleDiagnostics.Report("Kiosk.DrawerMonitor", saleId, invoice, "Pending", ex); }
        Present(() => { statusTimer = Dispatcher.CreateTimer(); statusTimer.Interval = TimeSpan.FromSeconds(1); statusTimer.Tick += RefreshDrawer; statusTimer.Start(); }, "DrawerTimerStart");
        // Refreshes once immediately so the status does not wait for the first one-second tick.
        RefreshDrawer(null, EventArgs.Empty);
    }
    private void RefreshDrawer(object? sender, EventArgs args) => Present(() =>
    {
        var health = drawerMonitor?.State;
        drawerStatus.Text = health?.Text ?? "Drawer status unavailable";
        // Good shows in the success colour and Error in the warning colour; any other tone, or no
        // monitor, shows muted.
        drawerStatus.TextColor = health?.Tone switch
        {
            StationHealthTone.Good => AppAppearance.Success,
            StationHealthTone.Error => AppAppearance.Warning,
            _ => AppAppearance.Muted
        };
    }, "DrawerStatus");
    protected override void OnClosed()
    {
        // closing is set first so that a pending Run or Next stops touching the view.
        closing = true;
        try
        {
            Present(() => statusTimer?.Stop(), "DrawerTimerStop");
            Present(() => { if (statusTimer != null) statusTimer.Tick -= RefreshDrawer; }, "DrawerTimerDetach");
            Present(() => drawerMonitor?.Stop(), "DrawerMonitorStop");
        }
        finally { busy = false; if (!startingNext) answer.TrySetResult(false); }
    }
}
