/*
 * Builds the parameterized INSERT statements that record one completed sale in the HEADSALE and
 * DETSALE tables, and checks every value against its column's size while building them. Create
 * validates the sale and receipt first. It then maps the header, totals and tender sums into one
 * header insert, and each detail line into its own insert. The inventory effects are carried
 * through unchanged. SaleSqlInsert writes quoted column names and numbered placeholders in
 * matching order, and a separate pair of records decides whether database checks allow work to
 * continue.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Connection;

public sealed record SaleSqlInsert(string Table, IReadOnlyList<SaleSqlValue> Values)
{
    public string Sql => $"INSERT INTO {Table} ({string.Join(",", Values.Select(x => "\"" + x.Column + "\""))}) VALUES ({string.Join(",", Values.Select((_, i) => "@p" + i))})";
}
public sealed record FirebirdSaleWritePlan(SaleSqlInsert Header, IReadOnlyList<SaleSqlInsert> Details, IReadOnlyList<SaleInventoryEffect> Inventory)
{
    public static FirebirdSaleWritePlan Create(CommercialSalePosting posting)
    {
        var sale = posting.Sale;
        var receipt = posting.Receipt;
        var h = sale.Snapshot.Header;
        var t = sale.Totals;
        // Validation runs before any value is mapped or range-checked.
        CommercialSaleRules.Validate(sale, receipt);
        var date = receipt.ReceiptTime.Date;
        // Uses a 24-hour invariant format, such as 14:05, so the text fits the 8-character HORA
        // and XTIME fields whatever the current culture is.
        var time = receipt.ReceiptTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // Sums the signed amounts of every tender of one kind, so negative tenders subtract; a
        // kind with no tenders sums to 0.
        decimal TenderTotal(TenderKind kind) => sale.Tenders.Where(x => x.Kind == kind).Sum(x => x.SignedAmount);
        // A missing customer or a negative id is stored as 0. TaxComponents needs at least five
        // entries. Values are checked as they are built, so one field that does not fit throws and
        // no plan is returned.
        var header = new SaleSqlInsert("HEADSALE", new SaleSqlValue[]{
            Text("NUMINV",receipt.Invoice,11), Small("TYPETRANS",h.TransactionType), Day("XDATE",date), Small("TOTITEM",t.ItemCount), Money("TOTAL",t.Total), Small("STATION",h.Station), Int("CLOSEOUT",receipt.Closeout), Text("HORA",time,8), Int("NACCOUNT",Math.Max(0,h.Customer?.Id??0)), Small("NCASHIER",h.Cashier), Money("TAX",t.Tax), Money("EBT",t.EbtEligible), Money("WIC",t.WicEligible), Money("SUBTOTAL",t.Subtotal), Money("DISCOUNT",t.Discount), Money("CHANGE",sale.SignedChange), Money("VCASH",TenderTotal(TenderKind.Cash)), Money("VDEBIT",TenderTotal(TenderKind.Debit)), Money("VCREDIT",TenderTotal(TenderKind.Credit)), Money("VEBT",TenderTotal(TenderKind.EbtFood)), Money("VEBTCASH",TenderTotal(TenderKind.EbtCash)), Money("VWIC",TenderTotal(TenderKind.Wic)), Money("VCHECK",TenderTotal(TenderKind.Check)), Money("VSTCREDIT",TenderTotal(TenderKind.StoreCredit)), Money("VACCOUNT",TenderTotal(TenderKind.Account)), Money("VGIFT",TenderTotal(TenderKind.Gift)), Money("VPOINT",TenderTotal(TenderKind.Reward)), Text("NCLOSE","0",11), Money("MCOST",t.Cost), Money("NONTAX",t.NonTax), Money("TAXABLE",t.Taxable), Money("TAX1",t.TaxComponents[0]), Money("TAX2",t.TaxComponents[1]), Money("TAX3",t.TaxComponents[2]), Money("TAX4",t.TaxComponents[3]), Money("TAX5",t.TaxComponents[4]), Money("TIP",SaleTips.Amount(sale.Snapshot)), Money("VLOTTERY",0m), Small("IDEMPLOY",receipt.EmployeeId), Int("IDCLIENT",receipt.ClientId), Money("CHARGEFEE",RestaurantGratuity.Settlement(sale.Snapshot).Amount), Money("VCT1",TenderTotal(TenderKind.Custom)), Money("DCASHBACK",0m), Money("ECASHBACK",0m), Int("QCONTDEP",t.DepositCount), Money("VCONTDEP",t.Deposit), Money("POINT",sale.Loyalty?.Earned??0), Int("IDLOYALTY",sale.Loyalty?.MemberId??0) });
        // Each detail line repeats the header's invoice, station, time and date. CANT stores
        // quantity times multiplier at four decimals, for example 2 × 12 = 24.0000. ToArray builds
        // every insert now, so a field error appears here rather than at write time.
        var details = sale.Details.Select(x => new SaleSqlInsert("DETSALE", new SaleSqlValue[]{
            Text("NUMINV",receipt.Invoice,11), Small("STATION",h.Station), Int("SEC",receipt.Sequence), Text("XTIME",time,8), Day("XDATE",date), Small("CASHIER",h.Cashier), Small("NOLINE",x.LineNumber), Small("TYPETRANS",x.TransactionType), Int("ID",x.ItemId), Text("BARCODE",x.Barcode,16), Text("DESCRIP",x.Description,40), Small("TOTITEM",x.ItemCount), Number("CANT",x.Quantity*x.QuantityMultiplier,4), Number("QTY",x.Qty,4), Money("COST",x.Cost), Money("COSTEXT",x.CostExtended), Money("PRICE",x.Price), Money("PRICEEXT",x.PriceExtended), Money("VPRICE",x.OriginalPrice), Money("VPRICEEXT",x.OriginalPriceExtended), Money("DISCOUNT",x.Discount), Money("TAXABLE",x.Taxable), Money("TAXRATE",x.TaxRate), Money("TAXVALUE",x.TaxValue), Money("NONVAT",x.NonTax), Money("VAT",x.TaxableAmount), Int("DEPART",x.Department), Int("SECTION",x.Section), Int("CATEGORY",x.Category), Int("VENDOR",x.Vendor), Int("DIVISION",x.Division), Text("SERIAL",x.Serial,16), Int("MIXMATCH",x.MixMatch), Small("UNITCASE",x.UnitCase), Small("DELI",x.Deli), Small("IDCONTDEP",x.DepositId), Int("QCONTDEP",x.DepositCount), Money("VCONTDEP",x.DepositUnitValue), Money("TCONTDEP",x.DepositTotal) })) .ToArray();
        return new(header,details,sale.Inventory);
    }
    private static SaleSqlValue Text(string name,string value,int maximum)
    {
        // Text that is too long, or that contains NUL characters, is rejected rather than cut
        // short.
        if(value.Length>maximum || value.Contains('\0')) throw new InvalidOperationException(name+" does not fit the existing database field.");
        return new SaleSqlValue(name,FbDbType.VarChar,value,maximum);
    }
    private static SaleSqlValue Int(string name,int value) => new(name,FbDbType.Integer,value);
    /// <summary>
    /// Values outside -32768..32767 throw instead of wrapping silently in the short cast.
    /// </summary>
    private static SaleSqlValue Small(string name,int value) { if(value<short.MinValue||value>short.MaxValue) throw new InvalidOperationException(name+" exceeds the existing database field range."); return new(name,FbDbType.SmallInt,(short)value); }
    private static SaleSqlValue Day(string name,DateTime value) => new(name,FbDbType.Date,value.Date);
    private static SaleSqlValue Money(string name,decimal value) => Number(name,value,2);
    private static SaleSqlValue Number(string name,decimal value,byte scale)
    {
        // The bound is checked on the result of Pos01Calculator.Numeric. Scale 4 allows
        // ±99,999,999.9999 and any other scale allows ±9,999,999,999.99, which is twelve digits
        // either way.
        var rounded = Pos01Calculator.Numeric(value,scale); var max=scale==4?99_999_999.9999m:9_999_999_999.99m;
        if(rounded<-max||rounded>max) throw new InvalidOperationException(name+" exceeds the existing database field range.");
        return new(name,FbDbType.Decimal,rounded,0,12,scale);
    }
}
public sealed record DatabaseVerification(string Name,bool Required,bool Success,string Message);
public sealed record FirebirdVerification(IReadOnlyList<DatabaseVerification> Results)
{
    /// <summary>
    /// Returns false when no result is marked required, even if every check succeeded. Otherwise
    /// every required check must have succeeded, and failures of optional checks are ignored.
    /// </summary>
    public bool CanContinue => Results.Any(x=>x.Required) && Results.Where(x=>x.Required).All(x=>x.Success);
}
