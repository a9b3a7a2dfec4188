/*
 * Records a commercial register close, publishes a prepared close through a gateway while holding
 * a posting lease, and validates and renders register reports as plain text. The publisher reads
 * the register from the journal and checks its target and state. It then records CommitStarted
 * before the gateway commit and Closed after the commit returns. Format runs Validate first and
 * adds the counted-cash, over/short and close-time lines only when a close is passed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record CommercialRegisterClose(
    Guid OperationId,
    CommercialRegisterReport Report,
    int ClosedBy,
    DateTimeOffset ClosedAt,
    decimal CountedCash)
{
    /// <summary>
    /// Annex and CreditSettlement are left out of written JSON when null, and TaxProjectionVersion
    /// is left out when it is zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CommercialCloseoutAnnex? Annex { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CreditCloseoutSettlement? CreditSettlement { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TaxProjectionVersion { get; init; }
    /// <summary>
    /// Builds the close number as a two-digit station and an eight-digit closeout, so station 3
    /// with closeout 42 gives "03-00000042".
    /// </summary>
    public string Number => Report.Register.Number.Station.ToString("00", CultureInfo.InvariantCulture) + "-" + Report.Register.Number.Closeout.ToString("00000000", CultureInfo.InvariantCulture);
}
public interface ICommercialRegisterJournal
{
    IDisposable AcquirePostingLease();
    CommercialRegister ReadCommercialRegister(Guid id);
    CommercialRegisterClose ReadCommercialClose(Guid id);
    void ChangeCommercialCloseState(Guid id, CommercialRegisterState expected, CommercialRegisterState next);
    bool IsCommercialCloseQueued(Guid id) => false;
}
public sealed class CommercialRegisterPublisher
{
    private ICommercialRegisterJournal journal; private ICommercialCloseGateway gateway;
    public CommercialRegisterPublisher(ICommercialRegisterJournal journal, ICommercialCloseGateway gateway) { this.journal = journal; this.gateway = gateway; }
    public async Task<CommercialRegisterState> PublishAsync(Guid id, CancellationToken cancellation = default)
    {
        // The lease stays held across the awaited commit and both state changes, and it is
        // released when the method exits.
        using var lease = journal.AcquirePostingLease();
        var r = journal.ReadCommercialRegister(id) ?? throw new SaleConflictException("The register is missing.");
        if (r.Number.TargetId != gateway.TargetId) throw new SaleConflictException("The register belongs to another database.");
        if (journal.IsCommercialCloseQueued(id)) throw new SaleConflictException("This register close is assigned to SClient. Its direct posting route is disabled.");
        // A register that is already Closed or Verified returns its state without opening a new
        // gateway transaction.
        if (r.State is CommercialRegisterState.Closed or CommercialRegisterState.Verified) return r.State;
        if (r.State != CommercialRegisterState.Closing) throw new SaleConflictException("Count and review the register before closing it.");
        var close = journal.ReadCommercialClose(id);
        // The transaction is disposed asynchronously on every exit path, including when the token
        // was cancelled just before the state change.
        await using var tx = await gateway.BeginCloseAsync(close, cancellation);
        // Checked before any state change, so a cancellation here leaves the register in Closing.
        // The token is not passed to CommitAsync, so once CommitStarted is recorded the token no
        // longer stops the commit.
        cancellation.ThrowIfCancellationRequested();
        journal.ChangeCommercialCloseState(id, CommercialRegisterState.Closing, CommercialRegisterState.CommitStarted);
        await tx.CommitAsync();
        journal.ChangeCommercialCloseState(id, CommercialRegisterState.CommitStarted, CommercialRegisterState.Closed);
        return CommercialRegisterState.Closed;
    }
}
public static class CommercialRegisterRules
{
    public static void Validate(CommercialRegisterReport report)
    {
        var r = report.Register;
        // These ranges keep Number within its format: the station fits two digits (1–99) and the
        // closeout fits eight digits (1–99999999). TargetId must be exactly 64 hex characters.
        if (r.Number.TargetId == null || r.Number.TargetId.Length != 64 || r.Number.TargetId.Any(c => !Uri.IsHexDigit(c)) || r.Number.RegisterId == Guid.Empty || r.Number.Closeout <= 0 || r.Number.Closeout > 99999999 || r.Number.Station is < 1 or > 99 || r.OpenedBy is < 1 or > short.MaxValue || r.Revision < 1 || r.OpenedAt == default || !Enum.IsDefined(r.State)) throw new InvalidDataException("Invalid commercial register.");
        PracticeRegisterRules.ValidateAmount(r.OpeningCash);
        if (report.Journal.Audit.Any(x => x.Station != r.Number.Station || x.Cashier < 1)) throw new InvalidDataException("The register contains audit records from another station.");
        var suspensions = report.Suspensions;
        // Suspensions may be null. When present, each must be from this station and every Id must
        // be unique.
        if (suspensions is not null && (suspensions.Any(x=>x.Station!=r.Number.Station) || suspensions.Select(x=>x.Id).Distinct().Count() != suspensions.Count)) throw new InvalidDataException("Invalid register suspensions.");
        // The results are discarded, so any exception raised while computing totals, cash out or
        // the audit summary comes out during validation.
        _ = report.Totals; _ = report.CashOut; SaleAudit.Summarize(report.Journal.Audit);
        var paid=report.PaidOuts;
        // Paid outs must have unique operation ids, pass their own rules, and match this
        // register's id, target and station.
        if(paid is not null){if(paid.Select(x=>x.Request.OperationId).Distinct().Count()!=paid.Count)throw new InvalidDataException("The register repeats a paid out.");foreach(var p in paid){PaidOutRules.Validate(p);if(p.Request.RegisterId!=r.Number.RegisterId||p.Request.TargetId!=r.Number.TargetId||p.Request.Station!=r.Number.Station)throw new InvalidDataException("A paid out belongs to another register.");}}
        // Account payments follow the same checks. A completed payment must also have an attempt
        // and must not be cancelled.
        var incoming=report.AccountPayments;if(incoming is not null){if(incoming.Select(x=>x.Request.OperationId).Distinct().Count()!=incoming.Count)throw new InvalidDataException("The register repeats an account payment.");foreach(var p in incoming){AccountPayments.Validate(p.Request);if(p.Request.RegisterId!=r.Number.RegisterId||p.Request.TargetId!=r.Number.TargetId||p.Request.Station!=r.Number.Station||(p.Completed&&(p.Attempt is null||p.Cancelled)))throw new InvalidDataException("An account payment belongs to another register.");}}
    }
    public static string Format(CommercialRegisterReport report, CommercialRegisterClose? close=null)
    {
        // Money always uses two decimals with the invariant culture, so 12.5 prints as "12.50".
        // The heading depends on whether a close was given.
        string Money(decimal x)=>x.ToString("0.00",CultureInfo.InvariantCulture); Validate(report); var r=report.Register; var s=report.Totals; var sb=new StringBuilder((close is null?"REGISTER SUMMARY":"REGISTER CLOSE")+"\n");
        sb.AppendLine($"Station {r.Number.Station:00}   Close {r.Number.Closeout:00000000}"); sb.AppendLine("Opened "+r.OpenedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",CultureInfo.InvariantCulture)); sb.AppendLine($"Sales {s.Sales}   Returns {s.Returns}");
        // The net of department movements is taken out of the subtotal and net sales. For example,
        // a subtotal of 100 with movements netting 15 prints 85.00.
        var departmentMovement=report.DepartmentMovements.Sum(x=>x.Net);
        sb.AppendLine("Subtotal      "+Money(s.Subtotal-departmentMovement));
        sb.AppendLine("Taxes         "+Money(s.Tax));
        sb.AppendLine("Discount      "+Money(s.Discount)); if(s.Deposit!=0)sb.AppendLine("Deposit       "+Money(s.Deposit)); sb.AppendLine("NET SALES     "+Money(s.Total-departmentMovement));
        foreach(var department in report.DepartmentMovements){sb.AppendLine($"Department {department.Department} · Cash In ({department.InCount})  {Money(department.In)}");
        sb.AppendLine($"Department {department.Department} · Cash Out ({department.OutCount}) {Money(department.Out)}");}
        foreach(var t in s.Tenders) sb.AppendLine(TenderCheckout.Caption(t.Kind)+" net  "+Money(t.Net));
        // Prints one settlement block for each deposit that DualPricing derives from the journal's
        // sales.
        foreach(var d in DualPricing.Deposits(report.Journal.Sales)){sb.AppendLine("CREDIT CARD SETTLEMENT SUMMARY"); sb.AppendLine("Credit payments "+Money(d.Collected)); sb.AppendLine("Credit refunds "+Money(d.Refunded)); sb.AppendLine($"PROCESSING FEES ({d.Rate:0.####}%) "+Money(d.ProcessingFees)); sb.AppendLine("NET BANK DEPOSIT "+Money(d.NetDeposit));}
        sb.AppendLine("Change paid   "+Money(s.Change));
        sb.AppendLine("Account cash  "+Money(report.AccountCash)); sb.AppendLine("Account check "+Money(report.AccountCheck));
        // These notes appear only when some payment is neither completed nor cancelled, or when
        // some are cancelled.
        if(report.AccountPayments?.Any(x=>!x.Completed&&!x.Cancelled)==true)sb.AppendLine("Account payment confirmation pending · Review before closing");
        if(report.AccountPayments?.Any(x=>x.Cancelled)==true)sb.AppendLine($"Cancelled account payments: {report.AccountPayments.Count(x=>x.Cancelled)} · excluded from totals");
        sb.AppendLine("Opening cash  "+Money(r.OpeningCash)); sb.AppendLine("Cash out      "+Money(report.CashOut)); sb.AppendLine("Paid out      "+Money(report.PaidOutCash));
        if(report.PaidOuts?.Any(x=>!x.Completed&&!x.Cancelled)==true)sb.AppendLine("Paid-out confirmation pending · Review before closing");
        sb.AppendLine("EXPECTED CASH "+Money(report.ExpectedCash));
        // Over/short is counted minus expected cash, so 480 counted against 500 expected prints
        // -20.00.
        if(close is not null){sb.AppendLine("Counted cash  "+Money(close.CountedCash)); sb.AppendLine("Over / short  "+Money(close.CountedCash-report.ExpectedCash)); sb.AppendLine("Closed "+close.ClosedAt.ToLocalTime().ToString("MM/dd/yyyy h:mm tt",CultureInfo.InvariantCulture));}
        // The audit summary is computed again here for printing, and the void and cancel totals
        // are shown only for information.
        var audit=SaleAudit.Summarize(report.Journal.Audit); sb.AppendLine($"Voids ({audit.Voids})  {Money(audit.VoidAmount)}"); sb.AppendLine($"Cancellations ({audit.Cancellations})  {Money(audit.CancellationAmount)}"); sb.AppendLine($"Suspended ({report.Suspensions?.Count ?? 0})  {Money(report.Suspensions?.Sum(x=>x.Total)??0)}"); sb.AppendLine("Void/cancel amounts are informational; not deducted again.");
        return sb.ToString();
    }
}
/// <summary>
/// EmployeeId and ClientId default to 0 when they are not supplied.
/// </summary>
public sealed record CommercialReceipt(string TargetId, string Invoice, int Closeout, int Sequence, DateTimeOffset ReceiptTime,int EmployeeId=0,int ClientId=0);
