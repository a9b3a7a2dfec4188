/*
 * Describes which Open Check orders were combined for one Guest and where they came from, and
 * checks such records. SameOrigin validates both records first, so a malformed record throws
 * instead of returning false, then compares the identity and origin fields and the member ids as a
 * set.
 */
using System.Linq;
using System.IO;

namespace OblaRo.Core;

/// <summary>
/// Immutable provenance for combined Open Check orders assigned to the same Guest.
/// </summary>
public sealed record RestaurantGuestPaymentGroup(
    Guid Id,
    string OriginOrderId,
    string OriginOrderNumber,
    string OriginCheckName,
    DateTimeOffset OriginCreatedAt,
    IReadOnlyList<Guid> MemberOrderIds,
    int Guest);

public static class RestaurantGuestPaymentGroups
{
    public static void Validate(RestaurantGuestPaymentGroup group)
    {
        // Rules: Guest 0 to 99, two to 100 distinct non-empty member ids, and a non-default
        // timestamp; order id and number must be non-blank and at most 256 characters, while the
        // check name may be empty but not over 40.
        if (group.Id == Guid.Empty ||
            group.Guest is < 0 or > 99 ||
            group.OriginCreatedAt == default ||
            group.MemberOrderIds == null ||
            group.MemberOrderIds.Count is < 2 or > 100 ||
            group.MemberOrderIds.Any(id => id == Guid.Empty) ||
            group.MemberOrderIds.Distinct().Count() != group.MemberOrderIds.Count ||
            !Text(group.OriginOrderId, 256, false) ||
            !Text(group.OriginOrderNumber, 256, false) ||
            !Text(group.OriginCheckName, 40, true))
        {
            throw new InvalidDataException("The original Guest payment group is invalid.");
        }
    }

    public static bool SameOrigin(
        RestaurantGuestPaymentGroup first,
        RestaurantGuestPaymentGroup second)
    {
        Validate(first);
        Validate(second);
        // Member order does not matter, so ids [a, b] match [b, a].
        return first.Id == second.Id &&
            first.OriginOrderId == second.OriginOrderId &&
            first.OriginOrderNumber == second.OriginOrderNumber &&
            first.OriginCheckName == second.OriginCheckName &&
            first.OriginCreatedAt == second.OriginCreatedAt &&
            first.MemberOrderIds.Count == second.MemberOrderIds.Count &&
            first.MemberOrderIds.ToHashSet()
                .SetEquals(second.MemberOrderIds);
    }

    private static bool Text(string text, int maximum, bool emptyAllowed) =>
        text != null && text.Length <= maximum &&
        (emptyAllowed || !string.IsNullOrWhiteSpace(text)) &&
        !text.Any(char.IsControl);
}
