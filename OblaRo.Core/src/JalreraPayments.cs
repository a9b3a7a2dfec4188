/*
 * Runs one PINPAD card payment at a time on a sale, and each step returns a new SaleSnapshot
 * instead of changing the one passed in. Begin checks the request, appends a Pending operation and
 * sets Status to JalreraPending. Record stores the terminal's result, and Apply turns an approved
 * result into a tender. ContinueUnconfirmed and RemoveUnpaid settle an uncertain result by cashier
 * decision. The steps share only Header.JalreraPayments, Header.Status and the operation Id, and
 * Pending finds the one operation still open. ValidateCompleted rechecks a finished sale: no open
 * payment or void, and every electronic tender matched to an applied approval.
 */
namespace OblaRo.Core;

public static class JalreraPayments
{
    /// <summary>
    /// Lets selling resume while an uncertain result stays on record. The operation becomes
    /// ContinuedUnconfirmed, which Pending still returns, so Begin and ValidateCompleted stay
    /// blocked. Status goes back to Tendering when tenders were already received, otherwise to
    /// Open. A continuation is accepted only once, because a second call finds Continuation already
    /// set.
    /// </summary>
    public static SaleSnapshot ContinueUnconfirmed(
        SaleSnapshot sale,
        Guid id,
        JalreraUnconfirmedContinuation continuation)
    {
        var operation = Pending(sale) ?? throw new SaleConflictException("There is no pending PINPAD attempt.");
        // CodePay charges are never continued this way; the cashier is told to query the original
        // reference rather than risk charging twice.
        if (operation.Terminal.CodePay is not null)
            throw new SaleConflictException(
                "The CodePay payment remains unconfirmed. Query its original reference before collecting again.");
        // Rejects a mismatched id, any state other than Uncertain or ContinuedUnconfirmed, an
        // operation already continued or removed, an empty continuation id, a cashier number of
        // zero or less, or a time before the operation was created. It also rejects any tender
        // already tied to this operation, since that means the payment was applied.
        if (operation.Id != id ||
            operation.State is not (JalreraPaymentState.Uncertain or JalreraPaymentState.ContinuedUnconfirmed) ||
            operation.Continuation is not null ||
            operation.Removal is not null ||
            continuation.Id == Guid.Empty ||
            continuation.Cashier <= 0 ||
            continuation.At < operation.CreatedAt ||
            sale.Header.Tenders?.Entries.Any(x => x.OperationId == id) == true)
            throw new SaleConflictException("An approved or applied payment cannot be continued as unconfirmed.");
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                Status = sale.Header.Tenders?.Received > 0 ? "Tendering" : "Open",
                JalreraPayments = sale.Header.JalreraPayments.Select(x => x.Id == id
                        ? x with
                        {
                            State = JalreraPaymentState.ContinuedUnconfirmed,
                            Continuation = continuation
                        }
                        : x).ToArray()
            }
        };
    }

    /// <summary>
    /// True only for a non-CodePay operation that Record left Uncertain and that has no removal
    /// yet. Its saved response must also be Uncertain, approve nothing, and carry none of the three
    /// codes that ValidateApproval accepts as approvals. Example: an Uncertain response with
    /// ApprovedAmount 0 and code "000002" is refused, because that code counts as an approval
    /// there.
    /// </summary>
    public static bool CanRemoveUnpaid(JalreraPaymentOperation operation) =>
        operation.Terminal.CodePay is null &&
        operation.State == JalreraPaymentState.Uncertain &&
        operation.Removal is null &&
        operation.Response is
        {
            State: JalreraPaymentState.Uncertain,
            ApprovedAmount: 0
        } response &&
        response.Code is not ("000000" or "000002" or "000003");

    public static SaleSnapshot RemoveUnpaid(
        SaleSnapshot sale,
        Guid id,
        JalreraPendingRemoval removal)
    {
        var operation = Pending(sale) ?? throw new SaleConflictException("There is no pending PINPAD payment.");
        // Beyond CanRemoveUnpaid, the cashier must have confirmed that no charge was made. The
        // removal needs a non-empty id, a positive cashier number and a set time no earlier than
        // creation. No tender may reference the operation.
        if (operation.Id != id || !CanRemoveUnpaid(operation) ||
            removal.Id == Guid.Empty || removal.Cashier <= 0 ||
            removal.At == default || removal.At < operation.CreatedAt || !removal.NoChargeConfirmed ||
            sale.Header.Tenders?.Entries.Any(x => x.OperationId == id) == true)
            throw new SaleConflictException(
                "Only an unresolved, unapplied payment can be removed after confirming no charge.");
        // RemovedUnpaid is outside the states Pending matches, and Status returns to Open or
        // Tendering, so a new Begin can start.
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                Status = sale.Header.Tenders?.Received > 0 ? "Tendering" : "Open",
                JalreraPayments = sale.Header.JalreraPayments.Select(x => x.Id == id
                        ? x with
                        {
                            State = JalreraPaymentState.RemovedUnpaid,
                            Removal = removal
                        }
                        : x).ToArray()
            }
        };
    }

    /// <summary>
    /// Only these kinds go through the PINPAD: Begin rejects any other kind, and ValidateCompleted
    /// checks only tenders of these kinds.
    /// </summary>
    public static bool Electronic(TenderKind kind) => kind is TenderKind.Debit or TenderKind.Credit
        or TenderKind.Gift or TenderKind.EbtFood;

    /// <summary>
    /// SingleOrDefault throws if more than one operation is open; Begin prevents that by refusing
    /// to start while one is open. A null payment list yields null.
    /// </summary>
    public static JalreraPaymentOperation? Pending(SaleSnapshot sale) => sale.Header.JalreraPayments?.SingleOrDefault(x =>
        x.State is JalreraPaymentState.Pending or JalreraPaymentState.Uncertain
            or JalreraPaymentState.ContinuedUnconfirmed);

    public static SaleSnapshot Begin(SaleSnapshot sale, JalreraPaymentOperation operation)
    {
        operation.Terminal.Validate();
        if (operation.Terminal.CodePay is not null) CodePayPayments.ValidateNew(operation);
        // The request must be a fresh Pending operation with no response, an ECR reference of 1 to
        // 32 characters and a set creation time.
        if (!Electronic(operation.Kind) || operation.Id == Guid.Empty ||
            operation.EcrReference.Length is < 1 or > 32 ||
            operation.State != JalreraPaymentState.Pending ||
            operation.Response is not null || operation.CreatedAt == default)
            throw new ArgumentException("The PINPAD payment request is invalid.");
        // Only one terminal transaction may run across card and eWIC payments, and only while the
        // sale is Open or Tendering.
        if (Pending(sale) is not null || EwicPayments.Pending(sale) is not null ||
            sale.Header.Status is not ("Open" or "Tendering"))
            throw new SaleConflictException("Review the pending payment before starting another transaction.");
        // Checks every earlier operation, including finished ones, so an Id or ECR reference is
        // never reused within the sale.
        if (sale.Header.JalreraPayments?.Any(x => x.Id == operation.Id || x.EcrReference == operation.EcrReference) ==
            true)
            throw new SaleConflictException("This PINPAD reference has already been used.");
        var due = DualPricing.Due(sale, operation.Kind);
        // Refund must match the sign of the amount due for this kind: a due of -12.40 needs Refund
        // true, and a due of 12.40 needs it false.
        if (operation.Refund != due < 0) throw new SaleConflictException("The payment direction changed.");
        SaleTips.Validate(operation.Tip);
        // An included tip must be positive and equal the saved order tip. A positive card tip
        // cannot sit beside a positive order tip unless it is marked included, so the gratuity is
        // not charged twice.
        if (operation.TipIncluded && (operation.Tip <= 0 || operation.Tip != sale.Header.OrderTip) ||
            operation.Tip > 0 && sale.Header.OrderTip > 0 && !operation.TipIncluded)
            throw new SaleConflictException("The card tip does not match the saved order tip.");
        // The part of Amount that is tip and not sale. Example: due 50.00 and Tip 8.00 not
        // included give saleDue 8.00, so Amount must be 58.00 and 50.00 goes to the sale. With
        // TipIncluded, saleDue is 0 and Amount must equal due.
        var saleDue = operation.TipIncluded ? 0 : operation.Tip;
        // A tipped payment must be a debit or credit sale that pays the whole unpaid order at
        // once, with no earlier tender or cash, and at most 999999.99.
        if (operation.Tip > 0 && (operation.Kind is not (TenderKind.Debit or TenderKind.Credit) ||
                                  operation.Refund || sale.Header.Tenders?.Received > 0 ||
                                  sale.Header.Cash?.Received > 0 || operation.Amount != due + saleDue ||
                                  operation.Amount > 999999.99m))
            throw new SaleConflictException("A tip requires a full credit-card payment of this unpaid order.");
        // The returned snapshot is discarded, so no tender is recorded here; Apply adds the tender
        // once the terminal approves.
        TenderCheckout.AcceptManual(sale, operation.Id, operation.Kind, operation.Amount - saleDue, operation.CreatedAt, true);
        sale = RestaurantSplitPayments.Allocate(
            sale,
            operation.Id,
            operation.Kind,
            operation.Amount - saleDue).Sale;
        // The tip context is taken from the allocated sale with the full Amount, tip included.
        operation = operation with
        {
            RestaurantTipContext = RestaurantTipSuggestions.Capture(
                sale,
                operation.Kind,
                operation.Amount,
                operation.Tip)
        };
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1, Status = "JalreraPending",
                JalreraPayments = [.. sale.Header.JalreraPayments ?? [], operation]
            }
        };
    }

    /// <summary>
    /// Can be called again while the operation stays open, and each call replaces the saved
    /// response. An approved result is checked here and again in Apply.
    /// </summary>
    public static SaleSnapshot Record(SaleSnapshot sale, Guid id, JalreraPaymentResponse response)
    {
        var operation = Pending(sale) ?? throw new SaleConflictException("There is no pending PINPAD transaction.");
        if (operation.Id != id || operation.State == JalreraPaymentState.Approved)
            throw new SaleConflictException("Apply the saved terminal response before continuing.");
        // States that no terminal reports, such as Pending, Applied, ContinuedUnconfirmed or
        // RemovedUnpaid, are refused here.
        if (response.State is not (JalreraPaymentState.Approved or JalreraPaymentState.Uncertain or JalreraPaymentState.NotSent
            or JalreraPaymentState.Declined or JalreraPaymentState.Cancelled or JalreraPaymentState.Failed))
            throw new ArgumentException("The PINPAD response is invalid.");
        // Without this check, a later NotSent result would overwrite the Uncertain state of a
        // CodePay charge.
        if (operation.Terminal.CodePay is not null && operation.State == JalreraPaymentState.Uncertain &&
            response.State == JalreraPaymentState.NotSent)
            throw new SaleConflictException(
                "A later connection failure cannot clear an unconfirmed CodePay charge.");
        // A declined or cancelled CodePay result is checked against the terminal, the ECR
        // reference and a transaction type code, "3" for refunds and "1" otherwise, before it is
        // stored.
        if (operation.Terminal.CodePay is { } codePayTerminal &&
            response.State is JalreraPaymentState.Declined or JalreraPaymentState.Cancelled)
            CodePayPayments.ValidateClosedFailure(
                codePayTerminal,
                operation.EcrReference,
                operation.Refund ? "3" : "1",
                response);
        if (response.State == JalreraPaymentState.Approved) ValidateApproval(operation, response);
        // A result that was not sent or is uncertain keeps the sale in JalreraPending. Declined,
        // cancelled or failed results release the sale back to Open or Tendering.
        var pending = response.State is JalreraPaymentState.NotSent or JalreraPaymentState.Uncertain;
        return sale with
        {
            Header = sale.Header with
            {
                Revision = sale.Header.Revision + 1,
                Status = pending ? "JalreraPending" :
                    sale.Header.Tenders?.Received > 0 ? "Tendering" : "Open",
                JalreraPayments = sale.Header.JalreraPayments.Select(x => x.Id == id
                        ? x with { State = response.State, Response = response }
                        : x).ToArray()
            }
        };
    }

    /// <summary>
    /// Searches all operations rather than calling Pending, because an Approved operation is not
    /// among the states Pending matches.
    /// </summary>
    public static SaleSnapshot Apply(SaleSnapshot sale, Guid id)
    {
        var operation = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == id) ??
                        throw new SaleConflictException("The saved PINPAD approval was not found.");
        // Calling Apply again after success returns the sale unchanged, so the tender is not added
        // twice.
        if (operation.State == JalreraPaymentState.Applied) return sale;
        if (operation.State != JalreraPaymentState.Approved || operation.Response is not { } response)
            throw new SaleConflictException("The terminal has not confirmed this payment.");
        ValidateApproval(operation, response);
        if (operation.TipIncluded && operation.Tip != sale.Header.OrderTip)
            throw new SaleConflictException("The saved order tip changed while payment was pending.");
        // Status and the Applied state are set before AcceptManual runs, so that call receives a
        // sale that is no longer JalreraPending.
        sale = sale with
        {
            Header = sale.Header with
            {
                Status = sale.Header.Tenders?.Received > 0 ? "Tendering" : "Open",
                JalreraPayments = sale.Header.JalreraPayments.Select(x => x.Id == id
                        ? x with { State = JalreraPaymentState.Applied }
                        : x).ToArray()
            }
        };
        // The tender uses the approved amount, which can be below the requested amount for an
        // untipped partial approval. It also stamps the time of applying rather than the creation
        // time.
        var result = TenderCheckout.AcceptManual(sale, id, operation.Kind, response.ApprovedAmount,
            DateTimeOffset.UtcNow, true);
        // Sets the Applied payment list again on AcceptManual's result, so the operation ends
        // Applied whatever list that call returns.
        return result with
        {
            Header = result.Header with
            {
                JalreraPayments = sale.Header.JalreraPayments.Select(x => x.Id == id
                        ? x with { State = JalreraPaymentState.Applied }
                        : x).ToArray()
            }
        };
    }

    /// <summary>
    /// CodePayPayments checks CodePay approvals in full; the rules below cover the other terminals.
    /// </summary>
    public static void ValidateApproval(JalreraPaymentOperation operation, JalreraPaymentResponse response)
    {
        if (operation.Terminal.CodePay is not null)
        {
            CodePayPayments.ValidateApproval(operation, response);
            return;
        }
        if (response.CodePay is not null)
            throw new SaleConflictException("The payment provider does not match the saved request.");
        // Example: an untipped Amount of 50.00 may be approved for 30.00, but an Amount of 58.00
        // with Tip 8.00 must be approved for exactly 58.00 with a response tip of 8.00. The
        // terminal must return the same ECR reference, and the serial number is compared only when
        // one is configured.
        if (response.Code is not ("000000" or "000002" or "000003") ||
            response.ApprovedAmount <= 0 || response.ApprovedAmount > operation.Amount ||
            response.ApprovedAmount != Pos01Calculator.Numeric(response.ApprovedAmount, 2) ||
            response.Cashback != 0 || response.Tip != operation.Tip ||
            operation.Tip < 0 || operation.Tip != Pos01Calculator.Numeric(operation.Tip, 2) ||
            operation.TipIncluded && operation.Tip <= 0 ||
            operation.Tip > 0 && (operation.Kind is not (TenderKind.Debit or TenderKind.Credit)
                                  || operation.Refund || response.ApprovedAmount != operation.Amount ||
                                  operation.Tip >= operation.Amount) ||
            string.IsNullOrWhiteSpace(response.Reference) || response.EcrReference != operation.EcrReference ||
            operation.Terminal.SerialNumber.Length > 0 &&
            response.TerminalSerial != operation.Terminal.SerialNumber)
            throw new SaleConflictException("The terminal response needs review before applying it to this sale. Do not collect the payment again.");
    }

    public static void ValidateCompleted(SaleSnapshot sale)
    {
        // A sale cannot complete while a card payment or a void is still open.
        if (Pending(sale) is not null || JalreraPaymentVoids.Pending(sale) is not null)
            throw new SaleConflictException("Resolve the pending PINPAD transaction first.");
        foreach (var voided in sale.Header.JalreraVoids?.Where(x => x.State == JalreraVoidState.Applied) ?? [])
            JalreraPaymentVoids.IsVoided(sale, voided.OriginalPaymentId);
        foreach (var tender in sale.Header.Tenders?.Active.Where(x => Electronic(x.Kind)) ?? [])
        {
            var operation = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == tender.OperationId);
            // An external-interface tender passes only when NoInterface holds, no PINPAD operation
            // shares its id, and it has an accept time. Any other recorded interface fails.
            if (tender.ExternalInterface is { } recordedInterface)
            {
                if (ExternalCardPayments.NoInterface(recordedInterface) && operation is null &&
                    tender.AcceptedAt != default)
                    continue;
                throw new SaleConflictException("This external payment has an invalid interface confirmation.");
            }
            // The operation must be Applied, have the same kind as the tender, and have an
            // approved amount equal to the tender amount. It must then pass the same approval and
            // order-tip checks as Apply.
            if (operation is not
                {
                    State: JalreraPaymentState.Applied,
                    Response: { } response
                } ||
                operation.Kind != tender.Kind || response.ApprovedAmount != tender.Amount)
                throw new SaleConflictException("This electronic tender has no matching PINPAD approval.");
            ValidateApproval(operation, response);
            if (operation.TipIncluded && operation.Tip != sale.Header.OrderTip)
                throw new SaleConflictException("The saved order gratuity does not match its approval.");
        }
    }
}
