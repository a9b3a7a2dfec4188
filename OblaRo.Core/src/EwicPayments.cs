/*
 * Runs one eWIC payment on a sale snapshot as a state machine, where each step returns a new
 * snapshot with Revision raised by one. Begin validates the request and appends it in
 * AuthorizationPending. RecordAuthorization maps the terminal's card check onto a state.
 * PreparePayment or CancelReview follow from Authorized, and Record stores the basket payment
 * result. Apply turns an Approved result into a tender entry and rewritten lines, and
 * ValidateCompleted later checks both against the stored approval. Require lets only the single
 * unresolved operation advance, and only from the states each step names, so calls made out of
 * order throw SaleConflictException.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public static class EwicPayments
{
    /// <summary>
    /// Approved counts as unresolved until Apply moves it to Applied. Declined, Cancelled,
    /// ReviewCancelled and Applied free the sale for another payment.
    /// </summary>
    public static bool Unresolved(EwicPaymentState state)
    {
        return state is EwicPaymentState.AuthorizationPending or EwicPaymentState.UncertainAuthorization
            or EwicPaymentState.Authorized or EwicPaymentState.PaymentPending
            or EwicPaymentState.UncertainPayment or EwicPaymentState.Approved;
    }
    /// <summary>
    /// SingleOrDefault throws if two unresolved operations exist, so the code relies on Begin
    /// refusing a second one while one is pending. A null list yields null.
    /// </summary>
    public static EwicPaymentOperation? Pending(SaleSnapshot sale)
    {
        return sale.Header.EwicPayments?
            .SingleOrDefault(x => Unresolved(x.State));
    }
    /// <summary>
    /// The `== true` turns the null result of a missing list into false.
    /// </summary>
    public static bool HasApplied(SaleSnapshot sale)
    {
        return sale.Header.EwicPayments?
            .Any(x => x.State == EwicPaymentState.Applied) == true;
    }
    /// <summary>
    /// Identity problems throw ArgumentException, and catalog or basket problems throw
    /// InvalidOperationException. PreparePayment runs this again on the replacement basket, so the
    /// same limits hold in both phases.
    /// </summary>
    public static void ValidateRequest(EwicPaymentOperation operation)
    {
        operation.Terminal.Validate();
        operation.Program.Validate();
        var catalog = operation.Catalog;
        // For example, EcrReference "AB12" passes and "AB-12" fails because '-' is neither an
        // ASCII letter nor a digit. TargetId must be exactly 64 hex characters, Invoice exactly 11
        // characters, and LastFour four digits.
        if (operation.Id == Guid.Empty ||
            operation.EcrReference.Length is < 1 or > 30 ||
            operation.EcrReference.Any(c => !char.IsAsciiLetterOrDigit(c)) ||
            operation.Invoice.Length != 11 ||
            operation.Cashier <= 0 ||
            operation.CreatedAt == default ||
            operation.LastFour.Length != 4 ||
            operation.TargetId.Length != 64 ||
            operation.TargetId.Any(c => !Uri.IsHexDigit(c)) ||
            operation.LastFour.Any(c => !char.IsAsciiDigit(c)))
            throw new ArgumentException("The eWIC payment identity is incomplete.");
        EwicProgram.Resolve([operation.Program], operation.Bin);
        // The catalog must carry the same program, vendor and BIN list as the operation and must
        // have items and categories. Only the shape of Sha256 is checked here, as 64 hex
        // characters.
        if (catalog.ProgramId != operation.Program.Id ||
            catalog.VendorId != operation.Program.VendorId ||
            catalog.BinList != operation.Program.BinList ||
            catalog.ItemCount <= 0 || catalog.CategoryCount <= 0 ||
            catalog.Sha256.Length != 64 || catalog.Sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("No verified APL catalog is available for this BIN. The payment was not sent.");
        // Comparing the distinct LineId count with the item count rejects a line allocated twice.
        // Two allocations on one LineId give 1 against 2.
        if (operation.Basket.Items.Count is < 1 or > 50 ||
            operation.Basket.Total <= 0 ||
            operation.Basket.Items.Select(x => x.LineId).Distinct().Count() != operation.Basket.Items.Count)
            throw new InvalidOperationException("Select between 1 and 50 eligible eWIC items.");
        foreach (var allocation in operation.Basket.Items)
        {
            // Each item needs Indicator "0" or "1", a UPC of 1–16 digits, a price in (0, 9999.99]
            // and a quantity in (0, 999.99]. A price or quantity that Numeric(…, 2) would change
            // is rejected.
            if (allocation.LineId == Guid.Empty ||
                allocation.Item.Indicator is not("0" or "1") ||
                allocation.Item.Upc.Length is < 1 or > 16 ||
                allocation.Item.Upc.Any(c => !char.IsAsciiDigit(c)) ||
                allocation.Price <= 0 || allocation.Price > 9999.99m ||
                allocation.Quantity <= 0 || allocation.Quantity > 999.99m ||
                allocation.Price != Pos01Calculator.Numeric(allocation.Price, 2) ||
                allocation.Quantity != Pos01Calculator.Numeric(allocation.Quantity, 2))
                throw new InvalidOperationException("An eWIC item does not fit the terminal's amount or quantity limits.");
        }
        // Separate lines that share indicator, UPC and price are summed against the same limit.
        // Quantities of 600 and 400.5 pass one by one but total 1000.5 and are rejected.
        foreach (var group in operation.Basket.Items.GroupBy(x => (x.Item.Indicator, x.Item.Upc, x.Price)))
            if (group.Sum(x => x.Quantity) > 999.99m)
                throw new InvalidOperationException("The combined eWIC quantity exceeds the terminal limit.");
    }
    /// <summary>
    /// Checks run from the request's shape to the sale's state, then other payments, then reuse,
    /// then the balance. The sale record is copied with `with`, not changed.
    /// </summary>
    public static SaleSnapshot Begin(SaleSnapshot sale, EwicPaymentOperation operation)
    {
        ValidateRequest(operation);
        // With no tender ledger the lifted comparison `null < 0m` is false, so a missing ledger
        // does not count as a refund.
        if (sale.Header.TransactionType != TransactionType.Sale || sale.Header.Tenders?.SaleTotal < 0m)
            throw new InvalidOperationException("eWIC does not support refunds. Use Void / Reversal for the original approved transaction.");
        // Received cash, any unresolved eWIC or Jalrera payment, an eWIC already applied, or
        // active department cash or coupons all block a start. A sale can therefore carry at most
        // one applied eWIC.
        if (sale.Header.Status is not ("Open" or "Tendering") ||
            sale.Header.TransactionType != TransactionType.Sale ||
            (sale.Header.Cash?.Received ?? 0) > 0 || Pending(sale) is not null ||
            JalreraPayments.Pending(sale) is not null || HasApplied(sale) ||
            DepartmentCash.HasActive(sale) || DepartmentCoupons.HasActive(sale))
            throw new InvalidOperationException("Finish the current payment before starting eWIC.");
        if (ExternalWicPayments.HasApplied(sale))
            throw new InvalidOperationException("WIC is already recorded externally. Complete the remaining balance using another payment method.");
        // eWIC must come before EBT Food, so any applied EBT Food payment stops eWIC.
        if (EbtFoodPayments.HasApplied(sale))
            throw new InvalidOperationException("Use eWIC before EBT Food. Complete the remaining balance with another payment method.");
        // A reused Id or EcrReference, or an operation that already holds responses, throws
        // SaleConflictException rather than InvalidOperationException.
        if (operation.State != EwicPaymentState.AuthorizationPending ||
            operation.Response is not null || operation.AuthorizationResponse is not null ||
            sale.Header.EwicPayments?.Any(x => x.Id == operation.Id || x.EcrReference == operation.EcrReference) == true)
            throw new SaleConflictException("This eWIC request has already been used.");
        var due = DualPricing.Due(sale, TenderKind.Ewic);
        if (operation.Basket.Total > due)
            throw new InvalidOperationException("The eWIC basket exceeds the unpaid sale balance.");
        // Each allocation must still point at a live line: Borrador and Refund zero, amount no
        // larger than Priceext. Quantity is checked against Cant except for "$$$" units, which are
        // limited by amount alone.
        foreach (var allocation in operation.Basket.Items)
        {
            var line = sale.Lines.SingleOrDefault(x => x.LineId == allocation.LineId);
            if (line is null || line.Borrador != 0 || line.Refund != 0 ||
                allocation.Amount > line.Priceext ||
                (allocation.Item.Unit != "$$$" && allocation.Quantity > line.Cant))
                throw new SaleConflictException("The eWIC basket no longer matches the sale. Recalculate it before sending.");
        }
        ValidatePaymentBalance(sale, operation.Basket);
        // OriginalLines is captured here. Apply compares its fingerprint with the current lines,
        // so any line edit after Begin blocks Apply. PreparePayment uses these lines to find
        // barcodes.
        operation = operation with { OriginalLines = sale.Lines.ToArray() };
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                Status = "EwicPending",
                EwicPayments = (sale.Header.EwicPayments ?? []).Append(operation).ToArray()
            }
        };
    }
    /// <summary>
    /// UncertainAuthorization is accepted again so a later answer can settle an uncertain one. Any
    /// state the switch does not name becomes UncertainAuthorization, which keeps the operation
    /// pending.
    /// </summary>
    public static SaleSnapshot RecordAuthorization(
        SaleSnapshot sale, Guid id, EwicAuthorizationResponse response)
    {
        var operation = Require(sale, id, EwicPaymentState.AuthorizationPending, EwicPaymentState.UncertainAuthorization);
        var state = response.Payment.State switch
        {
            JalreraPaymentState.Approved => EwicPaymentState.Authorized,
            JalreraPaymentState.Cancelled or JalreraPaymentState.NotSent => EwicPaymentState.Cancelled,
            JalreraPaymentState.Declined => EwicPaymentState.Declined,
            _ => EwicPaymentState.UncertainAuthorization
        };
        // The response is stored without validation. ValidateAuthorization runs on it in
        // PreparePayment.
        return Replace(sale, operation with { State = state, AuthorizationResponse = response });
    }
    public static void ValidateAuthorization(EwicPaymentOperation operation,
        EwicAuthorizationResponse response)
    {
        var payment = response.Payment;
        ValidateIdentity(operation, payment, operation.AuthorizationEcrReference);
        // The card check must be approved with code "000000" for an amount of exactly 0 or 0.01.
        // It must also match the saved BIN and last four and return at least one benefit.
        if (payment.State != JalreraPaymentState.Approved ||
            payment.Code != "000000" || payment.ApprovedAmount is not 0m and not 0.01m ||
            response.Bin != operation.Bin ||
            payment.LastFour != operation.LastFour ||
            response.Benefits.Count == 0)
            throw new SaleConflictException(
                "The eWIC authorization does not match the selected card. Do not send the basket.");
        ValidateBenefits(response.Benefits);
    }
    public static SaleSnapshot PreparePayment(
        SaleSnapshot sale, Guid id, EwicBasket basket)
    {
        var operation = Require(sale, id, EwicPaymentState.Authorized);
        ValidateAuthorization(operation, operation.AuthorizationResponse!);
        // A missing Expires skips this check. Benefits that expire today still pass, because only
        // dates before today's local date fail.
        if (operation.AuthorizationResponse!.Expires is { } expires &&
            expires < DateOnly.FromDateTime(DateTime.Today))
            throw new InvalidOperationException("The eWIC benefits have expired.");
        // Maps each allocated line's original barcode to its APL item. Allocations sharing a
        // barcode keep the first item, and Single throws if a LineId is missing from
        // OriginalLines.
        var items = operation.Basket.Items.GroupBy(x =>
                operation.OriginalLines.Single(l => l.LineId == x.LineId).Barcode, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First().Item, StringComparer.Ordinal);
        // The expected basket is rebuilt from the card's benefits, and the caller's basket must
        // have the same fingerprint. A basket that differs from what the benefits allow is
        // refused.
        var expected = EwicBenefits.Allocate(sale, items, operation.AuthorizationResponse.Benefits,
            DateOnly.FromDateTime(DateTime.Today));
        if (CommercialSaleRules.Fingerprint(expected) != CommercialSaleRules.Fingerprint(basket))
            throw new SaleConflictException("The reviewed basket does not match the authorized card's benefits.");
        var due = DualPricing.Due(sale, TenderKind.Ewic);
        if (basket.Total > due)
            throw new InvalidOperationException("The authorized eWIC basket exceeds the unpaid sale balance.");
        ValidatePaymentBalance(sale, basket);
        // The reviewed basket replaces the one from Begin, and ValidateRequest then checks it
        // under the same item and amount limits.
        operation = operation with
        {
            Basket = basket,
            State = EwicPaymentState.PaymentPending
        };
        ValidateRequest(operation);
        return Replace(sale, operation);
    }
    public static SaleSnapshot CancelReview(SaleSnapshot sale, Guid id)
    {
        // ReviewCancelled is resolved, so Replace sets Status back to Tendering or Open.
        var operation = Require(sale, id, EwicPaymentState.Authorized);
        return Replace(sale, operation with { State = EwicPaymentState.ReviewCancelled });
    }
    public static SaleSnapshot Record(SaleSnapshot sale, Guid id, EwicPaymentResponse response)
    {
        // UncertainPayment is accepted again so a repeated query can settle the result.
        var operation = Require(sale, id, EwicPaymentState.PaymentPending, EwicPaymentState.UncertainPayment);
        var state = response.Payment.State switch
        {
            JalreraPaymentState.Approved => EwicPaymentState.Approved,
            JalreraPaymentState.Cancelled or JalreraPaymentState.NotSent => EwicPaymentState.Cancelled,
            JalreraPaymentState.Declined => EwicPaymentState.Declined,
            _ => EwicPaymentState.UncertainPayment
        };
        // An approval that fails ValidateApproval is lowered to UncertainPayment instead of
        // throwing. The response is still saved, and the operation stays pending and blocks other
        // payments.
        if (state == EwicPaymentState.Approved)
        {
            try { ValidateApproval(operation, response); }
            catch (SaleConflictException) { state = EwicPaymentState.UncertainPayment; }
        }
        // Keeps earlier item detail. If a first approval with three items was lowered to
        // UncertainPayment and a later answer arrives with no items, the earlier response is kept.
        if (state == EwicPaymentState.UncertainPayment && response.Items.Count == 0 &&
            operation.Response is { Items.Count: > 0 } retained) response = retained;
        return Replace(sale, operation with { State = state, Response = response });
    }
    public static void ValidateApproval(EwicPaymentOperation operation, EwicPaymentResponse response)
    {
        ValidateIdentity(operation, response.Payment, operation.PaymentEcrReference);
        // Codes 000000, 000002 and 000003 are accepted, with an amount in (0, basket total]. BIN
        // and last four are compared only when returned, unless UseSale requires both. Items must
        // be unique and match the basket in count.
        if (response.Payment.State != JalreraPaymentState.Approved ||
            response.Payment.Code is not("000000" or "000002" or "000003") ||
            response.Payment.ApprovedAmount <= 0 || response.Payment.ApprovedAmount > operation.Basket.Total ||
            (response.Bin.Length > 0 && response.Bin != operation.Bin) ||
            (response.Payment.LastFour.Length > 0 && response.Payment.LastFour != operation.LastFour) ||
            (operation.UseSale &&
             (response.Bin != operation.Bin || response.Payment.LastFour != operation.LastFour)) ||
            response.Items.Count != operation.Basket.Items.Count ||
            response.Items.Select(x => x.LineId).Distinct().Count() != response.Items.Count)
            throw new SaleConflictException("The eWIC approval needs review. Do not collect this payment again.");
        foreach (var approved in response.Items)
        {
            var requested = operation.Basket.Items.SingleOrDefault(x => x.LineId == approved.LineId);
            // Each approved item must match its requested item by LineId, indicator, UPC, and
            // requested price and quantity. The approved price and quantity may be lower but never
            // higher. A zero price with a positive quantity fails, and ActionCode is at most five
            // digits, empty allowed.
            if (requested is null || approved.Indicator != requested.Item.Indicator ||
                approved.Upc != requested.Item.Upc ||
                approved.RequestedPrice != requested.Price || approved.RequestedQuantity != requested.Quantity ||
                approved.Price is < 0 || approved.Price > requested.Price ||
                approved.Quantity is < 0 || approved.Quantity > requested.Quantity ||
                approved.Price != Pos01Calculator.Numeric(approved.Price, 2) ||
                approved.Quantity != Pos01Calculator.Numeric(approved.Quantity, 2) ||
                (approved.Price == 0 && approved.Quantity > 0) ||
                approved.ActionCode.Length > 5 || approved.ActionCode.Any(c => !char.IsAsciiDigit(c)))
                throw new SaleConflictException(
                    "PINPAD returned an eWIC item that cannot be matched safely to the requested basket.");
        }
        // The item amounts must add up exactly to ApprovedAmount.
        if (response.Items.Sum(x => x.Amount) != response.Payment.ApprovedAmount)
            throw new SaleConflictException("The approved eWIC items do not equal the terminal total. The payment was preserved for review.");
        ValidateBenefits(response.Benefits);
    }
    /// <summary>
    /// Finds the operation by id instead of through Require, so a repeated call on an Applied
    /// operation returns the sale unchanged.
    /// </summary>
    public static SaleSnapshot Apply(SaleSnapshot sale, Guid id)
    {
        var operation = sale.Header.EwicPayments?.SingleOrDefault(x => x.Id == id) ??
            throw new SaleConflictException("The eWIC operation was not found.");
        if (operation.State == EwicPaymentState.Applied) return sale;
        if (operation.State != EwicPaymentState.Approved || operation.Response is not { } response)
            throw new SaleConflictException("Apply only a saved, confirmed eWIC approval.");
        ValidateApproval(operation, response);
        if (CommercialSaleRules.Fingerprint(operation.OriginalLines) !=
            CommercialSaleRules.Fingerprint(sale.Lines))
            throw new SaleConflictException("The sale changed while PINPAD was processing eWIC.");
        // The total is recomputed from the rewritten lines. A missing ledger is created from that
        // total, and SaleTotal is updated to the reduced amount.
        var lines = sale.Lines.Select(line => ApplyLine(line, operation)).ToArray();
        var total = Pos01Calculator.UnpaidTotals(lines).Total;
        var tenders = (sale.Header.Tenders ?? new TenderLedger(total, [])) with { SaleTotal = total };
        // Compares against Remaining after the lines are rewritten, because the eWIC price changes
        // and tax waivers can lower the balance.
        if (response.Payment.ApprovedAmount > tenders.Remaining)
            throw new SaleConflictException("The approved eWIC amount exceeds the adjusted unpaid balance. Review this sale.");
        // The entry's first argument is the operation id, which ValidateCompleted later matches
        // through OperationId.
        tenders = tenders with
        {
            Entries = tenders.Entries.Append(new TenderEntry(id, TenderKind.Ewic,
                response.Payment.ApprovedAmount, DateTimeOffset.UtcNow, "eWIC")).ToArray()
        };
        // Records a fingerprint of every rewritten line. ValidateCompleted compares these to
        // detect any change after payment.
        operation = operation with
        {
            State = EwicPaymentState.Applied,
            AppliedLineHashes = lines.ToDictionary(x => x.LineId, CommercialSaleRules.Fingerprint)
        };
        // Status and CompletedAt depend on whether the eWIC tender settles the whole balance.
        return sale with { Lines = lines, Header = sale.Header with
        {
            Revision = sale.Header.Revision + 1,
            Status = tenders.Remaining == 0 ? "TenderSettled" : "Tendering",
            EwicSale = 0,
            Tenders = tenders,
            CreditSettlement = false,
            CompletedAt = tenders.Remaining == 0 ? DateTimeOffset.UtcNow : null,
            EwicPayments = sale.Header.EwicPayments.Select(x => x.Id == id ? operation : x).ToArray()
        } };
    }
    /// <summary>
    /// Shows lines as if the basket were fully approved, using the requested price as both
    /// requested and approved price. Lines outside the basket, or with a zero amount, pass through
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<DetailLine> PreviewLines(SaleSnapshot sale, EwicBasket basket)
    {
        // Sale LineIds must be unique because ToDictionary below would throw on duplicates.
        if (sale.Header.TransactionType != TransactionType.Sale ||
            basket.Items.Count > 50 ||
            basket.Items.Select(x => x.LineId).Distinct().Count() != basket.Items.Count ||
            sale.Lines.Select(x => x.LineId).Distinct().Count() != sale.Lines.Count)
            throw new SaleConflictException("The eWIC preview needs a valid sale and unique basket items.");
        var byLine = sale.Lines.ToDictionary(x => x.LineId);
        foreach (var allocation in basket.Items)
        {
            // Stricter than Begin's line check: line quantity and extended price must also be
            // positive, and the price and quantity precision is checked again.
            if (allocation.LineId == Guid.Empty || !byLine.TryGetValue(allocation.LineId, out var line) ||
                line.Borrador != 0 || line.Refund != 0 || line.Cant <= 0 || line.Priceext <= 0 ||
                allocation.Price <= 0 || allocation.Price != Pos01Calculator.Numeric(allocation.Price, 2) ||
                allocation.Quantity <= 0 || allocation.Quantity != Pos01Calculator.Numeric(allocation.Quantity, 2) ||
                allocation.Amount > line.Priceext ||
                (allocation.Item.Unit != "$$$" && allocation.Quantity > line.Cant))
                throw new SaleConflictException("The eWIC basket no longer matches the sale. Recalculate it before sending.");
        }
        var allocations = basket.Items.ToDictionary(x => x.LineId);
        return sale.Lines.Select(line => allocations.TryGetValue(line.LineId, out var allocation) && allocation.Amount > 0
            ? ProjectLine(line, allocation, allocation.Price, allocation.Price, allocation.Quantity)
            : line).ToArray();
    }
    private static void ValidatePaymentBalance(SaleSnapshot sale, EwicBasket basket)
    {
        // The balance uses the projected lines, so tax dropped on WIC-covered lines is taken into
        // account. Projected unpaid 20.00 with 5.00 received leaves 15.00, so a 16.00 basket is
        // rejected.
        var unpaid = Pos01Calculator.UnpaidTotals(PreviewLines(sale, basket)).Total;
        if (basket.Total > unpaid - (sale.Header.Tenders?.Received ?? 0))
            throw new InvalidOperationException(
                "The eWIC basket exceeds the balance after tax adjustments. Remove or adjust the previous payment before sending eWIC.");
    }
    private static DetailLine ApplyLine(DetailLine line, EwicPaymentOperation operation)
    {
        // Uses the terminal's approved price and quantity, with RequestedPrice kept for "$$$"
        // amounts. Lines with no approved item, or a zero approved amount, stay as they were.
        var approved = operation.Response!.Items.SingleOrDefault(x => x.LineId == line.LineId);
        if (approved is null || approved.Amount == 0) return line;
        var allocation = operation.Basket.Items.Single(x => x.LineId == line.LineId);
        return ProjectLine(line, allocation, approved.RequestedPrice, approved.Price, approved.Quantity);
    }
    private static DetailLine ProjectLine(
        DetailLine line, EwicAllocation allocation, decimal requestedPrice,
        decimal approvedPrice, decimal approvedQuantity)
    {
        // For example, take a line with Priceext 10.00 and Cant 2, approved price 4.00 and
        // quantity 1. wicValue is 4.00, amount 5.00, discount 1.00, effective 9.00 and taxable
        // 5.00, so tax is not waived and eligible is 0.5.
        var wicValue = Pos01Calculator.Numeric(approvedPrice * approvedQuantity, 2);
        // "$$$" items take their amount from the requested price. Other items take the part of the
        // line's extended price in proportion to the approved quantity.
        var amount = allocation.Item.Unit == "$$$"
            ? requestedPrice * approvedQuantity
            : Pos01Calculator.Numeric(line.Priceext * approvedQuantity / line.Cant, 2);
        // The discount is floored at zero, so a WIC value above the line's amount never raises the
        // line's price.
        var discount = Math.Max(0, Pos01Calculator.Numeric(amount - wicValue, 2));
        var effective = line.Priceext - discount;
        // Taxable is the part of the effective price left uncovered by WIC.
        var taxable = Math.Max(0, effective - wicValue);
        // Scales each tax rate and tax value by taxable over the original Priceext, at five
        // places, and returns 0 when Priceext is not positive. In the example above every tax
        // field is halved.
        static decimal Tax(decimal value, DetailLine l, decimal taxable) =>
            l.Priceext <= 0 ? 0 : Pos01Calculator.Numeric(value / l.Priceext * taxable, 5);
        // When WIC covers the whole effective price, the tax flags and rates are cleared. With
        // approved quantity 2 in the example, taxable is 0.
        var waived = taxable == 0;
        // The share of the line eWIC covers, capped at 1, is a value ratio for "$$$" and a
        // quantity ratio otherwise. It reduces Tcontdep, so full coverage clears it and half
        // coverage halves it.
        var eligible = allocation.Item.Unit == "$$$"
            ? Math.Min(1m, wicValue / line.Priceext)
            : Math.Min(1m, approvedQuantity / line.Cant);
        return line with
        {
            Priceext = effective, Discount = line.Discount + discount,
            Aplid = allocation.Item.Indicator, Aplno = allocation.Item.Upc,
            Aplcat = allocation.Item.Category, Aplsub = allocation.Item.Subcategory,
            Aplunit = allocation.Item.Unit, Aplvalue = approvedPrice,
            Aplcant = approvedQuantity, Apladj = approvedQuantity,
            Apldstart = allocation.Item.Start, Apldend = allocation.Item.End,
            Aplind = allocation.Item.Broadband ? "1" : "0",
            Aplname = allocation.Item.Name, Aplnoline = 1,
            Aplnte = discount > 0 ? "eWIC price adjustment" : "",
            Wic = 1, Wicvalue = wicValue, Fsvalue = line.Fs == 1 ? taxable : 0,
            Taxable = waived ? 0 : line.Taxable, Taxrate = waived ? 0 : line.Taxrate,
            Tax1 = waived ? 0 : line.Tax1, Tax2 = waived ? 0 : line.Tax2,
            Tax3 = waived ? 0 : line.Tax3, Tax4 = waived ? 0 : line.Tax4,
            Tax5 = waived ? 0 : line.Tax5,
            Taxrate1 = Tax(line.Taxrate1, line, taxable), Taxrate2 = Tax(line.Taxrate2, line, taxable),
            Taxrate3 = Tax(line.Taxrate3, line, taxable), Taxrate4 = Tax(line.Taxrate4, line, taxable),
            Taxrate5 = Tax(line.Taxrate5, line, taxable), Taxvalue1 = Tax(line.Taxvalue1, line, taxable),
            Taxvalue2 = Tax(line.Taxvalue2, line, taxable), Taxvalue3 = Tax(line.Taxvalue3, line, taxable),
            Taxvalue4 = Tax(line.Taxvalue4, line, taxable), Taxvalue5 = Tax(line.Taxvalue5, line, taxable),
            Taxvalue = Tax(line.Taxvalue, line, taxable), Taxable1 = line.Tax1 == 1 ? taxable : 0,
            Taxable2 = line.Tax2 == 1 ? taxable : 0, Taxable3 = line.Tax3 == 1 ? taxable : 0,
            Taxable4 = line.Tax4 == 1 ? taxable : 0, Taxable5 = line.Tax5 == 1 ? taxable : 0,
            Vat = line.Taxable == 0 ? 0 : taxable, Nonvat = line.Taxable == 0 ? effective : wicValue,
            Nonetax = line.Taxable == 0 ? effective : wicValue,
            Tcontdep = Pos01Calculator.Numeric(line.Tcontdep * (1 - eligible), 2)
        };
    }
    /// <summary>
    /// Nothing is checked when there is no Applied operation and no active eWIC tender. Otherwise
    /// refunds are refused, each applied operation is checked again, and the number of tenders must
    /// match.
    /// </summary>
    public static void ValidateCompleted(SaleSnapshot sale)
    {
        if (Pending(sale) is not null)
            throw new SaleConflictException("Resolve the pending eWIC transaction first.");
        var applied = sale.Header.EwicPayments?.Where(x => x.State == EwicPaymentState.Applied)
            .ToArray() ?? [];
        if (applied.Length == 0 && sale.Header.Tenders?.Active.Any(x => x.Kind == TenderKind.Ewic) != true)
            return;
        if (sale.Header.TransactionType != TransactionType.Sale ||
            sale.Header.Tenders?.SaleTotal < 0m ||
            Pos01Calculator.UnpaidTotals(sale.Lines).Total < 0)
            throw new SaleConflictException("eWIC does not support refunds. Review the original transaction through Void / Reversal.");
        foreach (var operation in applied)
        {
            ValidateApproval(operation, operation.Response!);
            // SingleOrDefault throws if two active entries carry the same operation id. A missing
            // entry fails the check because `null != Ewic` is true.
            var entry = sale.Header.Tenders?.Active.SingleOrDefault(x => x.OperationId == operation.Id);
            if (entry?.Kind != TenderKind.Ewic || entry.Amount != operation.Response!.Payment.ApprovedAmount ||
                operation.AppliedLineHashes?.Count != EbtFoodPayments.BeforeExemption(sale).Count ||
                EbtFoodPayments.BeforeExemption(sale).Any(x =>
                    operation.AppliedLineHashes!.GetValueOrDefault(x.LineId) != CommercialSaleRules.Fingerprint(x)))
                throw new SaleConflictException("The eWIC tender or approved sale items changed after payment.");
        }
        // Catches an eWIC tender entry with no Applied operation behind it.
        if ((sale.Header.Tenders?.Active.Count(x => x.Kind == TenderKind.Ewic) ?? 0) != applied.Length)
            throw new SaleConflictException("An eWIC tender has no matching terminal approval.");
    }
    /// <summary>
    /// The caller passes the phase's own reference, AuthorizationEcrReference or
    /// PaymentEcrReference. The terminal serial is compared only when the operation has one, and
    /// any cashback or tip fails.
    /// </summary>
    private static void ValidateIdentity(EwicPaymentOperation operation, JalreraPaymentResponse response, string ecr)
    {
        if (response.EcrReference != ecr || response.Reference.Length is < 1 or > 20 ||
            response.Authorization.Length > 20 ||
            (operation.Terminal.SerialNumber.Length > 0 &&
             response.TerminalSerial != operation.Terminal.SerialNumber) ||
            response.Cashback != 0 || response.Tip != 0)
            throw new SaleConflictException("The terminal response does not match the saved eWIC operation.");
    }
    /// <summary>
    /// Each benefit needs a non-negative balance, a two-digit category and a three-digit
    /// subcategory, with no duplicate pair. For example, "12" with "345" passes, but a repeated
    /// 12/345 pair fails.
    /// </summary>
    private static void ValidateBenefits(IReadOnlyList<EwicBenefit> benefits)
    {
        if (benefits.Any(x => x.Available < 0 || x.Category.Length != 2 || x.Subcategory.Length != 3 ||
                              (x.Category + x.Subcategory).Any(c => !char.IsAsciiDigit(c))) ||
            benefits.Select(x => (x.Category, x.Subcategory)).Distinct().Count() != benefits.Count)
            throw new SaleConflictException("The terminal returned invalid eWIC benefit balances.");
    }
    /// <summary>
    /// An empty pending slot, another id, or a state outside the allowed list all throw. Record
    /// called before PreparePayment, for example, fails here.
    /// </summary>
    private static EwicPaymentOperation Require(
        SaleSnapshot sale, Guid id, params EwicPaymentState[] states)
    {
        var operation = Pending(sale);
        if (operation?.Id != id || !states.Contains(operation.State))
            throw new SaleConflictException("The saved eWIC phase has changed.");
        return operation;
    }
    /// <summary>
    /// Status is derived from the new state: EwicPending while unresolved, otherwise Tendering if
    /// anything was received. A missing ledger gives null &gt; 0, which is false, so Status becomes
    /// Open.
    /// </summary>
    private static SaleSnapshot Replace(SaleSnapshot sale, EwicPaymentOperation operation)
    {
        return sale with { Header = sale.Header with
        {
            Revision = sale.Header.Revision + 1,
            Status = Unresolved(operation.State) ? "EwicPending" :
                sale.Header.Tenders?.Received > 0 ? "Tendering" : "Open",
            EwicPayments = sale.Header.EwicPayments.Select(x => x.Id == operation.Id ? operation : x).ToArray()
        } };
    }
}
