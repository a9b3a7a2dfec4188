using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a register's report text in an embedded card, with X-OUT, Z-OUT, drawer, cash tally
    /// and exit actions; cancellation is swallowed and other failures become a notice.
    /// </summary>
    private async void ShowRegisterReport(CommercialRegister selected)
    {
        try
        {
            var view = await _cart.ReadRegisterViewAsync(
                selected.Number.RegisterId, _lifetime.Token);
            // The read is awaited, so the window may have started closing meanwhile; building the
            // card then would attach handlers to a closing window.
            if (_closing) return;
            bool closed = false;
            bool busy = false;
            TextBlock? counts = null;
            // Starts as a no-op so actions fired before the card is shown have something to call;
            // later reassigned by the card, the Z-OUT dialog and the cash tally.
            Action close = () => { };
            TextBlock? status = null;
            Button? zout = null;
            Button? cash = null;
            Button[]? buttons = null;
            TextBox? paper = null;
            var body = Ui.Grid("Auto,*,Auto,60", "*", 0, 12);
            body.Margin = new Thickness(18);
            // Keeps the card between 430 and 800 pixels; for example a 700-pixel window gives 665,
            // a 1000-pixel window is capped at 800.
            body.Height = Math.Max(430, Math.Min(800, ActualHeight - 35));
            var actions = Ui.Grid("60", "*,176,168,92", 8);
            Ui.Put(actions, Ui.Text(
                    "Register " + selected.Number.Closeout.ToString(
                        "00000000", System.Globalization.CultureInfo.InvariantCulture),
                    25, true, "Ink"), 0, 0);
            Button xout = Ui.Button(
                selected.State == CommercialRegisterState.Closed
                    ? "Print Z-OUT" : "X-OUT Report", Xout,
                "blue", "receipt");
            Button drawer = Ui.Button("Open Drawer", Drawer, "purple",
                "drawer");
            Button back = Ui.Button("Exit", Back, "red", "power");
            Ui.HorizontalButton(xout, 20); Ui.HorizontalButton(drawer, 20);
            Ui.HorizontalButton(back, 20);
            Ui.Put(actions, xout, 0, 1); Ui.Put(actions, drawer, 0, 2);
            Ui.Put(actions, back, 0, 3);
            Ui.Put(body, actions, 0, 0);
            var shell = new Grid();
            shell.SetResourceReference(Panel.BackgroundProperty, "Panel");
            paper = new TextBox
            {
                Text = view.Text, IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily(
                    "Consolas"),
                FontSize = 16,
                Width = PaperWidth(view.Text),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.White, Foreground = Brushes.Black,
                BorderBrush = Ui.Brush("#8FB6D1"), BorderThickness =
                    new Thickness(1), Padding = new Thickness(22),
                VerticalScrollBarVisibility =
                    ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility =
                    ScrollBarVisibility.Auto
            };
            shell.Children.Add(paper); Ui.Put(body, shell, 1, 0);
            status = Ui.Text("", 15, false, "Accent");
            Ui.Put(body, status, 2, 0);
            var utility = Ui.Grid("60", "*,*", 10);
            zout = Ui.Button("Z-OUT Report", Zout, "red", "receipt", 17);
            // A closed register cannot be Z-OUT again, so the button starts disabled for it.
            zout.IsEnabled = selected.State != CommercialRegisterState.Closed;
            // Opening the inline count marks the report as closed, which blocks X-OUT, Z-OUT and
            // the drawer from this card afterwards.
            cash = Ui.Button("Tally Cash", () => _ = TallyCashAsync(
                selected, (_, closure, handle) => close =
                    ShowInlineDenominationCount(
                        selected.Number.Closeout.ToString("00000000"),
                        handle, closed = true, closure)), "gold", "money", 17);
            Ui.HorizontalButton(
                    zout, 21); Ui.HorizontalButton(cash, 21);
            Ui.Put(utility, zout, 0, 0); Ui.Put(utility, cash, 0, 1);
            Ui.Put(body, utility, 3, 0);
            buttons = [xout, drawer, back, zout, cash];
            void Resize(object? sender, SizeChangedEventArgs __)
            {
                body.Height = Math.Max(430, Math.Min(800, ActualHeight - 35));
                _ = sender;
            }
            // Resize is unsubscribed by the card's close callback below, so the handler lives only
            // as long as the card.
            SizeChanged += Resize;
            close = ShowEmbeddedCard(body, 1020, () => SizeChanged -= Resize, true);
            back.Focus();
            void Xout()
            {
                // Ignored while a Z-OUT is running or after the card was closed by a count or a
                // Z-OUT.
                if (busy || closed) return;
                _ = RunBusyAsync(status, buttons, Xout, async () =>
                {
                    close();
                    // Kitchen orders are captured before printing so the kitchen reprint uses the
                    // same set, at most 80.
                    var ordered = _restaurantReady
                        ? _restaurantKitchen.Orders.Take(80).ToArray()
                        : [];
                    await _cart.PrintXoutAsync(selected.Number.RegisterId,
                        _lifetime.Token);
                    if (_restaurantReady && ordered.Length > 0)
                        await RunSupportAsync(status, null, () =>
                            printRestaurantPendingAsync(
                                printKitchenAsync(ordered)), true);
                }, async () =>
                {
                    Notice("X-OUT printed.", false);
                    await Task.Delay(1200, _lifetime.Token);
                    var refreshed =
                        await _cart.ReadRegisterViewAsync(
                            selected.Number.RegisterId, _lifetime.Token);
                    // The refresh runs after a delay, so it is dropped if the card closed or
                    // another action or modal took over meanwhile.
                    if (_closing || closed || _working || _modal) return;
                    paper.Width = PaperWidth(refreshed.Text);
                    paper.Text = refreshed.Text;
                    status.Inlines.Clear();
                    status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
                    status.Text = "";
                });
            }
            void Zout()
            {
                if (busy || closed) return;
                // The dialog's cancel calls the previous close, so close is replaced only after
                // the dialog captures the card close it wraps.
                close = ShowInlineDialog("Z-OUT Report",
                    "Print and close this register?", () => close(),
                    () =>
                    {
                        // Set before the work starts so repeated taps cannot start a second Z-OUT;
                        // cleared by the completion callback.
                        busy = true;
                        _ = RunBusyAsync(status, buttons,
                            () => _ = ExecuteSupportAsync(
                                status, buttons, () => { busy = false; },
                                () => _cart.PrintZoutAsync(selected.Number.RegisterId,
                                    null, _lifetime.Token),
                                async () =>
                                {
                                    // Marked closed before closing the card so no further actions
                                    // run against a register that was just closed out.
                                    closed = true;
                                    close();
                                    await RefreshRegistersAsync(
                                        null, "Z-OUT printed.");
                                }), null,
                            () => { });
                    }, "PRINT Z-OUT", "KEEP OPEN");
            }
            void Back()
            {
                // Exit is blocked only while busy, so it still works after the register is closed.
                if (busy) return;
                close();
                _ = RefreshRegistersAsync(selected);
            }
            void Drawer() { if (!busy && !closed) _ = OpenCashDrawerAsync(); }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Notice(ex.Message);
        }
    }
}
