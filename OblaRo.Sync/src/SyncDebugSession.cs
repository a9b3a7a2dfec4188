using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>
/// One stored diagnostic attempt as SyncDebugStore.Read returns it.
/// </summary>
public sealed record SyncDebugAttempt(
    long Id, string Operation, string Kind, string Table, string State, int Attempt,
    DateTimeOffset Started, DateTimeOffset? Finished, string Code, string Field,
    IReadOnlyList<SyncTraceEntry> Details)
{
    public string Role { get; init; } = "";
    public int Station { get; init; }
}

/// <summary>
/// Ten attempts of one history page, the page actually returned and the matching total.
/// </summary>
public sealed record SyncDebugPage(IReadOnlyList<SyncDebugAttempt> Rows, int Page, int Total);

/// <summary>
/// One diagnostic attempt: begins a row in the debug store, collects the operation's trace while it
/// runs and saves it with the final state. Diagnostics never change the synchronized operation, so
/// a failure to save them is dropped.
/// </summary>
public sealed class SyncDebugSession : IDisposable
{
    private readonly SyncDebugStore store;
    private readonly long id;
    private readonly List<SyncTraceEntry> entries = [];
    private readonly IDisposable scope;
    private bool finished;

    public SyncDebugSession(SyncDebugStore store, string operation, string kind, string table = "", string role = "", int station = 0)
    {
        this.store = store;
        id = store.Begin(operation, kind.Length > 40 ? kind[..40] : kind, table, role, station);
        scope = SyncTransactionTrace.Begin(entry => { lock (entries) entries.Add(entry); });
    }

    public void Complete(string state, string code = "", string field = "") => Finish(state, code, field);

    public void Failed(Exception error)
    {
        var review = error is CloseoutQueueConflictException or SaleConflictException or SyncReviewException or InvalidDataException
            or System.Security.Authentication.AuthenticationException;
        var field = error switch { SyncReviewException x => x.Field, CloseoutQueueApplyException x => x.Field, _ => "" };
        SyncTransactionTrace.Record(review ? "Review" : "Retry", error is SyncReviewException r ? r.Table : error is CloseoutQueueApplyException a ? a.Table : "", field, error.Message);
        Finish(review ? "Review" : "Retry", error.GetType().Name, field);
    }

    private void Finish(string state, string code, string field)
    {
        if (finished) return;
        finished = true;
        SyncTraceEntry[] details;
        lock (entries) details = entries.ToArray();
        try { store.Save(id, details, state, code.Length > 100 ? code[..100] : code, field.Length > 128 ? field[..128] : field); }
        catch (Exception exception) when (exception is IOException or ArgumentException or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An attempt left without an outcome keeps its trace as Prepared: no terminal confirmation.
    /// </summary>
    public void Dispose()
    {
        scope.Dispose();
        Finish("Prepared", "", "");
    }
}

/// <summary>
/// Last-resort text log of unexpected monitor and worker faults, beside the sync working folders.
/// </summary>
public static class SyncDebugLog
{
    public static void WriteException(string message, Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "Sync");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "sync-debug.log"),
                DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine + exception + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
