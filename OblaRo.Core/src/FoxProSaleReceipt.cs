/*
 * Builds fixed-width plain-text receipts, one for a whole sale and one for a standalone
 * store-credit slip, into a StringBuilder. Each text line goes through a local Line helper that
 * puts the profile's left margin first. Format reads the completed sale unless it is cancelled,
 * then picks settlement or raw lines for the items. It then writes the header, the item rows
 * (grouped by guest and department on restaurant receipts), taxes and adjustments, and the tenders
 * and card sections. Loyalty, account, store credit, savings and the cashier footer come last.
 * FoxProReceiptText supplies the padding, number formatting and text cleaning throughout.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

public static class FoxProSaleReceipt
{
    public static string Format(
        SaleSnapshot sale,
        ReceiptFormatProfile profile,
        string invoice,
        DateTimeOffset at,
        bool cancelled = false,
        bool local = false)
    {
        // The profile is validated first, before any sale data is read or any text is produced.
        profile.Validate();
        // A cancelled sale is never read as completed, so completed stays null. The tender, change
        // and card sections are then skipped, and totals come from UnpaidTotals over the raw
        // lines.
        var completed = cancelled ? null : CompletedSale.Read(sale);
        // Taxes are summed from receiptLines further down, so they follow the same choice: raw
        // lines when cancelled, DualPricing settlement lines otherwise.
        var receiptLines = cancelled ? sale.Lines : DualPricing.SettlementLines(sale);
        var totals = completed?.Totals ?? Pos01Calculator.UnpaidTotals(sale.Lines);
        var margin = new string(' ', profile.LeftMargin); var output = new StringBuilder();
        void Line(string text = "") => output.Append(margin).AppendLine(text);
        // An 11-character invoice with a dash at index 2 loses its first three characters; for
        // example "AB-12345678" prints as "12345678", and any other shape prints whole.
        // at.DateTime takes the offset's own clock time without converting it.
        var number = invoice.Length == 11 && invoice[2] == '-' ? invoice[3..] : invoice; var when = at.DateTime;
        // "NO :" plus the number padded to 19, a space, and the upper-cased day and date padded to
        // 20 together fill 40 columns.
        Line(FoxProReceiptText.Padr("NO :" + number, 19) + " " + FoxProReceiptText.Padl(when.ToString("dddd, MM/dd/yyyy", CultureInfo.InvariantCulture).ToUpperInvariant(), 20));
        Line(FoxProReceiptText.Padr("STATION :" + sale.Header.Station.ToString("000", CultureInfo.InvariantCulture), 20) + new string(' ', 9) + FoxProReceiptText.Padl(when.ToString("HH:mm:ss", CultureInfo.InvariantCulture), 12)); var title = cancelled ? "** CANCELLATION **" : totals.Total < 0 ? "RETURN" : "SALE";
        // Cancellation wins over the sign of the total; otherwise a negative total marks the
        // receipt as RETURN.
        Line(FoxProReceiptText.Padc(title, 41));
        if (local) Line("LOCAL RECORD - NOT POSTED");
        if (sale.Header.Restaurant is { } restaurant)
        {
            Line("TABLE: " + FoxProReceiptText.Clean(restaurant.TableName));
            Line("CHECK: " + FoxProReceiptText.Clean(restaurant.CheckName));
        }
        // Both header variants span 41 columns: 24+6+11 for printer model 1, and 11+17+3+5+5 for
        // the others.
        Line(profile.PrinterModel == 1
            ? FoxProReceiptText.Padl("DESCRIPTION", 24) + FoxProReceiptText.Padl("QTY", 6) + FoxProReceiptText.Padl("TOTAL", 11)
            : "DESCRIPTION" + new string(' ', 17) + "QTY" + new string(' ', 5) + "TOTAL");
        Line(new string('-', 41));
        // For each applied eWIC payment, an original line that still exists and has a positive
        // approved amount in the response records max(0, original Priceext − current Priceext).
        // For example, 5.00 now at 3.50 gives 1.50, and a price increase gives 0. A later payment
        // for the same line ID overwrites an earlier entry. SingleOrDefault throws if two sale
        // lines share the ID.
        var preferentialAdjustments = new Dictionary<Guid, decimal>();
        foreach (var ewic in sale.Header.EwicPayments?.Where(x => x.State == EwicPaymentState.Applied) ?? [])
            foreach (var original in ewic.OriginalLines)
            {
                var current = sale.Lines.SingleOrDefault(x => x.LineId == original.LineId);
                if (current is not null &&
                    ewic.Response?.Items.Any(x => x.LineId == original.LineId && x.Amount > 0) == true)
                    preferentialAdjustments[original.LineId] = Math.Max(0m, original.Priceext - current.Priceext);
            }
        // The restaurant layout applies only to a non-cancelled, non-kiosk sale with restaurant
        // data, transaction type 1 and no receipt origin.
        bool restaurantReceipt = !cancelled && sale.Header.Restaurant is not null && !sale.Header.KioskOrder &&
            sale.Header.TransactionType == 1 && sale.Header.ReceiptOrigin is null;
        // Only lines with Borrador equal to 0 are printed, in Noline order. restaurantGuest and
        // renderedGroup track the last header written so that a header is repeated only on change.
        int? restaurantGuest = null, renderedGroup = null; var receiptPayers = receiptLines.Where(x => x.Borrador == 0)
            .OrderBy(x => x.Noline).ToArray();
        var receiptGroups = restaurantReceipt ? RestaurantReceiptLayout.Groups(receiptPayers) : [];
        // Restaurant receipts walk the layout groups and take each row's department from its
        // group; other receipts use each row's own Depart.
        foreach (var (row, receiptDepartment) in restaurantReceipt
            ? receiptGroups.SelectMany(g => g.Lines.Select(row => (row, g.Department)))
            : receiptPayers.Select(row => (row, row.Depart)))
        {
            // A guest header is written whenever the guest number changes between consecutive
            // rows. It also resets renderedGroup, so the department header is printed again under
            // the new guest. On non-layout receipts guest 0 shows as HOST PAY.
            if (sale.Header.Restaurant is not null && restaurantGuest != row.RestaurantGuest)
            {
                restaurantGuest = row.RestaurantGuest;
                Line(restaurantReceipt ? FoxProReceiptText.Clean(RestaurantReceiptLayout.Guest(sale, row.RestaurantGuest)) :
                    row.RestaurantGuest == 0 ? "HOST PAY" : "GUEST " + row.RestaurantGuest.ToString(CultureInfo.InvariantCulture));
                renderedGroup = null;
            }
            if (restaurantReceipt && renderedGroup != receiptDepartment)
            {
                renderedGroup = receiptDepartment;
                Line(FoxProReceiptText.Clean(RestaurantReceiptLayout.Department(receiptDepartment, profile.Departments)).ToUpperInvariant());
            }
            // Deli rows start their name with "quantity @ unit price "; for example, Cant 1.25 and
            // Vprice 3.99 give "1.25 @ 3.99 ".
            var namePrefix = row.Deli == 1
                ? FoxProReceiptText.Str(row.Cant, 10, 2).Trim() + " @ " + FoxProReceiptText.Str(row.Vprice, 10, 2).Trim() + " "
                : "";
            // Ticket type 1 puts the barcode in front of the name; type 2 prints it on its own
            // line above the item instead.
            string receiptName = namePrefix + (profile.TicketType == 1 ? row.Barcode.Trim() : "") + row.Descrip;
            if (profile.TicketType == 2) Line(FoxProReceiptText.Clean(row.Barcode));
            // Ticket type 0 rows marked "U" show Vpriceext1. All other rows add back the eWIC
            // reduction, so the item shows its pre-WIC price, and the reduction is taken out again
            // on the WIC ADJ. line.
            decimal amount = profile.TicketType == 0 && row.Aplnte == "U" ? row.Vpriceext1 :
                row.Priceext + preferentialAdjustments.GetValueOrDefault(row.LineId);
            var space = profile.TicketType == 0 ? "" : " ";
            // The name is fitted to 25 and trimmed, then padded to 28. Quantity is zero-padded to
            // 2 (1 becomes "01"), and the amount is padded to 10. The F, T and W flags follow; an
            // absent flag adds nothing on ticket type 0 and a space otherwise.
            Line(FoxProReceiptText.Padr(FoxProReceiptText.Padr(FoxProReceiptText.Clean(receiptName), 25).Trim(), 28) +
                FoxProReceiptText.Padl(FoxProReceiptText.Str(row.Qty, 3, 0).Trim(), 2, '0') +
                FoxProReceiptText.Padl(FoxProReceiptText.Str(amount, 10, 2).Trim(), 10) +
                (row.Fs == 1 ? "F" : space) +
                (row.Taxable > 0 ? "T" : space) +
                (row.Wic == 1 ? "W" : space));
            if (profile.TicketType == 0)
            {
                // Discount1 is left out of this per-item saving, although the department savings
                // at the end include it. For example, Discount −0.50 prints "DISCOUNT: -0.50".
                var saving = Math.Abs(row.Discount + row.Coupon + row.Discamt);
                if (saving > 0)
                    Line(margin + "PRICE REG: " + FoxProReceiptText.Str(row.Vprice, 10, 2).Trim() + " " +
                        (row.Coupon > 0 ? "COUPON " : "") +
                        (row.Discountp > 0 ? FoxProReceiptText.Str(row.Discountp, 10, 0).Trim() + "% " : "") +
                        "DISCOUNT: -" + FoxProReceiptText.Str(saving, 10, 2).Trim());
                if (!string.IsNullOrWhiteSpace(row.Nte)) Line(margin + FoxProReceiptText.Clean(row.Nte));
            }
        }
        // The item count sums Totitem over every sale line, including lines skipped above because
        // Borrador is nonzero.
        Line(new string('-', 41)); Line("ITEM: " + sale.Lines.Sum(x => x.Totitem).ToString(CultureInfo.InvariantCulture));
        // The subtotal adds the eWIC reductions back, so it agrees with the pre-WIC item amounts
        // printed above.
        var preferentialTotal = preferentialAdjustments.Values.Sum();
        Line(restaurantReceipt
            ? RestaurantServiceCharge.Amount("Subtotal", totals.Subtotal + preferentialTotal)
            : FoxProReceiptText.Amount("SUB-TOTAL", totals.Subtotal + preferentialTotal));
        var taxes = new[]
        {
            receiptLines.Sum(x => x.Taxvalue1),receiptLines.Sum(x => x.Taxvalue2),receiptLines.Sum(x => x.Taxvalue3),
            receiptLines.Sum(x => x.Taxvalue4),receiptLines.Sum(x => x.Taxvalue5)
        };
        var taxable = new[]
        {
            receiptLines.Sum(x => x.Taxable1),receiptLines.Sum(x => x.Taxable2),receiptLines.Sum(x => x.Taxable3),
            receiptLines.Sum(x => x.Taxable4),receiptLines.Sum(x => x.Taxable5)
        };
        string[] names = [profile.TaxName1, profile.TaxName2, profile.TaxName3, profile.TaxName4, profile.TaxName5];
        // Gratuity taxes are added slot by slot. The gratuity amount joins a slot's taxable base
        // only where the gratuity carries tax in that slot.
        var gratuity = RestaurantGratuity.Settlement(sale);
        for (int index = 0; index < 5; index++)
        {
            taxes[index] += gratuity.Taxes[index];
            if (gratuity.Taxes[index] != 0) taxable[index] += gratuity.Amount;
        }
        var rates = sale.Header.Taxes;
        decimal[] rateValues = [rates.Rate1,rates.Rate2,rates.Rate3,rates.Rate4,rates.Rate5];
        // Restaurant receipts print one combined tax line. Other receipts print every slot that
        // has a nonzero tax or a nonzero rate, naming a blank slot "TAX n" and showing the tax to
        // three decimals.
        if (restaurantReceipt)
        {
            Line(RestaurantServiceCharge.Amount("Taxes", totals.Tax));
        }
        else for (int index = 0; index < 5; index++)
            if (taxes[index] != 0 || rateValues[index] != 0)
                Line(FoxProReceiptText.Padr(string.IsNullOrWhiteSpace(names[index]) ? "TAX " + (index+1) : FoxProReceiptText.Clean(names[index]), 18) +
                    FoxProReceiptText.Str(taxable[index], 10, 2) +
                    FoxProReceiptText.Padl(FoxProReceiptText.Str(taxes[index], 10, 3), 13));
        if (totals.Deposit != 0) Line(FoxProReceiptText.Padr("RECYCLE DEPOSIT", 18) +
            new string(' ', 10) + FoxProReceiptText.Padl(FoxProReceiptText.Str(totals.Deposit, 10, 2), 13));
        // The summed eWIC reductions are printed as a negative amount.
        if (preferentialTotal > 0) Line(FoxProReceiptText.Padr("WIC ADJ.", 20) + new string(' ', 9) +
            FoxProReceiptText.Padl(FoxProReceiptText.Str(-preferentialTotal, 10, 2).Trim(), 12));
        // This is 0 when nothing is completed, such as on a cancelled sale.
        var ewicApproved = completed?.Payments.Where(x => x.Kind == TenderKind.Ewic).Sum(x => x.Amount) ?? 0m;
        if (ewicApproved != 0)
            Line(FoxProReceiptText.Padr("EWIC", 20) + new string(' ', 9) +
                FoxProReceiptText.Padl(FoxProReceiptText.Str(-Math.Abs(ewicApproved), 10, 2).Trim(), 12));
        if (gratuity.Amount > 0)
            Line(restaurantReceipt ? RestaurantServiceCharge.Amount(RestaurantServiceCharge.Caption(sale), gratuity.Amount)
                : FoxProReceiptText.Amount("GRATUITY FEE", gratuity.Amount));
        if (SaleTips.Amount(sale) > 0)
            Line(FoxProReceiptText.Amount("TIP", SaleTips.Amount(sale)));
        // AMOUNT DUE is |total| − |eWIC|; for example, a total of 20.00 with 7.50 of eWIC gives
        // 12.50, and a return of −10.00 gives 10.00. Restaurant receipts print the signed total
        // instead.
        Line(restaurantReceipt ? RestaurantServiceCharge.Amount("TOTAL", totals.Total)
            : FoxProReceiptText.Amount("AMOUNT DUE", Math.Abs(totals.Total) - Math.Abs(ewicApproved)));
        if (completed is not null)
        {
            Line(new string(' ',29) + new string('-',12));
            // Non-eWIC payments are summed into one line for each kind and name pair.
            foreach (var tender in completed.Payments.Where(x => x.Kind != TenderKind.Ewic).GroupBy(x => (x.Kind,x.Name)))
                Line(new string(' ',14) +
                    FoxProReceiptText.Padl(FoxProReceiptText.Clean(tender.Key.Name),15) +
                    FoxProReceiptText.Padl(FoxProReceiptText.Str(tender.Sum(x => x.Amount),10,2),12));
            // Active external tenders with interface 0 or 1 are grouped by kind and printed as
            // cashier-confirmed amounts.
            foreach (var tender in sale.Header.Tenders?.Active.Where(x =>
                x.ExternalInterface is 0 or 1).GroupBy(x => x.Kind) ?? [])
            {
                Line("EXTERNAL PAYMENT: " + FoxProReceiptText.Clean(TenderCheckout.Caption(tender.Key)));
                Line(FoxProReceiptText.Padr("CASHIER CONFIRMED",29) +
                    FoxProReceiptText.Padl(FoxProReceiptText.Str(tender.Sum(x => x.Amount),10,2),12));
            }
            Line(new string(' ',17) + FoxProReceiptText.Padl("CHANGE",12) + FoxProReceiptText.Padl(FoxProReceiptText.Str(completed.Change,10,2),12));
            // Tip suggestion text is printed after the credit tenders with a tip of 0, skipped on
            // restaurant receipts. Empty pieces from the split are dropped.
            foreach (var tender in restaurantReceipt ? Array.Empty<TenderEntry>() :
                sale.Header.Tenders?.Active.Where(x => x.ExternalInterface is 0 or 1 && x.Kind == TenderKind.Credit) ??
                Array.Empty<TenderEntry>())
            {
                foreach (var text in RestaurantTipSuggestions.Card(
                    tender.RestaurantTipContext, tender.Amount, 0).Split(Environment.NewLine))
                    if (text.Length > 0) Line(text);
            }
            // Card sections are printed only for applied JALRERA payments that have no void recorded
            // against them.
            foreach (var confirmed in sale.Header.JalreraPayments?.Where(x =>
                x.State == JalreraPaymentState.Applied && !JalreraPaymentVoids.IsVoided(sale, x.Id)) ?? [])
            {
                // Two blank lines separate each card section. ACCT appears only for exactly four
                // digits, and REF is printed even when the reference is empty.
                var response = confirmed.Response;
                Line(string.Empty);
                Line(string.Empty);
                Line(FoxProReceiptText.Padr(FoxProReceiptText.Clean(
                    response.CardType.Length > 0 ? response.CardType : TenderCheckout.Caption(confirmed.Kind)), 20) +
                    new string(' ', 9) + FoxProReceiptText.Padl(
                        FoxProReceiptText.Str(response.ApprovedAmount, 10, 2).Trim(), 12));
                if (response.LastFour.Length == 4) Line("ACCT:****" + response.LastFour);
                if (response.Authorization.Length > 0) Line("APPROVAL CODE:" + FoxProReceiptText.Clean(response.Authorization));
                Line("REF:" + FoxProReceiptText.Clean(response.Reference));
                if (response.EntryMode.Length > 0) Line("METHOD:" + FoxProReceiptText.Clean(response.EntryMode));
                foreach (var line in FoxProVoucherLayout.EbtBalanceLines(confirmed)) Line(line);
                // Restaurant receipts skip the per-card suggestions because the tip guide below
                // covers them.
                foreach (var text in (restaurantReceipt ? "" :
                    RestaurantTipSuggestions.Card(confirmed.RestaurantTipContext, response.ApprovedAmount, response.Tip))
                    .Split(Environment.NewLine))
                    if (text.Length > 0) Line(text);
            }
        }
        // The guide appears only on completed restaurant receipts with a positive total. Unlike
        // the card text, blank lines from it are kept.
        if (restaurantReceipt && completed is not null && totals.Total > 0)
        {
            bool credit = completed.Payments.Any(x => x.Kind == TenderKind.Credit);
            foreach (var text in RestaurantTipSuggestions.Guide(
                totals.Subtotal, totals.Total, gratuity.Amount, SaleTips.Amount(sale), true, credit).Split(Environment.NewLine))
                Line(text);
        }
        if (sale.Header.Loyalty is { } loyalty)
        {
            Line(string.Empty);
            Line(new string('-', 41));
            Line(FoxProReceiptText.Padc("LOYALTY MEMBER", 41));
            Line(FoxProReceiptText.Clean(loyalty.Member.Name));
            // The balance shown is the observed balance plus this sale's credit minus redemptions.
            // A cancelled or local receipt prints the observed balance unchanged.
            if (loyalty.ObservedBalance is { } balance)
                Line("BALANCE: " + FoxProReceiptText.Str(
                    balance + (cancelled || local ? 0m : PosLoyalty.ReceiptCredit(sale) - PosLoyalty.Redeemed(sale)),
                    10, 2).Trim());
            // Local receipts show the credit only as an estimate, because it has not been posted.
            if (local && !cancelled)
                Line("ESTIMATED REWARDS: " + FoxProReceiptText.Str(PosLoyalty.ReceiptCredit(sale), 10, 2).Trim() +
                    " (NOT CREDITED)");
        }
        if (sale.Header.Customer is { } account)
        {
            Line(string.Empty);
            Line(new string('-', 41));
            Line(FoxProReceiptText.Padc("ACCOUNT INFOMATION", 41));
            // The account ID is zero-padded to 4; for example, 7 becomes "0007-NAME".
            Line(FoxProReceiptText.Padl(
                account.Id.ToString(CultureInfo.InvariantCulture), 4, '0') + "-" + FoxProReceiptText.Clean(account.Name));
            if (!string.IsNullOrWhiteSpace(account.Address)) Line(FoxProReceiptText.Clean(account.Address));
        }
        // This section needs a completed sale with credit applied and a store credit in the
        // header. It also requires either a non-issuing credit or a local record, which then
        // states what is still pending.
        if (completed is not null && StoreCredits.Applied(sale) > 0 && sale.Header.StoreCredit is { } storeCredit &&
            (!storeCredit.Issue || local))
        {
            Line(string.Empty);
            Line("STORE CREDIT");
            Line("NO. " + FoxProReceiptText.Clean(storeCredit.Code));
            Line(string.Empty);
            Line("TOTAL: $" + FoxProReceiptText.Str(StoreCredits.Applied(sale), 10, 2).Trim());
            if (local) Line(storeCredit.Issue ? "NOT ISSUED - DATABASE CONFIRMATION PENDING" : "CREDIT DEBIT NOT CONFIRMED");
        }
        // Cancellations repeat the title and leave room for a signature.
        if (cancelled)
        {
            Line(string.Empty);
            Line(FoxProReceiptText.Padc(title, 41));
            Line(string.Empty);
            Line(string.Empty);
            Line(string.Empty);
            Line(string.Empty);
            Line(new string('-', 25));
            Line("SIGNATURE");
        }
        // When a department map exists, discount fields from mapped lines are summed per
        // department name. Only positive sums are kept, ordered by ordinal name. If any group
        // remains, their sum replaces totals.Discount; lines in unmapped departments are not
        // counted in that case.
        if (totals.Discount != 0)
        {
            Line(string.Empty);
            Line(string.Empty);
            var discountTotal = totals.Discount;
            if (profile.Departments is not null)
            {
                var groups = sale.Lines.Where(x => profile.Departments.ContainsKey(x.Depart))
                    .GroupBy(x => profile.Departments[x.Depart])
                    .Select(g => new { Name = g.Key,
                        Amount = g.Sum(row => row.Discount + row.Discamt + row.Coupon + row.Discount1) })
                    .Where(x => x.Amount > 0)
                    .OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
                foreach (var group in groups)
                    Line(FoxProReceiptText.Clean(group.Name) + " DISCOUNT $ " +
                        FoxProReceiptText.Str(group.Amount, 10, 2).Trim());
                if (groups.Length != 0) discountTotal = groups.Sum(x => x.Amount);
            }
            Line("TOTAL SAVINGS TODAY $ " + FoxProReceiptText.Str(discountTotal, 10, 2).Trim());
            Line(string.Empty);
        }
        Line(string.Empty);
        Line(string.Empty);
        // The cashier name is printed only when the profile's cashier matches the sale's, and it
        // is cut to 10 characters. The cashier number is zero-padded to 2, so 5 shows as "(05)".
        var cashier = profile.Cashier == sale.Header.Cashier ? FoxProReceiptText.Clean(profile.CashierName) : "";
        if (cashier.Length > 10) cashier = cashier[..10];
        Line("CASHIER: " + cashier + " (" + FoxProReceiptText.Padl(sale.Header.Cashier.ToString(CultureInfo.InvariantCulture), 2, '0') + ")");
        Line();
        if (sale.Header.Order is { } order)
            Line("ORDER BY: " + FoxProReceiptText.Clean(order.Name));
        if (sale.Header.KioskOrderName is { Length: > 0 } customerName)
            Line("NAME: " + FoxProReceiptText.Clean(customerName));
        if (sale.Header.KioskDailyNumber is { } kioskNumber)
            Line("PICKUP NUMBER: " + kioskNumber.Display);
        if (sale.Header.LegacyOrder is { } legacyOrder)
            Line("ORDER BY: " + FoxProReceiptText.Clean(legacyOrder.Name));
        Line();
        return output.ToString();
    }

    /// <summary>
    /// Prints a standalone store-credit slip using the same invoice trimming, 41-column header and
    /// cashier footer as Format.
    /// </summary>
    public static string StoreCredit(ReceiptDocument document, string code, decimal amount)
    {
        // Without a document profile, a fallback profile with a zero left margin and default tax
        // names is used.
        var format = document.Format ?? new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        var margin = new string(' ', format.LeftMargin); var output = new StringBuilder();
        void Line(string value = "") => output.Append(margin).AppendLine(value);
        var number = document.Invoice.Length == 11 && document.Invoice[2] == '-' ? document.Invoice[3..] : document.Invoice;
        // The date line shows only MM/dd/yyyy, and its widths of 20, 9 and 12 fill 41 columns.
        Line(FoxProReceiptText.Padr("NO :" + number, 20) + new string(' ', 9) +
            FoxProReceiptText.Padl(document.CreatedAt.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 12));
        Line(FoxProReceiptText.Padr("STATION :" + document.Station.ToString("000", CultureInfo.InvariantCulture), 20) +
            new string(' ', 9) + FoxProReceiptText.Padl(document.CreatedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture), 12));
        Line("");
        Line(FoxProReceiptText.Padc("* STORE CREDIT *", 41));
        Line("");
        Line(FoxProReceiptText.Padc("NO. " + FoxProReceiptText.Clean(code), 41));
        Line("");
        Line(FoxProReceiptText.Padc("TOTAL: $" + FoxProReceiptText.Str(amount, 10, 2).Trim(), 41));
        Line(""); Line(""); Line(""); Line(""); Line(""); Line(new string('-', 30)); Line("AUTHORIZED SIGNATURE"); Line(""); Line("");
        var cashier = format.Cashier == document.Cashier ? FoxProReceiptText.Clean(format.CashierName) : "";
        // The cashier name is padded to 10 and then trailing-trimmed, so a name that does not
        // match the document's cashier leaves an empty slot before the number.
        Line("CASHIER: " + FoxProReceiptText.Padr(cashier,10).TrimEnd() + " (" + FoxProReceiptText.Padl(document.Cashier.ToString(CultureInfo.InvariantCulture),2,'0') + ")");
        return output.ToString();
    }
}
