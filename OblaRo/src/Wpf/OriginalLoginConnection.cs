/*
 * Builds the database login used by the application from an MSI.DAT installation. ReadAsync reads
 * the installation, resolves its Firebird targets, then looks for saved credentials under a
 * current and a legacy key, first in the Windows credential file and then in the legacy secure
 * storage, copying a legacy or alias hit to the current key. With nothing saved and both databases
 * local under the installation's DAT folder, it tries a SYSDBA login against them.
 * AuthorizeExitAsync checks an employee code against the DB database, with the installation
 * checked before and after.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed record OriginalLoginConnection(
    MsiInstallation Source,
    IReadOnlyList<FirebirdTarget> Targets,
    FirebirdSessionCredentials Credentials,
    OriginalUserSettings Settings,
    int Station,
    string? SyncUser,
    string? SyncPassword)
{
    /// <summary>
    /// The station environment variable overrides the configured station: "7" gives 7, "-1" or
    /// "abc" throws FormatException, and an unset or blank value uses the configuration.
    /// </summary>
    internal static int StationNumber(MsiInstallation source)
    {
        string? helperSetting = Environment.GetEnvironmentVariable("station");
        if (string.IsNullOrWhiteSpace(helperSetting))
            return source.Configuration.Station;
        if (!int.TryParse(helperSetting, NumberStyles.Integer, CultureInfo.InvariantCulture, out int configured)
            || configured < 0)
            throw new FormatException("The station environment setting is invalid.");
        return configured;
    }

    /// <summary>
    /// Runs on the thread pool; StationNumber is called only so that a bad environment setting
    /// fails here, and its result is discarded.
    /// </summary>
    internal static Task<MsiInstallation> ReadStationAsync(string path, CancellationToken cancellation)
        => Task.Run(async () =>
        {
            MsiInstallation source = await MsiInstallation.ReadAsync(path, cancellation).ConfigureAwait(false);
            await source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
            StationNumber(source);
            return source;
        }, cancellation);

    internal static Task<OriginalLoginConnection> ReadAsync(string path, CancellationToken cancellation)
        => ReadAsync(path, cancellation, false);

    internal static async Task<OriginalLoginConnection> ReadAsync(
        string path, CancellationToken cancellation, bool credentialsOnly)
    {
        MsiInstallation source = await ReadStationAsync(path, cancellation).ConfigureAwait(false);
        OriginalUserSettings settings = await Task.Run(() =>
            OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory), cancellation).ConfigureAwait(false);
        IReadOnlyList<FirebirdTarget> targets = OriginalConnectionProfile.Resolve(source, settings);
        FirebirdSessionCredentials? credentials = null;
        string? syncUser = null, syncPassword = null;
        // The loop tries this current key first and then the legacy key, stopping at the first
        // entry holding exactly two non-null strings.
        string canonical = ConnectionCredentialIdentity.Key(source, targets);
        foreach (string key in new[] {
            ConnectionCredentialIdentity.Key(source, targets),
            ConnectionCredentialIdentity.LegacyKey(source, targets) })
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                string? value = await WindowsCredentialFile.ReadAsync(key).WaitAsync(cancellation).ConfigureAwait(false);
                bool legacy = false;
                // The legacy store is read only when the credential file has nothing for this key,
                // and legacy records where the value came from.
                if (value == null)
                {
                    value = await OriginalLegacySecureStorage.ReadAsync(key, cancellation).ConfigureAwait(false);
                    legacy = value != null;
                }
                string[]? saved = value == null ? null : JsonSerializer.Deserialize<string[]>(value);
                if (saved is { Length: 2 } && saved.All(part => part != null))
                {
                    syncUser = saved[0];
                    syncPassword = saved[1];
                    credentials = new FirebirdSessionCredentials(syncUser, syncPassword);
                    // No rewrite is needed when only credentials are wanted or the value already
                    // sits under the canonical key in the credential file; any other hit is copied
                    // to the canonical key.
                    if (credentialsOnly || (!legacy && key == canonical))
                        break;
                    try
                    {
                        await WindowsCredentialFile.WriteAsync(canonical, JsonSerializer.Serialize(saved))
                            .WaitAsync(cancellation).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Keep the validated saved login even if this rare alias migration fails.
                    }
                    break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keep earlier values; the SQL login below remains a compatibility fallback.
            }
        }
        // The SYSDBA attempt runs only on a full read with no saved login and a local two-database
        // layout.
        if (!credentialsOnly && credentials == null && IsConventionalLocalInstallation(source, targets))
        {
            try
            {
                FirebirdSessionCredentials candidate = new("SYSDBA", "masterkey");
                // Only DB and DBSALE are checked, each forced to Required so the health check
                // covers both.
                FirebirdTarget[] preliminary = targets
                    .Where(t => t.Name is "DB" or "DBSALE")
                    .Select(t => t with { Required = true })
                    .ToArray();
                ConnectionHealth health = await new ConnectionHealthChecker().CheckAsync(
                    preliminary, candidate, cancellation).ConfigureAwait(false);
                if (!health.CanConfigure)
                {
                    credentials = candidate;
                    syncUser = "SYSDBA";
                    syncPassword = "masterkey";
                    try
                    {
                        await WindowsCredentialFile.WriteAsync(
                            canonical, JsonSerializer.Serialize(new[] { syncUser, syncPassword }))
                            .WaitAsync(cancellation).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Keep this validated login even when the OS cannot replace an old credential entry.
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Restore still needs an explicit, verified local login.
            }
        }
        if (credentials == null)
            throw new InvalidOperationException("Saved connection is unavailable. Open Connection settings to verify it once.");
        // Checks the installation again after the credential and network steps, before the record
        // is built.
        await source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
        return new OriginalLoginConnection(source, targets, credentials, settings,
            StationNumber(source), syncUser, syncPassword);
    }

    private static bool IsConventionalLocalInstallation(
        MsiInstallation source, IReadOnlyList<FirebirdTarget> targets)
    {
        FirebirdTarget[] databases = targets.Where(t => t.Name is "DB" or "DBSALE").ToArray();
        if (databases.Length != 2)
            return false;
        // Trailing separators are trimmed and exactly one is appended, so the prefix test cannot
        // match a sibling folder such as DATA.
        string expectedRoot = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(source.FilePath)!, "DAT")).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        foreach (FirebirdTarget target in databases)
        {
            if (target.Address.Host is not ("127.0.0.1" or "localhost" or "::1")) return false;
            try
            {
                if (!Path.GetFullPath(target.Address.Database).StartsWith(
                        expectedRoot, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An unparseable database path counts as unconventional instead of failing the
                // read.
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Single throws unless exactly one target is named DB.
    /// </summary>
    internal async Task<bool> AuthorizeExitAsync(string code, CancellationToken cancellation)
    {
        await Source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
        // The lookup runs on the thread pool, and approval means it returned a non-null result.
        bool approved = await Task.Run(async () =>
            await new EmployeeSignIn(new FirebirdEmployeeLookup(
                Targets.Single(t => t.Name == "DB").Address,
                Credentials)).AuthenticateAsync(code, cancellation) is not null, cancellation).ConfigureAwait(false);
        await Source.EnsureUnchangedAsync(cancellation).ConfigureAwait(false);
        return approved;
    }
}
