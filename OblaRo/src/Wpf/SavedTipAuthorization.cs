using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// Read model for a completed Jalrera authorization saved without tip.
/// It does not create or settle a sale.
/// </summary>
internal sealed record SavedTipAuthorization(
    Guid OperationId,
    Guid SaleId,
    int Station,
    int Cashier,
    string Invoice,
    string EcrReference,
    decimal Purchase,
    decimal Tip,
    string State,
    string OriginalReference,
    string OriginalAuthorization,
    string LastFour,
    string CardType,
    JalreraTerminalSettings Terminal,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    internal decimal Total => Purchase + Tip;
    /// <summary>
    /// Only a Ready authorization with no tip recorded yet can settle, so a tip is never posted on
    /// top of an earlier one.
    /// </summary>
    internal bool CanSettle => State == "Ready" && Tip == 0m;

    /// <summary>
    /// Stays null until a settlement operation is assigned to this authorization.
    /// </summary>
    internal Guid? PostOperationId { get; init; }
    internal string PostEcrReference { get; init; } = "";
}
