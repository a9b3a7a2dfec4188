/*
 * Waits for a pending terminal request while polling its status about every 150 ms and passing
 * each reading to the progress callback. Once the terminal has shown a message beginning with
 * "Waiting for card" and the token is cancelled, it asks the terminal to cancel before the card is
 * read, then re-reads the status. Each status or cancel call runs on the thread pool and races the
 * request. Whichever finishes first wins, and the token never ends the wait, so the result is
 * always the request's own outcome.
 */
using OblaRo.Core;

namespace OblaRo.Connection;

public static class JalreraInquiryProgress
{
    public static async Task<T> AwaitAsync<T>(Task<T> request, IJalreraPaymentControl control, Action<JalreraProgress> progress, CancellationToken cancellation, Action<Exception>? diagnostic = null)
    {
        var cardReady = false;
        var cancelSent = false;
        var statusErrorRecorded = false;
        while (!request.IsCompleted)
        {
            try
            {
                var read = Task.Run(() => control.Progress);
                if (ReferenceEquals(await Task.WhenAny(request, read).ConfigureAwait(false), request))
                {
                    // The abandoned status read keeps running. If it faults, the fault goes to
                    // diagnostics instead of becoming an unobserved task exception.
                    ObserveLateFailure(read);
                    break;
                }
                var value = await read.ConfigureAwait(false);
                if (value.Message.StartsWith("Waiting for card", StringComparison.Ordinal))
                {
                    cardReady = true;
                }

                // Only request cancellation while the request is still alive;
                // never race it after the response arrives.
                if (!request.IsCompleted && cancellation.IsCancellationRequested && cardReady && !cancelSent && value.CanCancel)
                {
                    var cancel = Task.Run(control.RequestCancelBeforeCard);
                    if (ReferenceEquals(await Task.WhenAny(request, cancel).ConfigureAwait(false), request))
                    {
                        ObserveLateFailure(cancel);
                        break;
                    }
                    // Only a true reply stops further cancel attempts; a false reply lets a later
                    // poll try again.
                    cancelSent = await cancel.ConfigureAwait(false);
                    var next = Task.Run(() => control.Progress);
                    if (ReferenceEquals(await Task.WhenAny(request, next).ConfigureAwait(false), request))
                    {
                        ObserveLateFailure(next);
                        break;
                    }
                    value = await next.ConfigureAwait(false);
                }
                if (!request.IsCompleted)
                {
                    try
                    {
                        progress(value);
                    }
                    catch (Exception error)
                    {
                        Report(error);
                    }
                }
            }
            catch (Exception error)
            {
                // Failures from status reads or the cancel call are reported only the first time,
                // while callback failures are reported every time.
                if (!statusErrorRecorded)
                {
                    Report(error);
                    statusErrorRecorded = true;
                }
            }
            // Pauses about 150 ms between polls but wakes as soon as the request finishes.
            await Task.WhenAny(request, Task.Delay(150)).ConfigureAwait(false);
        }
        return await request.ConfigureAwait(false);

        void Report(Exception error)
        {
            try
            {
                diagnostic?.Invoke(error);
            }
            catch
            {
                // Preserve the original request/cancel outcome even when diagnostics fail.
            }
        }

        void ObserveLateFailure(Task observation)
        {
            _ = observation.ContinueWith(fault => Report(fault.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
