using System.Diagnostics.CodeAnalysis;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

internal sealed class EbtBalanceDialog : PosModalView
{
    private readonly TenderKind kind;
    private readonly Func<IProgress<string>, CancellationToken,
        Task<(JalreraTerminalClient Client, JalreraTerminalSettings Settings)>> connect;
    private readonly Microsoft.Maui.Dispatching.IDispatcherTimer timer;
    private readonly Label status;
    private readonly VerticalStackLayout balances;
    private readonly ProgressBar waiting;
    private readonly PosButton close;
    /// <summary>
    /// Continuations of Answer run off this thread, so a caller awaiting it does not run inline
    /// inside OnClosed or Load's finally block.
    /// </summary>
    private readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource lifetime = new();
    private JalreraTerminalClient? client;
    private bool busy, closed, lifetimeDisposed;

    public Task<bool> Answer => answer.Task;

    public EbtBalanceDialog(
        TenderKind kind,
        Func<IProgress<string>, CancellationToken,
            Task<(JalreraTerminalClient Client, JalreraTerminalSettings Settings)>> connect)
    {
        this.kind = kind;
        this.connect = connect;

        var card = new VerticalStackLayout { Padding = 24, Spacing = 18 };
        card.Add(PosTheme.Text($"{TenderCheckout.Caption(kind)} Balance", 28, "#FFFFFF", true));
        card.Add(new Image
        {
            Source = kind == TenderKind.EbtFood ? "payment_ebtfood.png" : "payment_ebtcash.png",
            HeightRequest = 115, Aspect = Aspect.AspectFit
        });
        status = PosTheme.Text("Connecting…", 20, "#C4D7E8");
        card.Add(status);
        waiting = new ProgressBar { IsVisible = true, ProgressColor = AppAppearance.Accent, HeightRequest = 8 };
        waiting.HandlerChanged += (_, _) =>
        {
#if WINDOWS
            if (waiting.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar platform)
                platform.IsIndeterminate = true;
#endif
        };
        card.Add(waiting);
        balances = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(0, 0, 24, 0) };
        card.Add(new ScrollView { Content = balances, HeightRequest = 210 });
        close = new PosButton("Cancel", "red", null, 20, () => _ = Cancel()) { HeightRequest = 56 };
        card.Add(close);
        timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += Tick;
        SetCard(card, 700);
    }

    /// <summary>
    /// This is fire-and-forget; Load catches every exception itself, so nothing escapes unobserved.
    /// </summary>
    protected override void OnOpened() => _ = Load();

    private void Tick(object? sender, EventArgs e)
    {
        // Terminal progress is polled only while an inquiry is in flight and a client exists.
        if (!busy || client is null) return;
        JalreraProgress progress;
        try
        {
            // If reading Progress throws, the result may still arrive, so cancelling is blocked
            // rather than the dialog giving up.
            progress = client.Progress;
        }
        catch (Exception)
        {
            close.IsEnabled = false;
            status.Text = "Waiting for the terminal result…";
            return;
        }
        status.Text = progress.Message;
        close.IsEnabled = progress.CanCancel;
        close.Caption = progress.CancelRequested ? "Cancelling…" : "Cancel";
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "The sale flow owns detailed error reporting; this modal ensures terminal state is released.")]
    private async Task Load()
    {
        // While busy is set, OnClosed leaves disposal to Load's finally, so the client and token
        // are not released while still in use.
        busy = true;
        try
        {
            (client, var settings) = await connect(new Progress<string>(message =>
            {
                // Progress<T> posts back to the captured context, so a message can land after the
                // dialog has closed.
                if (!closed) status.Text = message;
            }), lifetime.Token);
            // The terminal's progress is polled only while this inquiry runs.
            timer.Start();
            var result = await client.ReadEbtBalanceAsync(kind, lifetime.Token);
            // The dialog may have closed during either await, and its views must not be filled
            // after that.
            if (closed) return;
            balances.Children.Clear();
            Add("Cash Balance", result.Cash, kind == TenderKind.EbtCash);
            Add("Food Balance", result.Food, kind == TenderKind.EbtFood);
            status.Text = "Balance inquiry complete. Close this window when finished.";
            waiting.IsVisible = false;
        }
        catch (Exception exc)
        {
            if (!closed) status.Text = UserFacingMessages.Text(exc.Message);
        }
        finally
        {
            busy = false;
            // A Cancel pressed during the inquiry disabled the button; once it ends, Cancel closes.
            timer.Stop();
            close.IsEnabled = true;
            close.Caption = "Cancel";
            // This is the deferred half of OnClosed's cleanup: closing while busy skipped disposal
            // and the answer.
            if (closed)
            {
                client?.Dispose();
                client = null;
                ReleaseLifetime();
                answer.TrySetResult(false);
            }
        }
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "The balance result is already authoritative; an abort failure is secondary.")]
    private async Task Cancel()
    {
        // During an inquiry, Cancel only asks the terminal to abort. Load's completion then shows
        // the outcome, and the dialog stays open.
        if (busy && client is not null)
        {
            close.IsEnabled = false;
            status.Text = "Cancelling EBT balance inquiry…";
            await Task.Run(client.RequestCancelBeforeCard);
            return;
        }
        timer.Stop();
        client?.Dispose();
        client = null;
        ReleaseLifetime();
        answer.TrySetResult(false);
        _ = DismissAsync();
    }

    /// <summary>
    /// Both Load's finally and Cancel/OnClosed can reach this, so the flag keeps the token source
    /// from being disposed twice.
    /// </summary>
    private void ReleaseLifetime()
    {
        if (lifetimeDisposed) return;
        lifetimeDisposed = true;
        lifetime.Dispose();
    }

    protected override void OnClosed()
    {
        closed = true;
        timer.Stop();
        timer.Tick -= Tick;
        // Cancelling here lets an awaiting Load finish. Disposal waits until the token is no
        // longer in use. Cancel may already have disposed it after the inquiry finished.
        if (!lifetimeDisposed) lifetime.Cancel();
        if (!busy)
        {
            client?.Dispose();
            client = null;
            ReleaseLifetime();
            answer.TrySetResult(false);
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the separator: 12.5 becomes "12.50", and null becomes "Not
    /// returned".
    /// </summary>
    internal static string Format(decimal? value) =>
        value?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "Not returned";

    /// <summary>
    /// The "$" is omitted when no value was returned, so the line reads "Cash Balance  Not
    /// returned".
    /// </summary>
    private void Add(string caption, decimal? value, bool selected) =>
        balances.Add(PosTheme.Text(caption + (value is null ? "  " : "  $") + Format(value),
            selected ? 34 : 24, selected ? "#A8D7F5" : "#C4D7E8", selected));
}
