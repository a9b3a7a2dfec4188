/*
 * Modal that shows the cash change or refund amount in large type with the invoice text, and a
 * status line the caller updates through SetStage while the receipt is saved; FinishAsync
 * dismisses it.
 */
namespace OblaRo.App;

internal sealed class ReceiptProgressDialog : PosModalView
{
    private readonly Label stage;

    public ReceiptProgressDialog(decimal amount, bool refund, string invoice)
    {
        VerticalStackLayout content = new()
        {
            Padding = 28, Spacing = 18
        };
        content.Add(PosTheme.Text(invoice, 17, AppAppearance.Current.Muted, false));
        Label status = PosTheme.Text(refund ? "CASH REFUNDED" : "CASH CHANGE", 25, "#F2F6FF", true);
        status.HorizontalTextAlignment = TextAlignment.Center;
        content.Add(status);
        // Invariant culture fixes the dot separator, so 7.5 shows as $7.50 on any device; the
        // orange is darker on the light theme.
        Label value = PosTheme.Text("$" + amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 78, AppAppearance.IsLight ? "#D94B00" : "#FF6A00", true);
        value.HorizontalTextAlignment = TextAlignment.Center;
        AppAppearance.Preserve(value);
        content.Add(value);
        stage = PosTheme.Text("Saving receipt totals…", 20, AppAppearance.Current.Muted, false);
        stage.HorizontalTextAlignment = TextAlignment.Center;
        content.Add(stage);
        content.Add(PosTheme.Text("Payment saved locally", 15, AppAppearance.Current.Muted, false));
        SetCard(content, 620, null);
    }

    public void SetStage(string value) => stage.Text = value;
    public Task FinishAsync() => DismissAsync();
}
