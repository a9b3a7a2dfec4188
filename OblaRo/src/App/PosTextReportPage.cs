/*
 * Shows a report in a modal card with a header, a document preview of the report, a feedback label
 * and a stack of buttons. The header shows the title, then each report line starting with
 * "PROCESSING FEES" or "NET BANK DEPOSIT". An optional print button runs the print callback and
 * reports the outcome in the feedback label. When an automatic callback is supplied, printing
 * starts once the page loads. The shared busy flag makes the manual button ignore taps while
 * either kind of print runs.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class PosTextReportPage : PosModalView
{
    public PosTextReportPage(string title, string report,
        Func<Task<string>>? print = null, string printCaption = "Print receipt",
        bool closeAfterPrint = false, Func<Task<string>>? automaticPrint = null,
        Func<Task<(bool Closed, string Message)>>? automaticClosePrint = null,
        string closeCaption = "Close")
    {
        var closingButtonGrid = new Grid { Padding = 24, RowSpacing = 14, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        var closingHeader = new VerticalStackLayout { Spacing = 6 };
        closingHeader.Add(PosTheme.Text(title, 27, "#FFFFFF", true));
        // Lines are trimmed before the ordinal prefix test, so indented totals still match;
        // deposit lines are shown green and fee lines orange.
        var closingSharePlane = report.Split('\n').Select(x => x.Trim()).Where(x =>
            x.StartsWith("PROCESSING FEES", StringComparison.Ordinal) ||
            x.StartsWith("NET BANK DEPOSIT", StringComparison.Ordinal));
        foreach (string line in closingSharePlane)
            closingHeader.Add(PosTheme.Text(line, 20,
                line.StartsWith("NET BANK DEPOSIT", StringComparison.Ordinal) ? "#55E4A0" : "#FFBA79", true));
        closingButtonGrid.Add(closingHeader);
        // Closing reports use the same document preview as customer receipts.
        closingButtonGrid.Add(new PosDocumentPreview(ReceiptPaper.DisplayText(report), 18), 0, 1);
        var closingButtons = new VerticalStackLayout { Spacing = 8 };
        var feedback = PosTheme.Text("", 15, "#A8C8DE", false);
        closingButtons.Add(feedback);
        // Read by the manual handler and set by both the manual handler and the Loaded handler.
        bool busy = false;
        PosButton? printButton = null;
        if (print != null)
        {
            // Declared as null! first so the click lambda can capture it and disable its own
            // button; it is assigned before any click can run.
            PosButton button = null!;
            button = new PosButton(printCaption, "green", "receipt", 19, async () =>
            {
                if (busy) return;
                busy = true;
                button.IsEnabled = false;
                try
                {
                    feedback.Text = "Sending to the printer…";
                    // The string the callback returns replaces the progress text; with
                    // closeAfterPrint the page is dismissed only after print returns without
                    // throwing.
                    feedback.Text = await print();
                    if (closeAfterPrint) await DismissAsync();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is treated as a timeout, because the job may already have
                    // reached the printer.
                    feedback.Text = "Print confirmation timed out. The job may still print; check the printer before sending another copy.";
                }
                catch (Exception failure) when (failure is IOException or ArgumentException or InvalidOperationException)
                {
                    // Only IO, argument and invalid-operation failures show their own message; any
                    // other exception gets the generic text below.
                    feedback.Text = UserFacingMessages.Text(failure.Message);
                }
                catch (Exception)
                {
                    feedback.Text = "Print was not confirmed. Check the printer before sending another copy.";
                }
                finally
                {
                    // Runs on every path, so the button becomes usable again after a failure.
                    busy = false;
                    button.IsEnabled = true;
                }
            }, true)
            {
                HeightRequest = 55
            };
            closingButtons.Add(button);
            printButton = button;
        }
        // A receipt-printer fault must not strand the cashier on this page;
        // closing is always available.
        closingButtons.Add(new PosButton(closeCaption, "blue", null, 19,
            () => DismissAsync(), false) { HeightRequest = 55 });
        closingButtonGrid.Add(closingButtons, 0, 2);

        SetCard(closingButtonGrid, 760, 730, true);
        if (automaticPrint != null || automaticClosePrint != null)
        {
            // Guards against Loaded firing more than once, so the automatic print runs at most
            // once per page.
            bool started = false;
            Loaded += async (_, _) =>
            {
                if (started) return;
                started = true;
                busy = true;
                if (printButton != null) printButton.IsEnabled = false;
                feedback.Text = "Sending the saved report to the station printer…";
                try
                {
                    // automaticClosePrint wins when both callbacks are given, and its Closed flag
                    // decides whether the page dismisses itself; otherwise automaticPrint runs,
                    // which the enclosing check guarantees is non-null.
                    if (automaticClosePrint != null)
                    {
                        var result = await automaticClosePrint();
                        feedback.Text = result.Message;
                        if (result.Closed) await DismissAsync();
                    }
                    else feedback.Text = await automaticPrint!();
                }
                catch (Exception)
                {
                    // Every failure here, cancellation included, gets this single message.
                    feedback.Text = "Report saved. Check the printer and use Print report for a copy.";
                }
                finally
                {
                    busy = false;
                    if (printButton != null) printButton.IsEnabled = true;
                }
            };
        }
    }
}
