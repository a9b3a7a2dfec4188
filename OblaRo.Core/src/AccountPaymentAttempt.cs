namespace OblaRo.Core;

/// <summary>
/// Receipt and balance facts for a completed account payment.
/// </summary>
/// <param name="Receipt">Receipt identifier.</param>
/// <param name="BalanceBefore">Balance before the operation.</param>
public sealed record AccountPaymentAttempt(int Receipt, decimal BalanceBefore);
