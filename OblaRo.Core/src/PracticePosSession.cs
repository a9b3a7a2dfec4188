namespace OblaRo.Core;

/// <summary>Immutable current cash-register row.</summary>
public sealed record PracticeRegister(
    Guid Id,
    int Station,
    int Cashier,
    long Revision,
    DateTimeOffset OpenedAt,
    decimal OpeningCash,
    DateTimeOffset? ClosedAt = null,
    decimal? CountedCash = null)
{
    /// <summary>Operator reference derived from the register id.</summary>
    public string Reference => "REGISTER-" + Id.ToString("N").ToUpperInvariant();
}

/// <summary>Opening-cash amendment request.</summary>
public sealed record OpeningCashCommand(Guid OperationId, int Station, int Cashier,  Guid? RegisterId, long ExpectedRevision, decimal Amount);

/// <summary>Register close request.</summary>
public sealed record CloseRegisterCommand(Guid OperationId, Guid RegisterId, long ExpectedRevision, decimal CountedCash);

/// <summary>Immutable record of an opening-cash change.</summary>
public sealed record OpeningCashChange(Guid OperationId, DateTimeOffset At, decimal Previous, decimal Amount);
