// Headless stand-in for the kiosk's Windows head: the UI thread. One thread runs every posted piece of work in
// order, as WinUI's DispatcherQueue does; the MAUI dispatcher, its timers and the SynchronizationContext that
// awaits resume on all post here.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace OblaRo.KioskHost;

sealed class UiLoop : SynchronizationContext
{
    private readonly BlockingCollection<Action> queue = new();

    public Thread Thread { get; } = Thread.CurrentThread;

    public override SynchronizationContext CreateCopy() => this;

    public override void Post(SendOrPostCallback work, object? state) => Enqueue(() => work(state));

    public override void Send(SendOrPostCallback work, object? state)
    {
        if (Thread.CurrentThread == Thread) { work(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? failure = null;
        if (!Enqueue(() => { try { work(state); } catch (Exception error) { failure = error; } finally { done.Set(); } }))
            return;
        done.Wait();
        if (failure is not null) throw failure;
    }

    private bool Enqueue(Action work)
    {
        try { queue.Add(work); return true; }
        catch (InvalidOperationException) { return false; } // the loop has ended
    }

    /// <summary>Runs posted work on the calling thread until Quit. An exception that escapes a handler is printed and
    /// the loop goes on (async void handlers raise theirs here).</summary>
    public void Run()
    {
        foreach (var work in queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception error) { Console.Error.WriteLine("unhandled: " + error); }
        }
    }

    public void Quit() => queue.CompleteAdding();
}

sealed class LoopDispatcher(UiLoop loop) : IDispatcher
{
    public bool IsDispatchRequired => Thread.CurrentThread != loop.Thread;

    public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
}

sealed class LoopDispatcherProvider(UiLoop loop, IDispatcher dispatcher) : IDispatcherProvider
{
    // Like the platform's: only the UI thread has a dispatcher.
    public IDispatcher? GetForCurrentThread() => Thread.CurrentThread == loop.Thread ? dispatcher : null;
}

sealed class LoopTimer(LoopDispatcher dispatcher) : IDispatcherTimer
{
    private Timer? timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => timer is not null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        var interval = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
        Timer? started = null;
        started = new Timer(_ => dispatcher.Dispatch(() =>
        {
            if (timer != started) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }));
        timer = started;
        started.Change(interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }
}
