/*
 * Drives one POSLink semi-integration terminal for card payments, recovery, card-presence checks
 * and history reads, and reports live progress while a transaction runs. The constructor builds
 * the communication setting and counts how many clients share the returned Terminal object.
 * Dispose later decrements that count and removes the terminal from POSLink when the count reaches
 * zero. Every terminal call first passes the static PaymentGate, so only one operation runs at a
 * time across all clients in the process, and the gate is released in a finally. Transactions run
 * between cancellation.Begin and End under stateGate, which lets Progress and
 * RequestCancelBeforeCard poll the terminal from another thread. MapResult and Map turn terminal
 * replies into JalreraPaymentResponse values.
 */
using OblaRo.Core;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Device;
using POSLinkAdmin.Form;
using POSLinkAdmin.Manage;
using POSLinkAdmin.Util;
using POSLinkCore.CommunicationSetting;
using POSLinkSemiIntegration;
using TransactionType = POSLinkAdmin.Const.TransactionType;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Report;
using POSLinkSemiIntegration.Transaction;
using POSLinkSemiIntegration.Util;
using POSLinkUart;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace OblaRo.Connection;

public sealed partial class JalreraTerminalClient : IDisposable, IJalreraPaymentControl, IJalreraHistoryClient
{
    /// <summary>
    /// Static, so it serialises terminal operations across every client instance, not just this
    /// one.
    /// </summary>
    private static readonly SemaphoreSlim PaymentGate = new(1, 1);
    /// <summary>
    /// Guards the POSLink factory calls and TerminalOwners, both in the constructor and in Dispose.
    /// </summary>
    private static readonly object FactoryGate = new();
    /// <summary>
    /// Uses reference equality to count owners per Terminal object, regardless of any Equals
    /// override.
    /// </summary>
    private static readonly Dictionary<Terminal, int> TerminalOwners = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The report status that Progress shows as the card-removal prompt and flags in its last
    /// field.
    /// </summary>
    private const int CardRemovalStatus = 9040003;

    private readonly Terminal terminal;
    private readonly object stateGate = new();
    /// <summary>
    /// Shared between the worker running a transaction and the callers of Progress and
    /// RequestCancelBeforeCard; it is used only under stateGate.
    /// </summary>
    private readonly JalreraCancellationState cancellation = new();
    private readonly Action<string, Exception>? reportFailure;
    private readonly IProgress<JalreraProgress>? transactionProgress;
    /// <summary>
    /// Guid.Empty when the client is built without the progress constructor; in that case each EBT
    /// inquiry gets a new identity.
    /// </summary>
    private readonly Guid transactionOperation;
    /// <summary>
    /// Set once by Dispose under stateGate; the entry helpers check it both before and after taking
    /// the gate.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// The till's form for one saved operation: <paramref name="transactionOperation"/> names the
    /// EBT balance inquiry, and the terminal's progress is reported to <paramref name="progress"/>
    /// while it runs.
    /// </summary>
    public JalreraTerminalClient(JalreraTerminalSettings settings, IProgress<JalreraProgress>? progress,
        Guid transactionOperation) : this(settings)
    {
        transactionProgress = progress;
        this.transactionOperation = transactionOperation;
    }

    public JalreraTerminalClient(JalreraTerminalSettings settings, Action<string, Exception>? reportFailure = null)
    {
        // Settings with a CodePay value are refused here.
        if (settings.CodePay is not null)
            throw new InvalidOperationException("CodePay must use its own terminal adapter, not JALRERA POSLink.");
        this.reportFailure = reportFailure;
        // Validated before any POSLink call, so bad settings create no terminal.
        settings.Validate();
        lock (FactoryGate)
        {
        var semi = POSLinkSemi.GetPOSLinkSemi();
        // Turns POSLink logging off on the shared instance.
        semi.SetLogSetting(new POSLinkCore.LogSetting { Enabled = false });
        // "SSL" and "UART" select those transports; any other value falls back to TCP with the
        // address and port.
        CommunicationSetting communication = settings.Communication switch
        {
            "SSL" => new SslSetting { Ip = settings.Address, Port = settings.Port, Timeout = settings.TimeoutMilliseconds },
            "UART" => new UartSetting { SerialPortName = settings.SerialPort, BaudRate = settings.BaudRate, Timeout = settings.TimeoutMilliseconds },
            _ => new TcpSetting { Ip = settings.Address, Port = settings.Port, Timeout = settings.TimeoutMilliseconds }
        };
        terminal = semi.GetTerminal(communication);
        // A missing entry reads as zero, so the first client records 1; checked makes an overflow
        // throw instead of wrapping.
        TerminalOwners.TryGetValue(terminal, out var owners);
        TerminalOwners[terminal] = checked(owners + 1);
        }
    }

    public JalreraTerminalIdentity? Identify(string address)
    {
        // Blocks the calling thread until the gate is free.
        EnterTerminal();
        try
        {
        var execution = terminal.Manage.Init(out var response);
        // Returns null for a failed call, a code other than 000000 and a blank serial number
        // alike, so callers cannot tell these cases apart.
        if (execution.GetErrorCode() != ExecutionResult.Code.Ok || response?.ResponseCode != "000000" ||
            string.IsNullOrWhiteSpace(response.Sn))
            return null;
        // The model name falls back to "JALRERA" when it is absent.
        return new JalreraTerminalIdentity(response.Sn.Trim(), response.ModelName?.Trim() ?? "JALRERA", address);
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    /// <summary>
    /// On return the caller holds the gate and must release it in a finally. The second disposal
    /// check catches a Dispose that ran while this thread waited, and releases the gate before
    /// throwing.
    /// </summary>
    private void EnterTerminal()
    {
        lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this);
        PaymentGate.Wait();
        try
        {
            lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this);
        }
        catch
        {
            PaymentGate.Release();
            throw;
        }
    }

    private async Task EnterTerminalAsync(CancellationToken beforeSending = default)
    {
        lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this);
        // A cancelled token throws OperationCanceledException before the gate is held, so nothing
        // needs releasing.
        await PaymentGate.WaitAsync(beforeSending).ConfigureAwait(false);
        try { lock (stateGate) ObjectDisposedException.ThrowIf(disposed, this); }
        catch { PaymentGate.Release(); throw; }
    }

    public JalreraProgress Progress
    {
        get
        {
            // Read under stateGate so the result agrees with disposal and with the Begin and End
            // calls on the worker thread.
            lock (stateGate)
            {
                if (disposed)
                    return new JalreraProgress("Terminal connection retired", false, cancellation.Requested, false);
                if (!cancellation.Running)
                    return new JalreraProgress("Preparing payment…", false, cancellation.Requested, false);

                var reportStatus = terminal.GetReportStatus();
                // Observe receives the polled status, and its result becomes the second field of
                // the progress value.
                var advanced = cancellation.Observe(reportStatus);
                // Card removal outranks a pending cancel, which outranks the status text. For
                // example, status 1 or 9000001 shows the PIN prompt. An unlisted status shows the
                // waiting-for-result text only when cancellation.Advanced is set.
                return new JalreraProgress(
                    reportStatus == CardRemovalStatus ? "Please remove your card" :
                    cancellation.Requested ? "Cancelling · Waiting for the terminal…" : reportStatus switch
                    {
                        0 or 9000000 => "Waiting for card · Insert, swipe or tap",
                        1 or 6 or 9000001 or 9000006 =>
                            "Enter your PIN on the terminal",
                        2 or 5 or 9000002 or 9000005 =>
                            "Please sign on the terminal",
                        3 or 9000003 => "Processing with bank · Waiting for PINPAD response…",
                        9040010 => "Please re-insert your card",
                        9000007 => "Please check your phone",
                        9000008 => "Please try another card",
                        9000009 => "Please present only one card",
                        9000010 => "Please swipe your card",
                        9020002 => "Follow the instructions on the terminal",
                        _ => cancellation.Advanced ? "Waiting for the terminal result…" : "Follow the instructions on PINPAD"
                    },
                    advanced,
                    cancellation.Requested,
                    reportStatus == CardRemovalStatus);
            }
        }
    }

    public bool RequestCancelBeforeCard()
    {
        lock (stateGate)
        {
            // Refuses when nothing is running, when a cancel is already pending, or when the
            // transaction has advanced; TryRequest then decides from the current status.
            if (disposed || !cancellation.Running || cancellation.Requested || cancellation.Advanced)
                return false;
            var status = terminal.GetReportStatus();
            if (!cancellation.TryRequest(status))
                return false;
            // Cancel is issued while stateGate is held, so End on the worker cannot clear the
            // state between the check and the cancel.
            terminal.Cancel();
            return true;
        }
    }

    public async Task<JalreraPaymentResponse> PayAsync(JalreraPaymentOperation operation, CancellationToken beforeSending)
    {
        // A payment is sent only once: an operation that has left Pending, or already has a
        // response, must be reviewed instead.
        if (operation.State != JalreraPaymentState.Pending || operation.Response is not null)
            throw new SaleConflictException("Review the existing JALRERA result; do not send this payment again.");
        var managedValidation = JalreraNewRequestValidation.NotSent(operation.EcrReference);
        // A problem found by the reference check is returned as the response without touching the
        // terminal.
        if (managedValidation != null) return managedValidation;
        await EnterTerminalAsync(beforeSending);
        try
        {
            return await Task.Run(() =>
            {
                // The last point where cancellation applies; after this, the request is sent and
                // awaited to completion.
                if (beforeSending.IsCancellationRequested)
                    return new JalreraPaymentResponse(JalreraPaymentState.NotSent, "", "Payment was not sent.",
                        0, "", "", "", "", "", "", "", 0, 0, "");
                var transactionType = operation.Refund ? TransactionType.RETURN : TransactionType.SALE;
                // The tip is sent apart from the base amount: Amount 25.00 with Tip 3.00 becomes
                // "2200" and "300".
                var amounts = JalreraRequestAmounts.WithoutCashback(Cents(operation.Amount - operation.Tip), Cents(operation.Tip));
                var trace = new TraceRequest
                {
                    EcrReferenceNumber = operation.EcrReference,
                    InvoiceNumber = operation.Invoice
                };
                var cashier = new CashierRequest { ClerkId = operation.Cashier.ToString(CultureInfo.InvariantCulture) };
                var behavior = new TransactionBehaviorRequest
                {
                    StatusReportFlag = StatusReportFlag.BOTH,
                    TipRequestFlag = TipRequestFlag.TIP_SCREEN_ENABLE,
                    UserLanguage = UserLanguage.EN
                };
                lock (stateGate) cancellation.Begin();
                // Records how far the call got, so reportFailure can tell a failure before the
                // reply from one while decoding it.
                var stage = "payment request";
                try
                {
                    if (operation.Kind == TenderKind.Credit)
                    {
                        var request = new DoCreditRequest
                        {
                            TransactionType = transactionType,
                            AmountInformation = amounts,
                            TraceInformation = trace,
                            CashierInformation = cashier,
                            TransactionBehavior = behavior
                        };
                        var execution = terminal.Transaction.DoCredit(request, out var response);
                        stage = "response decoding";
                        return Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                            response?.HostInformation, response?.AccountInformation);
                    }
                    if (operation.Kind == TenderKind.Debit)
                    {
                        var request = new DoDebitRequest
                        {
                            TransactionType = transactionType,
                            AmountInformation = amounts,
                            TraceInformation = trace,
                            CashierInformation = cashier,
                            TransactionBehavior = behavior
                        };
                        var execution = terminal.Transaction.DoDebit(request, out var response);
                        stage = "response decoding";
                        return Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                            response?.HostInformation, response?.AccountInformation);
                    }
                    if (operation.Kind == TenderKind.EbtFood || operation.Kind == TenderKind.EbtCash)
                    {
                        var ebtType = operation.Kind == TenderKind.EbtCash ? EbtCountType.CASH : EbtCountType.FOODSTAMP;
                        var request = new DoEbtRequest
                        {
                            TransactionType = transactionType,
                            AmountInformation = amounts,
                            TraceInformation = trace,
                            CashierInformation = cashier,
                            TransactionBehavior = behavior,
                            AccountInformation = new AccountRequest { EbtType = ebtType }
                        };
                        var execution = terminal.Transaction.DoEbt(request, out var response);
                        stage = "response decoding";
                        // The type check applies only to the codes that MapResult treats as
                        // approval; a reply naming a different EBT type becomes Uncertain, so the
                        // payment is reviewed rather than repeated.
                        if (response?.ResponseCode is "000000" or "000002" or "000003" &&
                            response.AccountInformation is { EbtType: not EbtCountType.UNSPECIFIED } account &&
                            account.EbtType != ebtType)
                            return new JalreraPaymentResponse(JalreraPaymentState.Uncertain,
                                response.ResponseCode,
                                "The EBT benefit type did not match. Review the terminal payment before collecting it again.",
                                0, "", "", "", "", "", "", "", 0, 0, "")
                                { Detail = ResponseDetail(execution, response, response.HostInformation) };
                        return WithEbtBalances(Map(execution, response, response?.AmountInformation, response?.TraceInformation,
                            response?.HostInformation, response?.AccountInformation),
                            response?.AmountInformation, operation.Id, operation.EcrReference);
                    }
                    // Tenders other than credit, debit and the two EBT kinds are not sent.
                    return new JalreraPaymentResponse(JalreraPaymentState.NotSent, "", "This tender is not a PINPAD card payment.",
                        0, "", "", "", "", "", "", "", 0, 0, "");
                }
                catch (Exception error)
                {
                    // A throwing failure callback is ignored so the caller still gets the
                    // Uncertain response; the detail keeps only the exception's type name.
                    try { reportFailure?.Invoke(stage, error); } catch { }
                    return new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "", "The terminal response was interrupted. Check the payment on the PINPAD.",
                        0, "", "", "", "", "", "", "", 0, 0, "")
                    {
                        Detail = JalreraResponseDetail.Create(null, null, null, null, error.GetType().Name)
                    };
                }
                finally { lock (stateGate) cancellation.End(); }
            });
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    public async Task<JalreraPaymentResponse> RecoverAsync(JalreraPaymentOperation operation)
    {
        await EnterTerminalAsync();
        try
        {
        return await Task.Run(() =>
        {
            try
            {
                // Credit and debit map to their own report types; every other tender is looked up
                // as EBT.
                var edcType = operation.Kind == TenderKind.Credit ? EdcType.Credit :
                    operation.Kind == TenderKind.Debit ? EdcType.Debit : EdcType.Ebt;
                var query = new LocalDetailReportRequest
                {
                    EcrReferenceNumber = operation.EcrReference,
                    EdcType = edcType,
                    TransactionResultType = TransactionResultType.SUMMARY
                };
                var execution = terminal.Report.LocalDetailReport(query, out var response);
                var expectedType = operation.Refund ? TransactionType.RETURN : TransactionType.SALE;
                // Exactly one record of the expected sale or return type, approved by its host
                // (host code 00), must match; zero, several, an unreadable count or a record the
                // host did not approve leave the payment uncertain.
                if (!int.TryParse(response?.TotalRecord, out var total) || total != 1 ||
                    response.TransactionType != expectedType || response.HostInformation?.HostResponseCode?.Trim() != "00")
                    return new JalreraPaymentResponse(JalreraPaymentState.Uncertain,
                        response?.ResponseCode ?? "",
                        "A unique matching payment was not confirmed. Do not collect it again.",
                        0, "", "", "", "", "", "", "", 0, 0, "")
                        { Detail = ResponseDetail(execution, response, response?.HostInformation) };
                // Unlike PayAsync, an unspecified or missing EBT type also fails here, because the
                // saved kind must be positively confirmed.
                if ((operation.Kind == TenderKind.EbtFood || operation.Kind == TenderKind.EbtCash) &&
                    response.AccountInformation?.EbtType != (operation.Kind == TenderKind.EbtCash
                        ? EbtCountType.CASH : EbtCountType.FOODSTAMP))
                    return new JalreraPaymentResponse(JalreraPaymentState.Uncertain,
                        response.ResponseCode ?? "",
                        "The saved EBT benefit type could not be confirmed. Review the terminal payment; do not collect it again.",
                        0, "", "", "", "", "", "", "", 0, 0, "")
                        { Detail = ResponseDetail(execution, response, response.HostInformation) };
                var mapped = Map(execution, response, response.AmountInformation,
                    response.TraceInformation, response.HostInformation, response.AccountInformation);
                // EBT recoveries also get their balance buckets attached.
                return operation.Kind == TenderKind.EbtFood || operation.Kind == TenderKind.EbtCash
                    ? WithEbtBalances(mapped, response.AmountInformation, operation.Id, operation.EcrReference)
                    : mapped;
            }
            catch (Exception error)
            {
                // Only the exception's type name is kept in the detail.
                return new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "",
                    "Unable to confirm the saved payment with PINPAD.", 0, "", "", "", "", "", "", "", 0, 0, "")
                {
                    Detail = JalreraResponseDetail.Create(null, null, null, null, error.GetType().Name)
                };
            }
        });
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    public async Task<bool?> CardInsertedAsync()
    {
        await EnterTerminalAsync();
        try
        {
        return await Task.Run(() =>
        {
            try
            {
                var execution = terminal.Device.Card.CardInsertDetection(out var response);
                // Returns null when the terminal call fails or the status is none of the three
                // handled values, so null means unknown rather than no card.
                if (execution.GetErrorCode() != ExecutionResult.Code.Ok || response?.ResponseCode != "000000") return null;
                return response.CardInsertStatus switch
                {
                    CardInsertStatus.NoCardInserted => false,
                    CardInsertStatus.EmvCardInserted or CardInsertStatus.CardInserted => true,
                    _ => (bool?)null
                };
            }
            catch (Exception) { return null; }
        });
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    public async Task ShowRemoveCardAsync()
    {
        await EnterTerminalAsync();
        try
        {
        await Task.Run(() =>
        {
            // Failures while showing the prompt are ignored, and the method completes either way.
            try
            {
                terminal.Form.RemoveCard(new RemoveCardRequest
                {
                    Message1 = "Please remove",
                    Message2 = "your card"
                }, out _);
            }
            catch (Exception) { }
        });
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    public async Task<JalreraHistoryItem?> ReadHistoryAsync(string record = "", string ecrReference = "",
        string terminalReference = "", bool last = false)
    {
        // Empty arguments pass. A record may be at most four ASCII digits and each reference at
        // most 32 characters.
        if (record.Length > 4 || record.Any(c => !char.IsAsciiDigit(c)) ||
            ecrReference.Length > 32 || terminalReference.Length > 32)
            throw new ArgumentException("Enter a valid PINPAD record or reference.");
        await EnterTerminalAsync();
        try
        {
        return await Task.Run(() =>
        {
            var request = new LocalDetailReportRequest
            {
                EdcType = EdcType.All,
                RecordNumber = record,
                EcrReferenceNumber = ecrReference,
                OriginalReferenceNumber = terminalReference,
                LastTransaction = last ? LastTransaction.LAST_RECORD : LastTransaction.NONE,
                TransactionResultType = TransactionResultType.ALL
            };
            var execution = terminal.Report.LocalDetailReport(request, out var response);
            if (execution.GetErrorCode() != ExecutionResult.Code.Ok)
                throw new IOException("PINPAD history could not be read. Check the terminal connection.");
            if (response?.ResponseCode != "000000")
            {
                // A no-record reply yields null; other failures throw with the terminal's detail
                // text.
                if (JalreraHistoryResponse.IsNoRecord(response?.ResponseMessage)) return null;
                throw new IOException("PINPAD did not return a history record.\n" +
                    ResponseDetail(execution, response, response?.HostInformation).DisplayText());
            }
            var amounts = response.AmountInformation;
            var trace = response.TraceInformation;
            var host = response.HostInformation;
            var account = response.AccountInformation;
            // Money sets the value to zero before reporting failure, so an unreadable amount shows
            // as 0 instead of failing the read.
            _ = Money(amounts?.ApprovedAmount, out var amount);
            _ = Money(amounts?.CashBackAmount, out var cashBack);
            _ = Money(amounts?.TipAmount, out var tip);
            var maskedAccount = new string(account?.Account?.Where(char.IsAsciiDigit).ToArray() ?? []);
            // A history entry is always marked Uncertain so it cannot be taken for a confirmed
            // approval of a current sale.
            var mapped = new JalreraPaymentResponse(JalreraPaymentState.Uncertain,
                response.ResponseCode, "History record", amount,
                trace?.ReferenceNumber ?? "", host?.AuthorizationCode ?? "",
                maskedAccount.Length >= 4 ? maskedAccount[^4..] : "",
                account?.CardType.ToString() ?? "", account?.EntryMode.ToString() ?? "",
                host?.BatchNumber ?? "", trace?.Sn ?? "", cashBack, tip, trace?.EcrReferenceNumber ?? "");
            if (response.EdcType == EdcType.Ebt)
                mapped = WithEbtBalances(mapped, amounts, Guid.Empty, trace?.EcrReferenceNumber ?? "");
            var hostMessage = $"{host?.HostResponseCode} {host?.HostResponseMessage}".Trim();
            // Masks any run of eight or more digits in the host message: "00 OK 123456789" becomes
            // "00 OK [redacted]".
            hostMessage = Regex.Replace(hostMessage, @"\d{8,}", "[redacted]");
            return new JalreraHistoryItem(response.RecordNumber ?? "", response.TotalRecord ?? "",
                trace?.TimeStamp ?? "", response.TransactionType.ToString(), response.EdcType.ToString(),
                hostMessage, mapped);
        });
        }
        finally
        {
            PaymentGate.Release();
        }
    }

    /// <summary>Reads one local EDC report page.</summary>
    public Task<JalreraHistoryPage> ReadHistoryPageAsync(JalreraHistoryCursor? cursor, CancellationToken cancellation) =>
        JalreraHistoryPaging.ReadAsync(cursor, record => ReadHistoryAsync(record), cancellation);

    private static JalreraPaymentResponse Map(ExecutionResult execution, Response? response, AmountResponse? amounts,
        TraceResponse? trace, HostInformationResponse? host, AccountResponse? account)
    {
        // Adds the response detail to whatever MapResult decided, failure results included.
        var mapped = MapResult(execution, response, amounts, trace, host, account);
        return mapped with { Detail = ResponseDetail(execution, response, host) };
    }

    /// <summary>
    /// Builds the detail from the reply's and the host's codes and messages plus the execution
    /// code, using "NoExecutionResult" when there is no execution.
    /// </summary>
    private static JalreraResponseDetail ResponseDetail(ExecutionResult? execution, Response? response,
        HostInformationResponse? host) =>
        JalreraResponseDetail.Create(response?.ResponseCode, response?.ResponseMessage,
            host?.HostResponseCode, host?.HostResponseMessage,
            execution?.GetErrorCode().ToString() ?? "NoExecutionResult");

    private static JalreraPaymentResponse MapResult(ExecutionResult? execution, Response? response, AmountResponse? amounts,
        TraceResponse? trace, HostInformationResponse? host, AccountResponse? account)
    {
        // Without a successful execution result and a reply the outcome is unknown, so it is
        // Uncertain rather than Declined.
        if (execution is null || execution.GetErrorCode() != ExecutionResult.Code.Ok || response is null)
            return new JalreraPaymentResponse(JalreraPaymentState.Uncertain, execution?.GetErrorCode().ToString() ?? "NoExecutionResult",
                "Communication interrupted · Check the payment on the PINPAD.", 0, "", "", "", "", "", "", "", 0, 0, "");
        var code = response.ResponseCode?.Trim() ?? "";
        // 000000, 000002 and 000003 are treated as approval. 100002 becomes Cancelled, 000100
        // becomes Declined, and every other code becomes Uncertain so the payment is reviewed
        // rather than taken again.
        if (code is not ("000000" or "000002" or "000003"))
            return new JalreraPaymentResponse(code is "100002" ? JalreraPaymentState.Cancelled :
                    code is "000100" ? JalreraPaymentState.Declined : JalreraPaymentState.Uncertain, code,
                code is "100002" ? "Cancelled by terminal" : code is "000100" ? "Payment declined" :
                    "The terminal result requires review. Do not collect this payment again.", 0, "", "", "", "", "", "", "", 0, 0, "");
        // A missing approved amount parses as 0 and still yields Approved; only a non-numeric
        // value makes the result Uncertain. Cashback and tip use the approved field when it is
        // present and the requested one otherwise, so an empty ApprovedTipAmount with TipAmount
        // "300" gives 3.00.
        if (!Money(amounts?.ApprovedAmount, out var amount) ||
            !Money(ApprovedOrRequested(amounts?.ApprovedCashBackAmount, amounts?.CashBackAmount), out var returnedCashBack) ||
            !Money(ApprovedOrRequested(amounts?.ApprovedTipAmount, amounts?.TipAmount), out var returnedTip))
            return new JalreraPaymentResponse(JalreraPaymentState.Uncertain, code,
                "The approved amount could not be read. Review the terminal payment.", 0, "", "", "", "", "", "", "", 0, 0, "");
        var maskedAccount = new string(account?.Account?.Where(char.IsAsciiDigit).ToArray() ?? []);
        return new JalreraPaymentResponse(JalreraPaymentState.Approved, code, "Approved", amount,
            trace?.ReferenceNumber?.Trim() ?? "", host?.AuthorizationCode?.Trim() ?? "",
            maskedAccount.Length >= 4 ? maskedAccount[^4..] : "", account?.CardType.ToString() ?? "",
            account?.EntryMode.ToString() ?? "", host?.BatchNumber?.Trim() ?? "", trace?.Sn?.Trim() ?? "",
            returnedCashBack, returnedTip, trace?.EcrReferenceNumber?.Trim() ?? "");
    }

    internal static string ApprovedOrRequested(string? approved, string? requested) =>
        string.IsNullOrWhiteSpace(approved) ? requested ?? "0" : approved;

    /// <summary>
    /// Converts to whole cents by truncating toward zero: 12.345 gives "1234", and a negative
    /// amount keeps its sign.
    /// </summary>
    private static string Cents(decimal amount) => ((long)(amount * 100)).ToString(CultureInfo.InvariantCulture);

    private static bool Money(string? text, out decimal value)
    {
        value = 0;
        // Null or empty text counts as a valid zero.
        if (string.IsNullOrEmpty(text)) return true;
        // Digits only, read as hundredths: "1250" gives 12.50, while "12.50", " 5" or "-5" fail
        // with a value of 0.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var whole)) return false;
        value = whole / 100m;
        return true;
    }

    public void Dispose()
    {
        lock (stateGate)
        {
            if (disposed) return;
            // Set under the lock so later entry calls throw ObjectDisposedException; a second
            // Dispose does nothing.
            disposed = true;
        }

        // Runs in the background, so Dispose returns at once. The release waits for the gate, so a
        // running operation finishes before the terminal is removed.
        _ = Task.Run(async () =>
        {
            try
            {
                await PaymentGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    lock (FactoryGate)
                    {
                        // A terminal that is no longer counted is left alone.
                        if (!TerminalOwners.TryGetValue(terminal, out var owners)) return;
                        if (owners > 1)
                            TerminalOwners[terminal] = owners - 1;
                        else
                        {
                            TerminalOwners.Remove(terminal);
                            // The last owner removes the terminal from the POSLink instance;
                            // earlier owners only decrement the count.
                            POSLinkSemi.GetPOSLinkSemi().RemoveTerminal(terminal);
                        }
                    }
                }
                finally { PaymentGate.Release(); }
            }
            catch (Exception error)
            {
                // Release failures are recorded in diagnostics and passed to the failure callback,
                // whose own exceptions are ignored.
                PaidSaleDiagnostics.Record("JALRERA terminal retirement", Guid.Empty, "", "Review", error);
                try { reportFailure?.Invoke("terminal retirement", error); } catch { }
            }
        });
    }

}
