/*
 * Shows a modal card with a title, an optional message and one button per choice, and exposes the
 * picked string through the awaitable Answer task. A button click dismisses the view through the
 * base class and then completes the task with that choice. If the view closes any other way,
 * OnClosed completes it with the cancel string. The closing flag lets only the first path set the
 * result.
 */
namespace OblaRo.App;

internal sealed class PosChoiceDialog : PosModalView
{
    internal override bool UsesNativePresentation { get; }
    private readonly string cancel;
    private readonly TaskCompletionSource<string> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;

    public Task<string> Answer => answer.Task;

    public PosChoiceDialog(string title, string message, IReadOnlyList<string> choices,
        string cancel, bool list = false, bool nativePresentation = false)
    {
        this.cancel = cancel;
        UsesNativePresentation = nativePresentation;
        var body = new VerticalStackLayout { Padding = 24, Spacing = 12 };
        body.Add(PosTheme.Text(title, 26, "#FFFFFF", true));
        if (!string.IsNullOrEmpty(message)) body.Add(PosTheme.Text(message, 18, "#C4D7E8"));
        foreach (string choice in choices)
            body.Add(ActionButton(choice, choice == cancel ? "slate" : "blue",
                () => Finish(choice)));
        if (list) body.Add(ActionButton(cancel, "slate", () => Finish(cancel)));
        SetCard(body, list ? 650 : 560);
    }

    internal static GlossyButton ActionButton(string text, string tone, Action clicked) =>
        new PosButton(text, tone, null, 18, clicked, false, null, null, null, true)
        {
            MinimumHeightRequest = 56
        };

    async Task Finish(string value)
    {
        if (closing) return;
        // The flag is set before dismissing. If dismissal leads to OnClosed, that method sees the
        // flag and leaves the result to this one.
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        if (!closing) answer.TrySetResult(cancel);
        closing = true;
    }
}
