/*
 * Checks each configured Firebird target in list order with the same credentials and collects one
 * pass or fail result per target. Inputs are checked up front, and an optional installation is
 * confirmed unchanged both before and after the loop. Each probe runs on the thread pool. An
 * IOException from a probe becomes a failed result carrying its message; any other exception,
 * including cancellation, aborts the whole run.
 */
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed class FirebirdVerifier
{
    private readonly IFirebirdProbe probe;
    /// <summary>
    /// Any IFirebirdProbe can be supplied; without one the catalog probe is used.
    /// </summary>
    public FirebirdVerifier(IFirebirdProbe? probe = null) => this.probe = probe ?? new FirebirdCatalogProbe();

    public async Task<FirebirdVerification> VerifyAsync(IReadOnlyList<FirebirdTarget> targets, string user, string password, MsiInstallation? installation = null, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        // Only the username must contain non-whitespace. A password made of spaces passes, and the
        // catalog probe trims the username but not the password.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
        {
            throw new FormatException("Enter your server username and password.");
        }

        if (targets.Count == 0)
        {
            throw new FormatException("No connections configured.");
        }

        if (installation is not null)
        {
            await installation.EnsureUnchangedAsync(cancellation);
        }

        var results = new List<DatabaseVerification>();
        foreach (var target in targets)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report($"Checking {target.Name}…");
            try
            {
                var message = await Task.Run(() => probe.VerifyAsync(target.Address, user, password, cancellation), cancellation);
                results.Add(new DatabaseVerification(target.Name, target.Required, true, message));
            }
            catch (IOException exception)
            {
                results.Add(new DatabaseVerification(target.Name, target.Required, false, exception.Message));
            }
        }

        if (installation is not null)
        {
            await installation.EnsureUnchangedAsync(cancellation);
        }

        return new FirebirdVerification(results.AsReadOnly());
    }
}
