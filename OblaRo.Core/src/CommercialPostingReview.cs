/*
 * Records one check comparing a local and an observed hash for a posted entity, with its result
 * and row count.
 */
namespace OblaRo.Core;

public sealed record CommercialPostingReview(
    Guid ReviewId,
    Guid EntityId,
    string TargetId,
    string Number,
    CommercialReviewPart Part,
    string LocalHash,
    string ObservedHash,
    CommercialReviewResult Result,
    int Rows,
    DateTimeOffset CheckedAt);
