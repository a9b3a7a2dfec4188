/*
 * Rebuilds a sale's detail lines with mix-and-match discounts applied. Qualifying units are
 * counted per rule code across all lines. Each time a count reaches the rule's quantity, the
 * rule's discount is added, provided the sale total covers the minimum. Cycles limit how often a
 * rule fires. Touched lines are then recalculated.
 */
namespace OblaRo.Core;

public sealed record MixMatchRule(int Code, decimal Price, decimal Discount, decimal Margin, int Quantity, int Cycles, decimal MinimumTotal, DateOnly Starts, DateOnly Ends);

public static class MixMatchPromotion
{
    public static IReadOnlyList<DetailLine> Apply(IReadOnlyList<DetailLine> source,SaleHeader header,IReadOnlyList<MixMatchRule> rules,DateOnly date)
    {
        if(!source.Any(x=>x.Mixmatch>0))return source;
        if(header.EwicSale!=0||source.Any(x=>x.Mixmatch>0&&(x.Aplcant!=0||x.Aplvalue!=0)))throw new NotSupportedException("Allocated eWIC promotions require the eWIC transaction workflow.");
        // Sale total used against rule minimums: extended price plus tax of non-movement lines,
        // rounded to 2 places and never below zero.
        var remaining=Math.Max(0m,Pos01Calculator.Numeric(source.Where(x=>!DepartmentCash.IsMovement(x)).Sum(x=>x.Priceext+x.Taxvalue),2));
        // A null rule list acts as empty; when codes repeat, the first rule wins.
        var byCode=(rules??[]).GroupBy(x=>x.Code).ToDictionary(x=>x.Key,x=>x.First());
        // Progress is keyed by rule code, not line, so units on separate lines with the same code
        // add up toward one trigger.
        var progress=new Dictionary<int,(int Count,int Cycles,decimal Minimum)>();
        var result=new List<DetailLine>(source.Count);
        var returned=header.ReceiptOrigin?.Claims.Select(x=>x.Accepted.LineId).ToHashSet();
        foreach(var original in source)
        {
            if(returned?.Contains(original.LineId)==true){result.Add(original);continue;}
            if(original.Mixmatch<=0){result.Add(original);continue;}
            // These lines are left out of the result entirely.
            if(original.Deal==1)continue;
            // Earlier discount fields are cleared so that re-running the method does not stack
            // discounts.
            var line=original with{Discount=0,Bogo=0,Bogor=0};
            if(line.Borrador==0&&line.Cant>0&&byCode.TryGetValue(line.Mixmatch,out var rule)&&line.Price==rule.Price&&date>=rule.Starts&&date<=rule.Ends)
            {
                var state=progress.GetValueOrDefault(rule.Code);
                // Fractional quantities are floored and capped at 101 units, e.g. Cant 2.5 counts
                // 2 units.
                var maximum=(int)Math.Min(101,Math.Floor(line.Cant));
                for(var unit=0;unit<maximum;unit++)
                {
                    state.Count++;
                    if(state.Count==rule.Quantity)
                    {
                        // A positive minimum is fixed; a zero or negative one accumulates onto the
                        // previous minimum on each trigger.
                        state.Minimum=rule.MinimumTotal<=0?state.Minimum+rule.MinimumTotal:rule.MinimumTotal;
                        if(remaining>=state.Minimum)
                        {
                            line=line with{Discount=Pos01Calculator.Numeric(line.Discount+rule.Discount,5)};
                            // With Margin 100, Bogo holds the floored extended amount after
                            // discount; below 100, Bogor holds that amount per unit.
                            if(line.Cant>1&&rule.Margin==100)line=line with{Bogo=Math.Floor(Math.Abs(line.Vprice)*Math.Abs(line.Cant)-Math.Abs(line.Discount))};
                            else if(line.Cant>1&&rule.Margin<100)line=line with{Bogor=Pos01Calculator.Numeric((Math.Abs(line.Vprice)*Math.Abs(line.Cant)-Math.Abs(line.Discount))/Math.Abs(line.Cant),5)};
                        }
                        state.Cycles++;
                        // Once the cycle limit is reached, the count is not reset, so it passes
                        // Quantity and the rule stops firing.
                        if(state.Cycles<rule.Cycles)state.Count=0;
                    }
                }
                progress[rule.Code]=state;
            }
            result.Add(line.Borrador==0?Pos01Calculator.CalculateLine(line,header):line);
        }
        return result;
    }
}
