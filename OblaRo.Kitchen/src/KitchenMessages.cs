/*
 * Declares the delivery status record and the conflict exception for kitchen messages.
 */
namespace OblaRo.Kitchen;
    public sealed record KitchenDeliveryStatus(string SubmissionId, string Outcome, int Attempts, string? Reason);

    public sealed class KitchenConflictException(string message) : InvalidOperationException(message)
    {
    }
