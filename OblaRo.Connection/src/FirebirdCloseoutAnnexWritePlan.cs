/*
 * Turns a validated register closeout into SQL insert descriptions: one HEADDPTO row per
 * department and one DSITRANS row per card transaction. Department rows bind typed integers, a
 * date and 12,2 decimals. Card rows start with a fixed set of blank text columns, fill them from
 * the transaction, and add CodePay columns when that data is present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class FirebirdCloseoutAnnexWritePlan
{
    /// <summary>
    /// Validation runs first, so no inserts are built for a closeout that fails the annex rules.
    /// </summary>
    public static IReadOnlyList<SaleSqlInsert> Create(CommercialRegisterClose close)
    {
        CommercialCloseoutAnnexRules.Validate(close);
        // Department inserts come before card inserts, in the order of the source lists.
        return [.. close.Annex.Departments.Select(Department), .. close.Annex.CardTransactions.Select(Card)];
    }

    public static SaleSqlInsert Department(CloseoutDepartmentRow row)
    {
        // Every amount column is bound as a 12-digit decimal with 2 places.
        SaleSqlValue Number(string column, decimal value) => new(column, FbDbType.Decimal, value, 0, 12, 2);
        return new("HEADDPTO", [new("SECTION", FbDbType.Integer, row.Section, 0, 0, 0), Text("NAMESEC", row.SectionName), new("DEPART", FbDbType.Integer, row.Department, 0, 0, 0), Text("NAMEDPT", row.DepartmentName), new("DATEX", FbDbType.Date, row.Date.ToDateTime(TimeOnly.MinValue), 0, 0, 0), Number("QTY", row.Quantity), Number("COST", row.Cost), Number("SALETAX", row.Tax), Number("PRICE", row.Price), Number("TOTAL", row.Total)]);
    }

    /// <summary>
    /// Amounts are written as invariant-culture text with two decimals, for example 12.5 becomes
    /// "12.50".
    /// </summary>
    public static SaleSqlInsert Card(CloseoutCardTransaction row)
    {
        static string Money(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // An eWIC refund throws before any column is built.
        if (row.Refund && row.Payment.Equals("EWIC", StringComparison.OrdinalIgnoreCase)) throw new SaleConflictException("eWIC supports Void / Reversal, not Refund. No DSITRANS return can be written for eWIC.");
        var values = new Dictionary<string, SaleSqlValue>(StringComparer.Ordinal);
        void Set(string name, string value) => values[name] = Text(name, value);
        // Every listed column is seeded with an empty string, so columns that are not set later
        // still appear in the insert.
        foreach (var column in new[] { "NUMFAC", "RESPONSEORIGIN", "DSIXRETURNCODE", "CMDSTATUS", "USERTRACEDATA", "MERCHANTID", "ACCTNO", "EXPDATE", "CARDTYPE", "CAPTURESTATUS", "TRANCODE", "AUTHCODE", "REFNO", "INVOICENO", "OPERATORID", "AVSRESULT", "PURCHASE", "AUTHORIZE", "GRATUITY", "CASHBACK", "BALANCE", "ACQREFDATA", "RECORDNO", "PAYMENT", "SEQUENCENO", "XDATE", "XTIME", "ENTRYM", "APPLAB", "CVM", "CAJA", "TIPS", "POSTAUTH", "POSTREFNO", "SERVNAME" }) values[column] = Text(column, "");
        // NUMFAC drops the first three characters of the invoice, so the invoice must have at
        // least three characters or the range throws.
        Set("NUMFAC", row.Invoice[3..]);
        Set("INVOICENO", row.Invoice);
        Set("RESPONSEORIGIN", "JALRERAPoslink");
        Set("DSIXRETURNCODE", row.ResultCode);
        Set("CMDSTATUS", row.Message);
        // A full four-digit last-four is padded with twelve asterisks; any other length leaves the
        // column empty.
        Set("ACCTNO", row.LastFour.Length == 4 ? "************" + row.LastFour : "");
        Set("CARDTYPE", row.CardType);
        Set("TRANCODE", row.Refund ? "Return" : "Sale");
        Set("AUTHCODE", row.Authorization);
        Set("REFNO", row.Reference);
        Set("PAYMENT", row.Payment);
        Set("OPERATORID", row.Cashier.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Set("PURCHASE", Money(row.Purchase));
        Set("AUTHORIZE", Money(row.Authorized));
        Set("GRATUITY", Money(row.Tip));
        Set("CASHBACK", Money(row.Cashback));
        Set("TIPS", Money(row.Tip));
        // XDATE is the only card column bound as a date rather than text.
        values["XDATE"] = new("XDATE", FbDbType.Date, row.OccurredAt.Date, 0, 0, 0);
        Set("XTIME", row.OccurredAt.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        Set("ENTRYM", row.EntryMode);
        Set("CAJA", row.Station.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        Set("SERVNAME", "JALRERA");
        // With CodePay data, SERVNAME and RESPONSEORIGIN are overwritten and five more columns are
        // added that are not in the seeded list.
        if (row.CodePay is { } codePay)
        {
            Set("SERVNAME", "CODEPAY");
            Set("RESPONSEORIGIN", "CodePayECRHub");
            Set("MERCHANTID", codePay.MerchantId);
            // The "D" format writes the payment id as hyphenated hex groups without braces.
            Set("OPERATION_ID", row.PaymentId.ToString("D"));
            Set("MERCHANT_ORDER_NO", codePay.MerchantOrderNo);
            Set("ORIG_MERCHANT_ORDER_NO", codePay.OriginalMerchantOrderNo);
            Set("TRANS_NO", codePay.TransactionNo);
        }
        return new SaleSqlInsert("DSITRANS", [.. values.Values]);
    }

    /// <summary>
    /// Text parameters are sized to the value's length, with a minimum of 1 so an empty string
    /// still gets a valid size.
    /// </summary>
    private static SaleSqlValue Text(string name, string value) => new(name, FbDbType.VarChar, value, Math.Max(1, value.Length), 0, 0);
}
