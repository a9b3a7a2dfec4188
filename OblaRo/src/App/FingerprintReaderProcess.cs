using OblaRo.Core;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace OblaRo.App;

/// <summary>
/// The reader helper (Devices/Fingerprint/OblaRo.Fingerprint.exe), one process per identification
/// or probe. The request goes to its standard input as one JSON line, so templates never touch the
/// disk; every output line but the last is progress text, and the last is the JSON answer.
/// </summary>
internal sealed class FingerprintReaderProcess(string executable) : IFingerprintReader
{
    public async Task<int?> IdentifyAsync(IReadOnlyList<FingerprintCandidate> candidates, IProgress<string> progress,
        CancellationToken cancellation)
    {
        var request = JsonSerializer.Serialize(candidates.Select(x => new { x.EmployeeId, Template = Convert.ToBase64String(x.Template) }));
        var answer = await RunAsync("identify", request, progress, cancellation);
        // A null id means no candidate matched.
        return JsonSerializer.Deserialize<int?>(answer);
    }

    public async Task<StationDeviceProbeResult> ProbeAsync(CancellationToken cancellation)
    {
        if (!File.Exists(executable))
            return new StationDeviceProbeResult(false, "The fingerprint reader component is missing. Reinstall OblaRo.");
        try
        {
            return JsonSerializer.Deserialize<StationDeviceProbeResult>(await RunAsync("probe", "", null, cancellation))
                ?? new StationDeviceProbeResult(false, "The fingerprint reader gave no answer.");
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException)
        {
            return new StationDeviceProbeResult(false, "The fingerprint reader is unavailable. Check the DP4500 USB connection.");
        }
    }

    private async Task<string> RunAsync(string verb, string request, IProgress<string>? progress, CancellationToken cancellation)
    {
        if (!File.Exists(executable)) throw new IOException("The fingerprint reader component is missing.");
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        start.ArgumentList.Add(verb);
        cancellation.ThrowIfCancellationRequested();
        using var child = Process.Start(start) ?? throw new IOException("The fingerprint reader could not start.");
        // Cancelling kills the helper, so a pending read never outlives its caller.
        using var registration = cancellation.Register(() =>
        {
            try { if (!child.HasExited) child.Kill(true); } catch (Exception) { }
        });
        await child.StandardInput.WriteLineAsync(request.AsMemory(), cancellation);
        child.StandardInput.Close();
        string? last = null;
        while (await child.StandardOutput.ReadLineAsync(cancellation) is { } line)
        {
            if (last is not null) progress?.Report(last);
            last = line;
        }
        await child.WaitForExitAsync(cancellation);
        return last ?? throw new IOException("The fingerprint reader ended without an answer.");
    }
}
