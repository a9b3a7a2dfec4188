/*
 * Builds the service charge heading from the gratuity policy title and percent, and a fixed-width
 * receipt line for its amount.
 */
namespace OblaRo.Core;

/// <summary>Label and receipt line for a restaurant service charge.</summary>
public static class RestaurantServiceCharge
{
    public static string Title(RestaurantGratuityPolicy? policy)
    {
        string value = FoxProReceiptText.Clean(policy?.Title ?? string.Empty);
        return string.IsNullOrWhiteSpace(value) ? "Service charge" : value;
    }

    public static string Caption(SaleSnapshot sale) =>
        Title(sale.Header.RestaurantGratuity) + " (" +
        (sale.Header.RestaurantGratuity?.Percent ?? 0m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%)";

    public static string Amount(string label, decimal value)
    {
        string amount = "$" + Pos01Calculator.Numeric(value, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // For a value of 5 the amount "$5.00" leaves 35 label characters, padded to 36, so at
        // least one space precedes the amount in the 41-character line.
        string text = FoxProReceiptText.Clean(label); int width = Math.Max(0, 41 - amount.Length - 1);
        if (text.Length > width) text = text[..width];
        return text.PadRight(41 - amount.Length) + amount;
    }
}
