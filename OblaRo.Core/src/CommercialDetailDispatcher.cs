/*
 * Runs a background loop that publishes deferred sale details for the gateway's target in batches
 * of up to ten, giving each attempt a 25-second timeout linked to the dispatcher lifetime. After
 * each publish it reports whether the details were saved or need review, along with the elapsed
 * milliseconds. Any failure ends the current batch and is reported as pending, and the loop then
 * waits up to ten seconds or until Wake. Dispose cancels the lifetime, and the loop disposes its
 * resources when it exits.
 */
namespace OblaRo.Core;

/// <summary>
/// Keeps remaining itemised sale progress separate from the body/payment receipt so a busy or delayed
/// link cannot delay printing, credit, or register settlement.
/// </summary>
public sealed class CommercialDetailDispatcher : IDisposable
{
    private readonly ICommercialDeferredDetails journal;
    private readonly ICommercialSaleGateway gateway;
    private readonly Action<string, double?, Exception?>? report;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// With a maximum count of one, repeated Wake calls coalesce into a single early pass.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private int disposed;

    public Task Completion { get; }

    public CommercialDetailDispatcher(ICommercialDeferredDetails journal, ICommercialSaleGateway gateway,
        Action<string, double?, Exception?>? report = null)
    {
        this.journal = journal;
        this.gateway = gateway;
        this.report = report;
        Completion = Task.Run(Run);
    }

    public void Wake()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task Run()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    var pending = journal.ReadDeferredDetails(gateway.TargetId, 10, false);
                    foreach (var item in pending)
                    {
                        lifetime.Token.ThrowIfCancellationRequested();
                        // A timeout here is not a lifetime cancellation, so it escapes to the
                        // general catch and abandons the rest of this batch.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(25));
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        var result = await new CommercialSalePublisher(journal, gateway).PublishAsync(item.SaleId, timeout.Token);
                        report?.Invoke(result.State == SalePostingState.Completed
                            ? "Receipt details saved" : "Receipt details need review", timer.Elapsed.TotalMilliseconds, null);
                    }
                    // A full batch of ten suggests more may be waiting, so the loop rereads
                    // without sleeping.
                    if (pending.Count == 10) continue;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
                catch (Exception error) { report?.Invoke("Receipt details pending", null, error); }
                await wake.WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { lifetime.Dispose(); wake.Dispose(); }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try { lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
