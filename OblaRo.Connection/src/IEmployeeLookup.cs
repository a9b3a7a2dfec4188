namespace OblaRo.Connection;

/// <summary>
/// Finds the active POS employees whose sign-in code matches.
/// </summary>
public interface IEmployeeLookup
{
    Task<IReadOnlyList<CashierIdentity>> FindAsync(string code, CancellationToken cancellation);
}
