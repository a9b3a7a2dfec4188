/*
 * Wraps a preview line for cart display, formatting quantity, unit price and line total as text.
 */
namespace OblaRo.Wpf;

public sealed class KioskCartItem
{
    public required PreviewLine Source { get; init; }
    public string Name => Source.Calculated.Descrip;
    public decimal Quantity => Source.Quantity;
    public string QuantityText => $"{Quantity.ToString("0.##")} × ${Source.Calculated.Price:0.00}";
    /// <summary>
    /// Math.Abs shows a negative extended price such as -4.50 as $4.50.
    /// </summary>
    public string TotalText => $"${Math.Abs(Source.Calculated.Priceext):0.00}";
}
