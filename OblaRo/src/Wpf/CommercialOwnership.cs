using System.Threading;

namespace OblaRo.Wpf;

/// <summary>
/// Single ownership of the station by one till process (Program.Main, SchemaMaintenanceHost,
/// CommercialStationStorage). The first process holds a named mutex; a later launch forwards an
/// activation request through a named event that the owner listens to.
/// </summary>
internal sealed class CommercialOwnership : IDisposable
{
    private const string MutexName = @"Local\OblaRo.Pos.Station.Owner";
    private const string ActivationName = @"Local\OblaRo.Pos.Station.Activate";
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _listener;
    private bool _disposed;

    public CommercialOwnership()
    {
        _mutex = new Mutex(true, MutexName, out bool created);
        IsPrimary = created;
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationName);
    }

    /// <summary>True when this process owns the station.</summary>
    public bool IsPrimary { get; }

    /// <summary>Throws unless this process still owns the station.</summary>
    public void Require()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsPrimary)
            throw new InvalidOperationException("Another OblaRo process owns this station.");
    }

    /// <summary>Asks the owning process to bring its window forward.</summary>
    public void RequestActivation()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _activation.Set();
    }

    /// <summary>Calls activate each time a later launch asks for activation.</summary>
    public void Listen(Action activate)
    {
        Require();
        _listener?.Unregister(null);
        _listener = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, Timeout.Infinite, false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _listener?.Unregister(null);
        _activation.Dispose();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
