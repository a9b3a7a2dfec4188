/*
 * Holds three decimal amounts (subtotal, fee and requested) together as one immutable value with
 * value equality.
 */
namespace OblaRo.Core;

public sealed record RestaurantCardTipContext(decimal Subtotal, decimal Fee, decimal Requested);
