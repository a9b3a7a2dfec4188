namespace OblaRo.App;

/// <summary>
/// Frame pacing of the decorative animations (login ambience, start-up sky): the requested frame rate, kept
/// between 1 and 60 per second, becomes the timer interval.
/// </summary>
internal static class PosResourceBudget
{
    internal static TimeSpan DecorativeFrameInterval(int framesPerSecond)
        => TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(framesPerSecond, 1, 60));
}
