/*
 * Finds the earliest set save stamp among the saved tables and the current render, then turns the
 * age of a stamp into a short invariant-culture caption in minutes, hours and minutes, or days and
 * hours.
 */
using System.Globalization;

namespace OblaRo.Wpf;

internal static class RestaurantElapsedTime
{
    /// <summary>
    /// Returns the OLDEST SavedAt across the saved tables and the current render,
    /// ignoring unset stamps.
    /// </summary>
    internal static DateTimeOffset? OldestSavedAt(
        IEnumerable<DateTimeOffset> savedTimes,
        DateTimeOffset? currentSavedAt)
    {
        DateTimeOffset? oldest = null;
        void Include(DateTimeOffset at)
        {
            // Default stamps count as unset and are skipped; on ties the first stamp seen is kept.
            if (at != default && (oldest is null || at < oldest))
                oldest = at;
        }
        foreach (var at in savedTimes) Include(at);
        if (currentSavedAt is { } rendered) Include(rendered);
        return oldest;
    }

    internal static string Caption(DateTimeOffset? savedAt, DateTimeOffset now)
    {
        // Missing, default or future stamps give the fallback text, so no negative age is shown.
        if (savedAt is null || savedAt == default || savedAt > now)
            return "Saved time unavailable";
        var span = now - savedAt.Value;
        if (span.TotalMinutes < 1)
            return "Saved <1m";
        var minutes = (long)span.TotalMinutes;
        if (minutes < 60)
            return "Saved " + minutes.ToString(CultureInfo.InvariantCulture) + "m";
        // Example: 95 minutes gives "Saved 1h 35m", with minutes padded to two digits; 1505
        // minutes is over a day, giving "Saved 1d 1h".
        return minutes < 24 * 60
            ? string.Create(CultureInfo.InvariantCulture,
                $"Saved {minutes / 60}h {minutes % 60:00}m")
            : string.Create(CultureInfo.InvariantCulture,
                $"Saved {minutes / (24 * 60)}d {minutes % (24 * 60) / 60}h");
    }
}
