/*
 * Builds a modal that lists saved eWIC operations as one button per entry, each showing its
 * invoice, local time, state label, approved amount, reference and last four digits. Pressing a
 * button opens a single-button child dialog with that operation's full references. State turns a
 * payment state into the label used in both places. Answer is completed by either Close or
 * OnClosed; whichever runs second finds it already set and changes nothing.
 */
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Read-only list of saved eWIC operations; each entry opens a detail view of its references and
/// Answer completes when closed.
/// </summary>
internal sealed class EwicHistoryDialog : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not resume inline inside
    /// Close or OnClosed.
    /// </summary>
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool closed;
    public Task Answer => answer.Task;

    public EwicHistoryDialog(IReadOnlyList<EwicHistoryItem> history)
    {
        VerticalStackLayout panel = new() { Padding = 24, Spacing = 14 };
        panel.Add(PosTheme.Text("eWIC · Reversal review", 27, "#FFFFFF", true));
        panel.Add(PosTheme.Text("Recent eWIC operations saved by this station. Select an operation to review its original references.", 18, "#C4D7E8"));
        panel.Add(PosTheme.Text("Reversal is currently unavailable. No benefits will be returned from this screen.", 18, "#FFA94D", true));
        VerticalStackLayout rows = new() { Spacing = 10, Padding = new Thickness(0, 0, 24, 0) };
        // An empty history shows one placeholder line instead of buttons; the scroll view and
        // Close button are still added.
        if (history.Count == 0)
            rows.Add(PosTheme.Text("No eWIC operations have been saved for this station and store.", 18, "#C4D7E8"));
        foreach (var item in history)
        {
            EwicPaymentOperation operation = item.Operation;
            // Falls back to the authorization response's reference when no final payment response
            // was saved.
            JalreraPaymentResponse? payment = operation.Response?.Payment ?? operation.AuthorizationResponse?.Payment;
            // The amount comes only from the final response, while the reference can fall back to
            // the authorization. For example, an Authorized operation with only an authorization
            // response shows $0.00 next to its authorization reference.
            var button = new PosButton($"{item.Invoice} · {operation.CreatedAt.ToLocalTime():g}\n" +
                $"{State(operation.State)} · ${(operation.Response?.Payment.ApprovedAmount ?? 0m):0.00} · Ref {payment?.Reference ?? "—"} · **** {operation.LastFour}",
                "slate", null, 17, () => Detail(item)) { MinimumHeightRequest = 100 };
            button.AlignCaptionLeft();
            rows.Add(button);
        }
        panel.Add(new ScrollView { Content = rows, HeightRequest = 390 });
        panel.Add(new PosButton("Close", "red", null, 19, () => _ = Close()) { HeightRequest = 55 });
        SetCard(panel, 910);
    }

    async Task Detail(EwicHistoryItem history)
    {
        EwicPaymentOperation operation = history.Operation;
        // Unlike the list row, this takes payment only from the final response, so the payment
        // reference and auth code print empty when there is none. The authorization reference is
        // printed on its own line.
        JalreraPaymentResponse? payment = operation.Response?.Payment;
        string detail = $"Invoice {operation.Invoice}\n{operation.Program.Description} · BIN {operation.Bin} · **** {operation.LastFour}\n" +
            $"{State(operation.State)} · {(operation.UseSale ? "eWIC Sale" : "eWIC Post-authorization")}\n" +
            $"Requested ${operation.Basket.Total:0.00} · Approved ${payment?.ApprovedAmount ?? 0m:0.00}\n" +
            $"Authorization reference: {operation.AuthorizationResponse?.Payment.Reference}\n" +
            $"Payment reference: {payment?.Reference} · Auth code: {payment?.Authorization}\n" +
            $"Terminal serial: {operation.Terminal.SerialNumber}\nPOS reference: {operation.PaymentEcrReference}";
        var done = new PosChoiceDialog("eWIC operation", detail, ["Close"], "Close", false, false);
        await ShowChildDialogAsync(done);
        // Waiting on the child's answer keeps Detail running until the detail dialog is closed.
        await done.Answer;
    }

    /// <summary>
    /// Any state not listed, including ones added later, is shown as needing reconciliation.
    /// </summary>
    static string State(EwicPaymentState value) => value switch
    {
        EwicPaymentState.Applied => "Payment saved",
        EwicPaymentState.Approved => "Approved · Needs local completion",
        EwicPaymentState.Authorized => "Authorized · Awaiting item review",
        EwicPaymentState.ReviewCancelled => "Item review cancelled",
        EwicPaymentState.Cancelled => "Cancelled",
        EwicPaymentState.Declined => "Declined",
        _ => "Needs reconciliation"
    };

    /// <summary>
    /// The closed flag makes repeated presses dismiss only once; OnClosed also completes Answer if
    /// dismissal happens elsewhere.
    /// </summary>
    async Task Close()
    {
        if (closed) return;
        closed = true;
        await DismissAsync();
        // If OnClosed has already completed Answer, this call has no effect.
        answer.TrySetResult(true);
    }

    protected override void OnClosed()
    {
        // Setting the flag here makes a later Close press return without dismissing again.
        closed = true;
        answer.TrySetResult(true);
    }
}
