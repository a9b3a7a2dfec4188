using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

sealed class TenderReviewPanelLayout : ContentView
{
    readonly List<(Label label, double baseSize)> captions = [];
    readonly List<(Label label, double baseSize)> rowCaptions = [];
    readonly Grid card;
    readonly Grid header;
    readonly VerticalStackLayout rows;
    readonly Image artwork;
    readonly ScrollView list;
    public double VisualScale { get; private set; } = 1;
    public Label Information { get; }
    public Label Summary { get; }
    public Label Details { get; }
    public ProgressBar Waiting { get; }
    public PosButton Primary { get; }
    public PosButton Cancel { get; }
    public TenderReviewPanelLayout(TenderKind kind, string title, string information, string primaryCaption,
        Action submit, Action cancel)
    {
        card = new Grid { Padding = new Thickness(8, 4), RowSpacing = 4 };
        // There are eight auto rows: header, information, progress, list, summary, details,
        // confirm and cancel.
        for (var i = 0; i < 8; i++) card.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        header = new Grid { ColumnSpacing = 10 };
        artwork = new Image
        {
            Source = AppAppearance.IsSuperLite ? null : PaymentDialogLayout.MethodImage(kind),
            IsVisible = !AppAppearance.IsSuperLite,
            WidthRequest = 48,
            HeightRequest = 48,
            Aspect = Aspect.AspectFit
        };
        SemanticProperties.SetDescription(artwork, TenderCheckout.Caption(kind));
        var heading = Caption(title, 22, true);
        heading.VerticalTextAlignment = TextAlignment.Center;
        // With artwork shown, the heading takes the star column beside it. Otherwise it fills the
        // header alone.
        if (artwork.IsVisible)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.Add(artwork);
            header.Add(heading, 1, 0);
        }
        else header.Add(heading);
        card.Add(header, 0, 0);
        Information = Caption(information, 14);
        card.Add(Information, 0, 1);
        Waiting = new ProgressBar { ProgressColor = AppAppearance.Accent, HeightRequest = 8, IsVisible = false };
        // Indeterminate mode is set on the native WinUI bar once a handler exists. Before that
        // there is no platform view.
        Waiting.HandlerChanged += (_, _) =>
        {
#if WINDOWS
            if (Waiting.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar platform)
                platform.IsIndeterminate = true;
#endif
        };
        card.Add(Waiting, 0, 2);
        rows = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(0, 0, 20, 0) };
        list = new ScrollView
        {
            Content = rows,
            HeightRequest = 180,
            Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };
        card.Add(list, 0, 3);
        Summary = Caption("", 18, true);
        Summary.IsVisible = false;
        card.Add(Summary, 0, 4);
        Details = Caption("", 14);
        Details.IsVisible = false;
        card.Add(Details, 0, 5);
        Primary = new(primaryCaption, "green", null, 18, submit) { MinimumHeightRequest = 44 };
        Cancel = new("Cancel", "red", null, 18, cancel) { MinimumHeightRequest = 44 };
        card.Add(Primary, 0, 6);
        card.Add(Cancel, 0, 7);
        Content = new ScrollView { Content = card, Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never };
        AppAppearance.Apply(this);
    }
    public void ClearRows() { rows.Clear(); rowCaptions.Clear(); }
    public void AddRow(string text, double size = 15, Color? color = null, bool bold = false)
    {
        var label = new Label
        {
            Text = text,
            FontSize = size * VisualScale,
            FontFamily = bold ? "OpenSansSemibold" : "OpenSansRegular",
            TextColor = color ?? AppAppearance.Text,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // The unscaled size is kept so ApplyScale can rescale from the base. ClearRows drops these
        // entries together with the labels.
        rowCaptions.Add((label, size));
        rows.Add(label);
    }
    public void ShowCompletedStep(string step) => AddRow("✓ " + step);
    public void MarkCurrentRequestFailed() => AddRow("Request failed", color: PosTheme.C("#FFA94D"), bold: true);
    public void ApplyScale(double scale)
    {
        // Non-finite scales fall back to 1, and others are clamped to 1 through 2.25. Every size
        // below is a base value times this scale, so repeated calls do not compound.
        scale = double.IsFinite(scale) ? Math.Clamp(scale, 1, 2.25) : 1;
        // Changes under 0.005 are ignored to avoid relayout for negligible differences.
        if (Math.Abs(scale - VisualScale) < .005) return;
        VisualScale = scale;
        card.Padding = new Thickness(8 * scale, 4 * scale);
        card.RowSpacing = 4 * scale;
        header.ColumnSpacing = 10 * scale;
        artwork.WidthRequest = artwork.HeightRequest = 48 * scale;
        foreach (var (label, size) in captions) label.FontSize = size * scale;
        foreach (var (label, size) in rowCaptions) label.FontSize = size * scale;
        rows.Spacing = 6 * scale;
        rows.Padding = new Thickness(0, 0, 20 * scale, 0);
        list.HeightRequest = 180 * scale;
        Primary.MinimumHeightRequest = Cancel.MinimumHeightRequest = 44 * scale;
        Primary.SetFontSize(18 * scale);
        Cancel.SetFontSize(18 * scale);
    }
    /// <summary>
    /// This creates a scalable label at its base size and registers it in captions.
    /// </summary>
    Label Caption(string text, double size, bool bold = false)
    {
        var label = new Label
        {
            Text = text,
            FontSize = size,
            FontFamily = bold ? "OpenSansSemibold" : "OpenSansRegular",
            TextColor = AppAppearance.Text,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // Each caption is registered with its base size. It is created at that base size, so any
        // scale set before construction ends is not applied to it.
        captions.Add((label, size));
        return label;
    }
}
sealed class CashTallyPage : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer does not run inline inside the
    /// close path.
    /// </summary>
    readonly TaskCompletionSource<IReadOnlyList<CashCount>?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Entry[] entries = new Entry[CashTally.Denominations.Count];
    readonly Label[] amounts = new Label[CashTally.Denominations.Count];
    readonly int[] counts = new int[CashTally.Denominations.Count];
    readonly Label total;
    readonly Label feedback;
    readonly PosButton accept;
    readonly ContentView keypad = new();
    bool changing;
    bool closing;
    int activeIndex = -1;
    public Task<IReadOnlyList<CashCount>?> Answer => answer.Task;
    public CashTallyPage(IReadOnlyList<CashCount>? previous = null)
    {
        // Previous counts are normalized first. Denominations that are not in the list are not
        // shown.
        var working = previous is null ? new Dictionary<decimal, int>() : CashTally.Normalize(previous).ToDictionary(x => x.Denomination, x => x.Count);
        var panel = new Grid { Padding = 24, RowSpacing = 12, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) } };
        panel.Add(PosTheme.Text("Tally Cash", 28, "#FFFFFF", true));
        var main = new Grid { ColumnSpacing = 15, ColumnDefinitions = { new(GridLength.Star), new(180) } };
        var list = new VerticalStackLayout { Spacing = 6 };
        for (var i = 0; i < entries.Length; i++)
        {
            var index = i;
            var denomination = CashTally.Denominations[i];
            counts[i] = working.GetValueOrDefault(denomination);
            var row = new Grid
            {
                HeightRequest = 48,
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new(85), new(42), new(GridLength.Star), new(42), new(100)
                }
            };
            var label = PosTheme.Text("$" + denomination.ToString("0.00", CultureInfo.InvariantCulture), 20, "#FFFFFF", true);
            label.VerticalTextAlignment = TextAlignment.Center;
            row.Add(label);
            entries[i] = new()
            {
                Text = counts[i].ToString(CultureInfo.InvariantCulture),
                MaxLength = 7,
                Keyboard = Keyboard.Numeric,
                TextColor = Colors.White,
                BackgroundColor = PosTheme.C("#18374F"),
                FontSize = 22,
                HorizontalTextAlignment = TextAlignment.Center
            };
            SemanticProperties.SetDescription(entries[i], "Count of $" + denomination.ToString("0.00", CultureInfo.InvariantCulture));
            entries[i].Focused += (_, _) => Select(index);
            entries[i].TextChanged += (_, _) => Changed(index);
            // On the last entry, Completed stays on that entry rather than moving past the end.
            entries[i].Completed += (_, _) => entries[Math.Min(index + 1, entries.Length - 1)].Focus();
            // Decrement stops at zero, and increment at 186 stops at 9,999,999, the same range
            // typed input accepts.
            row.Add(new PosButton("−", "slate", null, 22, () => SetCount(index, Math.Max(0, counts[index] - 1))), 1, 0);
            row.Add(entries[i], 2, 0);
            row.Add(new PosButton("+", "slate", null, 22, () => SetCount(index, Math.Min(9_999_999, counts[index] + 1))), 3, 0);
            amounts[i] = PosTheme.Text("", 18, "#A8C8DE", false);
            amounts[i].HorizontalTextAlignment = TextAlignment.End;
            amounts[i].VerticalTextAlignment = TextAlignment.Center;
            row.Add(amounts[i], 4, 0);
            list.Add(row);
        }
        main.Add(new ScrollView { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Always });
        keypad.VerticalOptions = LayoutOptions.Center;
        main.Add(keypad, 1, 0);
        panel.Add(main, 0, 1);
        total = PosTheme.Text("", 31, "#FFFFFF", true);
        total.HorizontalTextAlignment = TextAlignment.End;
        panel.Add(total, 0, 2);
        feedback = PosTheme.Text("Select a count. Use the keypad or + and −.", 16, "#A8C8DE", false);
        panel.Add(feedback, 0, 3);
        var commands = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        accept = new("Accept count", "green", null, 19, () => Finish(Capture())) { HeightRequest = 56 };
        commands.Add(accept);
        commands.Add(new PosButton("Cancel", "red", null, 19, () => Finish(null)) { HeightRequest = 56 }, 1, 0);
        panel.Add(commands, 0, 4);
        SetCard(panel, 840, 800);
        Update();
    }
    IReadOnlyList<CashCount> Capture() =>
        CashTally.Normalize(counts.Select((count, index) => new CashCount(CashTally.Denominations[index], count)));
    void Select(int index)
    {
        // Refocusing the same entry keeps the existing keypad instead of rebuilding it.
        if (activeIndex == index) return;
        activeIndex = index;
        keypad.Content = new PosTextKeyboard(entries[index], true, 42);
        // Selection is deferred until after focus settles so that the whole count is highlighted
        // and typing replaces it. It is skipped when the page is already closing.
        Dispatcher.Dispatch(() =>
        {
            if (closing) return;
            entries[index].CursorPosition = 0;
            entries[index].SelectionLength = entries[index].Text?.Length ?? 0;
        });
    }
    void Changed(int index)
    {
        if (changing || closing) return;
        var text = entries[index].Text ?? "";
        // An empty entry counts as zero without rewriting the text, so the user can clear the
        // entry and retype.
        if (text.Length == 0) { counts[index] = 0; Update(); return; }
        // Only ASCII digits pass, so signs, separators and spaces fall through; NumberStyles.None
        // also rejects them. The 9,999,999 cap matches the + button limit and the seven-character
        // MaxLength.
        if (text.All(char.IsAsciiDigit) && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value <= 9_999_999)
        {
            counts[index] = value;
            Update();
        }
        else
        {
            // Rejected text is replaced with the last good count. The flag stops that write from
            // re-entering this handler as a second edit.
            changing = true;
            entries[index].Text = counts[index].ToString(CultureInfo.InvariantCulture);
            changing = false;
        }
    }
    void SetCount(int index, int value)
    {
        if (closing) return;
        counts[index] = value;
        // The flag keeps the programmatic text write from being parsed again by the TextChanged
        // handler.
        changing = true;
        entries[index].Text = value.ToString(CultureInfo.InvariantCulture);
        changing = false;
        entries[index].Focus();
        Update();
    }
    void Update()
    {
        for (var i = 0; i < counts.Length; i++)
            amounts[i].Text = (counts[i] * CashTally.Denominations[i]).ToString("0.00", CultureInfo.InvariantCulture);
        var sum = CashTally.Total(Capture());
        total.Text = "Total $" + sum.ToString("0.00", CultureInfo.InvariantCulture);
        // The button is disabled above 99,999.99, while the typed counts stay visible so the user
        // can correct them.
        accept.IsEnabled = sum <= 99_999.99m;
        feedback.Text = accept.IsEnabled ? "Select a count. Use the keypad or + and −." : "The cash count exceeds $99,999.99.";
    }
    /// <summary>
    /// Focus is dispatched so it runs after the modal has opened; the check skips it when the page
    /// closed first.
    /// </summary>
    protected override void OnOpened() => Dispatcher.Dispatch(() => { if (!closing) entries[0].Focus(); });
    async Task Finish(IReadOnlyList<CashCount>? value)
    {
        // A second call while closing is ignored. A non-null count over the cap is refused here as
        // well as by the disabled button, so the result never exceeds 99,999.99.
        if (closing || (value is not null && CashTally.Total(value) > 99_999.99m)) return;
        closing = true;
        // The task completes only after the dismissal is awaited, so awaiting callers resume with
        // the view already gone.
        await DismissAsync();
        answer.TrySetResult(value);
    }
    /// <summary>
    /// This covers closing by any route other than Finish. The caller still receives null, and the
    /// closing flag stops later handlers.
    /// </summary>
    protected override void OnClosed()
    {
        if (!closing)
        {
            closing = true;
            answer.TrySetResult(null);
        }
    }
}
