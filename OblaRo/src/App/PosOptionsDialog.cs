/*
 * Shows a modal grid of numbered POS option buttons on two pages, Main and More, and reports the
 * chosen action string through the Answer task. The constructor decides which actions are enabled,
 * fixes the Main table, derives the More list from caller choices not already on Main, then builds
 * the header and a four-column, nine-row grid. TogglePage swaps pages by rebuilding the grid, and
 * SizeButtons rescales every visible button when the view resizes. Finish dismisses once and
 * completes the task, while any other close yields "Close".
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using System.Linq;

namespace OblaRo.App;

/// <summary>Native POS options surface: Main and More switch in place with no visible scrolling.</summary>
sealed class PosOptionsDialog : PosModalView
{
    /// <summary>
    /// Slot reserved for Appearance; generated More numbers skip it, so an item that would be 49
    /// becomes 50.
    /// </summary>
    const int AppearanceNumber = 49;
    sealed record Option(int Number, string Caption, string? Action, string Icon);

    /// <summary>
    /// Continuations run asynchronously, so callers awaiting Answer do not run inline inside
    /// TrySetResult during Finish or OnClosed.
    /// </summary>
    readonly TaskCompletionSource<string?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task<string?> Answer => answer.Task;

    readonly HashSet<string> available;
    readonly List<Option> main;
    readonly List<Option> more;

    public PosOptionsDialog(IReadOnlyList<string> choices, string cancelSale)
    {
        // Only actions in this set get enabled buttons; comparison is ordinal, so case must match
        // exactly.
        available = new HashSet<string>(choices, StringComparer.Ordinal);
        // These two are removed, so Main buttons 28 and 31 stay disabled even when offered, while
        // the ten names added next are enabled even when absent from choices.
        available.ExceptWith(new[] { "APL Download", "eWIC Reversal review" });
        available.UnionWith(new[]
        {
            "Void item", "Change price", "Change quantity", "Open cash drawer", "Refund item cash",
            "Search item", "Reprint ticket", "Closing register", "Repeat item", "Loyalty member"
        });

        // The list index, not Number, picks the grid cell. Thirty-five entries fill columns 0 to 2
        // and rows 0 to 7 of column 3, leaving row 8 of column 3 for the page button. Null actions
        // render disabled, and empty captions (30, 32) leave blank cells.
        main = new(35)
        {
            new(1, "VOID ITEM", "Void item", "delete"),
            new(2, "CHANGE PRICE", "Change price", "price_tag"),
            new(3, "CHANGE QUANTITY", "Change quantity", "quantity"),
            new(4, "DISCOUNT ITEM", "Discount item", "discount"),
            new(5, "OPEN CASH DRAWER", "Open cash drawer", "drawer"),
            new(6, "REFUND ITEM CASH", "Refund item cash", "cash_refund"),
            new(7, "FACTORY COUPON", "Coupon off", "coupon"),
            new(8, "SEARCH ITEM", "Search item", "search"),
            new(9, cancelSale == "Cancel sale" ? "CANCEL SALE" : cancelSale.ToUpperInvariant(), cancelSale, "cancel"),
            new(10, "PAID ON ACCOUNT", "Pay Account", "account_payment"),
            new(11, "NON TAX SALE", "Remove sale tax", "tax_free"),
            new(12, "STARTING CASH", "Starting Cash Amount", "cash_in"),
            new(13, "REPRINT TICKET", "Reprint ticket", "printer"),
            new(14, "RETURN SALE", "Sale / Return", "sale_return"),
            new(15, "SUSPEND / RECALL", "Suspend / Recall", "hold"),
            new(16, "DISCOUNT SALE", "Discount sale", "discount"),
            new(17, "PAID OUT", "Paid Out", "cash_out"),
            new(18, "CLOSING REGISTER", "Closing register", "register_close"),
            new(19, "REPEAT ITEM", "Repeat item", "refresh"),
            new(20, "CHANGE DESCRIPTION", "Change description", "edit"),
            new(21, "ADD / EDIT ITEMS", "Create Items", "item_edit"),
            new(22, "TIPS SETTLEMENT", null, "receipt_check"),
            new(23, "PINPAD MANAGER", "PINPAD Manager", "terminal"),
            new(24, "SCANNER SETUP", "Scanner / scale", "barcode"),
            new(25, "EWIC BALANCE", "eWIC Balance", "leaf"),
            new(26, "EBT-FOOD BALANCE", "EBT Food Balance", "basket"),
            new(27, "EBT-CASH BALANCE", "EBT Cash Balance", "money"),
            new(28, "APL DOWNLOAD", "APL Download", "download"),
            new(29, "DOWNLOAD IMAGE", null, "download"),
            new(30, "", null, ""),
            new(31, "EWIC REVERSAL (VOID) SALE", "eWIC Reversal review", "benefit_return"),
            new(32, "", null, ""),
            new(33, "CLOCK TIME IN / OUT", "Clock In / Clock Out", "clock"),
            new(34, "LOYALTY MEMBER", "Loyalty member", "member"),
            new(35, "CASH OUT", "Cash Out", "cash_out")
        };

        // Action names already shown on Main, used to keep them off the More page.
        var onMain = main.Where(x => x.Action != null).Select(x => x.Action!).ToHashSet(StringComparer.Ordinal);
        more = choices.Where(x => !onMain.Contains(x)
                && x is not ("Button lighting" or "Appearance"))
            .Select((x, i) => { var number = main.Count + 1 + i; return new Option(number >= AppearanceNumber ? number + 1 : number, x.ToUpperInvariant(), x, AdditionalIcon(x)); })
            .Where(x => x.Action is not ("Saved orders" or "Saved order tickets" or "To stay / To go" or "On Account" or "Gift" or "Store Credit"))
            .ToList();
        // Settings belong only to the hole at number 49 in the second options page.
        if (available.Contains("Appearance")) more.Add(new Option(AppearanceNumber, "APPEARANCE", "Appearance", "palette"));


        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(new Image { Source = "galaxy_login.png", WidthRequest = 48, HeightRequest = 48, Aspect = Aspect.AspectFit });
        var title = PosTheme.Text("Options", 27, "#FFFFFF", true);
        title.VerticalOptions = LayoutOptions.Center;
        header.Add(title, 1, 0);
        var exit = new PosButton("Exit", "red", "cancel", 18, () => _ = Finish("Close")) { WidthRequest = 104, HeightRequest = 48 };
        exit.AlignContentLeft();
        exit.SetFontSize(18);
        header.Add(exit, 2, 0);

        for (var i = 0; i < 4; i++) buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var i = 0; i < 9; i++) buttons.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Disabled when More is empty, so the page can never switch.
        pageButton = new PosButton("More options  →", "purple", "tool", 16, TogglePage) { HeightRequest = 48, IsEnabled = more.Count > 0 };
        pageButton.AlignContentLeft();
        pageButton.SetFontSize(16);

        var content = new VerticalStackLayout { Padding = 16, Spacing = 12 };
        content.Add(header);
        content.Add(buttons);
        SetCard(content, 1260, null, false);
        RenderButtons();
        // Button sizes depend on the dialog's current size, so they are recomputed on every
        // resize.
        SizeChanged += (_, _) => SizeButtons();
    }

    readonly Grid buttons = new() { RowSpacing = 6, ColumnSpacing = 7 };
    readonly GlossyButton pageButton;
    readonly List<GlossyButton> visibleButtons = new();
    /// <summary>
    /// True while the More page is shown.
    /// </summary>
    bool additional;
    /// <summary>
    /// Set by the first Finish so later taps and OnClosed cannot complete the answer again.
    /// </summary>
    bool closing;

    void TogglePage()
    {
        additional = !additional;
        pageButton.Caption = additional ? "←  Main options" : "More options  →";
        RenderButtons();
    }

    void RenderButtons()
    {
        // Each render starts empty, and the shared page button is re-added at the end.
        buttons.Children.Clear();
        visibleButtons.Clear();
        var page = additional ? more : main;
        for (var i = 0; i < page.Count; i++)
        {
            var item = page[i];
            if (string.IsNullOrEmpty(item.Caption)) continue;
            var position = i;
            // Nine rows per column: index 20 lands in column 2, row 2.
            var column = position / 9;
            var supported = item.Action is not null && available.Contains(item.Action);
            // Number 9 (cancel sale) is always red; other buttons take their colour from their
            // column.
            var button = new PosButton($"{item.Number} -. {item.Caption}", item.Number == 9 ? "red" : column switch { 0 => "green", 1 => "orange", 2 => "blue", _ => "black" }, item.Icon, 16, supported ? () => _ = Finish(item.Action) : null) { IsEnabled = supported, Opacity = supported ? 1 : 0.42 };
            button.AlignContentLeft();
            SemanticProperties.SetDescription(button, $"{item.Number} -. {item.Caption}");
            if (!supported) SemanticProperties.SetHint(button, "Not available");
            buttons.Add(button, column, position % 9);
            visibleButtons.Add(button);
        }
        buttons.Add(pageButton, 3, 8);
        visibleButtons.Add(pageButton);
        SizeButtons();
    }

    /// <summary>
    /// Picks icons for More entries; unknown names beginning "Pay with " get "money", and anything
    /// else gets "tool".
    /// </summary>
    static string AdditionalIcon(string action) => action switch
    {
        "On Account" => "account_payment",
        "Store Credit" => "coupon",
        "Gift" or "Instant games" => "gift",
        "Tally Cash" => "cash",
        "Daily report" or "Paid-out receipts" or "Cash-out receipts" or "Saved order tickets" => "receipt",
        "Saved orders" => "hold",
        "Review saved payments" => "receipt_check",
        "To stay / To go" => "bag",
        "About this version" => "info",
        "RemoteDesk" => "terminal",
        "Update OblaRo" => "refresh",
        "Synchronization" => "refresh",
        "Customer display" => "terminal",
        "Cash drawer sensor" => "drawer",
        _ => action.StartsWith("Pay with ", StringComparison.Ordinal) ? "money" : "tool"
    };
    void SizeButtons()
    {
        // For a width of 1300, (1300 − 100) / 76 ≈ 15.8; the result is kept between 12 and 17.
        var fontSize = Math.Clamp((Width - 100) / 76, 12, 17);
        // Nine rows share the height left after about 250 for chrome. A height of 820 gives 570 /
        // 9 ≈ 63.3, kept between 46 and 66.
        var height = Math.Clamp((Height - 250) / 9, 46, 66);
        foreach (var button in visibleButtons) { button.SetFontSize(fontSize); button.HeightRequest = height; }
    }
    async Task Finish(string? value)
    {
        // The flag is set before the await, so a second tap during dismissal is ignored. The
        // answer is set only after dismissal completes.
        if (closing) return;
        closing = true;
        await DismissAsync();
        answer.TrySetResult(value);
    }
    /// <summary>
    /// A close that did not come through Finish reports "Close", matching the Exit button.
    /// </summary>
    protected override void OnClosed() { if (!closing) answer.TrySetResult("Close"); }
}
