/*
 * A kiosk product entry for a bound view. It carries fixed product data, an editable quantity
 * limited to 1–99 that raises change notifications, and display text.
 */
using System.ComponentModel;
using OblaRo.Core;

namespace OblaRo.Wpf;

public sealed class KioskProductItem : INotifyPropertyChanged
{
    public required PosProduct Product { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required decimal Price { get; init; }
    public string Photo { get; init; } = "";
    public int CategoryId { get; init; }

    private decimal _quantity = 1;
    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // Out-of-range input is clamped, not rejected: 0 becomes 1 and 150 becomes 99. The
            // event fires only when the stored value changes.
            decimal normalized = Math.Clamp(value, 1m, 99m);
            if (_quantity == normalized)
                return;
            _quantity = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
        }
    }

    /// <summary>
    /// Uses the first letters of up to two words, so "green tea latte" gives "GT".
    /// </summary>
    public string Initials => string.Join("", Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(x => char.ToUpperInvariant(x[0])));
    public string PriceText => "$" + Price.ToString("0.00");

    public event PropertyChangedEventHandler? PropertyChanged;
}
