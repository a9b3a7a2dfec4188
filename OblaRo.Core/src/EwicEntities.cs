/*
 * Records describing an eWIC payment: each approved item with its requested and approved price and
 * quantity, the payment response with items and benefits, and the operation carrying terminal,
 * basket and progress state.
 */
namespace OblaRo.Core;

public sealed record EwicApprovedItem(Guid LineId, string Indicator, string Upc, decimal RequestedPrice,
    decimal RequestedQuantity, decimal Price, decimal Quantity, string ActionCode)
{
    /// <summary>
    /// Amount uses the approved Price and Quantity, not the requested ones, passed to
    /// Pos01Calculator.Numeric with 2.
    /// </summary>
    public decimal Amount => Pos01Calculator.Numeric(Price * Quantity, 2);
};

public sealed record EwicPaymentResponse(JalreraPaymentResponse Payment, string? Bin, DateOnly? Expires,
    IReadOnlyList<EwicApprovedItem> Items, IReadOnlyList<EwicBenefit> Benefits);

/// <summary>
/// A new operation starts as AuthorizationPending with no authorization or payment response.
/// </summary>
public sealed record EwicPaymentOperation(Guid Id, string EcrReference, string Invoice, int Cashier,
    JalreraTerminalSettings Terminal, EwicProgram Program, EwicCatalogVersion Catalog, string Bin, string LastFour,
    bool UseSale, EwicBasket Basket, DateTimeOffset CreatedAt,
    EwicPaymentState State = EwicPaymentState.AuthorizationPending, EwicAuthorizationResponse? AuthorizationResponse = null,
    EwicPaymentResponse? Response = null)
{
    /// <summary>
    /// Suffixes give each step its own reference from one base, e.g. "1234" yields "1234A" here and
    /// "1234P" below.
    /// </summary>
    public string AuthorizationEcrReference => EcrReference + "A";
    public string PaymentEcrReference => EcrReference + "P";

    public IReadOnlyList<DetailLine> OriginalLines { get; init; } = Array.Empty<DetailLine>();
    public string TargetId { get; init; } = "";

    public IReadOnlyDictionary<Guid, string> AppliedLineHashes { get; init; } = null!;
}
