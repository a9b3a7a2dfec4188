/*
 * Turns approved card and EBT payments, cashier-confirmed external payments, EBT balance reads and
 * eWIC redemptions into plain-text voucher bodies. Each public Format method first rejects records
 * that lack the state, approval or identity it needs, by throwing SaleConflictException or,
 * through ValidateIdentity, ArgumentException. It then writes lines in a fixed order through one
 * private Body builder and returns the finished text. Body gives every line the same left margin
 * and lays the content out in 41 columns. Money and Four give each voucher the same amount and
 * last-four formatting.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Core;

/// <summary>Builds the voucher bodies from approved terminal or cashier-confirmed records.</summary>
public static class FoxProVoucherLayout
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Prints a card or EBT voucher from the saved terminal response, never from the requested
    /// amount alone. The voucher is also accepted for a Voided operation, as long as its saved
    /// response is Approved and the kind is electronic. When the approved amount is below the
    /// request, both totals and a partial-approval line are printed. For example, a 50.00 request
    /// approved for 30.00 prints PURCHASE $30.00, then TOTAL REQUEST 50.00 and PARTIAL APPROVAL.
    /// </summary>
    public static string FormatCard(JalreraPaymentOperation operation, int station,
        int marginLeft = 0)
    {
        if (operation.State is not JalreraPaymentState.Approved and not JalreraPaymentState.Voided
            || operation.Response is not { State: JalreraPaymentState.Approved } response
            || !JalreraPayments.Electronic(operation.Kind))
            throw new SaleConflictException("A card voucher requires its saved monetary approval.");
        JalreraPayments.ValidateApproval(operation, response);
        // Passing true makes cashier 0 invalid for integrated card payments.
        ValidateIdentity(station, operation.Cashier, operation.CreatedAt, true);
        var body = new Body(marginLeft);
        body.DateTime(operation.CreatedAt);
        body.Blank();
        body.Center(operation.Refund ? "RETURN" : "SALE");
        body.Blank();
        // Uses the response's card type only when its cleaned text is non-empty; otherwise it
        // falls back to the tender caption.
        body.Left(FoxProReceiptText.Clean(response.CardType).Length > 0
            ? response.CardType : TenderCheckout.Caption(operation.Kind));
        body.Row(operation.Refund ? "RETURN" : "SALE", 20, 9, Money(response.ApprovedAmount), 12);
        if (Four(response.LastFour) is { Length: 4 } tail) body.Row("**** " + tail, 20, 9, "", 12);
        body.Field("APPROVAL CODE:", response.Authorization);
        body.Field("REFERENCE:", response.Reference);
        body.Field("INVOICE NO:", operation.Invoice);
        // Terminal and cashier IDs appear only on EBT cash and food vouchers.
        if (operation.Kind is TenderKind.EbtCash or TenderKind.EbtFood)
        {
            body.Field("TERMINAL ID:", station.ToString("000", Culture));
            body.Field("CASHIER ID:", operation.Cashier.ToString("000", Culture));
        }
        if (FoxProReceiptText.Clean(response.EntryMode).Length > 0)
            body.Field("METHOD:", response.EntryMode);
        body.Blank();
        if (response.Tip > 0) body.Row("TIP", 20, 9, Money(response.Tip), 12);
        body.Purchase(operation.Refund ? "REFUND" : "PURCHASE", response.ApprovedAmount);
        if (response.ApprovedAmount < operation.Amount)
        {
            body.Total("TOTAL REQUEST", operation.Amount);
            body.Center("PARTIAL APPROVAL");
        }
        foreach (var line in EbtBalanceLines(operation)) body.Left(line);
        return body.ToString();
    }

    /// <summary>
    /// Yields nothing unless the kind is EBT cash or food and the terminal's CodePay value is null.
    /// A missing response passes a null balance on, so the selected kind still gets a NOT AVAILABLE
    /// row.
    /// </summary>
    internal static IEnumerable<string> EbtBalanceLines(JalreraPaymentOperation operation)
    {
        if ((object)operation.Terminal.CodePay is not null
            || operation.Kind is not (TenderKind.EbtCash or TenderKind.EbtFood)) yield break;
        foreach (var line in EbtBalanceLines(operation.Kind, operation.Response?.EbtBalance))
            yield return line;
    }

    private static IEnumerable<string> EbtBalanceLines(TenderKind kind, JalreraEbtBalances balance)
    {
        // Each row is printed if it is the selected kind, or otherwise only if the terminal
        // reported an amount; the farmers row therefore appears only when it has a value. For
        // example, with EbtFood selected, Food null and Cash 5, this prints "EBT FOOD BALANCE ...
        // NOT AVAILABLE" and "EBT CASH BALANCE ... $5.00".
        foreach (var row in new[]
        {
            (Name: "EBT FOOD BALANCE", Amount: balance?.Food, Selected: kind is TenderKind.EbtFood),
            (Name: "EBT CASH BALANCE", Amount: balance?.Cash, Selected: kind is TenderKind.EbtCash),
            (Name: "EBT FARMERS BALANCE", Amount: balance?.Farmers, Selected: false)
        })
        {
            if (!row.Selected && row.Amount is null) continue;
            var value = row.Amount is decimal amount ? "$" + Money(amount) : "NOT AVAILABLE";
            // A value of up to 14 characters shares the line with the name, in a 27-column and a
            // 14-column field. A longer value, such as "$12345678901.00" at 15 characters, gets
            // its own line in 41 columns below the name.
            if (value.Length <= 14)
                yield return FoxProReceiptText.Padr(row.Name, 27, ' ') +
                    FoxProReceiptText.Padl(value, 14, ' ');
            else
            {
                yield return row.Name;
                yield return FoxProReceiptText.Padl(value, 41, ' ');
            }
        }
    }

    /// <summary>
    /// Prints a balance inquiry only when the response code is "000000" and the balance for the
    /// requested kind is present. It then appends the response's display text below the body.
    /// </summary>
    public static string FormatEbtBalanceInquiry(TenderKind kind, JalreraEbtBalances balances,
        string lastFour, string reference, string authorization, DateTimeOffset readAt,
        int station, int cashier, JalreraResponseDetail detail)
    {
        if (kind is not (TenderKind.EbtCash or TenderKind.EbtFood)
            || detail.ResponseCode != "000000"
            || (kind == TenderKind.EbtFood ? balances.Food : balances.Cash) is null)
            throw new SaleConflictException("The PINPAD has not returned the requested EBT balance.");
        // Uses the default integrated check, so cashier 0 is refused here.
        ValidateIdentity(station, cashier, readAt);
        var body = new Body(0);
        body.DateTime(readAt);
        body.Blank();
        body.Center(kind == TenderKind.EbtFood
            ? "EBT FOOD BALANCE INQUIRY" : "EBT CASH BALANCE INQUIRY");
        body.Field("TERMINAL ID:", station.ToString("000", Culture));
        body.Field("CASHIER ID:", cashier.ToString("000", Culture));
        if (Four(lastFour) is { Length: 4 } tail) body.Left("ACCT:****" + tail);
        // Reference and approval code are passed through JalreraResponseDetail.Create so they print in
        // the same form as its ResponseMessage.
        body.Field("REFERENCE:", JalreraResponseDetail.Create("", reference, "", "", "").ResponseMessage);
        body.Field("APPROVAL CODE:", JalreraResponseDetail.Create("", authorization, "", "", "").ResponseMessage);
        body.Separator();
        foreach (var line in EbtBalanceLines(kind, balances)) body.Left(line);
        body.Separator();
        var output = new StringBuilder(body.ToString());
        // CRLF and lone CR are normalized to LF before splitting. Each row is then cut into
        // 41-character pieces, so a 90-character row prints as 41, 41 and 8. An empty row still
        // yields one blank line, and a trailing newline in the text adds one. These lines carry no
        // margin.
        foreach (var row in detail.DisplayText().Replace("\r\n", "\n").Replace('\r', '\n')
                     .Split('\n'))
        {
            for (var offset = 0; offset < row.Length; offset += 41)
                output.Append(row.Substring(offset, Math.Min(41, row.Length - offset))).Append('\n');
            if (row.Length == 0) output.Append('\n');
        }
        return output.ToString();
    }

    /// <summary>
    /// Prints a record of a payment that the cashier confirmed outside the terminal, with no
    /// authorization data. The payment must be a non-voided electronic or WIC entry with
    /// ExternalInterface 0 or 1 and a non-empty operation id. Its amount must be above zero, at
    /// most 999999.99 and already equal to Pos01Calculator.Numeric at two places.
    /// </summary>
    public static string FormatExternal(TenderEntry entry, int station, int cashier,
        string invoice, bool refund, int marginLeft = 0)
    {
        // && binds tighter than ||, so the kind is rejected only when it is neither electronic nor
        // WIC.
        if (entry.ExternalInterface is not (0 or 1) || entry.VoidedAt is not null
            || !JalreraPayments.Electronic(entry.Kind) && entry.Kind != TenderKind.Wic
            || entry.OperationId == Guid.Empty || entry.Amount <= 0
            || entry.Amount > 999999.99m || entry.Amount != Pos01Calculator.Numeric(entry.Amount, 2))
            throw new SaleConflictException("An external voucher requires an active cashier-confirmed payment.");
        // Passing false allows cashier 0 on externally confirmed payments.
        ValidateIdentity(station, cashier, entry.AcceptedAt, false);
        var body = new Body(marginLeft);
        body.DateTime(entry.AcceptedAt);
        body.Blank();
        body.Center("EXTERNAL PAYMENT RECORD");
        body.Center(TenderCheckout.Caption(entry.Kind));
        body.Blank();
        body.Row(refund ? "RETURN" : "SALE", 20, 9, Money(entry.Amount), 12);
        body.Field("INVOICE NO:", invoice);
        body.Field("TERMINAL ID:", station.ToString("000", Culture));
        body.Field("CASHIER ID:", cashier.ToString("000", Culture));
        body.Purchase(refund ? "REFUND" : "PAYMENT", entry.Amount);
        body.Blank();
        body.Left("CONFIRMED EXTERNALLY BY CASHIER.");
        body.Left("NO TERMINAL AUTHORIZATION SUPPLIED.");
        return body.ToString();
    }

    /// <summary>
    /// Prints an eWIC redemption: the card details, the beginning balance from the authorization
    /// response, the approved items, the totals, then the ending balance from the redemption
    /// response. Categories supply the display names and units. When they are null or hold no
    /// match, the raw "category/subcategory" pair is printed instead.
    /// </summary>
    public static string FormatEwic(EwicPaymentOperation operation, int station,
        int marginLeft = 0, IReadOnlyList<EwicCategory> categories = null)
    {
        if (operation.State is not EwicPaymentState.Approved and not EwicPaymentState.PartiallyVoided
            || operation.Response is not { } response)
            throw new SaleConflictException("An eWIC voucher requires a saved redemption approval.");
        EwicPayments.ValidateApproval(operation, response);
        ValidateIdentity(station, operation.Cashier, operation.CreatedAt);
        var body = new Body(marginLeft);
        body.Separator();
        body.Left("WIC NUMBER:" + FoxProReceiptText.Clean(operation.Program.VendorId));
        body.Left("TERMINAL ID:" + station.ToString("000", Culture));
        // The clerk ID is printed without zero padding, so cashier 7 prints "CLERK ID:7".
        body.Left("CLERK ID:" + operation.Cashier.ToString(Culture));
        if (Four(operation.LastFour) is { Length: 4 } tail) body.Left("CPAN:**** " + tail);
        body.Left("REFNO:" + FoxProReceiptText.Clean(response.Payment.Reference));
        body.Left("AUTHCODE:" + FoxProReceiptText.Clean(response.Payment.Authorization));
        if (FoxProReceiptText.Clean(response.Payment.EntryMode).Length > 0)
            body.Left("ENTRY MODE:" + FoxProReceiptText.Clean(response.Payment.EntryMode));
        // With no authorization response this passes an empty list, which prints BALANCE NOT
        // AVAILABLE.
        BalanceBlock("BEGINNING BENEFIT BALANCE RECEIPT",
            operation.AuthorizationResponse?.Benefits ?? Array.Empty<EwicBenefit>(),
            operation.AuthorizationResponse?.Expires);
        body.Blank();
        body.Center("EWIC BENEFITS REDEMPTION");
        body.EwicInvoice(operation.Invoice, operation.CreatedAt);
        body.Row("STATION :" + station.ToString("000", Culture), 20, 9,
            operation.CreatedAt.ToString("HH:mm:ss", Culture), 12);
        body.Center("EWIC-SALE");
        body.Left("DESCRIPTION" + new string(' ', 17) + "QTY" + new string(' ', 5) + "TOTAL");
        body.Separator();
        // SingleOrDefault throws if two categories share the same category and subcategory pair,
        // and it returns null when no category list was passed.
        static EwicCategory Lookup(string category, string subcategory,
            IReadOnlyList<EwicCategory> selected) => selected?.SingleOrDefault(
            candidate => candidate.Category == category && candidate.Subcategory == subcategory);
        foreach (var requested in operation.Basket.Items)
        {
            // Single throws unless the response holds exactly one approved line for each requested
            // line id. Lines approved for zero are left off the voucher.
            var approved = response.Items.Single(item => item.LineId == requested.LineId);
            if (approved.Amount == 0) continue;
            var item = Lookup(requested.Item.Category, requested.Item.Subcategory, categories)
                ?.Name ?? requested.Item.Category + "/" + requested.Item.Subcategory;
            // For "$$$" benefits the quantity column shows the approved price and the amount
            // column shows the approved quantity. Other units print quantity times size, for
            // example 2 × 16 as "32.00", with the price as the amount.
            var monetary = requested.Item.Unit == "$$$";
            var quantity = monetary ? approved.Price : approved.Quantity * requested.Item.Size;
            body.BenefitItem(item, Money(quantity), requested.Item.Unit);
            body.Item(requested.Description, Money(monetary ? approved.Quantity : approved.Price));
        }
        body.Separator();
        body.Total("TOTAL REQUEST", operation.Basket.Total);
        body.Total("TOTAL APPROVAL", response.Payment.ApprovedAmount);
        if (response.Payment.ApprovedAmount < operation.Basket.Total)
            body.Center("PARTIAL / ADJUSTED APPROVAL");
        BalanceBlock("ENDING BENEFIT BALANCE RECEIPT", response.Benefits, response.Expires);
        return body.ToString();

        // A local function that writes through the same body and category list; it is called for
        // both the beginning and the ending balance.
        void BalanceBlock(string title, IReadOnlyList<EwicBenefit> benefits,
            DateOnly? expires)
        {
            body.Separator();
            body.Center(title);
            body.Separator();
            if (benefits.Count == 0) body.Left("BALANCE NOT AVAILABLE");
            foreach (var balance in benefits)
            {
                var selected = Lookup(balance.Category, balance.Subcategory, categories);
                var name = selected?.SubName ?? balance.Category + "/" + balance.Subcategory;
                body.BenefitBalance(Money(balance.Available), selected?.Unit ?? "", name);
            }
            body.Separator();
            if (expires is { } expirationDate)
                body.Left("BENEFITS END MIDNIGHT :" + expirationDate.ToString("MM/dd/yyyy", Culture));
        }
    }

    /// <summary>
    /// Requires a station from 1 to 99, a cashier from 0 to 32767 and a set timestamp. When
    /// integrated is true, cashier 0 is also refused.
    /// </summary>
    private static void ValidateIdentity(int station, int cashier, DateTimeOffset at,
        bool integrated = true)
    {
        if (station is < 1 or > 99 || cashier is < 0 or > 32767 || integrated && cashier == 0 ||
            at == default)
            throw new ArgumentException("The voucher's station, cashier and time are required.");
    }

    /// <summary>
    /// Always two decimals with a dot and no grouping, so 12.5 becomes "12.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", Culture);

    /// <summary>
    /// Returns the value only if it is exactly four ASCII digits; "12a4" or "12345" become "".
    /// Callers print the masked line only for a length of 4.
    /// </summary>
    private static string Four(string value) =>
        value is { Length: 4 } && value.All(char.IsAsciiDigit) ? value : "";

    /// <summary>
    /// Collects voucher lines in a StringBuilder, each being the margin, then the content, then
    /// "\n". Content is cleaned by FoxProReceiptText.Clean and sized to 41 columns for most line
    /// kinds.
    /// </summary>
    private sealed class Body(int marginLeft)
    {
        /// <summary>
        /// A margin outside 0 to 32 throws ArgumentOutOfRangeException when the builder is
        /// constructed, before any line is written.
        /// </summary>
        private readonly string margin = marginLeft is >= 0 and <= 32 ? new string(' ', marginLeft)
            : throw new ArgumentOutOfRangeException(nameof(marginLeft));
        private readonly StringBuilder text = new();
        private void Line(string value) => text.Append(margin).Append(value).Append('\n');
        public void Blank() => Line("");
        public void Separator() => Line(new string('-', 41));
        public void Center(string value) => Line(FoxProReceiptText.Padc(FoxProReceiptText.Clean(value), 41, ' '));
        public void Left(string value) => Line(FoxProReceiptText.Clean(value));
        public void DateTime(DateTimeOffset value) => Row(
            value.ToString("MM/dd/yyyy", Culture), 20, 9, value.ToString("HH:mm:ss", Culture), 12);
        public void EwicInvoice(string invoice, DateTimeOffset at)
        {
            var printed = FoxProReceiptText.Clean(invoice);
            // An 11-character invoice with '-' in its third position loses its first three
            // characters, so "AB-12345678" prints as "12345678". The weekday and date go in a
            // 20-column field after a 19-column number field.
            if (printed is { Length: 11 } && printed[2] == '-') printed = printed[3..];
            Line(FoxProReceiptText.Padr("NO :" + printed, 19, ' ') + " " +
                FoxProReceiptText.Padl(at.ToString("dddd, MM/dd/yyyy", Culture).ToUpperInvariant(), 20, ' '));
        }
        /// <summary>
        /// Label, gap and value use 16 + 9 + 16 = 41 columns.
        /// </summary>
        public void Field(string label, string value) => Row(label, 16, 9, value, 16);
        public void Total(string label, decimal value) => Row(
            label, 18, 0, FoxProVoucherLayout.Money(value), 23);
        /// <summary>
        /// Only 10 + 3 + 8 = 21 columns wide, so an amount such as "$1234.56" just fills its
        /// 8-column field.
        /// </summary>
        public void Purchase(string label, decimal value)
        {
            var amount = "$" + FoxProVoucherLayout.Money(value);
            Line(FoxProReceiptText.Padr(FoxProReceiptText.Clean(label), 10, ' ') + "   " +
                FoxProReceiptText.Padl(amount, 8, ' '));
        }
        public void Row(string label, int left, int gap, string value, int right)
        {
            label = FoxProReceiptText.Clean(label);
            value = FoxProReceiptText.Clean(value);
            // Every Row caller must pass widths summing to 41, otherwise this throws
            // ArgumentException.
            if (left + gap + right != 41) throw new ArgumentException("Voucher columns do not balance.");
            Line(FoxProReceiptText.Padr(label, left, ' ') + new string(' ', gap) +
                FoxProReceiptText.Padl(value, right, ' '));
        }
        /// <summary>
        /// Quantity in 6 columns, unit in 3, then the name with no width limit.
        /// </summary>
        public void BenefitBalance(string quantity, string unit, string name)
        {
            quantity = FoxProReceiptText.Clean(quantity);
            unit = FoxProReceiptText.Clean(unit);
            Line(FoxProReceiptText.Padl(quantity, 6, ' ') + " " +
                FoxProReceiptText.Padl(unit, 3, ' ') + "   " + FoxProReceiptText.Clean(name));
        }
        public void BenefitItem(string name, string quantity, string unit)
        {
            quantity = FoxProReceiptText.Clean(quantity);
            unit = FoxProReceiptText.Clean(unit);
            Line(FoxProReceiptText.Padr(FoxProReceiptText.Clean(name), 32, ' ') +
                FoxProReceiptText.Padl(quantity, 6, ' ') + FoxProReceiptText.Padl(unit, 3, ' '));
        }
        /// <summary>
        /// Indents 5 columns, then gives the description 26 and the amount 10, for 41 in total.
        /// </summary>
        public void Item(string description, string amount) => Line(
            "     " + FoxProReceiptText.Padr(FoxProReceiptText.Clean(description), 26, ' ') +
            FoxProReceiptText.Padl(FoxProReceiptText.Clean(amount), 10, ' '));
        public override string ToString() => text.ToString();
    }
}
