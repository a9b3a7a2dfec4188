namespace OblaRo.Provision;

public interface IProvisionIntegration
{
    void Preflight(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths);
    Task<string> ScriptAsync(ProvisionRequest request, ProvisionPaths finalPaths,
        CancellationToken cancellation);
    Action ApplyBindings(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths);
    /// <summary>
    /// Default does nothing and hands back a no-op cleanup.
    /// </summary>
    Action InitializeServerSequence(ProvisionRequest request, ProvisionPaths finalPaths)
        => () => { };
}

public sealed class NativeProvisionIntegration : IProvisionIntegration
{
    public void Preflight(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths)
    {
        ServerBindings.Preflight(request, runtimeDirectory, finalPaths.LogDatabase);
    }

    public Task<string> ScriptAsync(ProvisionRequest request, ProvisionPaths finalPaths, CancellationToken cancellation)
        => ProvisionSqlScript.CreateAsync(request, finalPaths, cancellation);

    /// <summary>
    /// Returns the undo action so the caller can reverse the bindings if a later step fails.
    /// </summary>
    public Action ApplyBindings(ProvisionRequest request, string runtimeDirectory, ProvisionPaths finalPaths)
    {
        var bindings = ServerBindings.Apply(request, runtimeDirectory, finalPaths.LogDatabase);
        return bindings.Rollback;
    }

    public Action InitializeServerSequence(ProvisionRequest request, ProvisionPaths finalPaths)
    {
        if (request.Mode != "Server") return () => { };
        var cleanup = ServerSequenceFile.Create(finalPaths,
            "C:\\RECNUM.TXT", out var initialized);
        // When the sequence file was not newly initialized, the writer is skipped and only the
        // cleanup is returned.
        if (!initialized) return cleanup;
        try
        {
            ServerSequenceWriter.InstallAsync(request, finalPaths,
                "C:\\RECNUM.TXT", CancellationToken.None)
                .GetAwaiter().GetResult();
            return cleanup;
        }
        catch
        {
            // On failure the sequence file is cleaned up before the error propagates; on success
            // the cleanup is handed back for the caller to run if needed.
            cleanup();
            throw;
        }
    }
}
