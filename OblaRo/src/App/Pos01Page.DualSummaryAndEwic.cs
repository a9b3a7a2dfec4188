/*
 * Builds and refreshes the cart's dual-pricing totals panel, which shows cash and credit columns
 * side by side, and runs the WIC and eWIC tender flows. DualSummary rebuilds the label rows that
 * UpdateDualSummary later fills by name. The totals grid reuses the cart's column widths so its
 * two total columns line up with the cart. WicTender reads the store's payment interface and
 * either records an external WIC payment or hands off to EwicTender. RefreshEwicEstimate and
 * CheckEwicProgram throw away eWIC work once the sale, the catalog version or the program no
 * longer matches what was saved.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Always nine widths. In dual mode, column 2 gets width 0 and the last two columns widen to
    /// 160 to hold the cash and credit totals.
    /// </summary>
    private double[] CartColumnWidths() => DualActive
        ? [38, 200, 0, 28, 35, 28, 60, 160, 160]   // Description, both totals
        : Width <= 1200 ? [38, 165, 105, 28, 35, 60, 100, 110, 28] : [38, 199, 122, 28, 56, 60, 65, 75, 30];

    /// <summary>
    /// In dual mode, logical column 8 is drawn in slot 5, and columns 5, 6 and 7 each shift one
    /// slot right. All other indexes map to themselves.
    /// </summary>
    private int VisualCartColumn(int index) => DualActive ? index switch
    {
        8 => 5, 5 => 6, 6 => 7, 7 => 8, _ => index
    } : index;

    private View DualSummary()
    {
        // Cleared so that each rebuild leaves only the row names added below for UpdateDualSummary
        // to look up.
        dualSummaryLabels.Clear();
        var benefits = new Grid
        {
            ColumnSpacing = 12 * factor,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(1)),
                new ColumnDefinition(GridLength.Star)
            }
        };
        benefits.Add(TotalsTextRow("EBT", out ebtLabel), 0, 0);
        benefits.Add(new BoxView { Color = Color.FromArgb(appearance.Border), WidthRequest = 1 }, 1, 0);
        benefits.Add(TotalsTextRow("WIC / eWIC", out wicLabel), 2, 0);
        SemanticProperties.SetDescription(benefits, "Benefit balances");

        var grid = new Grid
        {
            ColumnSpacing = 0,
            RowSpacing = 4,
            Padding = new Thickness(0, 10, 24, 10),
            ColumnDefinitions = new ColumnDefinitionCollection([.. CartColumnWidths().Select(width => new ColumnDefinition(new GridLength(width)))])
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var cashHeader = L("TOTAL CASH", 13, bold: true); cashHeader.HorizontalTextAlignment = TextAlignment.End;
        cashHeader.Margin = new Thickness(7 * factor, 0);
        grid.Add(cashHeader, 7, 0);
        var creditHeader = L("TOTAL CREDIT", 13, bold: true); creditHeader.HorizontalTextAlignment = TextAlignment.End;
        creditHeader.Margin = new Thickness(7 * factor, 0);
        grid.Add(creditHeader, 8, 0);
        cashHeader.LineBreakMode = creditHeader.LineBreakMode = LineBreakMode.NoWrap;
        creditHeader.MaxLines = cashHeader.MaxLines = 1;
        AddTotalsRow("Subtotal", "Subtotal", grid);
        var taxes = ConfiguredTaxRates();
        // A tax row is added only for a nonzero configured rate. Set later skips the names that
        // have no row.
        for (var i = 0; i < taxes.Length; i++) if (taxes[i] != 0) AddTotalsRow("Tax" + (i + 1), TaxCaption(i), grid);
        AddTotalsRow("Discount", "Discount", grid);
        AddTotalsRow("Deposit", "Deposit", grid);
        AddTotalsRow("Balance", "Balance", grid, bold: true);
        return new VerticalStackLayout
        {
            Spacing = 6 * factor,
            Children = { Surface(benefits, 10), Surface(grid) }
        };
    }

    private void UpdateDualSummary()
    {
        void Set(string name, decimal cash, decimal credit)
        {
            // Does nothing when no row exists for the name, such as a tax rate that is configured
            // as zero.
            if (dualSummaryLabels.TryGetValue(name, out var pair)) { pair.Cash.Text = N(cash); pair.Credit.Text = N(credit); }
        }
        // Sums the exact tax of each rate, including gratuity tax, and truncates each sum to
        // cents. It then hands out the leftover cents one at a time, round-robin, across the rates
        // that have rows, so the shown values add up to the total. Example: exact 1.005 and 2.007
        // with a total of 3.02 truncate to 1.00 and 2.00, leaving 2 cents. Rate 2, which lost
        // 0.007, gets a cent first, then rate 1, giving 1.01 and 2.01.
        decimal[] DisplayTaxes(IReadOnlyList<DetailLine> rows, decimal total)
        {
            var exact = new[] { rows.Sum(x => x.Taxvalue1), rows.Sum(x => x.Taxvalue2), rows.Sum(x => x.Taxvalue3), rows.Sum(x => x.Taxvalue4), rows.Sum(x => x.Taxvalue5) };
            var gratuity = RestaurantGratuity.Quote(session!.Current, Pos01Calculator.UnpaidTotals(rows));
            for (var i = 0; i < 5; i++) exact[i] += gratuity.Taxes[i];
            var shown = exact.Select(x => decimal.Truncate(x * 100) / 100).ToArray();
            // The cast truncates any fraction of a cent in the difference.
            var remainder = (int)((total - shown.Sum()) * 100);
            // When the remainder is negative, the sign flips the sort, so the ordering of rates
            // reverses.
            var order = Enumerable.Range(0, 5).Where(x => dualSummaryLabels.ContainsKey("Tax" + (x + 1))).OrderByDescending(x => Math.Sign(remainder) * (exact[x] - shown[x])).ToArray();
            for (var i = 0; i < Math.Abs(remainder) && order.Length != 0; i++) shown[order[i % order.Length]] += Math.Sign(remainder) * .01m;
            return shown;
        }
        if (!DualActive) return;
        var q = CurrentDualQuote;
        Set("Subtotal", q.Cash.Subtotal, q.Credit.Subtotal);
        Set("Discount", q.Cash.Discount, q.Credit.Discount);
        Set("Deposit", q.Cash.Deposit, q.Credit.Deposit);
        var cashTaxes = DisplayTaxes(q.CashLines, q.Cash.Tax);
        var creditTaxes = DisplayTaxes(q.CreditLines, q.Credit.Tax);
        for (var i = 1; i <= 5; i++) Set("Tax" + i, cashTaxes[i - 1], creditTaxes[i - 1]);
        // Falls back from tender received to cash received, then to zero.
        var received = session!.Current.Header.Tenders?.Received ?? session.Current.Header.Cash?.Received ?? 0;
        Set("Balance", DualPricing.Remaining(q, TenderKind.Cash, received), DualPricing.Remaining(q, TenderKind.Credit, received));
    }

    private async Task WicTender()
    {
        // Ignored while another edit, a load or a pending write is in progress.
        if (!Commercial || store is null || session is null || editing || loading || pendingWrites != 0 || loadingProductList) return;
        // A saved eWIC payment is resumed before anything else is checked.
        if (EwicPayments.Pending(session.Current) is not null) { await EwicTender(); return; }
        if (JalreraPayments.Pending(session.Current) is not null) { Status("Review the saved PINPAD payment before entering WIC.", false); return; }
        if (posInstallation?.PaymentVisibility.HideWic ?? false) { Status("WIC is hidden in Setup.", false); return; }
        if (!HasNewPaymentBalance(TenderKind.Wic)) return;
        // Keeps the page busy while the interface is read. The finally block clears this flag
        // before dispatching, because EwicTender itself returns early while editing is set.
        editing = true;
        int typeServer;
        try
        {
            try
            {
                // Read is cancelled after 15 seconds, which surfaces as OperationCanceledException
                // and produces the "in time" message.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                typeServer = await commercialGateway!.ReadPaymentInterfaceAsync(timeout.Token);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
            {
                await Message("WIC payment", ex is OperationCanceledException
                    ? "The payment interface could not be read in time." : UserFacingMessages.Text(ex.Message)); return;
            }
            catch (Exception) { await Message("WIC payment", "The payment settings could not be read. Check the store connection."); return; }
        } finally { editing = false; FocusCode(); }
        // An interface with no device records the payment through CommercialTender, with the
        // interface value passed as the reference number. The value 3 routes to EwicTender, and
        // any other value only shows guidance.
        if (ExternalCardPayments.NoInterface(typeServer)) await CommercialTender(TenderKind.Wic, referenceNumber: typeServer);
        else if (typeServer == 3) await EwicTender();
        else await Message("WIC payment", "Select None to record an external WIC payment, or PINPAD Payment for integrated eWIC.");
    }

    private async Task RefreshEwicEstimate()
    {
        if (ewicEstimate is not var (sale, _, estimated)) return;
        if (session is null || store is null) return;
        var current = session.Current;
        // Drops the estimate if the sale changed, the transaction type is not 1, eWIC is already
        // applied, or the balance expired before today.
        if (sale != current.Header.SaleId || current.Header.TransactionType != 1 || EwicPayments.HasApplied(current) || estimated.Balance.Expires < DateOnly.FromDateTime(DateTime.Today)) { ewicEstimate = null; return; }
        try
        {
            var basket = await Task.Run(() =>
            {
                // Runs on a worker thread, and the catalog version must match the one the estimate
                // was built from.
                var version = store.ReadEwicCatalogVersion(estimated.Program.Id);
                if (version != estimated.Version) throw new InvalidDataException("The APL catalog changed.");
                var items = store.FindEwicItems(estimated.Program, current.Lines.Select(x => x.Barcode));
                // A catalog change before calculation invalidates the whole estimate.
                if (store.ReadEwicCatalogVersion(estimated.Program.Id) != version) throw new InvalidDataException("The APL catalog changed.");
                // Allocation is dated today, using the estimate's balance benefits and the APL
                // items found for the line barcodes.
                return EwicBenefits.Allocate(current, items, estimated.Balance.Benefits, DateOnly.FromDateTime(DateTime.Today));
            });
            // The result is stored only if the sale's revision did not change while the work ran;
            // otherwise the previous estimate is kept as it was. Any failure above clears the
            // estimate.
            if (session.Current.Header.Revision == current.Header.Revision) ewicEstimate = (current.Header.SaleId, current.Header.Revision, estimated with { Basket = basket });
        }
        catch (Exception) { ewicEstimate = null; }
    }

    private async Task CheckEwicProgram(EwicPaymentOperation operation, CancellationToken cancellation)
    {
        // The operation must belong to the same connection target it was saved with.
        if (operation.TargetId != commercialGateway!.TargetId) throw new SaleConflictException("Restore the saved store connection before continuing this eWIC operation.");
        var configuration = await commercialGateway.ReadEwicConfigurationAsync(cancellation);
        configuration.RequireTerminal();
        var program = OblaRo.Core.EwicProgram.Resolve(configuration.Programs, operation.Bin);
        var catalog = store!.ReadEwicCatalogVersion(program.Id);
        // The program resolved from the operation's BIN, the direct-sale setting and the catalog
        // version must all still equal the saved ones.
        if (program != operation.Program || configuration.DirectSale != operation.UseSale || catalog != operation.Catalog)
            throw new SaleConflictException("The eWIC program or its catalog changed. Close this authorization and review the sale again.");
    }

    private async Task EwicTender()
    {
        if (!Commercial || store is null || session is null || editing || loading || pendingWrites != 0) return;
        editing = true;
        try
        {
            EwicBalanceView? selected = null;
            // A pending eWIC payment skips the balance check and the balance query, and opens the
            // dialog directly.
            if (!HasPendingEwic())
            {
                if (!HasNewPaymentBalance(TenderKind.Ewic)) return;
                selected = await QueryEwicBalance(true);
                if (selected is null) return;
            }
            // Without a selected balance the dialog gets an empty basket. HasPendingEwic is passed
            // as a delegate so the dialog can check the pending state again.
            var dialog = new EwicPaymentDialog(session.Current, selected?.Basket ?? new EwicBasket([], []), HasPendingEwic,
                EwicPayment(selected!), CancelPendingEwicReviewAsync, true);
            await ShowTenderPanelAsync(dialog);
            // Waits until the dialog finishes before the finally block releases the editing flag.
            await dialog.Answer;
        }
        catch (Exception exception)
        {
            // Any failure from the query or the dialog is shown as a message instead of being
            // thrown.
            await Message("eWIC payment", UserFacingMessages.Text(exception.Message));
        }
        finally { editing = false; FocusCode(); }
    }
}
