/*
 * Holds an immutable item snapshot of Price, Vprice, Units and Name, compared by value.
 */
namespace OblaRo.Core
{
    public sealed record ItemPresentation(decimal Price, decimal Vprice, int Units, string Name);
}
