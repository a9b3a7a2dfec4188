/*
 * Holds the movement report's date range, per-bucket row and summary records, together with the
 * rules that widen a chosen range to whole periods and total the rows. Range snaps the start and
 * end outward to period boundaries, PeriodEnd gives the last day of a bucket that starts on a
 * date, and Summary combines the rows.
 */
namespace OblaRo.Core;

/// <summary>Closed movement report date range. End is inclusive.</summary>
public sealed record CatalogMovementRange(DateOnly Start, DateOnly End);

/// <summary>One sales aggregate bucket of the movement report.</summary>
public sealed record CatalogMovementRow(
    DateOnly Start,
    DateOnly End,
    decimal AveragePrice,
    decimal Quantity,
    decimal Units,
    decimal Cost,
    decimal Amount)
{
    public decimal Profit => Amount - Cost;

    /// <summary>
    /// Markup is profit as a percentage of cost. For example, cost 80 and amount 100 give a profit
    /// of 20 and a markup of 25, and a zero cost gives 0 instead of dividing by zero.
    /// </summary>
    public decimal Markup => Cost == 0 ? 0 : Profit / Cost * 100m;
}

public sealed record CatalogMovementSummary(
    int PeriodCount,
    decimal AveragePrice,
    decimal Quantity,
    decimal Cost,
    decimal Amount,
    decimal AverageMarkup,
    decimal Profit);

/// <summary>
/// Pure calendar/period/total rules for the movement report.
/// </summary>
public static class CatalogMovementRules
{
    public static CatalogMovementRange Range(DateOnly start, DateOnly end, CatalogMovementPeriod period)
    {
        // Keeping the end year at 9998 or below means the end-of-period dates built below stay
        // within the range DateOnly allows.
        if (start > end || start.Year < 1900 || end.Year > 9998 || !Enum.IsDefined(period))
        {
            throw new ArgumentException("Choose a start date no later than the end date, between 1900 and 9998.");
        }

        return period switch
        {
            CatalogMovementPeriod.Day => new(start, end),
            CatalogMovementPeriod.Week => new(start.AddDays(-(int)start.DayOfWeek), end.AddDays(6 - (int)end.DayOfWeek)),
            CatalogMovementPeriod.Month => new(
                new DateOnly(start.Year, start.Month, 1),
                new DateOnly(end.Year, end.Month, DateTime.DaysInMonth(end.Year, end.Month))),
            CatalogMovementPeriod.Year => new(new DateOnly(start.Year, 1, 1), new DateOnly(end.Year, 12, 31)),
            _ => throw new ArgumentOutOfRangeException(nameof(period))
        };
    }

    public static DateOnly PeriodEnd(DateOnly start, CatalogMovementPeriod period) => period switch
    {
        CatalogMovementPeriod.Day => start,
        CatalogMovementPeriod.Week => start.AddDays(6),
        CatalogMovementPeriod.Month => new(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month)),
        CatalogMovementPeriod.Year => new(start.Year, 12, 31),
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    /// <summary>Movement-table averages/sums; profit is summed from the rows.</summary>
    public static CatalogMovementSummary Summary(IReadOnlyList<CatalogMovementRow> rows)
    {
        // An empty list returns all zeros, because Average would throw on an empty sequence.
        if (rows.Count == 0)
        {
            return new(0, 0, 0, 0, 0, 0, 0);
        }

        return new(
            rows.Count,
            rows.Average(x => x.AveragePrice),
            rows.Sum(x => x.Quantity),
            rows.Sum(x => x.Cost),
            rows.Sum(x => x.Amount),
            rows.Average(x => x.Markup),
            rows.Sum(x => x.Profit));
    }
}
