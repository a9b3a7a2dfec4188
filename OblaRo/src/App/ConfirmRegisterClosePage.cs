/*
 * Shows a modal card for closing a practice register, listing the starting, expected and counted
 * cash and the over/short difference, and reports the cashier's choice through the Answer task.
 * Both buttons call Finish, which dismisses the view and then completes the task. Closing the view
 * any other way completes it with false. The closing flag lets only the first of these paths set
 * the result.
 */
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class ConfirmRegisterClosePage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Answer does not resume inline inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;
    public Task<bool> Answer => answer.Task;

    public ConfirmRegisterClosePage(PracticeRegisterReport report, decimal counted)
    {
        string Money(decimal n) => n.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var content = new VerticalStackLayout { Padding = 28, Spacing = 18 };
        content.Add(PosTheme.Text("Close practice register?", 28, "#FFFFFF"));
        content.Add(PosTheme.Text("Starting cash  $" + Money(report.Register.OpeningCash), 22,
            "#A8C8DE", false));
        content.Add(PosTheme.Text("Expected cash  $" + Money(report.ExpectedCash), 24, "#FFFFFF"));
        content.Add(PosTheme.Text("Counted cash  $" + Money(counted), 24, "#FFFFFF"));
        // Negative means short, positive means over: counted 95.00 against expected 100.00 shows
        // -5.00.
        content.Add(PosTheme.Text("Over / short  $" + Money(counted - report.ExpectedCash), 24,
            "#A8C8DE"));
        content.Add(PosTheme.Text(
            "The summary will be saved. The next register starts separately; receipts stay available.",
            17, "#A8C8DE", false));
        content.Add(new PosButton("Save register close", "green", null, 19, () => Finish(true)) { HeightRequest = 62 });
        content.Add(new PosButton("Keep register open", "red", null, 19, () => Finish(false)) { HeightRequest = 58 });
        SetCard(content, 610);
    }

    private async Task Finish(bool result)
    {
        if (closing) return;
        closing = true;
        // The result is set only after dismissal, so the awaiting caller resumes once this view is
        // gone.
        await DismissAsync();
        answer.TrySetResult(result);
    }

    protected override void OnClosed()
    {
        if (!closing) { closing = true; answer.TrySetResult(false); }
    }
}
