/*
 * Builds the plain-text restaurant check, either for one guest or for the whole order, and
 * packages that text with card amounts for an online invoice. Format checks the sale and its
 * lines, prices them with DualPricing, and writes a 41-column layout with cash totals and, when
 * both price sets apply, card totals. Totals splits the whole check's unpaid totals across guests
 * with Allocate, so that the guests' shares add back up to the check figures. OnlineInvoice calls
 * Format first, so Format's checks and its text come before any amounts are worked out.
 */
using System.Globalization;
using OblaRo.Core;

namespace OblaRo.App;

internal static class RestaurantGuestReceipt
{
    static decimal Round(decimal value) => Pos01Calculator.Numeric(value, 2);
    static string Money(decimal value) => Round(value).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Replaces control characters such as newlines and tabs with spaces, so one value can never
    /// break the column layout or add extra printed lines.
    /// </summary>
    static string Clean(string value) => string.Concat(value.Select(c =>
        char.IsControl(c) ? ' ' : c)).Trim();
    /// <summary>
    /// Splits total into parts in proportion to weights by rounding running cumulative shares and
    /// taking their differences. The last part is always total minus the previous cumulative value,
    /// so the parts add up to exactly Round(total). For example, total 10 with weights 2, 3, 5
    /// gives cumulative values 2, 5 and 10, so the parts are 2, 3 and 5. Negative weights are
    /// accepted.
    /// </summary>
    static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights)
    {
        var result = new decimal[weights.Count];
        total = Round(total);
        var originalTotal = weights.Sum();
        // Empty weights or weights that sum to zero cannot carry a nonzero total. If the total is
        // also zero, the parts follow the rounded running weights and the last part closes the sum
        // to zero.
        if (originalTotal == 0 && total != 0)
            throw new InvalidOperationException(
                "The guest receipt amounts could not be allocated. Review the full check.");
        decimal running = 0, previous = 0;
        for (var index = 0; index < weights.Count; index++)
        {
            running += weights[index];
            var next = index == weights.Count - 1 ? total
                : originalTotal == 0 ? Round(running)
                : Round(total * running / originalTotal);
            result[index] = next - previous;
            previous = next;
        }
        return result;
    }
    sealed record GuestTotals(decimal Subtotal, decimal Deposit, decimal Discount,
        decimal Fee, decimal[] Taxes, decimal Rounding, decimal Total,
        bool DetailedTaxes);
    static GuestTotals Totals(SaleSnapshot sale,
        IReadOnlyList<DetailLine> priced, int? guest)
    {
        // rows covers every guest on the check, not only the selected one, so the check totals
        // below are split across all guests.
        var rows = priced.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit).ToArray();
        var guests = rows.Select(x => x.RestaurantGuest).Distinct().Order().ToArray();
        // With no guest, index is 0 and selected holds a single group of all rows, so each
        // Allocate call returns the whole amount.
        var index = guest.HasValue ? Array.IndexOf(guests, guest.Value) : 0;
        if (index < 0)
            throw new InvalidOperationException("This guest has no items to print.");
        var selected = guest.HasValue
            ? guests.Select(g => rows.Where(x => x.RestaurantGuest == g).ToArray()).ToArray()
            : new[] { rows };
        // Each check-level total is allocated by the per-guest sums of the matching line field.
        // The guest's share is then read at index.
        var totals = Pos01Calculator.UnpaidTotals(rows);
        var subtotals = selected.Select(g => g.Sum(x => x.Priceext)).ToArray();
        var subtotal = Allocate(totals.Subtotal, subtotals)[index];
        var depositRows = selected.Select(g => g.Sum(x => x.Tcontdep)).ToArray();
        var deposit = Allocate(totals.Deposit, depositRows)[index];
        var discountRows = selected.Select(g =>
            g.Sum(x => x.Discount + x.Discamt + x.Coupon)).ToArray();
        var discount = Allocate(totals.Discount, discountRows)[index];
        var rawTaxes = selected.Select(g => new[] {
            g.Sum(x => x.Taxvalue1), g.Sum(x => x.Taxvalue2),
            g.Sum(x => x.Taxvalue3), g.Sum(x => x.Taxvalue4),
            g.Sum(x => x.Taxvalue5) }).ToArray();
        var rowTaxTotals = Enumerable.Range(0, 5).Select(t =>
            rawTaxes.Sum(g => g[t])).ToArray();
        // The per-tax columns are used only when they add up to the lines' combined Taxvalue.
        // Otherwise the whole tax goes in slot 0.
        var detailedTaxes = rowTaxTotals.Sum() == rows.Sum(x => x.Taxvalue);
        decimal[] taxes;
        if (detailedTaxes)
        {
            // The check tax is first split across the five tax columns, and each column is then
            // split across the guests.
            var taxTotals = Allocate(totals.Tax, rowTaxTotals);
            taxes = Enumerable.Range(0, 5).Select(t =>
                Allocate(taxTotals[t], rawTaxes.Select(g => g[t]).ToArray())[index]).ToArray();
        }
        else
        {
            taxes = new decimal[5];
            taxes[0] = Allocate(totals.Tax, selected.Select(g => g.Sum(x => x.Taxvalue)).ToArray())[index];
        }
        var martialTipQuote = RestaurantGratuity.Quote(sale, totals);
        // The martialTip amount is split by each guest's subtotal, with negative subtotals treated
        // as zero. If no guest has a positive subtotal and the amount is nonzero, Allocate throws.
        var martialTipRows = Allocate(martialTipQuote.Amount, subtotals.Select(x => Math.Max(0, x)).ToArray());
        for (var tax = 0; tax < 5; tax++)
            taxes[detailedTaxes ? tax : 0] += Allocate(martialTipQuote.Taxes[tax], martialTipRows)[index];
        // Only the first guest, or the whole check, carries the gap between the check total and
        // its rounded parts, so that gap is counted once across all guests.
        var rounding = index == 0
            ? Round(totals.Total) - Round(totals.Subtotal) - totals.Tax - Round(totals.Deposit) : 0;
        // Discount is reported on its own but is not part of this sum.
        var total = subtotal + deposit + martialTipRows[index] + taxes.Sum() + rounding;
        return new(subtotal, deposit, discount, martialTipRows[index], taxes, rounding, total, detailedTaxes);
    }

    internal static RestaurantInvoiceData? OnlineInvoice(SaleSnapshot sale, int? guest,
        string table, IReadOnlyList<DetailLine> displayOrder,
        IReadOnlyList<string> taxNames,
        IReadOnlyDictionary<int, string>? departments = null)
    {
        // When no guest is given, it falls back to the guest of the header's guest payment group,
        // if there is one.
        guest ??= sale.Header.GuestPaymentGroup?.Guest;
        // Format runs before anything else, so its checks, including the null check on Restaurant,
        // apply to restaurant below.
        var text = Format(sale, guest, table, displayOrder, taxNames, departments);
        if (sale.Header.RestaurantSplit != null)
            throw new InvalidOperationException(
                "Print the Host or Guest check before choosing equal payment parts.");
        // Counts the distinct guests on live lines, without regard to order, to tell a
        // single-guest check from a shared one.
        var guests = sale.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
            .Select(x => x.RestaurantGuest).Distinct().ToArray();
        if (guest.HasValue && guests.Length > 1 && (sale.Header.Tenders?.Received ?? 0) != 0)
            throw new InvalidOperationException(
                "Open the separate Guest check before printing a QR after a partial payment.");
        var priced = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        var totals = Totals(sale, priced.CreditLines, guest);
        // For the whole check, or a check with only one guest, the amount is the credit balance
        // still due. For one guest of a shared check, it is that guest's card total before any
        // payments.
        var amount = !guest.HasValue || guests.Length == 1
            ? RestaurantSplitPayments.Due(sale, TenderKind.Credit) : totals.Total;
        if (amount <= 0)
            throw new InvalidOperationException("This check has no remaining card balance.");
        var restaurant = sale.Header.Restaurant;
        var recipient = guest.HasValue ? RestaurantGuestPayments.Caption(guest.Value) : "All guests";
        if (guest.HasValue && (sale.Header.RestaurantGuestNames?.TryGetValue(guest.Value, out var name) ?? false)
            && !string.IsNullOrWhiteSpace(name))
            recipient += " - " + name;
        // Money fields are cents. The cast to long drops any fraction of a cent left after
        // multiplying by 100.
        return new(1, sale.Header.SaleId, sale.Header.Order?.Id ?? sale.Header.SaleId,
            sale.Header.Revision, sale.Header.Station, restaurant.TableId, table,
            restaurant.CheckName, guest, recipient,
            (long)(Math.Max(0, totals.Subtotal) * 100), (long)(Round(amount) * 100), text, "USD");
    }

    internal static string Format(SaleSnapshot sale, int? guest, string table,
        IReadOnlyList<DetailLine> displayOrder,
        IReadOnlyList<string> taxNames,
        IReadOnlyDictionary<int, string>? departments = null)
    {
        var restaurant = sale.Header.Restaurant ?? throw new InvalidOperationException("Select a restaurant check first.");
        // Guest numbers must be between 0 and 99, and the sale must be Open or Tendering.
        if (guest is < 0 or > 99
            || sale.Header.Status is not ("Open" or "Tendering"))
            throw new InvalidOperationException("Open a current guest check to print its receipt.");
        // Keeps displayOrder, so items print in the order the caller supplies.
        var rows = displayOrder.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit
            && (!guest.HasValue || x.RestaurantGuest == guest)).ToArray();
        if (rows.Length == 0)
            throw new InvalidOperationException("This guest has no items to print.");
        var priced = DualPricing.Quote(sale, sale.Header.ValueFeeC);
        var cash = Totals(sale, priced.CashLines, guest);
        var card = Totals(sale, priced.CreditLines, guest);
        // Card totals are printed only when dual pricing is enabled and the receipt has no
        // ReceiptOrigin. Otherwise only the cash block is shown, without a heading.
        var showBoth = DualPricing.Enabled(sale.Header.ValueFeeC)
            && sale.Header.ReceiptOrigin == null;
        var text = new System.Text.StringBuilder();
        // Wraps a value into 41-character lines. Because of the do-while, an empty value still
        // prints one blank line.
        void Line(string value)
        {
            value = Clean(value);
            do { text.AppendLine(value[..Math.Min(41, value.Length)]);
                value = value[Math.Min(41, value.Length)..]; } while (value.Length > 0);
        }
        // Pads the label so the amount ends at column 41, keeping at least one space. A line that
        // is still too long wraps through Line.
        void Amount(string label, decimal value) => Line(label.PadRight(
            Math.Max(label.Length + 1, 41 - Money(value).Length)) + Money(value));
        void Total(GuestTotals totals, string heading)
        {
            if (heading.Length > 0) Line(heading);
            void Row(string label, decimal value)
                => Line(RestaurantServiceCharge.Amount(label, value));
            Row("Subtotal", totals.Subtotal);
            if (totals.Discount != 0) Amount("Discount included", totals.Discount);
            if (totals.Deposit != 0) Amount("Deposit", totals.Deposit);
            Row("Taxes", totals.Taxes.Sum());
            if (totals.Fee != 0) Row(RestaurantServiceCharge.Caption(sale), totals.Fee);
            if (totals.Rounding != 0) Amount("Rounding", totals.Rounding);
            Row("TOTAL", totals.Total);
            // The tip guide may hold several lines. Each one is cleaned and wrapped on its own.
            foreach (var tipLine in RestaurantTipSuggestions.Guide(totals.Subtotal, totals.Total,
                totals.Fee, 0, false, false).Split([Environment.NewLine], StringSplitOptions.None))
                Line(tipLine);
        }
        Line(guest.HasValue ? "GUEST CHECK - NOT A PAYMENT RECEIPT"
            : "ORDER CHECK - NOT A PAYMENT RECEIPT");
        Line("Table: " + table);
        Line("Check: " + restaurant.CheckName);
        Line(!guest.HasValue ? "All guests"
            : RestaurantReceiptLayout.Guest(sale, guest.Value));
        Line($"Station {sale.Header.Station:00}   Cashier {sale.Header.Cashier:000}");
        Line("Opened " + sale.Header.CreatedAt.ToLocalTime().ToString(
            "MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture));
        Line(new string('-', 41));
        var treeByLine = CartModifierTree.Build(rows);
        foreach (var group in RestaurantReceiptLayout.Groups(rows))
        {
            Line(RestaurantReceiptLayout.Guest(sale, group.Guest));
            Line(RestaurantReceiptLayout.Department(group.Department, departments).ToUpperInvariant());
            foreach (var item in group.Lines)
            {
                var tree = treeByLine.GetValueOrDefault(item.Noline, CartModifierTreeInfo.Plain);
                // A modifier is indented two spaces per tree depth, with depth held between 1 and
                // 8. For example, depth 3 gives six spaces and then "> ". Top-level items get no
                // indent.
                var indent = item.ModifierParentId == Guid.Empty ? ""
                    : new string(' ', 2 * Math.Clamp(tree.Depth, 1, 8)) + "> ";
                var description = indent + Clean(CartModifierTree.DisplayDescription(item));
                // The description was cleaned above and is wrapped directly, so an empty
                // description prints no line.
                for (var offset = 0; offset < description.Length; offset += 41)
                    text.AppendLine(description.Substring(offset, Math.Min(41, description.Length - offset)));
                // The "0.####" format drops trailing zeros, so 2 prints as "2" and 1.5 as "1.5".
                // Lines with a nonzero Deli get " lb".
                Amount("  Qty " + item.Cant.ToString("0.####", CultureInfo.InvariantCulture)
                    + (item.Deli != 0 ? " lb" : ""), item.Priceext);
            }
        }
        Line(new string('-', 41));
        Total(cash, showBoth ? "CASH PRICES" : "");
        if (showBoth) { Line(new string('-', 41)); Total(card, "CARD PRICES"); }
        Line(new string('-', 41));
        Line(guest.HasValue ? "Guest items only. Totals before payments."
            : "All order items. Totals before payments.");
        if (guest.HasValue)
            Line("Check tax/fee rounding shared by guest.");
        // Payments, splits and tips are left out of these totals, so the footer points to the
        // final receipt whenever any of them exist.
        if ((sale.Header.Tenders?.Received ?? 0) != 0
            || sale.Header.RestaurantSplit != null || SaleTips.Amount(sale) != 0)
            Line("Payments/tips: see final check receipt.");
        Line("Printing does not collect a payment.");
        return text.ToString();
    }
}
