namespace OblaRo.Remote;

/// <summary>Backoff for the relay and presence loops after consecutive failures.</summary>
public static class RemoteRetryPolicy
{
    public const int MaximumSeconds = 300;

    /// <summary>
    /// Doubles from 5 seconds per failure (5, 10, 20, 40, 80, 160) and stays at 300 from the
    /// seventh failure on; jitter (0 to 10 seconds) is added after the cap so stations spread out.
    /// </summary>
    public static int DelaySeconds(int failures, int jitter = 0)
    {
        var step = Math.Clamp(failures, 1, 7) - 1;
        return Math.Min(MaximumSeconds, 5 << step) + Math.Clamp(jitter, 0, 10);
    }
}
