/*
 * Turns a stored sale snapshot into ReceiptDocument records, and renders stored records for
 * display. Cards builds one card voucher per PINPAD operation, eWIC operation and qualifying
 * active external tender. Sale and PaidSale build the commercial receipt after checking the
 * posting against the frozen snapshot, and Cancellation builds a record for an unpaid draft.
 * Identity and Invoice are the shared guards; any mismatch throws SaleConflictException.
 * DisplayText and BodyText work on documents that are already stored, adding centered branding and
 * removing older duplicated headings without changing the stored text.
 */
using System.Globalization;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>Builds printable records from canonical POS sales and external tender operations.</summary>
public static class ReceiptDocuments
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>Adds the store's visually separate receipt branding around its exact stored body.</summary>
    public static string DisplayText(ReceiptDocument document)
    {
        var body = BodyText(document);
        var format = document.Format?.Branding;
        if (format is null) return body;
        // Format is known to be non-null here, because Branding was read through it and was not
        // null.
        var margin = new string(' ', document.Format!.LeftMargin);
        string Display(string value)
        {
            var clean = FoxProReceiptText.Clean(value);
            // Centers each line in 41 columns after the margin. A 21-character line gets (41-21)/2
            // = 10 spaces. A line of 45 characters gives -2, which Math.Max turns into 0, so long
            // lines start at the margin.
            return margin + new string(' ', Math.Max(0, (41 - clean.Length) / 2)) + clean;
        }
        // A blank name, address or telephone value is skipped rather than printed as an empty
        // centered line.
        var lines = new List<string>(Lines(format.Name, format.Address, FoxProReceiptText.Telephone(format.Telephone))
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(Display));
        lines.Add("");
        lines.Add(body);
        // The footer is printed only on sale receipts, never on internal records.
        if (document.Kind == ReceiptDocumentKind.Sale) foreach (var footer in format.Footer.Where(x => !string.IsNullOrWhiteSpace(x))) lines.Add(Display(footer));
        // The store credit gets its own copy of the branding header before the credit text. The
        // footer is not repeated.
        if (document.IssuedStoreCredit is { } credit)
        {
            lines.Add("");
            lines.AddRange(Lines(format.Name, format.Address, FoxProReceiptText.Telephone(format.Telephone)).Where(x => !string.IsNullOrWhiteSpace(x)).Select(Display));
            lines.Add("");
            lines.Add(credit.Text);
        }
        return string.Join('\n', lines);
    }

    private static string[] Lines(params string[] values) => values;

    /// <summary>Removes automatically added duplicate headings and the support line from displayed older records.</summary>
    public static string BodyText(ReceiptDocument document)
    {
        // Jalrera response documents are returned exactly as stored, with none of the cleanup
        // below.
        if (document.Kind == ReceiptDocumentKind.JalreraResponse)
            return document.Text;

        // CRLF and lone CR are both turned into LF before splitting, so the exact-line comparisons
        // below match whatever line endings the stored text used.
        var lines = ReceiptPaper.DisplayText(document.Text).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // Drops a "OBLARO" line when it is the first line or sits directly above a legacy
        // heading; stepping i back re-checks the line that slid into its place.
        for (var i = 0; i < lines.Count - 1; i++)
            if (lines[i] == "OBLARO" && (i == 0 || IsOldDocumentHeading(lines[i + 1])))
            {
                lines.RemoveAt(i);
                i--;
            }
        // The support line is removed only when it is the last non-empty line. Blank lines after
        // it stay in place.
        var trailing = lines.FindLastIndex(x => x.Length > 0);
        if (trailing >= 0 && lines[trailing] == "TECHNICAL SUPPORT: 555-010-0199") lines.RemoveAt(trailing);
        // Card vouchers have no deposit block, so they skip the deposit cleanup.
        if (document.Kind == ReceiptDocumentKind.Card) return string.Join('\n', lines);

        // Cancellations use the DRAFT and CANCELLED prefixes. The zero-deposit line is removed
        // only when it sits directly between a matching tax line and a matching total line. Only
        // the first such occurrence is removed, because the loop breaks after one removal.
        var canceled = document.Kind == ReceiptDocumentKind.Cancellation;
        var deposit = canceled ? "DRAFT DEPOSIT   0.00" : "DEPOSIT        0.00";
        var tax = canceled ? "DRAFT TAX       " : "TAX            ";
        var total = canceled ? "CANCELLED TOTAL " : "TOTAL          ";
        // After legacy headers are removed, explicit no-deposit lines follow the tax block.
        for (var i = 1; i < lines.Count - 1; i++)
            if (lines[i] == deposit && lines[i - 1].StartsWith(tax, StringComparison.Ordinal) && lines[i + 1].StartsWith(total, StringComparison.Ordinal))
            {
                lines.RemoveAt(i);
                break;
            }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Headings are recognized by exact text or by a fixed prefix; the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool IsOldDocumentHeading(string line)
        => line is "SALE RECEIPT" or "RETURN RECEIPT" or "CANCELLED / NOT A SALE" or "EXTERNAL PAYMENT RECORD" ||
           line.StartsWith("PINPAD ", StringComparison.Ordinal) || line.StartsWith("JALRERA ", StringComparison.Ordinal) ||
           line.StartsWith("LOCAL RECORD", StringComparison.Ordinal) || line.StartsWith("PRACTICE RECEIPT", StringComparison.Ordinal) ||
           line.StartsWith("PAYMENT SAVED", StringComparison.Ordinal);

    /// <summary>
    /// Control characters become spaces before trimming, so a reference with an embedded newline
    /// stays on one printed line. Null becomes an empty string.
    /// </summary>
    private static string Clean(string value)
        => string.Concat((value ?? "").Select(c => char.IsControl(c) ? ' ' : c)).Trim();

    /// <summary>
    /// Returns the value only when it is exactly four ASCII digits; anything else, including null,
    /// becomes an empty string.
    /// </summary>
    private static string LastFour(string value)
        => value?.Length == 4 && value.All(char.IsAsciiDigit) ? value : "";

    /// <summary>
    /// Any PINPAD or eWIC entry counts, whatever its state.
    /// </summary>
    private static bool HasIntegratedOperations(SaleSnapshot sale)
        => sale.Header.JalreraPayments?.Count > 0 || sale.Header.EwicPayments?.Count > 0;

    private static void Identity(SaleHeader header, Guid id, int cashier, DateTimeOffset at, string targetId, bool integrated = false)
    {
        // Ids must be non-empty, the station must be 1–99, the cashier 0–32767, and the time must
        // not be default. Cashier 0 is rejected when there is a target or integrated operations. A
        // non-empty targetId must be exactly 64 hex digits.
        if (id == Guid.Empty || header.SaleId == Guid.Empty || header.Station is < 1 or > 99 ||
            cashier is < 0 or > 32767 || (cashier == 0 && (targetId.Length > 0 || integrated)) || at == default ||
            (targetId.Length != 0 && (targetId.Length != 64 || targetId.Any(c => !Uri.IsHexDigit(c)))))
            throw new SaleConflictException("The receipt document has an invalid sale, register or operation identity.");
    }

    private static string Invoice(SaleHeader header, string invoice)
    {
        // With no invoice number, the locally generated sale reference is used instead.
        if (invoice.Length == 0) return LocalReceipt.Reference(header);
        var stationPrefix = header.Station.ToString("00", Culture) + "-";
        // The invoice must be 11 characters: the two-digit station, a hyphen, then eight digits
        // that are not all zero. For station 7, "07-00001234" passes, while "7-000001234" and
        // "07-00000000" throw.
        if (invoice.Length != 11 || !invoice.StartsWith(stationPrefix, StringComparison.Ordinal) ||
            invoice.AsSpan(3).ContainsAnyExceptInRange('0', '9') || invoice[3..] == "00000000")
            throw new SaleConflictException("The receipt document does not match its station and invoice number.");
        return invoice;
    }

    /// <summary>Materializes every completed PINPAD operation and terminal-confirmed external record.</summary>
    public static IReadOnlyList<ReceiptDocument> Cards(SaleSnapshot sale, string targetId, string invoice = "", ReceiptFormatProfile? format = null, Func<EwicPaymentOperation, IReadOnlyList<EwicCategory>>? ewicCategories = null)
    {
        format ??= new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        format.Validate();
        // PINPAD and external vouchers are printed without a left margin. eWIC vouchers keep the
        // profile's margin.
        var cardFormat = format with { LeftMargin = 0 };
        var receipts = new List<ReceiptDocument>();
        // Voided PINPAD operations still produce a voucher, but they must carry an approved
        // response just like approved ones.
        foreach (var item in (sale.Header.JalreraPayments ?? []).Where(x => x.State is JalreraPaymentState.Approved or JalreraPaymentState.Voided))
        {
            Identity(sale.Header, item.Id, item.Cashier, item.CreatedAt, targetId, true);
            if (!JalreraPayments.Electronic(item.Kind) || item.Response is not { State: JalreraPaymentState.Approved } approved)
                throw new SaleConflictException("The saved PINPAD payment has no monetary approval for its voucher.");
            JalreraPayments.ValidateApproval(item, approved);
            // When the caller supplies an invoice, every operation must already belong to it; the
            // voucher is then built from the operation's own invoice.
            if (invoice.Length > 0 && invoice != item.Invoice) throw new SaleConflictException("The PINPAD voucher belongs to a different invoice.");
            var voucher = Invoice(sale.Header, item.Invoice);
            var caption = "PINPAD " + TenderCheckout.Caption(item.Kind) + (item.Refund ? " REFUND" : " PAYMENT");
            var lastFour = LastFour(approved.LastFour);
            // The tip suggestions are computed from the approved amount and tip, not from the
            // requested amount.
            var slipText = FoxProVoucherLayout.FormatCard(item, sale.Header.Station, 0) +
                RestaurantTipSuggestions.Card(item.RestaurantTipContext, approved.ApprovedAmount, approved.Tip);
            receipts.Add(new ReceiptDocument(
                item.Id, sale.Header.SaleId, item.Id, sale.Header.Station, item.Cashier, targetId,
                voucher, ReceiptDocumentKind.Card, item.CreatedAt, approved.ApprovedAmount,
                caption, slipText, Clean(approved.Reference), Clean(approved.Authorization), lastFour, 1, false) { Format = cardFormat });
        }
        foreach (var item in (sale.Header.EwicPayments ?? []).Where(x => x.State is EwicPaymentState.Applied or EwicPaymentState.Voided))
        {
            Identity(sale.Header, item.Id, item.Cashier, item.CreatedAt, targetId, true);
            // An eWIC approval must have been recorded for the same target connection the voucher
            // is being built for.
            if (item.TargetId != targetId || item.Response is not { } approved)
                throw new SaleConflictException("The saved eWIC approval belongs to a different connection or has no payment response.");
            EwicPayments.ValidateApproval(item, approved);
            if (invoice.Length > 0 && invoice != item.Invoice) throw new SaleConflictException("The eWIC voucher belongs to a different invoice.");
            var voucher = Invoice(sale.Header, item.Invoice);
            var jalrera = approved.Payment; var lastFour = LastFour(item.LastFour);
            // The category lookup is optional; with no callback, the slip is formatted with null
            // categories.
            var boundCategories = ewicCategories?.Invoke(item);
            var slipText = FoxProVoucherLayout.FormatEwic(item, sale.Header.Station, format.LeftMargin, boundCategories);
            receipts.Add(new ReceiptDocument(
                item.Id, sale.Header.SaleId, item.Id, sale.Header.Station, item.Cashier, targetId,
                voucher, ReceiptDocumentKind.Card, item.CreatedAt, jalrera.ApprovedAmount,
                "PINPAD eWIC PAYMENT", slipText, Clean(jalrera.Reference), Clean(jalrera.Authorization), lastFour,
                1, false) { Format = format });
        }
        // Only tenders whose external interface is 0 or 1, and whose kind is electronic or WIC,
        // get an external record.
        foreach (var entry in (sale.Header.Tenders?.Active ?? []).Where(x => x.ExternalInterface is 0 or 1 &&
                 (JalreraPayments.Electronic(x.Kind) || x.Kind == TenderKind.Wic)))
        {
            // External records have no cashier of their own, so they use the sale's cashier and
            // the tender's acceptance time.
            Identity(sale.Header, entry.OperationId, sale.Header.Cashier, entry.AcceptedAt, targetId, HasIntegratedOperations(sale));
            // The amount must be positive, at most 999999.99, and unchanged by two-decimal
            // Pos01Calculator.Numeric. Its OperationId must not also appear as a PINPAD or eWIC
            // operation.
            if (entry.Amount <= 0 || entry.Amount > 999999.99m
                || entry.Amount != Pos01Calculator.Numeric(entry.Amount, 2) ||
                (sale.Header.JalreraPayments?.Any(x => x.Id == entry.OperationId) ?? false) ||
                (sale.Header.EwicPayments?.Any(x => x.Id == entry.OperationId) ?? false))
                throw new SaleConflictException("The external payment record conflicts with its amount or a terminal operation.");
            // External records use the caller's invoice, or the local reference if none is given,
            // rather than a per-operation invoice.
            var documentInvoice = Invoice(sale.Header, invoice);
            // A negative sale total makes the slip print as a return.
            var returned = sale.Header.Tenders.SaleTotal < 0;
            var slipText = FoxProVoucherLayout.FormatExternal(
                entry, sale.Header.Station, sale.Header.Cashier, documentInvoice, returned, 0) +
                RestaurantTipSuggestions.Card(entry.RestaurantTipContext, entry.Amount, 0m);
            receipts.Add(new ReceiptDocument(
                entry.OperationId, sale.Header.SaleId, entry.OperationId, sale.Header.Station, sale.Header.Cashier,
                targetId, documentInvoice, ReceiptDocumentKind.Card, entry.AcceptedAt, entry.Amount,
                "EXTERNAL PAYMENT RECORD", slipText, "", "", "", 1, false) { Format = cardFormat });
        }
        // This check catches duplicate ids across all three sources, for example two tenders that
        // share an OperationId.
        if (receipts.Select(x => x.Id).Distinct().Count() != receipts.Count)
            throw new SaleConflictException("Two card vouchers share a payment identity.");
        // Sorting by creation time and then by Id gives a stable order, even when two operations
        // share a timestamp.
        return receipts.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToArray();
    }

    /// <summary>Reconstructs the commercial receipt from an immutable, idempotent completed sale record.</summary>
    public static ReceiptDocument Sale(SaleSnapshot sale, CommercialSalePosting? posting, ReceiptFormatProfile? format = null)
    {
        // A null posting is allowed and yields a local sale record; a non-null posting must
        // already be completed.
        if (posting is not null && posting.State != SalePostingState.Completed)
            throw new SaleConflictException("Confirm the commercial posting before saving its final sale receipt.");
        return PaidSale(sale, posting, format);
    }

    /// <summary>Builds the immutable legal receipt only after PINPAD and eWIC have called the ledger PAID.</summary>
    public static ReceiptDocument PaidSale(SaleSnapshot sale, CommercialSalePosting? posting, ReceiptFormatProfile? format = null)
    {
        var completed = CompletedSale.Read(sale);
        // The posted snapshot and the given snapshot are compared through their JSON
        // serializations. Any difference in a serialized field rejects the receipt.
        if (posting is not null && JsonSerializer.Serialize(posting.Sale.Snapshot) != JsonSerializer.Serialize(sale))
            throw new SaleConflictException("The printable receipt differs from its frozen paid sale.");
        // With no posting, the target is empty, the invoice falls back to the local reference, and
        // the time comes from the sale's completion.
        var targetId = posting?.Receipt.TargetId ?? "";
        var invoice0 = posting?.Receipt.Invoice ?? "";
        var receiptTime = posting?.Receipt.ReceiptTime ?? completed.CompletedAt;
        Identity(sale.Header, sale.Header.SaleId, sale.Header.Cashier, receiptTime, targetId, HasIntegratedOperations(sale));
        if (posting is not null) CommercialSaleRules.Validate(posting.Sale, posting.Receipt);
        var invoice = Invoice(sale.Header, invoice0);
        var kind = ReceiptDocumentKind.Sale;
        // The caption is LOCAL SALE RECORD without a posting, RETURN RECEIPT for a posted refund,
        // and SALE RECEIPT otherwise.
        var receiptNumber = posting is null ? "LOCAL SALE RECORD" : completed.IsRefund ? "RETURN RECEIPT" : "SALE RECEIPT";
        format ??= new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        // The formatter gets the raw posted invoice, which may be empty, while the document stores
        // the resolved invoice. The final flag marks the receipt as local when there is no
        // posting.
        var document = new ReceiptDocument(
            sale.Header.SaleId, sale.Header.SaleId, null, sale.Header.Station, sale.Header.Cashier, targetId,
            invoice, kind, receiptTime, completed.Totals.Total, receiptNumber,
            FoxProSaleReceipt.Format(sale, format, invoice0, receiptTime, false, posting is null), "", "", "", 1, false) { Format = format };
        // An issued store credit is attached to the posted sale receipt as its own record.
        if (posting is not null && sale.Header.StoreCredit is { Issue: true } issued && StoreCredits.Applied(sale) > 0)
        {
            // Both the recorded credit amount and its printed text use the applied store credit
            // amount.
            var effective = StoreCredits.Applied(sale);
            document = document with { IssuedStoreCredit = new ReceiptStoreCredit(
                issued.Code, effective,
                FoxProSaleReceipt.StoreCredit(document, issued.Code, effective)) };
        }
        return document;
    }

    /// <summary>Reconstructs an unpaid draft cancellation without altering the original sale.</summary>
    public static ReceiptDocument Cancellation(SaleSnapshot previous, Guid operationId, DateTimeOffset at, string targetId, string invoice, ReceiptFormatProfile? format = null)
    {
        // The cancellation gets its own operation id; the sale keeps its own SaleId.
        Identity(previous.Header, operationId, previous.Header.Cashier, at, targetId, HasIntegratedOperations(previous));
        SuspendedSaleRules.RequireUnpaid(previous);
        // A draft with lines is refused when a PINPAD payment from Pending up to, but not
        // including, Declined is not voided, or when an eWIC payment is unresolved or applied. A
        // draft with no lines skips this check.
        if (previous.Lines.Count != 0 && ((previous.Header.JalreraPayments?.Any(x => x.State is >= JalreraPaymentState.Pending and < JalreraPaymentState.Declined &&
            !JalreraPaymentVoids.IsVoided(previous, x.Id)) == true) ||
            previous.Header.EwicPayments?.Any(x => EwicPayments.Unresolved(x.State) || x.State == EwicPaymentState.Applied) == true))
            throw new SaleConflictException("Only an unpaid draft without unresolved card payments can receive a cancellation receipt.");
        var documentInvoice = Invoice(previous.Header, invoice);
        // The total is computed from the unpaid lines, so it reflects the draft as it stood.
        var totals = Pos01Calculator.UnpaidTotals(previous.Lines);
        format ??= new ReceiptFormatProfile(0, 0, 0, "TAX 1", "TAX 2", "TAX 3", "TAX 4", "TAX 5", 0, "");
        // The formatter receives true as its cancellation flag, with the caller's raw invoice,
        // which may be empty.
        return new ReceiptDocument(
            operationId, previous.Header.SaleId, null, previous.Header.Station, previous.Header.Cashier,
            targetId, documentInvoice, ReceiptDocumentKind.Cancellation, at, totals.Total,
            "CANCELLED / NOT A SALE", FoxProSaleReceipt.Format(previous, format, invoice, at, true, false), "", "", "", 1, false) { Format = format };
    }
}
