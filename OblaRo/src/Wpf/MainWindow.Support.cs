using OblaRo.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using OblaRo.App;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a register's report text in an embedded card, with X-OUT, Z-OUT (close with a cash
    /// count), drawer, cash tally and exit actions; cancellation is swallowed and other failures
    /// become a notice.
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
            IReadOnlyList<CashCount>? counts = null;
            // Starts as a no-op so actions fired before the card is shown have something to call;
            // later reassigned by the card.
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
            cash = Ui.Button("Tally Cash", StartCashCount, "gold", "money", 17);
            Ui.HorizontalButton(
                    zout, 21); Ui.HorizontalButton(cash, 21);
            Ui.Put(utility, zout, 0, 0); Ui.Put(utility, cash, 0, 1);
            Ui.Put(body, utility, 3, 0);
            buttons = [xout, drawer, back, zout, cash];
            void Resize(object? sender, SizeChangedEventArgs __)
            {
                body.Height = Math.Max(430, Math.Min(800, ActualHeight - 35));
                paper.Width = PaperWidth(paper.Text);
                _ = sender;
            }
            // Resize is unsubscribed by the card's close callback below, so the handler lives only
            // as long as the card. Setting closed stops any pending action from touching the card.
            SizeChanged += Resize;
            close = ShowEmbeddedCard(body, 1020, () => { closed = true; SizeChanged -= Resize; }, true);
            back.Focus();
            void RefreshButtons()
            {
                foreach (var button in buttons) button.IsEnabled = !busy;
                // Z-OUT stays off for a register that is already closed, as well as while busy.
                zout.IsEnabled = !busy && selected.State != CommercialRegisterState.Closed;
            }
            async void Xout()
            {
                // Ignored while another action runs or after the card was closed.
                if (busy || closed) return;
                busy = true;
                var printed = "";
                try
                {
                    await RunBusyAsync(status, buttons, Xout, async () =>
                    {
                        // The print is cancelled when the window lifetime ends or after 25 seconds.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(25));
                        // A manual print is not claimed, so it can be repeated as a copy.
                        printed = await _cart.PrintRegisterAsync(view.Report, view.Close, false, timeout.Token);
                    }, async () =>
                    {
                        status.Text = printed;
                        await Task.Delay(1200, _lifetime.Token);
                        var refreshed =
                            await _cart.ReadRegisterViewAsync(
                                selected.Number.RegisterId, _lifetime.Token);
                        // The refresh runs after a delay, so it is dropped if the card closed
                        // meanwhile.
                        if (_closing || closed) return;
                        view = refreshed;
                        paper.Width = PaperWidth(refreshed.Text);
                        paper.Text = refreshed.Text;
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception error) { if (!closed) status.Text = UserFacingMessages.Text(error.Message); }
                finally
                {
                    busy = false;
                    if (!closed) RefreshButtons();
                }
            }
            async Task CountCash()
            {
                var values = await OpenCashTally(counts);
                // A null result means the tally was dismissed, so the previous counts are kept.
                if (values == null) return;
                counts = values;
                status.Text = "COUNTED CASH  $" + CashTally.Total(values).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            async void StartCashCount()
            {
                if (busy || closed) return;
                busy = true;
                RefreshButtons();
                try
                {
                    await CountCash();
                }
                finally
                {
                    busy = false;
                    if (!closed) RefreshButtons();
                }
            }
            async void Zout()
            {
                // Closing runs under the shared busy flag, so a second tap or any other action is
                // ignored until the close ends, whether it succeeds, fails or is cancelled.
                if (busy || closed) return;
                busy = true;
                RefreshButtons();
                try
                {
                    // With no count yet, the tally opens first. If it is dismissed, counts stays
                    // null and the close stops before anything is confirmed or saved.
                    if (counts == null) await CountCash();
                    if (counts == null) return;
                    // Over/short is counted minus expected: expected 100.00 and counted 95.50
                    // shows -4.50.
                    decimal countedCash = CashTally.Total(counts);
                    if (!await ConfirmInMain("Confirm register close", $"Expected ${view.Report.ExpectedCash:0.00}\n"
                        + $"Counted ${countedCash:0.00}\nOver / short ${(countedCash - view.Report.ExpectedCash):0.00}\n\n"
                        + "The count will be saved and OblaRo will return to employee login.",
                        "Close & log out")) return;
                    using var closeTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // The close allows 45 seconds, longer than printing, because it saves and may
                    // synchronize.
                    closeTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                    // The register revision is sent with the close, so the save is tied to the
                    // register state this card last loaded.
                    var saved = await _cart.CloseRegisterAsync(selected.Number.RegisterId,
                        selected.Revision, countedCash, closeTimeout.Token);
                    view = new(saved.Close.Report, saved.Close, saved.Text);
                    // The local copy is marked Closed whatever state the returned report carries.
                    selected = saved.Close.Report.Register with { State = CommercialRegisterState.Closed };
                    paper.Text = saved.Text;
                    paper.Width = PaperWidth(saved.Text);
                    ConfigureCaption(xout, "Print Z-OUT", "receipt", "blue");
                    ConfigureCaption(zout, "Register closed", "receipt", "red");
                    status.Text = saved.SyncPending
                        ? "Register closed locally · Synchronization pending"
                        : "Register closed · Z-OUT saved";
                    // A printer failure is reported in the status and still lets the cashier
                    // session end and login appear.
                    try
                    {
                        using var printTimeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        printTimeout.CancelAfter(TimeSpan.FromSeconds(25));
                        // The automatic Z-OUT print is claimed once per close operation.
                        status.Text = await _cart.PrintRegisterAsync(saved.Close.Report, saved.Close, true, printTimeout.Token);
                    }
                    catch (Exception)
                    {
                        status.Text = "Z-OUT saved · Printer confirmation unavailable. Use Print Z-OUT.";
                    }
                    status.Text = "Register closed · Preparing login for the next cashier…";
                    // Errors from ending the session are ignored: the count is already saved and
                    // the window must still move on to login.
                    try { await _cart.EndCashierSessionAsync(); } catch { }
                    closed = true;
                    CloseEmbeddedCards(this, EventArgs.Empty);
                    ShowLogin();
                }
                catch (Exception ex)
                {
                    status.Text = UserFacingMessages.Text(ex.Message);
                }
                finally
                {
                    busy = false;
                    if (!closed) RefreshButtons();
                }
            }
            void Back()
            {
                // Exit is blocked only while busy, so it still works after the register is closed.
                if (busy) return;
                close();
            }
            async void Drawer()
            {
                // This returns without a message when no station devices are configured.
                if (busy || closed || _stationDevices == null) return;
                busy = true;
                RefreshButtons();
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    status.Text = await _stationDevices.OpenDrawerAsync(timeout.Token);
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                    if (!closed) RefreshButtons();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Notice(ex.Message);
        }
    }

    /// <summary>
    /// Paper width is about 9.65 per character of the longest line plus 68, held to 420–520 and
    /// never beyond the window width less 120 (at least 360). Empty text counts as 38 characters.
    /// </summary>
    private double PaperWidth(string text) =>
        Math.Min(Math.Clamp(text.Replace("\r", "").Split('\n', StringSplitOptions.None)
            .Select(x => x.Length).DefaultIfEmpty(38).Max() * 9.65 + 68, 420, 520),
            Math.Max(360, ActualWidth - 120));

    /// <summary>
    /// Runs work with the buttons disabled and a working status. A failure is shown in the status
    /// with a Retry link that runs retry; completed runs only after the work succeeded. Each
    /// button gets back the enabled state it had before.
    /// </summary>
    private async Task RunBusyAsync(TextBlock status, Button[] buttons, Action? retry, Func<Task>? work,
        Func<Task>? completed)
    {
        var enabled = buttons.Select(button => button.IsEnabled).ToArray();
        void restore()
        {
            for (var i = 0; i < buttons.Length; i++) buttons[i].IsEnabled = enabled[i];
        }
        foreach (var button in buttons) button.IsEnabled = false;
        status.Inlines.Clear();
        status.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        status.Text = "Working…";
        try
        {
            if (work is not null) await work();
        }
        catch (OperationCanceledException)
        {
            restore();
            status.Text = "";
            return;
        }
        catch (Exception error)
        {
            restore();
            status.SetResourceReference(TextBlock.ForegroundProperty, "Button.red.Edge");
            status.Text = UserFacingMessages.Text(error.Message);
            if (retry is not null)
            {
                var link = new Hyperlink(new Run("Retry"));
                link.Click += (_, _) => retry();
                status.Inlines.Add(new Run("  "));
                status.Inlines.Add(link);
            }
            return;
        }
        restore();
        status.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        status.Text = "";
        if (completed is not null) await completed();
    }
}
