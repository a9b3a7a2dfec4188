using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// Data for one account payment.
/// </summary>
/// <param name="OperationId">Unique operation identifier.</param>
/// <param name="TargetId">Idempotency key for this operation.</param>
/// <param name="RegisterId">Physical POS identifier.</param>
/// <param name="Station">Logical terminal number.</param>
/// <param name="Cashier">POS cashier number, or zero.</param>
/// <param name="Account">Account being cleared.</param>
/// <param name="Allocations">One allocation per selected document.</param>
/// <param name="CashReceived">CASH field amount.</param>
/// <param name="CheckReceived">CHECK field amount.</param>
/// <param name="At">Local operation time.</param>
public sealed record AccountPaymentRequest(
    Guid OperationId,
    string TargetId,
    Guid RegisterId,
    int Station,
    int Cashier,
    CustomerAccount Account,
    IReadOnlyList<AccountAllocation> Allocations,
    decimal CashReceived,
    decimal CheckReceived,
    DateTime At)
{
    /// <summary>
    /// Card payments attached to this request; omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<AccountCardPayment>? Cards { get; init; }

    /// <summary>
    /// Receipt text for the completed operation; omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalReceipt { get; init; }

    /// <summary>Sum of the card payment amounts.</summary>
    [JsonIgnore]
    public decimal Electronic => Cards?.Sum(x => x.Amount) ?? decimal.Zero;

    /// <summary>Total allocated payment.</summary>
    [JsonIgnore]
    public decimal Paid => Allocations.Sum(x => x.Payment);

    /// <summary>Total allocated discount.</summary>
    [JsonIgnore]
    public decimal Discount => Allocations.Sum(x => x.Discount);

    /// <summary>Change derived from received amounts minus paid value.</summary>
    [JsonIgnore]
    public decimal Change => CashReceived + CheckReceived + Electronic - Paid;

    /// <summary>Cash received less change given.</summary>
    [JsonIgnore]
    public decimal NetCash => CashReceived - Change;
}
