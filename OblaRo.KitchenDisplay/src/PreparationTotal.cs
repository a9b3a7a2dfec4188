/*
 * Immutable record pairing a name with a quantity kept as text.
 */
namespace OblaRo.KitchenDisplay;

public sealed record PreparationTotal(string Name, string Quantity);
