using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Touch payment panel: heading, sale total and amount due, earlier payments, tendered amount,
/// quick cash buttons, notices, keypad, and confirm/cancel. Every size is a base value multiplied
/// by VisualScale, so ApplyScale and the per-item builders must use the same base numbers.
/// </summary>
internal sealed class CashPanelLayout : ContentView
{
    private readonly List<PosButton> amountButtons = [];
    private readonly PaymentButtonProgress actionProgress;
    /// <summary>
    /// Each caption keeps its unscaled font size so ApplyScale can recompute from the base;
    /// multiplying the current size would compound across repeated scale changes.
    /// </summary>
    private readonly List<(Label Label, double Size)> captions = [];
    private readonly List<Grid> historyGrids = [];
    private readonly Grid header;
    private readonly Grid amountRow;
    private readonly VerticalStackLayout information;
    private readonly VerticalStackLayout historyRows;
    private readonly VerticalStackLayout history;
    private readonly Label headingTitle;
    private readonly VerticalStackLayout headingBlock;
    private readonly VerticalStackLayout noticesPanel;
    private readonly VerticalStackLayout summary;
    private readonly List<Label> historyLabels = [];
    private readonly Action<decimal> selectCashAmount;
    private decimal[] suggestionValues = [];
    private double historyHeight;
    private readonly List<PosButton> quickAmountButtons = [];
    private readonly List<bool> quickAmountAllowed = [];
    private int quickRows;
    /// <summary>
    /// Non-cash tenders put instructions, tax adjustment and notices in a fixed-height scroll
    /// viewport; cash lets them grow inline.
    /// </summary>
    private readonly bool boundedInformation;
    private bool resettingInformationScroll;
    private bool terminalProcessing;

    public double VisualScale { get; private set; } = 1;
    public Grid Card { get; }
    public Image Artwork { get; }
    public Label Total { get; }
    public Label TotalCaption { get; }
    public Grid TotalRow { get; }
    public bool ShowSaleTotal => TotalRow.IsVisible;
    public ScrollView PaymentHistory { get; }
    public Entry Amount { get; }
    public Label AmountCaption { get; }
    public Label Due { get; }
    public Label DueCaption { get; }
    public Grid DueRow { get; }
    public Label Balance { get; }
    public Label BalanceCaption { get; }
    public Grid BalanceRow { get; }
    public bool ShowBalance => BalanceRow.IsVisible;
    public Label Information { get; }
    public Label TaxAdjustment { get; }
    public ProgressBar Waiting { get; }
    public ScrollView InformationViewport { get; }
    public Grid Keys { get; }
    public PosButton Enter { get; }
    public PosButton Cancel { get; }
    public Grid QuickAmounts { get; }
    public IReadOnlyList<PosButton> QuickAmountButtons => quickAmountButtons;

    public CashPanelLayout(string title, decimal due, string instructions, Action<int> press, Action submit, Action cancel,
        decimal? total = null, IReadOnlyList<TenderEntry> payments = null, IEnumerable<string> notices = null,
        IReadOnlyList<decimal> cashSuggestions = null, Action<decimal> selectCashAmount = null, TenderKind kind = TenderKind.Cash, string dueCaption = null,
        string enterCaption = "End")
    {
        // Only cash gets unbounded information; every other tender kind uses the scrolling
        // viewport built further down.
        boundedInformation = kind != TenderKind.Cash;
        this.selectCashAmount = selectCashAmount;
        Card = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            Padding = new Thickness(8, 4),
            RowSpacing = 2,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
        };
        header = new Grid { ColumnSpacing = 10 };
        VerticalStackLayout textStack = new()
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
        };
        headingTitle = Caption(title, 22, true);
        textStack.Add(headingTitle);
        TotalCaption = Caption("Total", 15);
        TotalCaption.TextColor = AppAppearance.Muted;
        // Amounts are shown unsigned; the sign is carried only by captions such as "Refund
        // balance" or "Refunded".
        Total = Caption($"${N(Math.Abs(total ?? due))}", 15);
        Total.TextColor = AppAppearance.Muted;
        TotalRow = AmountLine(TotalCaption, Total);
        // The total line is shown only when it adds something: there are earlier payments, or the
        // total differs from the due amount, e.g. total 50.00 with due 20.00.
        TotalRow.IsVisible = (payments?.Count > 0) || Math.Abs(total ?? due) != Math.Abs(due);
        DueCaption = Caption(dueCaption ?? (kind == TenderKind.Cash
            ? due < 0 ? "Refund balance" : "Balance"
            : TenderCheckout.Caption(kind) + (due < 0 ? " Refund Due" : " Due")), 18, true);
        Due = Caption($"${N(Math.Abs(due))}", 18, true);
        DueRow = AmountLine(DueCaption, Due);
        Artwork = new Image
        {
            Source = AppAppearance.IsSuperLite ? null : PaymentDialogLayout.MethodImage(kind),
            IsVisible = !AppAppearance.IsSuperLite,
            WidthRequest = 48,
            HeightRequest = 48,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(Artwork, TenderCheckout.Caption(kind));
        if (!AppAppearance.IsSuperLite)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.Add(Artwork);
            header.Add(textStack, 1, 0);
        }
        else header.Add(textStack);
        summary = new VerticalStackLayout { Spacing = 2 };
        summary.Add(TotalRow);
        summary.Add(DueRow);
        TaxAdjustment = Caption("", 14);
        TaxAdjustment.TextColor = AppAppearance.Muted;
        TaxAdjustment.IsVisible = false;
        // For non-cash the tax adjustment goes in the scrolling information area instead, so it
        // must be added to exactly one parent.
        if (!boundedInformation) summary.Add(TaxAdjustment);
        headingBlock = new() { Spacing = 4 };
        headingBlock.Add(header);
        headingBlock.Add(summary);
        Card.Add(headingBlock, 0, 0);
        historyRows = new() { Spacing = 0 };
        PaymentHistory = new ScrollView
        {
            Content = historyRows,
            Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HeightRequest = 0,
            IsVisible = false,
        };
        SemanticProperties.SetDescription(PaymentHistory, "Previous payments");
        history = new VerticalStackLayout { Spacing = 2, IsVisible = false };
        Label historyHeading = Caption("Previous payments", 14, true);
        historyHeading.TextColor = AppAppearance.Muted;
        history.Add(historyHeading);
        history.Add(PaymentHistory);
        Card.Add(history, 0, 1);
        SetHistory(payments);
        Amount = new Entry
        {
            IsReadOnly = true,
            Placeholder = $"${N(Math.Abs(due))}",
            FontSize = 28,
            FontFamily = "OpenSansSemibold",
            TextColor = AppAppearance.Text,
            PlaceholderColor = AppAppearance.Muted,
            BackgroundColor = Color.FromArgb(AppAppearance.Current.PanelBottom),
            HorizontalTextAlignment = TextAlignment.End,
            MinimumHeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill,
        };
        // Clears the right padding of the native WinUI text box so right-aligned digits sit flush
        // with the amounts in the rows above.
        Amount.HandlerChanged += (_, _) =>
        {
#if WINDOWS
            if (Amount.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox text)
            {
                Microsoft.UI.Xaml.Thickness padding = text.Padding;
                text.Padding = new(padding.Left, padding.Top, 0, padding.Bottom);
            }
#endif
        };
        SemanticProperties.SetDescription(Amount, TenderCheckout.Caption(kind) + " amount");
        AmountCaption = Caption(due < 0 ? "Refunded" : "Received", 14);
        AmountCaption.TextColor = AppAppearance.Muted;
        AmountCaption.VerticalTextAlignment = TextAlignment.Center;
        BalanceCaption = Caption("Balance Due", 16, true);
        Balance = Caption($"${N(Math.Abs(due))}", 16, true);
        Balance.VerticalTextAlignment = TextAlignment.Center;
        BalanceRow = AmountLine(BalanceCaption, Balance);
        BalanceRow.IsVisible = true;
        amountRow = new()
        {
            RowSpacing = 2,
            ColumnSpacing = 10,
            MinimumHeightRequest = 48,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
        };
        amountRow.Add(AmountCaption, 0, 0);
        amountRow.Add(Amount, 1, 0);
        amountRow.Add(BalanceRow, 0, 1);
        Grid.SetColumnSpan(BalanceRow, 2);
        Card.Add(amountRow, 0, 2);
        QuickAmounts = new Grid { ColumnSpacing = 4, RowSpacing = 4, IsVisible = false };
        // The five quick buttons exist only when a selection callback is given; SetSuggestions
        // then shows them only when exactly five values arrive.
        if (selectCashAmount is not null)
            for (int index = 0; index < 5; index++)
            {
                // Copies the loop index so each button's handler keeps its own slot rather than
                // the final value of the loop variable.
                int selected = index;
                PosButton button = new("", "green", null, 14, () =>
                {
                    // Bounds check, because suggestions can be cleared to an empty array while the
                    // buttons still exist.
                    if (selected < suggestionValues.Length) this.selectCashAmount?.Invoke(suggestionValues[selected]);
                })
                { MinimumHeightRequest = 44, IsEnabled = false };
                button.UseCompactSingleLineCaption();
                quickAmountButtons.Add(button);
                quickAmountAllowed.Add(false);
                QuickAmounts.Add(button);
            }
        SetSuggestions(cashSuggestions);
        Card.Add(QuickAmounts, 0, 3);
        Information = Caption(instructions, 14);
        Information.TextColor = AppAppearance.Muted;
        Information.IsVisible = !string.IsNullOrWhiteSpace(instructions);
        noticesPanel = new() { Spacing = 2 };
        information = new() { Spacing = 2 };
        if (boundedInformation)
        {
            information.Add(Information);
            information.Add(TaxAdjustment);
        }
        information.Add(noticesPanel);
        SetNotices(notices);
        // For cash, notices come before the instructions; for other kinds, instructions and tax
        // adjustment come first.
        if (!boundedInformation) information.Add(Information);
        Waiting = new ProgressBar
        {
            ProgressColor = AppAppearance.Accent,
            HeightRequest = boundedInformation ? 4 : 8,
            IsVisible = false,
            HorizontalOptions = LayoutOptions.Fill,
        };
        Waiting.HandlerChanged += (_, _) =>
        {
            // Native indeterminate mode is set on the WinUI control so the bar animates while
            // waiting instead of showing a fixed value.
#if WINDOWS
            if (Waiting.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native) native.IsIndeterminate = true;
#endif
        };
        if (boundedInformation)
        {
            InformationViewport = new ScrollView
            {
                Content = information,
                HeightRequest = 40,
                Orientation = ScrollOrientation.Vertical,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            };
            SemanticProperties.SetDescription(InformationViewport, "Payment information and tax adjustments");
            Grid informationArea = new()
            {
                RowSpacing = 2,
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            };
            informationArea.Add(InformationViewport);
            informationArea.Add(Waiting, 0, 1);
            Card.Add(informationArea, 0, 4);
        }
        else
        {
            information.Add(Waiting);
            Card.Add(information, 0, 4);
        }
        Keys = new Grid { RowSpacing = 4, ColumnSpacing = 4, HeightRequest = 188, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start };
        // A 4x4 grid of equal cells: digits fill columns 0-2, and column 3 holds Del and the
        // three-row Enter.
        for (int i = 0; i < 4; i++) { Keys.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star }); Keys.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star }); }
        string[] labels = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "000"];
        for (int index = 0; index < labels.Length; index++)
        {
            string number = labels[index];
            PosButton button = new(number, "slate", null, 22, () =>
            {
                // Multi-digit keys such as "000" send one press per character, so the receiver
                // sees three '0' presses.
                foreach (char digit in number) press((int)digit);
            }) { MinimumHeightRequest = 44 };
            button.UseCompactSingleLineCaption();
            amountButtons.Add(button);
            // Twelve labels in three columns fill rows 0-3; e.g. index 10 ("0") goes to column 1,
            // row 3.
            Keys.Add(button, index % 3, index / 3);
        }
        // Delete is sent as the DEL control character (0x7F) through the same press callback as
        // the digits.
        PosButton deleteButton = new("Del", "red", null, 22, () => press('\x7f')) { MinimumHeightRequest = 44 };
        deleteButton.UseCompactSingleLineCaption();
        amountButtons.Add(deleteButton);
        Keys.Add(deleteButton, 3, 0);
        Enter = new PosButton(enterCaption, "green", null, 22, submit) { MinimumHeightRequest = 44 };
        if (kind == TenderKind.Cash) Enter.UseCompactSingleLineCaption();
        actionProgress = new PaymentButtonProgress(Enter);
        Keys.Add(Enter, 3, 1);
        Grid.SetRowSpan(Enter, 3);
        Card.Add(Keys, 0, 5);
        Cancel = new PosButton("Cancel", "red", null, 18, cancel) { HeightRequest = 44 };
        Cancel.UseCompactSingleLineCaption();
        Card.Add(Cancel, 0, 6);
        Content = new ScrollView
        {
            Content = Card,
            Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
        };
        // Alignment of the summary against the history scrollbar depends on both widths, so either
        // size change requeues it.
        PaymentHistory.SizeChanged += (_, _) => QueueHistoryAlignment();
        historyRows.SizeChanged += (_, _) => QueueHistoryAlignment();
        AppAppearance.Apply(this);
    }

    /// <summary>
    /// Reuses the panel for another tender: resets busy state, texts, history, notices and
    /// suggestions, clears the right margin set by history alignment, and leaves terminal
    /// processing mode.
    /// </summary>
    public void BindPayment(string title, TenderKind kind, decimal total, decimal due, IReadOnlyList<TenderEntry> payments, IEnumerable<string> notices, IReadOnlyList<decimal> suggestions, string dueCaption = null)
    {
        SetActionBusy(false);
        Enter.IsEnabled = Cancel.IsEnabled = true;
        headingTitle.Text = title;
        Artwork.Source = AppAppearance.IsSuperLite ? null : PaymentDialogLayout.MethodImage(kind);
        SemanticProperties.SetDescription(Artwork, TenderCheckout.Caption(kind));
        SemanticProperties.SetDescription(Amount, TenderCheckout.Caption(kind) + " amount");
        SetTotal("Total", total, (payments?.Count > 0) || Math.Abs(total) != Math.Abs(due));
        SetDue(dueCaption ?? (kind == TenderKind.Cash ? due < 0 ? "Refund balance" : "Balance" : TenderCheckout.Caption(kind) + (due < 0 ? " Refund Due" : " Due")), due);
        AmountCaption.Text = due < 0 ? "Refunded" : "Received";
        Amount.Text = "";
        Amount.Placeholder = "$" + N(Math.Abs(due));
        SetBalance("Balance Due", Math.Abs(due));
        TaxAdjustment.Text = "";
        TaxAdjustment.IsVisible = false;
        Waiting.IsVisible = false;
        SetHistory(payments);
        SetNotices(notices);
        SetSuggestions(suggestions);
        summary.Margin = amountRow.Margin = new Thickness(0);
        SetTerminalProcessing(false);
        // Scrolls the outer panel back to the top only if it was scrolled, so a new payment opens
        // at the heading.
        if (Content is ScrollView { ScrollY: > 0 } viewport) _ = ResetInformationScrollAsync(viewport);
    }

    public void ClearPaymentValues()
    {
        Amount.Text = Amount.Placeholder = Total.Text = Due.Text = Balance.Text = "";
        TaxAdjustment.Text = "";
        TaxAdjustment.IsVisible = false;
        SetInformation("");
        SetHistory(null);
        SetNotices(null);
        SetSuggestions(null);
        TotalRow.IsVisible = false;
    }

    /// <summary>
    /// Rebuilds the payment rows. Old row labels are removed from captions first so ApplyScale does
    /// not keep resizing detached labels.
    /// </summary>
    private void SetHistory(IReadOnlyList<TenderEntry> payments)
    {
        foreach (Label label in historyLabels) captions.RemoveAll(x => ReferenceEquals(x.Label, label));
        historyLabels.Clear();
        historyGrids.Clear();
        historyRows.Clear();
        foreach (TenderEntry payment in payments ?? Array.Empty<TenderEntry>())
        {
            Grid row = new()
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 10 * VisualScale,
                MinimumHeightRequest = 24 * VisualScale,
            };
            Label description = Caption(payment.Description, 16), amount = Caption("$" + N(payment.Amount), 16, true);
            description.FontSize = amount.FontSize = 16 * VisualScale;
            amount.HorizontalTextAlignment = TextAlignment.End;
            historyLabels.Add(description);
            historyLabels.Add(amount);
            row.Add(description);
            row.Add(amount, 1, 0);
            historyGrids.Add(row);
            historyRows.Add(row);
        }
        // The history viewport is a fixed 48 units tall whenever any payment exists; more rows
        // scroll inside it.
        historyHeight = payments?.Count > 0 ? 48 : 0;
        PaymentHistory.HeightRequest = historyHeight * VisualScale;
        PaymentHistory.IsVisible = history.IsVisible = historyHeight > 0;
        if (PaymentHistory.ScrollY > 0) _ = ResetInformationScrollAsync(PaymentHistory);
        QueueHistoryAlignment();
    }

    private void SetNotices(IEnumerable<string> notices)
    {
        // Removes the old notice labels from captions before clearing them, for the same reason as
        // in SetHistory.
        foreach (Label label in noticesPanel.Children.OfType<Label>()) captions.RemoveAll(x => ReferenceEquals(x.Label, label));
        noticesPanel.Clear();
        foreach (string notice in notices ?? Array.Empty<string>())
        {
            Label label = Caption(notice, 14);
            label.FontSize = 14 * VisualScale;
            label.TextColor = AppAppearance.Muted;
            noticesPanel.Add(label);
        }
        noticesPanel.IsVisible = noticesPanel.Count > 0;
    }

    private void SetSuggestions(IReadOnlyList<decimal> values)
    {
        // Accepts suggestions only as a set of exactly five, and only when the five buttons exist;
        // anything else clears and hides the row.
        suggestionValues = values?.Count == 5 && quickAmountButtons.Count == 5 ? values.ToArray() : [];
        QuickAmounts.IsVisible = suggestionValues.Length == 5;
        string[] labels = suggestionValues.Select(value => "$" + value.ToString("0", CultureInfo.InvariantCulture)).ToArray();
        // Five columns when every label fits in six characters, otherwise three columns over two
        // rows; e.g. "$1000" fits five columns, "$10000" and longer switch to three.
        int columns = labels.Length == 0 || labels.Max(label => label.Length) <= 6 ? 5 : 3;
        if (QuickAmounts.ColumnDefinitions.Count != columns)
        {
            QuickAmounts.ColumnDefinitions.Clear();
            QuickAmounts.RowDefinitions.Clear();
            // Ceiling division: 5 buttons in 3 columns gives 2 rows; in 5 columns, 1 row.
            quickRows = (5 + columns - 1) / columns;
            for (int column = 0; column < columns; column++) QuickAmounts.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (int row = 0; row < quickRows; row++) QuickAmounts.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        }
        // Height is rows of 44 plus 4-unit gaps: two rows gives 92 before scaling.
        QuickAmounts.HeightRequest = (quickRows * 44 + (quickRows - 1) * 4) * VisualScale;
        for (int index = 0; index < quickAmountButtons.Count; index++)
        {
            PosButton button = quickAmountButtons[index];
            button.Caption = index < labels.Length ? labels[index] : "";
            // A button is enabled only for a value above zero and at most 999,999.99;
            // SetAmountEditing relies on this flag.
            quickAmountAllowed[index] = index < suggestionValues.Length && suggestionValues[index] is > 0 and <= 999_999.99m;
            button.IsEnabled = quickAmountAllowed[index];
            SemanticProperties.SetDescription(button, index < labels.Length ? "Select cash received " + labels[index] : "");
            Grid.SetColumn(button, index % columns);
            Grid.SetRow(button, index / columns);
        }
    }

    public void ApplyScale(double scale)
    {
        // Non-finite scales fall back to 1, others are clamped to 1-2.25; changes under 0.005 are
        // skipped to avoid relayout churn.
        scale = double.IsFinite(scale) ? Math.Clamp(scale, 1, 2.25) : 1;
        if (Math.Abs(scale - VisualScale) < 0.005) return;
        VisualScale = scale;
        Card.Padding = new(8 * scale, 4 * scale);
        Card.RowSpacing = 2 * scale;
        header.ColumnSpacing = 10 * scale;
        headingBlock.Spacing = 4 * scale;
        summary.Spacing = 2 * scale;
        TotalRow.ColumnSpacing = DueRow.ColumnSpacing = BalanceRow.ColumnSpacing = 10 * scale;
        Artwork.HeightRequest = Artwork.WidthRequest = 48 * scale;
        foreach ((Label label, double size) in captions) label.FontSize = size * scale;
        foreach (Grid row in historyGrids) { row.ColumnSpacing = 10 * scale; row.MinimumHeightRequest = 24 * scale; }
        if (history is not null) history.Spacing = 2 * scale;
        PaymentHistory.HeightRequest = historyHeight * scale;
        Amount.FontSize = 28 * scale;
        Amount.MinimumHeightRequest = 48 * scale;
        amountRow.MinimumHeightRequest = 48 * scale;
        amountRow.RowSpacing = 2 * scale;
        amountRow.ColumnSpacing = 10 * scale;
        information.Spacing = 2 * scale;
        // The viewport grows from 40 to 64 while the terminal is processing, matching
        // SetTerminalProcessing.
        if (InformationViewport is not null) InformationViewport.HeightRequest = (terminalProcessing ? 64 : 40) * scale;
        Waiting.HeightRequest = (boundedInformation ? 4 : 8) * scale;
        QuickAmounts.RowSpacing = QuickAmounts.ColumnSpacing = 4 * scale;
        if (quickRows > 0) QuickAmounts.HeightRequest = (quickRows * 44 + (quickRows - 1) * 4) * scale;
        foreach (PosButton button in quickAmountButtons) { button.MinimumHeightRequest = 44 * scale; button.SetFontSize(14 * scale); }
        Keys.ColumnSpacing = Keys.RowSpacing = 4 * scale;
        Keys.HeightRequest = 188 * scale;
        foreach (PosButton button in amountButtons) { button.MinimumHeightRequest = 44 * scale; button.SetFontSize(22 * scale); }
        Enter.MinimumHeightRequest = 44 * scale;
        Enter.SetFontSize(22 * scale);
        Cancel.HeightRequest = 44 * scale;
        Cancel.SetFontSize(18 * scale);
    }

    public void SetActionBusy(bool busy)
    {
        actionProgress.SetBusy(busy, "Wait…");
    }

    public void SetDue(string caption, decimal amount)
    {
        DueCaption.Text = caption;
        Due.Text = "$" + N(Math.Abs(amount));
    }

    /// <summary>
    /// Extra 72 units of artwork height when the history is visible; the value is already scaled.
    /// </summary>
    public double TerminalArtworkHeight => (PaymentHistory.IsVisible ? 312 : 240) * VisualScale;

    /// <summary>
    /// While processing, the amount entry and history are hidden; history returns only if it has
    /// rows.
    /// </summary>
    public void SetTerminalProcessing(bool processing)
    {
        terminalProcessing = processing;
        amountRow.IsVisible = !processing;
        history.IsVisible = !processing && historyHeight > 0;
        if (InformationViewport is not null) InformationViewport.HeightRequest = (processing ? 64 : 40) * VisualScale;
    }

    public void SetTotal(string caption, decimal amount, bool visible)
    {
        TotalCaption.Text = caption;
        Total.Text = "$" + N(Math.Abs(amount));
        TotalRow.IsVisible = visible;
    }

    public void SetInformation(string text)
    {
        bool changed = Information.Text != text;
        Information.Text = text;
        Information.IsVisible = !string.IsNullOrWhiteSpace(text);
        // Resets the scroll only for changed text on a loaded panel, and not while a reset is
        // already running, so repeated updates do not stack scroll calls.
        if (changed && InformationViewport is { ScrollY: > 0 } viewport && IsLoaded && !resettingInformationScroll)
            _ = ResetInformationScrollAsync(viewport);
    }

    /// <summary>
    /// Scroll reset is fire-and-forget; failures are recorded instead of thrown, because callers
    /// discard the task.
    /// </summary>
    private async Task ResetInformationScrollAsync(ScrollView viewport)
    {
        resettingInformationScroll = true;
        try
        {
            if (IsLoaded && viewport.Handler is not null) await viewport.ScrollToAsync(0, 0, false);
        }
        catch (Exception exception) { UiDiagnostics.Record("Tender information scroll could not reset", error: exception); }
        finally { resettingInformationScroll = false; }
    }

    private bool alignmentQueued;

    /// <summary>
    /// Coalesces many size-change events into one dispatched alignment pass; the flag is cleared if
    /// dispatch fails so a later event can retry.
    /// </summary>
    private void QueueHistoryAlignment()
    {
        if (!PaymentHistory.IsVisible || alignmentQueued) return;
        alignmentQueued = true;
        if (!Dispatcher.Dispatch(() => { alignmentQueued = false; AlignHistoryValues(); })) alignmentQueued = false;
    }

    /// <summary>
    /// Right-shifts the summary and amount rows by the history scrollbar width so their amounts
    /// line up with the history amounts. Native ActualWidth is used because it reflects the
    /// scrollbar; e.g. viewport 400, content 384 gives a 16-unit margin.
    /// </summary>
    private void AlignHistoryValues()
    {
        if (!PaymentHistory.IsVisible || PaymentHistory.Width <= 0 || historyRows.Width <= 0)
            return;
        double rowWidth = PaymentHistory.Width, contentWidth = historyRows.Width;
#if WINDOWS
        if (PaymentHistory.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement viewport
            || historyRows.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement rows
            || viewport.ActualWidth <= 0 || rows.ActualWidth <= 0) return;
        rowWidth = viewport.ActualWidth;
        contentWidth = rows.ActualWidth;
#endif

        double adjustment = Math.Max(0, rowWidth - contentWidth);
        // Ignores differences of half a unit or less, which stops margin changes from triggering
        // another resize loop.
        if (Math.Abs(summary.Margin.Right - adjustment) <= .5) return;
        summary.Margin = amountRow.Margin = new(0, 0, adjustment, 0);
    }

    public void SetBalance(string caption, decimal amount, bool visible = true)
    {
        BalanceCaption.Text = caption;
        Balance.Text = "$" + N(Math.Abs(amount));
        BalanceRow.IsVisible = visible;
    }

    public void SetAmountEditing(bool enabled)
    {
        foreach (PosButton button in amountButtons) button.IsEnabled = enabled;
        // Quick buttons are re-enabled only if their suggestion was valid, so an invalid value
        // stays disabled after editing resumes.
        for (int index = 0; index < quickAmountButtons.Count; index++)
            quickAmountButtons[index].IsEnabled = enabled && quickAmountAllowed[index];
    }

    /// <summary>
    /// Every caption is registered for scaling at its base size; callers that set FontSize right
    /// away must apply VisualScale themselves.
    /// </summary>
    private Label Caption(string text, double size, bool bold = false)
    {
        Label label = new() { Text = text, FontSize = size, FontFamily = bold ? "OpenSansSemibold" : "OpenSansRegular", TextColor = AppAppearance.Text, LineBreakMode = LineBreakMode.WordWrap, HorizontalOptions = LayoutOptions.Fill };
        captions.Add((label, size));
        return label;
    }

    private static Grid AmountLine(Label caption, Label value)
    {
        value.HorizontalTextAlignment = TextAlignment.End;
        Grid grid = new() { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        grid.Add(caption);
        grid.Add(value, 1, 0);
        return grid;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark whatever the system locale.
    /// </summary>
    private static string N(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
