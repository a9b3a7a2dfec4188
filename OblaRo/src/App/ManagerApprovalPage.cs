using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Modal that resolves Answer to true only after a PIN, badge scan or fingerprint is accepted, and
/// to false on Exit or when closed any other way.
/// </summary>
internal sealed class ManagerApprovalPage : PosModalView, IPosBarcodeReceiver
{
    private readonly Func<string, CancellationToken, Task<bool>> authorize;
    private readonly Entry code = PosTheme.Input("Authorization key", "", true);
    private readonly Grid keypad;
    private readonly Label feedback;
    private readonly bool storeMasterPassword;
    private readonly IFingerprintAccess fingerprints;
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Answer never resumes inline inside
    /// Finish or OnClosed.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource? fingerprintWait;
    private Task fingerprintTask = Task.CompletedTask;
    private int fingerprintAttempt;
    private IDispatcherTimer? feedbackTimer;
    private bool closing, validating, selectAll;
    private string digits = "";
#if WINDOWS
    private Microsoft.UI.Xaml.UIElement? keyRoot;
#endif
    /// <summary>
    /// Numeric mode only: digit codes 48-57, 127 as backspace and 13 as Enter. The master-PIN mode
    /// leaves this null and types into the editable entry.
    /// </summary>
    internal override Action<int>? ReactKeyInput => storeMasterPassword ? null : code =>
    {
        if (closing || validating) return;
        if (code is >= 48 and <= 57) Press(((char)code).ToString());
        else if (code == 127) Press("⌫");
        else if (code == 13) Submit();
    };
    public Task<bool> Answer => answer.Task;

    public ManagerApprovalPage(string action, Func<string, CancellationToken, Task<bool>> authorize,
        bool storeMasterPassword = false, IFingerprintAccess? fingerprints = null)
    {
        this.authorize = authorize;
        this.storeMasterPassword = storeMasterPassword;
        // Fingerprint matching is never used in master-PIN mode; StartFingerprint also checks
        // storeMasterPassword before touching this field.
        this.fingerprints = storeMasterPassword ? null! : fingerprints!;
        code.Keyboard = storeMasterPassword ? Keyboard.Default : Keyboard.Numeric; code.IsReadOnly = !storeMasterPassword;
        if (storeMasterPassword)
        {
            code.Placeholder = "Store Setup Master PIN";
            code.MaxLength = 20;
            code.IsSpellCheckEnabled = false;
            code.IsTextPredictionEnabled = false;
            code.TextChanged += (_, _) => { digits = code.Text ?? ""; selectAll = false; };
        }
        code.FontSize = 30; code.MinimumHeightRequest = 64; code.HorizontalTextAlignment = TextAlignment.Center;
        // Focus is pulled back whenever it leaves, so scanner and keyboard input keep landing in
        // this dialog.
        code.Unfocused += (_, _) => FocusCode();
        code.Completed += (_, _) => Submit();

        var panel = new VerticalStackLayout { Spacing = 14, Padding = 22 };

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        header.Add(new Image
        {
            Source = "galaxy_login.png", WidthRequest = 90, HeightRequest = 48,
            HorizontalOptions = LayoutOptions.Start, Aspect = Aspect.AspectFit
        });
        header.Add(new PosButton("Exit", "red", null, 17, () => Finish(false))
            { WidthRequest = 88, HeightRequest = 48 }, 1, 0);
        panel.Add(header);

        var title = PosTheme.Text(storeMasterPassword ? "Manager authorization" : "Requires Authorized Access", 25, "#EAF6FF", true);
        title.HorizontalTextAlignment = TextAlignment.Center;
        panel.Add(title);
        var layout = new Grid { ColumnSpacing = 16 };
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2.1, GridUnitType.Star)));
        var push = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        push.Add(new AccessArtwork());
        var pushTitle = PosTheme.Text("SECURE ACCESS", 12, AppAppearance.Current.Muted, true);
        pushTitle.HorizontalTextAlignment = TextAlignment.Center;
        push.Add(pushTitle);
        layout.Add(push);
        var right = new VerticalStackLayout { Spacing = 8 };
        right.Add(PosTheme.Panel(code, 18, "#102238"));
        keypad = new Grid { ColumnSpacing = 5, RowSpacing = 5 };
        for (var i = 0; i < 4; i++)
        { keypad.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); keypad.RowDefinitions.Add(new RowDefinition(68)); }
        var keys = new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "⌫" };
        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            var button = new PosButton(key, key == "⌫" ? "purple" : "slate", null, 26, () => Press(key));
            if (key == "⌫") SemanticProperties.SetDescription(button, "Backspace");
            keypad.Add(button, i % 3, i / 3);
        }
        keypad.Add(new PosButton("CLS", "red", null, 18, () => Press("CLS")), 3, 0);
        var enter = new PosButton("ENTER", "green", null, 16, () => Submit());
        // ENTER sits in column 3 and spans rows 1-3, beside the three lower keypad rows.
        keypad.Add(enter, 3, 1); Grid.SetRowSpan(enter, 3);
        right.Add(keypad);
        layout.Add(right, 1, 0);
        panel.Add(layout);
        var reason = PosTheme.Text("Option : " + action, 21, "#AFDEFA", true);
        reason.HorizontalTextAlignment = TextAlignment.Center; panel.Add(reason);
        feedback = PosTheme.Text("", 16, "#FFBD9C", true);
        feedback.HorizontalTextAlignment = TextAlignment.Center;
        feedback.HeightRequest = 58; feedback.MaxLines = 3; feedback.LineBreakMode = LineBreakMode.WordWrap;
        panel.Add(feedback);
        SetCard(panel, 680);
    }

    private void Press(string key)
    {
        if (closing || validating) return;
        // Any keypress cancels a pending fingerprint wait, so a scan can't approve while a code is
        // being typed.
        StopFingerprint();
        feedbackTimer?.Stop();
        feedback.Text = "";
        if (key == "CLS") digits = "";
        else if (key == "⌫") digits = !selectAll && digits.Length > 0 ? digits[..^1] : "";
        else
        {
            // After Ctrl+A, the next digit replaces the code instead of appending to it.
            if (selectAll) digits = "";
            foreach (var c in key)
                if (c is >= '0' and <= '9' && digits.Length < (storeMasterPassword ? 20 : 17)) digits += c;
        }
        selectAll = false;
        code.Text = digits;
        FocusCode();
        // Fingerprint waiting resumes only once the code is empty again.
        if (digits.Length == 0) StartFingerprint();
    }

    public bool ReceiveBarcode(string value)
    {
        // Returning false once closing hands the scan back. Blank scans, or scans made while
        // validating, are swallowed with true.
        if (closing) return false;
        if (validating || string.IsNullOrWhiteSpace(value)) return true;
        // An over-long scan is rejected before it reaches authorize.
        if (storeMasterPassword && value.Trim().Length > 20)
        {
            ClearCode();
            ShowFeedback("Enter the Store Setup Master PIN.");
            return true;
        }
        StopFingerprint();
        digits = value.Trim();
        selectAll = false;
        code.Text = digits;
        // A scan submits at once; it isn't awaited, because Submit handles its own failures.
        _ = Submit();
        return true;
    }

    private async Task Submit()
    {
        if (closing || validating) return;
        // The validating flag blocks keys, scans, fingerprint callbacks and repeat submits until
        // the finally block resets it.
        validating = true;
        StopFingerprint();
        keypad.IsEnabled = false;
        if (storeMasterPassword) code.IsEnabled = false;
        feedbackTimer?.Stop();
        feedback.Text = "";
        try
        {
            // An empty code short-circuits to invalid without calling authorize.
            var valid = digits.Length > 0 && await authorize(digits, lifetime.Token);
            // The dialog may have been closed during the await; nothing on it should be touched
            // then.
            if (closing) return;
            if (valid) await Finish(true);
            else { ClearCode(); ShowFeedback("Wrong Password\nPlease re-try it again..."); }
        }
        catch (OperationCanceledException) when (closing || lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            if (closing) return;
            ClearCode();
            ShowFeedback("Unable to check authorization. Please try again.");
        }
        finally
        {
            validating = false;
            if (!closing)
            {
                // Input is re-enabled and fingerprint restarted only if the dialog is still open.
                keypad.IsEnabled = true; code.IsEnabled = true; FocusCode(); StartFingerprint();
            }
        }
    }

    private void StopFingerprint()
    {
        // Bumping the attempt counter makes every in-flight fingerprint callback stale, even one
        // whose token was already replaced.
        fingerprintAttempt++;
        var wait = fingerprintWait;
        fingerprintWait = null;
        wait?.Cancel();
    }

    private void StartFingerprint()
    {
        if (closing || validating || fingerprints is null
            || storeMasterPassword || digits.Length > 0 || fingerprintWait is not null) return;
        // Each attempt first awaits the previous one, so two reader helper processes never run at
        // once.
        var previous = fingerprintTask;
        var wait = new CancellationTokenSource();
        fingerprintWait = wait;
        fingerprintTask = VerifyFingerprint(previous, wait, ++fingerprintAttempt);
    }

    private async Task VerifyFingerprint(Task previous, CancellationTokenSource wait, int attempt)
    {
        var progress = new Progress<string>(text =>
        {
            if (IsCurrentFingerprintAttempt(wait, attempt))
            {
                feedbackTimer?.Stop();
                feedback.Text = text;
            }
        });
        try
        {
            // Awaiting previous can't throw, because VerifyFingerprint catches everything.
            await previous;
            if (!IsCurrentFingerprintAttempt(wait, attempt)) return;
            var helper = Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint",
                "OblaRo.Fingerprint.exe");
            // Run on the thread pool so the reader wait can't block the UI thread. Only a positive
            // match approves.
            var match = await Task.Run(() => FingerprintAccess.WaitForMatchAsync(fingerprints,
                new FingerprintReaderProcess(helper), FingerprintPurpose.Manager, progress, wait.Token));
            // Staleness is rechecked after the wait: a keypress or close may have happened
            // meanwhile.
            if (IsCurrentFingerprintAttempt(wait, attempt) && match is > 0) await Finish(true);
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
        }
        catch
        {
            if (IsCurrentFingerprintAttempt(wait, attempt))
                ShowFeedback("Fingerprint authorization is unavailable. Use an authorization key.");
        }
        finally
        {
            // Only clear the slot if a newer attempt hasn't already replaced it.
            if (ReferenceEquals(fingerprintWait, wait)) fingerprintWait = null;
            wait.Dispose();
        }
    }

    /// <summary>
    /// A callback counts only if it is the latest attempt, nothing cancelled it, the dialog is idle
    /// and open, and no digits are typed.
    /// </summary>
    private bool IsCurrentFingerprintAttempt(CancellationTokenSource wait, int attempt)
        => !closing && !validating && !wait.IsCancellationRequested && attempt == fingerprintAttempt
            && digits.Length == 0;

    private void ClearCode()
    {
        digits = ""; code.Text = ""; selectAll = false;
    }

    private void ShowFeedback(string message)
    {
        feedback.Text = message;
        // The timer is made once and restarted, so a new message gets a full 1400 ms before it
        // clears.
        if (feedbackTimer is null)
        {
            feedbackTimer = Dispatcher.CreateTimer();
            feedbackTimer.Interval = TimeSpan.FromMilliseconds(1400);
            feedbackTimer.Tick += ClearFeedback;
        }
        feedbackTimer.Start();
    }

    private void ClearFeedback(object? sender, EventArgs args)
    {
        feedbackTimer?.Stop();
        feedback.Text = "";
    }

    /// <summary>
    /// Focus is dispatched so it runs after the current focus change settles.
    /// </summary>
    private void FocusCode() => Dispatcher.Dispatch(() => { if (!closing) code.Focus(); });

    protected override void OnOpened()
    {
#if WINDOWS
        keyRoot = Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        if (keyRoot is not null) keyRoot.PreviewKeyDown += KeyPress;
#endif
        FocusCode();
        StartFingerprint();
    }

#if WINDOWS
    private void KeyPress(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // A React presentation routes keys through ReactKeyInput instead.
        if (UsesReactPresentation) return;
        bool Down(Windows.System.VirtualKey key)
            => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
                    & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        if (closing) return;
        if (storeMasterPassword)
        {
            if (validating) { e.Handled = true; return; }
            if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; _ = Submit(); }
            return;
        }
        // Alt and Windows-key chords pass through to the system.
        if (Down(Windows.System.VirtualKey.Menu) || Down(Windows.System.VirtualKey.LeftWindows)
            || Down(Windows.System.VirtualKey.RightWindows)) return;
        var key = (int)e.Key;
        e.Handled = true;
        if (validating) return;
        // Ctrl+A marks the whole code for replacement; other Ctrl chords are swallowed.
        if (Down(Windows.System.VirtualKey.Control)) { if (key == (int)Windows.System.VirtualKey.A) selectAll = true; return; }
        // Shifted top-row digits are symbols and are ignored. Numpad codes 96-105 map to '0'-'9'
        // by subtracting 48.
        if (key is >= 48 and <= 57 && !Down(Windows.System.VirtualKey.Shift)) Press(((char)key).ToString());
        else if (key is >= 96 and <= 105) Press(((char)(key - 48)).ToString());
        else if (key == 8) Press("⌫");
        else if (key == 13) _ = Submit();
    }
#endif

    private async Task Finish(bool value)
    {
        if (closing) return;
        // Set before awaiting dismissal so that re-entrant presses, scans or a second Finish do
        // nothing.
        closing = true;
        StopFingerprint();
        ClearCode();
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        StopFingerprint();
        lifetime.Cancel();
        feedbackTimer?.Stop();
        if (feedbackTimer is not null) feedbackTimer.Tick -= ClearFeedback;
#if WINDOWS
        if (keyRoot is not null) keyRoot.PreviewKeyDown -= KeyPress;
        keyRoot = null;
#endif
        ClearCode();
        // When closed without Finish, the caller receives false.
        if (!closing) { closing = true; answer.TrySetResult(false); }
    }
}
