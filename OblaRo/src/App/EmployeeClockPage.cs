using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Storage;

namespace OblaRo.App;

/// <summary>
/// Modal time-clock dialog. Answer completes once: the confirmed entry after a saved clock action,
/// or null on cancel or close. A journaled entry that is still pending locks the dialog to that
/// same action until the server confirms it.
/// </summary>
internal sealed class EmployeeClockPage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so awaiting Answer never runs caller code inside Finish or
    /// OnClosed.
    /// </summary>
    readonly TaskCompletionSource<EmployeeClockEntry?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly FirebirdSaleGateway gateway;
    readonly SqliteSaleStore journal;
    readonly int station;
    readonly Entry code;
    readonly Label feedback;
    readonly Grid keys;
    readonly PosButton clockIn, clockOut, cancel;
    /// <summary>
    /// Set once a command is journaled or found in the journal. While set, the keypad is locked and
    /// only the matching action can be retried.
    /// </summary>
    EmployeeClockCommand? pending;
    Task fingerprintTask = Task.CompletedTask;
    CancellationTokenSource? fingerprintWait;
    int? fingerprintEmployee;
    DateTimeOffset fingerprintVerifiedAt;
    /// <summary>
    /// Generation counter. StopFingerprint bumps it, so any read still running from an older
    /// attempt sees a mismatch and drops its result.
    /// </summary>
    int fingerprintAttempt;
    string digits = "";
    /// <summary>
    /// Escape (27) is filtered out here, so it never reaches Press.
    /// </summary>
    internal override Action<int>? ReactKeyInput => key => { if (key != 27) Press(key); };
    public Task<EmployeeClockEntry?> Answer => answer.Task;
    bool busy, closing;

    public EmployeeClockPage(FirebirdSaleGateway gateway, SqliteSaleStore journal, int station)
    {
        this.gateway = gateway; this.journal = journal; this.station = station;
        var layout = new VerticalStackLayout { Padding = 24, Spacing = 12 };
        layout.Add(PosTheme.Text("Employee time clock", 28, "#FFFFFF", true));
        layout.Add(PosTheme.Text("Enter your key, then choose Clock In or Clock Out.", 17, "#A8C8DE"));
        code = new Entry
        {
            IsReadOnly = true,
            IsPassword = true,
            Placeholder = "Employee key",
            Keyboard = Keyboard.Numeric,
            FontSize = 30,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#A8C8DE"),
            BackgroundColor = PosTheme.C("#18374F"),
            MinimumHeightRequest = 65
        };
        code.Unfocused += (_, _) => FocusCode();
        layout.Add(code);

        keys = new Grid { HeightRequest = 280, ColumnSpacing = 8, RowSpacing = 8 };
        for (var i = 0; i < 3; i++) keys.ColumnDefinitions.Add(new() { Width = GridLength.Star });
        for (var i = 0; i < 4; i++) keys.RowDefinitions.Add(new() { Height = GridLength.Star });
        string[] labels = ["7", "8", "9", "4", "5", "6", "1", "2", "3"];
        for (var i = 0; i < labels.Length; i++)
        {
            var value = labels[i][0];
            keys.Add(new PosButton(labels[i], "slate", null, 28, () => Press(value)), i % 3, i / 3);
        }
        keys.Add(new PosButton("Clear", "red", null, 18, () => Press(-1)), 0, 3);
        keys.Add(new PosButton("0", "slate", null, 28, () => Press((int)'0')), 1, 3);
        keys.Add(new PosButton("Delete", "purple", null, 18, () => Press(127)), 2, 3);
        layout.Add(keys);

        feedback = PosTheme.Text("Your sale stays open while you clock in or out.", 16, "#A8C8DE");
        feedback.HeightRequest = 58; feedback.MaxLines = 3; feedback.LineBreakMode = LineBreakMode.WordWrap;
        layout.Add(feedback);

        var buttons = new Grid { ColumnSpacing = 10 };
        buttons.ColumnDefinitions.Add(new() { Width = GridLength.Star });
        buttons.ColumnDefinitions.Add(new() { Width = GridLength.Star });
        clockIn = new PosButton("Clock In", "green", null, 21, () => Submit(EmployeeClockAction.In)) { HeightRequest = 64 };
        clockOut = new PosButton("Clock Out", "blue", null, 21, () => Submit(EmployeeClockAction.Out)) { HeightRequest = 64 };
        buttons.Add(clockIn); buttons.Add(clockOut, 1, 0);
        layout.Add(buttons);
        cancel = new PosButton("Cancel", "slate", null, 18, () => Finish(null)) { HeightRequest = 52 };
        layout.Add(cancel);
        SetCard(layout, 540);
    }

    /// <summary>
    /// Keys: -1 clears, 127 deletes one digit, '0'..'9' append up to 17 digits, and 13 only shows a
    /// hint. Any edit drops a verified fingerprint, so key and fingerprint are never combined.
    /// </summary>
    void Press(int key)
    {
        if (busy || closing || pending is not null) return;
        var changed = key == -1 || key == 127 || key is >= '0' and <= '9';
        if (changed)
        {
            StopFingerprint();
            fingerprintEmployee = null;
            feedback.TextColor = PosTheme.C("#A8C8DE");
            feedback.Text = "Enter your key, then choose Clock In or Clock Out.";
        }
        if (key == -1) digits = "";
        else if (key == 127 && digits.Length > 0) digits = digits[..^1];
        else if (key is >= '0' and <= '9' && digits.Length < 17) digits += (char)key;
        else if (key == 13) feedback.Text = "Choose Clock In or Clock Out.";
        code.Text = digits;
        FocusCode();
        // Fingerprint reading restarts only when an edit leaves the key empty. Pressing Enter
        // alone does not restart it.
        if (changed && digits.Length == 0) StartFingerprint();
    }

    /// <summary>
    /// Reads the employee card, then journals the command before sending it. A retry after a
    /// timeout resends the same command instead of creating a second entry.
    /// </summary>
    async Task Submit(EmployeeClockAction action)
    {
        // When an entry is pending, only the button for its own action gets through.
        if (busy || closing || pending is not null && pending.Action != action) return;
        // A fingerprint match counts only for one minute. After that the finger must be read
        // again.
        if (fingerprintEmployee is not null &&
            DateTimeOffset.UtcNow - fingerprintVerifiedAt > TimeSpan.FromMinutes(1))
        {
            fingerprintEmployee = null;
            feedback.Text = "Place your finger on the reader again before clocking in or out.";
            StartFingerprint();
            return;
        }
        if (digits.Length == 0 && fingerprintEmployee is null)
        {
            feedback.Text = "Enter your employee key or place your finger on the reader.";
            FocusCode();
            return;
        }
        busy = true;
        StopFingerprint();
        SetEnabled();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            if (pending is null)
            {
                // The fingerprint takes precedence over typed digits. Press clears
                // fingerprintEmployee on any edit, so both are never set together.
                var card = await Task.Run(() => fingerprintEmployee is { } employee
                    ? gateway.ReadEmployeeClockByFingerprintAsync(employee, station, timeout.Token)
                    : gateway.ReadEmployeeClockAsync(digits, timeout.Token));
                // An unconfirmed entry already journaled for this employee is resent before any
                // new one, even if it is for a different action.
                pending = await Task.Run(() => journal.ReadPendingClock(gateway.TargetId, card.EmployeeId));
                if (pending is null)
                {
                    var request = new EmployeeClockCommand(Guid.NewGuid(), gateway.TargetId, card, action,
                        EmployeeClockRules.LocalSecond(DateTime.Now));
                    // Runs before the journal write, so a command that Plan rejects is never
                    // saved.
                    EmployeeClockRules.Plan(request);
                    await Task.Run(() => journal.SavePendingClock(request));
                    pending = request;
                }
                else feedback.Text = "Checking the saved " +
                    (pending.Action == EmployeeClockAction.In ? "clock-in" : "clock-out") +
                    " before any new time entry.";
            }
            // Copied into a local so the Task.Run lambda sends this exact command even if pending
            // changes later.
            var operation = pending;
            var card2 = await Task.Run(() => fingerprintEmployee is { } employee
                ? gateway.ClockChangeAsync("", employee, operation, station, timeout.Token)
                : gateway.ClockChangeAsync(digits, null, operation, station, timeout.Token));
            await Task.Run(() => journal.ConfirmClock(operation, card2));
            // busy is cleared before Finish, because Finish returns early while busy is set.
            busy = false;
            await Finish(card2);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or SaleConflictException)
        {
            feedback.Text = UserFacingMessages.Text(ex.Message);
        }
        catch (OperationCanceledException) when (pending is not null)
        {
            feedback.Text = "The time entry was not confirmed. Check this same operation before entering another one.";
        }
        catch (OperationCanceledException)
        {
            feedback.Text = "Time clock did not respond. Please try again.";
        }
        catch (Exception)
        {
            feedback.Text = "The time entry was not confirmed. Check this operation before entering another one.";
        }
        finally
        {
            busy = false;
            if (!closing)
            {
                // Relabels the locked action as a retry of the saved entry.
                if (pending is not null)
                {
                    (pending.Action == EmployeeClockAction.In ? clockIn : clockOut).Caption = "Check saved entry";
                    cancel.Caption = "Close";
                }
                SetEnabled(); FocusCode(); 
            }
        }
    }

    void StopFingerprint()
    {
        // Bumping first makes any read still running discard its result, even if its callback
        // fires before cancellation is seen.
        fingerprintAttempt++;
        var wait = fingerprintWait; fingerprintWait = null;
        wait?.Cancel();
    }

    void StartFingerprint()
    {
        // Only one reader runs at a time, and only while nothing is typed and no fingerprint is
        // verified.
        if (closing || busy || digits.Length > 0 || fingerprintEmployee is not null || fingerprintWait is not null) return;
        var previous = fingerprintTask;
        var wait = new CancellationTokenSource();
        fingerprintWait = wait;
        // Chains on the previous task, so a new read waits until the old helper process has
        // finished.
        fingerprintTask = ReadFingerprint(previous, wait, ++fingerprintAttempt);
    }

    async Task ReadFingerprint(Task previous, CancellationTokenSource wait, int attempt)
    {
        var progress = new Progress<string>(text =>
        {
            // Progress from a stale or cancelled attempt is ignored, so old reader messages never
            // overwrite current feedback.
            if (closing || busy || attempt != fingerprintAttempt || digits.Length > 0 || fingerprintEmployee is not null ||
                wait.IsCancellationRequested) return;
            feedback.Text = text;
            feedback.TextColor = PosTheme.C(text.StartsWith("Reader ready", StringComparison.Ordinal) ? "#8ADCB7" :
                text.Contains("unavailable", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("not recognized", StringComparison.OrdinalIgnoreCase) ? "#FFBD9C" : "#A8C8DE");
        });
        try
        {
            await previous;
            while (!closing && !busy && !wait.IsCancellationRequested && attempt == fingerprintAttempt && digits.Length == 0 &&
                fingerprintEmployee is null)
            {
                var access = gateway.ClockFingerprints(station);
                var helper = Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint",
                    "OblaRo.Fingerprint.exe");
                var id = await Task.Run(() => FingerprintAccess.WaitForMatchAsync(access,
                    new FingerprintReaderProcess(helper), FingerprintPurpose.TimeClock, progress, wait.Token));
                if (closing || busy || wait.IsCancellationRequested || attempt != fingerprintAttempt ||
                    digits.Length > 0 || fingerprintEmployee is not null || !id.HasValue) return;
                // With an entry pending, a different employee's finger is refused and the reader
                // keeps waiting.
                if (pending is not null && pending.Expected.EmployeeId != id.Value)
                {
                    feedback.Text = "Place the saved time entry employee's finger on the reader.";
                    await Task.Delay(900, wait.Token);
                    continue;
                }
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(wait.Token);
                // The card lookup gets its own 10-second limit. Cancelling the wait still cancels
                // it.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var card = await Task.Run(() => gateway.ReadEmployeeClockByFingerprintAsync(id.Value, station, timeout.Token));
                // The state is checked again after the await, because a keypress or Submit may
                // have run meanwhile.
                if (closing || busy || wait.IsCancellationRequested || attempt != fingerprintAttempt ||
                    digits.Length > 0 || fingerprintEmployee is not null) return;
                fingerprintEmployee = id;
                fingerprintVerifiedAt = DateTimeOffset.UtcNow;
                feedback.Text = card.Name + " · Fingerprint verified. Choose Clock In or Clock Out.";
                feedback.TextColor = PosTheme.C("#8ADCB7");
                return;
            }
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested) { }
        catch
        {
            if (!closing && !busy && !wait.IsCancellationRequested && digits.Length == 0 &&
                attempt == fingerprintAttempt && fingerprintEmployee is null)
            {
                feedback.Text = "Fingerprint verification is unavailable. Use your employee key.";
                feedback.TextColor = PosTheme.C("#FFBD9C");
            }
        }
        finally
        {
            // Cleared only if no newer attempt has replaced this source.
            if (ReferenceEquals(fingerprintWait, wait)) fingerprintWait = null;
            wait.Dispose();
        }
    }

    void SetEnabled()
    {
        keys.IsEnabled = !busy && pending is null;
        cancel.IsEnabled = !busy;
        clockIn.IsEnabled = !busy && (pending is null || pending.Action == EmployeeClockAction.In);
        clockOut.IsEnabled = !busy && (pending is null || pending.Action == EmployeeClockAction.Out);
    }

    void FocusCode() => Dispatcher.Dispatch(() => { if (!closing && !busy) code.Focus(); });

#if WINDOWS
    Microsoft.UI.Xaml.UIElement? keyRoot;
#endif
    protected override void OnOpened()
    {
#if WINDOWS
        if (Handler?.PlatformView is Microsoft.UI.Xaml.UIElement element)
        {
            keyRoot = element;
            keyRoot.PreviewKeyDown += KeyPress;
        }
#endif
        FocusCode();
        StartFingerprint();
    }

#if WINDOWS
    void KeyPress(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        static bool Down(Windows.System.VirtualKey k) => (Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(k) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Shortcut combinations are left to the system. While the React presentation is active,
        // ReactKeyInput handles keys instead.
        if (UsesReactPresentation || closing || Down(Windows.System.VirtualKey.Control) ||
            Down(Windows.System.VirtualKey.Menu) || Down(Windows.System.VirtualKey.LeftWindows) ||
            Down(Windows.System.VirtualKey.RightWindows)) return;
        var raw = (int)e.Key;
        // Top-row digits count only without Shift, so symbols are not read as digits. Numpad 0..9
        // maps to '0'..'9'. Other keys become 0, which Press ignores.
        var value = raw is >= '0' and <= '9' && !Down(Windows.System.VirtualKey.Shift) ? raw :
            raw is >= (int)Windows.System.VirtualKey.NumberPad0 and <= (int)Windows.System.VirtualKey.NumberPad9 ?
                raw - (int)Windows.System.VirtualKey.NumberPad0 + '0' :
            raw switch { (int)Windows.System.VirtualKey.Enter => '\r', (int)Windows.System.VirtualKey.Back => 127, _ => 0 };
        // Every key is marked handled, even ignored ones, so the read-only entry never takes typed
        // text.
        e.Handled = true;
        Press(value);
    }
#endif

    async Task Finish(EmployeeClockEntry? value)
    {
        // Closing is refused while a save is running, so a request in flight is never abandoned.
        if (closing || busy) return;
        closing = true; StopFingerprint(); digits = ""; code.Text = ""; pending = null;
        await DismissAsync(); answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        StopFingerprint();
#if WINDOWS
        if (keyRoot is not null) { keyRoot.PreviewKeyDown -= KeyPress; keyRoot = null; }
#endif
        digits = ""; code.Text = ""; pending = null; fingerprintEmployee = null;
        // Covers closes that do not come through Finish, so Answer always completes.
        if (!closing) { closing = true; answer.TrySetResult(null); }
    }
}
