namespace OblaRo.App;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Globalization;
#if WINDOWS
using Windows.System;
#endif
using OblaRo.Core;

sealed class CashOutPage : PosModalView
{
    private readonly Func<CashOutRequest, Task<CashOutRecord>> save;
    private readonly int station;
    private readonly int cashier;
    /// <summary>
    /// Continuations run asynchronously so a caller awaiting Answer does not resume inside Finish
    /// or OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<CashOutRecord?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Entry display;
    private readonly Label feedback;
    private readonly Grid keys;
    private readonly PosButton tally;
    private readonly PosButton submit;
    private readonly PosButton cancel;
    private PosNumericBuffer buffer = new(PosNumericMode.Price);
    private IReadOnlyList<CashCount>? counts;
    private CashOutRequest? pending;
    private bool busy;
    private bool childOpen;
    private bool closing;
#if WINDOWS
    private Microsoft.UI.Xaml.UIElement? keyRoot;
#endif

    internal override Action<int>? ReactKeyInput => code =>
    {
        // Escape (27) is not passed to Press; input is ignored while closing or while the tally
        // dialog is open.
        if (code != 27 && !closing && !childOpen) Press(code);
    };

    public Task<CashOutRecord?> Answer => answer.Task;

    public CashOutPage(int station, int cashier, Func<CashOutRequest, Task<CashOutRecord>> save, bool practice = true)
    {
        this.station = station;
        this.cashier = cashier;
        this.save = save;
        var panel = new VerticalStackLayout { Padding = 24, Spacing = 12 };
        panel.Add(PosTheme.Text(practice ? "Cash Out · Practice" : "Cash Out", 28, "#FFFFFF"));
        panel.Add(PosTheme.Text(practice ? "Record a practice removal from the drawer. The current sale stays as it is." : "Record the cash removed from this register. The current sale stays as it is.", 17, "#A8C8DE", false));
        display = new Entry { IsReadOnly = true, FontSize = 36, HorizontalTextAlignment = TextAlignment.Center, TextColor = Colors.White, BackgroundColor = PosTheme.C("#18374F"), MinimumHeightRequest = 70 };
        display.Unfocused += (_, _) => FocusAmount();
        panel.Add(display);
        feedback = PosTheme.Text("Enter digits · two decimal places", 16, "#A8C8DE", false);
        panel.Add(feedback);
        keys = new Grid { HeightRequest = 270, ColumnSpacing = 8, RowSpacing = 8 };
        for (int c = 0; c < 3; c++) keys.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < 4; r++) keys.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        string[] labels = ["7","8","9","4","5","6","1","2","3"];
        for (int i = 0; i < labels.Length; i++)
        {
            char digit = labels[i][0];
            keys.Add(new PosButton(labels[i], "slate", clicked: () => Press(digit), compact: true), i % 3, i / 3);
        }
        keys.Add(new PosButton("Clear", "red", clicked: () => Press(-1), compact: true, fontSize: 18), 0, 3);
        keys.Add(new PosButton("0", "slate", clicked: () => Press(48), compact: true), 1, 3);
        keys.Add(new PosButton("Del", "purple", clicked: () => Press(127), compact: true, fontSize: 18), 2, 3);
        panel.Add(keys);
        tally = new PosButton("Tally Cash", "blue", clicked: () => _ = Tally(), compact: true, fontSize: 19) { HeightRequest = 54 };
        panel.Add(tally);
        submit = new PosButton(practice ? "Record practice cash out" : "Record cash out", "green", clicked: () => _ = Submit(), compact: true, fontSize: 19) { HeightRequest = 58 };
        panel.Add(submit);
        cancel = new PosButton("Cancel", "red", clicked: () => _ = Finish(null), compact: true, fontSize: 19) { HeightRequest = 54 };
        panel.Add(cancel);
        SetCard(panel, 540);
    }

    private void Press(int code)
    {
        if (busy || childOpen || closing) return;
        if (code == 13) { _ = Submit(); return; }
        // Once a request is pending, the amount is frozen so a retry resends exactly what was
        // first attempted.
        if (pending != null) return;
        var before = buffer.Digits;
        if (code == -1) buffer = new PosNumericBuffer(PosNumericMode.Price);
        else buffer.KeyPress(code);
        // A typed change means the amount no longer matches the cash count, so the count is
        // dropped rather than sent with a different total.
        if (buffer.Digits != before) counts = null;
        display.Text = buffer.Display;
        FocusAmount();
    }

    private async Task Tally()
    {
        if (busy || childOpen || closing || pending != null) return;
        childOpen = true;
        try
        {
            var page = new CashTallyPage(counts);
            await ShowChildDialogAsync(page);
            var accepted = await page.Answer;
            if (accepted is null || closing) return;
            counts = accepted;
            buffer = new PosNumericBuffer(PosNumericMode.Price);
            // The tally total is replayed as whole cents through the money buffer, e.g. 125.50
            // becomes "12550", digit by digit.
            var cents = (CashTally.Total(accepted) * 100).ToString("0", CultureInfo.InvariantCulture);
            foreach (var character in cents) buffer.KeyPress(character);
            display.Text = buffer.Display;
            feedback.Text = "Cash count accepted · Confirm the cash-out amount";
        }
        finally
        {
            childOpen = false;
            FocusAmount();
        }
    }

    private async Task Submit()
    {
        if (busy || childOpen || closing) return;
        if (buffer.Value <= 0) { feedback.Text = "Enter an amount greater than zero."; FocusAmount(); return; }
        // The request, with its Guid, is built once and reused on every retry, so a save that
        // succeeded but failed to confirm can be recognised as the same cash out.
        pending ??= new CashOutRequest(Guid.NewGuid(), station, cashier, buffer.Value, counts);
        busy = true;
        // Everything is disabled during the save; only submit and cancel are re-enabled
        // afterwards, so the keypad and tally stay locked while a request is pending.
        keys.IsEnabled = tally.IsEnabled = submit.IsEnabled = cancel.IsEnabled = false;
        try
        {
            var record = await save(pending);
            // Busy is cleared first because Finish returns without closing while busy is set.
            busy = false;
            await Finish(record);
        }
        catch (Exception)
        {
            feedback.Text = "The save could not be confirmed. Press Record again to retry the same cash out, or check the register report.";
        }
        finally
        {
            busy = false;
            submit.IsEnabled = cancel.IsEnabled = true;
            FocusAmount();
        }
    }

    /// <summary>
    /// Focus is dispatched so it runs after the current focus change finishes; it is skipped while
    /// closing, saving or in the tally dialog.
    /// </summary>
    private void FocusAmount() => Dispatcher.Dispatch(() => { if (!closing && !busy && !childOpen) display.Focus(); });

    protected override void OnOpened()
    {
#if WINDOWS
        if (Handler?.PlatformView is Microsoft.UI.Xaml.UIElement element)
        {
            keyRoot = element;
            keyRoot.PreviewKeyDown += KeyPress;
        }
#endif
        FocusAmount();
    }

#if WINDOWS
    private void KeyPress(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static bool Down(VirtualKey key) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Shortcuts with Ctrl, Alt or Windows keys are left to the system.
        if (UsesReactPresentation || closing || childOpen || Down(VirtualKey.Control) || Down(VirtualKey.Menu) ||
            Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows)) return;
        int code = (int)e.Key;
        // Top-row digits count only without Shift; keypad digits map onto the top-row codes, Enter
        // to 13, Backspace to 127, anything else to 0.
        int input = code is >= (int)VirtualKey.Number0 and <= (int)VirtualKey.Number9 && !Down(VirtualKey.Shift) ? code :
            code is >= (int)VirtualKey.NumberPad0 and <= (int)VirtualKey.NumberPad9 ? code - (int)VirtualKey.NumberPad0 + (int)VirtualKey.Number0 :
            code == (int)VirtualKey.Enter ? 13 : code == (int)VirtualKey.Back ? 127 : 0;
        // Every key reaching this point is marked handled, so the read-only entry never receives
        // it directly.
        e.Handled = true;
        Press(input);
    }
#endif

    private async Task Finish(CashOutRecord? value)
    {
        if (closing || busy) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
#if WINDOWS
        if (keyRoot != null) { keyRoot.PreviewKeyDown -= KeyPress; keyRoot = null; }
#endif
        // Closing by any other route still completes Answer with null so awaiting callers are
        // never left waiting.
        if (!closing) { closing = true; answer.TrySetResult(null); }
    }
}
