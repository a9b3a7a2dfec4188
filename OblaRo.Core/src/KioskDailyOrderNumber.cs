/*
 * Pairs a day with a number, and Display renders that number in invariant culture without being
 * serialized to JSON.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Core;

public sealed record KioskDailyOrderNumber(DateOnly Day, int Number)
{
    [JsonIgnore]
    public string Display => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
