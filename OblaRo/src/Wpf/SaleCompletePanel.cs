using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Wpf;

/// <summary>
/// The paid-sale screen (MainWindow.Complete / BuildComplete): the total, the payments and the
/// change, the receipt and kitchen output state read from the journal every two seconds, and the
/// after-sale actions Print receipt, Open drawer and Next sale, each run through the delegate the
/// window sets.
/// </summary>
internal sealed class SaleCompletePanel : UserControl
{
    private readonly TextBlock _title = Ui.Text("", 30, true), _change = Ui.Text("", 44, true, "Accent"),
        _payments = Ui.Text("", 18), _outputs = Ui.Text("", 15, false, "Muted"), _status = Ui.Text("", 16, false, "Muted");
    private readonly Button _print, _drawer, _next;
    /// <summary>
    /// Reads the journal every two seconds, but only while the panel is visible; the
    /// IsVisibleChanged handler below starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };
    private Guid _saleId;
    private bool _busy;

    internal Func<Guid, Task<SaleOutputStatus>>? ReadOutputStatusAsync { get; set; }
    internal Func<Task<string>>? OpenDrawerAsync { get; set; }
    internal Func<Task<string>>? PrintReceiptAsync { get; set; }
    internal Func<Task<bool>>? NextSaleAsync { get; set; }

    internal SaleCompletePanel()
    {
        // Row 3 is the star row and takes the spare height, which pushes the outputs, the status
        // and the 64-pixel action row to the bottom.
        var layout = Ui.Grid("Auto,Auto,Auto,*,Auto,Auto,64", "*", 0, 12);
        layout.Margin = new Thickness(26);
        Ui.Put(layout, _title, 0);
        Ui.Put(layout, _change, 1);
        Ui.Put(layout, _payments, 2);
        Ui.Put(layout, _outputs, 4);
        Ui.Put(layout, _status, 5);
        var actions = Ui.Grid("64", "*,*,*", 10);
        _print = Ui.Button("Print receipt", () => Run(PrintReceiptAsync), "blue", "receipt", 18);
        _drawer = Ui.Button("Open drawer", () => Run(OpenDrawerAsync), "slate", "cash", 18);
        _next = Ui.Button("Next sale", Next, "green", null, 22);
        Ui.Put(actions, _print, 0, 0);
        Ui.Put(actions, _drawer, 0, 1);
        Ui.Put(actions, _next, 0, 2);
        Ui.Put(layout, actions, 6);
        Content = Ui.Card(layout, 14);
        // Tick handlers are async void. RefreshOutputsAsync catches its own errors, so none reach
        // the dispatcher.
        _poll.Tick += async (_, _) => await RefreshOutputsAsync();
        IsVisibleChanged += (_, _) => { if (IsVisible) _poll.Start(); else _poll.Stop(); };
    }

    /// <summary>Shows the completed payment of the sale; message, when given, is shown under it.</summary>
    internal void Bind(CompletedSale payment, string message, bool busy, Guid saleId)
    {
        // The id is set before the refresh below, so the first read already targets this sale.
        _saleId = saleId;
        _title.Text = payment.IsRefund ? "Refund complete" : "Sale complete";
        _change.Text = "Change $" + Ui.Money(payment.Change);
        _payments.Text = "Total $" + Ui.Money(payment.Totals.Total) + "\n"
            + string.Join("\n", payment.Payments.Select(x => x.Name + "  $" + Ui.Money(x.Amount)));
        // Cleared so the previous sale's output state never shows against this sale while the
        // first read is pending.
        _outputs.Text = "";
        _status.Text = message;
        SetBusy(busy);
        // Not awaited, so the first status appears without waiting two seconds for a tick.
        _ = RefreshOutputsAsync();
    }

    private async Task RefreshOutputsAsync()
    {
        // Guid.Empty means no sale is bound, as after Next. With no reader delegate set, nothing
        // is read.
        if (ReadOutputStatusAsync is not { } read || _saleId == Guid.Empty) return;
        try
        {
            var status = await read(_saleId);
            _outputs.Text = $"Connection: {status.Connection}\nReceipt: {status.Receipt}\nKitchen: {status.Kitchen}";
        }
        catch (Exception error)
        {
            // A read failure goes to the outputs area, not the status line, so the last action's
            // message stays visible.
            _outputs.Text = OblaRo.App.UserFacingMessages.Text(error.Message);
        }
    }

    /// <summary>
    /// Button handler. The _busy flag and the disabled buttons stop a second click while an action
    /// runs, and every error becomes status text.
    /// </summary>
    private async void Run(Func<Task<string>>? action)
    {
        if (_busy || action is null) return;
        SetBusy(true);
        try { _status.Text = await action(); }
        catch (Exception error) { _status.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
        finally { SetBusy(false); }
        // Refreshed after the action, which may have changed what the journal records.
        await RefreshOutputsAsync();
    }

    private async void Next()
    {
        if (_busy || NextSaleAsync is not { } next) return;
        SetBusy(true);
        try
        {
            // Only a true result leaves the sale: polling stops and the id is cleared. A false
            // result keeps this sale on screen with polling still running.
            if (await next()) { _poll.Stop(); _saleId = Guid.Empty; }
        }
        catch (Exception error) { _status.Text = OblaRo.App.UserFacingMessages.Text(error.Message); }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        // All three buttons share one busy flag, so Print receipt, Open drawer and Next sale never
        // overlap.
        _busy = busy;
        _print.IsEnabled = _drawer.IsEnabled = _next.IsEnabled = !busy;
    }
}
