/*
 * Builds and checks department coupon lines, and applies weekday time-window percentage discounts
 * to ordinary lines. Coupon lines are priced through Pos01Calculator.CalculateLine and then get
 * negative tax figures. Validate repeats Normalize on saved coupons against the sale header. The
 * day discount leaves cash movements and coupons unchanged.
 */
namespace OblaRo.Core;

public static class DepartmentCoupons
{
 public static bool Matches(PosProduct product,int configuredDepartment)=>configuredDepartment>0&&product.Department==configuredDepartment;
 public static bool HasActive(SaleSnapshot sale)=>sale.Lines.Any(x=>x.DepartmentCoupon&&x.Borrador==0);
 /// <summary>
 /// The item needs a nonzero first presentation price and Deli 0, but the coupon's own amount, not
 /// that price, becomes the line price.
 /// </summary>
 public static DetailLine Create(PosProduct product,decimal amount,SaleHeader header)
 {if(product.Id<=0||product.Department<=0||product.Deli!=0||product.Presentations.Count==0||product.Presentations[0].Price==0)throw new InvalidOperationException("Configure this coupon item with a nonzero Price 1 and without weight entry.");return Normalize(new DetailLine{DepartmentCoupon=true,Id=product.Id,Barcode=product.Barcode,Descrip=product.Name,Depart=product.Department,Section=product.Section,Price=amount,Cost=Math.Abs(product.Cost),Tax1=product.Tax1,Tax2=product.Tax2,Tax3=product.Tax3,Tax4=product.Tax4,Tax5=product.Tax5},header);}
 /// <summary>
 /// Every tax flag must be 0 or 1. Only active lines face the amount checks, where the amount may
 /// not fall below the absolute cost, so a cost of 2.00 rejects 1.50.
 /// </summary>
 public static DetailLine Normalize(DetailLine line,SaleHeader header)
 {var amount=line.Borrador==0?Math.Abs(line.Price):0m;if(!line.DepartmentCoupon||DepartmentCash.IsMovement(line)||line.Id<=0||line.Depart<=0||line.Descrip.Length is<1 or>50||line.Borrador is not 0 and not 1||new[]{line.Tax1,line.Tax2,line.Tax3,line.Tax4,line.Tax5}.Any(x=>x is not 0 and not 1)||(line.Borrador==0&&(amount<=0||amount<Math.Abs(line.Cost)||amount>999_999.99m||amount!=Pos01Calculator.Numeric(amount,2))))throw new InvalidOperationException("Enter a coupon amount from 0.01 to 999999.99, not below its configured cost.");
 // Priced as quantity 1 under a header copy with TransactionType 2 and EwicSale 0, whatever the
 // sale's own values are; Borrador lines get no taxes.
 var calculated=Pos01Calculator.CalculateLine(new DetailLine{LineId=line.LineId,Noline=line.Noline,Nparent=line.Nparent,Typetrans=1,Id=line.Id,Barcode=line.Barcode,Descrip=line.Descrip,Depart=line.Depart,Section=line.Section,Price=amount,Vprice=amount,Cant=1,Qtymulti=1,Nosaver=1,Borrador=line.Borrador,Tax1=line.Borrador==0?line.Tax1:0,Tax2=line.Borrador==0?line.Tax2:0,Tax3=line.Borrador==0?line.Tax3:0,Tax4=line.Borrador==0?line.Tax4:0,Tax5=line.Borrador==0?line.Tax5:0},header with{TransactionType=2,EwicSale=0});
 // Quantities are zeroed and tax and taxable amounts are forced negative whatever sign
 // CalculateLine returned, so 8.00 and -8.00 both store -8.00.
 return calculated with{DepartmentCoupon=true,Typetrans=1,Cant=0,Qty=0,Totitem=0,Cost=line.Borrador==0?Math.Abs(line.Cost):0,Coupon=amount,Nonetax=-Math.Abs(calculated.Nonetax),Taxrate1=-Math.Abs(calculated.Taxrate1),Taxrate2=-Math.Abs(calculated.Taxrate2),Taxrate3=-Math.Abs(calculated.Taxrate3),Taxrate4=-Math.Abs(calculated.Taxrate4),Taxrate5=-Math.Abs(calculated.Taxrate5),Taxable1=-Math.Abs(calculated.Taxable1),Taxable2=-Math.Abs(calculated.Taxable2),Taxable3=-Math.Abs(calculated.Taxable3),Taxable4=-Math.Abs(calculated.Taxable4),Taxable5=-Math.Abs(calculated.Taxable5)};}
 /// <summary>
 /// Every coupon, Borrador ones included, is compared by value with its recalculation under the
 /// current header, so a header change that alters the priced result fails here.
 /// </summary>
 public static void Validate(SaleSnapshot sale)
 {var coupons=sale.Lines.Where(x=>x.DepartmentCoupon).ToArray();if(coupons.Length==0)return;if(sale.Header.TransactionType!=1||sale.Header.EwicSale!=0||sale.Header.ReceiptOrigin!=null||sale.Header.Order!=null||sale.Header.LegacyOrder!=null)throw new InvalidOperationException("Department coupons belong to the current counter sale. Finish the return or saved order first.");foreach(var line in coupons)if((line with{Descrip=line.Descrip})!=Normalize(line,sale.Header))throw new SaleConflictException("The saved department coupon has inconsistent amounts or attributes.");}
}
public sealed record DepartmentDayDiscount(int Department,int Day,decimal Percent,string Start,string End)
{
 /// <summary>
 /// Day 1 is Sunday and 7 is Saturday, and only the first matching rule counts. Times are parsed
 /// before the window test, and the percent is checked only inside it. Both bounds are inclusive,
 /// so a start later than the end never matches. Example: an undiscounted Priceext of 20.00 at 15%
 /// sets Discamt to 3.00, replacing any earlier discount.
 /// </summary>
 public static DetailLine Apply(DetailLine line,SaleHeader header,IReadOnlyList<DepartmentDayDiscount>? rules,DateTime localTime)
 {if(line.Borrador!=0||rules is null||DepartmentCash.IsMovement(line)||line.DepartmentCoupon)return line;var rule=rules.FirstOrDefault(x=>x.Department==line.Depart&&x.Day==(int)localTime.DayOfWeek+1);if(rule is null)return line;TimeOnly start,end;if(!TimeOnly.TryParseExact(rule.Start.Trim(),"HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out start)||!TimeOnly.TryParseExact(rule.End.Trim(),"HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out end))throw new InvalidOperationException("The department discount schedule has an invalid time.");var clock=new TimeOnly(localTime.Hour,localTime.Minute,localTime.Second);if(clock<start||clock>end)return line;if(rule.Percent<0||rule.Percent>100)throw new InvalidOperationException("The department discount must be between 0 and 100 percent.");var base0=Pos01Calculator.CalculateLine(line with{Discountp=0,Discamt=0},header);return Pos01Calculator.CalculateLine(base0 with{Discountp=rule.Percent,Discamt=Pos01Calculator.Numeric(base0.Priceext*rule.Percent/100m,5)},header);}
}
