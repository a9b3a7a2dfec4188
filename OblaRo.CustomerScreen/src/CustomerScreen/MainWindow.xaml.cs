/*
 * Drives a customer-facing display window that a cashier process controls over standard input and
 * output. Tab-separated FRAME, CHECKOUT, ABORT and PING lines are read on a background task, sale
 * frames are rendered through Bind on the UI thread, and replies are written back through one
 * shared gate. When the sale content stays unchanged and idle timing allows, the left panel
 * rotates promotion slides every seven seconds; the slides come from an optional MSI path that a
 * background loop refreshes, and otherwise the panel shows a welcome, order or change view. A
 * checkout request opens a tip and signature overlay, publishes stage updates as the customer
 * moves through it, and sends its result back as a RESULT line. The window places itself on a
 * non-primary monitor at load and after display changes, and closes when there is none or when
 * input ends.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.CustomerScreen;

public partial class MainWindow
{
    /// <summary>
    /// Windows sends this message after the display configuration changes; WindowMessage reacts to
    /// it by placing the window again.
    /// </summary>
    const int DisplayChangeMessage = 0x007E;
    /// <summary>
    /// 1 is the default landscape layout, 2 portrait and 3 landscape with cash-discount column
    /// widths; any other constructor value falls back to 1.
    /// </summary>
    readonly int layout;

    /// <summary>
    /// Reports the tick count of the session's last user input; RefreshIdlePresentation uses it to
    /// measure how long the screen has gone untouched.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInput input);

    /// <summary>
    /// Mirrors the Win32 LASTINPUTINFO layout, a byte size followed by a tick count; Size must be
    /// set before the call.
    /// </summary>
    struct LastInput
    {
        public uint Size;
        public uint Tick;
    }

    /// <summary>
    /// Cancelled in OnClosing; it ends RefreshPhotos and bounds each of its refresh cycles through
    /// a linked source.
    /// </summary>
    readonly CancellationTokenSource photoStop = new();
    // Always retain the last loaded publication across source failures.
    IReadOnlyList<CustomerScreenSpecial> liveSpecials = [];
    /// <summary>
    /// Each tick advances to the next promotion slide. It is stopped while a checkout overlay is
    /// open, and restarted when a slide set is first shown so that slide gets a full interval.
    /// </summary>
    readonly DispatcherTimer rotation = new() { Interval = TimeSpan.FromSeconds(7) };
    /// <summary>
    /// Polls once a second so promotions can appear after idleness even when no new frame arrives.
    /// </summary>
    readonly DispatcherTimer idleCheck = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seeded with the start tick; Bind calls ContentChanged to restart its idle window whenever
    /// the sale projection changes.
    /// </summary>
    readonly PromotionIdleTiming promotionTiming = new(Environment.TickCount64);
    HwndSource? windowSource;
    /// <summary>
    /// Last frame passed to Bind, already carrying liveSpecials once they are loaded; the idle
    /// refresh, the rotation and the photo loop all read it.
    /// </summary>
    CustomerScreenFrame? current;
    /// <summary>
    /// Set by BeginCheckout and cleared together with checkoutCompletion in CompleteCheckout or
    /// CancelCheckout; while it is set, idle refreshes do nothing.
    /// </summary>
    CustomerScreenCheckoutRequest? checkoutRequest;
    TaskCompletionSource<CustomerScreenCheckoutResult>? checkoutCompletion;
    readonly string? msiPath;
    /// <summary>
    /// JSON projection of the sale fields from the last frame; a different projection counts as a
    /// content change.
    /// </summary>
    string saleSignature = string.Empty;
    /// <summary>
    /// Joined field text of the specials last bound; a change resets the slide index.
    /// </summary>
    string specialsSignature = string.Empty;
    /// <summary>
    /// -1 means no slide has been chosen for the current collection; NextSpecial then moves to 0.
    /// </summary>
    int specialIndex = -1;
    /// <summary>
    /// Separates "nothing loaded yet" from "loaded and empty", so frames keep their own specials
    /// until the first refresh succeeds.
    /// </summary>
    bool liveSpecialsLoaded;
    bool promotionsVisible;
    /// <summary>
    /// Tip chosen on the tip step, in dollars; CompleteCheckout reports this value.
    /// </summary>
    decimal selectedTip;
    /// <summary>
    /// Digits typed on the custom tip keypad, read as cents with leading zeros dropped.
    /// </summary>
    string customTipDigits = string.Empty;
    /// <summary>
    /// Set first in OnClosing so late display-change messages and photo updates are ignored.
    /// </summary>
    bool closing;
    /// <summary>
    /// True while the change view is showing, so its scale-in animation runs only when the view is
    /// entered.
    /// </summary>
    bool showingComplete;

    /// <summary>
    /// Row model for the items list: money is already formatted as text, Badges appear with the
    /// line, and IsNew marks a line absent from the previous frame so ItemRow_Loaded can animate
    /// it.
    /// </summary>
    sealed record LineView(string Description, string Quantity, string Cash, string Credit, bool Voided, bool Modifier, bool DualPrices, IReadOnlyList<BadgeView> Badges, bool IsNew);
    sealed record BadgeView(string Text, string Background, string Foreground);

    /// <summary>
    /// Portrait and cash-discount layouts rearrange the XAML grids right after InitializeComponent,
    /// while layout 1 keeps them as designed. Window placement waits for OnLoaded; the idle check
    /// and rotation timers start here but change nothing until a frame is bound.
    /// </summary>
    public MainWindow(int layout, string? msiPath = null)
    {
        this.layout = layout is 2 or 3 ? layout : 1;
        this.msiPath = msiPath;
        InitializeComponent();
        switch (this.layout)
        {
            case 2: ConfigurePortrait(); break;
            case 3: ConfigureCashDiscountHorizontal(); break;
        }
        // The window handle exists only once the source is initialized, so the message hook is
        // added there.
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Closing += OnClosing;
        rotation.Tick += (_, _) => NextSpecial();
        idleCheck.Tick += (_, _) => RefreshIdlePresentation();
        idleCheck.Start();
        SignaturePad.DefaultDrawingAttributes.Color = Color.FromRgb(104, 167, 255);
        SignaturePad.DefaultDrawingAttributes.Width = 3;
        SignaturePad.DefaultDrawingAttributes.Height = 3;
        SignaturePad.DefaultDrawingAttributes.FitToCurve = true;
        // Keeps the signature prompt in step with whether any stroke exists, including after the
        // pad is cleared.
        SignaturePad.Strokes.StrokesChanged += (_, _) => RefreshSignatureNotice();
        rotation.Start();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The HwndSource is kept so OnClosing can remove the hook.
        windowSource = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        windowSource?.AddHook(WindowMessage);
    }

    /// <summary>
    /// Always returns zero and leaves handled false, so every message still reaches default
    /// processing. A display change while the window is open either places it again or, when no
    /// customer monitor remains, closes it.
    /// </summary>
    private IntPtr WindowMessage(IntPtr window, int message, IntPtr parameter, IntPtr data, ref bool handled)
    {
        if (message == DisplayChangeMessage && !closing && !MoveToCustomerMonitor())
            CloseForMissingCustomerMonitor();
        return IntPtr.Zero;
    }

    /// <summary>
    /// Hides the window before closing it, and cancels any active checkout so its pending result
    /// completes as a cancel instead of never finishing. Calls made after closing has begun return
    /// at once.
    /// </summary>
    private void CloseForMissingCustomerMonitor()
    {
        if (closing)
            return;
        Opacity = 0;
        Hide();
        CancelCheckout();
        Close();
    }

    /// <summary>
    /// Stacks everything in one column on a 1024-wide surface: a 430-pixel promotion row, a
    /// 16-pixel gap, the items list taking the remaining height, then the eligibility bar and the
    /// totals sized to their content. The third DesignSurface row gets zero height.
    /// </summary>
    private void ConfigurePortrait()
    {
        DesignSurface.Width = 1024;
        DesignSurface.Height = 1280;
        DesignSurface.RowDefinitions[0].Height = new GridLength(104);
        DesignSurface.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
        DesignSurface.RowDefinitions[2].Height = new GridLength(0);

        Body.ColumnDefinitions.Clear();
        Body.ColumnDefinitions.Add(new ColumnDefinition());
        Body.RowDefinitions.Clear();
        Body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(430) });
        Body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        Body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetColumn(PromotionPanel, 0);
        Grid.SetRow(PromotionPanel, 0);
        Grid.SetRowSpan(PromotionPanel, 1);
        Grid.SetColumn(ItemsPanel, 0);
        Grid.SetRow(ItemsPanel, 2);
        Grid.SetColumn(TotalsPanel, 0);
        Grid.SetColumn(EligibilityInfoBar, 0);
        Grid.SetRow(EligibilityInfoBar, 3);
        Grid.SetRow(TotalsPanel, 4);
    }

    /// <summary>
    /// Keeps the three-column body, but splits the width left after the fixed 14-pixel gap 11 to 9
    /// between the left and right panels.
    /// </summary>
    private void ConfigureCashDiscountHorizontal()
    {
        DesignSurface.Width = 1024;
        DesignSurface.Height = 768;
        Body.ColumnDefinitions[0].Width = new GridLength(11, GridUnitType.Star);
        Body.ColumnDefinitions[1].Width = new GridLength(14);
        Body.ColumnDefinitions[2].Width = new GridLength(9, GridUnitType.Star);
    }

    /// <summary>
    /// The order matters: the window must first find a customer monitor, then announce READY on
    /// standard output, and only then start reading commands and loading photos.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!MoveToCustomerMonitor())
        {
            CloseForMissingCustomerMonitor();
            return;
        }
        // Show the window only after it is placed on the customer monitor.
        Opacity = 1;
        // UTF-8 without a byte order mark, so the first output line begins exactly with READY.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        await Console.Out.WriteLineAsync("READY\tOblaRo Customer Screen");
        await Console.Out.FlushAsync();
        // Runs on the thread pool because console reads block; all UI work from there goes through
        // the Dispatcher.
        _ = Task.Run(ReadLoop);
        // Presentation media is optional. A disconnected, renamed, or empty
        // MSI source never stops the already open customer display.
        if (!string.IsNullOrWhiteSpace(msiPath))
            _ = Task.Run(RefreshPhotos);
    }

    /// <summary>
    /// Builds the CustomerScreenPhotoRefresh once, and retries opening the source on later cycles
    /// if that fails. It then asks for updates every 15 seconds, or after 60 seconds following any
    /// failure. A linked token limits each cycle to 20 seconds; that timeout lands in the general
    /// catch, while cancelling photoStop ends the loop.
    /// </summary>
    private async Task RefreshPhotos()
    {
        CustomerScreenPhotoRefresh? refresh = null;
        while (!photoStop.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(15);
            try
            {
                // Disposed at the end of each iteration, so every cycle gets a fresh 20-second
                // limit.
                using var cycle = CancellationTokenSource.CreateLinkedTokenSource(photoStop.Token);
                cycle.CancelAfter(TimeSpan.FromSeconds(20));
                if (refresh is null)
                {
                    var source = await CustomerScreenPhotoSource.OpenAsync(msiPath!, cycle.Token);
                    var root = await source.ImageRootAsync(cycle.Token);
                    // The last argument maps a special's image name to a file under the image
                    // root. Blank names, and names whose resolution throws one of the listed
                    // exceptions, map to an empty path instead of failing the whole refresh.
                    refresh = new(root, source.SpecialsAsync, source.PhotoAsync,
                        name =>
                        {
                            if (string.IsNullOrWhiteSpace(name))
                                return "";
                            try
                            {
                                return CatalogItemImageRules.ResolveFile(root, name);
                            }
                            catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException)
                            {
                                return "";
                            }
                        }
                    );
                }

                var update = await refresh.RefreshAsync(cycle.Token);
                // Updates are applied on the UI thread, which owns liveSpecials and current; the
                // closing check drops updates that arrive during shutdown.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (closing || photoStop.IsCancellationRequested)
                        return;
                    // The first successful refresh is always applied, even when it is empty. Later
                    // ones apply only when the list differs by element equality or the image files
                    // changed.
                    var changedCollection = !liveSpecialsLoaded
                        || !liveSpecials.SequenceEqual(update.Specials);
                    if (changedCollection || update.ImagesChanged)
                    {
                        liveSpecials = update.Specials;
                        liveSpecialsLoaded = true;
                        // Rebinding the current frame reuses Bind's change detection, so a new
                        // collection restarts the slides.
                        var frame = current;
                        if (frame is not null)
                            Bind(frame with { Specials = liveSpecials });
                    }
                });
            }
            catch (OperationCanceledException) when (photoStop.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Retry later; the last loaded slides stay on screen.
                delay = TimeSpan.FromSeconds(60);
            }

            // Waiting on photoStop lets closing end the pause at once.
            try { await Task.Delay(delay, photoStop.Token); }
            catch (OperationCanceledException) when (photoStop.IsCancellationRequested) { break; }
        }
    }

    /// <summary>
    /// Each line is either PING, answered with PONG, or three tab-separated fields: a command, an
    /// identifier and a base64 JSON payload. Lines with another field count or an unknown command
    /// are ignored without a reply. A failure inside one command replies ERROR with the base64
    /// UTF-8 exception message and the loop continues; end of input or a read failure closes the
    /// window.
    /// </summary>
    async Task ReadLoop()
    {
        try
        {
            while (await Console.In.ReadLineAsync() is { } line)
            {
                if (line == "PING") { await Reply("PONG"); continue; }
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                try
                {
                    if (parts[0] == "CHECKOUT")
                    {
                        var request = System.Text.Json.JsonSerializer.Deserialize<CustomerScreenCheckoutRequest>(
                            Convert.FromBase64String(parts[2]));
                        if (request is null) throw new InvalidDataException("Empty customer checkout request.");
                        request.Validate();
                        // The identifier field must equal the request id in 32-digit "N" form;
                        // otherwise the request is rejected with an ERROR reply.
                        if (!string.Equals(parts[1], request.RequestId.ToString("N"), StringComparison.Ordinal))
                            throw new InvalidDataException("Customer checkout request identity mismatch.");
                        Task<CustomerScreenCheckoutResult> interaction = null!;
                        // BeginCheckout must run on the UI thread. If it throws because a checkout
                        // is already active, the exception surfaces from InvokeAsync and becomes
                        // an ERROR reply.
                        await Dispatcher.InvokeAsync(() => interaction = BeginCheckout(request));
                        // Not awaited, so the loop keeps serving PING, FRAME and ABORT lines while
                        // the customer works through the overlay; the RESULT line is sent later.
                        _ = ReplyCheckoutResult(parts[1], request, interaction);
                        continue;
                    }
                    if (parts[0] == "ABORT")
                    {
                        // Aborts only an active checkout with a matching id, and ignores stale or
                        // unknown ids without replying; ReplyCheckoutResult then sends the cancel
                        // result.
                        var request = checkoutRequest;
                        if (request is not null && string.Equals(parts[1], request.RequestId.ToString("N"), StringComparison.Ordinal))
                            await Dispatcher.InvokeAsync(() => CompleteCheckout(false, string.Empty));
                        continue;
                    }
                    if (parts[0] != "FRAME") continue;
                    var bytes = Convert.FromBase64String(parts[2]);
                    var frame = System.Text.Json.JsonSerializer.Deserialize<CustomerScreenFrame>(bytes)
                        ?? throw new InvalidDataException("Empty customer frame.");
                    await Dispatcher.InvokeAsync(() => Bind(frame));
                    // OK is sent only after the frame has been bound on the UI thread, so the
                    // reply means the screen already shows it.
                    await Reply("OK\t" + parts[1]);
                }
                catch (Exception ex)
                {
                    var error = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ex.Message));
                    await Reply("ERROR\t" + error);
                }
            }
        }
        catch
        {
            // A broken input stream ends the display like the end of input.
        }
        // Close must run on the UI thread; it raises OnClosing, which cancels any pending
        // checkout.
        await Dispatcher.InvokeAsync(Close);
    }

    // The cashier service may issue only one control request at a time, but a
    // display variant or tool can still overlap writers. Serialize every line.
    static readonly SemaphoreSlim outputGate = new(1, 1);
    /// <summary>
    /// Writes and flushes one line under the gate, so lines from the read loop, stage updates and
    /// checkout results never interleave.
    /// </summary>
    static async Task Reply(string value)
    {
        await outputGate.WaitAsync();
        try { await Console.Out.WriteLineAsync(value); await Console.Out.FlushAsync(); }
        finally { outputGate.Release(); }
    }

    /// <summary>
    /// Waits for the customer interaction, checks the result against its request once more, and
    /// sends RESULT with the id and base64 JSON. A failed check or a faulted interaction sends
    /// ERROR with the message instead, and that line carries no id.
    /// </summary>
    private static async Task ReplyCheckoutResult(
        string id, CustomerScreenCheckoutRequest request, Task<CustomerScreenCheckoutResult> interaction)
    {
        try
        {
            var result = await interaction;
            result.Validate(request);
            var payload = Convert.ToBase64String(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result));
            await Reply("RESULT\t" + id + "\t" + payload);
        }
        catch (Exception ex)
        {
            await Reply("ERROR\t" + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(ex.Message)));
        }
    }

    /// <summary>
    /// Swaps in the live specials when a publication has loaded, then detects two kinds of change.
    /// Sale content is compared through a JSON projection of money fields and line data, and the
    /// special collection through SpecialSignature. Fields outside the projection, such as heading,
    /// state or weight, update the screen without restarting the idle window. Both results decide
    /// whether the idle presentation must be redrawn.
    /// </summary>
    void Bind(CustomerScreenFrame frame)
    {
        if (liveSpecialsLoaded)
            frame = frame with { Specials = liveSpecials };
        var previous = current;
        current = frame;
        var saleProjection = System.Text.Json.JsonSerializer.Serialize(new
        {
            frame.Store, frame.Complete, frame.PaymentPending, frame.Subtotal, frame.Tax, frame.Discount,
            frame.Deposit, frame.CashTotal, frame.CreditTotal, frame.CreditSubtotal, frame.CreditTax,
            frame.CreditDiscount, frame.CreditDeposit, frame.Received, frame.Balance, frame.Change,
            frame.SettlementPriceLabel,
            Lines = frame.Lines.Select(x => new { x.LineId, x.Description, x.Quantity, x.CashAmount, x.CreditAmount, x.Voided })
        });
        // Ordinal comparison of serialized text; the projection lists its properties in a fixed
        // order, so equal values give equal text.
        var saleChanged = !string.Equals(saleProjection, saleSignature, StringComparison.Ordinal);
        if (saleChanged)
        {
            saleSignature = saleProjection;
            // Any content change restarts the idle window and hides promotions.
            promotionTiming.ContentChanged(Environment.TickCount64);
            promotionsVisible = false;
        }
        StoreName.Text = frame.Store;
        Heading.Text = frame.Heading;
        State.Text = frame.State;
        Weight.Text = WeightValue(frame.Weight);

        // Dual pricing switches the money columns between one price and
        // separate cash and credit prices.
        CashPriceHeader.Text = frame.DualPrices ? "CASH\nDISCOUNT" : "PRICE";
        CashTotalLabel.Text = frame.DualPrices ? "CASH\nDISCOUNT" : "TOTAL";
        CreditPriceHeader.Visibility = frame.DualPrices ? Visibility.Visible : Visibility.Collapsed;
        // The fourth header column is 128 pixels wide only with dual prices, and zero otherwise,
        // so the credit header takes no space.
        PriceHeaders.ColumnDefinitions[3].Width = new GridLength(frame.DualPrices ? 128 : 0);
        CreditTotalPanel.Visibility = frame.DualPrices ? Visibility.Visible : Visibility.Collapsed;
        // Without dual prices the cash total panel spans both total columns and rounds all four
        // corners.
        Grid.SetColumnSpan(CashTotalPanel, frame.DualPrices ? 1 : 2);
        CashTotalPanel.CornerRadius = frame.DualPrices ? new(10, 0, 0, 10) : new(10);
        StandardTotals.Visibility = frame.DualPrices ? Visibility.Collapsed : Visibility.Visible;
        DualTotals.Visibility = frame.DualPrices ? Visibility.Visible : Visibility.Collapsed;
        DualCashSubtotal.Text = Money(frame.Subtotal);
        DualCreditSubtotal.Text = Money(frame.CreditSubtotal);
        DualCashTax.Text = Money(frame.Tax);
        DualCreditTax.Text = Money(frame.CreditTax);
        DualCashDiscount.Text = Money(frame.Discount);
        DualCreditDiscount.Text = Money(frame.CreditDiscount);
        DualCashDeposit.Text = Money(frame.Deposit);
        DualCreditDeposit.Text = Money(frame.CreditDeposit);
        DualCashTotal.Text = Money(frame.CashTotal);
        DualCreditTotal.Text = Money(frame.CreditTotal);
        DualReceived.Text = Money(frame.Received);
        DualBalance.Text = Money(frame.Balance);
        DualBalance.Foreground = frame.Balance == 0 ? ResourceBrush("Muted") : ResourceBrush("Offer");
        SetBenefitPayment(DualEbtPaid, "EBT paid", frame.EbtPaid);
        SetBenefitPayment(DualEwicPaid, "eWIC paid", frame.EwicPaid);
        SetBenefitPayment(DualWicPaid, "WIC paid", frame.WicPaid);
        DualBenefitPayments.Visibility = frame.EbtPaid != 0 || frame.EwicPaid != 0 || frame.WicPaid != 0
            ? Visibility.Visible : Visibility.Collapsed;
        DualChange.Text = Money(frame.Change);
        // Change shows only before completion and when it is at least half a cent either way:
        // 0.004 stays hidden and -0.01 shows.
        DualChangeRow.Visibility = !frame.Complete && Math.Abs(frame.Change) >= 0.005m
            ? Visibility.Visible : Visibility.Collapsed;
        // A line is new only when both frames belong to an open sale, the line has a non-empty id,
        // and no line of the previous frame has that id. The first frame, and frames around
        // completion, mark nothing as new.
        Items.ItemsSource = frame.Lines.Select(x => new LineView(
            x.Description, x.Quantity + (x.ByWeight ? "LB" : ""), Money(x.CashAmount), Money(x.CreditAmount), x.Voided,
            x.Modifier, frame.DualPrices, ItemBadges(x, frame.DualPrices),
            previous is not null && !previous.Complete && !frame.Complete
            && x.LineId != Guid.Empty && previous.Lines.All(p => p.LineId != x.LineId))).ToArray();
        // Deferred to Loaded priority so the scroll happens after the new rows are laid out, which
        // keeps the latest line in view.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, ItemsScroll.ScrollToEnd);
        // Benefit item totals use invariant two-decimal text without a currency sign.
        EbtItems.Text = frame.EbtItems.ToString("0.00", CultureInfo.InvariantCulture);
        WicItems.Text = frame.WicItems.ToString("0.00", CultureInfo.InvariantCulture);
        SetBenefitPayment(EbtPaid, "EBT paid", frame.EbtPaid);
        SetBenefitPayment(EwicPaid, "eWIC paid", frame.EwicPaid);
        SetBenefitPayment(WicPaid, "WIC paid", frame.WicPaid);
        BenefitPayments.Visibility = frame.EbtPaid != 0 || frame.EwicPaid != 0 || frame.WicPaid != 0
            ? Visibility.Visible : Visibility.Collapsed;
        Subtotal.Text = Money(frame.Subtotal);
        Tax.Text = Money(frame.Tax);
        Discount.Text = Money(frame.Discount);
        Deposit.Text = Money(frame.Deposit);
        CashTotal.Text = Money(frame.CashTotal);
        CreditTotal.Text = Money(frame.CreditTotal);
        Received.Text = Money(frame.Received);
        Balance.Text = Money(frame.Balance);
        Change.Text = Money(frame.Change);
        ChangeRow.Visibility = !frame.Complete && Math.Abs(frame.Change) >= 0.005m
            ? Visibility.Visible : Visibility.Collapsed;
        PaymentStatus.Text = PaymentStage(frame);
        // Cash colour when complete, offer colour while payment is pending, muted otherwise.
        var accent = frame.Complete ? ResourceBrush("Cash")
            : frame.PaymentPending ? ResourceBrush("Offer") : ResourceBrush("Muted");
        State.Foreground = accent;
        PaymentStatus.Foreground = accent;
        Balance.Foreground = frame.Balance == 0 ? ResourceBrush("Muted") : ResourceBrush("Offer");
        var signature = SpecialSignature(frame.Specials);
        var specialsChanged = !string.Equals(signature, specialsSignature, StringComparison.Ordinal);
        specialsSignature = signature;
        // A collection change sends the display back to its first slide.
        if (specialsChanged)
            specialIndex = -1;
        // Forcing on either change redraws the panel even when promotions were not showing, so the
        // fallback or change view picks up the new frame.
        RefreshIdlePresentation(saleChanged || specialsChanged);

        // After a collection reset, RefreshIdlePresentation returns early when promotions stay
        // visible and leaves the index at -1; NextSpecial then moves it to 0 and shows the first
        // slide.
        if (promotionsVisible && frame.Specials.Count > 0)
        {
            if (specialIndex < 0)
            {
                NextSpecial();
            }
            // An image that was missing when shown is reloaded once its file exists.
            else if (PromotionImage.Source is null
                && File.Exists(frame.Specials[specialIndex].ImagePath))
            {
                ShowSpecial(frame.Specials[specialIndex], specialIndex, frame.Specials.Count);
            }
        }
    }

    /// <summary>
    /// Shows promotions once the idle timing allows it and switches back to
    /// the sale or completion view when it no longer does.
    /// </summary>
    private void RefreshIdlePresentation(bool forceRefresh = false)
    {
        var frame = current;
        // Nothing changes before the first frame arrives or while a checkout request is active.
        if (frame is null || checkoutRequest is not null) return;

        var input = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        // The age is the current tick minus the last input tick in wrapping 32-bit arithmetic, so
        // it holds across counter rollover. For example, a current tick of 1,000 and a last input
        // at 4,294,966,296 give 2,000. If the call fails, an age of 0 treats input as just now.
        var inputAge = GetLastInputInfo(ref input)
            ? unchecked((uint)(Environment.TickCount - (int)input.Tick)) : 0;
        var eligible = promotionTiming.CanShow(
            Environment.TickCount64, inputAge, frame.PaymentPending, checkoutRequest is not null);

        if (eligible && frame.Specials.Count > 0)
        {
            // Promotions are already showing, so the current slide is left to the rotation timer.
            if (promotionsVisible) return;
            promotionsVisible = true;
            specialIndex = 0;
            ShowSpecial(frame.Specials[0], 0, frame.Specials.Count);
            // Restarting the timer gives the first slide a full seven seconds.
            rotation.Stop();
            rotation.Start();
            return;
        }

        // The view switches away only when promotions were on screen or the caller forces a
        // redraw; otherwise an idleCheck tick leaves the current view alone.
        var transition = promotionsVisible || forceRefresh;
        promotionsVisible = false;
        if (!transition) return;
        if (frame.Complete) ShowComplete(frame);
        else ShowFallback(frame);
    }

    /// <summary>
    /// Hidden when the amount is zero; an amount of 12.5 shows "EBT paid  $12.50".
    /// </summary>
    private static void SetBenefitPayment(System.Windows.Controls.TextBlock target, string caption, decimal amount)
    {
        target.Text = caption + "  " + Money(amount);
        target.Visibility = amount != 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Badges come in a fixed order: EBT, WIC, per-pound price, tax, then special. With dual
    /// prices, a weighed line shows its cash per-pound price and, when present, the regular one, as
    /// in "CASH: 2.99LB | REGULAR: 3.19LB".
    /// </summary>
    private static IReadOnlyList<BadgeView> ItemBadges(CustomerScreenLine line, bool dualPrices)
    {
        var badges = new List<BadgeView>();
        if (line.EbtEligible) badges.Add(new("EBT", "#163D38", "#80DEB7"));
        if (line.WicEligible) badges.Add(new("WIC / eWIC", "#193955", "#9BC7FF"));
        if (line.ByWeight)
        {
            var price = WeightPrice(line.UnitPrice);
            if (dualPrices) price = "CASH: " + price
                + (line.RegularUnitPrice is { } regular ? " | REGULAR: " + WeightPrice(regular) : "");
            badges.Add(new(price, "#193C4C", "#B5E5F2"));
        }
        if (line.TaxAmount != 0) badges.Add(new("TAX " + Money(line.TaxAmount), "#29394B", "#D4E3EF"));
        if (line.Special) badges.Add(new("★ SPECIAL", "#493F25", "#FFD166"));
        return badges;
    }

    /// <summary>
    /// Only rows marked IsNew slide in, from 8 pixels to the right over 220 ms, and only when the
    /// system allows client area animation.
    /// </summary>
    private void ItemRow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border { DataContext: LineView { IsNew: true } } row
            || !SystemParameters.ClientAreaAnimation)
            return;
        var slide = new TranslateTransform();
        row.RenderTransform = slide;
        slide.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(
            8, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    /// <summary>
    /// Uses the absolute value with two to four decimals: -3.5 gives "3.50LB" and 1.2345 gives
    /// "1.2345LB".
    /// </summary>
    private static string WeightPrice(decimal value) =>
        Math.Abs(value).ToString("0.00##", CultureInfo.InvariantCulture) + "LB";

    /// <summary>
    /// Accepts an optional trailing "lb" in any case and invariant number text: " 2.125 LB " gives
    /// "2.125" and "1.5" gives "1.50". Blank or unparsable input shows "0.00".
    /// </summary>
    private static string WeightValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "0.00";
        var text = value.Trim();
        if (text.EndsWith("lb", StringComparison.OrdinalIgnoreCase))
            text = text[..^2].TrimEnd();
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var pounds)
            ? pounds.ToString("0.00#", CultureInfo.InvariantCulture) : "0.00";
    }

    /// <summary>
    /// Resets the tip and signature state for a new request, fills the three preset buttons with
    /// amounts from TipBase, opens the overlay and pauses slide rotation. The returned task
    /// completes once, from CompleteCheckout or CancelCheckout; its continuations run
    /// asynchronously, so completing it on the UI thread does not run the reply inline.
    /// </summary>
    private Task<CustomerScreenCheckoutResult> BeginCheckout(CustomerScreenCheckoutRequest request)
    {
        if (checkoutCompletion is not null)
            throw new InvalidOperationException("A customer checkout request is already active.");
        checkoutRequest = request;
        checkoutCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        selectedTip = 0;
        customTipDigits = string.Empty;
        CustomTipAmount.Text = "$0.00";
        CustomTipPanel.Visibility = Visibility.Collapsed;
        TipCancel.Visibility = Visibility.Visible;
        TipStep.Visibility = Visibility.Visible;
        SignatureStep.Visibility = Visibility.Collapsed;
        SignaturePad.Strokes.Clear();
        CheckoutTitle.Text = "Add a tip?";
        CheckoutAmount.Text = TenderName(request.Tender) + " · Amount " + Money(request.PaymentAmount)
            + " · Tip based on " + Money(request.TipBase);
        Tip10.Content = "10%\n" + Money(SuggestedTip(request.TipBase, 10));
        Tip15.Content = "15%\n" + Money(SuggestedTip(request.TipBase, 15));
        Tip18.Content = "18%\n" + Money(SuggestedTip(request.TipBase, 18));
        CheckoutOverlay.Visibility = Visibility.Visible;
        rotation.Stop();
        PublishCheckoutStage(CustomerScreenCheckoutStage.TipSelection);
        return checkoutCompletion.Task;
    }

    private void TipChoice_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their percentage as a digit Tag, and tags that do not parse are
        // ignored; SuggestedTip accepts only 0, 10, 15 or 18.
        if (checkoutRequest is null || sender is not Button { Tag: string text }
            || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var percent))
            return;
        selectedTip = SuggestedTip(checkoutRequest.TipBase, percent);
        ShowSignature();
    }

    private void CustomTipButton_Click(object sender, RoutedEventArgs e)
    {
        if (checkoutRequest is null) return;
        customTipDigits = string.Empty;
        RefreshCustomTip();
        CustomTipPanel.Visibility = Visibility.Visible;
        TipCancel.Visibility = Visibility.Collapsed;
        PublishCheckoutStage(CustomerScreenCheckoutStage.CustomTip);
    }

    private void CustomTipKey_Click(object sender, RoutedEventArgs e)
    {
        // Appends the key's Tag text and drops leading zeros, so pressing 0 first leaves the entry
        // empty; keys 1, 2, 5 give "125", shown as $1.25. A key that would push the entry past 8
        // characters is ignored.
        if (sender is not Button { Tag: string digit } || customTipDigits.Length + digit.Length > 8)
            return;
        customTipDigits = (customTipDigits + digit).TrimStart('0');
        RefreshCustomTip();
        PublishCheckoutStage(CustomerScreenCheckoutStage.CustomTip);
    }

    private void CustomTipDelete_Click(object sender, RoutedEventArgs e)
    {
        if (customTipDigits.Length > 0)
            customTipDigits = customTipDigits[..^1];
        RefreshCustomTip();
        PublishCheckoutStage(CustomerScreenCheckoutStage.CustomTip);
    }

    /// <summary>
    /// Returns from the keypad to the preset choices without changing selectedTip.
    /// </summary>
    private void CustomTipBack_Click(object sender, RoutedEventArgs e)
    {
        CustomTipPanel.Visibility = Visibility.Collapsed;
        TipCancel.Visibility = Visibility.Visible;
        PublishCheckoutStage(CustomerScreenCheckoutStage.TipSelection);
    }

    private void CustomTipContinue_Click(object sender, RoutedEventArgs e)
    {
        // The keypad value becomes the tip, even when it is zero.
        selectedTip = CustomTipValue();
        ShowSignature();
    }

    private void RefreshCustomTip() => CustomTipAmount.Text = Money(CustomTipValue());

    /// <summary>
    /// Reads the digits as cents, and an empty entry fails to parse and counts as 0. The cap of
    /// 99,999,999 cents is $999,999.99.
    /// </summary>
    private decimal CustomTipValue()
    {
        if (!long.TryParse(customTipDigits, NumberStyles.None, CultureInfo.InvariantCulture, out var cents))
            return 0;
        return Math.Min(99_999_999, cents) / 100m;
    }

    /// <summary>
    /// Shows the order, the tip and their sum, so an order of $40.00 with a $6.00 tip shows a total
    /// of $46.00. The signature step starts with an empty pad and a hidden skip button.
    /// </summary>
    private void ShowSignature()
    {
        if (checkoutRequest is null) return;
        TipStep.Visibility = Visibility.Collapsed;
        SignatureStep.Visibility = Visibility.Visible;
        SignatureSummary.Text = TenderName(checkoutRequest.Tender) + " · Order " + Money(checkoutRequest.PaymentAmount)
            + " · Tip " + Money(selectedTip) + " · Total " + Money(checkoutRequest.PaymentAmount + selectedTip);
        SkipSignature.Visibility = Visibility.Collapsed;
        SignaturePad.Strokes.Clear();
        RefreshSignatureNotice();
        PublishCheckoutStage(CustomerScreenCheckoutStage.Signature);
    }

    private void BackToTip_Click(object sender, RoutedEventArgs e)
    {
        SignatureStep.Visibility = Visibility.Collapsed;
        TipStep.Visibility = Visibility.Visible;
        CustomTipPanel.Visibility = Visibility.Collapsed;
        TipCancel.Visibility = Visibility.Visible;
        PublishCheckoutStage(CustomerScreenCheckoutStage.TipSelection);
    }

    private void ClearSignature_Click(object sender, RoutedEventArgs e)
    {
        SignaturePad.Strokes.Clear();
        RefreshSignatureNotice();
    }

    private void SkipSignature_Click(object sender, RoutedEventArgs e)
    {
        // A required signature blocks skipping even if the button is reached.
        if (checkoutRequest?.SignatureRequired == true)
            return;
        CompleteCheckout(true, string.Empty);
    }

    /// <summary>
    /// With no strokes, accepting completes without a signature unless one is required. Drawn
    /// strokes are saved with StrokeCollection.Save in Ink Serialized Format and sent as base64.
    /// </summary>
    private void AcceptSignature_Click(object sender, RoutedEventArgs e)
    {
        if (checkoutRequest is null) return;
        if (SignaturePad.Strokes.Count == 0)
        {
            if (checkoutRequest.SignatureRequired)
            {
                SignatureNotice.Text = "Please sign before accepting.";
                return;
            }
            CompleteCheckout(true, string.Empty);
            return;
        }
        using var stream = new MemoryStream();
        SignaturePad.Strokes.Save(stream);
        CompleteCheckout(true, Convert.ToBase64String(stream.ToArray()));
    }

    private void CheckoutCancel_Click(object sender, RoutedEventArgs e) => CompleteCheckout(false, string.Empty);

    /// <summary>
    /// Sends a STAGE line for the active request with the stage and the tip so far; during the
    /// custom tip stage that is the keypad value, not selectedTip. The write is not awaited, and
    /// the output gate keeps the line whole.
    /// </summary>
    private void PublishCheckoutStage(CustomerScreenCheckoutStage stage)
    {
        var request = checkoutRequest;
        if (request is null) return;
        var selected = stage == CustomerScreenCheckoutStage.CustomTip ? CustomTipValue() : selectedTip;
        var payload = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new CustomerScreenCheckoutProgress(request.RequestId, stage, selected)));
        _ = Reply("STAGE\t" + request.RequestId.ToString("N") + "\t" + payload);
    }

    /// <summary>
    /// Builds an accepted result with the tip and signature, or a cancel result, and checks it
    /// against the request before anything is torn down. If the check fails, its message appears in
    /// the signature notice and the overlay stays open for another try. State is cleared before the
    /// task completes, so BeginCheckout can accept the next request at once.
    /// </summary>
    private void CompleteCheckout(bool accepted, string signature)
    {
        var request = checkoutRequest;
        var completion = checkoutCompletion;
        if (request is null || completion is null) return;
        var result = accepted
            ? new CustomerScreenCheckoutResult(
                request.RequestId, request.SaleId, request.ExpectedRevision,
                request.Tender, true, false, selectedTip, signature)
            : CustomerScreenCheckoutResult.Cancel(request);
        try { result.Validate(request); }
        catch (Exception error) { SignatureNotice.Text = error.Message; return; }

        checkoutRequest = null;
        checkoutCompletion = null;
        CheckoutOverlay.Visibility = Visibility.Collapsed;
        SignaturePad.Strokes.Clear();
        rotation.Start();
        completion.TrySetResult(result);
    }

    private void RefreshSignatureNotice()
    {
        if (checkoutRequest is null) return;
        // One of three prompts: signature captured, signature required, or signature optional.
        SignatureNotice.Text = SignaturePad.Strokes.Count > 0
            ? "Signature captured · Clear to draw it again."
            : checkoutRequest.SignatureRequired ? "Signature required." : "Draw a signature or continue without one.";
    }

    /// <summary>
    /// Any tender other than cash, credit or debit is shown as "Payment".
    /// </summary>
    private static string TenderName(TenderKind kind) => kind switch
    {
        TenderKind.Cash => "Cash", TenderKind.Credit => "Credit", TenderKind.Debit => "Debit", _ => "Payment"
    };

    /// <summary>
    /// The percentage must be one the screen offers. The raw share, for example 42.37 × 18 / 100 =
    /// 7.6266, is passed to Pos01Calculator.Numeric with 2.
    /// </summary>
    private static decimal SuggestedTip(decimal basis, int percent)
    {
        if (percent is not (0 or 10 or 15 or 18))
            throw new ArgumentException("Choose a displayed tip percentage or Custom tip.");
        return Pos01Calculator.Numeric(basis * percent / 100m, 2);
    }

    /// <summary>
    /// Checks idle eligibility first, and advances only when promotions were showing both before
    /// and after that check, so a first slide the check has just shown is not skipped. The index
    /// wraps: index 2 of 3 moves to 0.
    /// </summary>
    private void NextSpecial()
    {
        var wasVisible = promotionsVisible;
        RefreshIdlePresentation();
        var frame = current;
        if (!wasVisible || !promotionsVisible || frame?.Specials is not { Count: > 0 })
            return;
        specialIndex = (specialIndex + 1) % frame.Specials.Count;
        var item = frame.Specials[specialIndex];
        ShowSpecial(item, specialIndex, frame.Specials.Count);
    }

    /// <summary>
    /// Turns the promotion card into the change view. Running card animations are cleared and their
    /// values reset, promotion fields are emptied, and the change amount is shown, never below
    /// zero. The scale-in runs only when this view is entered from another.
    /// </summary>
    private void ShowComplete(CustomerScreenFrame frame)
    {
        var animated = !showingComplete && SystemParameters.ClientAreaAnimation;
        showingComplete = true;

        // Stop any card animations and reset the card before showing the change.
        PromotionCard.BeginAnimation(OpacityProperty, null);
        PromotionShift.BeginAnimation(TranslateTransform.XProperty, null);
        PromotionScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PromotionScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PromotionCard.Opacity = 1;
        PromotionShift.X = 0;
        PromotionScale.ScaleX = PromotionScale.ScaleY = 1;

        // The campaign title is shown for promotions only.
        PromotionCampaignTitle.Visibility = Visibility.Collapsed;
        PromotionPriceBadge.Visibility = Visibility.Collapsed;
        PromotionTerms.Text = string.Empty;
        PromotionKind.Text = "YOUR CHANGE";
        PromotionCounter.Text = string.Empty;
        PromotionImage.Source = null;
        PromotionImage.Visibility = Visibility.Collapsed;
        PromotionImageUnavailable.Visibility = Visibility.Collapsed;
        PromotionChangePanel.Visibility = Visibility.Visible;
        PromotionThanksPanel.Visibility = Visibility.Collapsed;
        PromotionChangeAmount.Text = Money(Math.Max(0, frame.Change));
        PromotionPaidPrice.Text = frame.SettlementPriceLabel;
        PromotionPaidPricePanel.Visibility = string.IsNullOrWhiteSpace(frame.SettlementPriceLabel)
            ? Visibility.Collapsed : Visibility.Visible;
        // Zero or negative change reads "NO CHANGE DUE".
        PromotionChangeNotice.Text = frame.Change > 0
            ? "PLEASE TAKE YOUR CHANGE" : "NO CHANGE DUE";
        PromotionName.Text = "Thank you for shopping with us";
        PromotionOffer.Text = string.Empty;
        PromotionPrice.Text = string.Empty;
        RefreshPromotionText();
        if (animated)
        {
            PromotionChangeScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            PromotionChangeScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }

    /// <summary>
    /// Shared reset before any image view. It clears the change view's animations and values, hides
    /// the change and thanks panels, and clears showingComplete so the next change view animates
    /// again.
    /// </summary>
    private void ShowPromotionImage()
    {
        showingComplete = false;
        PromotionCampaignTitle.Visibility = Visibility.Collapsed;
        PromotionPriceBadge.Visibility = Visibility.Collapsed;
        PromotionTerms.Text = string.Empty;
        PromotionChangePanel.BeginAnimation(UIElement.OpacityProperty, null);
        PromotionChangeScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PromotionChangeScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PromotionChangePanel.Opacity = 1;
        PromotionChangeScale.ScaleX = PromotionChangeScale.ScaleY = 1;
        PromotionChangePanel.Visibility = Visibility.Collapsed;
        PromotionThanksPanel.Visibility = Visibility.Collapsed;
        PromotionImage.Visibility = Visibility.Visible;
        PromotionImageUnavailable.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// PromotionPhotoLabel supplies all the price text. The regular price and arrow show only when
    /// it reports a saving, and the price badge only when its price text is non-empty. A new
    /// transform group is assigned on each call, so earlier animations do not carry over.
    /// </summary>
    private void ShowSpecial(CustomerScreenSpecial item, int index, int count)
    {
        ShowPromotionImage();
        PromotionCampaignTitle.Visibility = Visibility.Visible;
        PromotionKind.Text = string.IsNullOrWhiteSpace(item.Kind) ? "SPECIAL" : item.Kind.Trim().ToUpperInvariant();
        PromotionCounter.Text = count > 1 ? $"{index + 1} / {count}" : string.Empty;
        PromotionName.Text = item.Name ?? string.Empty;
        var label = PromotionPhotoLabel.Create(item);
        PromotionOffer.Text = label.Offer;
        PromotionPrice.Text = label.Price;
        PromotionSavings.Text = label.Saving;
        PromotionRegularPrice.Text = label.Regular;
        PromotionRegularPrice.Visibility = label.HasSaving ? Visibility.Visible : Visibility.Collapsed;
        PromotionDownArrow.Visibility = label.HasSaving ? Visibility.Visible : Visibility.Collapsed;
        PromotionPriceQuantity.Text = label.Quantity;
        PromotionTerms.Text = label.Terms;
        PromotionPriceBadge.Visibility = label.Price.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshPromotionText();
        PromotionImage.Source = Image(item.ImagePath);
        PromotionImageUnavailable.Visibility = PromotionImage.Source is null ? Visibility.Visible : Visibility.Collapsed;

        var zoom = new ScaleTransform(1, 1);
        var shift = new TranslateTransform(0, 12);
        var composite = new TransformGroup();
        composite.Children.Add(zoom);
        composite.Children.Add(shift);
        PromotionImage.RenderTransform = composite;
        // Without animation the image sits at rest; with it, the image rises 12 pixels into place
        // over 450 ms.
        if (!SystemParameters.ClientAreaAnimation)
            shift.Y = 0;
        if (SystemParameters.ClientAreaAnimation && PromotionImage.Source is not null)
        {
            shift.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(450))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            // The 6.6-second zoom ends just before the 7-second rotation, and FillBehavior.Stop
            // returns the scale to 1 when it finishes.
            var pulse = new System.Windows.Media.Animation.DoubleAnimation(1, 1.045, TimeSpan.FromSeconds(6.6))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }
    }

    /// <summary>
    /// Non-promotion view: the title depends on whether the sale is empty, complete or open, and
    /// the image is the frame's latest one with any slide transform removed.
    /// </summary>
    private void ShowFallback(CustomerScreenFrame frame)
    {
        ShowPromotionImage();
        PromotionCard.BeginAnimation(UIElement.OpacityProperty, null);
        PromotionCard.Opacity = 1;
        PromotionKind.Text = "OBLARO";
        PromotionCounter.Text = string.Empty;
        PromotionName.Text = frame.Lines.Count == 0 ? "Welcome" : frame.Complete ? "Thank you for shopping with us" : "Your order";
        PromotionOffer.Text = frame.PaymentPending ? "Payment in progress" : string.Empty;
        PromotionPrice.Text = string.Empty;
        RefreshPromotionText();
        PromotionImage.Source = Image(frame.LatestImagePath);
        PromotionImage.RenderTransform = System.Windows.Media.Transform.Identity;
    }

    private void RefreshPromotionText()
    {
        // Each blank text element is collapsed so it takes no space.
        PromotionNamePanel.Visibility = string.IsNullOrWhiteSpace(PromotionName.Text) ? Visibility.Collapsed : Visibility.Visible;
        PromotionOffer.Visibility = string.IsNullOrWhiteSpace(PromotionOffer.Text) ? Visibility.Collapsed : Visibility.Visible;
        PromotionPrice.Visibility = string.IsNullOrWhiteSpace(PromotionPrice.Text) ? Visibility.Collapsed : Visibility.Visible;
        PromotionTerms.Visibility = string.IsNullOrWhiteSpace(PromotionTerms.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Checks run in order, so completion wins over the rest: complete with change 5 gives "CHANGE
    /// DUE", and an open sale with lines and a balance of -2 gives "REFUND DUE".
    /// </summary>
    private static string PaymentStage(CustomerScreenFrame frame)
    {
        if (frame.Complete && frame.Change > 0) return "CHANGE DUE";
        if (frame.Complete) return "SALE COMPLETE";
        if (frame.PaymentPending) return "PAYMENT IN PROGRESS";
        if (frame.Lines.Count == 0) return "WELCOME";
        if (frame.Balance < 0) return "REFUND DUE";
        return "AMOUNT DUE";
    }

    /// <summary>
    /// Joins each special's fields with one control character and the specials with another, so the
    /// text changes when any listed field or the order changes.
    /// </summary>
    private static string SpecialSignature(IReadOnlyList<CustomerScreenSpecial> specials) => string.Join('\u001F',
        specials.Select(x => string.Join('\u001E', [
            x.Name, x.Offer, x.Price.ToString(CultureInfo.InvariantCulture), x.ImagePath, x.Kind,
            x.RegularUnitPrice?.ToString(CultureInfo.InvariantCulture), x.OfferQuantity.ToString(CultureInfo.InvariantCulture),
            x.OfferTotal?.ToString(CultureInfo.InvariantCulture), x.ByWeight.ToString(),
            x.MinimumPurchase.ToString(CultureInfo.InvariantCulture), x.PurchaseLimit.ToString(CultureInfo.InvariantCulture)
        ])));
    /// <summary>
    /// Throws if the key is not found as a resource of the window or the application.
    /// </summary>
    private Brush ResourceBrush(string key) => (Brush)FindResource(key);
    /// <summary>
    /// Returns null for paths rejected by LocalProductPhotoFile.IsLocal, for missing files and for
    /// any load failure; callers then show the unavailable placeholder or no image.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? Image(string? path)
    {
        if (!LocalProductPhotoFile.IsLocal(path) || !File.Exists(path)) return null;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole image during EndInit, so the stream can be disposed on return
            // and the file is not kept open; Freeze makes the bitmap read-only.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Sharing write and delete lets others replace or remove the file while it is being
            // read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
    /// <summary>
    /// Invariant currency text with two decimals and a leading minus: -3.5 gives "-$3.50" and 0
    /// gives "$0.00".
    /// </summary>
    private static string Money(decimal value) => value.ToString("$0.00;-$0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Chooses only among non-primary monitors, and returns false when there are none or, for
    /// landscape, when the chosen one has no area. Portrait prefers the first taller-than-wide
    /// monitor and landscape the first that is not, falling back to the first monitor. The window
    /// then covers that monitor's bounds exactly.
    /// </summary>
    private bool MoveToCustomerMonitor()
    {
        var monitors = MonitorBounds.All().Where(x => !x.Primary).ToArray();
        if (monitors.Length == 0) return false;
        // Portrait uses a genuinely taller monitor when present; a shorter
        // landscape monitor remains contained in portrait.
        var portrait = layout == 2;
        var target = monitors.FirstOrDefault(x => x.Height > x.Width == portrait) ?? monitors[0];
        if (portrait)
        {
            DesignSurface.Width = 1024;
            // Keeps a design width of 1024 and matches the monitor's aspect, so 1080×1920 gives
            // about 1820; a landscape target keeps 1280.
            DesignSurface.Height = target.Width > 0 && target.Height > target.Width
                ? 1024 * target.Height / target.Width
                : 1280;
        }
        else
        {
            if (target.Width <= 0 || target.Height <= 0) return false;
            // Horizontal screens can have different monitor dimensions
            // (for example, 1280x1024 or 1024x768). Scale the complete
            // customer design by one factor that fits the monitor.
            var scale = Math.Min(target.Width / 1024d, target.Height / 768d);
            DesignSurface.Width = target.Width / scale;
            DesignSurface.Height = target.Height / scale;
        }
        // Leaving a maximized or minimized state first lets the bounds set next take effect on
        // screen.
        WindowState = WindowState.Normal;
        Left = target.Left;
        Top = target.Top;
        Width = target.Width;
        Height = target.Height;
        return true;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Marks closing before anything else, then stops the photo loop and both timers, unhooks
        // window messages and finishes any pending checkout as cancelled.
        closing = true;
        photoStop.Cancel();
        rotation.Stop();
        idleCheck.Stop();
        // Remove the hook and drop the source reference.
        if (windowSource is not null)
        {
            windowSource.RemoveHook(WindowMessage);
            windowSource = null;
        }
        // A closed display cannot complete its checkout, so cancel it.
        CancelCheckout();
    }

    /// <summary>
    /// Completes the pending task with a cancel result but leaves the overlay as it is; its callers
    /// use it while the window closes.
    /// </summary>
    private void CancelCheckout()
    {
        var request = checkoutRequest;
        var completion = checkoutCompletion;
        if (request is not null && completion is not null)
            completion.TrySetResult(CustomerScreenCheckoutResult.Cancel(request));
        checkoutRequest = null;
        checkoutCompletion = null;
    }
}
