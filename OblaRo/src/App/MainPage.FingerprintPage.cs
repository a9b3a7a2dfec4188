/*
 * Runs a fingerprint check for sign-in, manager approval or the time clock, and resolves Answer
 * with the matched id or null. OnOpened starts Read, which calls
 * FingerprintAccess.AuthenticateAsync on a background thread against a reader helper executable in
 * the app folder and relays its progress text to the status label. A positive id finishes the
 * page; any other result leaves it open with an error and re-enables Try again. Finish and
 * OnClosed share the closing flag and the lifetime token, so either one cancels a running read and
 * only the first sets Answer.
 */
namespace OblaRo.App;

using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;

/// <summary>USB fingerprint authentication overlay. Matching is delegated to an external reader helper process.</summary>
internal sealed class FingerprintPage : PosModalView
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource<int?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IFingerprintAccess access;
    private readonly FingerprintPurpose purpose;
    private readonly Label status;
    private readonly ActivityIndicator activity;
    private readonly PosButton retry;
    /// <summary>
    /// closing marks a page that is finishing; busy marks a read in progress, so Read never
    /// overlaps itself.
    /// </summary>
    private bool closing;
    private bool busy;

    public Task<int?> Answer => answer.Task;

    public FingerprintPage(IFingerprintAccess access, FingerprintPurpose purpose = FingerprintPurpose.SignIn)
    {
        this.access = access;
        this.purpose = purpose;
        var content = new VerticalStackLayout { Padding = 26, Spacing = 16 };
        content.Add(PosTheme.Text(purpose switch
        {
            FingerprintPurpose.Manager => "Manager fingerprint",
            FingerprintPurpose.TimeClock => "Time clock fingerprint",
            _ => "Fingerprint sign-in",
        }, 26, "#EAF6FF", true));
        content.Add(new Image
        {
            Source = "pos_fingerprint.png",
            HeightRequest = 100,
            WidthRequest = 100,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 10),
        });
        content.Add(PosTheme.Text(
            purpose == FingerprintPurpose.Manager
                ? "Place an authorized manager's finger on the reader."
                : "Place your finger on the reader to verify your identity.",
            17, "#A8C8DE"));
        activity = new ActivityIndicator { Color = PosTheme.C("#49BDEC"), HeightRequest = 30 };
        content.Add(activity);
        status = PosTheme.Text("Preparing fingerprint reader…", 17, "#A8C8DE", true);
        status.VerticalTextAlignment = TextAlignment.Center;
        content.Add(new ScrollView { Content = status, HeightRequest = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Default });
        // Try again starts disabled and is enabled only after an attempt ends while the page is
        // still open.
        retry = new PosButton("Try again", "blue", "fingerprint", 18, clicked: () => _ = Read())
        { HeightRequest = 54, IsEnabled = false };
        content.Add(retry);
        content.Add(new PosButton("Use access key / Exit", "slate", fontSize: 18, clicked: () => _ = Finish(null)) { HeightRequest = 54 });
        SetCard(content, 490);
    }

    protected override void OnOpened() => _ = Read();

    private async Task Read()
    {
        if (closing || busy)
            return;
        busy = true;
        retry.IsEnabled = false;
        activity.IsRunning = true;
        status.TextColor = PosTheme.C("#A8C8DE");
        status.Text = "Loading registered fingerprints…";
        // The attempt ends on page close or after 65 seconds, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(65));
        // Progress<T> created here posts its callbacks to the UI context, so label updates from
        // the background work are safe; text beginning "Reader ready" turns green.
        var progress = new Progress<string>(text =>
        {
            if (closing)
                return;
            status.Text = text;
            status.TextColor = PosTheme.C(text.StartsWith("Reader ready", StringComparison.Ordinal) ? "#8ADCB7" : "#A8C8DE");
        });
        try
        {
            string executable = Path.Combine(AppContext.BaseDirectory, "Devices", "Fingerprint", "OblaRo.Fingerprint.exe");
            int? id = await Task.Run(() => FingerprintAccess.AuthenticateAsync(access, new FingerprintReaderProcess(executable), this.purpose, progress, timeout.Token));
            // The page may have closed while the read was awaited, so the result is dropped.
            if (closing)
                return;
            // Null, zero and negative ids all count as not recognized.
            if (id is > 0)
                await Finish(id);
            else
            {
                status.Text = "Fingerprint not recognized or access denied. Try again or use your access key.";
                status.TextColor = PosTheme.C("#FF7884");
            }
        }
        catch (OperationCanceledException) when (closing)
        {
        }
        catch (Exception exception)
        {
            if (!closing)
            {
                // Only IOException and InvalidOperationException messages are shown to the user;
                // any other error, including the cancellation from the 65-second timeout, falls
                // here with the generic text.
                status.Text = exception is IOException or InvalidOperationException
                    ? UserFacingMessages.Text(exception.Message)
                    : "The fingerprint reader is unavailable. Try again or use your access key.";
                status.TextColor = PosTheme.C("#FF7884");
            }
        }
        finally
        {
            // busy is cleared on every path so a later Try again can start a new read.
            busy = false;
            activity.IsRunning = false;
            if (!closing)
                retry.IsEnabled = true;
        }
    }

    private async Task Finish(int? id)
    {
        if (closing)
            return;
        closing = true;
        // Cancelling before awaiting dismissal stops the in-flight read and any further progress
        // updates.
        lifetime.Cancel();
        await DismissAsync();
        answer.TrySetResult(id);
    }

    protected override void OnClosed()
    {
        // OnClosed always cancels; reaching it without closing set means an outside close,
        // answered with null.
        lifetime.Cancel();
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
