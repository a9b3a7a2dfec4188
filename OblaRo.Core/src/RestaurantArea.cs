/*
 * A restaurant area, given by an id and a name.
 */
namespace OblaRo.Core;
public sealed record RestaurantArea(string Id, string Name);
