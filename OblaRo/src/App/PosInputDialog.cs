/*
 * Shows a modal card with a text entry, accept and cancel buttons and an optional on-screen
 * keyboard, and exposes the outcome through Answer. Accept, or the entry's Completed event, yields
 * the current text, with null turned into an empty string. Cancel yields null. A close from
 * outside also yields null through OnClosed. Once the dialog opens, the entry is focused with all
 * of its text selected, so typing replaces the initial value.
 */
namespace OblaRo.App;

internal sealed class PosInputDialog : PosModalView
{
    private readonly Entry input;
    private readonly TaskCompletionSource<string?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;

    public Task<string?> Answer => answer.Task;

    public PosInputDialog(string title, string message, string accept, string cancel,
        string placeholder, int maxLength, Keyboard keyboard, string initialValue,
        bool showKeyboard = false)
    {
        var body = new VerticalStackLayout { Padding = 24, Spacing = 14 };
        body.Add(PosTheme.Text(title, 26, "#FFFFFF", true));
        body.Add(PosTheme.Text(message, 18, "#C4D7E8"));
        input = new Entry
        {
            Text = initialValue,
            Placeholder = placeholder,
            TextColor = Colors.White,
            FontSize = 24,
            BackgroundColor = PosTheme.C("#1B3B53"),
            PlaceholderColor = PosTheme.C("#A8C2D7"),
            Keyboard = keyboard ?? Keyboard.Default,
            MaxLength = maxLength < 0 ? int.MaxValue : maxLength,
            MinimumHeightRequest = 54
        };
        body.Add(input);
        if (showKeyboard)
            body.Add(new PosTextKeyboard(input, input.Keyboard == Keyboard.Numeric ? PosKeyboardMode.Numeric : PosKeyboardMode.Text));
        input.Completed += (_, _) => Finish(input.Text ?? "");

        var buttons = new Grid { ColumnSpacing = 10 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.Add(PosChoiceDialog.ActionButton(accept, "green", () => Finish(input.Text ?? "")));
        // Cancel reports null rather than an empty string, so callers can tell a cancel from an
        // accepted blank entry.
        buttons.Add(PosChoiceDialog.ActionButton(cancel, "slate", () => Finish(null)), 1, 0);
        body.Add(buttons);
        SetCard(body, 560);
    }

    protected override void OnOpened()
    {
        // Focus and selection are deferred through the dispatcher so they run after the current
        // open step. The closing check skips them if the dialog finished in the meantime.
        Dispatcher.Dispatch(() =>
        {
            if (closing) return;
            input.Focus();
            input.CursorPosition = 0;
            input.SelectionLength = input.Text?.Length ?? 0;
        });
    }

    async Task Finish(string? value)
    {
        if (closing) return;
        // The flag is set before DismissAsync, so a close that reaches OnClosed does not overwrite
        // the result with null.
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        if (!closing) answer.TrySetResult(null);
        closing = true;
    }
}
