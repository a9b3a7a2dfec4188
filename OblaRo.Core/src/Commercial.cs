/*
 * Holds one register's opening state and a report that combines that register with its journal,
 * suspended sales, account payments and paid-outs. The report derives its cash figures from these
 * parts, ending in the cash expected in the drawer. Every derived figure is marked JsonIgnore, so
 * it is left out of serialized JSON and recomputed from the stored parts on each access.
 */
using System.Text.Json.Serialization;
namespace OblaRo.Core;

public sealed record CommercialRegister
{
    /// <summary>
    /// An explicit constructor, init properties and Deconstruct give the same shape as a positional
    /// record, and a register is Open unless a state is passed.
    /// </summary>
    public CommercialRegister(CommercialCloseoutNumber Number, int OpenedBy, long Revision,
        DateTimeOffset OpenedAt, decimal OpeningCash,
        CommercialRegisterState State=CommercialRegisterState.Open)
    {
        this.Number = Number;this.OpenedBy = OpenedBy;this.Revision = Revision;
        this.OpenedAt = OpenedAt;this.OpeningCash = OpeningCash;this.State = State;
    }
    public CommercialCloseoutNumber Number { get; init; }
    public int OpenedBy { get; init; }
    public long Revision { get; init; }
    public DateTimeOffset OpenedAt { get; init; }
    public decimal OpeningCash { get; init; }
    public CommercialRegisterState State { get; init; }
    public void Deconstruct(out CommercialCloseoutNumber Number, out int OpenedBy, out long Revision,
        out DateTimeOffset OpenedAt, out decimal OpeningCash, out CommercialRegisterState State)
    {
        Number = this.Number;OpenedBy = this.OpenedBy;Revision = this.Revision;
        OpenedAt = this.OpenedAt;OpeningCash = this.OpeningCash;State = this.State;
    }
}
public sealed record CommercialRegisterReport
{
    public CommercialRegisterReport(CommercialRegister Register,RegisterJournal Journal,
        IReadOnlyList<SuspendedSale>? Suspensions=null)
    {
        this.Register=Register;this.Journal=Journal;this.Suspensions=Suspensions;
    }
    public CommercialRegister Register { get; init; }
    public RegisterJournal Journal { get; init; }
    public IReadOnlyList<SuspendedSale>? Suspensions { get; init; }
    /// <summary>
    /// Left out of JSON when null, and the totals below count a null list as zero.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AccountPaymentRecord>? AccountPayments { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PaidOutRecord>? PaidOuts { get; init; }
    [JsonIgnore]
    public decimal PaidOutCash => PaidOuts?.Where(x=>x.Completed).Sum(x=>x.Request.Amount)??0;
    [JsonIgnore]
    public decimal AccountCash => AccountPayments?.Where(x=>!x.Cancelled).Sum(x=>x.Request.NetCash)??0;
    [JsonIgnore]
    public decimal AccountCheck => AccountPayments?.Where(x=>!x.Cancelled)
        .Sum(x=>x.Request.CheckReceived)??0;
    public decimal AccountCardTotal(TenderKind kind)
    {
        var part=AccountPayments;if(part==null)return 0;
        // A payment with null Cards adds nothing, and only card lines of the requested kind are
        // summed.
        return part.Where(x=>!x.Cancelled).SelectMany(x=>x.Request.Cards??[])
            .Where(x=>x.Kind==kind).Sum(x=>x.Amount);
    }
    public int AccountCardCount(TenderKind kind)
    {
        var part=AccountPayments;if(part==null)return 0;
        // Counts payments, not card lines: one payment with two lines of the same kind counts
        // once.
        return part.Count(x=>!x.Cancelled&&x.Request.Cards?.Any(c=>c.Kind==kind)==true);
    }
    [JsonIgnore]
    public CloseoutSummary Totals => CloseoutCalculator.Summarize(Register.Number.Station,Journal.Sales);
    [JsonIgnore]
    public decimal CashOut => (Journal.CashOut??[]).GroupBy(x=>x.Request.Cashier)
        .Sum(g=>CashOutRules.UniqueRecords(Register.Number.Station,g.Key,g).Sum(x=>x.Request.Amount));
    [JsonIgnore]
    public decimal ExpectedCash => Register.OpeningCash+Totals.NetCash+AccountCash-CashOut-PaidOutCash;
    [JsonIgnore]
    public IReadOnlyList<DepartmentCashTotal> DepartmentMovements
        => DepartmentCash.Summarize(Journal.Sales);
    public void Deconstruct(out CommercialRegister Register,out RegisterJournal Journal,
        out IReadOnlyList<SuspendedSale>? Suspensions)
    {
        Register=this.Register;Journal=this.Journal;Suspensions=this.Suspensions;
    }
}
