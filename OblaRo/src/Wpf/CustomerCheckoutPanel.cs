using System.Windows;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The till's side of a Customer Screen checkout (MainWindow.OpenPayment): the amounts the
/// customer sees, the stage the customer has reached, the chosen tip, and Cancel, which aborts the
/// request on the customer screen.
/// </summary>
internal sealed class CustomerCheckoutPanel : UserControl
{
    private readonly TextBlock _title = Ui.Text("Customer Screen", 30, true),
        _amounts = Ui.Text("", 20), _stage = Ui.Text("", 22, true, "Accent"), _tip = Ui.Text("", 18, false, "Muted");
    private readonly Button _cancel;
    private CustomerScreenCheckoutRequest? _request;
    private Action? _abort;

    internal CustomerCheckoutPanel()
    {
        var layout = Ui.Grid("Auto,Auto,Auto,Auto,*,64", "*", 0, 12);
        layout.Margin = new Thickness(26);
        Ui.Put(layout, _title, 0);
        Ui.Put(layout, _amounts, 1);
        Ui.Put(layout, _stage, 2);
        Ui.Put(layout, _tip, 3);
        _cancel = Ui.Button("Cancel", () => _abort?.Invoke(), "red", null, 18);
        Ui.Put(layout, _cancel, 5);
        Content = Ui.Card(layout, 12);
    }

    /// <summary>Shows a new request; cancel aborts it on the customer screen.</summary>
    internal void Begin(CustomerScreenCheckoutRequest request, decimal cashDue, decimal creditDue, Action cancel)
    {
        _request = request;
        _abort = cancel;
        _cancel.IsEnabled = true;
        _title.Text = request.Tender == TenderKind.Cash ? "Customer Screen · Cash" : "Customer Screen · Card";
        _amounts.Text = $"Cash ${Ui.Money(cashDue)}   ·   Card ${Ui.Money(creditDue)}";
        _stage.Text = "Waiting for the customer to choose a tip…";
        _tip.Text = "";
    }

    /// <summary>Progress for another request is ignored.</summary>
    internal void Update(CustomerScreenCheckoutProgress progress)
    {
        if (_request is null || progress.RequestId != _request.RequestId) return;
        _stage.Text = progress.Stage switch
        {
            CustomerScreenCheckoutStage.TipSelection => "Waiting for the customer to choose a tip…",
            CustomerScreenCheckoutStage.CustomTip => "The customer is entering a tip…",
            CustomerScreenCheckoutStage.Signature => "Waiting for the customer's signature…",
            CustomerScreenCheckoutStage.Accepted => "Accepted by the customer",
            _ => "Cancelled by the customer"
        };
        _tip.Text = progress.Tip > 0 ? "Tip $" + Ui.Money(progress.Tip) : "";
    }

    internal void Completed(CustomerScreenCheckoutResult result)
    {
        _abort = null;
        _cancel.IsEnabled = false;
        _stage.Text = result.Accepted ? "Accepted by the customer" : "Cancelled by the customer";
        _tip.Text = result.Tip > 0 ? "Tip $" + Ui.Money(result.Tip) : "";
    }
}
