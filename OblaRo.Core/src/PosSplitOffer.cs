/*
 * Works out the price of the next sale line under a quantity/total split offer such as "3/1.00",
 * so that the lines of each full group add up exactly to the offer total.
 */
using System.Globalization;

namespace OblaRo.Core;

public sealed record PosSplitOffer(decimal Price, string SplitPrice) {
    public decimal NextPrice(int existingLineCount) {
        string[] parts = SplitPrice.Trim().Split('/');
        int quantity = 0;
        decimal total = 0;
        bool valid = parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None,
            CultureInfo.InvariantCulture, out quantity) && quantity is >= 1 and <= 999
            && decimal.TryParse(parts[1], NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out total) && total > 0 && total <= 999_999.99m
            && total == Pos01Calculator.Numeric(total, 2) && existingLineCount >= 0;
        if (!valid) throw new InvalidOperationException(
            "Use an offer with 1 to 999 items and a positive total with two decimal places.");
        decimal baseline = Pos01Calculator.Numeric(total / quantity, 2);
        decimal remainder = total - baseline * (quantity - 1);
        // For example, with 3/1.00 the baseline is 0.33 and the remainder 0.34, so the first line
        // of each group of three gets 0.34 and the others 0.33.
        int position = existingLineCount % quantity;
        // A negative remainder is spread in whole cents so the lines still add up to the total.
        if (remainder < 0) {
            long cents = decimal.ToInt64(total * 100m);
            // When the total is spread in cents, the last extra positions of a group get one cent
            // more than floor.
            long floor = cents / quantity, extra = cents % quantity;
            return (floor + (position >= quantity - extra ? 1 : 0)) / 100m;
        }
        return position == 0 ? remainder : baseline;
    }
}
