/*
 * Tracks within one run, bounded by Begin and End, whether a cancel request may still be sent.
 * That is allowed only while running, before any status other than -1, 0 or 9000000 has been seen,
 * and at most once.
 */
namespace OblaRo.Connection;

public sealed class JalreraCancellationState
{
    public bool Running { get; private set; }
    public bool Advanced { get; private set; }
    public bool Requested { get; private set; }

    public void Begin()
    {
        Running = true;
        Advanced = false;
        Requested = false;
    }

    public void End()
    {
        Running = false;
    }

    public bool Observe(int status)
    {
        if (!Running) return false;
        var waiting = status is -1 or 0 or 9000000;
        // Advanced stays set until the next Begin, so a later waiting status cannot reopen the
        // window.
        if (!waiting) Advanced = true;
        return !Advanced && !Requested;
    }

    public bool TryRequest(int status)
    {
        if (!Observe(status)) return false;
        Requested = true;
        return true;
    }
}
