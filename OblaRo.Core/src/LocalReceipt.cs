/*
 * Renders the receipt text for a completed sale. Settled figures come from CompletedSale.Read, and
 * item detail comes from DualPricing.SettlementLines. An optional CommercialSalePosting must match
 * the sale. Its state sets the title and whether store credit and rewards are shown as confirmed.
 * The text runs from header and items to totals and grouped payments. Card and eWIC approval
 * details follow when requested, then the store credit and loyalty sections.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

/// <summary>
/// Deterministic plain-text receipt for a locally settled sale. It is intentionally
/// side-effect free.
/// </summary>
public static class LocalReceipt
{
    private static string Money(decimal amount) =>
        amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Control characters become spaces and the result is trimmed, so stored names cannot add line
    /// breaks to the receipt.
    /// </summary>
    private static string Clean(string text) =>
        new string([.. text.Select(c => char.IsControl(c) ? ' ' : c)]).Trim();

    /// <summary>
    /// This is the receipt identifier when there is no posting; the station is padded to two
    /// digits.
    /// </summary>
    public static string Reference(SaleHeader header) =>
        $"LOCAL-{header.Station:00}-{header.SaleId:N}";

    /// <summary>
    /// When a commercial posting is given it must match this sale; the receipt text then
    /// shows whether its confirmation has completed or is still pending.
    /// </summary>
    public static string Format(
        SaleSnapshot sale,
        bool practice,
        CommercialSalePosting? posting = null,
        bool includeCardDetails = true)
    {
        // The completed view supplies the timestamp, totals, payments, change and refund flag used
        // below.
        CompletedSale completed = CompletedSale.Read(sale);
        // A posting is rejected in practice mode. Otherwise the fingerprint of the posting's
        // snapshot must equal this sale's fingerprint, so an invoice from a different sale is
        // never printed here.
        if (posting is not null
            && (practice
            || CommercialSaleRules.Fingerprint(posting.Sale.Snapshot)
                != CommercialSaleRules.Fingerprint(sale)))
        {
            throw new SaleConflictException(
                "The commercial invoice does not match this saved receipt.");
        }
        StringBuilder out_ = new();
        // A Completed posting gives "SALE RECEIPT" and any other posting state gives the pending
        // title. Without a posting, the practice flag chooses between the practice title and the
        // local-record title.
        out_.AppendLine(posting is not null
            ? posting.State == SalePostingState.Completed
                ? "SALE RECEIPT"
                : "PAYMENT SAVED — RECEIPT CONFIRMATION PENDING"
            : practice ? "PRACTICE RECEIPT — NO REAL PAYMENT" : "LOCAL RECORD — NOT SENT TO BACKOFFICE");
        // A posting's invoice number replaces the local reference.
        out_.AppendLine(posting?.Receipt.Invoice ?? Reference(sale.Header));
        out_.AppendLine(
            completed.CompletedAt.ToLocalTime()
                .ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture));
        out_.AppendLine(
            $"Station {sale.Header.Station:00}   Cashier {sale.Header.Cashier:000}");
        // Active department cash takes precedence over the refund flag, so such a sale is headed
        // "SALE / CASH MOVEMENTS" even when it is a refund.
        bool departmentCash = DepartmentCash.HasActive(sale);
        out_.AppendLine(departmentCash ? "SALE / CASH MOVEMENTS"
            : completed.IsRefund ? "RETURN" : "SALE");
        if (sale.Header.Service != SaleService.Counter)
            out_.AppendLine(SaleServices.Caption(sale.Header.Service));
        if (sale.Header.ReturnReceipt is { Length: > 0 } returnReceipt)
            out_.AppendLine(
                "Original receipt: " + Clean(returnReceipt));
        if (sale.Header.Customer is { } customer)
            out_.AppendLine("Customer: " + Clean(customer.Name));
        if (sale.Header.Order is { } order)
            out_.AppendLine("Order: " + Clean(order.Name) + " · " + order.Reference);
        if (sale.Header.Restaurant is { } restaurant)
            out_.AppendLine("Table: " + Clean(restaurant.TableName))
                .AppendLine("Check: " + Clean(restaurant.CheckName));
        if (sale.Header.KioskOrderName is { Length: > 0 } kioskName)
            out_.AppendLine("Name: " + Clean(kioskName));
        if (sale.Header.KioskDailyNumber is { } dailyNumber)
            out_.AppendLine("Pickup number: " + dailyNumber.Display);
        if (sale.Header.LegacyOrder is { } legacyOrder)
            out_.AppendLine(
                "Order: " + Clean(legacyOrder.Name) + " · " +
                legacyOrder.Number.ToString(CultureInfo.InvariantCulture));
        out_.AppendLine(new string('─', 42));
        // Null guarantees a guest header before the first line of a restaurant sale. A new header
        // is printed each time the guest number changes in Noline order, so one guest's lines that
        // are not adjacent get more than one header.
        int? lastGuest = null;
        foreach (var l in DualPricing.SettlementLines(sale).OrderBy(x => x.Noline))
        {
            if (sale.Header.Restaurant is not null && lastGuest != l.RestaurantGuest)
            {
                lastGuest = l.RestaurantGuest;
                out_.AppendLine(l.RestaurantGuest == 0 ? "Host"
                    : "Guest " + l.RestaurantGuest.ToString(CultureInfo.InvariantCulture));
            }
            // Lines with a nonzero Borrador are printed with a VOID prefix and get no amount or
            // detail lines.
            out_.AppendLine((l.Borrador != 0 ? "VOID · " : "") + Clean(l.Descrip));
            if (l.Borrador == 0)
            {
                // Each remaining line gets one of three formats: department coupon, department
                // cash movement, or an ordinary item with quantity and price.
                if (l.DepartmentCoupon)
                {
                    out_.AppendLine($"  Coupon · Department {l.Depart}  {Money(l.Priceext)}");
                }
                else if (DepartmentCash.IsMovement(l))
                {
                    out_.AppendLine(
                        $"  {DepartmentCash.Caption(l.DepartmentCash)} · " +
                        $"Department {l.Depart}  {Money(l.Priceext)}");
                }
                else
                {
                    // The absolute quantity prints a return's negative quantity as positive, while
                    // Priceext keeps its sign.
                    string qty = Math.Abs(l.Cant).ToString("0.####", CultureInfo.InvariantCulture);
                    // With dual pricing enabled, the unit price is omitted and only the quantity
                    // and extended amount are shown.
                    if (DualPricing.Enabled(sale.Header.ValueFeeC))
                        out_.AppendLine($"  Qty {qty}{(l.Deli != 0 ? " lb" : "")}    " +
                            Money(l.Priceext));
                    else
                        out_.AppendLine($"  {qty}{(l.Deli != 0 ? " lb" : "")} × {Money(Math.Abs(l.Price))}    " + Money(l.Priceext));
                    // The three discount fields are added as absolute values, so -1.00, 0.50 and 0
                    // show "Discount included: 1.50".
                    decimal discount = Math.Abs(l.Discount) +
                        Math.Abs(l.Discamt) + Math.Abs(l.Coupon);
                    if (discount != decimal.Zero) out_.AppendLine(
                        "  Discount included: " + Money(discount));
                    if (l.Tcontdep != decimal.Zero) out_.AppendLine(
                        "  Container deposit: " + Money(l.Tcontdep));
                    // The eWIC amount is Aplcant × Aplvalue, so 2 × 3.49 shows 6.98. It prints
                    // only when both values are positive, and the note is added only if non-empty.
                    if (l.Aplcant > decimal.Zero && l.Aplvalue > decimal.Zero)
                        out_.AppendLine("  eWIC covered: " +
                            Money(l.Aplcant * l.Aplvalue) +
                            (l.Aplnte.Length > 0 ? " · " + Clean(l.Aplnte) : ""));
                    // EBT Food coverage is looked up per line by LineId; the label follows the
                    // refund flag.
                    decimal ebtCovered = EbtFoodPayments.Covered(sale, l.LineId);
                    if (ebtCovered > decimal.Zero) out_.AppendLine(
                        (completed.IsRefund ? "  EBT Food refund: " : "  EBT Food covered: ") +
                        Money(ebtCovered));
                }
            }
        }
        out_.AppendLine(new string('─', 42));
        out_.AppendLine("Subtotal       " + Money(completed.Totals.Subtotal));
        out_.AppendLine("Tax            " + Money(completed.Totals.Tax));
        if (completed.Totals.Deposit != decimal.Zero)
            out_.AppendLine("Deposit        " + Money(completed.Totals.Deposit));
        if (RestaurantGratuity.Settlement(sale).Amount > decimal.Zero)
            out_.AppendLine(
                "Gratuity fee   " +
                Money(RestaurantGratuity.Settlement(sale).Amount));
        if (SaleTips.Amount(sale) > decimal.Zero)
            out_.AppendLine("Tip            " + Money(SaleTips.Amount(sale)));
        out_.AppendLine("TOTAL          " + Money(completed.Totals.Total));
        // Payments are merged by kind and name, so cash payments of 10.00 and 5.00 print as one
        // 15.00 line. Refunds add " paid out" for department cash and " refund" otherwise.
        foreach (var line in completed.Payments
            .GroupBy(x => (x.Kind, x.Name)))
            out_.AppendLine(
                $"{Clean(line.Key.Name)}{(completed.IsRefund ? departmentCash ? " paid out" : " refund" : "")}  " +
                Money(line.Sum(x => x.Amount)));
        out_.AppendLine("Change         " + Money(completed.Change));
        // Balance is a fixed literal here; it is not derived from the totals.
        out_.AppendLine("Balance        0.00");
        if (includeCardDetails)
        {
            // Only Applied card payments that JalreraPaymentVoids does not report as voided are
            // listed, and a null list prints nothing.
            foreach (var card in sale.Header.JalreraPayments?
                .Where(x => x.State == JalreraPaymentState.Applied
                    && !JalreraPaymentVoids.IsVoided(sale, x.Id)) ?? [])
            {
                var approval = card.Response;
            out_.AppendLine("PINPAD " + TenderCheckout.Caption(card.Kind) + "  " +
                Money(approval.ApprovedAmount));
            out_.AppendLine(Clean(approval.CardType) +
                (approval.LastFour.Length == 4 ? " **** " + approval.LastFour : "") +
                "  " + Clean(approval.EntryMode));
            out_.AppendLine("AUTH " + Clean(approval.Authorization) +
                "  REF " + Clean(approval.Reference));
                out_.AppendLine("POS REF " + Clean(card.EcrReference));
            }
            // eWIC payments are filtered only by the Applied state.
            foreach (var ewic in sale.Header.EwicPayments?
                .Where(x => x.State == EwicPaymentState.Applied) ?? [])
            {
                var approval = ewic.Response;
                out_.AppendLine("PINPAD eWIC  " + Money(approval.Payment.ApprovedAmount) +
                    "  **** " + ewic.LastFour);
                out_.AppendLine("AUTH " + Clean(approval.Payment.Authorization) +
                    "  REF " + Clean(approval.Payment.Reference));
                out_.AppendLine("POS REF " + Clean(ewic.PaymentEcrReference));
                out_.AppendLine("Requested " + Money(ewic.Basket.Total) +
                    "  Approved " + Money(approval.Payment.ApprovedAmount));
                out_.AppendLine("eWIC benefits before payment");
                foreach (var benefit in ewic.AuthorizationResponse.Benefits)
                    out_.AppendLine($"  {benefit.Category}/{benefit.Subcategory}  " +
                        Money(benefit.Available));
                out_.AppendLine("eWIC items approved");
                // Only approved items with a positive amount are listed.
                foreach (var item in approval.Items.Where(x => x.Amount > decimal.Zero))
                {
                    // Single throws unless exactly one basket item has the approved item's LineId,
                    // so a mismatched approval stops the receipt.
                    var line = ewic.Basket.Items.Single(x => x.LineId == item.LineId);
                    out_.AppendLine("  " + Clean(line.Description));
                    out_.AppendLine($"  {Money(item.Quantity)} × {Money(item.Price)}  {Money(item.Amount)}");
                }
                out_.AppendLine("eWIC benefits remaining");
                foreach (var benefit in approval.Benefits)
                    out_.AppendLine($"  {benefit.Category}/{benefit.Subcategory}  " +
                        Money(benefit.Available));
                // The expiry line appears only when the approval carries an expiry date.
                if (approval.Expires is { } expires)
                    out_.AppendLine(
                        "Benefits expire " +
                        expires.ToString("MM/dd/yyyy",
                            CultureInfo.InvariantCulture));
            }
        }
        // The store credit section needs both a positive applied amount and a StoreCredit on the
        // header.
        if (StoreCredits.Applied(sale) > decimal.Zero &&
            sale.Header.StoreCredit is { } storeCredit)
        {
            // A null posting yields false here, so store credit without a posting is always shown
            // as unconfirmed. Only the four completed states count as confirmed.
            bool confirmed = posting?.State
                is SalePostingState.Completed
                or SalePostingState.CompletedReceiptPrinting
                or SalePostingState.CompletedPrinterAmbiguous
                or SalePostingState.CompletedReceiptPending;
            out_.AppendLine($"STORE CREDIT NO. {Clean(storeCredit.Code)}");
            out_.AppendLine((storeCredit.Issue ? "Voucher amount: " : "Credit applied: ") +
                Money(StoreCredits.Applied(sale)));
            // Unconfirmed credit prints a warning that depends on whether a voucher is being
            // issued or existing credit is being debited. The keep-this-receipt note appears only
            // for a confirmed issue.
            if (!confirmed)
                out_.AppendLine(storeCredit.Issue
                    ? "NOT ISSUED — database confirmation pending"
                    : "Credit debit not confirmed");
            else if (storeCredit.Issue)
                out_.AppendLine("Keep this receipt to use your store credit.");
        }
        // The loyalty section appears only when PosLoyalty.Calculate returns a result for this
        // sale.
        if (sale.Header.Loyalty is { } rewardsMember &&
            PosLoyalty.Calculate(sale) is not null)
        {
            out_.AppendLine("Member: " + Clean(rewardsMember.Member.Name));
            // The same four completed states mark rewards as earned. Otherwise the amount is an
            // estimate, tagged "not credited" without a posting and "not confirmed" with one.
            out_.AppendLine(posting?.State is SalePostingState.Completed
                or SalePostingState.CompletedReceiptPrinting
                or SalePostingState.CompletedPrinterAmbiguous
                or SalePostingState.CompletedReceiptPending
                ? "Rewards earned: " +
                    Money(PosLoyalty.ReceiptCredit(sale))
                : "Estimated rewards: " +
                    Money(PosLoyalty.ReceiptCredit(sale)) +
                    (posting is null ? " (not credited)" : " (not confirmed)"));
        }
        return out_.ToString();
    }
}
