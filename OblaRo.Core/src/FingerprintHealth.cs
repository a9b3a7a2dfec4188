/*
 * Produces the station's fingerprint health entry. It returns Disabled when fingerprint access is
 * off; otherwise it runs the probe and uses the probe's own health if one is given. Failing that,
 * it builds a Connected or Unavailable entry from the pass flag and message.
 */
namespace OblaRo.Core;

using System.Threading;
using System.Threading.Tasks;

public static class FingerprintHealth
{
    /// <summary>
    /// Each read builds a new instance.
    /// </summary>
    public static StationHealth Disabled =>
        new(
            "Disabled",
            "Fingerprint access is disabled for this station (OFFBOFFICE = 0).",
            StationHealthTone.Warning
        );

    public static async Task<StationHealth> ReadAsync(
        IFingerprintAccess access,
        Func<CancellationToken, Task<StationDeviceProbeResult>> probe,
        CancellationToken cancellation
    )
    {
        if (!await access.IsFingerprintEnabledAsync(cancellation).ConfigureAwait(false))
            return Disabled;
        var result = await probe(cancellation).ConfigureAwait(false);
        return result.Health
            ?? new StationHealth(
                result.Passed ? "Connected" : "Unavailable",
                result.Message,
                result.Passed ? StationHealthTone.Good : StationHealthTone.Error
            );
    }
}
