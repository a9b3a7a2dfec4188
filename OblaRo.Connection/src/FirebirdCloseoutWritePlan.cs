/*
 * Builds the parameter set for one CLOSE_OUT row from a frozen commercial register close. Create
 * validates the close and its report, then seeds every counter and amount column with zero. It
 * then overwrites those columns from tender totals, department movements, paid-outs, account
 * payments, per-sale tax lines, the audit summary and an optional credit settlement. Because
 * values is keyed by column name, a later assignment replaces an earlier one, so a zero default
 * stays only where no later step writes that column. Several report states throw before any
 * SaleSqlInsert is returned: unsupported tenders, eWIC refunds, pending paid-outs, unconfirmed
 * account payments and an unknown tax projection version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class FirebirdCloseoutWritePlan
{
    public static SaleSqlInsert Create(CommercialRegisterClose close)
    {
        var report = close.Report;
        CommercialRegisterRules.Validate(report);
        PracticeRegisterRules.ValidateAmount(close.CountedCash);
        // The close must carry a non-empty operation id, a cashier between 1 and 32767, a set
        // ClosedAt and a register already in the Closed state; otherwise ArgumentException is
        // thrown.
        if (close.OperationId == Guid.Empty ||
            (close.ClosedBy is < 1 or > short.MaxValue) ||
            close.ClosedAt == default ||
            close.Report.Register.State != CommercialRegisterState.Closed)
        {
            throw new ArgumentException("Invalid frozen register close.");
        }
        // Only projection versions 0 and 1 have tax branches below, so any other version is
        // refused instead of being posted with an undefined basis.
        if (close.TaxProjectionVersion is < 0 or > 1)
        {
            throw new SaleConflictException(
                "The saved close has an unsupported tax projection version.");
        }
        // Ordinal keys make column names match exactly, and reassigning a key replaces its earlier
        // parameter.
        var values = new Dictionary<string, SaleSqlValue>(StringComparer.Ordinal);
        void Add(string key, int value) => values[key] = new(
            key,
            FbDbType.Integer,
            value);
        // Rounds through Pos01Calculator.Numeric to the requested scale before the range check, so
        // the 9,999,999,999.99 limit applies to the rounded value at both scales; scale 4 gets
        // precision 14, any other scale gets 12.
        void AddNumber(string key, decimal value, byte scale = 2)
        {
            value = Pos01Calculator.Numeric(value, scale);
            if (Math.Abs(value) > 9_999_999_999.99m)
            {
                throw new InvalidOperationException(
                    "The register amount exceeds its existing database field.");
            }
            values[key] = new(
                key,
                FbDbType.Decimal,
                value,
                Precision: scale == 4 ? (byte)14 : (byte)12,
                Scale: scale);
        }
        // Text longer than size is rejected rather than truncated; the same helper is used for the
        // close number and both time strings.
        void AddText(string key, string value, int size)
        {
            if (value.Length > size)
            {
                throw new InvalidOperationException(
                    "The register number exceeds its existing database field.");
            }
            values[key] = new(key, FbDbType.VarChar, value, Size: size);
        }
        string[] intValues =
        [
            "Q_SALE","Q_CASH","Q_DEBIT","Q_CREDIT","Q_EBT","Q_EBTCASH","Q_GIFT","Q_WIC",
            "Q_CHECK","Q_ACC","Q_STCRE","Q_RSTCRE","Q_RCASH","Q_CANC","Q_POUT","Q_RCHECK",
            "Q_REBATE","Q_SAVE","Q_VOID","Q_TIP","Q_RDEBIT","Q_RCREDIT","Q_REBT",
            "Q_REBTCASH","QTENDER1","QRTENDER1","QDCASHBACK","QECASHBACK","QCONTDEP",
            "Q_ACASH","Q_ADEBIT","Q_ACREDIT","Q_ACHECK","Q_PAYIN","Q_RWIC","Q_RACC",
            "Q_RGIFT","Q_EWIC","Q_REWIC"
        ];
        // The integer columns start at zero so the insert always carries them even when no tender
        // of that kind exists.
        foreach (var key in intValues) Add(key, 0);
        string[] amountValues =
        [
            "T_SALE","T_CASH","T_DEBIT","T_CREDIT","T_EBT","T_EBTCASH","T_GIFT","T_WIC",
            "T_CHECK","T_ACC","T_STCRE","T_RSTCRE","T_RCASH","T_CANC","TAXABLE","NONTAX",
            "T_POUT","T_RCHECK","T_REBATE","T_SAVE","T_VOID","T_TIP","T_RDEBIT","T_RCREDIT",
            "T_REBT","T_REBTCASH","TTENDER1","TRTENDER1","TDCASHBACK","TECASHBACK","VCONTDEP",
            "Q_POINT","T_POINT","T_ACASH","T_ADEBIT","N_ACREDIT","N_ACHECK","T_PAYIN","T_RWIC",
            "T_RACC","T_RGIFT","T_EWIC","T_REWIC"
        ];
        // Q_POINT is seeded here as an amount, and it is later written through AddNumber as well.
        foreach (var key in amountValues) AddNumber(key, 0);

        var totals = report.Totals;
        // The journal can hold several snapshots for one SaleId, so only the first per sale is
        // read and each tip is counted once; tips of zero or less are dropped, e.g. tips 2.00,
        // 0.00 and 3.00 give Q_TIP 2 and T_TIP 5.00.
        decimal[] tipAmounts = report.Journal.Sales
            .GroupBy(x => x.Header.SaleId)
            .Select(x => SaleTips.Amount(x.First()))
            .Where(x => x > 0)
            .ToArray();
        Add("Q_TIP", tipAmounts.Length);
        AddNumber("T_TIP", tipAmounts.Sum());
        // Any eWIC tender with a refund count or refund amount blocks the post.
        if (totals.Tenders.Any(x => x.Kind == TenderKind.Ewic &&
                                    (x.RefundCount != 0 || x.Refunds != 0m)))
        {
            throw new SaleConflictException(
                "eWIC refunds cannot be posted. Review the original transaction through " +
                "Void / Reversal.");
        }
        var departmentMovements = report.DepartmentMovements;
        var departmentIn = departmentMovements.Sum(x => x.In);
        var departmentOut = departmentMovements.Sum(x => x.Out);
        // Net department movement, e.g. In 50.00 and Out 20.00 gives 30.00, which is later
        // subtracted from T_SALE, T_CASH and NONTAX.
        var departmentChange = departmentIn - departmentOut;
        // Every tender kind in the totals must pass CommercialSaleRules.SupportsTender before
        // anything is posted.
        if (totals.Tenders.Any(x => !CommercialSaleRules.SupportsTender(x.Kind)))
        {
            throw new InvalidOperationException(
                "Complete the payment processor's closing workflow before posting this register.");
        }
        AddText("NUMCLOSE", close.Number, 11);
        // STATION is a SmallInt column, so the station number is narrowed to short.
        values["STATION"] = new(
            "STATION",
            FbDbType.SmallInt,
            (short)report.Register.Number.Station);
        Add("SEC", report.Register.Number.Closeout);
        Add("CASHIER", close.ClosedBy);
        values["XDATE"] = new("XDATE", FbDbType.Date, close.ClosedAt.Date);
        // Invariant 24-hour HH:mm:ss yields 8 characters, within both the 20-character XTIME and
        // 8-character TIMEINI limits.
        AddText(
            "XTIME",
            close.ClosedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            20);
        AddText(
            "TIMEINI",
            report.Register.OpenedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            8);
        AddNumber("CASHINIT", report.Register.OpeningCash);
        Add("Q_SALE", totals.Sales);
        AddNumber("T_SALE", totals.Total - departmentChange);
        // SingleOrDefault throws if the totals hold more than one entry of the same tender kind.
        var cash = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Cash);
        var check = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Check);
        int cashSales = cash?.SaleCount ?? 0;
        int cashRefunds = cash?.RefundCount ?? 0;
        decimal cashRefundTotal = cash?.Refunds ?? 0m;
        // For each distinct sale with active department cash, its original cash count is first
        // backed out: a refund loses one from cashRefunds and its payments from the refund total,
        // and a sale loses one from cashSales. It is then re-counted by merchandise total, e.g.
        // merchandise -15.00 adds one refund and 15.00 to cashRefundTotal, while 0.00 adds nothing
        // back.
        foreach (var saleSnapshot in report.Journal.Sales
                     .GroupBy(x => x.Header.SaleId)
                     .Select(g => g.First())
                     .Where(DepartmentCash.HasActive))
        {
            var sale = CompletedSale.Read(saleSnapshot);
            if (sale.IsRefund)
            {
                cashRefunds--;
                cashRefundTotal -= sale.Payments.Sum(x => x.Amount);
            }
            else
            {
                cashSales--;
            }
            var merchandise = DepartmentCash.MerchandiseTotal(saleSnapshot);
            if (merchandise > 0m)
            {
                cashSales++;
            }
            else if (merchandise < 0m)
            {
                cashRefunds++;
                cashRefundTotal -= merchandise;
            }
        }
        Add("Q_CASH", cashSales);
        // T_CASH comes from NetCash less the department change, not from the adjusted counts
        // above.
        AddNumber("T_CASH", totals.NetCash - departmentChange);
        Add("Q_RCASH", cashRefunds);
        AddNumber("T_RCASH", cashRefundTotal);
        Add("Q_PAYIN", departmentMovements.Sum(x => x.InCount));
        AddNumber("T_PAYIN", departmentIn);
        Add("Q_CHECK", check?.SaleCount ?? 0);
        AddNumber("T_CHECK", check?.Sales ?? 0m);
        // A null PaidOuts list counts as none; a paid-out that is neither completed nor cancelled
        // blocks the post.
        if (report.PaidOuts?.Any(x => !x.Completed && !x.Cancelled) == true)
        {
            throw new SaleConflictException(
                "Resolve the paid-out confirmation before posting the register close.");
        }
        // Paid-out counts and cash combine completed paid-outs with department out movements.
        Add("Q_POUT", (report.PaidOuts?.Count(x => x.Completed) ?? 0) +
                       departmentMovements.Sum(x => x.OutCount));
        AddNumber("T_POUT", report.PaidOutCash + departmentOut);
        Add("Q_RCHECK", check?.RefundCount ?? 0);
        AddNumber("T_RCHECK", check?.Refunds ?? 0m);
        // A present Annex switches the eWIC group to the WIC columns and makes the other card
        // kinds report Net instead of Sales.
        var queued = close.Annex != null;

        foreach (var (kind, suffix) in new[]
        {
            (TenderKind.Credit, "CREDIT"),
            (TenderKind.Debit, "DEBIT"),
            (TenderKind.EbtCash, "EBTCASH"),
            (TenderKind.Ewic, queued ? "WIC" : "EWIC"),
            (TenderKind.EbtFood, "EBT")
        })
        {
            // The Ewic pass also collects Wic tenders, so both kinds land in the same EWIC or WIC
            // columns.
            var cards = totals.Tenders.Where(x => x.Kind == kind ||
                                                  kind == TenderKind.Ewic && x.Kind == TenderKind.Wic)
                .ToArray();
            Add($"Q_{suffix}", cards.Sum(x => x.SaleCount));
            // When queued, every kind except eWIC writes Net; eWIC always writes Sales.
            AddNumber($"T_{suffix}", cards.Sum(x => queued && kind != TenderKind.Ewic ? x.Net : x.Sales));
            Add($"Q_R{suffix}", cards.Sum(x => x.RefundCount));
            AddNumber($"T_R{suffix}", cards.Sum(x => x.Refunds));
        }
        var account = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Account);
        Add("Q_ACC", account?.SaleCount ?? 0);
        AddNumber("T_ACC", account?.Sales ?? 0m);
        Add("Q_RACC", account?.RefundCount ?? 0);
        AddNumber("T_RACC", account?.Refunds ?? 0m);
        var tender1 = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Custom);
        Add("QTENDER1", tender1?.SaleCount ?? 0);
        AddNumber("TTENDER1", tender1?.Sales ?? 0m);
        Add("QRTENDER1", tender1?.RefundCount ?? 0);
        AddNumber("TRTENDER1", tender1?.Refunds ?? 0m);
        var points = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Reward);
        // Q_POINT is written as a decimal at scale 2, matching its place in amountValues.
        AddNumber("Q_POINT", points?.SaleCount ?? 0);
        AddNumber("T_POINT", points?.Sales ?? 0m);
        var store = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.StoreCredit);
        Add("Q_STCRE", store?.SaleCount ?? 0);
        AddNumber("T_STCRE", store?.Sales ?? 0m);
        Add("Q_RSTCRE", store?.RefundCount ?? 0);
        AddNumber("T_RSTCRE", store?.Refunds ?? 0m);
        var gift = totals.Tenders.SingleOrDefault(x => x.Kind == TenderKind.Gift);
        Add("Q_GIFT", gift?.SaleCount ?? 0);
        AddNumber("T_GIFT", gift?.Sales ?? 0m);
        Add("Q_RGIFT", gift?.RefundCount ?? 0);
        AddNumber("T_RGIFT", gift?.Refunds ?? 0m);
        // A null list counts as empty and cancelled payments are ignored; any remaining payment
        // that is neither completed nor queued blocks the post.
        var accountPayments = (report.AccountPayments ?? []).Where(x => !x.Cancelled).ToArray();
        if (accountPayments.Any(x => !x.Completed && !x.Queued))
        {
            throw new InvalidDataException(
                "Confirm account payments before posting the register close.");
        }
        // Counts are per payment with positive cash or check received, while the amounts come from
        // the report's aggregate totals.
        Add("Q_ACASH", accountPayments.Count(x => x.Request.CashReceived > 0m));
        AddNumber("T_ACASH", report.AccountCash);
        Add("Q_ACHECK", accountPayments.Count(x => x.Request.CheckReceived > 0m));
        AddNumber("N_ACHECK", report.AccountCheck);
        Add("Q_ADEBIT", report.AccountCardCount(TenderKind.Debit));
        AddNumber("T_ADEBIT", report.AccountCardTotal(TenderKind.Debit));
        Add("Q_ACREDIT", report.AccountCardCount(TenderKind.Credit));
        AddNumber("N_ACREDIT", report.AccountCardTotal(TenderKind.Credit));
        // Q_AEBT and N_AEBT are not in the default lists, so they appear in the insert only when
        // EBT cash account payments exist.
        if (report.AccountCardCount(TenderKind.EbtCash) > 0)
        {
            Add("Q_AEBT", report.AccountCardCount(TenderKind.EbtCash));
            AddNumber("N_AEBT", report.AccountCardTotal(TenderKind.EbtCash));
        }
        // Five tax slots follow the header's rate positions; only the first three become TAX1–TAX3
        // and TAXABLE1–TAXABLE3, though all five feed NONTAX.
        var taxTotals = new decimal[5];
        var measuredTaxBasis = new decimal[5];
        var forcedCurrentTaxTotals = new decimal[5];
        decimal totalForcedCurrentTaxability = 0m;
        decimal forcedTaxExemptMerchandise = 0m;
        foreach (var sale in report.Journal.Sales.GroupBy(x => x.Header.SaleId)
                     .Select(g => g.First()))
        {
            var taxes = sale.Header.Taxes;
            var rates = new[] { taxes.Rate1, taxes.Rate2, taxes.Rate3, taxes.Rate4, taxes.Rate5 };
            var settlementLines = DualPricing.SettlementLines(sale);
            var actual = new[]
            {
                settlementLines.Sum(x => x.Taxvalue1),
                settlementLines.Sum(x => x.Taxvalue2),
                settlementLines.Sum(x => x.Taxvalue3),
                settlementLines.Sum(x => x.Taxvalue4),
                settlementLines.Sum(x => x.Taxvalue5)
            };
            for (int rate = 0; rate < 5; rate++)
            {
                taxTotals[rate] += actual[rate];
                if (rates[rate] > 0m)
                {
                    // The basis is recovered from the tax, e.g. 0.70 tax at rate 7 gives 0.70 /
                    // 0.07 = 10.00; rates of zero or less add no basis.
                    measuredTaxBasis[rate] += actual[rate] / (rates[rate] / 100m);
                }
            }
            // Version 1 uses each settlement line's stored taxable basis instead of back-computing
            // it, skipping lines whose Borrador is non-zero.
            if (close.TaxProjectionVersion == 1)
            {
                foreach (var line in settlementLines.Where(x => x.Borrador == 0))
                {
                    var basis = new[]
                    {
                        line.Taxable1, line.Taxable2, line.Taxable3,
                        line.Taxable4, line.Taxable5
                    };
                    decimal forcedCurrentLineTaxability = 0m;
                    decimal forcedCurrentCollectorTaxability = 0m;
                    for (int rate = 0; rate < 5; rate++)
                    {
                        if (rates[rate] <= 0m) continue;
                        // The stored basis takes the sign of Priceext, so returns reduce the
                        // totals, and a zero Priceext contributes nothing.
                        decimal contribution =
                            Math.Sign(line.Priceext) * Math.Abs(basis[rate]);
                        forcedCurrentTaxTotals[rate] += contribution;
                        // Keeps the largest-magnitude contribution so a line taxed at several
                        // rates counts its basis once, e.g. basis 10.00 at rates 1 and 2 adds
                        // 10.00 to both rate slots but only 10.00, not 20.00, to total taxability;
                        // ties keep the first rate.
                        if (Math.Abs(contribution) >
                            Math.Abs(forcedCurrentLineTaxability))
                        {
                            forcedCurrentLineTaxability = contribution;
                        }
                        // The same pick, limited to the first three rates, feeds TAXABLE.
                        if (rate < 3 && Math.Abs(contribution) >
                            Math.Abs(forcedCurrentCollectorTaxability))
                        {
                            forcedCurrentCollectorTaxability = contribution;
                        }
                    }
                    totalForcedCurrentTaxability += forcedCurrentLineTaxability;
                    forcedTaxExemptMerchandise += forcedCurrentCollectorTaxability;
                }
            }
        }
        // Tax amounts keep scale 4 while taxable bases are stored at scale 2.
        for (int rate = 0; rate < 3; rate++)
        {
            AddNumber($"TAX{rate + 1}", taxTotals[rate], 4);
            AddNumber(
                $"TAXABLE{rate + 1}",
                close.TaxProjectionVersion == 1
                    ? forcedCurrentTaxTotals[rate]
                    : measuredTaxBasis[rate]);
        }
        // TAXES covers only the first three rates.
        AddNumber("TAXES", taxTotals.Take(3).Sum(), 4);
        AddNumber(
            "TAXABLE",
            close.TaxProjectionVersion == 1
                ? forcedTaxExemptMerchandise
                : measuredTaxBasis.Take(3).Sum());
        // Version 1 uses Subtotal + Deposit - departmentChange - forced taxability; version 0 uses
        // Total - departmentChange - basis - tax over all five rates, e.g. 110.00 - 0 - 100.00 -
        // 7.00 gives 3.00.
        AddNumber(
            "NONTAX",
            close.TaxProjectionVersion == 1
                ? totals.Subtotal + totals.Deposit - departmentChange -
                  totalForcedCurrentTaxability
                : totals.Total - departmentChange - measuredTaxBasis.Sum() -
                  taxTotals.Sum());
        var audit = SaleAudit.Summarize(report.Journal.Audit);
        Add("Q_VOID", audit.Voids);
        AddNumber("T_VOID", audit.VoidAmount);
        Add("Q_CANC", audit.Cancellations);
        AddNumber("T_CANC", audit.CancellationAmount);
        // A null Suspensions list posts zero count and zero total.
        Add("Q_SAVE", report.Suspensions?.Count ?? 0);
        AddNumber("T_SAVE", report.Suspensions?.Sum(x => x.Total) ?? 0m);
        // Container deposit quantity is summed over the lines of one snapshot per sale, while the
        // value comes from the report totals.
        Add("QCONTDEP", report.Journal.Sales.GroupBy(x => x.Header.SaleId)
            .Select(g => g.First()).Sum(x => x.Lines.Sum(l => l.Qcontdep)));
        AddNumber("VCONTDEP", totals.Deposit);
        var creditSettlement = close.CreditSettlement;
        // Settlement columns are written only when a settlement exists, and only after it
        // validates against the report.
        if (creditSettlement is not null)
        {
            creditSettlement.Validate(report);
            Add("CC_SETTLEMENT_VERSION", creditSettlement.Version);
            Add("CC_RATE_COUNT", creditSettlement.Rates.Count);
            // A single fee rate is stored directly; with none or several the column holds 0 and
            // the full rates go to CC_RATE_DETAILS as JSON.
            AddNumber(
                "CC_FEE_RATE",
                creditSettlement.Rates.Count == 1 ? creditSettlement.Rates[0].Rate : 0m,
                4);
            AddNumber("CC_COLLECTED", creditSettlement.Collected);
            AddNumber("CC_REFUNDED", creditSettlement.Refunded);
            AddNumber("CC_PROCESSOR_FEE", creditSettlement.ProcessingFees);
            AddNumber("CC_BANK_DEPOSIT", creditSettlement.NetDeposit);
            values["CC_RATE_DETAILS"] = new(
                "CC_RATE_DETAILS",
                FbDbType.Text,
                JsonSerializer.Serialize(creditSettlement));
        }
        // Each distinct column key yields exactly one parameter for the CLOSE_OUT insert.
        return new("CLOSE_OUT", values.Values.ToArray());
    }
}
