/*
 * Builds a plain-text daily report for one station, covering either a single cashier or, on a
 * commercial station, all cashiers. Format first checks that every input belongs to this station,
 * and to the cashier when not commercial, and throws on any mismatch. It then gets the totals from
 * CloseoutCalculator and appends fixed-width lines to a StringBuilder. The report always has a
 * header, totals and tender lines. The credit settlement, paid-out, account, cash-out and audit
 * sections depend on their inputs. Every amount goes through Money.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OblaRo.Core;

public static class LocalRegisterReport
{
    /// <summary>
    /// Ownership mismatches throw ArgumentException. Inconsistent account payments or paid outs
    /// throw InvalidDataException.
    /// </summary>
    public static string Format(int station, int cashier, DateOnly day,
        IReadOnlyList<SaleSnapshot> sales, bool practice,
        IReadOnlyList<SaleAuditEvent>? events = null,
        IReadOnlyList<CashOutRecord>? cashOut = null,
        bool commercialStation = false,
        IReadOnlyList<AccountPaymentRecord>? accountPayments = null,
        IReadOnlyList<PaidOutRecord>? paidOuts = null)
    {
        // In commercial mode sales from any cashier are accepted. Otherwise every sale header must
        // carry this cashier.
        if (!commercialStation && sales.Any(x => x.Header.Cashier != cashier))
            throw new ArgumentException("This report belongs to one cashier.");

        // Audit events must always match the station, but they only need to match the cashier
        // outside commercial mode.
        if (events != null && events.Any(x =>
            (!commercialStation && x.Cashier != cashier) || x.Station != station))
            throw new ArgumentException("Audit entries must belong to this register and cashier.");

        CloseoutSummary summary = CloseoutCalculator.Summarize(station, sales);
        IReadOnlyList<AccountPaymentRecord> payments = accountPayments ?? Array.Empty<AccountPaymentRecord>();
        // Account payments are rejected unless the station is commercial, every record is for this
        // station and operation ids are unique. For example, two records sharing one id give 1
        // distinct against a count of 2, which throws.
        if (payments.Count != 0 && (!commercialStation ||
            payments.Any(x => x.Request.Station != station) ||
            payments.Select(x => x.Request.OperationId).Distinct().Count() != payments.Count))
            throw new InvalidDataException("The daily report has inconsistent account payments.");

        // Per-request validation runs only after the set-level checks have passed.
        foreach (AccountPaymentRecord item in payments) AccountPayments.Validate(item.Request);

        IReadOnlyList<PaidOutRecord> payouts = paidOuts ?? Array.Empty<PaidOutRecord>();
        // Paid outs follow the same rules as account payments: commercial only, this station,
        // unique operation ids.
        if (payouts.Count > 0 && (!commercialStation || payouts.Any(x => x.Request.Station != station) ||
            payouts.Select(x => x.Request.OperationId).Distinct().Count() != payouts.Count))
            throw new InvalidDataException("The daily report has inconsistent paid outs.");
        foreach (PaidOutRecord item in payouts) PaidOutRules.Validate(item);

        // Only completed paid outs reduce cash. Pending and cancelled ones appear only in the
        // status counts.
        decimal paidOut = payouts.Where(x => x.Completed).Sum(x => x.Request.Amount);
        // Unlike paid outs, account cash and check include every payment that is not cancelled,
        // pending ones as well.
        decimal accountCash = payments.Where(x => !x.Cancelled).Sum(x => x.Request.NetCash);
        decimal accountCheck = payments.Where(x => !x.Cancelled).Sum(x => x.Request.CheckReceived);

        // Commercial mode groups cash outs by cashier, so UniqueRecords runs once per cashier.
        // Otherwise all records are checked against this one cashier.
        IReadOnlyList<CashOutRecord> cashOuts = commercialStation
            ? (cashOut ?? Array.Empty<CashOutRecord>())
                .GroupBy(x => x.Request.Cashier)
                .SelectMany(g => CashOutRules.UniqueRecords(station, g.Key, g))
                .ToArray()
            : CashOutRules.UniqueRecords(station, cashier, cashOut ?? Array.Empty<CashOutRecord>());
        // A non-practice single-cashier report must end up with no cash-out records. Commercial
        // reports are exempt.
        if (!practice && !commercialStation && cashOuts.Count != 0)
            throw new ArgumentException("Practice cash-out records cannot be included in a commercial report.");
        var sb = new StringBuilder("");
        sb.AppendLine(commercialStation ? "STATION DAILY SUMMARY" : (practice ? "PRACTICE REGISTER REPORT" : "LOCAL REGISTER REPORT"));
        // The station is padded to two digits and the cashier to three. For example, station 3 and
        // cashier 7 give "Station 03   Cashier 007".
        sb.AppendLine(commercialStation ? $"Station {station:00} · All cashiers" : $"Station {station:00}   Cashier {cashier:000}");
        sb.AppendLine(day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        sb.AppendLine(commercialStation
            ? "Commercial receipts and movements saved by this station."
            : "This cashier's local records only.");
        sb.AppendLine("Preview only · No register reset or Z close.");
        sb.AppendLine(new string('─', 42));

        sb.AppendLine($"Sales          {summary.Sales}");
        sb.AppendLine($"Returns        {summary.Returns}");
        sb.AppendLine("Subtotal       " + Money(summary.Subtotal));
        sb.AppendLine("Tax            " + Money(summary.Tax));
        // The deposit line is left out when it is zero.
        if (summary.Deposit != decimal.Zero)
            sb.AppendLine("Deposit        " + Money(summary.Deposit));
        sb.AppendLine("NET TOTAL      " + Money(summary.Total));
        sb.AppendLine(new string('─', 42));

        foreach (TenderSummary tender in summary.Tenders)
        {
            sb.AppendLine(TenderCheckout.Caption(tender.Kind));
            sb.AppendLine($"  Sales   ({tender.SaleCount})  {Money(tender.Sales)}");
            sb.AppendLine($"  Refunds ({tender.RefundCount})  {Money(tender.Refunds)}");
            sb.AppendLine("  Net          " + Money(tender.Net));
        }
        // One settlement block is written per entry from DualPricing.Deposits. Net credit is
        // collected minus refunded, e.g. 100.00 − 10.00 = 90.00. The rate prints with up to four
        // decimals and no trailing zeros.
        foreach (CreditDepositSummary deposit in DualPricing.Deposits(sales))
        {
            sb.AppendLine(new string('=', 42));
            sb.AppendLine("CREDIT CARD SETTLEMENT SUMMARY");
            sb.AppendLine("Credit payments " + Money(deposit.Collected));
            sb.AppendLine("Credit refunds  " + Money(deposit.Refunded));
            sb.AppendLine("Net credit      " + Money(deposit.Collected - deposit.Refunded));
            sb.AppendLine($"PROCESSING FEES ({deposit.Rate:0.####}%) " + Money(deposit.ProcessingFees));
            sb.AppendLine("NET BANK DEPOSIT " + Money(deposit.NetDeposit));
            sb.AppendLine("Estimated from the saved processing rate.");
            sb.AppendLine(new string('=', 42));
        }

        sb.AppendLine("Change paid    " + Money(summary.Change));
        sb.AppendLine("Net cash       " + Money(summary.NetCash));
        if (payouts.Count > 0)
        {
            sb.AppendLine($"Paid out ({payouts.Count(x => x.Completed)})   {Money(paidOut)}");
            sb.AppendLine($"Paid outs pending: {payouts.Count(x => !x.Completed && !x.Cancelled)} · Cancelled: {payouts.Count(x => x.Cancelled)}");
        }
        if (payments.Count > 0)
        {
            sb.AppendLine("Account cash   " + Money(accountCash));
            sb.AppendLine("Account check  " + Money(accountCheck));
            sb.AppendLine($"Account receipts: {payments.Count(x => x.Completed)} · Pending: {payments.Count(x => !x.Completed && !x.Cancelled)} · Cancelled: {payments.Count(x => x.Cancelled)}");
        }
        // The test is on the raw cashOut argument, so an empty non-null list still prints this
        // section with a zero count.
        if (cashOut != null && (practice || commercialStation))
        {
            decimal recordedOut = cashOuts.Sum(x => x.Request.Amount);
            sb.AppendLine($"Cash out ({cashOuts.Count})  {Money(recordedOut)}");
            // For example, net cash 500.00 + account cash 50.00 − cash out 200.00 − paid out 20.00
            // = 330.00. Account checks are not added.
            sb.AppendLine("Cash after out " + Money(summary.NetCash + accountCash - recordedOut - paidOut));
            sb.AppendLine("Opening cash and other cash movements excluded.");
            foreach (CashOutRecord control in cashOuts)
            {
                sb.AppendLine(control.Reference);
                sb.AppendLine("  Cash out     " + Money(control.Request.Amount));
            }
        }
        else sb.AppendLine("Opening cash and cash movements excluded.");

        if (events != null)
        {
            // Void and cancellation totals are only shown. They are not subtracted from any figure
            // above.
            SaleAuditSummary audit = SaleAudit.Summarize(events);
            sb.AppendLine(new string('─', 42));
            sb.AppendLine($"Voids ({audit.Voids})       {Money(audit.VoidAmount)}");
            sb.AppendLine($"Cancellations ({audit.Cancellations})  {Money(audit.CancellationAmount)}");
            sb.AppendLine("Voids/cancellations are informational;");
            sb.AppendLine("not deducted again from the net total.");
            sb.AppendLine("Audit starts with this application version.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Always two decimals with invariant culture and no grouping separator, e.g. 1234.5 becomes
    /// "1234.50".
    /// </summary>
    internal static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
}
