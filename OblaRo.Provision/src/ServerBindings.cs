namespace OblaRo.Provision;

/// <summary>
/// Binds the server's database service to the sequence writer: the LOGSQL_BI trigger calls the
/// native UDF module udf_file, which Firebird 2.5 loads only from the UDF folder of its own
/// installation (UdfAccess = Restrict UDF). The module ships in the bundle's udf folder.
/// </summary>
public sealed class ServerBindings
{
    private readonly string? createdModule;
    private ServerBindings(string? createdModule) => this.createdModule = createdModule;

    public static void Preflight(ProvisionRequest request, string runtimeDirectory, string logDatabase)
    {
        if (request.Mode != "Server") return;
        ProvisionValidation.AssertNoReparse(logDatabase);
        var module = Module(runtimeDirectory);
        ProvisionValidation.AssertNoReparse(module);
        if (!File.Exists(module) && !File.Exists(Source(request)))
            throw new ProvisionException("SequenceWriterUnavailable",
                "The server sequence writer module is missing from the installation package.");
    }

    public static ServerBindings Apply(ProvisionRequest request, string runtimeDirectory, string logDatabase)
    {
        Preflight(request, runtimeDirectory, logDatabase);
        var module = Module(runtimeDirectory);
        // A module already in place belongs to the service and is never replaced or removed.
        if (request.Mode != "Server" || File.Exists(module)) return new ServerBindings(null);
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        File.Copy(Source(request), module, false);
        return new ServerBindings(module);
    }

    public void Rollback()
    {
        if (createdModule is not null && File.Exists(createdModule)) File.Delete(createdModule);
    }

    private static string Module(string runtimeDirectory) => Path.Combine(runtimeDirectory, "UDF", "udf_file.dll");
    private static string Source(ProvisionRequest request) => Path.Combine(request.BundleDirectory, "udf", "udf_file.dll");
}
