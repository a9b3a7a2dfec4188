/*
 * Carries a card payment cancellation (VOID) through a sale. Begin opens a pending void against an
 * applied Credit or Debit approval, and Record stores each terminal answer, more than once while
 * the result is Uncertain. Apply then cancels the tender entry once a saved approval exists, and
 * Receipt prints the outcome. Each step returns a new SaleSnapshot rather than changing the one
 * passed in. ValidateApproval is the shared check that IsVoided, Record, Apply and Receipt run
 * against a saved approval.
 */
namespace OblaRo.Core;

/// <summary>
/// Copies the original approval's reference, ECR reference, kind, amount and terminal so later
/// steps can check that the original payment has not changed since the void was requested.
/// </summary>
public sealed record JalreraPaymentVoidOperation(
    Guid Id,
    Guid OriginalPaymentId,
    string EcrReference,
    TenderKind Kind,
    decimal Amount,
    string OriginalReference,
    string OriginalEcrReference,
    string Invoice,
    int Cashier,
    JalreraTerminalSettings Terminal,
    DateTimeOffset CreatedAt,
    JalreraVoidState State = JalreraVoidState.Pending,
    JalreraPaymentResponse? Response = null)
{
    /// <summary>
    /// Omitted from JSON while zero. Begin sets it to the original tip only when the terminal is
    /// CodePay.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public decimal CodePayOriginalTip { get; init; }
}

public static class JalreraPaymentVoids
{
    /// <summary>
    /// Returns true only for a void in the Applied state whose saved data still agrees with the
    /// original payment and its voided tender entry. Any disagreement throws instead of returning
    /// false.
    /// </summary>
    public static bool IsVoided(SaleSnapshot sale, Guid originalPaymentId)
    {
        // SingleOrDefault throws if two Applied voids name the same payment, so duplicates surface
        // as an exception.
        var operation = sale.Header.JalreraVoids?.SingleOrDefault(x => x.OriginalPaymentId == originalPaymentId && x.State == JalreraVoidState.Applied);
        if (operation is null)
            return false;
        var original = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == originalPaymentId);
        var entry = sale.Header.Tenders?.Entries.SingleOrDefault(x => x.OperationId == originalPaymentId);
        // The tender entry must already carry VoidedAt, and kind, amount, references and terminal
        // serial must equal what Begin captured from the approval.
        if (operation.Response is not { } response
            || original is null
            || original.State != JalreraPaymentState.Applied
            || original.Response is not { } approval
            || entry?.VoidedAt is null
            || entry.ExternalInterface is not null
            || entry.Kind != operation.Kind
            || entry.Amount != operation.Amount
            || original.Kind != operation.Kind
            || approval.ApprovedAmount != operation.Amount
            || approval.Reference != operation.OriginalReference
            || original.EcrReference != operation.OriginalEcrReference
            || approval.TerminalSerial != operation.Terminal.SerialNumber)
            throw new SaleConflictException("The saved VOID does not match its original cancelled payment.");
        ValidateApproval(operation, response);
        return true;
    }
    /// <summary>
    /// At most one void may be open. Approved counts as open because the payment is not cancelled
    /// until Apply runs.
    /// </summary>
    public static JalreraPaymentVoidOperation? Pending(SaleSnapshot sale)
        => sale.Header.JalreraVoids?.SingleOrDefault(x => x.State is JalreraVoidState.Pending or JalreraVoidState.Uncertain or JalreraVoidState.Approved);

    public static SaleSnapshot Begin(SaleSnapshot sale, Guid paymentId, Guid id, string ecrReference, DateTimeOffset now)
    {
        // The ECR reference must be 1 to 32 characters, not blank and free of control characters.
        if (id == Guid.Empty || paymentId == Guid.Empty || now == default
            || string.IsNullOrWhiteSpace(ecrReference) || ecrReference.Length > 32
            || ecrReference.Any(char.IsControl))
            throw new ArgumentException("A unique VOID identity, reference and time are required.");
        // Ids and ECR references must be unique across both voids and payments, so a terminal
        // reference is never reused for a different exchange.
        if ((sale.Header.JalreraVoids?.Any(x => x.Id == id || x.EcrReference == ecrReference) ?? false)
            || (sale.Header.JalreraPayments?.Any(x => x.Id == id || x.EcrReference == ecrReference) ?? false))
            throw new SaleConflictException("This PINPAD reference has already been used. Review its saved result.");
        // Only one terminal exchange may be open at a time: this rejects the call while another
        // void, JALRERA payment or eWIC payment is still unresolved, or when the sale is not
        // tendering.
        if (sale.Header.Status != SaleStatus.Tendering || Pending(sale) is not null
            || JalreraPayments.Pending(sale) is not null || EwicPayments.Pending(sale) is not null)
            throw new SaleConflictException("Resolve the pending payment before cancelling another payment.");
        // Throws unless the payment is an active, applied, non-refund Credit or Debit approval, so
        // the Response dereference below cannot be null.
        var original = Original(sale, paymentId);
        var originalResponse = original.Response!;
        // A void cannot be dated before its original payment. Non-CodePay terminals also need the
        // serial reported by the original approval.
        if (now < original.CreatedAt
            || (original.Terminal.CodePay is null && string.IsNullOrWhiteSpace(originalResponse.TerminalSerial)))
            throw new SaleConflictException("The original terminal identity is required before sending VOID.");
        // Pins the void to the serial that approved the original, which ValidateApproval later
        // compares with the void response's serial.
        var terminal = original.Terminal with { SerialNumber = originalResponse.TerminalSerial };
        terminal.Validate();
        var operation = new JalreraPaymentVoidOperation(id, paymentId, ecrReference, original.Kind,
            originalResponse.ApprovedAmount, originalResponse.Reference!, original.EcrReference, original.Invoice,
            sale.Header.Cashier,
            terminal, now)
        { CodePayOriginalTip = terminal.CodePay is null ? 0m : originalResponse.Tip };
        // checked makes a revision overflow throw OverflowException instead of wrapping.
        return sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Status = SaleStatus.JalreraVoidPending,
                JalreraVoids = (sale.Header.JalreraVoids ?? []).Append(operation).ToArray()
            }
        };
    }

    /// <summary>
    /// Finds the payment and its active tender entry and requires them to agree on kind and amount.
    /// The sale's TransactionType must also be 1, then the approval is revalidated.
    /// </summary>
    private static JalreraPaymentOperation Original(SaleSnapshot sale, Guid paymentId)
    {
        var original = sale.Header.JalreraPayments?.SingleOrDefault(x => x.Id == paymentId);
        var entry = sale.Header.Tenders?.Active.SingleOrDefault(x => x.OperationId == paymentId);
        if (original is not { State: JalreraPaymentState.Applied, Refund: false, Response: { } response } || entry is null
            || entry.ExternalInterface is not null || entry.Kind != original.Kind
            || entry.Amount != response.ApprovedAmount
            || sale.Header.TransactionType != 1
            || original.Kind is not (TenderKind.Credit or TenderKind.Debit))
            throw new SaleConflictException("VOID requires an active Credit or Debit approval from this sale's PINPAD.");
        JalreraPayments.ValidateApproval(original, response);
        return original;
    }

    /// <summary>
    /// Only the open void with this id can take a response, and only while the sale is in
    /// JalreraVoidPending.
    /// </summary>
    public static SaleSnapshot Record(SaleSnapshot sale, Guid id, JalreraPaymentResponse response)
    {
        var operation = Pending(sale) ?? throw new SaleConflictException("There is no pending PINPAD VOID.");
        // An Approved void rejects further responses and must go through Apply.
        if (operation.Id != id || operation.State == JalreraVoidState.Approved || sale.Header.Status != SaleStatus.JalreraVoidPending)
            throw new SaleConflictException("Apply the saved VOID result before continuing.");
        // Maps each payment state to the matching void state. Any other value is rejected as
        // invalid.
        var state = response.State switch
        {
            JalreraPaymentState.Approved => JalreraVoidState.Approved,
            JalreraPaymentState.Uncertain => JalreraVoidState.Uncertain,
            JalreraPaymentState.Declined => JalreraVoidState.Declined,
            JalreraPaymentState.Cancelled => JalreraVoidState.Cancelled,
            JalreraPaymentState.NotSent => JalreraVoidState.NotSent,
            _ => throw new ArgumentException("The PINPAD VOID response is invalid.")
        };
        // For CodePay, a decline or cancel must pass the provider's closed-failure check before it
        // is stored.
        if (operation.Terminal.CodePay is { } codePay && state is JalreraVoidState.Declined or JalreraVoidState.Cancelled)
            CodePayPayments.ValidateClosedFailure(codePay, operation.EcrReference, "2", response);
        // After an Uncertain attempt, NotSent is refused. A non-CodePay decline or cancel is also
        // refused, because the earlier attempt may still have reached the terminal. CodePay
        // failures were checked above and may settle it.
        if (operation.State == JalreraVoidState.Uncertain && (state is JalreraVoidState.NotSent
            || (operation.Terminal.CodePay is null && state is JalreraVoidState.Declined or JalreraVoidState.Cancelled)))
            throw new SaleConflictException("A previous VOID attempt is unresolved. Query its saved terminal reference.");
        if (state is JalreraVoidState.Approved)
            ValidateApproval(operation, response);
        // Uncertain and Approved keep the sale in JalreraVoidPending. Declined, Cancelled and NotSent
        // return it to Tendering with the payment kept.
        var pending = state is JalreraVoidState.Uncertain or JalreraVoidState.Approved;
        return sale with
        {
            Header = sale.Header with
            {
                Revision = checked(sale.Header.Revision + 1),
                Status = pending ? SaleStatus.JalreraVoidPending : SaleStatus.Tendering,
                JalreraVoids = sale.Header.JalreraVoids.Select(x => x.Id == id ? x with { State = state, Response = response } : x).ToArray()
            }
        };
    }

    /// <summary>
    /// CodePay voids are delegated entirely to the provider's check. Otherwise the response must be
    /// an approval with code "000000", no cashback, and a reference. It must echo this void's ECR
    /// reference and the pinned terminal serial.
    /// </summary>
    public static void ValidateApproval(JalreraPaymentVoidOperation operation, JalreraPaymentResponse response)
    {
        if (operation.Terminal.CodePay is not null)
        {
            CodePayPayments.ValidateVoid(operation, response);
            return;
        }
        if (response.CodePay is not null)
            throw new SaleConflictException("The cancellation provider does not match the original payment.");
        // ApprovedAmount may be 0 or exactly the voided amount. For a 25.00 payment, 0 or 25.00
        // passes and 20.00 throws. The Detail document must carry an id and receipt time.
        if (response.State != JalreraPaymentState.Approved || response.Code != "000000"
            || response.ApprovedAmount is not 0 && response.ApprovedAmount != operation.Amount
            || response.Cashback != 0 || string.IsNullOrWhiteSpace(response.Reference)
            || response.EcrReference != operation.EcrReference
            || string.IsNullOrWhiteSpace(operation.Terminal.SerialNumber)
            || response.TerminalSerial != operation.Terminal.SerialNumber
            || operation.Kind is not (TenderKind.Credit or TenderKind.Debit)
            || operation.Amount <= 0 || string.IsNullOrWhiteSpace(operation.OriginalReference)
            || string.IsNullOrWhiteSpace(operation.OriginalEcrReference)
            || response.Detail is null || response.Detail.Id == Guid.Empty || response.Detail.ReceivedAt == default)
            throw new SaleConflictException("The terminal VOID response is not confirmed. Keep the payment and review its original reference.");
    }

    /// <summary>
    /// Repeating Apply on an already Applied void returns the sale unchanged, so a retried call is
    /// harmless.
    /// </summary>
    public static SaleSnapshot Apply(SaleSnapshot sale, Guid id, DateTimeOffset now)
    {
        var operation = sale.Header.JalreraVoids?.SingleOrDefault(x => x.Id == id)
            ?? throw new SaleConflictException("The saved PINPAD VOID was not found.");
        if (operation.State == JalreraVoidState.Applied)
            return sale;
        if (operation.State is not JalreraVoidState.Approved
            || operation.Response is not { } response || now < operation.CreatedAt)
            throw new SaleConflictException("A saved terminal VOID approval is required before cancelling this payment.");
        ValidateApproval(operation, response);
        // Looks the original up again so it is still an active approval, then compares it field by
        // field with the values saved at Begin.
        var original = Original(sale, operation.OriginalPaymentId);
        if (original.Response!.Reference != operation.OriginalReference
            || original.EcrReference != operation.OriginalEcrReference
            || original.Kind != operation.Kind
            || original.Response.ApprovedAmount != operation.Amount
            || original.Response.TerminalSerial != operation.Terminal.SerialNumber)
            throw new SaleConflictException("The original payment no longer matches the saved VOID request.");
        // The tender entry is cancelled by TenderCheckout before the void is marked Applied in the
        // returned header.
        var cancelled = TenderCheckout.CancelEntryAfterJalreraVoid(sale, id, now);
        return cancelled with
        {
            Header = cancelled.Header with
            {
                JalreraVoids = (sale.Header.JalreraVoids ?? []).Select(x => x.Id == id ? x with { State = JalreraVoidState.Applied } : x).ToArray()
            }
        };
    }

    /// <summary>
    /// Builds a receipt from the saved response. The heading says confirmed only when the state is
    /// Approved or Applied and the approval still validates, otherwise it prints as not confirmed.
    /// </summary>
    public static ReceiptDocument Receipt(SaleSnapshot sale, JalreraPaymentVoidOperation operation, string targetId, ReceiptFormatProfile format)
    {
        var response = operation.Response ?? throw new SaleConflictException("The VOID has no saved response.");
        var detail = response.Detail ?? throw new SaleConflictException("The VOID response document is missing.");
        var confirmed = operation.State is JalreraVoidState.Approved or JalreraVoidState.Applied;
        if (confirmed) ValidateApproval(operation, response);
        // The amount uses invariant "F2" formatting, so 12.5 prints as "$12.50" regardless of
        // culture.
        var text = string.Join('\n',
            confirmed ? "CARD PAYMENT VOID CONFIRMED" : "CARD PAYMENT VOID NOT CONFIRMED",
            TenderCheckout.Caption(operation.Kind) + " $" + operation.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
            "Original reference: " + operation.OriginalReference,
            "VOID reference: " + response.Reference, detail.DisplayText());
        // The receipt id is the response detail's id, and the left margin is always forced to
        // zero.
        return new ReceiptDocument(detail.Id, sale.Header.SaleId, operation.Id, sale.Header.Station,
            operation.Cashier, targetId, operation.Invoice, ReceiptDocumentKind.JalreraResponse, detail.ReceivedAt,
            operation.Amount, confirmed ? "PINPAD VOID confirmed" : "PINPAD VOID response", text,
            operation.EcrReference) { Format = format with { LeftMargin = 0 } };
    }
}
