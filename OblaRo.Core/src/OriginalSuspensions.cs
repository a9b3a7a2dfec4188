/*
 * Checks a suspended sale taken from an original store and restores it into an empty, unpaid
 * current sale. Validate enforces identity, row uniqueness and item rules. Restore calls Validate,
 * requires a single transaction mode, resets the header to a counter sale without customer or
 * order data, and recalculates selected rows.
 */
namespace OblaRo.Core;

public sealed record OriginalSuspension(string Path,string Hash,string Name,IReadOnlyList<DetailLine> Lines);
public static class OriginalSuspensions
{
 public static void Validate(OriginalSuspension source)
 {
  // Hash must be 64 hex digits and Name 1 to 80 characters without control characters. There must
  // be 1 to 10000 rows with unique LineId and Noline, each Noline at least 1, and Borrador only 0
  // or 1.
  if(!Path.IsPathFullyQualified(source.Path)||source.Hash.Length!=64||!source.Hash.All(Uri.IsHexDigit)||source.Name.Length<1||source.Name.Length>80||source.Name.Any(char.IsControl)||source.Lines.Count<1||source.Lines.Count>10000||source.Lines.Select(x=>x.LineId).Distinct().Count()!=source.Lines.Count||source.Lines.Select(x=>x.Noline).Distinct().Count()!=source.Lines.Count||source.Lines.Any(x=>x.Noline<1||x.Borrador is not(0 or 1)))throw new InvalidDataException("The original suspended sale has inconsistent rows or identity.");
  var active=source.Lines.Where(x=>x.Borrador==0).ToArray();
  if(active.Length==0||active.Any(x=>x.Id<=0||x.Cant==0||x.Typetrans is not(1 or 2)))throw new InvalidDataException("The original suspension has no valid active sale items.");
  // This case throws InvalidOperationException rather than the InvalidDataException used for
  // inconsistent data.
  if(active.Any(x=>x.Aplvalue!=0||x.Aplcant!=0))throw new InvalidOperationException("This original suspension requires the eWIC workflow. Its saved items were preserved.");
  // Gross is passed as |Cant|+|Tweight|, so Cant 2 with Tweight 0.1 gives gross 2.1 and tare 0.1;
  // the returned value is not used.
  foreach(var line in active.Where(x=>x.Tweight!=0)){ if(line.Deli==0)throw new InvalidDataException("The original suspension has tare on an item not sold by weight.");PosTare.NetWeight(Math.Abs(line.Cant)+Math.Abs(line.Tweight),Math.Abs(line.Tweight));}
 }
 public static SaleSnapshot Restore(SaleSnapshot current,OriginalSuspension source,bool suppressKitchen)
 {   Validate(source);SuspendedSaleRules.RequireUnpaid(current);
  if(current.Lines.Count!=0||current.Header.Order is not null||current.Header.LegacyOrder is not null)throw new InvalidOperationException("Finish or suspend the current items before recovering an original suspension.");
  // Only active rows count, so Typetrans 1 on one row and 2 on another gives two modes and is
  // rejected.
  var modes=source.Lines.Where(x=>x.Borrador==0).Select(x=>x.Typetrans).Distinct().ToArray();if(modes.Length!=1)throw new InvalidDataException("The original suspension mixes incompatible transaction modes.");
  // The first row is always recalculated, and later rows only when active and carrying tare.
  var header=current.Header with{TransactionType=modes[0],Customer=null,Loyalty=null,StoreCredit=null,Service=SaleService.Counter,OrderKitchenLines=null,ReturnReceipt=null,ReceiptOrigin=null};var lines=source.Lines.ToArray();lines[0]=Pos01Calculator.CalculateLine(lines[0],header);for(int i=1;i<lines.Length;i++)if(lines[i].Borrador==0&&lines[i].Tweight!=0)lines[i]=Pos01Calculator.CalculateLine(lines[i],header);
  // Kitchen and Bar are cleared on every row, inactive rows included.
  if(suppressKitchen)lines=lines.Select(x=>x with{Kitchen=0,Bar=0}).ToArray();return new(header,lines);
 }
}
