using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The payment entry of one tender (MainWindow.PreparePayment / OpenPayment): shows what is due,
/// takes an amount on the keypad (empty pays the due in full) and sends it through the submit
/// delegate the window prepares for the sale shown — the terminal path for card and EBT kinds,
/// the plain path for every other kind. A paid sale is reported through Completed; Cancel asks
/// the terminal to cancel while it works, else closes the panel.
/// </summary>
internal sealed class PaymentPanel : UserControl
{
    private readonly TextBlock _title, _due, _entry, _status;
    private readonly Button _pay, _cancel;
    private readonly PosNumericBuffer _buffer = new(PosNumericMode.Payment);
    private string _caption;
    private decimal _dueAmount, _tip;
    private bool _exactOnly, _working;
    private Func<bool>? _cancelTerminal;
    private CancellationTokenSource? _lifetime;

    public PaymentPanel(TenderKind kind, string caption)
    {
        Kind = kind;
        _caption = caption;
        var layout = Ui.Grid("Auto,Auto,Auto,*,Auto,Auto", "*", 0, 10);
        layout.Margin = new Thickness(22);
        _title = Ui.Text(caption, 27, true);
        _due = Ui.Text("", 22, true, "Accent");
        _entry = Ui.Text("", 34, true);
        _entry.TextAlignment = TextAlignment.Right;
        _status = Ui.Text("", 16, false, "Muted");
        Ui.Put(layout, _title, 0);
        Ui.Put(layout, _due, 1);
        Ui.Put(layout, _entry, 2);
        var keys = Ui.Grid("*,*,*,*", "*,*,*", 6, 6);
        string[] labels = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "⌫"];
        for (int i = 0; i < labels.Length; i++)
        {
            var label = labels[i];
            Ui.Put(keys, Ui.Button(label, () => Key(label), "slate", null, 24), i / 3, i % 3);
        }
        Ui.Put(layout, keys, 3);
        Ui.Put(layout, _status, 4);
        var actions = Ui.Grid("60", "*,*", 10);
        _pay = Ui.Button("Pay", Submit, "green", null, 22);
        _cancel = Ui.Button("Cancel", Cancel, "red", null, 22);
        Ui.Put(actions, _pay, 0, 0);
        Ui.Put(actions, _cancel, 0, 1);
        Ui.Put(layout, actions, 5);
        Content = Ui.Card(layout, 12);
        Focusable = true;
        PreviewKeyDown += KeyPressed;
    }

    internal TenderKind Kind { get; }

    /// <summary>Sends an amount through the plain path: operation id, tender, amount, progress.</summary>
    internal Func<Guid, TenderKind, decimal, Action<string>?, Task<CompletedSale>>? SubmitPaymentAsync { get; set; }

    /// <summary>Sends an amount to the payment terminal: operation id, tender, amount, progress,
    /// a setter for the terminal's cancel function, and the panel's cancellation.</summary>
    internal Func<Guid, TenderKind, decimal, Action<string>, Action<Func<bool>>, CancellationToken, Task<CompletedSale>>?
        SubmitTerminalPaymentAsync { get; set; }

    /// <summary>The payment was accepted; the sale it completed (or advanced).</summary>
    internal event Action<CompletedSale>? Completed;

    /// <summary>The cashier closed the panel without paying.</summary>
    internal event Action? CloseRequested;

    /// <summary>Shows the sale's due for this tender; initialDigits (a scanned amount) starts the entry.</summary>
    internal void Prepare(SaleSnapshot sale, string initialDigits, bool exactOnly, string? caption)
        => Prepare(MainWindow.PaymentEntryDue(sale, Kind), DualPricing.TotalForTender(sale, Kind), sale.Header.Tenders?.Active,
            initialDigits, caption ?? TenderCheckout.Caption(Kind), exactOnly);

    /// <summary>Shows a suggested amount against the sale's total for this tender.</summary>
    internal void Prepare(decimal suggested, decimal total, IReadOnlyList<TenderEntry>? active, string initialDigits,
        string caption, bool exactOnly = false)
    {
        _caption = caption;
        _dueAmount = suggested;
        _tip = 0;
        _exactOnly = exactOnly;
        _cancelTerminal = null;
        _title.Text = caption;
        var paid = active?.Count ?? 0;
        _due.Text = "Due $" + Ui.Money(Math.Abs(suggested)) + (suggested < 0 ? " (refund)" : "")
            + (total != suggested ? " · Total $" + Ui.Money(Math.Abs(total)) : "")
            + (paid > 0 ? $" · {paid} payment(s) applied" : "");
        while (_buffer.Digits.Length > 0) _buffer.KeyPress(127);
        foreach (char digit in initialDigits.Where(char.IsAsciiDigit)) _buffer.KeyPress(digit);
        _buffer.KeyPress(0);
        ShowEntry();
        SetWorking(false, "");
    }

    /// <summary>Notes the benefit-eligible part of the sale a benefit tender may pay.</summary>
    internal void SetBenefitSale(SaleSnapshot sale, bool benefit)
    {
        if (!benefit) return;
        var eligible = sale.Lines.Where(line => line.Wic == Option.Yes).Sum(line => line.Vprice);
        _status.Text = "Benefit-eligible items $" + Ui.Money(Math.Abs(eligible));
    }

    /// <summary>A tip the customer accepted on the Customer Screen is added to the cash entry.</summary>
    internal void ApplyCustomerTip(decimal tip)
    {
        _tip = Math.Max(0, tip);
        _status.Text = "Customer tip $" + Ui.Money(_tip);
        ShowEntry();
    }

    /// <summary>The amount entered, above zero for a refund too: Core takes the refund's sign from the sale's due.</summary>
    private decimal Amount => _exactOnly || _buffer.Digits.Length == 0 ? Math.Abs(_dueAmount) + _tip : _buffer.Value;

    private void ShowEntry() => _entry.Text = "$" + Ui.Money(Math.Abs(Amount));

    private void Key(string label)
    {
        if (_working || _exactOnly) return;
        if (label == "⌫") _buffer.KeyPress(127);
        else foreach (char digit in label) _buffer.KeyPress(digit);
        ShowEntry();
    }

    private void KeyPressed(object sender, KeyEventArgs e)
    {
        if (e.Key is >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9) Key(((int)(e.Key - System.Windows.Input.Key.D0)).ToString());
        else if (e.Key is >= System.Windows.Input.Key.NumPad0 and <= System.Windows.Input.Key.NumPad9) Key(((int)(e.Key - System.Windows.Input.Key.NumPad0)).ToString());
        else if (e.Key == System.Windows.Input.Key.Back) Key("⌫");
        else if (e.Key == System.Windows.Input.Key.Enter) Submit();
        else if (e.Key == System.Windows.Input.Key.Escape) Cancel();
        else return;
        e.Handled = true;
    }

    private async void Submit()
    {
        if (_working) return;
        var amount = Amount;
        if (amount == 0) { _status.Text = "Enter an amount."; return; }
        var operation = Guid.NewGuid();
        _lifetime = new CancellationTokenSource();
        SetWorking(true, "Sending " + _caption + " payment…");
        try
        {
            CompletedSale sale;
            if (SubmitTerminalPaymentAsync is { } terminal)
                sale = await terminal(operation, Kind, amount, Progress, cancel => _cancelTerminal = cancel, _lifetime.Token);
            else if (SubmitPaymentAsync is { } plain)
                sale = await plain(operation, Kind, amount, Progress);
            else throw new InvalidOperationException("This payment method is not prepared.");
            SetWorking(false, "");
            Completed?.Invoke(sale);
        }
        catch (OperationCanceledException)
        {
            SetWorking(false, "Payment cancelled · No payment was applied.");
        }
        catch (Exception error)
        {
            SetWorking(false, OblaRo.App.UserFacingMessages.Text(error.Message));
        }
        finally
        {
            _cancelTerminal = null;
            _lifetime?.Dispose();
            _lifetime = null;
        }
    }

    private void Progress(string message) => Dispatcher.InvokeAsync(() => _status.Text = message);

    private void Cancel()
    {
        if (!_working) { CloseRequested?.Invoke(); return; }
        // The terminal decides whether the request can still be cancelled.
        if (_cancelTerminal?.Invoke() == true || _cancelTerminal is null) _lifetime?.Cancel();
        _status.Text = "Cancelling…";
    }

    private void SetWorking(bool working, string message)
    {
        _working = working;
        _pay.IsEnabled = !working;
        _status.Text = message;
    }
}
