/*
 * Reads an EBT Food or Cash balance from the terminal, and parses the terminal's three balance
 * amounts for the payment, recovery and history paths that attach balances to a mapped response.
 * The public inquiry checks its inputs and takes the shared PaymentGate without waiting. It then
 * runs the blocking DoEbt call on a worker thread between cancellation.Begin and End, so Progress
 * can poll the terminal meanwhile. EbtBalanceAmounts parses the buckets and lists the unreadable
 * ones, which ReportEbtBalanceOmissions sends to diagnostics. WithEbtBalances attaches the parsed
 * buckets to a payment that is already mapped.
 */
using OblaRo.Core;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkCore.CommunicationSetting;
using POSLinkSemiIntegration;
using TransactionType = POSLinkAdmin.Const.TransactionType;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Transaction;
using POSLinkSemiIntegration.Util;
using System.Collections.Concurrent;
using System.Globalization;
namespace OblaRo.Connection;

public sealed partial class JalreraTerminalClient
{
    /// <summary>Starts an EBT balance inquiry under the client's operation, or else a new inquiry identity.</summary>
    public Task<JalreraEbtBalance> ReadEbtBalanceAsync(TenderKind kind, CancellationToken beforeSending)
    {
        // Uses the operation id given to the progress constructor as the inquiry identity; a
        // client built without one gets a fresh Guid on each call.
        var inquiry = ReadEbtBalanceAsync(kind, beforeSending,
            transactionOperation == Guid.Empty ? Guid.NewGuid() : transactionOperation);
        // With a progress reporter, the inquiry goes to JalreraInquiryProgress.AwaitAsync along
        // with this client and the reporter's Report method; otherwise the bare task is returned.
        return transactionProgress is null ? inquiry
            : JalreraInquiryProgress.AwaitAsync(inquiry, this, transactionProgress.Report, beforeSending);
    }

    public async Task<JalreraEbtBalance> ReadEbtBalanceAsync(TenderKind kind, CancellationToken beforeSending,
        Guid inquiryId)
    {
        if (kind is not (TenderKind.EbtFood or TenderKind.EbtCash))
            throw new ArgumentException("Choose EBT Food or EBT Cash.");
        if (inquiryId == Guid.Empty)
            throw new ArgumentException("An EBT balance inquiry needs its own identity.", nameof(inquiryId));
        lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this);
        // Wait(0) does not queue: if another operation holds the process-wide gate, the inquiry
        // fails at once. A token that is already cancelled throws OperationCanceledException here,
        // before the gate is held.
        if (!PaymentGate.Wait(0, beforeSending))
            throw new InvalidOperationException("PINPAD is busy. Wait for its current operation before checking the EBT balance.");
        try
        {
            // Checked again after the gate is taken, because Dispose may have run in between;
            // since this is inside the try, the gate is still released.
            lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this);
            return await Task.Run(() =>
            {
            beforeSending.ThrowIfCancellationRequested();
            var ebtType = kind == TenderKind.EbtCash ? EbtCountType.CASH : EbtCountType.FOODSTAMP;
            var request = new DoEbtRequest
            {
                TransactionType = TransactionType.BALANCE_INQUIRY,
                AccountInformation = new AccountRequest { EbtType = ebtType },
                AmountInformation = JalreraRequestAmounts.WithoutCashback("0", "0"),
                TraceInformation = new TraceRequest { EcrReferenceNumber = OblaRo.Core.TerminalEcrReference.Jalrera(inquiryId, 0) },
                TransactionBehavior = new TransactionBehaviorRequest
                {
                    StatusReportFlag = StatusReportFlag.BOTH,
                    TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE,
                    UserLanguage = UserLanguage.EN
                }
            };
            // Marks the transaction as running so Progress and RequestCancelBeforeCard act on it;
            // End in the finally clears the mark even when the call or the mapping throws.
            lock (stateGate) cancellation.Begin();
            try
            {
                var execution = terminal.Transaction.DoEbt(request, out var response);
                var detail = ResponseDetail(execution, response, response?.HostInformation);
                var resultText = detail.DisplayText();
                if (execution.GetErrorCode() != ExecutionResult.Code.Ok)
                    throw new IOException("The EBT balance could not be read. Check the terminal connection.\n" + resultText);
                // Only a trimmed 000000 counts as success. 100002 gets the cancelled wording and
                // any other code gets the generic wording, and both have the terminal's detail
                // text appended.
                if (response?.ResponseCode?.Trim() != "000000")
                    throw new InvalidOperationException((response?.ResponseCode?.Trim() == "100002"
                        ? "Balance inquiry cancelled."
                        : "The terminal did not confirm the EBT balance.") + "\n" + resultText);
                // A reply with no account block, or one naming UNSPECIFIED, is accepted; only a
                // different named type is rejected.
                if (response.AccountInformation is { EbtType: not EbtCountType.UNSPECIFIED } responseAccount &&
                    responseAccount.EbtType != ebtType)
                    throw new IOException("The terminal returned a different EBT benefit type. Repeat the balance inquiry.\n" + resultText);
                var balances = EbtBalanceAmounts(response.AmountInformation, out var invalidBuckets);
                // Reported before the null check, so unreadable buckets reach diagnostics even
                // when the inquiry then fails.
                ReportEbtBalanceOmissions(invalidBuckets, inquiryId, request.TraceInformation.EcrReferenceNumber);
                if (balances is null)
                    throw new IOException((invalidBuckets.Length == 0
                        ? "The terminal approved the inquiry but did not return any EBT balances."
                        : "The terminal returned an unreadable EBT balance.") + "\n" + resultText);
                // The other buckets may stay null; only the bucket for the requested kind is
                // required.
                var requestedBalance = kind == TenderKind.EbtCash ? balances.Cash : balances.Food;
                if (!requestedBalance.HasValue)
                    throw new IOException("The terminal did not return the requested EBT balance.\n" + resultText);
                // Keeps only the ASCII digits of the masked account and returns the last four, so
                // "XXXXXXXX1234" gives "1234"; fewer than four digits give an empty string.
                var maskedAccount = new string(response.AccountInformation?.Account?.Where(char.IsAsciiDigit).ToArray() ?? []);
                return new JalreraEbtBalance(balances.Food, balances.Cash, balances.Farmers,
                    maskedAccount.Length >= 4 ? maskedAccount[^4..] : "",
                    response.TraceInformation?.ReferenceNumber?.Trim() ?? "",
                    response.HostInformation?.AuthorizationCode?.Trim() ?? "",
                    DateTimeOffset.Now) { InquiryId = inquiryId, EcrReference = request.TraceInformation.EcrReferenceNumber, Detail = detail };
            }
            finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally { PaymentGate.Release(); }
    }

    /// <summary>Reads the EBT sub-balances; absent or unreadable buckets become null and unreadable ones are listed.</summary>
    private static OblaRo.Core.JalreraEbtBalances? EbtBalanceAmounts(AmountResponse? amounts, out string[] invalidFields)
    {
        var invalid = new List<string>();
        // Parses one bucket as whole cents. NumberStyles.None accepts digits only, so "1250"
        // becomes 12.50, while "12.50" or "-5" is listed as invalid and yields null. Blank input
        // counts as absent, not invalid.
        decimal? Amount(string? value, string field)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return null;
            if (long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var r))
                return r / 100m;
            invalid.Add(field);
            return null;
        }

        // Balance1, Balance2 and Balance3 are read as the food, cash and farmers buckets, in that
        // order.
        var food = Amount(amounts?.Balance1, "Balance1");
        var cash = Amount(amounts?.Balance2, "Balance2");
        var farmersBalance = Amount(amounts?.Balance3, "Balance3");
        invalidFields = invalid.ToArray();
        // Returns null only when all three buckets are missing; the constructor takes food, cash,
        // farmers.
        return food is null && cash is null && farmersBalance is null
            ? null
            : new OblaRo.Core.JalreraEbtBalances(food, cash, farmersBalance);
    }

    /// <summary>Preserves the completed authorization while removing optional unreadable balance buckets.</summary>
    private static JalreraPaymentResponse WithEbtBalances(JalreraPaymentResponse response, AmountResponse? amounts,
        Guid operationId, string reference)
    {
        var balances = EbtBalanceAmounts(amounts, out var invalidFields);
        ReportEbtBalanceOmissions(invalidFields, operationId, reference);
        // The record copy keeps every other field of the mapped response; EbtBalance is null when
        // no bucket was readable.
        return response with { EbtBalance = balances };
    }

    /// <summary>Keeps purchase/refund mapping valid while making unreadable optional balance buckets diagnosable.</summary>
    private static void ReportEbtBalanceOmissions(string[] invalidFields, Guid operationId, string reference)
    {
        if (invalidFields.Length == 0) return;
        // A failure inside diagnostics is swallowed, so balance reporting cannot change the
        // outcome of the payment or inquiry that called it.
        try
        {
            OblaRo.Core.PaidSaleDiagnostics.Report(
                "JALRERA EBT balance response", operationId, reference, "Invalid optional balance omitted",
                new InvalidDataException("The terminal returned unreadable EBT balance fields: " +
                    string.Join(", ", invalidFields)));
        }
        catch { }
    }
}
