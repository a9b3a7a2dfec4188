using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Builds the register screen with sample sales under several tax and card-fee setups, asserts
    /// the shown totals, and saves a 1024x768 screenshot of each state into the folder. Any
    /// mismatch throws, so the run stops at the first failing state.
    /// </summary>
    public static async Task ExecuteLoadingScreenLayoutPreviewAsync(Microsoft.Maui.Controls.Window owner, string folder)
    {
        // No sale exists yet, so tax rates must stay unknown.
        var page = new Pos01Page(new CashierIdentity(1, "DUAL PRICE TEST", 0), 1, "dual-price-no-sale", () => { }, null, null, null) { layoutPreview = true };
        owner.Page = page;
        // The delays give the platform handlers time to attach and lay out before rendering and
        // measuring. Without them, Handler and PlatformView lookups can still be null.
        await Task.Delay(400);
        page.Render();
        // With no sale loaded, the tax-rate list must be empty. A non-empty list means rates came
        // from a default, not from a sale.
        if (page.ConfiguredTaxRates().Length != 0) throw new Exception("Loading screen must not invent tax rates before the sale exists");

        var baseSale = SaleSnapshot.Create(1, 1, new TaxRates(6.625m, 0m, 0m, 0m, 0m));
        // ValueFeeC is the card fee percentage. At 3.5% the credit side differs from cash, so both
        // columns of the dual summary get checked.
        baseSale = baseSale with { Header = baseSale.Header with { ValueFeeC = 3.5m } };
        var line = new DetailLine { Noline = 1, Nparent = 1, Id = 1, Barcode = "10001", Descrip = "SAMPLE PRODUCT", Cant = 1, Qty = 1, Price = 6.49m, Vprice = 6.49m, Price1 = 6.49m, Tax1 = 1, Nosaver = 1 };
        DetailLine taxed = Pos01Calculator.CalculateLine(line, baseSale.Header);
        baseSale = baseSale with { Lines = [taxed] };
        page.session = new CartSession(new AgePreviewStore(baseSale), baseSale);
        page.Render();
        await Task.Delay(400);
        // Only the WinUI window can be resized. On any other platform view the cast gives null,
        // and the size stays as it was.
#if WINDOWS
        var dialogRoot = ((Microsoft.Maui.Controls.Element)owner).Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (dialogRoot is not null)
        {
            dialogRoot.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
            dialogRoot.AppWindow.Resize(new Windows.Graphics.SizeInt32(1024, 768));
        }
#endif
        await Task.Delay(500);
        page.Render();
        await Task.Delay(200);
        // Cash 6.92 is 6.49 plus 6.625% tax (0.43). 7.17 is the credit side with the 3.5% fee
        // applied.
        if (page.dualSummaryLabels["Balance"].Item2.Text != "7.17" || page.dualSummaryLabels["Balance"].Item1.Text != "6.92") throw new Exception("Dual amounts do not match");
        // This label instance is kept so the check below can tell whether the summary controls
        // were reused or replaced.
        Label firstCreditAmount = page.dualSummaryLabels["Balance"].Item2;
        for (int i = 0; i < 20; i++)
        {
            // Quantities cycle through 1, 2, 3 over twenty rebuilds. A summary label that is
            // recreated on any rebuild fails the reference check.
            await page.session!.ChangeQuantityAsync(taxed.LineId, i % 3 + 1);
            page.RebuildRows();
            page.UpdateTotals();
        }
        if (firstCreditAmount != page.dualSummaryLabels["Balance"].Item2) throw new Exception("Summary controls were recreated");
        // Quantity goes back to 1 so the screenshot and the viewport check show the same totals as
        // the first assertion.
        await page.session!.ChangeQuantityAsync(taxed.LineId, 1);
        page.RebuildRows();
        page.UpdateTotals();
        await Task.Delay(200);
#if WINDOWS
        var root = (Microsoft.UI.Xaml.UIElement)((Microsoft.Maui.IElementHandler)page.Handler!).PlatformView!;
        root.UpdateLayout();
        var creditAmount = (Microsoft.UI.Xaml.FrameworkElement)((Microsoft.Maui.IElementHandler)firstCreditAmount.Handler!).PlatformView!;
        var amountOrigin = creditAmount.TransformToVisual(root).TransformPoint(default);
#endif
        // The credit balance must lie fully inside the page. The extra 1 allows for sub-pixel
        // rounding in the transformed bounds.
#if WINDOWS
        if (amountOrigin.Y + creditAmount.ActualHeight > page.Height + 1 || amountOrigin.X + creditAmount.ActualWidth > page.Width + 1) throw new Exception("Credit balance outside viewport");
        await AgeVerificationPreviewPage.CaptureElement(root, folder, "dual-pricing-1024.png");
        HidePaymentDialogs(page, root);
#endif
        var sixPercentSale = baseSale with { Header = baseSale.Header with { Taxes = new TaxRates(6.625m, 1m, 2m, 3m, 4m) } };
        // All five tax flags are set on the line so every tax row is shown. The check below then
        // sums the rows against the quote totals.
        sixPercentSale = sixPercentSale with { Lines = [Pos01Calculator.CalculateLine(taxed with { Tax2 = 1, Tax3 = 1, Tax4 = 1, Tax5 = 1 }, sixPercentSale.Header)] };
        page.session = new CartSession(new AgePreviewStore(sixPercentSale), sixPercentSale);
        page.Render();
        await Task.Delay(300);
#if WINDOWS
        root.UpdateLayout();
        HidePaymentDialogs(page, root);
#endif
        var taxLabels = page.dualSummaryLabels.Where(x => x.Key.StartsWith("Tax", StringComparison.Ordinal)).Select(x => x.Value).ToArray();
        // decimal.Parse uses the current culture. The row texts must parse under it, and their
        // per-column sums must equal the quote's cash and credit tax exactly.
        if (taxLabels.Sum(x => decimal.Parse(x.Item1.Text)) != page.CurrentDualQuote!.Cash.Tax || taxLabels.Sum(x => decimal.Parse(x.Item2.Text)) != page.CurrentDualQuote.Credit.Tax) throw new Exception("Displayed tax rows do not reconcile with totals");
#if WINDOWS
        await AgeVerificationPreviewPage.CaptureElement(root, folder, "dual-pricing-five-taxes-1024.png");
#endif

        var twoTaxSale = baseSale with { Header = baseSale.Header with { Taxes = new TaxRates(6m, 4m, 0m, 0m, 0m) } };
        twoTaxSale = twoTaxSale with { Lines = [Pos01Calculator.CalculateLine(taxed with { Price = 40m, Vprice = 40m, Price1 = 40m, Tax2 = 1 }, twoTaxSale.Header)] };
        // The installation supplies the tax captions. Replacing it here makes the custom names
        // STATE TAX and LOCAL TAX appear on screen.
        page.posInstallation = new PosInstallation(new BarcodeRules(false,false,false,false,false,false,1,2,"",3,5,8,4,false), twoTaxSale.Header.Taxes, 1, false, false, 0,0,0, [], false, null, null, null, "", false,false,null,null,false,false,false,0,0,false,false,false,"",false,null,null,0,false)
        {
            ReceiptFormat = new ReceiptFormatProfile(0,0,0,"STATE TAX","LOCAL TAX","TAX 3","TAX 4","TAX 5",0,"")
        };
        page.session = new CartSession(new AgePreviewStore(twoTaxSale), twoTaxSale);
        page.Render();
        await Task.Delay(300);
#if WINDOWS
        root.UpdateLayout();
        HidePaymentDialogs(page, root);
#endif
        // 40.00 at 6% gives 2.40 and at 4% gives 1.60, so the cash balance is 44.00.
        if (page.TaxCaption(0) != "STATE TAX" || page.TaxCaption(1) != "LOCAL TAX" || page.dualSummaryLabels["Tax1"].Item1.Text != "2.40" || page.dualSummaryLabels["Tax2"].Item1.Text != "1.60" || page.dualSummaryLabels["Balance"].Item1.Text != "44.00") throw new Exception("Two-tax screen does not match configured names and amounts");
#if WINDOWS
        await AgeVerificationPreviewPage.CaptureElement(root, folder, "two-taxes-dual-1024.png");
#endif
        var noTaxSale = baseSale with { Header = baseSale.Header with { Taxes = new TaxRates(0,0,0,0,0) } };
        // With all rates at zero, the balance equals the price. This state is only captured, not
        // asserted.
        noTaxSale = noTaxSale with { Lines = [Pos01Calculator.CalculateLine(taxed with { Price = 219.73m, Vprice = 219.73m, Price1 = 219.73m }, noTaxSale.Header)] };
        page.session = new CartSession(new AgePreviewStore(noTaxSale), noTaxSale);
        page.Render();
        await Task.Delay(300);
#if WINDOWS
        root.UpdateLayout();
        HidePaymentDialogs(page, root);
        await AgeVerificationPreviewPage.CaptureElement(root, folder, "quick-cash-1024.png");
#endif
        // With a zero fee the page shows the standard single-column layout instead of the dual
        // one. That is why the checks below read standardTaxLabels and balanceLabel.
        var zeroFeeSale = twoTaxSale with { Header = twoTaxSale.Header with { ValueFeeC = 0m } };
        page.session = new CartSession(new AgePreviewStore(zeroFeeSale), zeroFeeSale);
        page.Render();
        await Task.Delay(300);
#if WINDOWS
        root.UpdateLayout();
        HidePaymentDialogs(page, root);
#endif

        if (page.standardTaxLabels[0].Text != "2.40" || page.standardTaxLabels[1].Text != "1.60" || page.balanceLabel.Text != "44.00") throw new Exception("Standard screen must show both taxes");
#if WINDOWS
        await AgeVerificationPreviewPage.CaptureElement(root, folder, "two-taxes-standard-1024.png");
#endif

        // Each tender dialog is checked once with the 3.5% fee and once without it.
        foreach (var previewSale in new[] { twoTaxSale, zeroFeeSale })
        {
            foreach (var tender in new[] { TenderKind.Credit, TenderKind.EbtFood, TenderKind.EbtCash, TenderKind.Credit, TenderKind.StoreCredit, TenderKind.Cash, TenderKind.Cash })
            {
                decimal due = DualPricing.Due(previewSale, tender);
                var dialog = new PaymentEntryDialog(tender, due, null, false, null, null, false, previewSale, null, true);
                string[] labelTexts = DescendantLabels(dialog).Select(x => x.Text).ToArray();
                // Only a card tender with a fee above zero adds the fee: 44.00 × 1.035 = 45.54.
                // Every other tender shows the 44.00 cash total.
                string expectedTotal = $"Total ${ ((tender == TenderKind.Credit && previewSale.Header.ValueFeeC > 0m) ? "45.54" : "44.00") }";
                if (!labelTexts.Contains(expectedTotal) ||
                    !labelTexts.Any(x => x.StartsWith($"{TenderCheckout.Caption(tender)} Due  $", StringComparison.Ordinal)))
                    throw new Exception($"Manual payment dialog total/caption mismatch: {tender}");
                if (tender == TenderKind.Credit && previewSale.Header.ValueFeeC > 0m)
                {
                    // Only the card-with-fee dialog is hosted in a page, so it gets a platform
                    // view that can be captured.
                    owner.Page = new ContentPage { Content = dialog };
                    await Task.Delay(300);
#if WINDOWS
                    await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)((Microsoft.Maui.IElementHandler)owner.Page.Handler!).PlatformView!, folder, "credit-payment-1024.png");
#endif
                }
                // Each dialog is closed even when it was never shown, so it does not stay
                // registered after the check.
                dialog.NotifyClosed();
            }
            foreach (var tender in new[] { TenderKind.Credit, TenderKind.EbtFood, TenderKind.EbtCash, TenderKind.Credit })
            {
                // The authorize callback throws, so any attempt to charge during the preview fails
                // the run.
                var jalreraDialog = new JalreraPaymentDialog(tender, previewSale, static (_, _, _) => throw new Exception("Fixture must never authorize a real payment"));
                string[] labels = DescendantLabels(jalreraDialog).Select(x => x.Text).ToArray();
                string expectedTotal = $"Total ${ ((tender == TenderKind.Credit && previewSale.Header.ValueFeeC > 0m) ? "45.54" : "44.00") }";
                if (!labels.Contains(expectedTotal) || !labels.Any(x => x.StartsWith($"{TenderCheckout.Caption(tender)} Due  $", StringComparison.Ordinal)))
                    throw new Exception($"JALRERA dialog total/caption mismatch: {tender}");
                jalreraDialog.NotifyClosed();
            }
            // The basket is empty, so nothing is eWIC-eligible. The due amount is 0.00 while the
            // total stays the 44.00 cash figure.
            var ewicDialog = new EwicPaymentDialog(previewSale, new EwicBasket([], []), static () => true, static (_, _) => throw new Exception("Fixture must never authorize eWIC"), static () => Task.CompletedTask);
            if (!DescendantLabels(ewicDialog).Any(x => x.Text == "Total $44.00") ||
                !DescendantLabels(ewicDialog).Any(x => x.Text == "eWIC Due  $0.00"))
                throw new Exception("eWIC dialog must retain cash total and eligible basket due");
            ewicDialog.NotifyClosed();
        }

        // 7.17 is the credit balance asserted above, so the card payment settles the base sale in
        // full for the closeout report.
        var settled = ExternalCardPayments.Accept(baseSale, Guid.NewGuid(), TenderKind.Credit, 7.17m, 0, DateTimeOffset.UtcNow);
        var report = new CommercialRegisterReport(
            new CommercialRegister(new CommercialCloseoutNumber(Guid.NewGuid(), new string('a', 64), 1, 99), 1, 1, DateTimeOffset.UtcNow.AddHours(-1), 0m, CommercialRegisterState.Open),
            new RegisterJournal([settled], []));
        var previewPage = new ContentPage {
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Black,
            Content = new PosTextReportPage("Register report", FoxProCloseoutReport.Format(report, new ReceiptFormatProfile(0,0,0,"TAX 1","TAX 2","TAX 3","TAX 4","TAX 5",0,""), null, "PREVIEW REPORT", null, null, true), null, "Print receipt", false, null, null, "Close") };
        owner.Page = previewPage;
        await Task.Delay(500);
#if WINDOWS
        await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)((Microsoft.Maui.IElementHandler)previewPage.Handler!).PlatformView!, folder, "dual-pricing-closeout-1024.png");
#endif
    }

    /// <summary>
    /// Collects every Label under the view through the MAUI visual tree. The dialogs are checked by
    /// their text without being shown on screen.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Microsoft.Maui.Controls.Label> DescendantLabels(
        global::Microsoft.Maui.Controls.View v)
    {
        return ((global::Microsoft.Maui.Controls.Element)v).GetVisualTreeDescendants().OfType<global::Microsoft.Maui.Controls.Label>();
    }
}
