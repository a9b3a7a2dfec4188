namespace OblaRo.Core;

public sealed record SyncTraceEntry(
    string Stage,
    string Table,
    string Field,
    string Message,
    string Statement = "");

/// <summary>
/// Operation-local trace evidence. The observer flows with the current
/// asynchronous context and is restored when its scope is disposed.
/// </summary>
public static class SyncTransactionTrace
{
    /// <summary>
    /// AsyncLocal keeps each operation's observer separate across concurrent async flows.
    /// </summary>
    private static readonly AsyncLocal<Action<SyncTraceEntry>?> observer = new();

    private sealed class Scope(Action close):IDisposable
    {
        public void Dispose()=>close();
    }

    /// <summary>
    /// Install an observer for the current operation.
    /// Disposal restores the previous observer, making scopes composable in
    /// tests and nested validation paths.
    /// </summary>
    public static IDisposable Begin(Action<SyncTraceEntry> sink)
    {
        // The previous observer is captured so nested scopes unwind in order; disposing out of
        // order restores whatever that scope saw.
        var previous = observer.Value;
        observer.Value = sink;
        return new Scope(()=>observer.Value=previous);
    }

    /// <summary>
    /// Record a diagnostic for the current observer. Failures raised by the
    /// observer are ignored.
    /// </summary>
    public static void Record(string stage,string table,string field,
        string message,string statement="")
    {
        // Observer failures are swallowed so tracing can never abort the synchronized operation.
        try{observer.Value?.Invoke(new SyncTraceEntry(stage,table,field,message,statement));}
        catch{}
    }
}
