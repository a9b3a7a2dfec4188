/*
 * Runs a lifecycle check on POS modal dialogs inside the app's real window, and only when the app
 * was started with a preview flag. RunAsync replaces Window.Page with a test host and builds
 * synthetic sales at two fee levels. It opens payment, terminal, eWIC, numeric-entry and a fixed
 * list of shared pages through Exercise. Exercise shows each modal, dismisses it by its own close
 * button or by having the host leave and return, and then checks through reflection that timers,
 * cancellation sources and the native key subscription were released. Each passed check adds its
 * text to the returned list, and the first failure throws.
 */
using System.Collections;
using System.Reflection;
using OblaRo.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using DispatchTimer = Microsoft.Maui.Dispatching.IDispatcherTimer;

namespace OblaRo.App;

/// <summary>Opens every native modal through the real Window.Page host, then dismisses it and checks its cleanup.</summary>
internal static class ModalWindowLifecycleChecks
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    public static async Task<IReadOnlyList<string>> RunAsync(
        Microsoft.Maui.Controls.Window window,
        Action<IVisualTreeElement, string>? track = null)
    {
        string[] args = Environment.GetCommandLineArgs();
        // The run refuses to start unless one of the two preview switches is present, so these
        // checks cannot run against a live sale.
        if (!args.Contains("--weight-entry-preview") && !args.Contains("--memory-lifecycle-preview"))
            throw new InvalidOperationException("Window lifecycle checks require a no-sale preview.");

        // The original page is kept so the finally block can put it back even when a check throws
        // partway through.
        Page originalPage = window.Page ?? throw new InvalidOperationException("A preview page is required.");
        var passed = new List<string>();
        var host = new TestHost();
        try
        {
            // The host must already be mounted as Window.Page before any modal is shown through
            // it, because every later case goes through host.Show.
            await NativePreviewLifecycle.MountAsync(host, () => window.Page = host, "Window lifecycle host");

            decimal[] refunds = [0m, 3.5m];
            foreach (decimal fee in refunds)
            {
                decimal valueFee = fee;
                SaleSnapshot sale = SaleSnapshot.Create(1, 1, new TaxRates(6m, 4m, 0m, 0m, 0m));
                // The value fee is written into the sale header before the line is calculated, so
                // the line is computed against that header.
                sale = sale with { Header = sale.Header with { ValueFeeC = valueFee } };
                var line = Pos01Calculator.CalculateLine(new DetailLine
                {
                    Noline = 1, Nparent = 1, Id = 1, Barcode = "10001", Descrip = "SAMPLE",
                    Cant = 1m, Qty = 1m, Price = 40m, Vprice = 40m, Price1 = 40m,
                    Tax1 = 1, Tax2 = 1, Nosaver = 1
                }, sale.Header);
                sale = sale with { Lines = [line] };
                TenderKind[] tenders = [
                    TenderKind.Cash, TenderKind.Credit, TenderKind.Gift, TenderKind.Gift,
                    TenderKind.Account, TenderKind.External, TenderKind.Ewic];
                foreach (TenderKind tender in tenders)
                {
                    // The due amount is worked out for each tender separately, so the dialog
                    // receives the amount that belongs to its tender.
                    decimal due = DualPricing.Due(sale, tender);
                    var payment = new PaymentEntryDialog(
                        tender, due, null, false, null, null, false, sale, null, true, null, false, false);
                    // The total labels are checked before the dialog is shown and dismissed, right
                    // after construction.
                    YouPayCheck(payment, tender, valueFee);
                    await Exercise(payment, $"payment/{tender}/{valueFee}", valueFee > 0m);

                    // Terminal dialogs are built only for card-like and account tenders. Their
                    // terminal callback throws, so any attempt to reach a real terminal fails the
                    // run.
                    if (tender is TenderKind.Credit or TenderKind.Gift or TenderKind.Gift or TenderKind.Account)
                    {
                        var terminal = new JalreraPaymentDialog(
                            tender,
                            sale,
                            (_, _, _) => throw new InvalidOperationException("No terminal permitted"));
                        YouPayCheck(terminal, tender, valueFee);
                        await Exercise(terminal, $"terminal/{tender}/{valueFee}", valueFee > 0m);
                    }
                }
                EwicPaymentDialog benefits = new(sale, new EwicBasket([], []),
                    () => true,
                    (_, _) => throw new InvalidOperationException("No terminal permitted"),
                    () => Task.CompletedTask);
                // With either fee level the eWIC dialog must still show the cash total of $44.00.
                Assert(Tree(benefits).OfType<Label>().Any(x => x.Text == "Total $44.00"),
                    $"eWIC keeps the cash total at VALUEFEEC={valueFee}");
                await Exercise(benefits, $"ewic/{valueFee}", valueFee > 0m);
            }

            PosNumericMode[] modes = [
                PosNumericMode.Quantity, PosNumericMode.Price, PosNumericMode.Percentage, PosNumericMode.ScaleValue,
                PosNumericMode.Price, PosNumericMode.Price, PosNumericMode.Payment, PosNumericMode.Quantity];
            foreach (PosNumericMode mode in modes)
            {
                // Each numeric mode is exercised only through the host-exit path.
                await Exercise(new NumericEntryDialog(
                    "SAMPLE", 1m, mode, false, 0m, null, false, 99999.99m, null, false), $"numeric/{mode}", true);
            }

            // Every shared full-screen action/object page.
            var cases = new (string Name, Func<PosModalView> Create)[]
            {
                ("choice", () => new PosChoiceDialog(
                    "Fixture", "Synthetic data", new[] { "Cancel" }, "Cancel", false, false)),
                ("input", () => new PosInputDialog(
                    "Fixture", "Synthetic data", "Accept", "Cancel", null, 20, null, "sample", false)),
                ("description", () => new DescriptionEntryDialog("SAMPLE")),
                ("return-method", () => new ReturnMethodDialog()),
                ("cash-tally", () => new CashTallyPage(null)),
                ("suspend", () => new SuspendSalePage()),
                ("order-name", () => new OrderNamePage(Array.Empty<string>())),
                ("named-orders", () => new NamedOrdersPage(Array.Empty<NamedOrderSummary>(), false)),
                ("saved-order-tickets", () => new SavedOrderTicketsPage(
                    Array.Empty<OriginalOrderTicket>(), _ => throw new InvalidOperationException("No print permitted"))),
                ("register-picker", () => new PosRegisterPickerDialog(Array.Empty<CommercialRegister>())),
                ("report", () => new PosTextReportPage("Synthetic report", "NO SALE\nNET BANK DEPOSIT       0.00")),
                ("ewic-history", () => new EwicHistoryDialog(Array.Empty<EwicHistoryItem>())),
                ("lottery-book", () => new LotteryBookPage()),
                ("options", () => new PosOptionsDialog(Array.Empty<string>(), "Cancel sale")),
                ("appearance", () => new PosAppearanceDialog()),
                ("authorization", () => new ManagerApprovalPage(
                    "Synthetic test", (_, _) => Task.FromResult(false), false, null)),
                ("price-check", () => new PriceCheckPage(new BarcodeRules(
                    false, false, false, false, false, false, 1, 2, "", 3, 5, 8, 4, false),
                    (_, _) => Task.FromResult<PriceCheckItem?>(null))),
                ("lookup", () => new PosLookupDialog<string>(
                    "Lookup", "Synthetic", (_, _) => Task.FromResult<IReadOnlyList<LookupItem<string>>>(Array.Empty<LookupItem<string>>()),
                    "Enter a name and press Search.", "Choose", "green", 64, false, false)),
                ("product-search", () => new ProductSearchPage(
                    (_, _, _, _) => Task.FromResult(new PosProductSearchPage(Array.Empty<PosProductSearchRow>(), false)), 1)),
                ("store-credit", () => new StoreCreditLookupPage(
                    (_, _) => throw new InvalidOperationException("No lookup permitted")))
            };
            // Each shared page is created twice from its factory, so the cancel-button pass and
            // the host-exit pass never share an instance that has already been dismissed.
            foreach (var item in cases)
            {
                await Exercise(item.Create(), item.Name, false);
                await Exercise(item.Create(), item.Name, true);
            }

            // The benefit and catalog result checks run while the test host is still the window
            // page, and their passed texts join this run's list.
            passed.AddRange(await BenefitDialogResultChecks.RunAsync());
            passed.AddRange(await CatalogDialogResultChecks.RunAsync());
        }
        finally { window.Page = originalPage; }
        return passed;

        // Assert records the text only on success, so the returned list names exactly the checks
        // that passed before any failure.
        void Assert(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException(text);
            passed.Add(text);
        }

        void YouPayCheck(PosModalView dialog, TenderKind tender, decimal fee)
        {
            // Only credit with a nonzero fee expects 45.54. That is 44.00 plus 3.5 percent (44.00
            // × 1.035 = 45.54); every other tender or a zero fee expects 44.00.
            string expected = fee > 0m && tender == TenderKind.Credit ? "45.54" : "44.00";
            string[] labels = Tree(dialog).OfType<Label>().Select(x => x.Text).ToArray();
            Assert(labels.Contains("Total $" + expected), $"Tender total {tender} at VALUEFEEC={fee}");
            // The caption is matched only by its prefix, because the amount after the dollar sign
            // varies by tender.
            Assert(labels.Any(x => x != null &&
                    x.StartsWith(TenderCheckout.Caption(tender) + " Due  $", StringComparison.Ordinal)),
                $"Tender due caption {tender} at VALUEFEEC={fee}");
        }

        async Task Exercise(PosModalView dialog, string group, bool forced)
        {
            // The case name has the form group/mode/type, for example
            // "payment/Cash/0/cancel-button/PaymentEntryDialog".
            string caseName = group + "/" + (forced ? "host-exit" : "cancel-button") + "/" +
                dialog.GetType().Name;
            // A --weight-ui-output= directory takes precedence over --memory-output=. Without
            // either switch, nothing is written.
            string? diagnosticDirectory =
                args.FirstOrDefault(x => x.StartsWith("--weight-ui-output=", StringComparison.Ordinal))?["--weight-ui-output=".Length..] ??
                args.FirstOrDefault(x => x.StartsWith("--memory-output=", StringComparison.Ordinal))?["--memory-output=".Length..];
            if (diagnosticDirectory != null)
            {
                Directory.CreateDirectory(diagnosticDirectory);
                // The current case name is written before the modal opens, so a hang or crash
                // leaves the case in progress on disk.
                await File.WriteAllTextAsync(
                    Path.Combine(diagnosticDirectory, "window-lifecycle-current.txt"), caseName);
            }
            // The outer await finishes once the modal is shown. The returned task completes only
            // when the modal is dismissed.
            Task dismissed = await NativePreviewLifecycle.ShowModalAsync(dialog, () => host.Show(dialog), caseName);
            Assert(dialog.IsLoaded && host.ModalOpen, "Mounted " + group);
            track?.Invoke(dialog, "window/" + group);
            // Timers, token sources and the Answer task are read before dismissal, because the
            // dialog may clear those fields while closing. Capturing the tokens keeps the check
            // possible afterwards.
            FieldInfo[] fields = dialog.GetType().GetFields(Private);
            DispatchTimer[] timers = fields.Select(x => x.GetValue(dialog)).OfType<DispatchTimer>().ToArray();
            CancellationToken[] tokens = fields.Select(x => x.GetValue(dialog)).OfType<CancellationTokenSource>()
                .Select(x => x.Token).ToArray();
            Task? answer = dialog.GetType().GetProperty("Answer")?.GetValue(dialog) as Task;

            // Only a visible, enabled, hit-testable button whose description or text is one of the
            // closing words counts, so decorative copies are skipped.
            Button? cancel = Tree(dialog).OfType<Button>().FirstOrDefault(x =>
                IsInteractive(x, dialog) &&
                ((SemanticProperties.GetDescription(x) ?? x.Text) is "Cancel" or "Exit" or "Close" or "Back" or "×"));
            // On the cancel pass, the appearance page must have a live close button and also a
            // non-interactive "Cancel" sample. This proves the filter above skipped the sample.
            if (group == "appearance" && !forced)
                Assert(cancel != null && Tree(dialog).OfType<Button>().Any(x =>
                        (SemanticProperties.GetDescription(x) ?? x.Text) == "Cancel" && !IsInteractive(x, dialog)),
                    "Appearance fixture ignores its decorative Cancel sample and uses the live action");

            // A page with no usable close button falls back to the host-exit path even when forced
            // is false.
            if (forced || cancel == null) host.LeaveAndReturn();
            else ((IButtonController)cancel).SendClicked();
            // A timeout becomes an InvalidOperationException that names the case. Any other
            // exception from the dismissal task passes through unchanged.
            try { await dismissed.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException ex) { throw new InvalidOperationException("Modal did not dismiss: " + caseName, ex); }
            try { if (answer != null) await answer.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException ex)
            { throw new InvalidOperationException("Dismissed modal left its answer pending: " + caseName, ex); }
            // After dismissal the host must report no open modal, and its scene must accept input
            // again.
            Assert(!host.ModalOpen && host.SceneEnabled, "Closed and input restored " + group);
            Assert(timers.All(x => !x.IsRunning), "Timers stopped " + group);
            Assert(tokens.All(x => x.IsCancellationRequested), "Pending work cancelled " + group);
            // A keyRoot field is optional. When one exists it must be null after closing.
            FieldInfo? keyRoot = fields.FirstOrDefault(x => x.Name == "keyRoot");
            Assert(keyRoot == null || keyRoot.GetValue(dialog) == null, "Native key subscription released " + group);
        }
    }

    /// <summary>
    /// Walks the tree depth-first, yielding the root before its children. Because the enumeration
    /// is lazy, a caller that stops early does not walk the rest of the tree.
    /// </summary>
    private static IEnumerable<IVisualTreeElement> Tree(IVisualTreeElement root)
    {
        yield return root;
        foreach (IVisualTreeElement child in root.GetVisualChildren())
            foreach (IVisualTreeElement item in Tree(child)) yield return item;
    }

    /// <summary>
    /// Walks up from the element to the root. Any hidden, disabled or input-transparent element on
    /// the way, including the root itself, makes the result false. An element whose parent chain
    /// never reaches root also gives false.
    /// </summary>
    private static bool IsInteractive(Element element, Element root)
    {
        for (Element? current = element; current != null; current = current.Parent)
        {
            if (current is VisualElement visual &&
                (!visual.IsVisible || !visual.IsEnabled || visual.InputTransparent)) return false;
            if (current == root) return true;
        }
        return false;
    }

    // A neutral retained page mounted through Window.Page; ModalHostPage itself owns the host path.
    private sealed class TestHost : ModalHostPage
    {
        /// <summary>
        /// Any Content layout other than a Grid whose first child is a visual element makes
        /// SceneEnabled report false.
        /// </summary>
        public TestHost() => SetScene(new Label { Text = "Window lifecycle test · NO SALE" });
        public bool ModalOpen => IsModalOpen;
        public bool SceneEnabled => Content is Grid g && g.Children[0] is VisualElement v && v.IsEnabled;
        public Task Show(PosModalView dialog) => ShowDialogAsync(dialog);
        /// <summary>
        /// Calling disappear and then appear simulates the window leaving and coming back. The host
        /// is expected to close its open modal during this cycle.
        /// </summary>
        public void LeaveAndReturn()
        {
            OnDisappearing();
            OnAppearing();
        }
    }
}
