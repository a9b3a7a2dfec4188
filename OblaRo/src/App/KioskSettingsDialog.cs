/*
 * Shows a modal staff menu with three screen layout choices and a column of action buttons, and
 * hands back, through Answer, the layout id or caption of the button tapped. Every button goes
 * through Finish, which sets the closing flag before dismissing, so further taps are ignored and
 * the task completes once. If the modal closes any other way, OnClosed completes it with "Return
 * to kiosk".
 */
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

internal sealed class KioskSettingsDialog : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<string> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;

    internal Task<string> Answer => answer.Task;

    internal KioskSettingsDialog(string orientation)
    {
        var panel = new VerticalStackLayout { Spacing = 15, Padding = 26 };
        panel.Add(PosTheme.Text("OblaRo", 18, "#007DA6", true));
        panel.Add(PosTheme.Text("Kiosk menu", 30, "#202A35", true));
        panel.Add(PosTheme.Text("Team member controls", 16, "#64717C"));
        panel.Add(PosTheme.Text("Screen layout", 17, "#202A35", true));
        // A tablet can be mounted in landscape or portrait.
        var choices = new Grid { ColumnSpacing = 8 };
        choices.ColumnDefinitions.Add(new(GridLength.Star));
        choices.ColumnDefinitions.Add(new(GridLength.Star));
        choices.ColumnDefinitions.Add(new(GridLength.Star));
        var column = 0;
        foreach (var (id, caption) in new[]
        { ("auto", "Automatic"), ("landscape", "Landscape"), ("portrait", "Portrait") })
        {
            // Passing "portrait" makes the third button blue and gives it the spoken description
            // "Portrait, selected"; any unknown value leaves all three slate.
            var selected = id == orientation;
            var choice = PosTheme.Button(caption, selected ? "blue" : "slate", 15);
            SemanticProperties.SetDescription(choice, caption + (selected ? ", selected" : ""));
            // Each lambda keeps its own iteration's id, so the tapped layout's id is returned, not
            // its caption.
            choice.Clicked += (_, _) => _ = Finish(id);
            choices.Add(choice, column++, 0);
        }

        panel.Add(choices);
        foreach (var caption in new[]
        { "Screensaver", "Saved order tickets", "Register Report", "Log out", "Pair SSocket / SClient", "Synchronization / History",
          "Return to kiosk" })
        {
            var button = PosTheme.Button(caption, caption == "Log out" ? "red" : "slate", 18);
            button.Clicked += (_, _) => _ = Finish(caption);
            panel.Add(button);
        }

        panel.Add(PosTheme.Text("Log out keeps the current order saved on this station.", 14, "#64717C"));
        SetCard(panel, 560);
    }

    private async Task Finish(string value)
    {
        if (closing) return;
        closing = true;
        await DismissAsync();
        // The result is set only after DismissAsync finishes, so the caller acts once the modal is
        // gone.
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        // If Finish started the close, the flag leaves the task to Finish and its chosen value.
        if (!closing) answer.TrySetResult("Return to kiosk");
        closing = true;
    }
}
