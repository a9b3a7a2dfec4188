/*
 * Holds a price override for one item, with EBT, WIC and Tax 1 flags, that is checked against cost
 * before use.
 */
namespace OblaRo.Core;
/// <summary>
/// Validate returns this instance for chaining. Price must be at least the absolute value of cost,
/// so a cost of -3.00 still requires 3.00.
/// </summary>
public sealed record PriceOverrideChoice(int ItemId,decimal Price,int Foodstamp,int Wic,int Tax1)
{ public PriceOverrideChoice Validate(decimal cost) { if(ItemId<=0 || Foodstamp is not (0 or 1) || Wic is not (0 or 1) || Tax1 is not (0 or 1)) throw new ArgumentException("Select a product and valid EBT, WIC and Tax 1 flags."); if(Price<Math.Abs(cost) || Price<0 || Price>99999.99m || Price!=Pos01Calculator.Numeric(Price,2)) throw new InvalidOperationException("The price must not be below cost and must have two decimal places."); return this; } }
