/*
 * Builds the badges and weight text shown for one cart detail line. Create returns no tags and an
 * empty weight for a null line, a nonzero Borrador, a department coupon or a line
 * DepartmentCash.IsMovement accepts. Otherwise it adds EBT, eWIC, TAX1–TAX5 and SPECIAL tags from
 * the line's flags. BadgeText and WeightLines then format that result for display.
 */
using OblaRo.Core;
using System.Collections.Generic;
using System;
using System.Linq;

namespace OblaRo.Wpf;

internal sealed record CartItemDetailInfo(IReadOnlyList<CartItemTag> Tags, string Weight)
{
    /// <summary>
    /// Spaces inside a tag become non-breaking spaces, with one more on each side, so a tag never
    /// wraps inside itself; ordinary spaces between tags are where wrapping can occur.
    /// </summary>
    internal string BadgeText { get => string.Join(" ", Tags.Select(x => '\u00A0' + x.Text.Replace(' ', '\u00A0') + '\u00A0')); }
    /// <summary>
    /// An empty weight gives 0, and the dual-price text "CASH: …\nREGULAR: …" gives 2.
    /// </summary>
    internal int WeightLines => 0 < Weight.Length ? Weight.Count(static c => c == '\n') + 1 : 0;
    internal static CartItemDetailInfo Create(DetailLine line, bool dualPrices, DetailLine? regularLine = null)
    {
        if (line is null || line.Borrador != 0 || DepartmentCash.IsMovement(line) || line.DepartmentCoupon)
        {
            return new([], "");
        }
        var tags = new List<CartItemTag>();
        if (line.Fs == Option.Yes) { tags.Add(new("EBT", "benefit")); }
        if (line.Wic == Option.Yes) { tags.Add(new("eWIC", "wic")); }
        int[] taxes = [line.Tax1, line.Tax2, line.Tax3, line.Tax4, line.Tax5];
        for (int t = 0; t < taxes.Length; t++)
        {
            if (taxes[t] == 1) { tags.Add(new($"TAX{t + 1}", "tax")); }
        }
        if ((!string.IsNullOrWhiteSpace(line.Splitprice) && (Pos01Calculator.Numeric(Math.Abs(line.Price), 2) == Pos01Calculator.Numeric(Math.Abs(line.Vprice), 2)))
            || (line.Deal != Option.No)
            || (line.Bogo != 0) || (line.Bogor != 0) || (0 < line.Mixmatch && line.Discount != 0))
        {
            tags.Add(new("SPECIAL", "special"));
        }
        string weight = "";
        if (line.Deli != 0)
        {
            if (!dualPrices) { weight = WeightText(line); }
            else if (regularLine is { } regular && regular.LineId == line.LineId)
            {
                // Both weights are shown only when the regular line has the same LineId; otherwise
                // the weight stays empty.
                weight = "CASH: " + WeightText(line) + "\nREGULAR: " + WeightText(regular);
            }
        }
        return new(tags, weight);
    }
    private static string WeightText(DetailLine line) => Math.Abs(line.Price).ToString("0.00##", System.Globalization.CultureInfo.InvariantCulture) + "LB";
}

/// <summary>A badge on a cart line: its text and the style it is drawn with (benefit, wic, tax, special).</summary>
internal sealed record CartItemTag(string Text, string Style);

/// <summary>The 1/0 values of the catalog's yes/no flags on a line (FS, WIC, DEAL…).</summary>
internal static class Option
{
    internal const int No = 0;
    internal const int Yes = 1;
}
