using System;

namespace OblaRo.Core;

/// <summary>
/// One persisted time-clock row for an employee. It is deliberately immutable: normal work
/// appends rows instead of rewriting the existing history.
/// </summary>
/// <param name="Sequence">Owner-scoped slot number of the row.</param>
/// <param name="ClockIn">Second-precision local clock-in time.</param>
/// <param name="ClockOut">Second-precision local clock-out time, or null for an open row.</param>
public sealed record EmployeeClockEntry(
    int Sequence,
    int EmployeeId,
    string Name,
    DateTime ClockIn,
    DateTime? ClockOut,
    int Hours = 0,
    int Minutes = 0,
    int Seconds = 0);

/// <summary>
/// The complete state needed to make a clock decision. The sequence is carried with the exact
/// current row so another clerk cannot change that row between validation and commit.
/// </summary>
public sealed record EmployeeTimeCard(
    int EmployeeId,
    string Name,
    int Sequence,
    EmployeeClockEntry? Current);

/// <summary>A stored clock-in/out operation and the active panel state it used to decide it.</summary>
public sealed record EmployeeClockCommand(
    Guid Id,
    string TargetId,
    EmployeeTimeCard Expected,
    EmployeeClockAction Action,
    DateTime At);

/// <summary>
/// One planned effect. Clock-in appends a row; clock-out is represented by the already-loaded
/// open row updated with its close-time snapshot.
/// </summary>
public sealed record EmployeeClockChange(
    EmployeeClockEntry Entry,
    int NextSequence,
    bool Insert);

/// <summary>
/// Pure clocking rules: clock-in appends a row and clock-out closes the open row with its
/// duration. Storage and UI remain outside this Core boundary.
/// </summary>
public static class EmployeeClockRules
{
    /// <summary>
    /// Drops sub-second ticks and marks the result Unspecified, so 10:15:30.750 (Local or Utc)
    /// becomes 10:15:30 with no kind.
    /// </summary>
    public static DateTime LocalSecond(DateTime value) =>
        DateTime.SpecifyKind(new DateTime(value.Year, value.Month, value.Day,
            value.Hour, value.Minute, value.Second), DateTimeKind.Unspecified);

    /// <summary>
    /// Splits the whole-second span between start and end into rounded hours, the minute part
    /// and the second part. A negative span or more than 9,999 hours is rejected.
    /// </summary>
    public static (int Hours, int Minutes, int Seconds) LegacyDuration(DateTime start, DateTime end)
    {
        // Both ends are already truncated to whole seconds, so the cast loses nothing.
        long seconds = (long)(LocalSecond(end) - LocalSecond(start)).TotalSeconds;
        if (seconds < 0) throw new InvalidOperationException("The clock-out time cannot be earlier than clock-in. Check this computer's clock.");
        // Hours round half away from zero rather than floor. For example, 5,400 s is 1.5 h, which
        // stores 2 hours, 30 minutes and 0 seconds. Minutes and seconds are the exact remainder.
        int hours = (int)decimal.Round(seconds / 3600m, 0, MidpointRounding.AwayFromZero);
        // The cap is checked against the rounded value, so 9,999.4 hours still passes.
        if (hours > 9_999) throw new InvalidOperationException("This time entry needs a supervisor's review before it can be closed.");
        return (hours, (int)(seconds / 60 % 60), (int)(seconds % 60));
    }

    /// <summary>
    /// Same-day duplicate clock-ins are disallowed, but a forgotten open row remains repairable
    /// once it is more than 12 legacy-rounded hours old.
    /// </summary>
    public static bool CanStart(EmployeeTimeCard card, DateTime now) => card.Current switch
    {
        null => true,
        { ClockOut: null } current when now.Date != current.ClockIn.Date =>
            LegacyDuration(current.ClockIn, now).Hours > 12,
        _ => false
    };

    /// <summary>
    /// The operation is validated before its action is planned. ClockIn inserts a new open row and
    /// any other defined action closes the current row.
    /// </summary>
    public static EmployeeClockChange Plan(EmployeeClockCommand command)
    {
        if (command.Id == Guid.Empty || string.IsNullOrWhiteSpace(command.TargetId) ||
            !Enum.IsDefined(command.Action))
            throw new ArgumentException("The clock operation is invalid.");

        var expected = command.Expected;
        if (expected.EmployeeId <= 0 || expected.Sequence is < 0 or > short.MaxValue ||
            expected.Name.Length > 40 || string.IsNullOrWhiteSpace(expected.Name))
            throw new InvalidOperationException("The employee's time-clock configuration is invalid.");
        // A current row must carry the card's own sequence and employee. The sequence check in
        // Plan relies on this pairing.
        if (expected.Current is { } current &&
            (current.Sequence != expected.Sequence || current.EmployeeId != expected.EmployeeId))
            throw new InvalidOperationException("The employee's time entry does not match its sequence.");
        // DateTime equality compares ticks only, so this rejects fractional seconds but accepts
        // any Kind.
        if (command.At != LocalSecond(command.At))
            throw new ArgumentException("The clock operation must use whole seconds.");

        if (command.Action == EmployeeClockAction.In)
        {
            // A closed current row always fails CanStart, which gives the second message. An open
            // row on another day passes only when its rounded age exceeds 12 hours. For example,
            // 12:30:00 rounds to 13 and passes, while 12:29:59 rounds to 12 and fails.
            if (!CanStart(expected, command.At))
                throw new InvalidOperationException(expected.Current?.ClockOut is null
                    ? "This employee is already clocked in."
                    : "The current time entry is already closed. Review the employee's sequence.");
            // An empty card reuses its sequence for the first row. Otherwise the new row takes the
            // next slot.
            var next = checked(expected.Sequence + (expected.Current is null ? 0 : 1));
            // The highest slot that can be inserted is 32,766, which leaves room for the close
            // step's increment.
            if (next >= short.MaxValue)
                throw new InvalidOperationException("The employee's time-clock sequence is full. A supervisor must review it.");
            var name = expected.Name.Trim();
            // Names up to 40 characters are accepted, but the stored row keeps at most 30 after
            // trimming.
            if (name.Length > 30) name = name[..30];
            var entry = new EmployeeClockEntry(
                next, expected.EmployeeId, name, command.At, null);
            return new EmployeeClockChange(entry, next, Insert: true);
        }

        var row = expected.Current ?? throw new InvalidOperationException("This employee is not clocked in.");
        if (row.ClockOut is not null) throw new InvalidOperationException("This time entry is already closed.");
        // Closing reports Sequence + 1, so the card must not already sit at short.MaxValue.
        if (expected.Sequence == short.MaxValue)
            throw new InvalidOperationException("The employee's time-clock sequence is full. A supervisor must review it.");
        var duration = LegacyDuration(row.ClockIn, command.At);
        var closed = row with
        {
            ClockOut = command.At,
            Hours = duration.Hours,
            Minutes = duration.Minutes,
            Seconds = duration.Seconds
        };
        // The closed row keeps its own Sequence, while NextSequence still advances by one, as it
        // does for an insert.
        return new EmployeeClockChange(closed, expected.Sequence + 1, Insert: false);
    }

    /// <summary>True only when another workstation has not moved the card's max/identity state.</summary>
    public static bool SameCard(EmployeeTimeCard left, EmployeeTimeCard right) => left == right;

    /// <summary>
    /// The write counts as applied when the card belongs to the same employee, its sequence has
    /// reached the planned one, and the affected row equals the planned row.
    /// </summary>
    public static bool WasApplied(EmployeeTimeCard current, EmployeeClockChange plan,
        EmployeeClockEntry? affected) =>
        current.EmployeeId == plan.Entry.EmployeeId && current.Sequence >= plan.NextSequence &&
        affected == plan.Entry;
}
