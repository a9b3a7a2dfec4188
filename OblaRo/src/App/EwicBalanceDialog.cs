using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// One eWIC balance inquiry as the dialog shows it: the program and catalog version read for the
/// card's BIN, the terminal's balance, the APL categories, the basket estimate and the terminal used.
/// </summary>
internal sealed record EwicBalanceView(EwicProgram Program, EwicCatalogVersion Version, JalreraEwicBalance Balance,
    IReadOnlyDictionary<string, EwicCategory> Categories, EwicBasket Basket, JalreraTerminalSettings Terminal);

/// <summary>
/// Modal that connects to the JALRERA terminal, reads the eWIC balance, resolves it into an eligible
/// basket and completes Answer with that view, or null when cancelled, failed or closed.
/// </summary>
internal sealed class EwicBalanceDialog : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously so awaiting callers do not resume inline inside Finish or
    /// OnClosed while the dialog is still dismissing.
    /// </summary>
    readonly TaskCompletionSource<EwicBalanceView?> answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    readonly Func<IProgress<string>, CancellationToken,
        Task<(JalreraTerminalClient Client, JalreraTerminalSettings Settings)>> connect;

    readonly Func<JalreraEwicBalance, JalreraTerminalSettings, Task<EwicBalanceView?>> resolve;
    readonly CancellationTokenSource lifetime = new();
    readonly Label status;
    readonly VerticalStackLayout rows;
    readonly TenderReviewPanelLayout? panel;
    readonly PosButton cancel;
    readonly PosButton next;

    readonly ProgressBar progress;
    readonly IDispatcherTimer timer;
    readonly bool forPayment;
    JalreraTerminalClient? client;
    EwicBalanceView? result;
    /// <summary>
    /// True only while a terminal request is in flight; Finish refuses to close and OnClosed defers
    /// cleanup to Load's finally while it is set.
    /// </summary>
    bool busy;
    bool closed;
    /// <summary>
    /// Guards against disposing the lifetime source twice, since both OnClosed and Load's finally
    /// can release it.
    /// </summary>
    bool lifetimeDisposed;

    public Task<EwicBalanceView?> Answer => answer.Task;
    internal override bool UsesTenderPanel { get; }

    public EwicBalanceDialog(
        bool forPayment,
        Func<IProgress<string>, CancellationToken,
        Task<(JalreraTerminalClient Client, JalreraTerminalSettings Settings)>> connect,
        Func<JalreraEwicBalance, JalreraTerminalSettings, Task<EwicBalanceView?>> resolve,
        bool embeddedPanel = false)
    {
        UsesTenderPanel = embeddedPanel;
        this.forPayment = forPayment;
        this.connect = connect;
        this.resolve = resolve;

        if (embeddedPanel)
        {
            panel = new TenderReviewPanelLayout(
                TenderKind.Ewic,
                $"{(forPayment ? "eWIC Payment · Check benefits" : "eWIC · Benefit balance")}",
                "Connecting…",
                "Continue to authorization",
                () => Finish(result),
                () => _ = Cancel());
            status = panel.Information;
            progress = panel.Waiting;
            progress.IsVisible = true;
            next = panel.Primary;
            next.IsVisible = forPayment;
            next.IsEnabled = false;
            cancel = panel.Cancel;
            SetTenderPanel(panel, panel.ApplyScale);
        }
        else
        {
            VerticalStackLayout panel = new() { Padding = 24, Spacing = 14 };
            panel.Add(PosTheme.Text($"{(forPayment ? "eWIC Payment · Check benefits" : "eWIC · Benefit balance")}", 27, "#FFFFFF", true));
            status = PosTheme.Text("Connecting…", 18, "#C4D7E8");
            panel.Add(status);
            progress = new ProgressBar { IsVisible = true, ProgressColor = AppAppearance.Accent, HeightRequest = 8 };
            // The indeterminate animation can only be set on the native WinUI control, which
            // exists once the handler is attached.
            progress.HandlerChanged += (_, _) =>
            {
#if WINDOWS
                if (progress.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native)
                    native.IsIndeterminate = true;
#endif
            };
            panel.Add(progress);
            rows = new() { Spacing = 8, Padding = new Thickness(0, 0, 24, 0) };
            panel.Add(new ScrollView { Content = rows, HeightRequest = 320 });
            next = new PosButton("Continue to authorization", "green", null, 19, () => Finish(result))
            { HeightRequest = 55, IsVisible = forPayment, IsEnabled = false };
            panel.Add(next);
            cancel = new PosButton("Cancel", "red", null, 19, () => _ = Cancel()) { HeightRequest = 55 };
            panel.Add(cancel);
            SetCard(panel, 870);
        }

        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += Tick;
    }

    protected override void OnOpened() => _ = Load();

    /// <summary>
    /// Polls the client's progress every 100 ms during the balance request, mirroring its message
    /// and whether it can be cancelled now.
    /// </summary>
    void Tick(object? sender, EventArgs e)
    {
        if (!busy || client is null) return;
        var snapshot = client.Progress;
        status.Text = snapshot.Message;
        cancel.IsEnabled = snapshot.CanCancel;
    }

    async Task Load()
    {
        try
        {
            // Progress callbacks may arrive off the UI thread, so status updates are dispatched;
            // UpdateStatus ignores them after close.
            var connection = await connect(new Progress<string>(value => Dispatcher.Dispatch(() => UpdateStatus(value))), lifetime.Token);
            client = connection.Client;
            // Set before the request so Cancel forwards to the terminal instead of asking to close
            // the dialog.
            busy = true;
            timer.Start();

            var balance = await client.ReadEwicBalanceAsync(lifetime.Token);
            busy = false;
            panel?.ShowCompletedStep("PINPAD connected");
            panel?.ShowCompletedStep("Saved merchant record");
            panel?.ShowCompletedStep("Request sent");
            status.Text = "Plenty-to-online request completed. Finalizing balance information…";
            // A null view closes the dialog with no result.
            result = await resolve(balance, connection.Settings);
            if (result is null)
            {
                await Finish(null);
                return;
            }
            Display(result);
            next.IsVisible = true;
            // Continue is enabled only for 1 to 50 item groups, for example 51 groups leaves it
            // disabled and asks to split the basket.
            next.IsEnabled = result.Basket.Items.Count > 0 && result.Basket.Items.Count <= 50;
            if (result.Basket.Items.Count > 50)
                status.Text = "eWIC PINPAD accepts up to 50 item groups per request. Split the basket before continuing.";
            else status.Text = forPayment ? "Review the eligible basket, then continue." : "Balance information saved. No benefits were removed from the card.";
        }
        catch (Exception error)
        {
            panel?.MarkCurrentRequestFailed();
            status.Text = error is OperationCanceledException ? "Lookup cancelled." :
                UserFacingMessages.PaymentFailure(null, error.Message);
            next.IsVisible = true;
            // Only InvalidOperationException in a payment flow allows continuing; Continue then
            // passes result, which may still be null.
            next.IsEnabled = forPayment && error is InvalidOperationException;
            next.Caption = next.IsEnabled ? "Continue to authorization" : "Close";
        }
        finally
        {
            busy = false;
            timer.Stop();
            client?.Dispose();
            client = null;
            progress.IsVisible = false;
            cancel.IsEnabled = true;
            cancel.Caption = next.IsEnabled && forPayment ? "Cancel" : "Close";
            // If the dialog closed during the request, OnClosed skipped cleanup because busy was
            // set, so the answer and lifetime source are settled here.
            if (closed)
            {
                ReleaseLifetime();
                answer.TrySetResult(null);
            }
        }
    }

    void Display(EwicBalanceView view)
    {
        if (panel is not null) panel.ClearRows();
        else rows.Clear();
        status.Text = $"{view.Program.Description} · BIN {view.Balance.Bin} · **** {view.Balance.LastFour}\nRef {view.Balance.Reference}" +
            $"{(view.Balance.Expires is { } expiry ? $" · Benefits expire {expiry:MM/dd/yyyy}" : "")}";
        if (view.Balance.Expires is { } expiryDate && expiryDate < DateOnly.FromDateTime(DateTime.Today))
            status.Text += "\nThese benefits have expired.";
        // Each benefit must match exactly one basket Remaining entry by category and subcategory,
        // or Single throws.
        foreach (var benefit in view.Balance.Benefits)
        {
            string key = $"{benefit.Category}/{benefit.Subcategory}";
            view.Categories.TryGetValue(key, out var item);
            decimal allocated = view.Basket.Remaining.Single(value =>
                value.Category == benefit.Category && value.Subcategory == benefit.Subcategory).Available;
            // The basket's share is Available minus what remains, for example 4.00 available and
            // 1.50 remaining shows 2.50 in this basket.
            AddRow($"{key}  {item?.SubName ?? "Unknown category"}\n{benefit.Available:0.00} {item?.Unit} available  ·  {benefit.Available - allocated:0.00} in this basket  ·  {allocated:0.00} remaining", 17, "#C4D7E8");
        }
        AddRow($"Eligible basket: ${view.Basket.Total:0.00} · {view.Basket.Items.Count} items", 22, "#A8D7F5", true);
        foreach (var allocation in view.Basket.Items)
            AddRow($"{allocation.Description}\n{allocation.Item.Category}/{allocation.Item.Subcategory} · {allocation.Quantity:0.00} × ${allocation.Price:0.00} = ${allocation.Amount:0.00}", 17, "#C4D7E8");
        if (view.Basket.Items.Count > 50)
            AddRow("PINPAD accepts up to 50 eWIC item groups per request. Reduce this basket before continuing.", 18, "#FFA94D", true);
    }

    void AddRow(string text, double size, string color, bool bold = false)
    {
        // The embedded panel keeps its own default colour and only takes the orange warning colour
        // explicitly.
        if (panel is not null) panel.AddRow(text, size, color == "#FFA94D" ? PosTheme.C(color) : null, bold);
        else rows.Add(PosTheme.Text(text, size, color, bold));
    }

    /// <summary>
    /// While busy only a terminal cancellation is requested and the dialog stays open; otherwise
    /// the user must confirm before closing.
    /// </summary>
    async Task Cancel()
    {
        if (busy)
        {
            cancel.IsEnabled = false;
            cancel.Caption = "Cancelling…";
            _ = client?.RequestCancelBeforeCard();
            return;
        }
        bool cancelled = await ConfirmCancelAsync(
            "Cancel eWIC request?",
            "This action cannot be undone.\n\nYour card benefits will not be updated only if you cancel now.");
        if (cancelled) await Finish(null);
    }
    async Task<bool> ConfirmCancelAsync(string title, string message)
    {
        var confirm = new PosChoiceDialog(title, message, ["Cancel request", "Go back"], "Go back");
        await ShowChildDialogAsync(confirm);
        return await confirm.Answer == "Cancel request";
    }
    async Task Finish(EwicBalanceView? value)
    {
        // Closing is refused during a request so the client is never disposed under a running
        // call.
        if (busy || closed) return;
        closed = true;
        answer.TrySetResult(value);
        await DismissAsync();
    }

    void ReleaseLifetime()
    {
        if (lifetimeDisposed) return;
        lifetimeDisposed = true;
        lifetime.Dispose();
    }

    /// <summary>
    /// Cancels the lifetime token for any pending connect; with a request still running, the answer
    /// and disposal are left to Load's finally.
    /// </summary>
    protected override void OnClosed()
    {
        closed = true;
        timer.Stop();
        timer.Tick -= Tick;
        lifetime.Cancel();
        if (!busy)
        {
            client?.Dispose();
            client = null;
            ReleaseLifetime();
            answer.TrySetResult(null);
        }
    }

    void UpdateStatus(string value)
    {
        if (!closed) status.Text = value;
    }
}
