/*
 * Shows an eWIC basket for the cashier to submit or cancel, either as an embedded tender panel or
 * as a standalone modal card. Both layouts list one line per allocation and enable submit only for
 * 1 to 50 items with a positive total. The choice reaches callers through Answer: Finish dismisses
 * the view and then records the button pressed, while OnClosed resolves false for any other close;
 * the closed flag lets only the first outcome count.
 */
namespace OblaRo.App;

using OblaRo.Core;
using Microsoft.Maui.Controls;

/// <summary>Full-context eWIC basket review/action overlay; it never displays a card number.</summary>
internal sealed class EwicBasketReviewDialog : PosModalView
{
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting Answer from running inline inside Finish
    /// or OnClosed when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closed;

    internal override bool UsesTenderPanel { get; }

    public Task<bool> Answer => answer.Task;

    public EwicBasketReviewDialog(EwicBasket basket, EwicPaymentOperation operation, bool embeddedPanel = false)
    {
        UsesTenderPanel = embeddedPanel;
        // The panel branch returns early, so SetCard is never reached for an embedded panel.
        if (embeddedPanel)
        {
            var panel = new TenderReviewPanelLayout(TenderKind.Ewic, "eWIC · Review eligible items",
                operation.Program.Description + " · BIN " + operation.Bin + " · **** " + operation.LastFour,
                "Submit eWIC payment", () => _ = Finish(true), () => _ = Finish(false));
            // A row ends like "2.00 × $3.50 = $7.00"; Amount is printed as stored, not recomputed
            // from quantity and price.
            foreach (EwicAllocation allocation in basket.Items)
                panel.AddRow(allocation.Description + "\n" + allocation.Item.Upc + " · " + allocation.Item.Category + "/" +
                             allocation.Item.Subcategory + " · " + allocation.Quantity.ToString("0.00") + " × $" +
                             allocation.Price.ToString("0.00") + " = $" + allocation.Amount.ToString("0.00"), 15, null, false);
            panel.Summary.Text = "Requested eWIC total: $" + basket.Total.ToString("0.00");
            panel.Summary.IsVisible = true;
            panel.Details.Text = "PINPAD will confirm the items and amounts approved. Other items remain due.";
            panel.Details.IsVisible = true;
            // For example, 51 items or a total of 0.00 leaves submit disabled, while Cancel always
            // stays usable.
            panel.Primary.IsEnabled = basket.Items.Count is > 0 and <= 50 && basket.Total > 0;
            panel.Cancel.Caption = "Cancel · Return to sale";
            SetTenderPanel(panel, panel.ApplyScale);
            return;
        }

        var content = new VerticalStackLayout { Padding = 24, Spacing = 14 };
        content.Add(PosTheme.Text("eWIC · Review eligible items", 27, "#FFFFFF", true));
        content.Add(PosTheme.Text(operation.Program.Description + " · BIN " + operation.Bin + " · **** " + operation.LastFour, 18, "#C4D7E8"));
        var rows = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(0, 0, 24, 0) };
        foreach (EwicAllocation allocation in basket.Items)
            rows.Add(PosTheme.Text(allocation.Description + "\n" + allocation.Item.Upc + " · " + allocation.Item.Category + "/" +
                                   allocation.Item.Subcategory + " · " + allocation.Quantity.ToString("0.00") + " × $" +
                                   allocation.Price.ToString("0.00") + " = $" + allocation.Amount.ToString("0.00"), 18, "#C4D7E8"));
        // The fixed 310 height makes long baskets scroll instead of stretching the card.
        content.Add(new ScrollView { Content = rows, HeightRequest = 310 });
        content.Add(PosTheme.Text("Requested eWIC total: $" + basket.Total.ToString("0.00"), 27, "#A8D7F5", true));
        content.Add(PosTheme.Text("PINPAD will confirm the items and amounts approved. Other items remain due.", 18, "#C4D7E8"));
        content.Add(new PosButton("Submit eWIC payment", "green", fontSize: 19,
            clicked: () => _ = Finish(true))
        { HeightRequest = 58, IsEnabled = basket.Items.Count is > 0 and <= 50 && basket.Total > 0 });
        content.Add(new PosButton("Cancel · Return to sale", "red", fontSize: 19, clicked: () => _ = Finish(false)) { HeightRequest = 55 });
        SetCard(content, 860);
    }

    private async Task Finish(bool accepted)
    {
        // Setting closed before awaiting DismissAsync makes a second tap during dismissal return
        // at once.
        if (closed)
            return;
        closed = true;
        await DismissAsync();
        // The result is set only after dismissal, so callers resume with the dialog already gone;
        // if OnClosed runs meanwhile, it sees closed and leaves the result to this call.
        answer.TrySetResult(accepted);
    }

    protected override void OnClosed()
    {
        // A close not started by Finish counts as a cancel.
        if (!closed)
            answer.TrySetResult(false);
        closed = true;
    }
}
