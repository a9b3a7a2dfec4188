/*
 * Builds receipt documents for three PINPAD outcomes: an unpaid pending payment removed after the
 * operator confirmed no charge, a saved PINPAD response for card or eWIC operations, and an
 * unclear attempt after which the sale continued. Each public Receipt method first checks that the
 * given operation still points at this exact record and is in the matching state, and throws
 * SaleConflictException if not. It then builds text lines no wider than 41 characters and returns
 * a ReceiptDocument whose format has its left margin forced to zero. Response fields are cleaned
 * once, in Create, so display and printing reuse the cleaned text.
 */
namespace OblaRo.Core;

/// <summary>
/// Receipt compares operation.Removal with this record, and record equality covers Id, Cashier, At
/// and NoChargeConfirmed, so a removal with any changed field is rejected.
/// </summary>
public sealed record JalreraPendingRemoval(
    Guid Id,
    int Cashier,
    DateTimeOffset At,
    /// <summary>
    /// Yes/No answer to “did the PINPAD charge the customer's bank or card?”. It is
    /// not an acknowledgement that the receipt was read.
    /// </summary>
    bool NoChargeConfirmed)
{
    public ReceiptDocument Receipt(SaleSnapshot sale, JalreraPaymentOperation operation, string target, ReceiptFormatProfile format)
    {
        // All three checks must pass: the operation is RemovedUnpaid, its stored removal equals
        // this record, and the operator answered that no charge was made.
        if (operation.State != JalreraPaymentState.RemovedUnpaid
            || operation.Removal != this
            || !NoChargeConfirmed)
        {
            throw new SaleConflictException("The pending-payment removal is not confirmed.");
        }
        // Fields use the invariant culture, so station 5 prints as "Station 05" and an amount of
        // 12.5 prints as "$12.50"; the time is At converted to local time.
        var content = string.Join('\n', ["PINPAD RESPONSE",
            "LOCAL PENDING PAYMENT REMOVED",
            At.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            $"Station {sale.Header.Station:00}  Cashier {Cashier}",
            "Invoice " + operation.Invoice,
            "Amount $" + operation.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            new string('-', 41),
            "Operator confirmed no approved charge.",
            "No payment recorded. No bank VOID sent.",
            "Original PINPAD result: " + operation.Response.Code,
            "Ref: " + operation.EcrReference]);
        // The removal's own Id becomes the document Id, and `with` makes a copy of the format, so
        // the caller's profile keeps its margin.
        return new ReceiptDocument(Id, sale.Header.SaleId, operation.Id,
            sale.Header.Station, Cashier, target, operation.Invoice,
            ReceiptDocumentKind.JalreraResponse, At, operation.Amount,
            "Pending PINPAD payment removed", content, operation.EcrReference, string.Empty, string.Empty)
            { Format = format with { LeftMargin = 0 } };
    }
}

/// <summary>
/// Retained response captured from a PINPAD request.
/// Personal account numbers are removed before the value reaches the model.
/// </summary>
public sealed record JalreraResponseDetail(
    Guid Id,
    DateTimeOffset ReceivedAt,
    string ResponseCode,
    string ResponseMessage,
    string HostCode,
    string HostMessage,
    string TransportCode)
{
    /// <summary>
    /// Returns true for every state except Uncertain and ContinuedUnconfirmed.
    /// </summary>
    public static bool RequiresAutomaticReceipt(JalreraPaymentResponse response)
        => response.State is not (JalreraPaymentState.Uncertain or JalreraPaymentState.ContinuedUnconfirmed);

    public static bool RequiresAutomaticReceipt(EwicPaymentOperation operation, bool authorization)
    {
        // The authorization phase reads AuthorizationResponse and the payment phase reads
        // Response; if there is no response yet, nothing is printed.
        var response = authorization ? operation.AuthorizationResponse?.Payment : operation.Response?.Payment;
        if (response is null) return false;
        if (RequiresAutomaticReceipt(response)) return true;
        // A response that fails validation with SaleConflictException still gets a receipt; any
        // other exception propagates to the caller.
        try
        {
            if (authorization) EwicPayments.ValidateAuthorization(operation, operation.AuthorizationResponse);
            else EwicPayments.ValidateApproval(operation, operation.Response);
        }
        catch (SaleConflictException) { return true; }
        return authorization
            ? operation.State == EwicPaymentState.UncertainAuthorization
            : operation.State == EwicPaymentState.UncertainPayment;
    }

    /// <summary>
    /// A fresh Guid and the current time make Id and ReceivedAt non-default, which the Receipt
    /// overloads require.
    /// </summary>
    public static JalreraResponseDetail Create(string code, string message, string hostCode, string hostMessage, string transportCode)
        => new(Guid.NewGuid(), DateTimeOffset.Now, Safe(code), Safe(message), Safe(hostCode), Safe(hostMessage), Safe(transportCode));

    /// <summary>
    /// Null becomes empty, and control characters other than tab, LF and CR become spaces. Then a
    /// run of 13 to 19 digits, each optionally followed by one space or hyphen, is masked; for
    /// example "1234 5678 9012 3456" is replaced, while a 12-digit run stays.
    /// </summary>
    static string Safe(string text)
        => System.Text.RegularExpressions.Regex.Replace(new string((text ?? "")
            .Select(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r' ? ' ' : c)
            .ToArray()), @"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)", "[card number removed]");

    public string DisplayText()
    {
        // Turns a leading code followed by a dash-like mark into "code-", so "05 ? DECLINED" and
        // "05–DECLINED" both become "05-DECLINED"; it is used only to compare messages.
        static string Prefix(string value) => System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"^(\d+)\s*[-?\uFFFD\u2010-\u2015]\s*", "$1-");
        var lines = new List<string>();
        if (ResponseCode.Length > 0 || ResponseMessage.Length > 0)
        {
            lines.Add("PINPAD " + ResponseCode);
            if (ResponseMessage.Length > 0) lines.Add(ResponseMessage);
        }
        else lines.Add("No response received from PINPAD.");
        // The host message is shown only when the PINPAD message is empty or differs after
        // normalizing, so a message that repeats the PINPAD one is not printed twice.
        var knownOnlyHostDifference = HostMessage.Length > 0
            && (ResponseMessage.Length == 0 || Prefix(HostMessage) != Prefix(ResponseMessage));
        if (HostCode.Length > 0 || knownOnlyHostDifference)
        {
            lines.Add("Host " + HostCode);
            if (knownOnlyHostDifference) lines.Add(HostMessage);
        }
        // An empty or "Ok" transport code adds no line.
        if (TransportCode is not ("" or "Ok"))
            lines.Add("Connection: " + TransportCode);
        return string.Join('\n', lines);
    }

    public ReceiptDocument Receipt(SaleSnapshot sale, JalreraPaymentOperation operation, string targetId, ReceiptFormatProfile format)
    {
        // The operation's saved response detail must equal this record, so a detail from another
        // attempt cannot be printed for it.
        if (Id == Guid.Empty || ReceivedAt == default || operation.Response?.Detail != this)
            throw new SaleConflictException("The PINPAD response does not match its saved payment.");
        return Receipt(sale, operation.Id, operation.Cashier, operation.Invoice, operation.Amount, operation.EcrReference, targetId, format, "PINPAD response");
    }

    public ReceiptDocument Receipt(SaleSnapshot sale, EwicPaymentOperation operation, bool authorization, string targetId, ReceiptFormatProfile format)
    {
        var response = authorization ? operation.AuthorizationResponse?.Payment : operation.Response?.Payment;
        // Besides the phase's saved detail, the operation's target must match the requested
        // target.
        if (Id == Guid.Empty || ReceivedAt == default || response?.Detail != this || operation.TargetId != targetId)
            throw new SaleConflictException("The PINPAD response does not match its saved eWIC operation.");
        return Receipt(sale, operation.Id, operation.Cashier, operation.Invoice,
            authorization ? 0.01m : operation.Basket.Total,
            authorization ? operation.AuthorizationEcrReference : operation.PaymentEcrReference,
            targetId, format, authorization ? "PINPAD eWIC authorization response" : "PINPAD eWIC payment response");
    }

    public ReceiptDocument EwicRecoveryReceipt(SaleSnapshot sale, EwicPaymentOperation operation, bool authorization, string targetId, ReceiptFormatProfile format)
    {
        // A review receipt is allowed only while the chosen phase is still pending or uncertain.
        var expectedPhase = authorization
            ? operation.State is EwicPaymentState.AuthorizationPending or EwicPaymentState.UncertainAuthorization
            : operation.State is EwicPaymentState.PaymentPending or EwicPaymentState.UncertainPayment;
        if (Id == Guid.Empty || ReceivedAt == default || !expectedPhase || operation.TargetId != targetId
            || sale.Header.EwicPayments?.SingleOrDefault(x => x.Id == operation.Id) != operation)
            throw new SaleConflictException("The eWIC review response does not match its original saved query phase.");
        return Receipt(sale, operation.Id, operation.Cashier, operation.Invoice,
            authorization ? 0.01m : operation.Basket.Total,
            authorization ? operation.AuthorizationEcrReference : operation.PaymentEcrReference,
            targetId, format,
            authorization ? "PINPAD eWIC authorization review response" : "PINPAD eWIC payment review response");
    }

    ReceiptDocument Receipt(SaleSnapshot sale, Guid paymentId, int cashier, string invoice, decimal amount,
        string reference, string targetId, ReceiptFormatProfile format, string title)
    {
        var lines = new List<string>();
        // Line endings are unified and each line is cut into 41-character pieces, so a
        // 90-character line becomes 41, 41 and 9. An empty line produces no pieces, so it is added
        // explicitly to keep the blank row.
        foreach (var line in DisplayText().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            for (var offset = 0; offset < line.Length; offset += 41)
                lines.Add(line.Substring(offset, Math.Min(41, line.Length - offset)));
            if (line.Length == 0) lines.Add("");
        }
        // The receipt is stamped with ReceivedAt rather than the print time, and its Id is the
        // response's Id.
        return new(Id, sale.Header.SaleId, paymentId,
            sale.Header.Station, cashier, targetId, invoice,
            ReceiptDocumentKind.JalreraResponse, ReceivedAt, amount,
            title, string.Join('\n', lines), reference, string.Empty, string.Empty)
            { Format = format with { LeftMargin = 0 } };
    }
}

/// <summary>
/// Records that a PINPAD sale attempt had an unclear outcome and that the
/// cashier has chosen to continue the same taxable sale.
/// </summary>
public sealed record JalreraUnconfirmedContinuation(
    Guid Id,
    int Cashier,
    DateTimeOffset At)
{
    public ReceiptDocument Receipt(SaleSnapshot sale, JalreraPaymentOperation operation, string target, ReceiptFormatProfile format)
    {
        // Unlike a removal, a continuation needs no operator confirmation, only the
        // ContinuedUnconfirmed state and an equal stored continuation.
        if (operation.State != JalreraPaymentState.ContinuedUnconfirmed
            || operation.Continuation != this)
            throw new SaleConflictException("The unconfirmed attempt does not match this order.");
        // The text says outright that a bank charge has not been ruled out and labels the amount
        // as requested rather than paid.
        var content = string.Join('\n', ["PINPAD RESPONSE",
            "UNCONFIRMED ATTEMPT - SALE CONTINUED",
            At.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            $"Station {sale.Header.Station:00}  Cashier {Cashier}",
            "Invoice " + operation.Invoice,
            "Requested $" + operation.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            new string('-', 41),
            "No payment recorded. No bank VOID sent.",
            "A bank charge has NOT been ruled out.",
            "Check the terminal or processor.",
            "Original response kept with this attempt.",
            "Ref: " + operation.EcrReference]);
        // Uses the same document kind and the same zero left margin as the response receipts, with
        // the continuation's Id and time.
        return new(Id, sale.Header.SaleId, operation.Id,
            sale.Header.Station, Cashier, target, operation.Invoice,
            ReceiptDocumentKind.JalreraResponse, At, operation.Amount,
            "Unconfirmed PINPAD attempt - sale continued", content,
            operation.EcrReference, string.Empty, string.Empty)
            { Format = format with { LeftMargin = 0 } };
    }
}
