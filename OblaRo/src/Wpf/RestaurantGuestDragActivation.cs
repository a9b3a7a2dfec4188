/*
 * Tracks whether a pressed guest has turned into a drag. Reset bumps a generation counter, so an
 * activation callback that resets midway reports failure instead of leaving the drag marked
 * active.
 */
using System;

namespace OblaRo.Wpf;

internal sealed class RestaurantGuestDragActivation
{
    private bool _activated;
    private int _generation;

    internal static bool ShouldActivate(double distance, TimeSpan held) =>
        distance >= 7 || held >= TimeSpan.FromMilliseconds(450);

    internal bool TryActivate(bool valid, Func<bool> activate)
    {
        if (!valid) return false;
        if (_activated) return true;
        // The flag is set before the callback runs, so a re-entrant TryActivate returns true
        // without calling activate again.
        var generation = _generation; _activated = true;
        var accepted = activate();
        if (generation != _generation) return false;
        return _activated = accepted;
    }

    internal bool Reset()
    {
        var active = _activated; _activated = false; _generation++;
        return active;
    }
}
