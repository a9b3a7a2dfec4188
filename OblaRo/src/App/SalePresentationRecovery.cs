namespace OblaRo.App;

/// <summary>
/// Recovers a sale handoff that is still waiting after eight seconds.
/// </summary>
internal static class SalePresentationRecovery
{
    internal static async Task WatchAsync(
        CancellationToken lifetime,
        Func<bool> stillWaiting,
        Action recover,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        try
        {
            await (delay ?? Task.Delay)(TimeSpan.FromSeconds(8), lifetime);
            // Recovery runs only if the handoff is still pending after the wait.
            if (!lifetime.IsCancellationRequested && stillWaiting())
                recover();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }
}
