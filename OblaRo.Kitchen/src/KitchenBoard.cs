/*
 * Immutable records describing a kitchen ticket's state, an action requested against a ticket by
 * revision, the ticket returned after a change along with a duplicate flag, and one entry of a
 * ticket's recorded history.
 */
using System.Security.Cryptography;
using OblaRo.Core;

namespace OblaRo.Kitchen;

public sealed record KitchenTicketSnapshot(
    string TicketId, string StoreId, string Source, string OrderId, string OrderNumber,
    string TableName, string CheckName, string PaymentState,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, string Route,
    KitchenStage Stage, long Revision, bool Recalled,
    IReadOnlyList<KitchenItemSnapshot> Items);

/// <summary>
/// LineId defaults to null and Prepared to true, so a caller that omits them sends no line id and a
/// prepared value of true.
/// </summary>
public sealed record KitchenAction(
    string ActionId, string TicketId, long ExpectedRevision, string Actor,
    KitchenActionKind Kind, string? LineId = null, bool Prepared = true);

public sealed record KitchenChangeResult(KitchenTicketSnapshot Ticket, bool Duplicate);

public sealed record KitchenHistoryEntry(
    long Id, string TicketId, string OperationId, string Actor,
    string Outcome, string Detail, DateTimeOffset OccurredAt);
