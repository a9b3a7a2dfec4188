/*
 * Runs eWIC balance inquiries, authorizations, redemptions and report-based recovery on the
 * terminal, and validates what the terminal sends back. Each public method takes the shared
 * PaymentGate through EnterTerminalAsync, makes its blocking terminal call on a worker thread, and
 * releases the gate in a finally; the DoEbt calls are bracketed by cancellation.Begin and End.
 * Redemption builds on an earlier authorization. AuthorizeEwicAsync sends a one-cent AUTH and
 * returns the card BIN, expiry and benefits. PayEwicAsync then sends the basket as SALE or
 * PRIOR_AUTH, pointing at the authorization's terminal reference. MapEwicItems matches the
 * terminal's item details back to basket lines, and RecoverEwicAsync confirms a saved request from
 * the local detail report.
 */
using OblaRo.Core;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkCore.CommunicationSetting;
using POSLinkSemiIntegration;
using TransactionType = POSLinkAdmin.Const.TransactionType;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Report;
using POSLinkSemiIntegration.Transaction;
using POSLinkSemiIntegration.Util;
using System.Globalization;
using System.Linq;

namespace OblaRo.Connection;

public sealed partial class JalreraTerminalClient
{
    public async Task<JalreraEwicBalance> ReadEwicBalanceAsync(CancellationToken beforeSending)
    {
        // Unlike the EBT inquiry, this waits for the gate instead of failing when the terminal is
        // busy.
        await EnterTerminalAsync(beforeSending);
        try
        {
            return await Task.Run(() =>
            {
                beforeSending.ThrowIfCancellationRequested();
                lock (stateGate) cancellation.Begin();
                try
                {
                    var request = new DoEbtRequest
                    {
                        TransactionType = TransactionType.BALANCE_INQUIRY,
                        AccountInformation = new AccountRequest { EbtType = EbtCountType.WIC },
                        TraceInformation = new TraceRequest { EcrReferenceNumber = OblaRo.Core.TerminalEcrReference.Jalrera(Guid.NewGuid(), 0) },
                        TransactionBehavior = new TransactionBehaviorRequest { StatusReportFlag = StatusReportFlag.BOTH, UserLanguage = UserLanguage.EN }
                    };
                    var execution = terminal.Transaction.DoEbt(request, out var response);
                    if (execution.GetErrorCode() != ExecutionResult.Code.Ok || response is null)
                        throw new IOException("The eWIC balance could not be read. Check the terminal connection.");
                    // The code is compared untrimmed. 100002 gets the cancelled wording, and any
                    // other code that is not 000000 is reported with its value.
                    if (response.ResponseCode != "000000")
                        throw new InvalidOperationException(response.ResponseCode == "100002"
                            ? "Balance inquiry cancelled."
                            : "PINPAD did not approve the balance inquiry. Response: " + response.ResponseCode);
                    if (response.EwicInformation?.EwicBalance is null)
                        throw new InvalidDataException("PINPAD did not return the eWIC benefit list.");
                    var benefits = response.EwicInformation.EwicBalance.Select(b =>
                    {
                        // A benefit needs a two-digit category, a three-digit subcategory and a
                        // digits-only balance; one bad entry fails the whole inquiry instead of
                        // being skipped.
                        if (b.ProductCode?.Length != 2 || b.SubCode?.Length != 3 ||
                            b.ProductCode.Any(c => !char.IsAsciiDigit(c)) || b.SubCode.Any(c => !char.IsAsciiDigit(c)) ||
                            string.IsNullOrEmpty(b.Balance) ||
                            !long.TryParse(b.Balance, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity))
                            throw new InvalidDataException("PINPAD returned an invalid eWIC category, subcategory or quantity.");
                        // The balance is read as hundredths, so "300" becomes a quantity of 3.00.
                        return new OblaRo.Core.EwicBenefit(b.ProductCode, b.SubCode, quantity / 100m);
                    }).ToArray();
                    // Two entries with the same category and subcategory are rejected, not merged.
                    if (benefits.Select(b => (b.Category, b.Subcategory)).Distinct().Count() != benefits.Length)
                        throw new InvalidDataException("PINPAD returned duplicate eWIC benefit categories.");
                    var cardBin = response.AccountInformation?.CardBin?.Trim() ?? "";
                    // A digits-only BIN longer than six characters is cut to six; a shorter or
                    // non-numeric value is kept as trimmed, whereas EwicBin blanks such values.
                    if (cardBin.Length > 6 && cardBin.All(char.IsAsciiDigit)) cardBin = cardBin[..6];
                    var maskedAccount = new string(response.AccountInformation?.Account?.Where(char.IsAsciiDigit).ToArray() ?? []);
                    DateOnly? expiry = null;
                    var rawExpiry = response.EwicInformation.EarliestBenefitExpiryDate;
                    // A blank expiry means no date; a date that is present must be exactly
                    // yyyyMMdd or the inquiry fails.
                    if (!string.IsNullOrWhiteSpace(rawExpiry))
                    {
                        if (!DateOnly.TryParseExact(
                            rawExpiry, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedExpiry))
                            throw new InvalidDataException("PINPAD returned an invalid benefit expiration date.");
                        expiry = parsedExpiry;
                    }
                    return new JalreraEwicBalance(cardBin,
                        maskedAccount.Length >= 4 ? maskedAccount[^4..] : "",
                        response.TraceInformation?.ReferenceNumber?.Trim() ?? "",
                        response.HostInformation?.AuthorizationCode?.Trim() ?? "",
                        expiry, benefits);
                }
                finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally { PaymentGate.Release(); }
    }

    public async Task<OblaRo.Core.EwicAuthorizationResponse> AuthorizeEwicAsync(
        OblaRo.Core.EwicPaymentOperation operation, CancellationToken beforeSending)
    {
        OblaRo.Core.EwicPayments.ValidateRequest(operation);
        // Only an operation still awaiting its first authorization is sent; any later state must
        // go through recovery or review.
        if (operation.State != OblaRo.Core.EwicPaymentState.AuthorizationPending)
            throw new InvalidOperationException("Only a newly saved eWIC authorization can be sent. Review the previous request instead.");
        var managedValidation = JalreraNewRequestValidation.NotSent(operation.AuthorizationEcrReference);
        // When the reference check finds a problem, its response is returned without taking the
        // gate or contacting the terminal.
        if (managedValidation != null) return new OblaRo.Core.EwicAuthorizationResponse(managedValidation, "", null, []);
        await EnterTerminalAsync(beforeSending);
        try
        {
            return await Task.Run(() =>
            {
                // Cancellation is honoured only up to this point and reports NotSent; once the
                // request is sent, it runs to the end.
                if (beforeSending.IsCancellationRequested)
                    return new OblaRo.Core.EwicAuthorizationResponse(
                        new JalreraPaymentResponse(JalreraPaymentState.NotSent, "", "Authorization was not sent.", 0, "", "", "", "", "", "", "", 0, 0, ""),
                        "", null, []);
                lock (stateGate) cancellation.Begin();
                JalreraPaymentResponse? lastPayment = null;
                try
                {
                    // The authorization is sent for one cent; the real basket total goes with the
                    // later payment request.
                    var request = EwicRequest(operation, TransactionType.AUTH, 0.01m,
                        operation.AuthorizationEcrReference);
                    var execution = terminal.Transaction.DoEbt(request, out var response);
                    var payment = Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                        response?.HostInformation, response?.AccountInformation);
                    // Kept so that if BIN, expiry or benefit parsing throws after an approval, the
                    // catch returns the mapped payment fields marked Uncertain instead of a blank
                    // response.
                    lastPayment = payment;
                    if (payment.State != JalreraPaymentState.Approved)
                        return new OblaRo.Core.EwicAuthorizationResponse(payment, "", null, []);
                    // EwicExpiry and ReadEwicBenefits throw on malformed data, and the catch turns
                    // that into Uncertain.
                    return new OblaRo.Core.EwicAuthorizationResponse(payment,
                        EwicBin(response.AccountInformation?.CardBin),
                        EwicExpiry(response.EwicInformation?.EarliestBenefitExpiryDate),
                        ReadEwicBenefits(response.EwicInformation));
                }
                catch (Exception)
                {
                    return new OblaRo.Core.EwicAuthorizationResponse(
                        (lastPayment ?? new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "",
                            0, "", "", "", "", "", "", "", 0, 0, "")) with
                        {
                            State = JalreraPaymentState.Uncertain,
                            Message = "The authorization response needs review. Do not send another authorization."
                        }, "", null, []);
                }
                finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally { PaymentGate.Release(); }
    }

    public async Task<OblaRo.Core.EwicPaymentResponse> PayEwicAsync(
        OblaRo.Core.EwicPaymentOperation operation, CancellationToken beforeSending)
    {
        OblaRo.Core.EwicPayments.ValidateRequest(operation);
        // Requires a saved authorization result; ValidateAuthorization then checks it against the
        // operation before anything is sent.
        if (operation.State != OblaRo.Core.EwicPaymentState.PaymentPending || operation.AuthorizationResponse is null)
            throw new InvalidOperationException("Save the reviewed eWIC redemption before sending it to PINPAD.");
        OblaRo.Core.EwicPayments.ValidateAuthorization(operation, operation.AuthorizationResponse);
        var managedValidation = JalreraNewRequestValidation.NotSent(operation.PaymentEcrReference);
        if (managedValidation != null) return EmptyEwic(managedValidation);
        await EnterTerminalAsync(beforeSending);
        try
        {
            return await Task.Run(() =>
            {
                if (beforeSending.IsCancellationRequested)
                    return EmptyEwic(new JalreraPaymentResponse(JalreraPaymentState.NotSent, "", "Payment was not sent.",
                        0, "", "", "", "", "", "", "", 0, 0, ""));
                lock (stateGate) cancellation.Begin();
                JalreraPaymentResponse? lastPayment = null;
                try
                {
                    // UseSale picks SALE; otherwise PRIOR_AUTH completes the earlier
                    // authorization. The amount is the basket total.
                    var request = EwicRequest(operation,
                        operation.UseSale ? TransactionType.SALE : TransactionType.PRIOR_AUTH,
                        operation.Basket.Total, operation.PaymentEcrReference);
                    // Links the redemption to the authorization's terminal reference; EwicRequest
                    // always sets TraceInformation.
                    request.TraceInformation!.OriginalReferenceNumber = operation.AuthorizationResponse.Payment.Reference;
                    request.EwicInformation = new EwicInformationRequest
                    {
                        EwicDiscountAmount = "0",
                        EwicData = operation.Basket.Items.GroupBy(x => (x.Item.Indicator, x.Item.Upc, x.Price)).Select(g => new EwicData
                        {
                            UpcPluInd = g.Key.Indicator,
                            UpcPluData = g.Key.Upc,
                            UpcPrice = Cents(g.Key.Price),
                            UpcQty = Cents(g.Sum(x => x.Quantity))
                        }).ToArray()
                    };
                    var execution = terminal.Transaction.DoEbt(request, out var response);
                    var payment = Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                        response?.HostInformation, response?.AccountInformation);
                    lastPayment = payment;
                    // A payment that is not approved carries no items or benefits.
                    if (payment.State != JalreraPaymentState.Approved)
                        return EmptyEwic(payment);
                    // An error in item or benefit parsing after approval falls to the catch below
                    // and returns Uncertain with empty items and benefits.
                    var approvalItems = MapEwicItems(operation, payment, response.EwicInformation);
                    var approvalBenefits = ReadEwicBenefits(response.EwicInformation);
                    return new OblaRo.Core.EwicPaymentResponse(payment,
                        EwicBin(response.AccountInformation?.CardBin),
                        EwicExpiry(response.EwicInformation?.EarliestBenefitExpiryDate),
                        approvalItems, approvalBenefits);
                }
                catch (Exception)
                {
                    return EmptyEwic((lastPayment ?? new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "",
                        0, "", "", "", "", "", "", "", 0, 0, "")) with
                    {
                        State = JalreraPaymentState.Uncertain,
                        Message = "The eWIC response needs review. Do not collect this payment again."
                    });
                }
                finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally { PaymentGate.Release(); }
    }

    public async Task<OblaRo.Core.EwicPaymentResponse> RecoverEwicAsync(OblaRo.Core.EwicPaymentOperation operation)
    {
        // Recovery takes no token: once started, it waits for the gate and always runs its query.
        await EnterTerminalAsync();
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    // An operation still pending or uncertain at the authorization stage is looked
                    // up as an AUTH under its authorization reference. Later stages are looked up
                    // as SALE or PRIOR_AUTH under the payment reference.
                    var authorization = operation.State is OblaRo.Core.EwicPaymentState.AuthorizationPending or
                        OblaRo.Core.EwicPaymentState.UncertainAuthorization;
                    var transactionType = authorization ? TransactionType.AUTH :
                        operation.UseSale ? TransactionType.SALE : TransactionType.PRIOR_AUTH;
                    var request = new LocalDetailReportRequest
                    {
                        EcrReferenceNumber = authorization ? operation.AuthorizationEcrReference : operation.PaymentEcrReference,
                        EdcType = EdcType.Ebt,
                        TransactionResultType = TransactionResultType.SUMMARY
                    };
                    var execution = terminal.Report.LocalDetailReport(request, out var response);
                    // The report code only says a record was found; the record's host code must be
                    // an approval (00) as well.
                    if (execution.GetErrorCode() != ExecutionResult.Code.Ok ||
                        response?.ResponseCode != "000000" || response.TransactionType != transactionType ||
                        !int.TryParse(response.TotalRecord, out var matches) || matches != 1 ||
                        response.HostInformation?.HostResponseCode?.Trim() != "00")
                        return EmptyEwic(new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "PINPAD did not confirm one matching eWIC transaction. Do not send it again.", 0, "", "", "", "", "", "", "", 0, 0, ""));
                    var payment = Map(execution, response, response.AmountInformation, response.TraceInformation,
                        response.HostInformation, response.AccountInformation);
                    // Reuses the item and benefit lists saved with the operation only when the
                    // payment is approved, the earlier response had items, and ValidateApproval
                    // accepts them together with the recovered payment.
                    if (!authorization && operation.Response is { Items.Count: > 0 } priorEwic && payment.State == JalreraPaymentState.Approved)
                    {
                        var response2 = priorEwic with { Payment = payment };
                        try
                        {
                            // ValidateApproval signals a mismatch with SaleConflictException,
                            // which is swallowed so the method falls through to the Uncertain
                            // result below.
                            OblaRo.Core.EwicPayments.ValidateApproval(operation, response2);
                            return response2;
                        }
                        catch (OblaRo.Core.SaleConflictException) { }
                    }
                    // Keeps the terminal's mapped fields but marks them Uncertain, so the caller
                    // reconciles the items instead of resending.
                    return EmptyEwic(payment with
                    {
                        State = JalreraPaymentState.Uncertain,
                        Message = "PINPAD has the matching eWIC transaction. Item and benefit details require reconciliation before continuing; do not resend payment."
                    });
                }
                catch (Exception)
                {
                    // Any exception during the report query or the mapping ends as Uncertain with
                    // no payment fields.
                    return EmptyEwic(new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "Unable to review the saved eWIC transaction. Do not send it again.", 0, "", "", "", "", "", "", "", 0, 0, ""));
                }
            });
        }
        finally { PaymentGate.Release(); }
    }

    /// <summary>
    /// Builds the DoEbtRequest shared by authorization and payment: a WIC account, the amount in
    /// cents with zero cashback, the given ECR reference plus the invoice, and the cashier number
    /// as invariant text.
    /// </summary>
    private static DoEbtRequest EwicRequest(OblaRo.Core.EwicPaymentOperation operation, TransactionType type,
        decimal amount, string reference) => new()
    {
        TransactionType = type,
        AccountInformation = new AccountRequest { EbtType = EbtCountType.WIC },
        AmountInformation = JalreraRequestAmounts.WithoutCashback(Cents(amount), "0"),
        TraceInformation = new TraceRequest { EcrReferenceNumber = reference, InvoiceNumber = operation.Invoice },
        CashierInformation = new CashierRequest { ClerkId = operation.Cashier.ToString(CultureInfo.InvariantCulture) },
        TransactionBehavior = new TransactionBehaviorRequest
        {
            StatusReportFlag = StatusReportFlag.BOTH,
            TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE,
            UserLanguage = UserLanguage.EN
        }
    };

    /// <summary>
    /// A response with payment fields only: no BIN, expiry, items or benefits.
    /// </summary>
    private static OblaRo.Core.EwicPaymentResponse EmptyEwic(JalreraPaymentResponse payment) =>
        new(payment, "", null, [], []);

    private static string EwicBin(string? value)
    {
        var trimmed = value?.Trim() ?? "";
        // Returns the first six characters of a digits-only value of at least six, so "1234567890"
        // gives "123456"; shorter or non-numeric values give "".
        return trimmed.Length < 6 || !trimmed.All(char.IsAsciiDigit) ? "" : trimmed[..6];
    }

    private static DateOnly? EwicExpiry(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trimmed before parsing; a date that is present but malformed throws, and the callers'
        // catch blocks turn that into Uncertain.
        if (!DateOnly.TryParseExact(value.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date))
            throw new InvalidDataException("PINPAD returned an invalid eWIC benefit expiration date.");
        return date;
    }

    private static OblaRo.Core.EwicBenefit[] ReadEwicBenefits(EwicInformationResponse? information)
    {
        // A missing benefit list is an error here rather than an empty array, so an approval
        // without benefits becomes Uncertain in the callers.
        if (information?.EwicBalance is null)
            throw new InvalidDataException("PINPAD did not return eWIC benefit information.");
        return information.EwicBalance.Select(x =>
        {
            if (x.ProductCode?.Length != 2 || x.SubCode?.Length != 3 ||
                (x.ProductCode + x.SubCode).Any(c => !char.IsAsciiDigit(c)) ||
                string.IsNullOrWhiteSpace(x.Balance) || !Money(x.Balance, out var quantity))
                throw new InvalidDataException("PINPAD returned invalid eWIC benefit information.");
            return new OblaRo.Core.EwicBenefit(x.ProductCode, x.SubCode, quantity);
        }).ToArray();
    }

    private static string CanonicalUpc(string value) =>
        value.Trim().TrimStart('0') is { Length: > 0 } trimmed ? trimmed : "0";

    private static OblaRo.Core.EwicApprovedItem[] MapEwicItems(OblaRo.Core.EwicPaymentOperation operation,
        JalreraPaymentResponse payment, EwicInformationResponse? information)
    {
        // An empty item detail list is accepted only for a full approval, meaning code 000000 with
        // an approved amount equal to the basket total; a partial approval must list its
        // exceptions.
        if (information?.EwicDetail is null or { Length: 0 } &&
            (payment.Code != "000000" || payment.ApprovedAmount != operation.Basket.Total))
            throw new InvalidDataException("A partial eWIC approval is missing its item exception details.");
        // Keys basket lines by indicator, canonical UPC and price, so they can be matched to the
        // terminal's detail entries.
        var byIdentity = operation.Basket.Items
            .GroupBy(x => (x.Item.Indicator, Upc: CanonicalUpc(x.Item.Upc), x.Price))
            .ToDictionary(x => x.Key, x => x.ToArray());
        var result = new Dictionary<Guid, OblaRo.Core.EwicApprovedItem>();
        var seenGroups = new HashSet<(string, string, decimal)>();
        foreach (var detail in information?.EwicDetail ?? [])
        {
            // The detail key uses "0" for UPC and "1" for PLU, so a detail matches only basket
            // lines whose Indicator holds that text.
            var indicator = detail.UpcPluInd switch
            {
                EwicGroupType.UPC => "0",
                EwicGroupType.PLU => "1",
                _ => ""
            };
            // Every price and quantity must be a digits-only hundredths value, and the action code
            // at most five digits; one bad entry rejects the whole response.
            if (indicator.Length == 0 || string.IsNullOrWhiteSpace(detail.UpcPluData) ||
                detail.UpcPluData.Trim().Any(c => !char.IsAsciiDigit(c)) ||
                !Money(detail.OriginalPrice, out var originalPrice) || !Money(detail.OriginalQty, out var originalQuantity) ||
                !Money(detail.UpcPrice, out var approvedPrice) || !Money(detail.UpcQty, out var approvedQuantity) ||
                detail.ActionCode?.Length > 5 || (detail.ActionCode ?? "").Any(c => !char.IsAsciiDigit(c)))
                throw new InvalidDataException("PINPAD returned invalid eWIC item values.");
            var key = (indicator, CanonicalUpc(detail.UpcPluData), originalPrice);
            // Each detail must name one basket group, only once, and its original quantity must
            // equal the group's total. The approved quantity and price may not exceed the
            // originals, and a zero price with a positive quantity is refused.
            if (!byIdentity.TryGetValue(key, out var lines) || !seenGroups.Add(key) ||
                lines.Sum(x => x.Quantity) != originalQuantity ||
                approvedQuantity > originalQuantity || (approvedPrice > originalPrice) ||
                (approvedPrice == 0 && approvedQuantity > 0))
                throw new InvalidDataException("PINPAD eWIC item details cannot be matched to the original basket.");
            // Spreads the approved quantity over the group's lines in basket order: lines of 2 and
            // 3 with 3 approved get 2 and 1. A line that receives nothing gets an approved price
            // of 0.
            var remaining = approvedQuantity;
            foreach (var line in lines)
            {
                var lineApproved = Math.Min(remaining, line.Quantity);
                remaining -= lineApproved;
                result.Add(line.LineId, new OblaRo.Core.EwicApprovedItem(line.LineId,
                    line.Item.Indicator, line.Item.Upc, line.Price, line.Quantity,
                    lineApproved == 0 ? 0 : approvedPrice, lineApproved, detail.ActionCode ?? ""));
            }
        }
        // Lines with no detail entry are taken as fully approved at their own price and quantity;
        // the output keeps basket order.
        return operation.Basket.Items.Select(line => result.GetValueOrDefault(line.LineId) ??
            new OblaRo.Core.EwicApprovedItem(line.LineId, line.Item.Indicator, line.Item.Upc,
                line.Price, line.Quantity, line.Price, line.Quantity, "")).ToArray();
    }
}
