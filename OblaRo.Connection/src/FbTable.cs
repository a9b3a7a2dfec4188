namespace OblaRo.Connection;

/// <summary>
/// Size limits of the back-office tables' key columns (ITEMS.CMD, TOMODIFIER.CMD).
/// </summary>
internal static class FbTable
{
    public const int MaximumKeyLength = 40;
}
