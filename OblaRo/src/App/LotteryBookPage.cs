/*
 * Modal form that parses the ticket value and range, builds a LotteryBook, passes it to
 * LotteryInventory.Expand and completes Answer with it, or with null on cancel or close. Focusing
 * any field swaps in an on-screen keyboard bound to that field. The closing flag makes Finish and
 * OnClosed complete Answer only once between them.
 */
using System.Globalization;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

internal sealed class LotteryBookPage : PosModalView
{
    private readonly Entry game, book, description, price, first, last;
    private readonly Label message;
    private readonly ContentView keyboard = new();
    /// <summary>
    /// Continuations run asynchronously so code awaiting Answer does not resume inside
    /// TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<LotteryBook?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Entry? keyboardTarget;
    private bool closing;
    public Task<LotteryBook?> Answer => answer.Task;
    public LotteryBookPage()
    {
        var body = new VerticalStackLayout { Padding = 24, Spacing = 10 };
        body.Add(PosTheme.Text("Receive instant game book", 27, "#FFFFFF", true));
        body.Add(PosTheme.Text("Enter the game, book and inclusive ticket range.", 16, "#A8C8DE"));
        game = Input("Game · 4 digits", "", 4, true);
        book = Input("Book · 7 digits", "", 7, true);
        description = Input("Description", "", 40, false);
        price = Input("Ticket value", "", 11, true);
        first = Input("First ticket", "001", 3, true);
        last = Input("Last ticket", "", 3, true);
        message = PosTheme.Text("A book can be received only once.", 16, "#A8C8DE");
        body.Add(message);
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new PosButton("Receive book", "green", null, 20, Accept) { HeightRequest = 58 });
        grid.Add(new PosButton("Cancel", "red", null, 20, () => Finish(null)) { HeightRequest = 58 }, 1, 0);
        body.Add(grid); body.Add(keyboard);
        SetCard(new ScrollView { Content = body }, 750, 900);

        // Adds a label and then the entry to body at call time, so the fields appear in call
        // order, before the message and buttons.
        Entry Input(string name, string initial, int length, bool numeric = true)
        {
            body.Add(PosTheme.Text(name, 16, "#A8C8DE"));
            var e = new Entry
            {
                Text = initial, MaxLength = length, FontSize = 23, TextColor = Colors.White,
                BackgroundColor = PosTheme.C("#18374F"), MinimumHeightRequest = 48,
                Keyboard = numeric ? Microsoft.Maui.Keyboard.Numeric : Microsoft.Maui.Keyboard.Default
            };
            e.Focused += (_, _) =>
            {
                // Rebuilding it on every FocusEventArgs can create an infinite
                // focus → rebuild → refocus loop.
                if (keyboardTarget == e) return;
                keyboardTarget = e;
                keyboard.Content = new PosTextKeyboard(e);
            };
            body.Add(e);
            return e;
        }
    }
    private void Accept()
    {
        try
        {
            // Invariant culture with AllowDecimalPoint accepts "2.50" but not "2,50", signs or
            // spaces; NumberStyles.None takes plain digits only, so "007" parses to 7.
            if (!decimal.TryParse(price.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var unit)
                || !int.TryParse(first.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var firstNumber)
                || !int.TryParse(last.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var lastNumber))
                throw new ArgumentException("Enter the ticket value and the first/last ticket numbers.");
            var received = new LotteryBook(game.Text?.Trim() ?? "", book.Text?.Trim() ?? "",
                description.Text?.Trim() ?? "", unit, firstNumber, lastNumber, DateTime.Today);
            // Expand runs before Finish, so an ArgumentException from it or from the constructor
            // keeps the page open and shows the message.
            LotteryInventory.Expand(received);
            Finish(received);
        }
        catch (ArgumentException ex) { message.Text = UserFacingMessages.Text(ex.Message); }
    }
    /// <summary>
    /// Focus is queued on the dispatcher rather than set directly inside OnOpened.
    /// </summary>
    protected override void OnOpened() => Dispatcher.Dispatch(() => game.Focus());
    private async Task Finish(LotteryBook? value)
    {
        if (closing) return;
        closing = true;
        // The modal is dismissed before the result is set, so callers resume only after
        // DismissAsync finishes.
        await DismissAsync();
        answer.TrySetResult(value);
    }
    /// <summary>
    /// Covers closes not made through Finish, completing Answer with null.
    /// </summary>
    protected override void OnClosed() { if (!closing) { closing = true; answer.TrySetResult(null); } }
}
