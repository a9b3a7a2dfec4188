/*
 * Immutable records hold a versioned closeout annex made of department names, department rows and
 * card transactions.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record CommercialCloseoutAnnex(int Version, CloseoutDepartmentNames Names, IReadOnlyList<CloseoutDepartmentRow> Departments, IReadOnlyList<CloseoutCardTransaction> CardTransactions);

public sealed record CloseoutCardTransaction(Guid SaleId, Guid PaymentId, string Invoice, int Station, int Cashier, DateTimeOffset OccurredAt, string ResultCode, string Message, string CardType, string Payment, string Reference, string Authorization, string LastFour, string EntryMode, decimal Purchase, decimal Authorized, decimal Tip, decimal Cashback, bool Refund)
{
    /// <summary>
    /// CodePay is not a positional parameter, so it is set by initializer or with-expression, and
    /// it is omitted from System.Text.Json output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CodePayResponseData? CodePay { get; init; }
}
