using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App
{
    public sealed partial class Pos01Page : ModalHostPage
    {
        internal static async Task VerifyCashPanelPreview(Window owner, string folder)
        {
            // The checks mount pages and write SQLite files in the given folder. They run only
            // when the preview switch is on the command line and throw otherwise.
            if (!Environment.GetCommandLineArgs().Contains("--cash-panel-preview"))
            {
                throw new InvalidOperationException(
                    "Cash panel checks require the isolated preview.");
            }

            const int is_station = 1;
            const int is_terminal = 1;
            Page originalPage = owner.Page;
            // The native WinUI window is needed to resize and set the presenter directly and to
            // watch activation changes. The MAUI window has no such calls.
#if WINDOWS
            Microsoft.UI.Xaml.Window nativeWindow =
                (Microsoft.UI.Xaml.Window)owner.Handler.PlatformView;
#endif
            List<string> trace = [];
            List<object> screenshots = [];
            List<object> cases = [];
            List<object> visualMetrics = [];
            List<object> railMetrics = [];
            List<object> statusIconMetrics = [];
            List<object> historyScrollMetrics = [];
            List<object> waits = [];
            string latestActivationState = "Unknown";
            DateTimeOffset? latestActivationAt = null;
            // The last activation state and time are kept so the results can show whether the
            // window lost focus during the run.
#if WINDOWS
            Windows.Foundation.TypedEventHandler<object, Microsoft.UI.Xaml.WindowActivatedEventArgs>
                activationChanged = (_, args) =>
                {
                    latestActivationState = args.WindowActivationState.ToString();
                    latestActivationAt = DateTimeOffset.Now;
                };
#endif
            // The handler is removed in the outer finally block, so no callback outlives the run
            // even when a check fails.
#if WINDOWS
            nativeWindow.Activated += activationChanged;
#endif
            var serializationOptions = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            var completed = false;
            var cancellationCount = 0;
            var partialPayments = 0;
            var rejectedWrites = 0;
            var previousPaymentViews = 0;
            var resizeInputChecks = 0;
            var statusIconChecks = 0;
            // A view's frame relative to its page, from the layout positions of its ancestors.
            static Rect BoundsOf(VisualElement view)
            {
                double x = view.X + view.TranslationX, y = view.Y + view.TranslationY;
                for (var parent = view.Parent as VisualElement; parent is not null and not Page; parent = parent.Parent as VisualElement)
                {
                    x += parent.X + parent.TranslationX;
                    y += parent.Y + parent.TranslationY;
                    if (parent is ScrollView scroll)
                    {
                        x -= scroll.ScrollX;
                        y -= scroll.ScrollY;
                    }
                }
                return new Rect(x, y, view.Width, view.Height);
            }
            // A passed check is traced; a failed one stops the run with its description.
            void Check(bool condition, string text)
            {
                Require(condition, text);
                trace.Add(text);
            }
            // The window is put in its overlapped frame, so the per-variant sizes apply.
            void PrepareWindow()
            {
#if WINDOWS
                nativeWindow.AppWindow.SetPresenter(
                    Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                nativeWindow.Activate();
#endif
                trace.Add("Window prepared for the cash panel checks");
            }
            // Three dispatcher frames with a short pause each let layout finish before measuring.
            async Task SettleWindow(Pos01Page? page)
            {
                var dispatcher = page?.Dispatcher ?? owner.Dispatcher;
                for (int frame = 0; frame < 3; frame++)
                {
                    TaskCompletionSource finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (!dispatcher.Dispatch(() => finished.TrySetResult()))
                        throw new InvalidOperationException("Cash panel dispatcher is unavailable.");
                    await finished.Task.WaitAsync(TimeSpan.FromSeconds(3));
                    await Task.Delay(30);
                }
            }
            // Polls every 25 ms for up to 10 seconds and records how long each wait took.
            async Task WaitForState(Func<bool> ready, string phase)
            {
                var timer = System.Diagnostics.Stopwatch.StartNew();
                while (!ready())
                {
                    if (timer.Elapsed > TimeSpan.FromSeconds(10))
                        throw new TimeoutException("Cash panel " + phase);
                    await Task.Delay(25);
                }
                waits.Add(new { phase, waitedMilliseconds = timer.ElapsedMilliseconds });
            }
            // The stage is written before each step and a memory sample is taken with it.
            async Task SaveScreenshot(string stage)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "cash-panel-current.txt"), stage);
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                process.Refresh();
                screenshots.Add(new
                {
                    stage,
                    at = DateTimeOffset.UtcNow,
                    process.WorkingSet64,
                    process.PrivateMemorySize64,
                    managed = GC.GetTotalMemory(false),
                    process.HandleCount
                });
            }
            void AssertNativeChrome(string phase)
            {
#if WINDOWS
                Check(nativeWindow.AppWindow.IsVisible &&
                    nativeWindow.AppWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped,
                    "Native window stays visible in its overlapped frame " + phase);
#endif
                trace.Add("Window " + phase + " activation " + latestActivationState + " at " + latestActivationAt);
            }
            // The toolbar is hidden only while Cash owns the edit surface, and keeps its space.
            void AssertCashPanelShellState(Pos01Page page, bool hidden, string phase)
            {
                var toolbar = page.ordinaryToolsHeader;
                Check(toolbar is not null && toolbar.IsVisible && toolbar.InputTransparent == hidden &&
                    (hidden ? !toolbar.IsEnabled : page.IsModalOpen || toolbar.IsEnabled) &&
                    Math.Abs(toolbar.Opacity - (hidden ? 0d : 1d)) < 0.001d && page.cashPanelPresented == hidden,
                    "Cash hides only the toolbar and restores it on exit " + phase);
                Check(toolbar is not null && BoundsOf(toolbar) is { Width: > 0, Height: > 0 },
                    "Cash toolbar keeps its layout space during state changes " + phase);
            }
            try
            {
                PrepareWindow();
                // These three due amounts cover a refund (negative), zero due, and a cash movement
                // with the overpaying flag set. None of them may offer sale cash suggestions; each
                // preview is closed before the next.
                foreach ((decimal TransientPosition, bool Overpaying) in
                    new[]
                    {
                        (-44m, false),
                        (0m, false),
                        (44m, true)
                    })
                {
                    var preview = new PaymentEntryDialog(
                        TenderKind.Cash,
                        TransientPosition,
                        null,
                        false,
                        null,
                        null,
                        Overpaying);
                    CashPanelLayout panel = DescendantViews(preview)
                        .OfType<CashPanelLayout>().Single();
                    Require(
                        !panel.QuickAmounts.IsVisible
                            && panel.QuickAmountButtons.Count == 0,
                        "Refund, zero due and cash movement do not expose sale cash suggestions " +
                            TransientPosition + "/" + Overpaying);
                    preview.NotifyClosed();
                }
                foreach ((int viewportWidth, int viewportHeight) in new[]
                {
                    (1024, 768),
                    (2560, 1440)
                })
                {
                    foreach (decimal valueFee in new[] { 0m, 3.5m })
                    {
                        var label = viewportWidth + "-fee-" + valueFee;
                        // The Firebird address points at a database file that is never created, so
                        // any attempt to reach the gateway would fail instead of touching real
                        // data.
                        var address = new FirebirdAddress(
                            "127.0.0.1",
                            1,
                            Path.Combine(folder, "NO-DATABASE.fdb"));
                        var gateway = new FirebirdSaleGateway(
                            address,
                            address,
                            new FirebirdSessionCredentials(
                                "NO-CONNECTION",
                                "fixture-unused"),
                            true);
                        // A fresh SQLite file for each window size and fee keeps the saved sales
                        // and registers of one variant out of the next.
                        var disk = new SqliteSaleStore(Path.Combine(
                            folder,
                            "cash-panel-" + Guid.NewGuid().ToString("N") + ".sqlite"));
                        var rates = new TaxRates(6m, 4m, 0m, 0m, 0m);
                        SaleSnapshot refundSale =
                            disk.LoadCommercialSale(
                                gateway.TargetId,
                                is_station,
                                is_terminal,
                                rates);
                        CommercialRegister register = disk.OpenCommercialRegister(
                            new CommercialCloseoutNumber(
                                Guid.NewGuid(),
                                gateway.TargetId,
                                is_station,
                                is_terminal),
                            is_terminal,
                            0m);
                        var session = new CartSession(
                            disk,
                            refundSale,
                            valueFeeC: valueFee,
                            configuredTaxes: null);
                        await session.ConfigureSaleSettingsAsync();
                        // Twelve identical lines at price 40 give the cart a nonzero Cash due, so
                        // suggestions and balances have something to show.
                        for (int index = 1; index <= 12; index++)
                        {
                            await session.AddAsync(new DetailLine
                            {
                                Id = index,
                                Barcode = "SYNTH" + index,
                                Descrip = "SAMPLE PRODUCT " + index,
                                Cant = 1,
                                Qty = 1,
                                Qtymulti = 1,
                                Price = 40,
                                Vprice = 40,
                                Price1 = 40,
                                Nosaver = 1,
                                Typetrans = 1,
                                Tax1 = 1,
                                Tax2 = 1,
                                Fs = 1
                            });
                        }
                        // The session snapshot is kept by reference. Later ReferenceEquals checks
                        // show that cancelling never replaces the in-memory sale.
                        refundSale = session.Current;
                        var refundCatalog = new SaleStressCatalog(
                            64,
                            Array.Empty<string>());
                        var refundPage = new Pos01Page(
                            new CashierIdentity(
                                1,
                                "CASH PANEL TEST",
                                0),
                            is_terminal,
                            "cash-panel-no-sale",
                            () => { },
                            refundCatalog,
                            gateway,
                            folder)
                        {
                            layoutPreview = true,
#pragma warning disable CS0618
                            session = session,
#pragma warning restore CS0618
#pragma warning disable CS0618
                            store = disk,
#pragma warning restore CS0618
                            commercialRegister = register,
                            posInstallation = refundCatalog.Installation with
                            {
                                Taxes = rates,
                                ValueFeeC = valueFee
                            },
                            weightMailbox = new PosSerialWeightMailbox(false)
                        };
                        // The saved sale is captured as JSON once. Every later comparison against
                        // this string shows nothing wrote the commercial sale during the checks.
                        string persisted = JsonSerializer.Serialize(
                            disk.LoadCommercialSale(
                                gateway.TargetId,
                                is_station,
                                is_terminal,
                                rates));
                        // The presenter is set to Overlapped before resizing so the requested
                        // width and height apply.
#if WINDOWS
                        nativeWindow.AppWindow.SetPresenter(
                            Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                        nativeWindow.AppWindow.Resize(
                            new Windows.Graphics.SizeInt32(
                                viewportWidth,
                                viewportHeight));
#endif
                        // Mounting shows the page in the window; its own unload stops the weight
                        // timer and devices when the original page is put back.
                        await NativePreviewLifecycle.MountAsync(
                            refundPage,
                            () => owner.Page = refundPage,
                            "Cash panel host");
                        refundPage.Render();
                        // The keyboard is unbound and a fresh 200 ms weight timer is attached. The
                        // tests can then see whether the Cash panel stops the timer and whether
                        // cancelling restarts it.
                        refundPage.UnbindKeyboard();
                        refundPage.weightTimer =
                            refundPage.Dispatcher.CreateTimer();
                        refundPage.weightTimer.Interval =
                            TimeSpan.FromMilliseconds(200);
                        refundPage.weightTimer.Tick +=
                            refundPage.WeightTick;
                        refundPage.RefreshScaleInputScope();
                        await SettleWindow(refundPage);
                        AssertCashPanelShellState(
                            refundPage,
                            false,
                            "before-cash");
                        Require(
                            !DescendantViews(refundPage.normalRight).OfType<GlossyButton>()
                                .Any(button =>
                                button.Caption == "Exact" ||
                                button.Caption.StartsWith(
                                    "$",
                                    StringComparison.Ordinal)),
                            "Main has no Cash suggestions outside the Cash panel " +
                                label);
                        AssertNativeChrome("before-" + label);

                        // Register revalidation, anchor failure and amount scenarios run only
                        // once, at 1024 wide with no fee, since they do not depend on the window
                        // size or fee.
                        if (viewportWidth == 1024 && valueFee == 0m)
                        {
                            await SaveScreenshot(label + "/register-revalidation-before-reuse");
                            CommercialRegister savedRegister = disk.ReadCommercialRegister()
                                ?? throw new InvalidOperationException(
                                    "Cash fixture register was not saved.");
                            Grid rootBeforeStaleCache = refundPage.root;
                            // Making the cached register one revision behind the saved one forces
                            // the next register check to reload it from SQLite. The checks that
                            // follow require the reload to keep the same root grid, sale object
                            // and saved sale.
                            refundPage.commercialRegister =
                                savedRegister with { Revision = savedRegister.Revision - 1 };
                            Require(
                                await refundPage.EnsureCommercialRegisterAsync(false, true, false) &&
                                ReferenceEquals(refundPage.root, rootBeforeStaleCache) &&
                                refundPage.commercialRegister == savedRegister &&
                                ReferenceEquals(refundPage.session.Current, refundSale) &&
                                JsonSerializer.Serialize(
                                    disk.LoadCommercialSale(
                                        gateway.TargetId,
                                        is_station,
                                        is_terminal,
                                        rates)) == persisted &&
                                disk.ReadCommercialRegister() == savedRegister,
                                "Cash revalidates a stale register revision from SQLite without rebuilding Main or changing the sale");
                            await SettleWindow(refundPage);
                            Grid revalidatedRoot = refundPage.root;
                            // The second check runs with the cache already fresh. It must again
                            // keep the mounted root, so reuse does not depend on the stale path
                            // having run just before.
                            Require(
                                await refundPage.EnsureCommercialRegisterAsync(false, true, false) &&
                                ReferenceEquals(refundPage.root, revalidatedRoot) &&
                                refundPage.commercialRegister == savedRegister &&
                                ReferenceEquals(refundPage.session.Current, refundSale) &&
                                JsonSerializer.Serialize(
                                    disk.LoadCommercialSale(
                                        gateway.TargetId,
                                        is_station,
                                        is_terminal,
                                        rates)) == persisted,
                                "Cash reuses the mounted Main only after a fresh unchanged register and sale check");
                            await SaveScreenshot(label + "/missing-anchor-recovery");
                            var missingAnchor = new PaymentEntryDialog(
                                TenderKind.Cash,
                                DualPricing.Due(
                                    refundSale,
                                    TenderKind.Cash),
                                sale: refundSale,
                                cashPanel: true);
                            var rejectedAnchor = false;
                            try
                            {
                                // The anchor callback returns null. The panel then has nowhere to
                                // dock, and the call must fail with InvalidOperationException
                                // within eight seconds, not hang.
                                await refundPage.ShowDockedDialogAsync(
                                    missingAnchor,
                                    () => null)
                                    .WaitAsync(TimeSpan.FromSeconds(8));
                            }
                            catch (InvalidOperationException)
                            {
                                rejectedAnchor = true;
                            }
                            // A failed anchor must leave the dialog answered with null and release
                            // the modal, working-scene and scale gates. Otherwise Main would stay
                            // locked after the error.
                            Require(
                                rejectedAnchor && await missingAnchor.Answer == null &&
                                !refundPage.IsModalOpen &&
                                refundPage.IsWorkingSceneEnabled &&
                                refundPage.scaleInputEnabled,
                                "Missing panel anchor fails visibly and releases modal/input/scale gates");
                            await AssertCashAmountScenario(
                                "fifth-preset",
                                1.23m,
                                4,
                                50m);
                            await AssertCashAmountScenario(
                                "manual-decimal",
                                7.17m,
                                -1,
                                7.17m);
                            await AssertCashAmountScenario(
                                "maximum-empty",
                                999999.99m,
                                -2,
                                999999.99m);
                            await AssertCustomAmountFitsOneLine();
                        }

                        // Twenty open and cancel cycles check that repeated cancels keep the same
                        // root grid and sale and return input every time. Typing and resize checks
                        // run only on the first cycle.
                        for (int quickIndex = 0; quickIndex < 20; quickIndex++)
                        {
                            await SaveScreenshot(label + "/cash-open-" + quickIndex);
                            Grid rootBeforeOpen = refundPage.root;
                            PaymentEntryDialog refund = await ShowCashPanel();
                            Require(
                                ReferenceEquals(refundPage.root, rootBeforeOpen),
                                "Opening Cash preserves the mounted Main after register revalidation " +
                                    label + "/" + quickIndex);
                            Require(
                                refund.IsCashPanel &&
                                    DescendantViews(refund).OfType<CashPanelLayout>().Count() == 1,
                                "Main Cash uses the right panel " + label + "/" + quickIndex);
                            Require(
                                refundPage.IsModalOpen &&
                                    !refundPage.IsWorkingSceneEnabled &&
                                    !refundPage.scaleInputEnabled &&
                                    !refundPage.weightTimer.IsRunning,
                                "Cash panel exclusively owns input and pauses scale " +
                                    label + "/" + quickIndex);
                            // Only the first cycle saves a capture, to keep one image per variant.
                            if (quickIndex == 0)
                            {
#if WINDOWS
                                await AgeVerificationPreviewPage.CaptureElement(
                                    (Microsoft.UI.Xaml.UIElement)refundPage.Handler!.PlatformView!,
                                    folder,
                                    "cash-panel-" + label + ".png");
#endif
                            }
                            RecordCashPanelMetrics(refund, "open-" + quickIndex);
                            if (quickIndex == 0)
                            {
                                CashPanelLayout cashControls =
                                    DescendantViews(refund).OfType<CashPanelLayout>().Single();
                                Rect beforeCard = BoundsOf(cashControls.Card);
                                Rect beforeKeys = BoundsOf(cashControls.Keys);
                                // Keypad digits fill from the right in cents, so typing 1, 2, 3, 4
                                // shows $12.34. Four Del presses later remove all four digits.
                                foreach (char digit in "1234")
                                {
                                    Press(DescendantViews(cashControls.Keys).OfType<GlossyButton>()
                                        .Single(x => x.Caption == digit.ToString()));
                                }
                                Require(
                                    cashControls.Amount.Text == "$12.34",
                                    "Cash keypad holds the typed amount before resize " +
                                        label);
                                await SettleWindow(refundPage);
                                AssertCashPanelGeometry(cashControls, beforeCard, beforeKeys, "typing");
                                // Resizing while the panel is open, first to 1366 and then to 1920
                                // wide, must keep the same dialog and the same layout object with
                                // the typed amount. This shows a resize does not rebuild the
                                // panel.
                                foreach ((int intermediateWidth, int intermediateHeight) in new[]
                                {
                                    (1366, 768),
                                    (1920, 1080)
                                })
                                {
#if WINDOWS
                                    nativeWindow.AppWindow.Resize(
                                        new Windows.Graphics.SizeInt32(
                                            intermediateWidth,
                                            intermediateHeight));
#endif
                                    await SettleWindow(refundPage);
                                    Require(
                                        ReferenceEquals(
                                            refundPage.ActiveDialog,
                                            refund) &&
                                        !refund.Answer.IsCompleted &&
                                        ReferenceEquals(
                                            DescendantViews(refund).OfType<CashPanelLayout>().Single(),
                                            cashControls) &&
                                        cashControls.Amount.Text == "$12.34",
                                        "Resize preserves the same Cash controls and entered amount " +
                                            label + "/" + intermediateWidth);
                                    RecordCashPanelMetrics(
                                        refund,
                                        "resized-" + intermediateWidth);
                                    resizeInputChecks++;
                                }
#if WINDOWS
                                nativeWindow.AppWindow.Resize(
                                    new Windows.Graphics.SizeInt32(
                                        viewportWidth,
                                        viewportHeight));
#endif
                                await SettleWindow(refundPage);
                                Require(
                                    cashControls.Amount.Text == "$12.34",
                                    "Returning to the original viewport preserves the Cash amount " +
                                        label);
                                RecordCashPanelMetrics(refund, "restored-size");
                                for (int deleteIndex = 0; deleteIndex < 4; deleteIndex++)
                                {
                                    Press(DescendantViews(cashControls.Keys).OfType<GlossyButton>()
                                        .Single(button => button.Caption == "Del"));
                                }
                                await SettleWindow(refundPage);
                                // An empty amount still shows the balance, equal to the full
                                // amount due, so the cashier always sees what is owed.
                                Require(
                                    string.IsNullOrEmpty(cashControls.Amount.Text) &&
                                        cashControls.ShowBalance &&
                                        cashControls.Balance.Text == cashControls.Due.Text,
                                    "Clearing Cash keeps Balance Due visible with the unpaid amount " +
                                        label);
                                AssertCashPanelGeometry(cashControls, beforeCard, beforeKeys, "delete");
                            }
                            Grid rootBeforeStaleCache = refundPage.root;
                            Press(DescendantViews(refund).OfType<CashPanelLayout>().Single().Cancel);
                            await WaitForState(
                                () => refund.Answer.IsCompleted,
                                "Cash cancellation");
                            await SettleWindow(refundPage);
                            Require(
                                await refund.Answer == null &&
                                ReferenceEquals(refundPage.session.Current, refundSale),
                                "Cash cancellation preserves the in-memory sale " +
                                    label + "/" + quickIndex);
                            Require(
                                ReferenceEquals(refundPage.root, rootBeforeStaleCache),
                                "Cancelling Cash preserves the mounted Main " +
                                    label + "/" + quickIndex);
                            await AssertInputReturned(
                                "cancel-" + quickIndex,
                                "Cancel restores Main input, scale and scan focus " +
                                    label + "/" + quickIndex);
                            AssertCashPanelShellState(
                                refundPage,
                                false,
                                "cancel-" + quickIndex);
                            cancellationCount++;
                        }
                        // After twenty cancels, the saved sale must still match the first
                        // snapshot, and no receipt may exist for the sale.
                        Require(
                            JsonSerializer.Serialize(
                                disk.LoadCommercialSale(
                                    gateway.TargetId,
                                    is_station,
                                    is_terminal,
                                    rates)) == persisted,
                            "Repeated commercial Cash cancellation does not write the sale " +
                                label);
                        Require(
                            disk.ReadCommercialReceipt(
                                refundSale.Header.SaleId) == null,
                            "Commercial cancellation never reserves an invoice or contacts the gateway " +
                                label);
                        // Each of the five presets is pressed on its own, in a newly opened panel,
                        // then cancelled.
                        for (int quickIndex = 0; quickIndex < 5; quickIndex++)
                        {
                            await SaveScreenshot(label + "/cash-panel-quick-" + quickIndex);
                            PaymentEntryDialog refund = await ShowCashPanel();
                            CashPanelLayout cashControls =
                                DescendantViews(refund).OfType<CashPanelLayout>().Single();
                            decimal due = DualPricing.Due(
                                refundSale,
                                TenderKind.Cash);
                            // The expected preset is taken from the same suggestion helper the
                            // panel uses, indexed by the pressed button. This test therefore
                            // checks wiring and the balance text, not the suggestion values
                            // themselves.
                            decimal expected = PosCashSuggestions.ForCashPanel(due)[quickIndex];
                            Require(
                                refund.IsCashPanel &&
                                    cashControls.QuickAmounts.IsVisible &&
                                    cashControls.QuickAmountButtons.Count == 5,
                                "Five Cash suggestions are inside the active Cash panel " +
                                    label + "/" + quickIndex);
                            Press(cashControls.QuickAmountButtons[quickIndex]);
                            await SettleWindow(refundPage);
                            // A preset above the amount due shows "Change"; an equal or lower one
                            // shows "Balance Due". The amount shown is always the absolute
                            // difference, so due 100 with preset 200 shows $100.00 as Change.
                            var expectedBalanceLabel = expected > due ? "Change" : "Balance Due";
                            Require(
                                cashControls.Amount.Text ==
                                    "$" + expected.ToString("0.00", CultureInfo.InvariantCulture) &&
                                    cashControls.ShowBalance &&
                                    cashControls.BalanceCaption.Text == expectedBalanceLabel &&
                                    cashControls.Balance.Text ==
                                        "$" + Math.Abs(expected - due)
                                            .ToString("0.00", CultureInfo.InvariantCulture),
                                "Cash quick selection updates amount and projected change " +
                                    label + "/" + quickIndex);
                            Require(
                                !refund.Answer.IsCompleted &&
                                    ReferenceEquals(
                                        refundPage.ActiveDialog,
                                        refund) &&
                                    ReferenceEquals(
                                        refundPage.session.Current,
                                        refundSale) &&
                                    JsonSerializer.Serialize(
                                        disk.LoadCommercialSale(
                                            gateway.TargetId,
                                            is_station,
                                            is_terminal,
                                            rates)) == persisted &&
                                    disk.ReadCommercialReceipt(
                                        refundSale.Header.SaleId) == null,
                                "Cash quick selection does not submit or save before End " +
                                    label + "/" + quickIndex);
                            if (quickIndex == 0)
                            {
                                Press(DescendantViews(cashControls.Keys).OfType<GlossyButton>()
                                    .Single(button => button.Caption == "1"));
                                // One key after a preset starts a new amount instead of appending
                                // to the preset's digits. That is why "1" gives $0.01.
                                Require(
                                    cashControls.Amount.Text == "$0.01" &&
                                        !refund.Answer.IsCompleted,
                                    "Typing after a Cash preset replaces the complete previous selection " +
                                        label);
                                // The preset is selected again before Del. This checks that one
                                // Del clears a whole preset rather than one digit, and the last
                                // press below leaves a preset selected before cancelling.
                                Press(cashControls.QuickAmountButtons[0]);
                                Press(DescendantViews(cashControls.Keys).OfType<GlossyButton>()
                                    .Single(button => button.Caption == "Del"));
                                Require(
                                    string.IsNullOrEmpty(cashControls.Amount.Text) &&
                                        cashControls.ShowBalance &&
                                        cashControls.Balance.Text == cashControls.Due.Text &&
                                        !refund.Answer.IsCompleted,
                                    "Delete clears a Cash preset without accepting it " +
                                        label);
                                Press(cashControls.QuickAmountButtons[0]);
                            }
                            AssertCashPanelShellState(
                                refundPage,
                                true,
                                "cash-panel-quick-" + quickIndex);
                            Press(cashControls.Cancel);
                            await WaitForState(
                                () => refund.Answer.IsCompleted,
                                "Suggested Cash cancellation");
                            Require(
                                await refund.Answer == null &&
                                    ReferenceEquals(
                                        refundPage.session.Current,
                                        refundSale),
                                "Cash quick cancellation preserves the sale " +
                                    label + "/" + quickIndex);
                            await AssertInputReturned(
                                "cash-panel-quick-" + quickIndex,
                                "Cash quick cancellation restores input and scale " +
                                    label + "/" + quickIndex);
                            AssertCashPanelShellState(
                                refundPage,
                                false,
                                "cash-panel-quick-cancel-" + quickIndex);
                        }

                            // The Check tender must open the same integrated panel, holding one
                            // cash layout, and cancel through its own cancel button.
                            Press(DescendantViews(refundPage.normalRight).OfType<GlossyButton>()
                            .Single(x => x.Caption == "Check"));
                        PaymentEntryDialog surcharged =
                            await WaitForTenderPanel();
                        Require(
                            surcharged.UsesTenderPanel &&
                                DescendantViews(surcharged).OfType<CashPanelLayout>().Count() == 1,
                            "Check uses the integrated tender panel " + label);
                        Press(DescendantViews(surcharged).OfType<PaymentDialogLayout>()
                            .Single()
                            .Cancel);
                        await WaitForState(
                            () => surcharged.Answer.IsCompleted,
                            "Check cancellation");

                        // The partial-payment run uses its own SQLite file wrapped in the fault
                        // store, so its writes never reach the commercial store checked by the
                        // persisted comparisons.
                        string paymentDiskFile = Path.Combine(
                            folder,
                            "partial-" + Guid.NewGuid().ToString("N") +
                                ".sqlite");
                        var paymentDisk = new SqliteSaleStore(paymentDiskFile);
                        var faultStore = new CashPanelFaultStore(paymentDisk);
                        var paymentSession = new CartSession(
                            faultStore,
                            faultStore.LoadOrCreate(
                                is_station,
                                is_terminal,
                                rates),
                            valueFeeC: valueFee);
                        await paymentSession.ConfigureSaleSettingsAsync();
                        await paymentSession.AddAsync(new DetailLine
                        {
                            Id = 1,
                            Barcode = "SYNTH",
                            Descrip = "SYNTHETIC PARTIAL PAYMENT",
                            Cant = 1,
                            Qty = 1,
                            Qtymulti = 1,
                            Price = 100m,
                            Vprice = 100m,
                            Price1 = 100m,
                            Nosaver = 1,
                            Typetrans = 1,
                            Tax1 = 1,
                            Tax2 = 1
                        });
                        SaleSnapshot beforePayment = paymentSession.Current;
                        string beforePersisted = JsonSerializer.Serialize(
                            paymentDisk.LoadOrCreate(
                                is_station,
                                is_terminal,
                                rates));
                        // This arms the wrapping store to refuse the next payment write. The first
                        // attempt is the rejected one, and the retry below goes through the same
                        // path against the same SQLite file.
                        faultStore.FailNextPayment = true;
                        await SaveScreenshot(label + "/rejected-partial-payment");
                        // The payment task is started before the panel is submitted. The amount is
                        // entered while the task waits for an answer.
                        Task failedPayment = EnterPartialPayment();
                        SubmitPartialAmount(await WaitForTenderPanel());
                        await WaitForState(
                            () => refundPage.ActiveDialog != null &&
                                DescendantViews(refundPage.ActiveDialog).OfType<Button>()
                                    .Any(x => SemanticProperties.GetDescription(x) == "OK"),
                            "Synthetic write rejection message");
                        // After the failed write, the in-memory snapshot must still be the same
                        // object as before and the saved JSON must match byte for byte. That shows
                        // a refused write changes neither copy of the sale.
                        Require(
                            ReferenceEquals(
                                paymentSession.Current,
                                beforePayment) &&
                                JsonSerializer.Serialize(
                                    paymentDisk.LoadOrCreate(
                                        is_station,
                                        is_terminal,
                                        rates)) == beforePersisted,
                            "Rejected partial payment preserves memory and saved data " +
                                label);
                        // While the rejection message is open, the working scene and scale input
                        // stay blocked. Input is released only after OK is pressed, which the next
                        // checks confirm.
                        Require(
                            !refundPage.IsWorkingSceneEnabled &&
                                !refundPage.scaleInputEnabled,
                            "Error message retains input ownership while payment is rejected " +
                                label);
                        AssertCashPanelShellState(
                            refundPage,
                            false,
                            "rejected-payment-message");
                        Press(DescendantViews(refundPage.ActiveDialog!).OfType<Button>()
                            .Single(x =>
                            SemanticProperties.GetDescription(x) == "OK"));
                        // OK is pressed before this wait, so the payment task can finish. Waiting
                        // first would stall until the five-second timeout.
                        await failedPayment.WaitAsync(TimeSpan.FromSeconds(5));
                        rejectedWrites++;
                        // After OK, no modal may remain, the working scene is enabled again, and
                        // the page has left editing.
                        Require(
                            !refundPage.IsModalOpen &&
                                refundPage.IsWorkingSceneEnabled &&
                                !refundPage.editing,
                            "Rejected-payment message releases all modal input gates " +
                                label);
                        AssertCashPanelShellState(
                            refundPage,
                            false,
                            "rejected-payment-recovered");

                        await SaveScreenshot(label + "/partial-payment-retry");
                        Task acceptedPayment = EnterPartialPayment();
                        SubmitPartialAmount(await WaitForTenderPanel());
                        await acceptedPayment.WaitAsync(TimeSpan.FromSeconds(5));
                        // The retry must leave exactly one $10 Cash tender, seen both in the
                        // session header and in the row reloaded from SQLite. If the rejected
                        // attempt had been kept, Received would read 20 instead of 10.
                        Require(
                            paymentSession.Current.Header.Status == "Tendering" &&
                                paymentSession.Current.Header.Tenders is
                                {
                                    Received: 10m,
                                    Remaining: 100m
                                } &&
                                paymentDisk.LoadOrCreate(
                                    is_station,
                                    is_terminal,
                                    rates).Header.Tenders is
                                {
                                    Received: 10m,
                                    Remaining: 100m
                                },
                            "Retry stores one $10 partial Cash payment with $100 remaining " +
                                label);
                        partialPayments++;
                        AssertCashPanelShellState(
                            refundPage,
                            false,
                            "partial-payment-accepted");

                        await SaveScreenshot(label + "/previous-cash-payment");
                        SaleSnapshot afterPayment = paymentSession.Current;
                        string afterPersisted = JsonSerializer.Serialize(
                            paymentDisk.LoadOrCreate(
                                is_station,
                                is_terminal,
                                rates));
                        // The editing flag is set to open the panel while editing. The finally
                        // block clears it and restores scan focus even when a check throws, so
                        // later variants start from normal Main input.
                        refundPage.editing = true;
                        PaymentEntryDialog paymentHistory;
                        try
                        {
                            paymentHistory = new PaymentEntryDialog(
                                TenderKind.Cash,
                                DualPricing.Due(
                                    afterPayment,
                                    TenderKind.Cash),
                                sale: afterPayment,
                                cashPanel: true);
                            Task showingHistory =
                                refundPage.ShowCashPanelAsync(paymentHistory);
                            await WaitForTenderPanel();
                            await SettleWindow(refundPage);
                            RecordCashPanelMetrics(paymentHistory, "previous-payment");
                            CashPanelLayout historyControls =
                                DescendantViews(paymentHistory).OfType<CashPanelLayout>()
                                    .Single();
                            // The expected history is built from the saved tenders as description
                            // and amount pairs in order. The extra comparison pins it to exactly
                            // one Cash $10.00 entry.
                            string[] expectedHistory =
                                [.. afterPayment.Header.Tenders.Active
                                    .SelectMany(tender =>
                                    new[]
                                    {
                                        tender.Description,
                                        "$" + tender.Amount.ToString(
                                            "0.00",
                                            CultureInfo.InvariantCulture)
                                    })];
                            Require(
                                historyControls.PaymentHistory.IsVisible &&
                                    DescendantViews(historyControls.PaymentHistory).OfType<Label>()
                                        .Select(x => x.Text)
                                        .SequenceEqual(expectedHistory) &&
                                    expectedHistory.SequenceEqual(new[] { "Cash", "$10.00" }),
                                "Previous Cash payment shows its saved description and exact $10.00 amount " +
                                    label);
                            // With a prior payment, Total shows the full $110.00, while Due,
                            // Balance and the amount placeholder show the $100.00 still unpaid.
                            Require(
                                historyControls.ShowSaleTotal &&
                                    historyControls.ShowBalance &&
                                    historyControls.TotalCaption.Text == "Total" &&
                                    historyControls.Total.Text == "$110.00" &&
                                    historyControls.DueCaption.Text == "Balance" &&
                                    historyControls.Due.Text == "$100.00" &&
                                    historyControls.AmountCaption.Text == "Received" &&
                                    historyControls.BalanceCaption.Text == "Balance Due" &&
                                    historyControls.Balance.Text == "$100.00" &&
                                    historyControls.Amount.Placeholder == "$100.00",
                                "Prior-payment panel distinguishes total $110.00 from due/balance $100.00 " +
                                    label);
                            Require(
                                refundPage.IsModalOpen &&
                                    !refundPage.IsWorkingSceneEnabled &&
                                    !refundPage.scaleInputEnabled &&
                                    !refundPage.weightTimer.IsRunning,
                                "Previous-payment panel retains exclusive input and scale suspension " +
                                    label);
                            // After a $10 payment, suggestions start from the $100 still owed, not
                            // the $110 total. So the first two buttons read $100 and $105.
                            Require(
                                historyControls.QuickAmountButtons.Count == 5 &&
                                    historyControls.QuickAmountButtons[0].Caption == "$100" &&
                                    historyControls.QuickAmountButtons[1].Caption == "$105",
                                "Previous-payment suggestions use remaining due instead of original total " +
                                    label);
                            Press(historyControls.QuickAmountButtons[0]);
                            await SettleWindow(refundPage);
                            Require(
                                historyControls.Amount.Text == "$100.00" &&
                                    historyControls.Balance.Text == "$0.00" &&
                                    !paymentHistory.Answer.IsCompleted &&
                                    ReferenceEquals(
                                        paymentSession.Current,
                                        afterPayment),
                                "First suggestion after a partial payment selects the unpaid $100.00 " +
                                    label);
                            Require(
                                historyControls.QuickAmountButtons[4].Caption == "$200",
                                "Fifth suggestion advances beyond the first four amounts " +
                                    label);
                            Press(historyControls.QuickAmountButtons[4]);
                            await SettleWindow(refundPage);
                            // $200 received against $100 due previews $100.00 as Change. The
                            // session object must stay unchanged, since selecting a suggestion
                            // does not submit.
                            Require(
                                historyControls.Amount.Text == "$200.00" &&
                                    historyControls.Balance.Text == "$100.00" &&
                                    historyControls.BalanceCaption.Text == "Change" &&
                                    !paymentHistory.Answer.IsCompleted &&
                                    ReferenceEquals(
                                        paymentSession.Current,
                                        afterPayment),
                                "Fifth suggestion after a partial payment previews $100.00 change without submitting " +
                                    label);
                            RecordCashPanelMetrics(
                                paymentHistory,
                                "previous-payment-fifth-suggestion");
#if WINDOWS
                            await AgeVerificationPreviewPage.CaptureElement(
                                (Microsoft.UI.Xaml.UIElement)refundPage.Handler!.PlatformView!,
                                folder,
                                "cash-panel-history-" + label + ".png");
#endif
                            Press(historyControls.Cancel);
                            await showingHistory.WaitAsync(TimeSpan.FromSeconds(5));
                            Require(
                                await paymentHistory.Answer == null &&
                                    ReferenceEquals(
                                        paymentSession.Current,
                                        afterPayment) &&
                                    JsonSerializer.Serialize(
                                        paymentDisk.LoadOrCreate(
                                            is_station,
                                            is_terminal,
                                            rates)) == afterPersisted,
                                "Cancelling previous-payment panel preserves the accepted partial payment " +
                                    label);
                        }
                        finally
                        {
                            refundPage.editing = false;
                            refundPage.FocusCode();
                        }
                        await SettleWindow(refundPage);
                        await AssertInputReturned(
                            "previous-payment-cancelled",
                            "Previous-payment cancellation restores Main input, scale and scan focus " +
                                label);
                        AssertCashPanelShellState(
                            refundPage,
                            false,
                            "previous-payment-cancelled");
                        previousPaymentViews++;
                        await AssertCashPanelChromeForTenderFamilies(
                            refundPage,
                            refundSale,
                            label + "/tender-families");
                        // Work on the separate payment store must leave the commercial sale, the
                        // in-memory snapshot and the absence of serial devices unchanged.
                        Require(
                            JsonSerializer.Serialize(
                                disk.LoadCommercialSale(
                                    gateway.TargetId,
                                    is_station,
                                    is_terminal,
                                    rates)) == persisted &&
                            refundPage.serialDevices == null &&
                            ReferenceEquals(
                                refundPage.session.Current,
                                refundSale),
                            "Partial-payment fixture leaves the commercial fixture sale untouched " +
                                label);

                        AssertNativeChrome("after-" + label);
                        // The case record states fixed counts of 20 cancels and 5 presets because
                        // every check above must pass before this line runs. Register revalidation
                        // happens only at 1024 wide.
                        cases.Add(new
                        {
                            width = viewportWidth,
                            height = viewportHeight,
                            fee = valueFee,
                            cancellations = 20,
                            quickSelections = 5,
                            cashPanel = true,
                            inputOwnership = true,
                            scalePaused = true,
                            mainPreserved = true,
                            saleUntouched = true,
                            tenderPanel = "Check",
                            rejectedWrites = 1,
                            partialPayments = 1,
                            previousPaymentViews = 1,
                            historyVisible = true,
                            historyPreserved = true,
                            tenderFamilies = true,
                            registerRevalidated = viewportWidth == 1024,
                            resizePreserved = true,
                            resizeWidths = new[] { 1366, 1920 }
                        });
                        // The original page is restored and the window settles before the next
                        // variant mounts a new page.
                        owner.Page = originalPage;
                        await SettleWindow(null);

                        async Task<PaymentEntryDialog> WaitForTenderPanel()
                        {
                            await WaitForState(
                                () => refundPage.ActiveDialog is PaymentEntryDialog dialog && dialog.IsLoaded,
                                "Payment panel load");
                            return (PaymentEntryDialog)refundPage.ActiveDialog!;
                        }
                        // Cash is opened from the normal Main input state, through its button.
                        async Task<PaymentEntryDialog> ShowCashPanel()
                        {
                            refundPage.codeEntry?.Focus();
                            Press(DescendantViews(refundPage.normalRight).OfType<GlossyButton>()
                                .Single(x => x.Caption == "Cash"));
                            var dialog = await WaitForTenderPanel();
                            await SettleWindow(refundPage);
                            return dialog;
                        }
                        void AssertCashPanelGeometry(CashPanelLayout body, Rect beforeCard, Rect beforeKeys, string phase)
                        {
                            static bool Same(Rect first, Rect second) =>
                                Math.Abs(first.X - second.X) <= 1 && Math.Abs(first.Y - second.Y) <= 1 &&
                                Math.Abs(first.Width - second.Width) <= 1 && Math.Abs(first.Height - second.Height) <= 1;
                            Check(Same(beforeCard, BoundsOf(body.Card)) && Same(beforeKeys, BoundsOf(body.Keys)),
                                "Cash card and keypad remain fixed while typing or deleting " + label + "/" + phase);
                        }
                        bool InputReady() =>
                            !refundPage.editing && !refundPage.IsModalOpen && refundPage.IsWorkingSceneEnabled &&
                            refundPage.scaleInputEnabled && refundPage.weightTimer?.IsRunning == true &&
                            refundPage.codeEntry?.IsFocused == true;
                        // Waits up to two seconds for Main to take input again; only waits that were
                        // needed are recorded.
                        async Task AssertInputReturned(string phase, string description)
                        {
                            if (InputReady())
                            {
                                Check(true, description);
                                return;
                            }
                            var timer = System.Diagnostics.Stopwatch.StartNew();
                            while (!InputReady() && timer.Elapsed < TimeSpan.FromSeconds(2))
                                await Task.Delay(25);
                            waits.Add(new
                            {
                                Window = label,
                                Phase = phase,
                                Ready = InputReady(),
                                WaitedMilliseconds = timer.ElapsedMilliseconds,
                                refundPage.editing,
                                modalOpen = refundPage.IsModalOpen,
                                refundPage.IsWorkingSceneEnabled,
                                refundPage.scaleInputEnabled,
                                weightTimerRunning = refundPage.weightTimer?.IsRunning,
                                codeEntryFocus = refundPage.codeEntry?.IsFocused
                            });
                            await File.WriteAllTextAsync(
                                Path.Combine(folder, "cash-panel-recovery.json"),
                                JsonSerializer.Serialize(waits, serializationOptions));
                            Check(InputReady(), description);
                        }
                        // Records and checks the Cash panel geometry for one presentation phase.
                        void RecordCashPanelMetrics(PaymentEntryDialog dialog, string phase)
                        {
                            AssertCashPanelShellState(refundPage, true, phase);
                            Check(refundPage.stationStatusPanel == null &&
                                !DescendantViews(refundPage.root).OfType<PosStationStatusPanel>().Any(),
                                "Device indicators remain in Options while Cash is open " + label + "/" + phase);
                            var right = BoundsOf(refundPage.normalRight);
                            var panel = BoundsOf(dialog);
                            var cart = BoundsOf((VisualElement)refundPage.cartScroll!);
                            Check(panel.Width > 0 && panel.Height > 0 &&
                                Math.Abs(panel.Left - right.Left) <= 2 && Math.Abs(panel.Top - right.Top) <= 2 &&
                                Math.Abs(panel.Right - right.Right) <= 2 && Math.Abs(panel.Bottom - right.Bottom) <= 2,
                                "Cash panel follows the actual right pane " + label + "/" + phase);
                            Check(cart.Right <= panel.Left + 2d && cart.Width > 0d && cart.Height > 0d,
                                "Sale remains visible beside Cash without overlap " + label + "/" + phase);
                            var content = DescendantViews(dialog).OfType<CashPanelLayout>().Single();
                            var row = BoundsOf(content.Card);
                            var keypad = BoundsOf(content.Keys);
                            Check(content.QuickAmounts.IsVisible && content.QuickAmountButtons.Count == 5 &&
                                content.QuickAmountButtons.All(button => !string.IsNullOrWhiteSpace(button.Caption)) &&
                                !DescendantViews(dialog).OfType<GlossyButton>().Any(button => button.Caption == "Exact"),
                                "Cash contains five suggested amounts and no Exact button " + label + "/" + phase);
                            var expectedVisualScale = Math.Clamp(Math.Min(panel.Width / 490d, panel.Height / 560d), 1d, 2.25d);
                            var expectedCardWidth = Math.Max(0d, Math.Min(362.6d * expectedVisualScale, panel.Width - 16d));
                            Check(Math.Abs(content.VisualScale - expectedVisualScale) <= 0.01,
                                "Cash scales from available right-pane width and height " + label + "/" + phase);
                            if (phase == "open-0" || phase == "restored-size")
                                Check(viewportWidth == 1024 ? Math.Abs(content.VisualScale - 1) < 0.03 : content.VisualScale >= 1.7,
                                    "Cash keeps 1024 base size and grows on the 2560 display " + label + "/" + phase);
                            Check(row.Width > 0 && Math.Abs(row.Width - expectedCardWidth) <= 2 && row.Height > 0 && row.Height <= panel.Height - 12 &&
                                Math.Abs((row.Left + row.Right) / 2 - (panel.Left + panel.Right) / 2) <= 3 &&
                                Math.Abs((row.Top + row.Bottom) / 2 - (panel.Top + panel.Bottom) / 2) <= 3,
                                "Cash card stays proportionally sized and centered " + label + "/" + phase);
                            Check(Math.Abs(keypad.Height - 188 * expectedVisualScale) <= 2 && keypad.Left >= row.Left - 2 && keypad.Right <= row.Right + 2 &&
                                Math.Abs(content.Amount.FontSize - 28 * expectedVisualScale) <= 0.3,
                                "Cash keypad and amount font grow with the responsive card " + label + "/" + phase);
                            var dueCaption = BoundsOf(content.DueCaption);
                            var due = BoundsOf(content.Due);
                            var entry = BoundsOf(content.Amount);
                            var entryCaption = BoundsOf(content.AmountCaption);
                            Check(Math.Abs(dueCaption.Left - entryCaption.Left) <= 2 && Math.Abs(due.Right - entry.Right) <= 2 &&
                                Math.Abs(dueCaption.Top - due.Top) <= 2 && Math.Abs(entryCaption.Center.Y - entry.Center.Y) <= 2 &&
                                entryCaption.Right <= entry.Left + 2 && content.Due.HorizontalTextAlignment == TextAlignment.End &&
                                content.Balance.HorizontalTextAlignment == TextAlignment.End,
                                "Cash Received and entry share one aligned row " + label + "/" + phase);
#if WINDOWS
                            Check(((VisualElement)content.Amount).Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox amountEntry &&
                                amountEntry.Padding.Right == 0,
                                "Cash amount entry keeps its text edge on the Due column " + label + "/" + phase);
#endif
                            if (content.ShowBalance)
                            {
                                var balanceCaption = BoundsOf(content.BalanceCaption);
                                var balance = BoundsOf(content.Balance);
                                Check(Math.Abs(balanceCaption.Left - entryCaption.Left) <= 2 &&
                                    Math.Abs(balance.Right - entry.Right) <= 2 && Math.Abs(balanceCaption.Top - balance.Top) <= 2 &&
                                    entry.Bottom <= balanceCaption.Top + 2,
                                    "Projected balance stays aligned below the entered amount " + label + "/" + phase);
                            }
                            Check(content.ShowSaleTotal == content.PaymentHistory.IsVisible,
                                "Cash omits a duplicate total unless earlier payments need context " + label + "/" + phase);
                            if (content.ShowSaleTotal)
                            {
                                var totalCaption = BoundsOf(content.TotalCaption);
                                var total = BoundsOf(content.Total);
                                Check(Math.Abs(totalCaption.Left - dueCaption.Left) <= 2 && Math.Abs(total.Right - due.Right) <= 2 &&
                                    Math.Abs(totalCaption.Top - total.Top) <= 2,
                                    "Cash Total uses the same complete row alignment as Balance " + label + "/" + phase);
                            }
                            if (phase == "open-0" || phase.StartsWith("resized-") || phase == "restored-size" || phase == "previous-payment")
                                visualMetrics.Add(new { Window = label, Phase = phase, PanelWidth = panel.Width, PanelHeight = panel.Height,
                                    content.VisualScale, CardWidth = row.Width, CardHeight = row.Height, KeypadHeight = keypad.Height,
                                    AmountFontSize = content.Amount.FontSize });
                            if (!AppAppearance.IsSuperLite)
                            {
                                var artwork = BoundsOf(content.Artwork);
                                Check(content.Artwork.IsVisible && artwork.Width > 0 && artwork.Height > 0 &&
                                    artwork.Left >= row.Left - 2 && artwork.Right <= row.Right + 2 &&
                                    artwork.Top >= row.Top - 2 && artwork.Bottom <= row.Bottom + 2,
                                    "Cash artwork is visible inside the compact card " + label + "/" + phase);
                            }
                            var children = new List<VisualElement> { content.AmountCaption, content.Amount, content.DueCaption, content.Due, content.Enter, content.Cancel };
                            children.AddRange(content.QuickAmountButtons);
                            if (content.ShowSaleTotal)
                                children.AddRange([content.TotalCaption, content.Total]);
                            if (content.ShowBalance)
                                children.AddRange([content.BalanceCaption, content.Balance]);
                            Check(children.All(child =>
                            {
                                var childBounds = BoundsOf(child);
                                return childBounds.Left >= panel.Left && childBounds.Right <= panel.Right &&
                                    childBounds.Top >= panel.Top && childBounds.Bottom <= panel.Bottom;
                            }), "Cash amount, balance, End and Cancel fit inside the panel " + label + "/" + phase);
                            File.WriteAllText(Path.Combine(folder, "cash-panel-bounds.json"),
                                JsonSerializer.Serialize(new { Window = label, Phase = phase, RightPane = right, Panel = panel,
                                    Row = row, Keypad = keypad, Content = BoundsOf(content) }, serializationOptions));
                            MeasureHorizontalActionRail(phase);
                        }
                        // The seven-button sale action rail of windows up to 1200 wide while Cash is open.
                        void MeasureHorizontalActionRail(string phase)
                        {
                            if (refundPage.Width > 1200)
                                return;
                            var grid = DescendantViews(refundPage.root).OfType<Grid>().Single(candidate =>
                            {
                                var candidateButtons = candidate.Children.OfType<GlossyButton>().ToArray();
                                return candidateButtons.Length == 7 && candidateButtons.Any(button => button.Caption == "Void") &&
                                    candidateButtons.Any(button => button.Caption == "Refund Cash");
                            });
                            var buttons = grid.Children.OfType<GlossyButton>().Select(button => new { button.Caption, Bounds = BoundsOf(button) }).ToArray();
                            var barBounds = BoundsOf(grid);
                            var cartBounds = BoundsOf((VisualElement)refundPage.cartScroll!);
                            Check(Math.Abs(barBounds.Left - buttons[0].Bounds.Left) <= 1d && Math.Abs(barBounds.Right - buttons[0].Bounds.Right) <= 1d,
                                "Vertical function rail has no unused side gutters " + label + "/" + phase);
                            File.WriteAllText(Path.Combine(folder, "cash-panel-rail-bounds.json"),
                                JsonSerializer.Serialize(new { Window = label, Phase = phase, ActionBar = barBounds, Cart = cartBounds, Buttons = buttons }, serializationOptions));
                            Check(buttons.All(button => Math.Abs(button.Bounds.Width - button.Bounds.Height) <= 1d && button.Bounds.Width >= 43d && button.Bounds.Width <= 65d) &&
                                buttons.All(button => Math.Abs(button.Bounds.Center.X - barBounds.Center.X) <= 1d) &&
                                buttons.Zip(buttons.Skip(1), (first, next) => first.Bounds.Bottom <= next.Bounds.Top + 1d).All(value => value) &&
                                buttons.Select(button => button.Caption).SequenceEqual(["Void", "Search", "Qty", "Refund Cash",
                                    refundPage.posInstallation?.CustomerButton == true ? "Customer" : "Repeat Items", "▲", "▼"]),
                                "1024 sale action rail keeps seven square touch buttons in one ordered vertical column " + label + "/" + phase);
                            Check(buttons.All(button => button.Bounds.Left >= barBounds.Left - 1d && button.Bounds.Right <= barBounds.Right + 1d &&
                                    button.Bounds.Top >= barBounds.Top - 1d && button.Bounds.Bottom <= barBounds.Bottom + 1d) &&
                                barBounds.Right <= cartBounds.Left + 1d,
                                "Square sale buttons stay separate from each other, the cart and device status " + label + "/" + phase);
                            if (phase == "open-0" || phase == "restored-size" || phase == "previous-payment")
                                railMetrics.Add(new { Window = label, Phase = phase, ActionBar = barBounds, Buttons = buttons });
                        }
                        // An isolated Cash answer: the chosen amount is returned exactly and nothing is
                        // accepted or saved.
                        async Task AssertCashAmountScenario(string name, decimal due, int index, decimal expected)
                        {
                            await SaveScreenshot(label + "/isolated-cash-answer/" + name);
                            var before = refundPage.session.Current;
                            var registerBefore = disk.ReadCommercialRegister();
                            refundPage.editing = true;
                            try
                            {
                                var dialog = new PaymentEntryDialog(TenderKind.Cash, due, cashPanel: true);
                                var showing = refundPage.ShowCashPanelAsync(dialog);
                                await WaitForTenderPanel();
                                await SettleWindow(refundPage);
                                var body = DescendantViews(dialog).OfType<CashPanelLayout>().Single();
                                Check(body.QuickAmountButtons.Count == 5 && body.QuickAmountButtons.All(button => button.Caption != "Exact") &&
                                    (index < 0 || body.QuickAmountButtons[index].IsEnabled),
                                    "Isolated Cash answer exposes five suggestions without an Exact button " + name);
                                if (name == "maximum-empty")
                                    Check(body.QuickAmountButtons.All(button => !button.IsEnabled) &&
                                        string.IsNullOrEmpty(body.Amount.Text) && body.Amount.Placeholder == "$999999.99",
                                        "All five Cash suggestions above $999999.99 are disabled while empty End accepts the due amount");
                                if (index >= 0) Press(body.QuickAmountButtons[index]);
                                else if (index == -1)
                                    foreach (char digit in "717")
                                        Press(DescendantViews(body.Keys).OfType<GlossyButton>().Single(x => x.Caption == digit.ToString()));
                                Check((index == -2 ? string.IsNullOrEmpty(body.Amount.Text)
                                        : body.Amount.Text == "$" + expected.ToString("0.00", CultureInfo.InvariantCulture)) &&
                                    !dialog.Answer.IsCompleted && refundPage.ActiveDialog == dialog,
                                    "Isolated Cash selection retains its complete decimal until End " + name);
                                Press(body.Enter);
                                await showing.WaitAsync(TimeSpan.FromSeconds(5));
                                Check(await dialog.Answer == expected, "Cash End returns the exact selected decimal " + name);
                                Check(refundPage.session.Current == before &&
                                    JsonSerializer.Serialize(disk.LoadCommercialSale(gateway.TargetId, is_station, is_terminal, rates)) == persisted &&
                                    disk.ReadCommercialRegister() == registerBefore && disk.ReadCommercialReceipt(refundSale.Header.SaleId) is null,
                                    "Isolated Cash answer never accepts or persists a commercial payment " + name);
                            }
                            finally
                            {
                                refundPage.editing = false;
                                refundPage.FocusCode();
                            }
                            await AssertInputReturned("isolated-answer-" + name, "Isolated Cash answer restores Main input and scale " + name);
                        }
                        // The largest amount the keypad takes stays on one line inside the card.
                        async Task AssertCustomAmountFitsOneLine()
                        {
                            await SaveScreenshot(label + "/custom-amount-one-line");
                            refundPage.editing = true;
                            try
                            {
                                var dialog = new PaymentEntryDialog(TenderKind.Cash, DualPricing.Due(refundSale, TenderKind.Cash), cashPanel: true);
                                var showing = refundPage.ShowCashPanelAsync(dialog);
                                await WaitForTenderPanel();
                                var body = DescendantViews(dialog).OfType<CashPanelLayout>().Single();
                                foreach (char digit in "99999999")
                                    Press(DescendantViews(body.Keys).OfType<GlossyButton>().Single(x => x.Caption == digit.ToString()));
                                await SettleWindow(refundPage);
                                var amount = BoundsOf(body.Amount);
                                var card = BoundsOf(body.Card);
                                Check(body.Amount.Text == "$999999.99" && amount.Width > 0 &&
                                    amount.Left >= card.Left - 2 && amount.Right <= card.Right + 2 &&
                                    amount.Height < body.Amount.FontSize * 2.5,
                                    "Largest custom Cash amount fits one line " + label);
                                Press(body.Cancel);
                                await showing.WaitAsync(TimeSpan.FromSeconds(5));
                                Check(await dialog.Answer == null && ReferenceEquals(refundPage.session.Current, refundSale),
                                    "Cancelling the custom amount preserves the sale " + label);
                            }
                            finally
                            {
                                refundPage.editing = false;
                                refundPage.FocusCode();
                            }
                            await AssertInputReturned("custom-amount-cancelled", "Custom amount cancellation restores Main input and scale " + label);
                        }
                        // A Cash payment on the separate payment session through the page's panel; a
                        // rejected write is reported in a message and stores nothing.
                        async Task EnterPartialPayment()
                        {
                            refundPage.editing = true;
                            try
                            {
                                var dialog = new PaymentEntryDialog(TenderKind.Cash,
                                    DualPricing.Due(paymentSession.Current, TenderKind.Cash), null, false,
                                    null, null, false, paymentSession.Current, null, false, null, true, false);
                                await refundPage.ShowCashPanelAsync(dialog);
                                var amount = await dialog.Answer
                                    ?? throw new InvalidOperationException("Synthetic payment was unexpectedly cancelled.");
                                try
                                {
                                    await paymentSession.AcceptTenderAsync(Guid.NewGuid(), TenderKind.Cash, amount,
                                        false, null, 0m, null, null);
                                }
                                catch (IOException)
                                {
                                    await refundPage.Message("Payment needs attention",
                                        "Synthetic save failure. The payment was not stored.");
                                }
                            }
                            finally
                            {
                                refundPage.editing = false;
                                refundPage.FocusCode();
                            }
                        }
                        // Types $10.00 on the keypad and presses End.
                        void SubmitPartialAmount(PaymentEntryDialog dialog)
                        {
                            var body = DescendantViews(dialog).OfType<CashPanelLayout>().Single();
                            foreach (char digit in "1000")
                                Press(DescendantViews(body.Keys).OfType<GlossyButton>().Single(x => x.Caption == digit.ToString()));
                            Press(body.Enter);
                        }
                        // Each tender family opens the integrated panel with its own caption and
                        // artwork, and cancelling returns Main unchanged.
                        async Task AssertCashPanelChromeForTenderFamilies(Pos01Page page, SaleSnapshot sale, string phase)
                        {
                            foreach (TenderKind kind in new[] { TenderKind.Cash, TenderKind.Check })
                            {
                                page.editing = true;
                                try
                                {
                                    var dialog = new PaymentEntryDialog(kind, DualPricing.Due(sale, kind), sale: sale,
                                        cashPanel: kind == TenderKind.Cash, embeddedPanel: kind != TenderKind.Cash);
                                    var showing = page.ShowCashPanelAsync(dialog);
                                    await WaitForTenderPanel();
                                    await SettleWindow(page);
                                    var body = DescendantViews(dialog).OfType<CashPanelLayout>().Single();
                                    Check(dialog.UsesTenderPanel && body.Artwork.IsVisible != AppAppearance.IsSuperLite &&
                                        SemanticProperties.GetDescription(body.Artwork) == TenderCheckout.Caption(kind),
                                        "Tender panel shows its own family artwork " + phase + "/" + kind);
                                    Press(body.Cancel);
                                    await showing.WaitAsync(TimeSpan.FromSeconds(5));
                                    Check(await dialog.Answer == null && ReferenceEquals(page.session.Current, sale),
                                        "Cancelling a tender family preserves the sale " + phase + "/" + kind);
                                }
                                finally
                                {
                                    page.editing = false;
                                    page.FocusCode();
                                }
                                await AssertInputReturned("tender-family-" + kind, "Tender family cancellation restores Main input " + phase + "/" + kind);
                                AssertCashPanelShellState(page, false, "tender-family-" + kind);
                            }
                        }
                    }
                }

                // This is set only if every variant finished. A thrown check leaves it false while
                // the finally block still writes the partial results.
                completed = true;
            }
            finally
            {
#if WINDOWS
                nativeWindow.Activated -= activationChanged;
#endif
                // The original page is restored in any outcome, so the window is not left on the
                // test host.
                owner.Page = originalPage;
                var results = new
                {
                    completed,
                    variants = 3,
                    dualClassifierInvoked = false,
                    devices = false,
                    commercialCommit = false,
                    blockingPaymentPlaceholder = false,
                    cancellationShutdowns = cancellationCount,
                    partialPayments,
                    rejectedWrites,
                    previousPaymentViews,
                    resizeInputChecks,
                    statusIconChecks,
                    cases,
                    checks = trace,
                    visualMetrics,
                    historyScrollMetrics,
                    railMetrics,
                    statusIconMetrics,
                    recoveryWaits = waits,
                    samples = screenshots,
                    note = "Samples are not a leak proof. Physical devices and network payment posting are not exercised."
                };
                // The results file is always written, including after a failure. The counters then
                // show how far the run got.
                await System.IO.File.WriteAllTextAsync(
                    Path.Combine(folder, "cash-panel-results.json"),
                    JsonSerializer.Serialize(
                        results,
                        serializationOptions));
            }
        }
    }
}
