/*
 * Reads an installation request from redirected standard input and runs either a preflight or a
 * full provisioning. It writes one JSON result line to standard output and exits with 0 on
 * success, 1 otherwise. With the single argument "--preflight" the deadline is 20 minutes; with no
 * arguments provisioning gets 90 minutes.
 */
using System.Text.Json;
using OblaRo.Provision;

var runtime = new WindowsFirebirdRuntime();
using var deadline = new CancellationTokenSource(
    args.Length == 1 ? TimeSpan.FromMinutes(20) : TimeSpan.FromMinutes(90));

ProvisionResult result;
try
{
    // Input must be redirected, and the arguments must be either empty or exactly "--preflight";
    // anything else fails with InvalidInput.
    if (!Console.IsInputRedirected ||
        (args.Length > 1 || (args.Length == 1 && args[0] != "--preflight")))
        throw new ProvisionException("InvalidInput", "Provide an installation request through the installer.");
    var request = await ProvisionInput.ReadAsync(Console.OpenStandardInput(), deadline.Token);
    ProvisionProgress.Enabled = request.ReportProgress;
    var provisioner = new Provisioner(runtime, new TemplateDatabaseBuilder(), null, null);
    result = args.Length == 1
        ? await provisioner.PreflightAsync(request, deadline.Token)
        : await provisioner.ProvisionAsync(request, deadline.Token);
}
catch (Exception exception)
{
    // The code is the ProvisionException's own code, or "ProvisionTimeout" when a cancellation
    // came from the expired deadline, or else "ProvisionFailed". The stage is taken from the
    // exception's data, falling back to the last reported progress stage.
    result = new ProvisionResult(false,
        exception is ProvisionException failure ? failure.Code :
            exception is OperationCanceledException && deadline.IsCancellationRequested ? "ProvisionTimeout" : "ProvisionFailed",
        "Installation could not be completed. Existing installations were preserved.",
        Exception: exception.GetType().Name,
        HResult: exception.HResult,
        Stage: exception.Data["ProvisionStage"] as string ?? ProvisionProgress.Stage);
}

// When a failed run had already tried to install the database service, the message warns that the
// service may remain, and the flag is set for the installer.
if (!result.Success && runtime.InstallationAttempted)
    result = result with
    {
        Message = "Installation could not be completed. The new database service may remain installed; it was not removed. Existing installations were preserved.",
        RuntimeInstallationRequired = true
    };
Console.Out.WriteLine(JsonSerializer.Serialize(result));
return result.Success ? 0 : 1;
