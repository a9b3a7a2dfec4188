using OblaRo.Core;
#if WINDOWS
using Windows.System;
#endif

namespace OblaRo.App;

internal sealed class PaymentEntryDialog : TenderPaymentDialog
{
    private readonly PosNumericBuffer buffer = new(PosNumericMode.Price);
    private TenderKind kind;
    private decimal due;
    private decimal? maximumAmount;
    private decimal? fixedAmount;
    private bool accountPayment;
    private SaleSnapshot? externalWicSale;
    private SaleSnapshot? benefitSale;
    private readonly PaymentDialogLayout? body;
    private readonly CashPanelLayout? cashBody;
    private decimal defaultAmount;
    private decimal? selectedCashAmount;
    private readonly Entry display;
    private readonly Label balance;
    private string instructions = "";
    private bool closing;
    private bool inputActive;
    private long operationGeneration;
    private TaskCompletionSource<decimal?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
#if WINDOWS
    private Microsoft.UI.Xaml.UIElement? keyRoot;
#endif
    /// <summary>
    /// Code 27 (Escape) is ignored here, so that path cannot cancel a payment.
    /// </summary>
    internal override Action<int> ReactKeyInput =>
        code => { if (code != 27) Press(code); };

    public bool IsCashPanel { get; }
    internal override bool UsesTenderPanel { get; }
    internal bool RetainedMain { get; private set; }
    internal override bool RetainInMain => RetainedMain;

    public Task<decimal?> Answer => answer.Task;

    public PaymentEntryDialog(
        TenderKind kind,
        decimal signedDue,
        string? initialDigits = null,
        bool practice = false,
        string? caption = null,
        decimal? maximumAmount = null,
        bool cashMovement = false,
        SaleSnapshot? sale = null,
        decimal? fixedAmount = null,
        bool externalCard = false,
        decimal? accountTotal = null,
        // This optional panel is exclusively for the main manual Cash
        // action.
        bool cashPanel = false,
        bool embeddedPanel = false)
    {
        // The cash side panel supports only plain manual cash with no fixed amount, external
        // terminal or account total.
        if (cashPanel && (kind != TenderKind.Cash || fixedAmount != null || externalCard || accountTotal != null))
            throw new ArgumentException("The side panel is only for the main manual Cash action.");
        UsesTenderPanel = cashPanel || embeddedPanel;
        // An embedded panel also uses the cash layout when it is plain cash with no external
        // terminal or account.
        IsCashPanel = cashPanel || (embeddedPanel && kind == TenderKind.Cash && !externalCard && accountTotal == null);
        // With a restaurant split, the due for cash and EBT cash comes from the split instead of
        // the caller's value.
        if (sale?.Header.RestaurantSplit is not null &&
            kind is TenderKind.Cash or TenderKind.EbtCash)
            signedDue = RestaurantSplitPayments.Due(sale, kind);
        this.kind = kind;
        due = signedDue;
        this.maximumAmount = maximumAmount;
        this.fixedAmount = fixedAmount;
        accountPayment = accountTotal is not null;
        externalWicSale = kind == TenderKind.Wic && externalCard
            ? sale
            : null;
        benefitSale = kind == TenderKind.EbtFood ? sale : externalWicSale;
        // The default is the fixed amount, or the suggested WIC amount, or the absolute due capped
        // by the maximum. For example, due -8.00 with no maximum gives 8.00.
        defaultAmount =
            fixedAmount ??
            (externalWicSale is null
                ? Math.Min(Math.Abs(due), maximumAmount ?? Math.Abs(due))
                : ExternalWicPayments.SuggestedAmount(externalWicSale));
        instructions = externalCard
            ? due < 0m
                ? "Complete the refund on the external terminal, then enter its confirmed amount and press End."
                : "Complete the payment on the external terminal, then enter its approved amount and press End."
            : fixedAmount is null
                ? "Enter the amount, then press End. Amounts use two decimal places. Press End with no amount to use the remaining balance."
                : "Press End to confirm the selected amount, or Cancel to go back.";
        if (IsCashPanel)
            instructions = "";

        var notices = new List<string>();
        // The pattern matches only a tip above zero, so a null or zero tip adds no notice.
        if (sale?.Header.OrderTip is > 0)
            notices.Add($"Includes voluntary tip: ${N(sale.Header.OrderTip)}");
        if (accountPayment) notices.Add("Account payment");
        if (practice) notices.Add("Practice transaction");
        if (externalCard) notices.Add("External terminal · Interface None");
        if (maximumAmount is not null && !accountPayment)
            notices.Add(
                kind == TenderKind.Wic
                    ? $"Suggested WIC amount: ${N(defaultAmount)}"
                    : kind == TenderKind.EbtFood
                        ? $"Eligible food: ${N(maximumAmount.Value)}"
                        : $"Available store credit: ${N(maximumAmount.Value)}");
        if (kind == TenderKind.Wic)
            notices.Add("WIC recorded externally · Fully covered WIC items receive their tax adjustment.");
        if (kind == TenderKind.EbtFood)
            notices.Add("Only eligible food · Taxes adjust after confirmation.");

        if (IsCashPanel)
        {
            CashPanelLayout layout = new(
                (caption ?? "Cash") +
                (cashMovement ? "" : due < 0m ? " Refund" : " Payment"),
                due,
                instructions,
                Press,
                () => Press(13),
                () => Finish(null),
                sale is null || sale.Header.RestaurantSplit is not null
                    ? due
                    : DualPricing.TotalForTender(sale, kind),
                sale?.Header.RestaurantSplit is not null
                    ? null
                    : sale?.Header.Tenders?.Active,
                notices,
                due > 0m && !cashMovement && fixedAmount is null
                    ? PosCashSuggestions.ForCashPanel(due)
                    : null,
                SelectCashAmount,
                TenderKind.Cash,
                null,
                "End");
            cashBody = layout;
            if (cashMovement)
                layout.SetDue(
                    due < 0m ? "Cash to pay out" : "Cash to receive",
                    due);

            display = layout.Amount;
            balance = layout.Balance;
            layout.SetAmountEditing(fixedAmount is null);
            SetTenderPanel(layout, layout.ApplyScale);
        }
        else
        {
            string label =
                (caption ?? TenderCheckout.Caption(kind)) +
                (cashMovement ? "" : due < 0m ? " Refund" : " Payment");
            body = new(
                kind,
                label,
                accountTotal ??
                (sale is null || sale.Header.RestaurantSplit is not null
                    ? due
                    : DualPricing.TotalForTender(sale, kind)),
                due,
                sale?.Header.RestaurantSplit is not null
                    ? null
                    : sale?.Header.Tenders?.Active,
                instructions,
                Press,
                () => Press(13),
                () => Finish(null),
                "End",
                notices,
                accountPayment
                    ? TenderCheckout.Caption(kind) + " Due"
                    : kind == TenderKind.Wic
                        ? due < 0m ? "WIC Refund Due" : "WIC Due"
                        : kind == TenderKind.EbtFood
                            ? due < 0m ? "EBT Food Refund Due" : "EBT Food Due"
                            : cashMovement
                                ? due < 0m
                                    ? "Cash to pay out"
                                    : "Cash to receive"
                                : null,
                embeddedPanel,
                false);

            display = body.Amount;
            balance = body.Balance;
            // External WIC shows its suggested amount as both the placeholder and the due. This is
            // the amount taken when End is pressed on an empty entry.
            if (externalWicSale is not null)
            {
                display.Placeholder = "$" + N(defaultAmount);
                body.SetDue(
                    due < 0m ? "WIC Refund Due" : "WIC Due",
                    defaultAmount);
            }
            body.SetAmountEditing(fixedAmount is null);
            if (embeddedPanel)
                SetTenderPanel(body, body.ApplyScale);
            else
                SetCard(body, 900);
        }
        display.Unfocused += AmountUnfocused;
        // Initial digits go through the same buffer as typed keys, so they follow the same entry
        // rules.
        foreach (char item in initialDigits ?? "")
            buffer.KeyPress(item);
        Update();
    }

    internal void PreparePayment(
        TenderKind kind,
        decimal signedDue,
        string? initialDigits = null,
        bool practice = false,
        string? caption = null,
        decimal? maximumAmount = null,
        bool cashMovement = false,
        SaleSnapshot? sale = null,
        decimal? fixedAmount = null,
        bool externalCard = false)
    {
        // Reuse needs a retained panel whose last payment has closed, whose answer is already
        // completed, and which is not taking input. Otherwise the earlier caller could lose its
        // result.
        if (!RetainedMain || !closing || !answer.Task.IsCompleted || inputActive)
            throw new InvalidOperationException("The previous payment has not finished.");
        // The cash layout and the general layout have different controls, so a retained panel can
        // only be rebound to the same kind of payment.
        if (IsCashPanel != (kind == TenderKind.Cash && !externalCard))
            throw new InvalidOperationException("The payment layout does not match the requested method.");
        ResetCheckoutForReuse();
        // Bumping the generation invalidates focus and clear callbacks still queued from the
        // previous payment.
        operationGeneration++;
        closing = false;
        answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        selectedCashAmount = null;
        while (buffer.Digits.Length > 0) buffer.KeyPress(127);
        if (sale?.Header.RestaurantSplit is not null && kind is TenderKind.Cash or TenderKind.EbtCash)
            signedDue = RestaurantSplitPayments.Due(sale, kind);
        this.kind = kind;
        due = signedDue;
        this.maximumAmount = maximumAmount;
        this.fixedAmount = fixedAmount;
        // A reused panel never represents an account payment, because this method has no account
        // total parameter.
        accountPayment = false;
        externalWicSale = kind == TenderKind.Wic && externalCard ? sale : null;
        benefitSale = kind == TenderKind.EbtFood ? sale : externalWicSale;
        defaultAmount =
            fixedAmount ??
            (externalWicSale is null
                ? Math.Min(Math.Abs(due), maximumAmount ?? Math.Abs(due))
                : ExternalWicPayments.SuggestedAmount(externalWicSale));
        instructions = externalCard
            ? due < 0m ? "Complete the refund on the external terminal, then enter its confirmed amount and press End." : "Complete the payment on the external terminal, then enter its approved amount and press End."
            : fixedAmount is null ? "Enter the amount, then press End. Amounts use two decimal places. Press End with no amount to use the remaining balance." : "Press End to confirm the selected amount, or Cancel to go back.";
        if (IsCashPanel)
            instructions = "";
        var notices = new List<string>();
        if (sale?.Header.OrderTip is > 0m) notices.Add("Includes voluntary tip: $" + N(sale.Header.OrderTip));
        if (accountPayment) notices.Add("Account payment");
        if (practice) notices.Add("Practice transaction");
        if (externalCard) notices.Add("External terminal · Interface None");
        if (maximumAmount.HasValue && !accountPayment)
            notices.Add(kind == TenderKind.Wic ? "Suggested WIC amount: $" + N(defaultAmount) : kind == TenderKind.EbtFood ? "Eligible food: $" + N(maximumAmount.Value) : "Available store credit: $" + N(maximumAmount.Value));
        if (kind == TenderKind.Wic) notices.Add("WIC recorded externally · Fully covered WIC items receive their tax adjustment.");
        if (kind == TenderKind.EbtFood) notices.Add("Only eligible food · Taxes adjust after confirmation.");
        string label = (caption ?? TenderCheckout.Caption(kind)) + (cashMovement ? "" : due < 0m ? " Refund" : " Payment");
        decimal total = sale is null || sale.Header.RestaurantSplit is not null ? due : DualPricing.TotalForTender(sale, kind);
        var notice = sale?.Header.RestaurantSplit is not null ? null : sale?.Header.Tenders?.Active;
        string? state = kind switch { TenderKind.Wic => due < 0m ? "WIC Refund Due" : "WIC Due", TenderKind.EbtFood => due < 0m ? "EBT Food Refund Due" : "EBT Food Due", _ => cashMovement ? due < 0m ? "Cash to pay out" : "Cash to receive" : null };
        if (cashBody is not null)
        {
            cashBody.BindPayment(label, kind, total, due, notice, notices, due > 0m && !cashMovement && fixedAmount is null ? PosCashSuggestions.ForCashPanel(due) : null, state);
            cashBody.SetAmountEditing(fixedAmount is null);
        }
        else
        {
            body!.BindManualPayment(kind, label, total, due, notice, notices, state);
            body.SetAmountEditing(fixedAmount is null);
        }
        if (externalWicSale is not null)
        {
            display.Placeholder = "$" + N(defaultAmount);
            body!.SetDue(due < 0m ? "WIC Refund Due" : "WIC Due", defaultAmount);
        }
        // OnClosed and PrepareBlankMainPanel detach this handler, so it is attached again for each
        // reuse.
        display.Unfocused += AmountUnfocused;
        foreach (char item in initialDigits ?? "") buffer.KeyPress(item);
        Update();
    }

    internal void PrepareBlankMainPanel()
    {
        RetainedMain = true;
        // A blank retained panel is treated as closed, so Press, Accept and FocusInput ignore
        // input until PreparePayment.
        closing = true;
        inputActive = false;
        display.Unfocused -= AmountUnfocused;
        // Any caller still waiting on the previous answer receives null.
        answer.TrySetResult(null);
        ClearRetainedValues();
    }

    private void ClearRetainedValues()
    {
        externalWicSale = benefitSale = null;
        due = defaultAmount = 0m;
        maximumAmount = fixedAmount = selectedCashAmount = null;
        accountPayment = false;
        instructions = "";
        while (buffer.Digits.Length > 0) buffer.KeyPress(127);
        cashBody?.ClearPaymentValues();
        body?.ClearPaymentValues();
    }

    /// <summary>
    /// Invariant culture keeps a period as the decimal separator whatever the system locale.
    /// </summary>
    private static string N(decimal amount) =>
        amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private void Press(int code)
    {
        if (closing) return;
        if (fixedAmount is decimal fixedValue)
        {
            if (code == 13) Accept(fixedValue);
            else FocusInput();
            return;
        }
        // A chosen quick cash amount is accepted on End. Only digits and Delete drop it, so other
        // keys leave the preset in place.
        if (selectedCashAmount is decimal preset)
        {
            if (code == 13) { Accept(preset); return; }
            if (code is >= 48 and <= 57 or 127) selectedCashAmount = null;
        }
        // An empty buffer accepts the default. For example, due 12.40 with a 10.00 limit accepts
        // 10.00.
        if (buffer.KeyPress(code)) Accept(buffer.Digits.Length == 0 ? defaultAmount : buffer.Value);
        else Update();
    }

    private void SelectCashAmount(decimal value)
    {
        // Quick amounts apply only to a cash panel with a positive balance, and only for values
        // from 0.01 to 999999.99.
        if (closing || !IsCashPanel || due <= 0m ||
            value <= 0m || value > 999999.99m)
            return;
        while (buffer.Digits.Length > 0) buffer.KeyPress(127);
        selectedCashAmount = value;
        Update();
    }

    private void Update()
    {
        decimal? selectedAmount = fixedAmount ?? selectedCashAmount;
        string text = selectedAmount is { } selected
            ? "$" + N(selected)
            : buffer.Display;
        // Refunds show a leading minus even though the buffer holds an unsigned amount.
        display.Text = text.Length > 0 && due < 0m
            ? "-" + text : text;
        decimal entered = selectedAmount ?? buffer.Value;
        decimal remaining = Math.Abs(due) - entered;
        // Change is owed only for cash, or for a check that is not an account payment, when a
        // positive due is overpaid. For example, due 20.00 with 50.00 entered shows Change 30.00.
        bool changeDue =
            remaining < 0m && due > 0m &&
            (kind == TenderKind.Cash ||
             (kind == TenderKind.Check && !accountPayment));
        // External WIC and account payments call an overpayment an excess rather than change. All
        // other cases show the absolute remainder as Balance Due.
        string notice = changeDue
            ? "Change"
            : (externalWicSale is not null || accountPayment) && remaining < 0m
                ? "Exceeds balance by"
                : "Balance Due";
        if (cashBody is not null)
            cashBody.SetBalance(
                notice,
                Math.Abs(remaining),
                true);
        else
            body!.SetBalance(notice, Math.Abs(remaining));
        balance.TextColor = changeDue
            ? PosTheme.C(AppAppearance.IsLight
                ? "#995000"
                : "#FFC879")
            : AppAppearance.Text;
        if (cashBody is not null)
            cashBody.BalanceCaption.TextColor = balance.TextColor;
        else
            body!.SetBalanceColor(balance.TextColor);
        SetFeedback(instructions);
        if (benefitSale is not null && body is not null)
        {
            body.ResetBenefitPreview();
            decimal amount = fixedAmount ?? (buffer.Digits.Length == 0
                ? defaultAmount
                : buffer.Value);
            // The benefit preview is built only while the amount is within both the due and the
            // maximum. A larger amount leaves the preview cleared.
            if (amount <= Math.Min(
                    Math.Abs(due),
                    maximumAmount ?? Math.Abs(due)))
                try
                {
                    IReadOnlyList<DetailLine> preview =
                        externalWicSale is not null
                            ? ExternalWicPayments.PreviewLines(
                                benefitSale,
                                amount)
                            : EbtFoodPayments.PreviewLines(
                                benefitSale,
                                amount);
                    body.ShowBenefitPreview(
                        benefitSale,
                        preview,
                        amount,
                        true);
                }
                catch (Exception fault) when (
                    fault is ArgumentException or
                    InvalidOperationException or
                    SaleConflictException)
                {
                    // A preview failure is shown as feedback in place of the instructions and does
                    // not block entry.
                    SetFeedback(UserFacingMessages.Text(fault.Message));
                }
        }
        FocusInput();
    }

    private void Accept(decimal value)
    {
        if (closing) return;
        // Accepting zero is treated as Cancel, so the answer becomes null and no payment is
        // recorded.
        if (value == decimal.Zero)
        {
            Finish(null);
            return;
        }
        // The maximum is checked before tender validation so the message can name the specific
        // limit.
        if (maximumAmount is decimal maximum && value > maximum)
        {
            SetFeedback(accountPayment
                ? "The amount exceeds the remaining account payment."
                : kind == TenderKind.EbtFood
                    ? "The amount exceeds the eligible food balance."
                    : kind == TenderKind.Wic
                        ? "The amount exceeds the adjusted WIC balance."
                        : "The amount exceeds the available store credit.");
            FocusInput();
            return;
        }
        try
        {
            // Validation failures keep the dialog open with the message shown. Any other exception
            // type propagates.
            TenderCheckout.ValidateAmount(kind, value, due);
            if (externalWicSale is not null)
                ExternalWicPayments.ValidateAmount(externalWicSale, value);
            Finish(value);
        }
        catch (Exception fault) when (
            fault is ArgumentException or InvalidOperationException)
        {
            SetFeedback(UserFacingMessages.Text(fault.Message));
            FocusInput();
        }
    }

    private void SetFeedback(string text)
    {
        if (cashBody is not null) cashBody.SetInformation(text);
        else body!.SetInformation(text);
    }

    private void AmountUnfocused(object? sender, FocusEventArgs args) => FocusInput();

    private void FocusInput()
    {
        if (closing || !inputActive) return;
        // The generation is captured so a focus request queued during an earlier payment does
        // nothing after the panel is reused.
        long generation = operationGeneration;
        Dispatcher.Dispatch(() =>
        {
            if (!closing && inputActive && generation == operationGeneration)
                display.Focus();
        });
    }

    protected override void OnOpened()
    {
        inputActive = true;
#if WINDOWS
        if (Handler?.PlatformView is Microsoft.UI.Xaml.UIElement root)
        {
            keyRoot = root;
            keyRoot.PreviewKeyDown += KeyPress;
        }
#endif
        FocusInput();
    }

#if WINDOWS
    private void KeyPress(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static bool Down(VirtualKey key) =>
            Microsoft.UI.Input.InputKeyboardSource
                .GetKeyStateForCurrentThread(key)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (UsesReactPresentation)
            return;
        // Modifier combinations are checked before mapping, so Ctrl+1 and similar keys are never
        // taken as digits.
        if (Down(VirtualKey.Control) || Down(VirtualKey.Menu) ||
            Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows))
        {
            // Never let Ctrl/Alt/Windows command combinations be
            // interpreted as ordinary payment digits.
            return;
        }
        // Top-row digits are taken as their key value, which is the ASCII digit code 48–57.
        // Number-pad keys are 96–105, so subtracting 48 gives the same codes. Shifted top-row keys
        // fall through to 0, because they type symbols.
        int code = (int)e.Key switch
        {
            >= (int)VirtualKey.Number0 and <= (int)VirtualKey.Number9 when !Down(VirtualKey.Shift) => (int)e.Key,
            >= (int)VirtualKey.NumberPad0 and <= (int)VirtualKey.NumberPad9 => (int)e.Key - 48,
            (int)VirtualKey.Back or (int)VirtualKey.Delete => 127,
            (int)VirtualKey.Enter or (int)VirtualKey.End => 13,
            _ => 0
        };
        // Every key is marked handled, including unmapped ones (code 0). This keeps them from
        // reaching other controls while the dialog is open.
        e.Handled = true;
        Press(code);
    }
#endif

    /// <summary>
    /// While checkout runs, editing and Cancel are disabled so the amount cannot change
    /// mid-payment.
    /// </summary>
    internal override void ReportCheckoutProgress(string phase)
    {
        SetFeedback(phase);
        if (cashBody is not null)
        {
            cashBody.SetAmountEditing(false);
            cashBody.Cancel.IsEnabled = false;
            cashBody.SetActionBusy(true);
        }
        else
        {
            body!.SetAmountEditing(false);
            body.Cancel.IsEnabled = false;
            body!.SetActionBusy(true);
        }
    }

    private async Task Finish(decimal? value)
    {
        if (closing) return;
        closing = true;
        if (value is null)
            UiDiagnostics.Record("Payment Cancel requested");
        // When checkout keeps the panel on screen for progress, the answer is delivered without
        // dismissing. The panel then stays in the closing state until OnClosed or reuse.
        if (value is decimal accepted &&
            RetainForCheckout("Preparing payment…"))
        {
            answer.TrySetResult(accepted);
            return;
        }
        // The dialog is dismissed before the answer is set, so callers continue only after it has
        // left the screen.
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        cashBody?.SetActionBusy(false);
        body?.SetActionBusy(false);
        // Only a close that Finish did not start resolves the answer with null here. A requested
        // close has already set or will set its own result.
        bool closeWasRequested = closing;
        closing = true;
        inputActive = false;
        display.Unfocused -= AmountUnfocused;
        if (!closeWasRequested)
            answer.TrySetResult(null);
#if WINDOWS
        if (keyRoot is not null)
        {
            keyRoot.PreviewKeyDown -= KeyPress;
            keyRoot = null;
        }
#endif
        display.Unfocus();
        // Benefit sales are dropped at once. The remaining values are cleared later unless the
        // panel has been reused by then.
        if (RetainedMain)
        {
            externalWicSale = benefitSale = null;
            long generation = operationGeneration;
            void ClearIfClosed()
            {
                // The clear runs only if the panel is still closed and no PreparePayment has run
                // since. A new generation means new payment values that must not be wiped.
                if (closing && !inputActive && generation == operationGeneration)
                    ClearRetainedValues();
            }
            // Falls back to the MAUI dispatcher when this thread has no dispatcher queue (the null
            // case becomes true) or when TryEnqueue returns false. Low priority lets pending UI
            // work run before the values are cleared.
#if WINDOWS
            if (!Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()?.TryEnqueue(
                    Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, ClearIfClosed) ?? true)
#endif
                Dispatcher.Dispatch(ClearIfClosed);
        }
    }
}
