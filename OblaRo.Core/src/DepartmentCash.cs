/*
 * Recognizes sale lines that move cash in or out by department, gives them signed amounts and
 * totals them per department. Create and Normalize build a signed line, Validate re-runs Normalize
 * strictly over saved lines, and Summarize counts only active movements.
 */
namespace OblaRo.Core;

public sealed record DepartmentCashTotal(int Department,int InCount,decimal In,int OutCount,decimal Out)
{public decimal Net=>In-Out;}
public static class DepartmentCash
{
 /// <summary>
 /// Department 7 with payin 5 and payout 7 yields Out; a zero or negative department, or one
 /// matching neither, yields None. Equal payin and payout throw only when the department matches
 /// them.
 /// </summary>
 public static DepartmentCashDirection Direction(int department,int payin,int payout)
 {if(department <= 0)return DepartmentCashDirection.None;if(department == payin && department == payout)throw new InvalidOperationException("Cash In and Cash Out cannot use the same department. Review the connection's existing setup.");return department == payin ? DepartmentCashDirection.In : department == payout ? DepartmentCashDirection.Out : DepartmentCashDirection.None;}
 public static bool IsMovement(DetailLine line)=>line.DepartmentCash!=DepartmentCashDirection.None;
 public static bool HasActive(SaleSnapshot sale)=>sale.Lines.Any(x=>IsMovement(x)&&x.Borrador==0);
 public static decimal Net(SaleSnapshot sale)=>sale.Lines.Where(IsMovement).Sum(x=>x.Priceext);
 public static decimal MerchandiseTotal(SaleSnapshot sale)=>Pos01Calculator.UnpaidTotals(sale.Lines.Where(x=>!IsMovement(x))).Total;
 public static string Caption(DepartmentCashDirection direction)=>direction switch{DepartmentCashDirection.In=>"Cash In",DepartmentCashDirection.Out=>"Cash Out",_=>throw new ArgumentException("Select a Cash In or Cash Out department.")};
 public static DetailLine Create(PosProduct product,DepartmentCashDirection direction,decimal amount)
 {if(product.Id<=0||product.Department<=0)throw new ArgumentException("A configured cash movement item and department are required.");return Normalize(new DetailLine{Id=product.Id,Barcode=product.Barcode,Descrip=product.Name,Depart=product.Department,Section=product.Section,DepartmentCash=direction,Price=amount});}
 /// <summary>
 /// Calling Caption first rejects a line whose direction is None. The sign comes from the
 /// direction, not the input: an Out line with Price 12.5 or -12.5 gets -12.5 in all four price
 /// fields, and with allowUnsignedInput false a saved +12.5 throws. Borrador lines get zero
 /// amounts, and fields not copied here take a new DetailLine's values.
 /// </summary>
 public static DetailLine Normalize(DetailLine line,bool allowUnsignedInput=true)
 {Caption(line.DepartmentCash);var amount=line.Borrador==0?Math.Abs(line.Price):0m;if(line.Id<=0||line.Depart<=0||line.Borrador is not 0 and not 1||line.Descrip.Length is < 1 or > 50||(line.Borrador==0&&(amount<=0||amount>999_999.99m||amount!=Pos01Calculator.Numeric(amount,2))))throw new InvalidOperationException("Enter a cash movement amount from 0.01 to 999999.99.");var expected=line.DepartmentCash==DepartmentCashDirection.Out ? -amount : amount;if(!allowUnsignedInput&&line.Price!=expected)throw new SaleConflictException("The cash movement direction does not match its saved amount.");return new DetailLine{LineId=line.LineId,Noline=line.Noline,Nparent=line.Nparent,Typetrans=1,Id=line.Id,Barcode=line.Barcode,Descrip=line.Descrip,Depart=line.Depart,Section=line.Section,DepartmentCash=line.DepartmentCash,Price=expected,Vprice=expected,Priceext=expected,Vpriceext=expected,Qtymulti=1,Nosaver=1,Borrador=line.Borrador};}
 /// <summary>
 /// Each saved movement must equal its strict normalization by value, so any extra field, such as a
 /// Cost, fails it. The Cash-only tender rule applies only while an active movement exists, and a
 /// null Tenders passes.
 /// </summary>
 public static void Validate(SaleSnapshot sale)
 {var movements=sale.Lines.Where(IsMovement).ToArray();if(movements.Length==0)return;if(sale.Header.TransactionType!=1||sale.Header.EwicSale!=0||sale.Header.ReceiptOrigin!=null||sale.Header.Order!=null||sale.Header.LegacyOrder!=null)throw new InvalidOperationException("Cash movements belong to an ordinary counter sale. Finish the return or saved order first.");foreach(var line in movements)if((line with{Descrip=line.Descrip})!=Normalize(line,false))throw new SaleConflictException("A saved cash movement has inconsistent amounts or item attributes.");if(HasActive(sale)&&sale.Header.Tenders?.Active.Any(x=>x.Kind!=TenderKind.Cash)==true)throw new InvalidOperationException("Cash In and Cash Out must be confirmed with Cash. Remove other entered payments first.");}
 /// <summary>
 /// A sale repeated by SaleId counts once, and the first copy is kept. Example: department 3 with
 /// In lines of 10 and 5 and an Out line of -4 gives (3, 2, 15, 1, 4), with a Net of 11.
 /// </summary>
 public static IReadOnlyList<DepartmentCashTotal> Summarize(IEnumerable<SaleSnapshot> sales)=>sales.GroupBy(x=>x.Header.SaleId).Select(x=>x.First()).SelectMany(x=>x.Lines).Where(x=>IsMovement(x)&&x.Borrador==0).GroupBy(x=>x.Depart).OrderBy(x=>x.Key).Select(g=>new DepartmentCashTotal(g.Key,g.Count(x=>x.DepartmentCash==DepartmentCashDirection.In),g.Where(x=>x.DepartmentCash==DepartmentCashDirection.In).Sum(x=>x.Priceext),g.Count(x=>x.DepartmentCash==DepartmentCashDirection.Out),-g.Where(x=>x.DepartmentCash==DepartmentCashDirection.Out).Sum(x=>x.Priceext))).ToArray();
}
