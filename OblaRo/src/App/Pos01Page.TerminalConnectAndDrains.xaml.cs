using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Kitchen;
using OblaRo.Storage;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Dispatching;
#endif

namespace OblaRo.App;

/// <summary>
/// Main POS01 page built on <see cref="ModalHostPage"/>.
/// </summary>
public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class PreviewHistoryClient : IJalreraHistoryClient
    {
        /// <summary>
        /// Every call throws, whatever arguments are passed.
        /// </summary>
        public Task<JalreraHistoryItem> ReadHistoryAsync(
            string record = "",
            string ecrReference = "",
            string terminalReference = "",
            bool last = false)
            => throw new InvalidOperationException("No single-record query expected");

        public void Dispose()
        {
            // Records whether disposal ran on a thread other than the one whose id is held in uiThread.
            DisposeOffUi = Environment.CurrentManagedThreadId != uiThread;
            Interlocked.Increment(ref disposeCount);
        }
    }

    private async Task<(JalreraTerminalClient, JalreraTerminalSettings)> ConnectJalreraTerminalAsync(
        CancellationToken cancellation,
        IProgress<string> progress)
    {
        var saved = await commercialGateway.ReadJalreraSettingsAsync(stationNumber, cancellation);
        var found = await JalreraTerminalLocator.ResolveAsync(saved, progress, cancellation);
        // The address is queued only when discovery found a different one, so an unchanged
        // terminal causes no settings write on each connect.
        if (found.Address != saved.Address)
        {
            await QueueJalreraAddress(stationNumber, found.SerialNumber, found.Address, cancellation);
        }

        // Constructed on the thread pool so any blocking work in the client constructor stays off
        // the UI thread.
        var client = await Task.Run(() => new JalreraTerminalClient(found));
        return (client, found);
    }

    private async Task<(JalreraTerminalClient, JalreraTerminalSettings)> ConnectJalreraForBalanceInquiryAsync(
        CancellationToken cancellation,
        IProgress<string> progress)
    {
        var paymentInterface = await commercialGateway.ReadPaymentInterfaceAsync(cancellation);
        // Only payment interface value 3 enables the on-screen balance inquiry; any other value
        // fails here, before the terminal is located or connected.
        if (paymentInterface != 3)
        {
            throw new InvalidOperationException(
                "With interface None, check the balance on the external terminal. Select PINPAD Payment for an on-screen balance inquiry.");
        }

        return await ConnectJalreraTerminalAsync(cancellation, progress);
    }

    private static async Task DrainCashPanelDispatcherAsync(Pos01Page page)
    {
#if WINDOWS
        var queue = (page?.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject)?.DispatcherQueue
            ?? DispatcherQueue.GetForCurrentThread();
#endif

        // Two passes catch work that the first round of updates enqueued in turn; the short delay
        // after each pass lets it be posted.
        for (var pass = 0; pass < 2; pass++)
        {
            var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A Low-priority item runs only after higher-priority queued work, so its completion
            // signals that pending updates ahead of it have run; a missing or shut-down queue
            // fails instead of waiting.
#if WINDOWS
            if (queue == null || !queue.TryEnqueue(DispatcherQueuePriority.Low, () => drained.TrySetResult()))
            {
                throw new InvalidOperationException("Cash panel dispatcher unavailable.");
            }
#endif

            // WaitAsync throws a TimeoutException after 3 seconds rather than hanging if the queue
            // never reaches the item.
            await drained.Task.WaitAsync(TimeSpan.FromSeconds(3));
            await Task.Delay(60);
        }
    }

    private static async Task DrainLayoutDispatcherAsync(Pos01Page page)
    {
#if WINDOWS
        var queue = (page?.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject)?.DispatcherQueue
            ?? DispatcherQueue.GetForCurrentThread();
#endif

        for (var pass = 0; pass < 2; pass++)
        {
            var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
#if WINDOWS
            if (queue == null || !queue.TryEnqueue(DispatcherQueuePriority.Low, () => drained.TrySetResult()))
            {
                throw new InvalidOperationException("Layout fixture dispatcher unavailable.");
            }
#endif

            await drained.Task.WaitAsync(TimeSpan.FromSeconds(3));
            await Task.Delay(50);
        }
    }

    private static async Task DrainScaleDispatcherAsync(Pos01Page page)
    {
#if WINDOWS
        var queue = (page.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject)?.DispatcherQueue
            ?? DispatcherQueue.GetForCurrentThread();
#endif

        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
#if WINDOWS
        if (queue == null || !queue.TryEnqueue(DispatcherQueuePriority.Low, () => drained.TrySetResult()))
        {
            throw new InvalidOperationException("Scale fixture dispatcher unavailable");
        }
#endif

        await drained.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }
}
