/*
 * Checks register numbering and opening cash before use: Validate folds every range test into one
 * flag and throws a single InvalidOperationException when any fails, without naming the field.
 */
namespace OblaRo.Core;

public sealed record CommercialNumberSeed(
    string TargetId,
    int Station,
    int Invoice,
    int Closeout,
    decimal FixedOpeningCash,
    DateTimeOffset ObservedAt);

public sealed record CommercialCloseoutNumber(
    Guid RegisterId,
    string TargetId,
    int Station,
    int Closeout);

public static class CommercialNumbering
{
    public static void Validate(CommercialNumberSeed seed)
    {
        // TargetId must be exactly 64 hex digits of either case; an Invoice of 100000000 fails,
        // while Closeout has no upper bound.
        var malformed = string.IsNullOrEmpty(seed.TargetId)
            || seed.TargetId.Length != 64
            || seed.TargetId.Any(c => !Uri.IsHexDigit(c))
            || seed.Station is < 1 or > 99
            || seed.Invoice is < 0 or > 99_999_999
            || seed.Closeout < 0
            || seed.FixedOpeningCash is < 0 or > 99_999.99m
            || seed.ObservedAt == default;
        if (malformed)
        {
            throw new InvalidOperationException("The existing register numbering or opening amount is invalid.");
        }
    }
}
