/*
 * Provides restaurant-screen UI pieces: a check-name prompt, a return-method chooser, a helper
 * that computes the free operation area, and a label that tracks the remote desk ID. Each dialog
 * exposes an Answer task that is completed once, guarded by a closing flag. A button completes it
 * through Finish, which also dismisses the dialog. Any other way of closing reaches OnClosed,
 * which resolves it with null. The label subscribes to RemoteDeskIdReader.Changed only while it is
 * loaded.
 */
using System.Linq;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

/// <summary>A named-check prompt using the restaurant's reusable on-screen text keyboard.</summary>
internal sealed class RestaurantCheckNamePage : PosModalView
{
    private readonly Entry input;
    private readonly Label message;
    private readonly bool required;
    /// <summary>
    /// RunContinuationsAsynchronously keeps the caller awaiting Answer from running inline inside
    /// TrySetResult, so the dialog's own code finishes first.
    /// </summary>
    private readonly TaskCompletionSource<string?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IReadOnlyCollection<string> unavailableNames;
    private bool closing;
    public Task<string?> Answer => answer.Task;

    public RestaurantCheckNamePage(string initial, bool required = false,
        IReadOnlyCollection<string>? unavailableNames = null)
    {
        this.required = required;
        // A null list becomes empty, so the duplicate check in Accept needs no null test.
        this.unavailableNames = unavailableNames ?? [];
        var panel = new VerticalStackLayout { Padding = 24, Spacing = 14 };
        panel.Add(PosTheme.Text("Check name", 27, "#FFFFFF", true));
        input = new Entry
        {
            Text = initial,
            Placeholder = required ? "Check name" : "Name (optional)",
            MaxLength = 40,
            FontSize = 26,
            TextColor = Colors.White,
            PlaceholderColor = PosTheme.C("#A8C8DE"),
            BackgroundColor = PosTheme.C("#18374F"),
            MinimumHeightRequest = 58,
            ReturnType = ReturnType.Done
        };
        // Removal in OnClosed works with a fresh delegate because delegates to the same method on
        // the same target compare equal.
        input.Completed += new EventHandler(Complete);
        panel.Add(input);
        message = PosTheme.Text(required ? "Enter a name · up to 40 characters" :
            "Optional · up to 40 characters", 16, "#A8C8DE");
        panel.Add(message);
        // On-screen text keyboard.
        panel.Add(new PosTextKeyboard(input, false, 42, () => !closing, Accept));
        var buttons = new Grid { ColumnSpacing = 10, HeightRequest = 58 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.Add(new PosButton(required ? "Save" : "Done", "blue", null, 20, Accept, false, null, null, null, true));
        // The Save or Done button sits in the default cell (0,0), and Cancel goes to column 1 of
        // row 0.
        buttons.Add(new PosButton("Cancel", "red", null, 20, () => _ = Finish(null), false, null, null, null, true), 1, 0);
        panel.Add(buttons);
        SetCard(panel, 680, null, true);
    }

    private void Complete(object? sender, EventArgs e) => Accept();

    private void Accept()
    {
        if (closing) return;
        try
        {
            // Whitespace-only input on an optional prompt yields "", while a required prompt sends
            // it to RestaurantRules.Name, whose ArgumentException is shown below instead of
            // closing.
            var value = input.Text ?? "";
            // Optional: empty value is accepted and becomes "no name".
            var name = !required && string.IsNullOrWhiteSpace(value)
                ? ""
                : RestaurantRules.Name(value, "check");
            // Open names are trimmed and compared ignoring case, so "Table 4" is refused when "
            // table 4 " is already open.
            if (unavailableNames.Any(other => string.Equals(other.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A check with this name is already open. Choose another name.");
            _ = Finish(name);
        }
        catch (ArgumentException ex)
        {
            message.Text = UserFacingMessages.Text(ex.Message);
            FocusName();
        }
    }

    /// <summary>
    /// Focus is dispatched to run after the current UI work, and closing is checked again because
    /// the dialog may close before the callback runs.
    /// </summary>
    private void FocusName() => Dispatcher.Dispatch(() =>
    {
        if (closing) return;
        input.Focus();
        // Puts the caret after the text, so for "Bob" it lands at position 3.
        input.CursorPosition = input.Text?.Length ?? 0;
    });
    protected override void OnOpened() => FocusName();

    private async Task Finish(string? value)
    {
        if (closing) return;
        // Setting closing before DismissAsync stops OnClosed from resolving null during the
        // dismissal, so the chosen value set afterward wins.
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }

    protected override void OnClosed()
    {
        input.Completed -= new EventHandler(Complete);
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}

/// <summary>Calculates the visible operation area between Galaxy's header, footer and ticket cart.</summary>
internal static class RestaurantPresentationLayout
{
    internal const double CartWidth = 306;
    internal const double HeaderHeight = 42;
    internal const double FooterHeight = 28;

    internal static Rect OperationBounds(Rect viewport)
    {
        // The cart on the left never leaves the operation area narrower than 240: a viewport 1000
        // wide keeps the 306 cart, 400 wide gives 160, and 200 wide gives 0. Height 800 leaves 800
        // - 42 - 28 = 730.
        var cartWidth = Math.Min(CartWidth, Math.Max(0, viewport.Width - 240));
        return new Rect(viewport.X + cartWidth, viewport.Y + HeaderHeight,
            Math.Max(0, viewport.Width - cartWidth),
            Math.Max(0, viewport.Height - HeaderHeight - FooterHeight));
    }
}

/// <summary>Invoice/manual return selector.</summary>
/// <summary>How a return is entered: from the original invoice, or item by item.</summary>
internal enum ReturnMethod { Invoice, Manual }

/// <summary>
/// Lets the user pick invoice-based or manual return, answering null on Cancel or on any other
/// close.
/// </summary>
internal sealed class ReturnMethodDialog : PosModalView
{
    private readonly TaskCompletionSource<ReturnMethod?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;
    public Task<ReturnMethod?> Answer => answer.Task;

    public ReturnMethodDialog()
    {
        var panel = new VerticalStackLayout { Padding = 24, Spacing = 14, BackgroundColor = CatalogItemVisuals.Surface };
        panel.Add(CatalogItemVisuals.Label("Return sale", 28, true, false));
        panel.Add(CatalogItemVisuals.Label("Choose how to find the items to return.", 17, false, true));
        panel.Add(Choice("By invoice", "receipt", "Find the invoice and select its items at the original prices.", ReturnMethod.Invoice, "blue"));
        panel.Add(Choice("Manual return", "barcode", "Scan or search items as before.", ReturnMethod.Manual, "slate"));
        panel.Add(new PosButton("Cancel", "red", null, 18, () => _ = Finish(null), false, null, null, null, true)
        {
            HeightRequest = 50
        });
        AppAppearance.Preserve(panel);
        SetCard(panel, 640, null, false);
    }

    /// <summary>
    /// Builds one card holding a large button, which finishes with its method, and a line of
    /// explanation below it.
    /// </summary>
    private View Choice(string title, string icon, string detail, ReturnMethod method, string tone)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(new PosButton(title, tone, icon, 22, () => _ = Finish(method), true, null, null, null, true)
        {
            HeightRequest = 66
        });
        stack.Add(CatalogItemVisuals.Label(detail, 16, false, true));
        return CatalogItemVisuals.Card(stack, 14);
    }

    private async Task Finish(ReturnMethod? result)
    {
        if (closing) return;
        closing = true;
        // Unlike the check-name prompt, the result is set before dismissal starts, so the caller
        // is released without waiting for the dialog to go away.
        answer.TrySetResult(result);
        await DismissAsync();
    }

    protected override void OnClosed()
    {
        // Only a close that did not pass through Finish answers null.
        if (!closing) answer.TrySetResult(null);
        closing = true;
    }
}

/// <summary>Label that shows the remote desk ID and follows its changes.</summary>
internal sealed class RemoteDeskIdLabel : Label
{
    private bool subscribed;
    private readonly bool includeCaption;
    private string DisplayText => includeCaption ? RemoteDeskIdReader.Caption : RemoteDeskIdReader.DisplayValue;

    internal RemoteDeskIdLabel(bool includeCaption = true)
    {
        this.includeCaption = includeCaption;
        Text = DisplayText;
        FontSize = 12;
        MaxLines = 1;
        FontFamily = "OpenSansRegular";
        LineBreakMode = LineBreakMode.TailTruncation;
        InputTransparent = true;
        // Loaded can fire more than once, and the subscribed flag keeps the handler from being
        // attached twice.
        Loaded += (_, _) =>
        {
            if (!subscribed)
            {
                RemoteDeskIdReader.Changed += Update;
                subscribed = true;
            }
            Text = DisplayText;
            // The returned task is discarded, so the text set just above shows what the reader
            // holds at this moment.
            _ = RemoteDeskIdReader.GetSharedAsync(false);
        };
        Unloaded += (_, _) =>
        {
            if (subscribed)
            {
                RemoteDeskIdReader.Changed -= Update;
                subscribed = false;
            }
        };
    }

    /// <summary>
    /// The update is marshalled onto the label's dispatcher, and subscribed is rechecked because
    /// the label may unload before the callback runs.
    /// </summary>
    private void Update() => Dispatcher.Dispatch(() =>
    {
        if (subscribed) Text = DisplayText;
    });
}
