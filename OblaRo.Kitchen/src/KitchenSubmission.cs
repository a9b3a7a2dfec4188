namespace OblaRo.Kitchen;

/// <summary>
/// One route's share of an order as a till sends it. SubmissionId makes a resend idempotent;
/// the ticket it merges into is named by KitchenIdentity.TicketId.
/// </summary>
public sealed record KitchenSubmission(
    string SubmissionId, string StoreId, string Source, string SourceOperationId,
    string OrderId, string OrderNumber, string TableName, string CheckName, string PaymentState,
    DateTimeOffset CreatedAt, string Route, IReadOnlyList<KitchenLine> Lines);

/// <summary>
/// A preparation line; Notes holds the modifier text, one per line, and Guest the seat caption.
/// </summary>
public sealed record KitchenLine(string LineId, decimal Quantity, string Name, string Notes, string Guest, bool Priority);

/// <summary>A submitted line on a ticket, with the kitchen's prepared mark.</summary>
public sealed record KitchenItemSnapshot(KitchenLine Line, bool Prepared);
