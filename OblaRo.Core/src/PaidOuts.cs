/*
 * Describes a paid-out request; Description uses invariant formatting, so Station 3 and Cashier 7
 * give "S03 C007", and the operation id is written without hyphens.
 */
namespace OblaRo.Core;

public sealed record PaidOutParty(int Id, string Name);
public sealed record PaidOutRequest(Guid OperationId, string TargetId, Guid RegisterId, int Station, int Cashier, PaidOutParty Vendor, PaidOutParty Department, decimal Amount, DateTime At)
{ public string Description => FormattableString.Invariant($"OblaRo paid out S{Station:00} C{Cashier:000} | {OperationId:N}"); }
