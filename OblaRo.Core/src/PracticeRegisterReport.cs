/*
 * Builds a plain-text summary or close report for one practice register and derives its cash
 * figures. Totals, CashOut, ExpectedCash and Difference are recomputed from the register and
 * journal on every access. CashOut treats a null cash-out list as empty and passes it through
 * CashOutRules.UniqueRecords before summing. Format first refuses sales or audit records from
 * another cashier, and audit records from another station. It then prints the header, sales
 * totals, tender nets and the cash reconciliation, followed by audit counts and opening-cash
 * changes.
 */
namespace OblaRo.Core;
using System.Text; using System.Globalization; using System.Text.Json.Serialization;

// Complete cashier report built from one local register. Cross-cashier or cross-station records are refused.
public sealed record PracticeRegisterReport(PracticeRegister Register, RegisterJournal Journal, IReadOnlyList<OpeningCashChange> OpeningChanges)
{ [JsonIgnore] public CloseoutSummary Totals=>CloseoutCalculator.Summarize(Register.Station,Journal.Sales); [JsonIgnore] public decimal CashOut=>CashOutRules.UniqueRecords(Register.Station,Register.Cashier,Journal.CashOut??Array.Empty<CashOutRecord>()).Sum(x=>x.Request.Amount); [JsonIgnore] public decimal ExpectedCash=>Register.OpeningCash+Totals.NetCash-CashOut; [JsonIgnore] public decimal? Difference=>Register.CountedCash is {} n?n-ExpectedCash:null; }

public static class PracticeRegisterRules {
 /// <summary>
 /// Accepts 0 through 99999.99 with at most two decimals. 12.3 passes because rounding leaves it
 /// unchanged, while 12.345 fails because it rounds to a different value.
 /// </summary>
 public static void ValidateAmount(decimal amount) { if(amount<0 || amount>99999.99m || decimal.Round(amount,2)!=amount) throw new ArgumentException("Enter an amount from $0.00 to $99,999.99 with two decimal places."); }
 /// <summary>
 /// Totals is evaluated once into a local because the property recomputes on each read. Expected
 /// cash follows the ExpectedCash formula. For example, opening 100.00 plus net cash 250.50 minus
 /// cash out 40.00 gives 310.50, and a count of 305.00 prints over/short -5.50. The title reads
 /// SUMMARY while ClosedAt is null and CLOSE afterwards, and the deposit line appears only when it
 /// is nonzero.
 /// </summary>
 public static string Format(PracticeRegisterReport report) { var r=report.Register; if(report.Journal.Sales.Any(x=>x.Header.Cashier!=r.Cashier)||report.Journal.Audit.Any(x=>x.Cashier!=r.Cashier||x.Station!=r.Station)) throw new SaleConflictException("The register report contains another cashier's records."); var totals=report.Totals; var cash=report.CashOut; var expected=r.OpeningCash+totals.NetCash-cash; var b=new StringBuilder("PRACTICE REGISTER "+(r.ClosedAt is null?"SUMMARY":"CLOSE")+"\n"); b.AppendLine(r.Reference); b.AppendLine($"Station {r.Station:00}   Cashier {r.Cashier:000}"); b.AppendLine("Opened "+Local(r.OpenedAt)); if(r.ClosedAt is {} closed) b.AppendLine("Closed "+Local(closed)); b.AppendLine("This cashier's local practice records only."); b.AppendLine(new string('─',42)); b.AppendLine($"Sales {totals.Sales}   Returns {totals.Returns}"); b.AppendLine("Subtotal       "+M(totals.Subtotal)); b.AppendLine("Tax            "+M(totals.Tax)); if(totals.Deposit!=0) b.AppendLine("Deposit        "+M(totals.Deposit)); b.AppendLine("NET TOTAL      "+M(totals.Total)); foreach(var tender in totals.Tenders) b.AppendLine(TenderCheckout.Caption(tender.Kind)+" net  "+M(tender.Net)); b.AppendLine("Change paid    "+M(totals.Change)); b.AppendLine(new string('─',42)); b.AppendLine("Opening cash   "+M(r.OpeningCash)); b.AppendLine("Net cash sales "+M(totals.NetCash)); b.AppendLine("Cash out       "+M(cash)); b.AppendLine("EXPECTED CASH  "+M(expected)); if(r.CountedCash is {} counted)
{ b.AppendLine("Counted cash   "+M(counted)); b.AppendLine("Over / short   "+M(counted-expected)); }
// Void and cancellation totals are printed for information only and are not subtracted from
// expected cash. Opening changes are listed in the order given.
var audit=SaleAudit.Summarize(report.Journal.Audit); b.AppendLine($"Voids ({audit.Voids})       {M(audit.VoidAmount)}"); b.AppendLine($"Cancellations ({audit.Cancellations})  {M(audit.CancellationAmount)}"); b.AppendLine("Void/cancel amounts are informational; not deducted again."); foreach(var change in report.OpeningChanges) b.AppendLine("Opening set "+Local(change.At)+"  "+M(change.Previous)+" → "+M(change.Amount)); b.AppendLine("Tips and other live cash movements are not connected."); b.AppendLine("No database reset, physical drawer action or official Z number."); return b.ToString(); }
 /// <summary>
 /// Always prints two decimals with a period and no thousands separator, so -5.5 becomes "-5.50".
 /// </summary>
 internal static string M(decimal n)=>n.ToString("0.00",CultureInfo.InvariantCulture);
 /// <summary>
 /// Converts to the machine's local time zone first, then uses a 12-hour clock with AM/PM.
 /// </summary>
 internal static string Local(DateTimeOffset n)=>n.ToLocalTime().ToString("MM/dd/yyyy h:mm:ss tt",CultureInfo.InvariantCulture);
}
