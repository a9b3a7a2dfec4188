namespace OblaRo.Connection;

/// <summary>
/// Limits of a product modifier tree as the POS reads it (the same bounds the group reader
/// enforces: 8 levels, 64 groups per product, 256 options).
/// </summary>
internal static class PosModifierEditor
{
    public const int MaximumDepth = 8;
    public const int MaximumGroups = 64 * (MaximumDepth + 1);
    public const int MaximumOptions = 256;
    public const int MinimumCodeLength = 1;
}
