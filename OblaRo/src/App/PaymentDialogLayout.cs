using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

sealed class PaymentDialogLayout : ContentView
{
    decimal originalTotal;
    public Label Due { get; }
    public Entry Amount { get; }
    public Label Information { get; }
    public Label Balance { get; }
    public Grid Keys { get; }
    public PosButton Enter { get; }
    public PosButton Cancel { get; }
    public ProgressBar Waiting { get; }
    readonly List<PosButton> amountButtons = [];
    readonly Label totalLabel;
    readonly Label taxAdjustment;
    readonly CashPanelLayout? compact;
    readonly PaymentButtonProgress actionProgress;
    bool originalTotalVisible;
    double? informationFontSize;
    View? terminalArtwork;
    readonly bool kioskTerminal;
    readonly TenderKind terminalKind;
    decimal terminalAmount;
    Grid keySlot;

    public PaymentDialogLayout(TenderKind kind, string title, decimal total, decimal due, IReadOnlyList<TenderEntry> tenders,
        string information, Action<int> press, Action submit, Action cancel, string enterCaption = "End",
        IEnumerable<string>? notices = null, string? dueCaption = null, bool embeddedPanel = false,
        bool kioskTerminal = false)
    {
        this.kioskTerminal = kioskTerminal;
        terminalKind = kind; terminalAmount = due;
        originalTotal = total;
        // The embedded layout hands every public control to the compact panel and returns early,
        // so keySlot and actionProgress stay unassigned; members that touch them are reached only
        // through paths guarded by compact being null.
        if (embeddedPanel)
        {
            compact = new CashPanelLayout(title, due, information, press, submit, cancel, total, tenders,
                notices, null, null, kind, dueCaption, enterCaption);
            // Remembered so a reset or preview can restore the compact panel's own choice of
            // showing the sale total.
            originalTotalVisible = compact.ShowSaleTotal;
            totalLabel = compact.Total; taxAdjustment = compact.TaxAdjustment;
            Due = compact.Due; Amount = compact.Amount; Information = compact.Information;
            Balance = compact.Balance; Keys = compact.Keys; Enter = compact.Enter;
            Cancel = compact.Cancel; Waiting = compact.Waiting;
            Content = compact;
            return;
        }
        var root = new VerticalStackLayout { Padding = 24, Spacing = 16 };
        Content = root;
        root.Add(PosTheme.Text(title, 28, "#FFFFFF", true));
        var body = new Grid { ColumnSpacing = 20 };
        body.ColumnDefinitions.Add(new(GridLength.Star));
        body.ColumnDefinitions.Add(new(GridLength.Star));
        var summary = new VerticalStackLayout { Spacing = 14 };
        totalLabel = PosTheme.Text($"Total ${N(Math.Abs(total))}", 31, "#A8D7F5", true);
        summary.Add(totalLabel);
        taxAdjustment = PosTheme.Text("", 17, "#C4D7E8", false);
        taxAdjustment.IsVisible = false;
        summary.Add(taxAdjustment);
        var method = new Image {
            Source = MethodImage(kind), HeightRequest = 145, WidthRequest = 180, HorizontalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit
        };
        SemanticProperties.SetDescription(method, TenderCheckout.Caption(kind));
        summary.Add(method);
        summary.Add(PosTheme.Text("Information", 21, "#FFFFFF", true));
        if (notices != null)
            foreach (string notice in notices) summary.Add(PosTheme.Text(notice, 18, "#C4D7E8", false));
        Information = PosTheme.Text(information, 19, "#C4D7E8", false);
        summary.Add(Information);
        Waiting = new ProgressBar { ProgressColor = AppAppearance.Accent, HeightRequest = 8, IsVisible = false, HorizontalOptions = LayoutOptions.Fill };
        // The MAUI bar has no indeterminate mode, so the native WinUI control is switched once a
        // handler exists; before that PlatformView is not available.
        Waiting.HandlerChanged += (_, _) => {
#if WINDOWS
            if (Waiting.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native)
                native.IsIndeterminate = true;
#endif
        };
        summary.Add(Waiting);
        body.Add(summary);

        var right = new VerticalStackLayout { Spacing = 10 };
        // A negative due is a refund; the sign goes into the caption and the amount is always
        // shown as its absolute value.
        Due = PosTheme.Text($"{dueCaption ?? TenderCheckout.Caption(kind) + (due < 0 ? " Refund Due" : " Due")}  ${N(Math.Abs(due))}", 26, "#FFFFFF", true);
        right.Add(Due);
        var applied = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(4, 4, 24, 4) };
        foreach (TenderEntry tender in tenders ?? Array.Empty<TenderEntry>())
        {
            var payment = new Grid();
            payment.ColumnDefinitions.Add(new(GridLength.Star));
            payment.ColumnDefinitions.Add(new(GridLength.Auto));
            payment.ColumnSpacing = 14;
            payment.Add(PosTheme.Text(tender.Description, 16, "#C4D7E8", false));
            payment.Add(PosTheme.Text("$" + N(tender.Amount), 18, "#FFFFFF", true), 1);
            applied.Add(payment);
        }
        right.Add(new ScrollView { Content = applied, HeightRequest = 90 });
        Balance = PosTheme.Text($"Balance Due  ${N(Math.Abs(due))}", 23, "#A8D7F5", true);
        right.Add(Balance);
        Amount = new Entry {
            IsReadOnly = true, Placeholder = "$" + N(Math.Abs(due)), FontSize = 34,
            TextColor = Colors.White, BackgroundColor = PosTheme.C("#17354C"), HorizontalTextAlignment = TextAlignment.End,
            MinimumHeightRequest = 58
        };
        right.Add(Amount);
        Keys = new Grid { HeightRequest = 280, ColumnSpacing = 7, RowSpacing = 7 };
        for (int i = 0; i < 4; i++)
        {
            Keys.ColumnDefinitions.Add(new(GridLength.Star));
            Keys.RowDefinitions.Add(new(GridLength.Star));
        }
        // Laid out three per row, left to right, top to bottom: index i goes to column i % 3 and
        // row i / 3, so "00" lands at column 0, row 3.
        string[] normal = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "000"];
        for (int i = 0; i < normal.Length; i++)
        {
            string number = normal[i];
            var button = new PosButton(number, "slate", fontSize: 25, clicked: () => {
                // Multi-digit keys send one press per character, so "000" produces three presses
                // of the character code for zero.
                foreach (char character in number) press((int)character);
            });
            amountButtons.Add(button);
            Keys.Add(button, i % 3, i / 3);
        }
        // 127 is the ASCII DEL code, which the press handler receives in the same character-code
        // form as the digits.
        var delete = new PosButton("Del", "red", fontSize: 19, clicked: () => press(127));
        amountButtons.Add(delete);
        Keys.Add(delete, 3, 0);
        Enter = new PosButton(enterCaption, "green", fontSize: 20, clicked: submit);
        actionProgress = new PaymentButtonProgress(Enter);
        Keys.Add(Enter, 3, 1);
        // Enter sits in column 3 from row 1 and spans rows 1 to 3, below Del.
        Grid.SetRowSpan(Enter, 3);
        // The keypad lives in its own grid so the pinpad artwork can be layered into the same slot
        // and swapped in by visibility.
        keySlot = new Grid();
        keySlot.Add(Keys);
        right.Add(keySlot);
        body.Add(right, 1);
        root.Add(body);
        Cancel = new PosButton("Cancel", "red", fontSize: 20, clicked: cancel) { HeightRequest = 56 };
        root.Add(Cancel);
    }

    internal void BindManualPayment(TenderKind kind, string title, decimal total, decimal due,
        IReadOnlyList<TenderEntry> payments, IEnumerable<string>? notices, string? dueCaption)
    {
        // Rebinding only works on the embedded panel; the full layout builds its content once in
        // the constructor.
        if (compact is null) throw new InvalidOperationException("Only a Main payment panel can be reused.");
        // The new total replaces the one ResetBenefitPreview restores.
        originalTotal = total;
        compact.BindPayment(title, kind, total, due, payments, notices, null, dueCaption);
        originalTotalVisible = compact.ShowSaleTotal;
    }

    internal void ClearPaymentValues() => compact?.ClearPaymentValues();

    public void SetActionBusy(bool busy)
    {
        if (compact is not null)
            compact.SetActionBusy(busy);
        else
            actionProgress.SetBusy(busy, "Wait…");
    }

    public void ApplyScale(double scale)
    {
        compact?.ApplyScale(scale);
        // Without the compact panel the artwork keeps a fixed 280 height regardless of scale.
        if (terminalArtwork != null) terminalArtwork.HeightRequest =
            compact?.TerminalArtworkHeight ?? 280;
        // The base size set through SetInformationFontSize is rescaled here; without one, the
        // label keeps its current size.
        if (informationFontSize is double baseInformation)
            Information.FontSize = baseInformation * (compact?.VisualScale ?? 1);
    }

    public void SetTerminalProcessing(bool processing)
    {
        // The artwork is built once, on the first processing call, and only for the full layout or
        // a kiosk compact panel; later calls reuse it and only toggle visibility.
        if (processing && terminalArtwork == null && (compact == null || kioskTerminal))
        {
            terminalArtwork = new KioskPinpadArtwork(terminalKind, terminalAmount);
            terminalArtwork.HeightRequest = compact?.TerminalArtworkHeight ?? 280;
            terminalArtwork.HorizontalOptions = LayoutOptions.Fill;
            terminalArtwork.VerticalOptions = LayoutOptions.Center;
            if (compact != null) compact.Card.Add(terminalArtwork, 0, 5);
            else keySlot.Add(terminalArtwork);
        }
        // A compact panel that is not a kiosk never shows the pinpad artwork and keeps its keypad
        // visible, so the processing flag has no visual effect there.
        if (compact != null && !kioskTerminal)
        {
            if (terminalArtwork != null) terminalArtwork.IsVisible = false;
            Keys.IsVisible = true;
            return;
        }
        Keys.IsVisible = !processing;
        compact?.SetTerminalProcessing(processing);
        if (terminalArtwork != null) terminalArtwork.IsVisible = processing;
        // Stopping the animation when processing ends keeps it from running while hidden; it is
        // not removed, so a later processing call shows the same instance again.
        if (!processing && terminalArtwork is KioskPinpadArtwork animation) animation.Stop();
    }

    public void SetTerminalAmount(decimal amount)
    {
        terminalAmount = amount;
        if (terminalArtwork is KioskPinpadArtwork animation) animation.SetAmount(amount);
    }

    /// <summary>Synchronizes the registrar's card-entry caption and animated pinpad.</summary>
    public void SetTerminalState(string caption, bool waitingForCard)
    {
        if (terminalArtwork is KioskPinpadArtwork animation)
            animation.UpdateState(caption, waitingForCard);
    }

    public void StopTerminalAnimation()
    {
        if (terminalArtwork is KioskPinpadArtwork animation) animation.Stop();
    }

    public void SetInformationFontSize(double size)
    {
        informationFontSize = size;
        // The unscaled size is stored so a later ApplyScale multiplies from the base and does not
        // compound.
        Information.FontSize = size * (compact?.VisualScale ?? 1);
    }
    public void SetDue(string caption, decimal amount)
    {
        if (compact != null) compact.SetDue(caption, amount);
        else Due.Text = $"{caption}  ${N(Math.Abs(amount))}";
    }
    public void SetBalance(string caption, decimal amount)
    {
        if (compact != null) compact.SetBalance(caption, amount, true);
        else Balance.Text = $"{caption}  ${N(Math.Abs(amount))}";
    }
    public void SetBalanceColor(Color color)
    {
        // Both labels are recolored because in the compact panel the amount and its caption are
        // separate labels.
        Balance.TextColor = color;
        if (compact != null) compact.BalanceCaption.TextColor = color;
    }
    public void SetInformation(string text)
    {
        if (compact != null) compact.SetInformation(text);
        else Information.Text = text;
    }
    public void SetAmountEditing(bool enabled)
    {
        if (compact != null)
        {
            compact.SetAmountEditing(enabled);
            return;
        }
        // Every digit key and Del is disabled together; Enter and Cancel stay enabled.
        foreach (var button in amountButtons) button.IsEnabled = enabled;
    }

    /// <summary>
    /// Restores only the payment display to the loaded sale.
    /// </summary>
    public void ResetBenefitPreview()
    {
        // Only the displayed total and tax notice are restored; balance text and color are left as
        // the last preview set them.
        if (compact != null) compact.SetTotal("Total", originalTotal, originalTotalVisible);
        else totalLabel.Text = $"Total ${N(Math.Abs(originalTotal))}";
        taxAdjustment.IsVisible = false;
    }

    public void ShowBenefitPreview(SaleSnapshot sale, IReadOnlyList<DetailLine> projected, decimal amount,
        bool external = false)
    {
        SaleTotals original = Pos01Calculator.UnpaidTotals(sale.Lines);
        SaleTotals adjusted = Pos01Calculator.UnpaidTotals(projected);
        // Clamped at zero so a projection that raises tax never shows a negative removal; the
        // notice is hidden whenever this is zero.
        decimal taxRemoved = Math.Max(0m, original.Tax - adjusted.Tax);
        string totalCaption = adjusted.Total != original.Total ? "Adjusted total" : "Total";
        // In the compact panel the total is forced visible when the projection changes it, even if
        // the panel would not otherwise show the sale total.
        if (compact != null) compact.SetTotal(totalCaption, adjusted.Total,
            originalTotalVisible || adjusted.Total != original.Total);
        else totalLabel.Text = $"{totalCaption} ${N(Math.Abs(adjusted.Total))}";
        taxAdjustment.Text = $"Tax removed after {(external ? "confirmation" : "approval")}: ${N(taxRemoved)}";
        taxAdjustment.IsVisible = taxRemoved > 0;
        // Balance left after this payment: the adjusted total less tenders already received less
        // the amount being entered. Example: adjusted total 50.00, received 20.00, amount 40.00
        // gives -10.00, shown as "Exceeds balance by $10.00" in the warning color.
        decimal refreshedBalance = Math.Abs(adjusted.Total) - (sale.Header.Tenders?.Received ?? 0m) - amount;
        SetBalance(refreshedBalance < 0 ? "Exceeds balance by" : "Remaining after payment", Math.Abs(refreshedBalance));
        SetBalanceColor(refreshedBalance < 0 ? PosTheme.C(AppAppearance.IsLight ? "#995000" : "#FFC879") : AppAppearance.Text);
    }

    /// <summary>
    /// Builds the image file name from the tender kind; kinds not listed fall back to
    /// "payment_other.png", and the two WIC-style kinds share one image.
    /// </summary>
    internal static string MethodImage(TenderKind kind) => "payment_" + kind switch {
        TenderKind.Cash => "cash", TenderKind.Credit => "credit", TenderKind.Debit => "debit",
        TenderKind.EbtCash => "ebtcash", TenderKind.EbtFood => "ebtfood",
        TenderKind.Ewic or TenderKind.Wic => "ewic", TenderKind.Check => "check",
        TenderKind.Account => "account", TenderKind.Voucher => "voucher",
        TenderKind.Gift => "gift", TenderKind.Reward => "reward", _ => "other"
    } + ".png";

    /// <summary>
    /// Invariant culture keeps a period as the decimal separator and two places whatever the
    /// terminal's locale, e.g. 5 becomes "5.00".
    /// </summary>
    static string N(decimal n) => n.ToString("0.00", CultureInfo.InvariantCulture);
}
