/*
 * Builds a modal that previews a suspended sale either as its receipt or as its kitchen tickets,
 * and sends the selected one to the matching print callback. A local SelectMode function swaps the
 * preview text, the print button caption and whether that button is enabled. It runs once at the
 * end of construction, so the dialog opens on the receipt view. The print handler and the mode
 * switch share the busy and kitchen flags, so mode changes and Close are ignored while a print is
 * being awaited.
 */
using OblaRo.Core;

namespace OblaRo.App;

// Suspended sales have their own printable ticket and, when configured,
// an independently printable kitchen ticket backed by current routing data.
internal sealed class HoldTicketPage : PosModalView
{
    public HoldTicketPage(SuspendedSaleTicket ticket, Func<Task<string>> printReceipt, Func<Task<string>> printKitchen)
    {
        var grid = new Grid { Padding = 24, RowSpacing = 12 };
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.RowDefinitions.Add(new(GridLength.Star));
        grid.RowDefinitions.Add(new(GridLength.Auto));
        grid.Add(PosTheme.Text("Suspended sale · " + ticket.Hold.Name, 26, "#FFFFFF", true));
        PosDocumentPreview report = new(ReceiptPaper.DisplayText(ticket.Format()));
        var mode = new Grid { HeightRequest = 52, ColumnSpacing = 10 };
        mode.ColumnDefinitions.Add(new(GridLength.Star));
        mode.ColumnDefinitions.Add(new(GridLength.Star));
        // SelectMode captures this variable before the button is created further down, so
        // SelectMode must not run until then; that is why its first call comes last.
        PosButton print = null!;
        Label feedback = PosTheme.Text("", 15, "#AEC9DE");
        bool busy = false;
        bool kitchen = false;
        void SelectMode(bool value)
        {
            if (busy) return;
            kitchen = value;
            report.Text = ReceiptPaper.DisplayText(kitchen
                ? KitchenTicket.FormatAllPreviews(ticket.Sale)
                : ticket.Format());
            print.Caption = kitchen ? "Print kitchen ticket" : "Print receipt";
            // Kitchen printing needs both a callback and at least one item that routing sends to
            // the kitchen for this sale.
            print.IsEnabled = kitchen ? printKitchen is not null && KitchenRoutes.HasItems(ticket.Sale)
                : printReceipt is not null;
            feedback.Text = "";
        }
        mode.Add(new PosButton("Sale ticket", "blue", "receipt", 17, () => SelectMode(false)), 0, 0);
        mode.Add(new PosButton("Kitchen", "purple", null, 17, () => SelectMode(true)), 1, 0);
        grid.Add(mode, 0, 1);
        grid.Add(report, 0, 2);
        var actions = new VerticalStackLayout { Spacing = 8 };
        actions.Add(feedback);
        print = new PosButton("Print receipt", "green", "receipt", 18,
            async () =>
            {
                if (busy) return;
                var printer = kitchen ? printKitchen : printReceipt;
                if (printer is null) return;
                busy = true;
                print.IsEnabled = false;
                try
                {
                    feedback.Text = "Sending to printer…";
                    // The placeholder shows at once and is then replaced by whatever message the
                    // print callback returns.
                    feedback.Text = await printer();
                }
                catch (OperationCanceledException)
                {
                    // A cancellation is reported as a timeout, and the text warns against
                    // reprinting, because the ticket may already have printed.
                    feedback.Text = "Print confirmation timed out. Check the printer before sending another copy.";
                }
                catch (Exception exception)
                {
                    // Only these exception types have their messages passed through
                    // UserFacingMessages; any other failure gets fixed generic text.
                    feedback.Text = exception is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                        ? UserFacingMessages.Text(exception.Message)
                        : "Print confirmation is unavailable. Check the printer before trying again.";
                }
                finally
                {
                    // Reset in finally so a failed or cancelled print leaves the dialog usable and
                    // closable again.
                    busy = false;
                    print.IsEnabled = true;
                }
            }) { HeightRequest = 55 };
        actions.Add(print);
        actions.Add(new PosButton("Close", "slate", null, 18, () => { if (!busy) _ = DismissAsync(); }) { HeightRequest = 55 });
        grid.Add(actions, 0, 3);
        SetCard(grid, 790, 760);
        SelectMode(false);
    }
}
