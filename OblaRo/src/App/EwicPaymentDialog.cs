/*
 * Runs the eWIC payment step of checkout. Submit passes a cancellation token and the dialog itself
 * to the supplied process callback, which can call back into Attach, Detach, Report, ReviewBasket
 * and NotifyCardRemoval while it works. While busy is set and a terminal is attached, a 100 ms
 * timer mirrors that terminal's progress message and cancel state on the layout. Answer becomes
 * true only when process returns true and Finish runs; every other ending gives false. A paid
 * dialog may stay open for checkout instead of dismissing, and closing during a request cancels
 * the token and leaves the answer to Submit's finally.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

internal sealed class EwicPaymentDialog : TenderPaymentDialog
{
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Func<CancellationToken, EwicPaymentDialog, Task<bool>> process;
    /// <summary>
    /// Called again at each use rather than cached; when it returns true the dialog offers Review
    /// instead of End and skips the basket preview.
    /// </summary>
    readonly Func<bool> unresolved;
    readonly Func<Task> cancelReview;
    readonly PaymentDialogLayout body;
    readonly SaleSnapshot sale;
    readonly IDispatcherTimer timer;
    CancellationTokenSource? cancellation;
    JalreraTerminalClient? terminal;
    bool busy;
    bool closed;
    public Task<bool> Answer => answer.Task;
    internal override bool UsesTenderPanel { get; }

    public EwicPaymentDialog(SaleSnapshot sale, EwicBasket basket, Func<bool> unresolved,
        Func<CancellationToken, EwicPaymentDialog, Task<bool>> process,
        Func<Task> cancelReview, bool embeddedPanel = false)
    {
        UsesTenderPanel = embeddedPanel;
        this.process = process;
        this.unresolved = unresolved;
        this.cancelReview = cancelReview;
        this.sale = sale;
        body = new(TenderKind.Ewic, "eWIC Payment", Pos01Calculator.UnpaidTotals(sale.Lines).Total,
            basket.Total, sale.Header.Tenders?.Active, unresolved()
                ? "Review the saved eWIC operation before continuing. It will not be sent twice."
                : "Press End to authorize this card. Review the eligible items before submitting the eWIC payment.",
            _ => { }, () => _ = Submit(), () => _ = Cancel(), unresolved() ? "Review" : "End", null,
            "eWIC Due", embeddedPanel);
        body.SetAmountEditing(false);
        body.Amount.Text = $"${basket.Total:0.00}";
        if (!unresolved()) ShowBasketPreview(basket);
        if (embeddedPanel) SetTenderPanel(body, body.ApplyScale);
        else SetCard(body, 900);
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += Tick;
    }

    /// <summary>
    /// Stops terminal polling and locks both actions, so a dialog retained after payment only shows
    /// checkout messages.
    /// </summary>
    internal override void ReportCheckoutProgress(string phase)
    {
        Detach();
        body.Enter.IsEnabled = false;
        body.SetActionBusy(true);
        Report(phase);
    }

    public void Report(string message) => body.SetInformation(message);
    void ShowBasketPreview(EwicBasket basket)
    {
        body.SetDue("eWIC Due", basket.Total);
        body.ShowBenefitPreview(sale, EwicPayments.PreviewLines(sale, basket), basket.Total);
    }

    public void Attach(JalreraTerminalClient client)
    {
        terminal = client;
        timer.Start();
    }

    public void Detach()
    {
        timer.Stop();
        terminal = null;
        body.Cancel.IsEnabled = false;
    }

    void Tick(object? sender, EventArgs e)
    {
        // Polls only while a request is running and a client is attached, so reports made after
        // Detach are not overwritten.
        if (!busy || terminal is null) return;
        var snapshot = terminal.Progress;
        Report(snapshot.Message);
        body.Cancel.IsEnabled = snapshot.CanCancel;
        body.Cancel.Caption = snapshot.CancelRequested ? "Cancelling…" : "Cancel";
    }

    public async Task<bool> ReviewBasket(EwicBasket basket, EwicPaymentOperation operation)
    {
        Detach();
        body.Waiting.IsVisible = false;
        EwicBasketReviewDialog review = new(basket, operation, UsesTenderPanel);
        await ShowChildDialogAsync(review);
        bool accepted = await review.Answer;
        body.Waiting.IsVisible = true;
        body.Amount.Text = $"${basket.Total:0.00}";
        if (accepted) ShowBasketPreview(basket);
        return accepted;
    }

    public async Task NotifyCardRemoval(JalreraTerminalSettings settings)
    {
        // Polling stops first so the timer cannot replace the removal prompt; the separate sensor
        // client waits at most 2 seconds per call.
        Detach();
        using JalreraTerminalClient sensor = new(settings with { TimeoutMilliseconds = 2000 });
        // Returns at once unless the sensor reports true, including when it gives no answer.
        if (await sensor.CardInsertedAsync() != true) return;
        Report("Please remove your card");
        await sensor.ShowRemoveCardAsync();
        // Rechecks every 700 ms until the card is out or the dialog has closed.
        while (!closed && await sensor.CardInsertedAsync() == true)
            await Task.Delay(TimeSpan.FromMilliseconds(700));
    }

    async Task Submit()
    {
        if (busy || closed) return;
        body.SetActionBusy(true);
        busy = true;
        body.Enter.IsEnabled = false;
        body.Cancel.IsEnabled = true;
        body.Waiting.IsVisible = true;
        cancellation = new();
        try
        {
            // A false result leaves the dialog open with whatever message process last reported.
            if (await process(cancellation.Token, this))
            {
                // Cleared before Finish, which ignores calls while busy.
                busy = false;
                await Finish(true);
            }
        }
        catch (OperationCanceledException)
        {
            Report("Preparation cancelled. Any saved terminal request must be reviewed before trying again.");
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or ArgumentException
            or OblaRo.Core.SaleConflictException)
        {
            Report(UserFacingMessages.Text(error.Message));
        }
        catch (Exception)
        {
            Report("The eWIC result could not be confirmed. Review the saved operation before collecting again.");
        }
        finally
        {
            Detach();
            busy = false;
            body.Waiting.IsVisible = false;
            body.SetActionBusy(CheckoutPending);
            // Enter stays usable only when no checkout is pending and a saved operation still
            // needs review, and it then becomes a Review action.
            body.Enter.IsEnabled = !CheckoutPending && unresolved();
            if (!CheckoutPending) body.Enter.Caption = "Review";
            body.Cancel.IsEnabled = !CheckoutPending;
            body.Cancel.Caption = "Close";
            cancellation.Dispose();
            cancellation = null;
            // OnClosed skipped the answer because busy was set, so it is settled here.
            if (closed) answer.TrySetResult(false);
        }
    }

    async Task Cancel()
    {
        if (busy)
        {
            // During a request the dialog stays open and awaits cancelReview instead of closing.
            Report("The cancellation notice was sent. The saved eWIC operation must be reviewed before it is collected again.");
            await cancelReview();
            body.Cancel.IsEnabled = false;
        }
        else await Finish(false);
    }
    async Task Finish(bool paid)
    {
        if (busy || closed) return;
        closed = true;
        // When RetainForCheckout accepts, Answer completes true but the dialog is not dismissed.
        if (paid && RetainForCheckout("Updating payment totals…"))
        {
            answer.TrySetResult(true);
            return;
        }
        answer.TrySetResult(paid);
        await DismissAsync();
    }

    protected override void OnClosed()
    {
        body.SetActionBusy(false);
        closed = true;
        timer.Stop();
        timer.Tick -= Tick;
        cancellation?.Cancel();
        // With a request running, Submit's finally completes the answer once process returns.
        if (!busy) answer.TrySetResult(false);
    }
}
