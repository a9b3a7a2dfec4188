/*
 * Checks customer account payments and drives their posting and cancellation through a journal and
 * a gateway. Validate checks the request's identity, allocations, amounts and card approvals.
 * ValidateDraft runs those checks on a saved draft and adds checks for the local receipt number
 * and the terminal operations. Allocate spreads an amount over invoices, oldest first.
 * PublishAsync and CancelUnpostedAsync hold the journal's posting lease while they read a record,
 * act on its Completed, Cancelled and Queued flags, and re-read the stored result.
 */
namespace OblaRo.Core;

using System.Globalization;
using System.IO;

public static class AccountPayments
{
    public static void ValidateDraft(AccountPaymentDraft draft)
    {
        var request = draft.Request;
        // Cash and check are checked here because the Validate call below replaces the cash value.
        Money(request.CashReceived); Money(request.CheckReceived);
        // Cash is raised to at least the part of Paid not covered by check and electronic tender,
        // so Change is measured against that amount. For example, paid 100, check 30 and
        // electronic 50 give at least 20 of cash.
        Validate(request with { CashReceived = Math.Max(request.CashReceived, request.Paid - request.CheckReceived - request.Electronic) });
        // The local receipt must be 11 characters: the two-digit station, a dash and eight digits.
        // For station 7 that is "07-" followed by eight digits.
        if (request.LocalReceipt is not { Length: 11 } || !request.LocalReceipt.StartsWith($"{request.Station:00}-", StringComparison.Ordinal) || request.LocalReceipt[3..].AsSpan().ContainsAnyExceptInRange('0', '9')) throw new InvalidDataException("Invalid local account receipt.");
        // Operation ids and terminal references must each be unique, and at most one operation may
        // still be pending.
        if (draft.Operations.Select(x => x.Id).Distinct().Count() != draft.Operations.Count || draft.Operations.Select(x => x.EcrReference).Distinct().Count() != draft.Operations.Count || draft.Operations.Count(x => x.State == JalreraPaymentState.Pending) > 1) throw new InvalidDataException("Duplicate or overlapping account terminal requests.");
        foreach (var op in draft.Operations)
        {
            op.Terminal.Validate();
            // Each operation must be a non-refund card, external or gift request for this receipt
            // and cashier. Its amount must be positive and no more than Paid, and its reference
            // must be 1 to 32 characters.
            if (op.Id == Guid.Empty || !Enum.IsDefined(op.State) || op.CreatedAt == default || op.Refund || op.Invoice != request.LocalReceipt || op.Cashier != request.Cashier || op.Kind is not (TenderKind.Jalrera or TenderKind.External or TenderKind.Gift) || op.Amount <= 0 || op.Amount > request.Paid || op.EcrReference.Length is < 1 or > 32) throw new InvalidDataException("Invalid account terminal request.");
            Money(op.Amount);
            // An approved or recovered operation must carry a valid response and must equal the
            // Terminal of the one card with the same id. A missing card yields null and fails.
            if (op.State is JalreraPaymentState.Approved or JalreraPaymentState.Recovered)
            {
                if (op.Response is null) throw new InvalidDataException("Missing account approval.");
                JalreraPayments.ValidateApproval(op, op.Response);
                if (request.Cards?.SingleOrDefault(c => c.Id == op.Id)?.Terminal != op) throw new InvalidDataException("The approval is not attached to its account receipt.");
            }
        }
    }

    /// <summary>
    /// Orders invoices by date, then by number, and gives each the smaller of the amount left and
    /// its outstanding balance. For example, an older invoice of 40, a newer one of 100 and an
    /// amount of 70 give 40 and 30. Invoices reached after the amount runs out get a zero payment.
    /// </summary>
    public static IReadOnlyList<AccountAllocation> Allocate(CustomerAccount account, decimal amount)
    {
        ValidateAccount(account);
        Money(amount);
        // The check runs before allocation, so the amount can always be fully placed.
        if (amount > account.Invoices.Sum(static x => x.Outstanding)) throw new InvalidOperationException("The payment exceeds the outstanding invoices.");
        var left = amount;
        return [.. account.Invoices.OrderBy(static x => x.Date).ThenBy(static x => x.Number, StringComparer.Ordinal).Select(x => { var payment = Math.Min(left, x.Outstanding); left -= payment; return new AccountAllocation(x, payment, 0m); })];
    }
    /// <summary>
    /// An amount must be non-negative unless signed, at most 99,999,999.99 in size, and have no
    /// more than two decimal places. For example, 1.005 rounds to 1.00 and fails, while 1.50
    /// passes.
    /// </summary>
    public static void Money(decimal amount, bool signed = false)
    {
        if ((!signed && amount < 0) || Math.Abs(amount) > 99_999_999.99m || decimal.Round(amount, 2) != amount) throw new InvalidDataException("Enter an amount with two decimal places within the account receipt limit.");
    }
    public static void ValidateAccount(CustomerAccount account)
    {
        if (account.CustomerId <= 0 || string.IsNullOrWhiteSpace(account.Name)) throw new InvalidDataException("Choose a customer account.");
        Money(account.Balance, true);
        // Invoice numbers are compared ordinally, so numbers that differ only in case count as
        // distinct.
        if (account.Invoices.Select(x => x.Number).Distinct(StringComparer.Ordinal).Count() != account.Invoices.Count) throw new InvalidDataException("An invoice number is repeated on this account. Review it before accepting payment.");
        // Keeping numbers to 11 characters fits the 11-character invoice column of the printed
        // receipt.
        foreach (var x in account.Invoices) { if (string.IsNullOrWhiteSpace(x.Number) || x.Number.Length > 11 || x.Date == default || x.Outstanding <= 0) throw new InvalidDataException("An outstanding invoice has invalid details."); Money(x.Original); Money(x.Outstanding); }
    }
    public static void Validate(AccountPaymentRequest r)
    {
        ValidateAccount(r.Account);
        // TargetId must be 64 hex characters and the time a whole second. A request needs 1 to
        // 1000 allocations. A null card list passes the 128-card limit.
        if (r.OperationId == Guid.Empty || r.RegisterId == Guid.Empty || r.TargetId is not { Length: 64 } target || target.Any(c => !Uri.IsHexDigit(c)) || r.Station is < 1 or > 99 || r.Cashier is < 1 or > 32767 || r.At == default || r.At.Ticks % TimeSpan.TicksPerSecond != 0 || r.Allocations.Count is < 1 or > 1000 || r.Cards?.Count > 128) throw new InvalidDataException("The account receipt identity is incomplete.");
        if (r.Allocations.Select(x => x.Invoice.Number).Distinct(StringComparer.Ordinal).Count() != r.Allocations.Count) throw new InvalidDataException("An invoice is repeated in this payment.");
        // Each allocated invoice must be one of the account's own invoices, and the payment plus
        // discount cannot exceed its outstanding balance.
        foreach (var a in r.Allocations) { Money(a.Payment); Money(a.Discount); if (!r.Account.Invoices.Contains(a.Invoice) || a.Payment <= 0 || a.Payment + a.Discount > a.Invoice.Outstanding) throw new InvalidDataException("Each paid invoice needs a payment within its outstanding balance."); }
        // The balance left after payment and discount is checked as signed, so it may be negative
        // but must stay within the limit.
        Money(r.Paid); Money(r.Discount); Money(r.CashReceived); Money(r.CheckReceived); Money(r.Account.Balance - r.Paid - r.Discount, true);
        foreach (var card in r.Cards ?? [])
        {
            Money(card.Amount); if (card.Id == Guid.Empty || card.Amount <= 0 || card.Kind is not (TenderKind.Jalrera or TenderKind.External or TenderKind.Gift)) throw new InvalidDataException("Invalid account card payment.");
            // External and integrated cards carry no terminal record. Any other card must be
            // client-integrated, with an approved or recovered terminal whose approved amount, id,
            // kind and cashier match.
            if (card.Interface is CardPaymentInterface.External or CardPaymentInterface.Integrated)
            {
                if (card.Terminal is not null) throw new InvalidDataException("External and integrated payments cannot share a confirmation.");
            }
            else
            {
                if (card.Interface != CardPaymentInterface.ClientIntegrated || card.Terminal is not { State: JalreraPaymentState.Approved or JalreraPaymentState.Recovered, Response: { } approval } terminal) throw new InvalidDataException("The card payment has no confirmed payment interface.");
                JalreraPayments.ValidateApproval(terminal, approval);
                // The terminal's invoice is compared only when a local receipt number is set.
                if (terminal.Id != card.Id || terminal.Kind != card.Kind || terminal.Refund || terminal.Cashier != r.Cashier || approval.ApprovedAmount != card.Amount || r.LocalReceipt is not null && terminal.Invoice != r.LocalReceipt) throw new InvalidDataException("The terminal approval does not match the account payment.");
            }
        }
        // With no card list, both sides are null and the check passes.
        if (r.Cards?.Select(x => x.Id).Distinct().Count() != r.Cards?.Count) throw new InvalidDataException("The account payment contains repeated card approvals.");
        // Check and electronic tender together cannot exceed Paid, and change is non-negative and
        // no more than the cash received.
        if (r.CheckReceived + r.Electronic > r.Paid || r.Change < 0 || r.Change > r.CashReceived) throw new InvalidDataException("Cash and check must cover the payment. Change is returned from cash only.");
    }
    /// <summary>
    /// Holds the posting lease for the whole publish. A completed record is returned unchanged and
    /// a cancelled or queued one throws. Each gateway attempt is saved through the callback before
    /// the payment is completed, and the stored record is read back.
    /// </summary>
    public static async Task<AccountPaymentRecord> PublishAsync(IAccountPaymentJournal journal, IAccountPaymentGateway gateway, Guid id, CancellationToken cancellation = default)
    {
        using var lease = journal.AcquirePostingLease();
        var record = journal.ReadAccountPayment(id);
        Validate(record.Request);
        // Validation runs before the flags are checked, so an invalid stored request throws even
        // when the record is already completed.
        if (record.Cancelled) throw new SaleConflictException("This account payment was cancelled. It cannot be sent again.");
        if (record.Completed) return record;
        if (record.Queued) throw new SaleConflictException("SClient is already responsible for this saved account payment.");
        var attempt = await gateway.PublishAccountPaymentAsync(record, attempt => journal.SaveAccountAttempt(id, attempt), cancellation);
        journal.CompleteAccountPayment(id, attempt);
        return journal.ReadAccountPayment(id);
    }
    /// <summary>
    /// This mirrors PublishAsync under the same lease. A completed or queued record throws, and a
    /// cancelled one is returned as is. The journal marks the cancellation only through the
    /// callback the gateway invokes.
    /// </summary>
    public static async Task<AccountPaymentRecord> CancelUnpostedAsync(IAccountPaymentJournal journal, IAccountPaymentGateway gateway, Guid id, CancellationToken cancellation = default)
    {
        using var lease = journal.AcquirePostingLease();
        var record = journal.ReadAccountPayment(id);
        if (record.Completed) throw new SaleConflictException("This payment is already posted. It cannot be cancelled as an unsent payment.");
        if (record.Cancelled) return record;
        if (record.Queued) throw new SaleConflictException("This payment is in the station queue. Review its SClient confirmation before making a correction.");
        await gateway.CancelUnpostedAccountPaymentAsync(record, () => journal.CancelAccountPayment(id), cancellation);
        return journal.ReadAccountPayment(id);
    }
    /// <summary>
    /// The status line checks Cancelled first, then Completed, which shows the attempt's receipt as
    /// eight digits. A cancelled record prints instructions for returning the tender. Otherwise the
    /// balance due starts from the attempt's balance before, or the account balance when there is
    /// no attempt.
    /// </summary>
    public static string Format(AccountPaymentRecord record){string M(decimal v)=>v.ToString("0.00",CultureInfo.InvariantCulture);var r=record.Request;Validate(r);var s=new System.Text.StringBuilder("PAYMENT RECEIPT\n");s.AppendLine(record.Cancelled?"CANCELLED · Not posted to customer account":record.Completed?$"Receipt {record.Attempt.Receipt:00000000}":"SAVED PAYMENT · Confirmation pending");s.AppendLine($"Station {r.Station:00}   Cashier {r.Cashier:000}");s.AppendLine(r.At.ToString("MM/dd/yyyy HH:mm:ss",CultureInfo.InvariantCulture));s.AppendLine($"Customer {r.Account.CustomerId} · {r.Account.Name}");foreach(var a in r.Allocations)s.AppendLine($"{a.Invoice.Number}  Pay {M(a.Payment)}  Discount {M(a.Discount)}  Due {M(a.Invoice.Outstanding-a.Payment-a.Discount)}");s.AppendLine("PAID          "+M(r.Paid));s.AppendLine("Discount      "+M(r.Discount));s.AppendLine("Cash received "+M(r.CashReceived));s.AppendLine("Check         "+M(r.CheckReceived));s.AppendLine("Change        "+M(r.Change));if(record.Cancelled)s.AppendLine($"Return received cash {M(r.CashReceived)} and check {M(r.CheckReceived)}. If change {M(r.Change)} was already given, return only the net cash {M(r.NetCash)}.");else s.AppendLine("BALANCE DUE   "+M((record.Attempt?.BalanceBefore??r.Account.Balance)-r.Paid-r.Discount));return s.ToString();}
}
