/*
 * One polled terminal status: display text plus cancel and card-removal flags.
 */
namespace OblaRo.Connection;

public sealed record JalreraProgress(string Message, bool CanCancel, bool CancelRequested, bool RemoveCard = false);
