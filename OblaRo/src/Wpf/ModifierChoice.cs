/*
 * Record of chosen modifier keys, a default-one quantity and optional string-keyed counts.
 */
namespace OblaRo.Wpf;

internal sealed record ModifierChoice(
    IReadOnlyList<string> Keys,
    decimal Quantity = 1m)
{
    public IReadOnlyDictionary<string, int>? ExtraCounts { get; init; }
}
