using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif

namespace OblaRo.App;

/// <summary>
/// Collects a card or EBT Food amount, sends it through the supplied send delegate and completes
/// Answer with true only when the payment was approved and the dialog closes or is retained for
/// checkout.
/// </summary>
internal sealed class JalreraPaymentDialog : TenderPaymentDialog
{
    private readonly Func<decimal, CancellationToken, JalreraPaymentDialog, Task<JalreraPaymentResponse>> send;
    private readonly PosNumericBuffer digits = new(PosNumericMode.Price);
    private readonly decimal due;
    private readonly bool food;
    private readonly bool autoConfirm;
    private readonly bool codePayReview;
    private readonly SaleSnapshot sale;
    private readonly PaymentDialogLayout body;
    private readonly Entry amount;
    private readonly Label information;
    private readonly PosButton cancel, enter;
    private readonly Grid keys;
    private readonly ProgressBar waiting;
    private readonly IDispatcherTimer timer;
    private CancellationTokenSource beforeSend;
    private IJalreraPaymentControl terminal;
    /// <summary>
    /// Continuations run asynchronously so a caller awaiting Answer cannot resume inline inside
    /// Finish or OnClosed while dialog state is still being updated.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private bool working, closing, review, requestingCancel, autoStarted;
#if WINDOWS
    private UIElement keyRoot;
#endif

    internal override Action<int> ReactKeyInput => code =>
    {
        if (closing) return;
        if (code == 27)
        {
            // Escape only cancels while the Cancel button is enabled.
            if (cancel.IsEnabled) _ = Cancel();
            return;
        }

        // In a manual review, Enter resolves the review through Submit; every other key goes to
        // Press, which ignores input while reviewing.
        if (!autoConfirm && review && code == 13)
            Submit();
        else
            Press(code);
    };

    internal override bool UsesTenderPanel { get; }

    public JalreraPaymentDialog(TenderKind kind, SaleSnapshot sale,
        Func<decimal, CancellationToken, JalreraPaymentDialog, Task<JalreraPaymentResponse>> send,
        bool embeddedPanel = false, decimal kioskTip = 0m,
        bool autoConfirm = false,
        decimal? initialAmount = null)
    {
        UsesTenderPanel = embeddedPanel;
        SaleTips.Validate(kioskTip);
        this.send = send;
        this.sale = sale;
        var original = RestaurantSplitPayments.Due(sale, kind);
        var pending = JalreraPayments.Pending(sale);
        // A saved pending payment switches the dialog into review mode, where Submit never sends a
        // new charge and only closes through Finish(false).
        review = pending is not null;
        // CodePay can be reviewed during an automatic terminal connection, but
        // recovery requires the customer-checkout workflow for its QR phases.
        codePayReview = pending?.Terminal.CodePay is not null;
        var requestedAutoConfirm = autoConfirm;
        // Automatic confirmation is kept for a review only when it is a CodePay review; any other
        // saved payment falls back to a manual review.
        autoConfirm = autoConfirm && (!review || codePayReview);
        this.autoConfirm = autoConfirm;
        food = kind == TenderKind.EbtFood;
        // A kiosk tip equal to the order tip already in the sale is treated as included, so it is
        // not added twice. For example, an order tip of 2.00 with kioskTip 2.00 adds 0.
        var appliedKioskTip = sale.Header.OrderTip > 0m &&
            kioskTip == sale.Header.OrderTip ? 0m : kioskTip;
        // Food amounts take the refund sign of the original due. For example, 12.50 of available
        // benefits against an original due of -30.00 gives a due of -12.50.
        due = food
            ? (pending?.Amount ?? EbtFoodPayments.Available(sale))
              * (original < 0m ? -1m : 1m)
            : original + appliedKioskTip;
        body = new PaymentDialogLayout(kind,
            TenderCheckout.Caption(kind) + (due < 0m ? " Refund" : " Payment"),
            sale.Header.RestaurantSplit is null
                ? DualPricing.TotalForTender(sale, kind) + appliedKioskTip : due, due,
            sale.Header.RestaurantSplit is null
                ? sale.Header.Tenders?.Active : null,
            autoConfirm
                ? review ? "Reviewing the saved PINPAD payment…"
                    : "Preparing PINPAD · Follow the instructions on the terminal."
                : review ? codePayReview
                    ? "Check the original CodePay payment. This does not send another charge."
                    : "PINPAD review is disabled. Resolve the saved payment with a team member."
                : food ? "Enter the EBT Food amount, then press End. Only eligible food can be paid with these benefits. You can cancel while the terminal is waiting for a card."
                : "Enter the amount, then press End. You can cancel while the terminal is waiting for a card.",
            Press, () => { _ = Submit(); },
            () => { _ = Cancel(); },
            "End",
            food ? ["Only eligible food · Taxes adjust after approval."]
                : kioskTip > 0m
                    ? [$"Includes voluntary tip: ${kioskTip:0.00}"] : null,
            food
                ? due < 0m ? "EBT Food Refund Due" : "EBT Food Due" : null,
            embeddedPanel,
            requestedAutoConfirm);
        information = body.Information;
        amount = body.Amount;
        keys = body.Keys;
        enter = body.Enter;
        cancel = body.Cancel;
        waiting = body.Waiting;
        // Focus is pulled back whenever the entry loses it, so hardware digits keep reaching the
        // amount while editing is allowed.
        amount.Unfocused += (_, _) => FocusAmount();
        if (embeddedPanel)
            SetTenderPanel(body, size => body.ApplyScale(size));
        else
            SetCard(body, 900);

        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += Tick;
        // A resume amount is applied only to a new manual payment; automatic and review dialogs
        // ignore it.
        if (!autoConfirm && !review && initialAmount is { } initial)
        {
            TenderCheckout.ValidateAmount(kind, initial, due);
            // The dialog owns one normalized cents entry. Feed the already
            // validated amount through that same buffer instead of adding a
            // second keypad path for bounded resume operations.
            var cents = (initial * 100m).ToString(
                "0", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var digit in cents) digits.KeyPress(digit);
            amount.Text = digits.Display;
            body.SetBalance("Balance Due",
                Math.Max(0m, Math.Abs(due) - initial));
        }
        UpdateFoodPreview();
        if (autoConfirm || review)
        {
            body.SetAmountEditing(false);
            body.SetTerminalProcessing(true);
            keys.IsEnabled = false;
            // A review must remain reviewable when PINPAD is unavailable:
            // unlike a new charge, it may already have approved at a store
            // workstation, so this action only closes the review panel.
            if (review) cancel.Caption = "Close";
            if (codePayReview)
            {
                // This action can only poll the already-consumed unique QR.
                // It never invokes the CodePay command or creates a payment.
                enter.Caption = "Check payment";
                enter.IsEnabled = true;
            }
        }
    }

    /// <summary>Keeps successful payment feedback visible while its sale
    /// is committed.</summary>
    internal override void ReportCheckoutProgress(string phase)
    {
        timer.Stop();
        cancel.IsEnabled = false;
        keys.IsEnabled = false;
        body.SetActionBusy(true);
        Report(phase);
    }

    public Task<bool> Answer => answer.Task;

    public void Report(string message)
    {
        body.SetInformation(message);
    }

    public void ReportSaving(string message)
    {
        timer.Stop();
        cancel.IsEnabled = false;
        body.SetTerminalState("Saving", false);
        Report(message);
    }

    /// <summary>Keep a debit or EBT PIN disclosure readable before the POS
    /// saves OperationId .11 and displays the receipt.</summary>
    public void ReportTerminalResponse(JalreraPaymentResponse response)
    {
        // Do not leave the original approval visible if the response is never
        // saved — ReportSaving replaces a commit failure with its recovery text.
        body.SetTerminalState("See response above", false);
        // The saved-response review requests no terminal item. Leave the
        // customer receipt prompt on the terminal instead of replacing it with
        // stale “Processing” progress while POSSdk.Close runs.
        timer.Stop();
        cancel.IsEnabled = false;
        body.SetInformationFontSize(14);
        Report(response.Detail?.DisplayText() ?? response.Message);
    }

    public void AttachTerminal(IJalreraPaymentControl value)
    {
        terminal = value;
        cancel.Caption = "Cancel on PINPAD";
        timer.Start();
        Tick(null, EventArgs.Empty);
    }

    private void Tick(object sender, EventArgs e)
    {
        // Polling only runs while a send is in progress and a terminal is attached; ticks before
        // AttachTerminal or after completion do nothing.
        if (!working || terminal is null) return;
        // A POSSdk connection-recovery callback can invalidate the client
        // between checking it and reading diagnostics. Keep the prompt valid
        // rather than letting a timer-thread exception close the sale.
        JalreraProgress progress;
        try
        {
            progress = terminal.Progress;
        }
        catch (Exception)
        {
            cancel.IsEnabled = false;
            return;
        }
        Report(progress.Message);
        // The customer prompt and the enabled Cancel button require an ordinal "Waiting for card"
        // message that the terminal still reports as cancellable and not already cancelling.
        var pinpadRequested = progress.CanCancel && !progress.CancelRequested &&
            !requestingCancel &&
            progress.Message.StartsWith("Waiting for card",
                StringComparison.Ordinal);
        body.SetTerminalState(
            progress.RemoveCard ? "Remove card"
            : progress.CancelRequested || requestingCancel ? "Cancelling"
            : pinpadRequested ? "Insert · Swipe · Tap"
            : progress.Message.Contains("bank", StringComparison.OrdinalIgnoreCase)
                ? "Processing"
                : "Follow PINPAD", pinpadRequested);
        information.TextColor = progress.RemoveCard
            ? PosTheme.C("#FFA94D") : PosTheme.C(AppAppearance.Current.Muted);
        body.SetInformationFontSize(progress.RemoveCard ? 27 : 19);
        // Cancel is re-enabled only from the terminal's own CanCancel flag, so a pending request
        // keeps it disabled until Cancel clears requestingCancel.
        cancel.IsEnabled = progress.CanCancel && !requestingCancel;
        cancel.Caption = progress.CancelRequested || requestingCancel
            ? "Cancelling…" : "Cancel on PINPAD";
    }

    // POSSdk allows MSR/EMV/contactless transaction input while its display is
    // in the Card state. The keypad wrapper is still required to display the
    // removal screen after the captured contactless card is lifted.
    public async Task NotifyCardRemovalAsync(JalreraTerminalClient client)
    {
        timer.Stop();
        cancel.IsEnabled = false;
        var inserted = await client.CardInsertedAsync();
        // A null or false reading means no card is detected, so no removal prompt is shown.
        if (!inserted.GetValueOrDefault()) return;
        Report("Please remove your card");
        information.TextColor = PosTheme.C("#FFA94D");
        body.SetInformationFontSize(27);
        body.SetTerminalState("Remove card", false);
        await client.ShowRemoveCardAsync();
        // Polls every 700 ms until the card is lifted; closing the dialog ends the loop even if a
        // card is still reported.
        while (!closing && inserted.GetValueOrDefault())
        {
            await Task.Delay(700);
            inserted = await client.CardInsertedAsync();
        }
    }

    private void Press(int code)
    {
        if (working || closing || review || autoConfirm) return;
        // Backspace may leave the amount empty so a mistaken keystroke can be
        // corrected.
        if (digits.KeyPress(code))
        {
            Submit();
            return;
        }
        amount.Text = digits.Display;
        // The balance shown never drops below zero. For example, a due of -20.00 with 25.00
        // entered shows 0.
        body.SetBalance("Balance Due", Math.Max(0m, Math.Abs(due) - digits.Value));
        UpdateFoodPreview();
        FocusAmount();
    }

    private void UpdateFoodPreview()
    {
        if (!food || review) return;
        body.ResetBenefitPreview();
        // An empty entry previews the full absolute due, matching what Submit sends for food when
        // no digits are typed.
        var entered = digits.Digits.Length == 0
            ? Math.Abs(due) : digits.Value;
        // Invalid, empty and over-entered food amounts remain withheld. Submit
        // reports every validation failure; this preview has no confirmation
        // path and cannot mutate the saved sale.
        if (entered > Math.Abs(due)) return;
        try
        {
            body.ShowBenefitPreview(sale,
                EbtFoodPayments.PreviewLines(sale, entered), entered, false);
        }
        catch (Exception exception) when (exception is ArgumentException or
                 InvalidOperationException or SaleConflictException)
        {
            Report(UserFacingMessages.Text(exception.Message));
        }
    }

    private async Task Submit()
    {
        if (working || closing) return;
        if (review)
        {
            await Finish(false);
            return;
        }
        decimal expected;
        try
        {
            // Food, and an automatic (kiosk) payment whose entry is locked, treat an empty entry as
            // the full due; a manual card payment uses the buffer value as typed.
            expected = food || autoConfirm
                ? digits.Digits.Length == 0 ? Math.Abs(due) : digits.Value
                : digits.Value;
            TenderCheckout.ValidateAmount(TenderKind.EbtFood, expected,
                Math.Abs(due));
            if (food) EbtFoodPayments.PreviewLines(sale, expected);
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidOperationException)
        {
            Report(UserFacingMessages.Text(exception.Message));
            FocusAmount();
            return;
        }
        working = true;
        keys.IsEnabled = false;
        body.SetActionBusy(true);
        Report("Sending to PINPAD… Keep this screen open.");
        beforeSend = new CancellationTokenSource();
        // Validation uses positive amounts, and the refund sign is restored only for the amount
        // sent.
        var transactionAmount = due < 0m ? -expected : expected;
        var response = await send(
            transactionAmount, beforeSend.Token, this);
        // If the dialog closed during the send, the result is reported as unpaid and no further UI
        // is updated.
        if (closing)
        {
            answer.TrySetResult(false);
            return;
        }
        working = false;
        body.SetActionBusy(false);
        bool paid;
        try
        {
            paid = response.State == JalreraPaymentState.Applied;
        }
        // The dialog remains responsible for retrying a weak/missing saved
        // operation instead of propagating a checkout exception.
        catch (ArgumentOutOfRangeException)
        {
            paid = false;
        }
        Report(response.Message);
        // A response that needs cancel confirmation keeps the dialog open with a Close button
        // instead of finishing.
        if (response.State == JalreraPaymentState.Uncertain)
        {
            cancel.Caption = "Close";
            cancel.IsEnabled = true;
            return;
        }
        // An approved payment does not finish here; a later checkout step is expected to report
        // progress and close the dialog.
        if (!paid) await Finish(paid);
    }

    private async Task Cancel()
    {
        if (closing || requestingCancel) return;
        // Before sending starts, cancelling simply closes the dialog as unpaid.
        if (!working) { await Finish(false); return; }
        var operation = terminal;
        try
        {
            // Once the terminal has left its waiting state, request Cancel only
            // while .11 is still reusable. A result at the CVM boundary still
            // wins and this button does not claim void/CANCELLED.
            if (operation is not null && !operation.Progress.CanCancel)
            {
                cancel.IsEnabled = false;
                return;
            }
        }
        catch (Exception)
        {
            cancel.IsEnabled = false;
            Report("Waiting for the terminal to confirm the result…");
            return;
        }

        requestingCancel = true;
        cancel.IsEnabled = false;
        cancel.Caption = "Cancelling…";
        body.SetTerminalState("Cancelling", false);
        // A raw SDK call can spend a timeout arming its enable gate after the
        // controller has already cancelled. Never block the polling UI thread.
        if (operation is null)
        {
            beforeSend?.Cancel();
            Report("Cancelling before sending…");
            return;
        }

        try
        {
            // The cancel request runs off the UI thread; its answer is ignored if sending has
            // finished or the dialog is closing.
            var accepted = await Task.Run(operation.RequestCancelBeforeCard);
            if (!working || closing) return;
            // A refused request clears requestingCancel, so later ticks can enable Cancel again.
            requestingCancel = accepted;
            cancel.Caption = accepted ? "Cancelling…" : "Cancel on PINPAD";
            Report(accepted
                ? "Cancellation requested · Waiting for the terminal…"
                : "Card processing has started · Waiting for the result…");
        }
        catch (Exception)
        {
            Report("Waiting for the terminal to confirm the result…");
        }
    }

    private void FocusAmount() => Dispatcher.Dispatch(() =>
    { if (!autoConfirm && !review && !working && !closing) amount.Focus(); });

    private async Task Finish(bool paid)
    {
        // Finish is refused while a send is in progress, so a payment cannot close in the middle
        // of a terminal operation.
        if (working || closing) return;
        closing = true;
        // When the checkout retains the dialog for its totals update, it stays open and Answer
        // completes true without dismissing.
        if (paid && RetainForCheckout("Updating payment totals…"))
        {
            answer.TrySetResult(true);
            return;
        }
        await DismissAsync();
        answer.TrySetResult(paid);
    }

    protected override void OnOpened()
    {
        // MAUI may attach the native HWND after ShowAsync returns. Add the
        // hardware-key listener once available; dialog modality keeps input
        // away from the waiting POS screen without trapping POSSdk teardown.
#if WINDOWS
        if (Handler?.PlatformView is UIElement root)
        {
            keyRoot = root;
            keyRoot.PreviewKeyDown += KeyPress;
        }
#endif
        if (autoConfirm)
        {
            // OnOpened can run more than once, and autoStarted ensures the automatic send starts
            // only once.
            if (autoStarted) return;
            autoStarted = true;
            // WinUI binds ContentDialog.XamlRoot after ShowAsync returns.
            // Let the attached dialog complete its layout before starting
            // PINPAD discovery/connection.
            Dispatcher.Dispatch(() =>
            {
                if (!closing) _ = Submit();
            });
            return;
        }
        FocusAmount();
    }

#if WINDOWS
    private void KeyPress(object sender, KeyRoutedEventArgs e)
    {
        if (UsesReactPresentation) return;
        var key = (int)e.Key;
        if (key == 27)
        {
            // Prevent Escape from selecting a ContentDialog button or dismissing
            // review farther down the input chain before PINPAD cancellation.
            e.Handled = true;
            if (cancel.IsEnabled) _ = Cancel();
            return;
        }
        // Row digits pass through, numpad codes 96 to 105 map to 48 to 57, Backspace and Delete
        // become 127, and Enter and End become 13. Any other key becomes 0 and is still marked
        // handled.
        var code = key switch
        {
            >= 48 and <= 57 => key,
            >= 96 and <= 105 => key - 48,
            8 or 46 => 127, // Backspace/Delete
            13 or 35 => 13, // Enter/End
            _ => 0
        };
        e.Handled = true;
        if (!autoConfirm && review && code == 13)
            _ = Submit();
        else
            Press(code);
    }
#endif

    protected override void OnClosed()
    {
        body.SetActionBusy(false);
        body.StopTerminalAnimation();
        timer.Stop();
        timer.Tick -= Tick;
        beforeSend?.Cancel();
#if WINDOWS
        if (keyRoot is not null)
        {
            keyRoot.PreviewKeyDown -= KeyPress;
            keyRoot = null;
        }
#endif
        // A dialog closed from outside still completes Answer as unpaid, so an awaiting caller
        // never hangs.
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(false);
        }
    }
}
