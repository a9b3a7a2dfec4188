/*
 * Identifies an employee by fingerprint and decides whether that employee may perform an action.
 * WaitForMatchAsync repeats AuthenticateAsync attempts, each limited to 65 seconds by a linked
 * token, and turns reader timeouts and I/O failures into progress messages followed by a pause and
 * a retry. An InvalidOperationException ends the loop with null after its message is reported.
 * AuthenticateAsync loads candidate templates, validates them, asks the reader to identify one and
 * has the access service confirm it before returning the id. It disposes every loaded candidate
 * whether it succeeds or throws. EmployeeAllowed is a separate pure permission rule.
 */
namespace OblaRo.Core;

using System.Threading;
using System.Threading.Tasks;
using System.IO;

/// <summary>Coordinates fingerprint-based employee authorization.</summary>
public static class FingerprintAccess
{
    /// <summary>
    /// Upper bound on how many templates one identification may load; a larger set is rejected as
    /// invalid in AuthenticateAsync.
    /// </summary>
    public const int MaximumCandidates = 2048;
    /// <summary>
    /// Per-template limit of 32768 bytes; empty templates are rejected as well.
    /// </summary>
    public const int MaximumTemplateBytes = 32 * 1024;

    public static async Task<int?> WaitForMatchAsync(
        IFingerprintAccess access,
        IFingerprintReader reader,
        FingerprintPurpose purpose,
        IProgress<string>? progress,
        CancellationToken cancellation
    )
    {
        while (true)
        {
            // Checked at the top of each pass so a cancelled caller leaves before another enabled
            // check or reader attempt starts.
            cancellation.ThrowIfCancellationRequested();
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation
            );
            // The enabled check and identification share this 65-second limit; when it fires, the
            // OperationCanceledException is handled below as an unresponsive reader because the
            // caller's token is not cancelled.
            attempt.CancelAfter(TimeSpan.FromSeconds(65));
            // A FingerprintIdleException restarts the loop at once, with no message and no pause.
            try
            {
                // Turning fingerprint access off ends the wait with null instead of retrying.
                if (!await access.IsFingerprintEnabledAsync(attempt.Token).ConfigureAwait(false))
                    return null;
                var employeeId = await AuthenticateAsync(
                        access,
                        reader,
                        purpose,
                        progress,
                        attempt.Token
                    )
                    .ConfigureAwait(false);
                // Separates cancellation by the caller from the per-attempt timeout once
                // identification has returned.
                cancellation.ThrowIfCancellationRequested();
                if (employeeId is not null)
                    return employeeId;
                progress?.Report(
                    "Fingerprint not recognized. Try again or enter your employee key."
                );
                // The 900 ms pause uses the caller's token, so only the caller can cut it short.
                await Task.Delay(TimeSpan.FromMilliseconds(900), cancellation)
                    .ConfigureAwait(false);
            }
            catch (FingerprintIdleException) { }
            catch (OperationCanceledException)
                when (!cancellation.IsCancellationRequested)
            {
                // Reached when a cancellation comes from anything other than the caller, such as
                // the 65-second attempt limit; a 5-second pause comes before the next attempt.
                progress?.Report(
                    "Fingerprint reader did not respond. Enter your key; reconnection is automatic."
                );
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Reader I/O failures are retried after 5 seconds unless the caller has cancelled.
                cancellation.ThrowIfCancellationRequested();
                progress?.Report(
                    "Fingerprint unavailable. Enter your key; reconnection is automatic."
                );
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation).ConfigureAwait(false);
            }
            catch (InvalidOperationException error)
            {
                // Missing or invalid registrations are not retried: the message is shown and null
                // is returned.
                cancellation.ThrowIfCancellationRequested();
                progress?.Report(error.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Needs a positive id plus the flag for the purpose: SignIn needs pos 1, Manager needs pos 1
    /// and occupation 1 or 2, and TimeClock needs clockTime 1. Any other purpose is denied.
    /// Example: id 7, pos 1, occupation 3 may sign in but not act as manager.
    /// </summary>
    public static bool EmployeeAllowed(
        int employeeId,
        int pos,
        int occupation,
        int clockTime,
        FingerprintPurpose purpose
    ) =>
        employeeId > 0
        && purpose switch
        {
            FingerprintPurpose.SignIn => pos == 1,
            FingerprintPurpose.Manager => pos == 1 && occupation is >= 1 and <= 2,
            FingerprintPurpose.TimeClock => clockTime == 1,
            _ => false,
        };

    public static async Task<int?> AuthenticateAsync(
        IFingerprintAccess access,
        IFingerprintReader reader,
        FingerprintPurpose purpose,
        IProgress<string>? progress,
        CancellationToken cancellation
    )
    {
        // Rejects undefined purpose values before any data is loaded.
        if (!Enum.IsDefined(purpose))
            throw new ArgumentOutOfRangeException(nameof(purpose));
        // Loaded outside the try, so if loading throws there is nothing to dispose.
        var candidates = await access.LoadFingerprintsAsync(purpose, cancellation)
            .ConfigureAwait(false);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // An empty set throws InvalidOperationException, which WaitForMatchAsync reports and
            // stops on; the Manager purpose gets its own message.
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(
                    purpose == FingerprintPurpose.Manager
                        ? "No authorized manager fingerprints are registered. Use an authorization key."
                        : "No fingerprints are registered for employees with this permission. Register them in Back Office first."
                );
            }
            // More than 2048 candidates, a non-positive id, an empty or oversized template, or a
            // repeated employee id makes the whole set unusable. Unique ids let the id returned by
            // the reader map back to exactly one candidate.
            if (
                candidates.Count > MaximumCandidates
                || candidates.Any(x =>
                    x.EmployeeId <= 0 || x.Template.Length == 0
                    || x.Template.Length > MaximumTemplateBytes
                )
                || candidates.Select(x => x.EmployeeId).Distinct().Count() != candidates.Count
            )
            {
                throw new InvalidOperationException(
                    "Fingerprint records are invalid or ambiguous. Review FINGERP in Back Office."
                );
            }
            var match = await reader.IdentifyAsync(candidates, progress, cancellation)
                .ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // A null id, or one that is not among the candidates, is treated as not recognized.
            if (
                candidates.SingleOrDefault(x => x.EmployeeId == match)
                is not FingerprintCandidate selected
            )
                return null;
            progress?.Report("Checking employee access…");
            // The access service has the final word; a refusal is also returned as not recognized.
            if (
                !await access.ConfirmFingerprintAsync(selected, purpose, cancellation)
                    .ConfigureAwait(false)
            )
            {
                cancellation.ThrowIfCancellationRequested();
                return null;
            }
            cancellation.ThrowIfCancellationRequested();
            return match;
        }
        finally
        {
            // Runs on every path, including exceptions and cancellation, so no loaded candidate
            // stays undisposed.
            foreach (var candidate in candidates)
                candidate.Dispose();
        }
    }
}
