/*
 * Builds a fixed-width text closeout report for one register from a report, a receipt format
 * profile and an optional close record. Format first fills in missing account payments and paid
 * outs from the journal and validates its inputs. It then works out tender, cash, lottery and tax
 * figures from the journal's sales, deduplicated by sale id, and writes every section through
 * local helpers into one StringBuilder. Those helpers share the fixed column widths. Picture
 * formats every amount the report prints as a right-aligned, fixed-width field.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

public static class FoxProCloseoutReport
{
    /// <summary>
    /// Returns the whole report as one string with one line per AppendLine. Optional arguments
    /// override the printed time and cashier. includeStore controls the branding header.
    /// </summary>
    public static string Format(CommercialRegisterReport report, ReceiptFormatProfile profile,
        CommercialRegisterClose? close = null, string title = "PREVIEW REPORT",
        DateTimeOffset? printedAt = null, int? cashier = null, bool includeStore = true)
    {
        // Account payments and paid outs fall back to the journal's lists when the report has
        // none. They are filled before Validate so that validation and every later use see the
        // same lists.
        report = report with
        {
            AccountPayments = report.AccountPayments ?? report.Journal.AccountPayments,
            PaidOuts = report.PaidOuts ?? report.Journal.PaidOuts
        };
        CommercialRegisterRules.Validate(report);
        profile.Validate();
        // A supplied close must carry the same register number, a closing time, a closing cashier
        // of at least 1 and a non-negative counted cash. Otherwise a SaleConflictException is
        // thrown.
        if (close is not null && (close.Report.Register.Number != report.Register.Number ||
            close.ClosedAt == default ||
            close.ClosedBy is < 1 || close.CountedCash < 0))
        {
            throw new SaleConflictException("The close report belongs to a different register or count.");
        }

        var register = report.Register;
        var totals = report.Totals;
        // The cashier is taken from the explicit argument first, then the close's ClosedBy, then a
        // positive profile cashier, and last the register's OpenedBy. The chosen number must be
        // between 1 and short.MaxValue.
        int cashierNumber =
            cashier ?? close?.ClosedBy ?? (profile.Cashier > 0 ? profile.Cashier : register.OpenedBy);
        if (cashierNumber is < 1 or > short.MaxValue)
            throw new ArgumentException("The report cashier is invalid.");
        // The printed date and time come from printedAt, else the close time, else the current
        // local time.
        var generated = printedAt ?? close?.ClosedAt ?? DateTimeOffset.Now;
        // The title is cleaned here, so the comparison with "PREVIEW REPORT" in the cash section
        // sees the cleaned text.
        title = FoxProReceiptText.Clean(title);
        // Only the first snapshot of each sale id is kept, so a sale logged twice in the journal
        // is counted once in every figure below.
        var sales = report.Journal.Sales
            .GroupBy(x => x.Header.SaleId)
            .Select(x => x.First())
            .ToArray();
        var completed = sales
            .Select(s => (Snapshot: s, Completed: CompletedSale.Read(s)))
            .ToArray();
        // Only settlement lines with Borrador equal to 0 feed the tax sums, the deposit count and
        // the department table.
        var settlement = sales.SelectMany(DualPricing.SettlementLines).Where(x => x.Borrador == 0).ToArray();

        // A tender kind missing from the totals yields an all-zero summary, so its rows still
        // print with zeros.
        TenderSummary tender(TenderKind kind) =>
            totals.Tenders.SingleOrDefault(x => x.Kind == kind) ??
                new TenderSummary(kind, 0, 0m, 0, 0m);

        var cash = tender(TenderKind.Cash);
        var check = tender(TenderKind.Check);
        var credit = tender(TenderKind.Credit);
        var debit = tender(TenderKind.Debit);
        var ebtFood = tender(TenderKind.EbtFood);
        var ebtCash = tender(TenderKind.EbtCash);
        var gift = tender(TenderKind.Gift);
        var account = tender(TenderKind.Account);
        var reward = tender(TenderKind.Reward);
        var storeCredit = tender(TenderKind.StoreCredit);
        var custom = tender(TenderKind.Custom);
        // WIC merges the Wic and Ewic tenders. Counts are per sale, so a sale paid with both
        // counts once. Amounts add the two tender totals.
        var wic = new TenderSummary(TenderKind.Wic,
            completed.Count(x => !x.Completed.IsRefund && x.Completed.Payments.Any(p => p.Kind is TenderKind.Ewic or TenderKind.Wic)),
            tender(TenderKind.Wic).Sales + tender(TenderKind.Ewic).Sales,
            completed.Count(x => x.Completed.IsRefund && x.Completed.Payments.Any(p => p.Kind is TenderKind.Ewic or TenderKind.Wic)),
            tender(TenderKind.Wic).Refunds + tender(TenderKind.Ewic).Refunds);
        var movements = report.DepartmentMovements;
        decimal departmentIn = movements.Sum(x => x.In);
        decimal departmentOut = movements.Sum(x => x.Out);
        // Lottery is the net department movement. For example, 200 in and 50 out gives 150, which
        // is then taken out of the total to give revenue.
        decimal lottery = departmentIn - departmentOut;
        decimal revenue = totals.Total - lottery;
        int cashSales = cash.SaleCount;
        int cashReturns = cash.RefundCount;
        decimal cashRefunds = cash.Refunds;
        // Sales that have active department cash are re-counted by merchandise direction. Each one
        // is first taken out of the cash counts by its own kind, then added back by the sign of
        // its merchandise total. A refund whose payments come to 5 and whose merchandise is -8
        // moves cashRefunds by -5 and then by +8. A zero merchandise total leaves the sale out of
        // both counts.
        foreach (var item in completed.Where(x => DepartmentCash.HasActive(x.Snapshot)))
        {
            if (item.Completed.IsRefund)
            {
                cashReturns--;
                cashRefunds -= item.Completed.Payments.Sum(x => x.Amount);
            }
            else cashSales--;
            decimal merchandise = DepartmentCash.MerchandiseTotal(item.Snapshot);
            if (merchandise > 0) cashSales++;
            else if (merchandise < 0)
            {
                cashReturns++;
                cashRefunds -= merchandise;
            }
        }
        // Non-refund sales with any check payment supply the change handed back on checks. That
        // change is reported as a cash outflow and taken off the check net.
        var checkSales = completed.Where(x => !x.Completed.IsRefund && x.Completed.Payments.Any(p => p.Kind == TenderKind.Check)).ToArray();
        decimal checkChange = checkSales.Sum(x => x.Completed.Change);
        // Refunds and check change are added back so the CASH SALE row shows gross cash. For
        // example, net cash 500, lottery 150, refunds 20 and check change 5 give 375.
        decimal closeoutCash = totals.NetCash - lottery + cashRefunds + checkChange;
        // Cancelled account payments are dropped. Uncompleted ones stay in and are flagged near
        // the end.
        var account0 = (report.AccountPayments ?? []).Where(x => !x.Cancelled).ToArray();
        int paidOutCount = report.PaidOuts?.Count(x => x.Completed) ?? 0;
        decimal paidOutAmount = report.PaidOutCash;
        // Cash-out records are grouped per requesting cashier and reduced by
        // CashOutRules.UniqueRecords for this station.
        var cashOut = (report.Journal.CashOut ?? []).GroupBy(x => x.Request.Cashier)
            .SelectMany(x => CashOutRules.UniqueRecords(register.Number.Station, x.Key, x)).ToArray();
        // Each of the five tax slots sums its tax value over the settlement lines. Gratuity taxes
        // for the same slot are added just below.
        var rates = new[]
        {
            settlement.Sum(x => x.Taxvalue1), settlement.Sum(x => x.Taxvalue2),
            settlement.Sum(x => x.Taxvalue3), settlement.Sum(x => x.Taxvalue4),
            settlement.Sum(x => x.Taxvalue5)
        };
        var gratuities = sales.Select(RestaurantGratuity.Settlement).ToArray();
        for (int i = 0; i < 5; i++) rates[i] += gratuities.Sum(x => x.Taxes[i]);
        var receiptTaxGap = new decimal[5];
        // With no close, or a close at tax projection version 1, taxable amounts come from the
        // saved taxable fields. Otherwise they are back-computed from the tax values.
        bool storedTaxProjection = close is null || close.TaxProjectionVersion == 1;
        decimal closeTaxGap = 0m;
        static decimal[] Rates(TaxRates value) => [value.Rate1, value.Rate2, value.Rate3, value.Rate4, value.Rate5];
        foreach (var sale in sales)
        {
            decimal[] effective = Rates(sale.Header.Taxes);
            var gratuity = RestaurantGratuity.Settlement(sale);
            // A taxed gratuity adds its full amount to each slot that taxes it, but to closeTaxGap
            // only once.
            for (int i = 0; i < 5; i++)
                if (gratuity.Taxes[i] != 0m) receiptTaxGap[i] += gratuity.Amount;
            if (gratuity.Taxes.Any(x => x != 0m)) closeTaxGap += gratuity.Amount;
            foreach (var line in DualPricing.SettlementLines(sale).Where(x => x.Borrador == 0))
            {
                var legacy = new[]
                {
                    line.Taxvalue1, line.Taxvalue2, line.Taxvalue3,
                    line.Taxvalue4, line.Taxvalue5
                };
                var saved = new[]
                {
                    line.Taxable1, line.Taxable2, line.Taxable3,
                    line.Taxable4, line.Taxable5
                };
                decimal taxGap = 0m;
                for (int i = 0; i < 5; i++)
                {
                    // Slots whose sale rate is zero or less contribute nothing for that sale.
                    if (effective[i] <= 0m) continue;
                    // The back-computed case divides tax by the rate. For example, 0.70 tax at a
                    // rate of 7 gives 0.70 / 0.07 = 10.00 taxable. The stored case takes the saved
                    // taxable amount with the sign of the line's extended price.
                    decimal expected = storedTaxProjection
                        ? Math.Sign(line.Priceext) * Math.Abs(saved[i])
                        : legacy[i] / (effective[i] / 100m);
                    receiptTaxGap[i] += expected;
                    // A line taxed in several slots adds to each slot's taxable row. It is taken
                    // off non-taxable sales only once, at its largest-magnitude slot amount. For
                    // example, 10 in slot 1 and 10 in slot 2 removes 10.
                    if (Math.Abs(expected) > Math.Abs(taxGap)) taxGap = expected;
                }
                closeTaxGap += taxGap;
            }
        }

        // Net sale subtracts the unrounded tax sums from revenue.
        decimal netSale = revenue - rates.Sum();
        // In stored mode, non-taxable sales start from subtotal plus deposit plus gratuities minus
        // lottery. Otherwise they start from net sale. In both modes the taxable amount gathered
        // above is then removed.
        decimal nontaxSales = (storedTaxProjection
            ? totals.Subtotal + totals.Deposit + gratuities.Sum(x => x.Amount) - lottery
            : netSale) - closeTaxGap;
        // Each slot is rounded to 2 decimals before summing, so this can differ from rates.Sum().
        // For example, 0.004 in two slots gives 0 here but 0.008 above.
        decimal taxTotal = rates.Sum(x => Pos01Calculator.Numeric(x, 2));
        var audit = SaleAudit.Summarize(report.Journal.Audit);
        var text = new StringBuilder();
        // All writers below append to the shared builder in call order, so the order of calls is
        // the layout of the report.
        void L(string value = "") => text.AppendLine(value);
        void Centered(string value, int width = 38) =>
            L(FoxProReceiptText.Padc(FoxProReceiptText.Clean(value), width, ' '));
        void Section(string value)
        {
            L();
            Centered(value);
            L();
        }
        // Row uses a 15-column label, a 6-column count and an 18-column amount, then the suffix.
        // negative prints a minus sign whatever the amount's sign.
        void Row(string label, int? count, decimal amount, string suffix = "", bool negative = false) =>
            L(FoxProReceiptText.Padl(FoxProReceiptText.Clean(label), 15, ' ') +
                FoxProReceiptText.Padl(count?.ToString(CultureInfo.InvariantCulture) ?? "", 6, ' ') +
                FoxProReceiptText.Padl(Picture(amount, negative: negative), 18, ' ') + suffix);
        // The rule spans the amount column of Row, with the dash for the suffix position after it.
        void EqualRule() => L(new string(' ', 21) +
            FoxProReceiptText.Padl("------------", 18, ' ') + "-");
        void TotalRow(string label, decimal amount) =>
            L(FoxProReceiptText.Padl(label, 18, ' ') + "  " +
                FoxProReceiptText.Padr(Picture(amount), 20, ' '));
        void LongRule() => L(new string(' ', 19) +
            FoxProReceiptText.Padr("------------", 20, ' '));
        // Department tax prints at 4 decimals. The grand total row prints it at 2.
        void SaleRow(decimal qty, decimal net, decimal tax, bool grandTotal = false) => L(
            FoxProReceiptText.Padl(Picture(qty, 0), 10, ' ') +
            FoxProReceiptText.Padl(Picture(net), 10, ' ') +
            FoxProReceiptText.Padl(FoxProReceiptText.Str(tax, 11, grandTotal ? 2 : 4).Trim(), 11, ' ') +
            FoxProReceiptText.Padl(FoxProReceiptText.Str(net + tax, 10, 2).Trim(), 11, ' '));

        // Non-blank store lines are centred by hand on 41 columns.
        if (includeStore && profile.Branding is { } branding)
        {
            foreach (string row in new[]
            {
                branding.Name, branding.Address, FoxProReceiptText.Telephone(branding.Telephone)
            }.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                string clean = FoxProReceiptText.Clean(row);
                L(new string(' ', Math.Max(0, (41 - clean.Length) / 2)) + clean);
            }
            L();
        }
        L("TIME START LOG IN:" + register.OpenedAt.ToString("HH:mm:ss",
            CultureInfo.InvariantCulture));
        // The closeout id joins a two-digit station and an eight-digit closeout. For example,
        // station 3 and closeout 42 give "03-00000042".
        string closeout = register.Number.Station.ToString("00", CultureInfo.InvariantCulture) +
            "-" + register.Number.Closeout.ToString("00000000", CultureInfo.InvariantCulture);
        L(FoxProReceiptText.Padr("NO :" + closeout, 20, ' ') + new string(' ', 9) +
            FoxProReceiptText.Padl(generated.ToString("MM/dd/yyyy",
                CultureInfo.InvariantCulture), 12, ' '));
        L(FoxProReceiptText.Padr("STATION :" + register.Number.Station.ToString("000",
                CultureInfo.InvariantCulture), 20, ' ') + new string(' ', 9) +
            FoxProReceiptText.Padl(generated.ToString("HH:mm:ss",
                CultureInfo.InvariantCulture), 12, ' '));
        Centered(title, 41);
        L(FoxProReceiptText.Padr("DETAIL", 41 - "TOTAL".Length, ' ') + "TOTAL");
        L(new string('-', 41));
        Centered("SALE INFORMATION");
        L();
        TotalRow("SALE NONTAX", nontaxSales);
        // Slot n's taxable row shows receiptTaxGap[n-1], including any taxed gratuity amounts.
        for (int i = 0; i < 5; i++)
            TotalRow("SALE TAXABLE" + (i + 1), receiptTaxGap[i]);
        LongRule();
        TotalRow("NET SALE", netSale);
        L();
        string[] taxNames =
        [
            profile.TaxName1, profile.TaxName2, profile.TaxName3,
            profile.TaxName4, profile.TaxName5
        ];
        // A blank profile tax name falls back to "SALE TAX" followed by the slot number.
        for (int i = 0; i < 5; i++)
            TotalRow(string.IsNullOrWhiteSpace(taxNames[i]) ? "SALE TAX" + (i + 1) : taxNames[i],
                rates[i]);
        LongRule();
        TotalRow("SALE TAXES", taxTotal);
        LongRule();
        TotalRow("GROSS SALE", netSale + taxTotal);

        Section("CASH REPORT");
        if (title == "PREVIEW REPORT") Section("CASH REPORT");
        Row("STARTING CASH", null, register.OpeningCash);
        Row("CASH SALE", cashSales, closeoutCash);
        Row("CASH RECEIPT", account0.Count(x => x.Request.CashReceived > 0m), report.AccountCash);
        // Paid-in and lottery rows print here only when non-zero. The additional information
        // section prints them always.
        if (departmentIn != 0m)
            Row("CASH PAID IN", movements.Sum(x => x.InCount), departmentIn, "+");
        Row("CASH PAID OUT", paidOutCount, paidOutAmount, "-");
        if (departmentOut != 0m)
            Row("LOTTERY PAIDOUT", movements.Sum(x => x.OutCount), departmentOut, "-");
        Row("CHECK RETURN", checkSales.Length, checkChange, "-");
        Row("CASH RETURN", cashReturns, cashRefunds, "-");
        Row("CASHBACK DEBIT", 0, 0m, "-");
        Row("CASHBACK EBT$", 0, 0m, "-");
        Row("CASHBACK OUT$", cashOut.Length, report.CashOut, "-");
        Row("CASHBACK TIP$", 0, 0m, "-");
        EqualRule();
        // Cash in drawer comes straight from report.ExpectedCash and is not recomputed from the
        // rows above.
        Row("CASH IN DRAWER", null, report.ExpectedCash);

        Section("NET SALE REPORT");
        // Net cash sale is the gross cash sale less cash refunds.
        Row("CASH SALE", null, closeoutCash - cashRefunds);
        Row("NET CREDIT", credit.SaleCount, credit.Net);
        var gratuityAmounts = sales.Select(SaleTips.Amount).Where(x => x > 0m).ToArray();
        // The gratuity fee row is shown only when some sale has a non-zero gratuity. The tips row
        // is shown only when some sale has positive tips.
        if (gratuities.Any(x => x.Amount != 0m))
            Row("GRATUITY FEE", gratuities.Count(x => x.Amount != 0m),
                gratuities.Sum(x => x.Amount));
        if (gratuityAmounts.Length > 0)
            Row("TIPS INCLUDED", gratuityAmounts.Length, gratuityAmounts.Sum());
        Row("SWIPE DEBIT", debit.SaleCount, debit.Net);
        Row("NET EBT FOOD", ebtFood.SaleCount, ebtFood.Net);
        Row("NET EBT CASH", ebtCash.SaleCount, ebtCash.Net);
        Row("GIFT CARD", gift.SaleCount, gift.Net);
        // Check change counted above is taken off the check net.
        Row("CHECK", check.SaleCount, check.Net - checkChange);
        Row("WIC", wic.SaleCount, wic.Net);
        Row("ON ACCOUNT", account.SaleCount, account.Net);
        Row("POINT REWARD", reward.SaleCount, reward.Net);
        if (storeCredit.SaleCount + storeCredit.RefundCount > 0)
            Row("STORE CREDIT", storeCredit.SaleCount, storeCredit.Net);
        // An empty profile name with custom tender activity falls back to "OTHER TENDER". An empty
        // name with no activity hides both this row and the custom tender section.
        string? customName = FoxProReceiptText.Clean(profile.CustomTender);
        if (customName.Length == 0 && custom.SaleCount + custom.RefundCount > 0)
            customName = "OTHER TENDER";
        if (customName.Length > 0)
            Row(customName, custom.SaleCount, custom.Net);
        EqualRule();
        Row("TOTAL REVENUE", null, revenue);

        L();
        Section("BANKCARD INFOMATION");
        // Credit, debit and EBT cash totals add card payments taken on account. EBT food has no
        // such addition.
        Row("TOTAL CREDIT", credit.SaleCount + report.AccountCardCount(TenderKind.Credit),
            credit.Sales + report.AccountCardTotal(TenderKind.Credit));
        Row("CREDIT RETURN", credit.RefundCount, credit.Refunds, "", true);
        Row("TOTAL PIN DEBIT", debit.SaleCount + report.AccountCardCount(TenderKind.Debit),
            debit.Sales + report.AccountCardTotal(TenderKind.Debit));
        Row("DEBIT RETURN", debit.RefundCount, debit.Refunds, "", true);
        Row("TOTAL EBT FOOD", ebtFood.SaleCount, ebtFood.Sales);
        Row("EBT F/RETURN", ebtFood.RefundCount, ebtFood.Refunds, "", true);
        Row("TOTAL EBT CASH", ebtCash.SaleCount + report.AccountCardCount(TenderKind.EbtCash),
            ebtCash.Sales + report.AccountCardTotal(TenderKind.EbtCash));
        Row("EBT C/RETURN", ebtCash.RefundCount, ebtCash.Refunds, "", true);
        Row("TIP", 0, 0m);
        EqualRule();
        Row("TOTAL BANKCARD", null, credit.Net + debit.Net + ebtFood.Net + ebtCash.Net +
            report.AccountCardTotal(TenderKind.Credit) + report.AccountCardTotal(TenderKind.Debit) +
            report.AccountCardTotal(TenderKind.EbtCash));

        L();
        // Saved rates on the close take priority over deposits computed from sales. If there are
        // none, a fee is enabled and there was no credit activity, one zero summary at the profile
        // fee is used so the block still prints.
        var creditSettlement = close?.CreditSettlement?.Rates ?? DualPricing.Deposits(sales);
        if (creditSettlement.Count == 0 && DualPricing.Enabled(profile.ValueFeeC) &&
            credit.SaleCount == 0 && credit.RefundCount == 0)
            creditSettlement = [DualPricing.Deposit(0m, 0m, profile.ValueFeeC)];
        foreach (var summary in creditSettlement)
        {
            EqualRule();
            L("CREDIT CARD SETTLEMENT SUMMARY");
            Row("CREDIT PAYMENTS", null, summary.Collected);
            Row("CREDIT REFUNDS", null, summary.Refunded, "", true);
            Row("NET CREDIT", null, summary.Collected - summary.Refunded);
            // Processing fees are shown negated, as a deduction from net credit.
            L(FoxProReceiptText.Padr("PROCESSING FEES " + summary.Rate.ToString("0.####",
                    CultureInfo.InvariantCulture) + "%", 24, ' ') +
                FoxProReceiptText.Padl(Picture(-summary.ProcessingFees), 15, ' '));
            L(FoxProReceiptText.Padr("NET BANK DEPOSIT", 24, ' ') +
                FoxProReceiptText.Padl(Picture(summary.NetDeposit), 15, ' '));
            L("Estimated from saved processing rate.");
            EqualRule();
        }

        if (customName.Length > 0)
        {
            Section("CUSTOM TENDERS");
            Row(customName, custom.SaleCount, custom.Sales);
            Row("RETURN " + customName, custom.RefundCount, custom.Refunds, "", true);
            EqualRule();
            Row("", null, custom.Net);
            L();
        }

        Section("PAYMENT RECEIPTS");
        Row("ON ACCOUNT", account.SaleCount, account.Sales);
        Row("CASH RECEIPT", account0.Count(x => x.Request.CashReceived > 0m), report.AccountCash);
        Row("SWIPE DEBIT", report.AccountCardCount(TenderKind.Debit), report.AccountCardTotal(TenderKind.Debit));
        Row("NET CREDIT", report.AccountCardCount(TenderKind.Credit), report.AccountCardTotal(TenderKind.Credit));
        Row("NET EBT", report.AccountCardCount(TenderKind.EbtCash), report.AccountCardTotal(TenderKind.EbtCash));
        Row("CHECK", account0.Count(x => x.Request.CheckReceived > 0m), report.AccountCheck);

        Section("ADDITIONAL INFORMATION");
        Row("CANCELLATION", audit.Cancellations, audit.CancellationAmount);
        Row("VOID", audit.Voids, audit.VoidAmount);
        Row("PAID OUT", paidOutCount, paidOutAmount, "-");
        Row("LOTTERY PAIDOUT", movements.Sum(x => x.OutCount), departmentOut, "-");
        Row("LOTTERY PAID-IN", movements.Sum(x => x.InCount), departmentIn, "+");
        Row("LOTTERY BALANCE", null, lottery);
        // Department-cash sales count only a negative merchandise total, made positive. Other
        // refunds count their negated total, so a refund of -12 adds 12.
        decimal returnAmount = completed.Sum(x =>
            DepartmentCash.HasActive(x.Snapshot)
                ? Math.Max(0m, -DepartmentCash.MerchandiseTotal(x.Snapshot))
                : x.Completed.IsRefund
                    ? -x.Completed.Totals.Total
                    : 0m);
        Row("TOTAL RETURN", totals.Returns, returnAmount);
        Row("CHECK", check.SaleCount, check.Sales);
        Row("DISCOUNT", null, totals.Discount);
        Row("TIP", 0, 0m);
        if (totals.Deposit != 0m)
            Row("RECYCLE DEPOSIT", settlement.Sum(x => x.Qcontdep), totals.Deposit);
        // Quantity sold is printed as a whole number with the count column left blank.
        L(FoxProReceiptText.Padl("QTY SALE", 15, ' ') + new string(' ', 6) +
            FoxProReceiptText.Padl(Picture(totals.Sales, 0), 18, ' '));
        int suspensions = report.Suspensions?.Count ?? 0;
        if (suspensions > 0)
            Row("SUSPENDED", suspensions, report.Suspensions!.Sum(x => x.Total));
        L();
        // Uncompleted account payments are included in the figures, so a warning is printed.
        if (account0.Any(x => !x.Completed))
        {
            L("ACCOUNT PAYMENT CONFIRMATION PENDING");
            L("RECEIVED CASH INCLUDED; REVIEW BEFORE CLOSE");
        }
        if (report.PaidOuts?.Any(x => !x.Completed && !x.Cancelled) == true)
        {
            L("PAID-OUT CONFIRMATION PENDING");
            L("UNCONFIRMED PAID OUT EXCLUDED; REVIEW CLOSE");
        }
        if (report.AccountPayments?.Any(x => x.Cancelled) == true)
            L("CANCELLED ACCOUNT PAYMENTS EXCLUDED");
        if (report.PaidOuts?.Any(x => x.Cancelled) == true)
            L("CANCELLED PAID OUTS EXCLUDED");
        // A register whose close commit has started gets a warning against sending it again.
        if (register.State == CommercialRegisterState.CommitStarted)
            L("CLOSE CONFIRMATION PENDING - DO NOT RESEND");
        // Over/short is counted minus expected. For example, 480 counted against 500 expected
        // gives -20.
        if (close is not null)
        {
            Row("COUNTED CASH", null, close.CountedCash);
            Row("OVER / SHORT", null, close.CountedCash - report.ExpectedCash);
        }
        L();
        L();
        // The cashier name prints only when the profile's cashier is the chosen one. The number is
        // zero-padded to two digits, so 7 prints as "07".
        string cashier0 = profile.Cashier == cashierNumber
            ? FoxProReceiptText.Clean(profile.CashierName)
            : "";
        L("CASHIER: " + FoxProReceiptText.Padr(cashier0, 10, ' ').TrimEnd() + " (" +
            FoxProReceiptText.Padl(cashierNumber.ToString(CultureInfo.InvariantCulture), 2, '0') + ")");
        L();
        L();
        L(new string('-', 25));
        L("SIGNATURE");
        L();
        L();

        // Departments are grouped by id and printed in ascending id order. Names come from the
        // profile and are blank when none is set.
        if (profile.PrintDepartments && settlement.Length > 0)
        {
            var deptRows = settlement.GroupBy(x => x.Depart).OrderBy(x => x.Key)
                .Select(x => new { Id = x.Key, Qty = x.Sum(l => l.Cant),
                    Net = x.Sum(l => l.Priceext), Tax = x.Sum(l => l.Taxvalue) }).ToArray();
            if (deptRows.Length > 0)
            {
                Centered("DEPARTMENT SALE", 40);
                L(new string('-', 40));
                L(FoxProReceiptText.Padl("QTY", 10, ' ') + FoxProReceiptText.Padl("NETSALE", 10, ' ') +
                    FoxProReceiptText.Padl("TAX", 10, ' ') + FoxProReceiptText.Padl("TOTAL", 10, ' '));
                L(new string('-', 40));
                foreach (var row in deptRows)
                {
                    L("(" + row.Id.ToString(CultureInfo.InvariantCulture) + ")" +
                        FoxProReceiptText.Clean(profile.Departments?.GetValueOrDefault(row.Id) ?? ""));
                    SaleRow(row.Qty, row.Net, row.Tax);
                }
                L(new string('-', 40));
                SaleRow(deptRows.Sum(x => x.Qty), deptRows.Sum(x => x.Net), deptRows.Sum(x => x.Tax), true);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Rounds through Pos01Calculator.Numeric and formats the absolute value with thousands
    /// separators, padded to 7 characters for whole numbers or 10 otherwise. The minus sign sits
    /// outside the padding, so -5 gives "-" plus "      5.00".
    /// </summary>
    static string Picture(decimal value, int decimals = 2, bool negative = false)
    {
        decimal rounded = Pos01Calculator.Numeric(value, decimals);
        string text = Math.Abs(rounded).ToString(decimals == 0 ? "#,##0" : "#,##0.00",
            CultureInfo.InvariantCulture);
        bool minus = rounded < 0m || negative;
        int width = decimals == 0 ? 7 : 10;
        // Values too wide for the field become asterisks, one wider when a minus applies. For
        // example, 12,345,678.90 has 13 characters and prints as ten asterisks.
        if (text.Length > width) return new string('*', width + (minus ? 1 : 0));
        return (minus ? "-" : "") + text.PadLeft(width);
    }
}
