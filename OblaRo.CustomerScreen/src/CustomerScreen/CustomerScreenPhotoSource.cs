/*
 * Connects the customer screen to its picture databases using an installation's connection
 * settings and a saved credential, then reads the image root, the specials and photo bytes through
 * them. OpenAsync builds the object: it resolves targets, finds credentials and creates a local
 * catalog and, when one is configured, a remote catalog. Every read calls EnsureUnchangedAsync on
 * the installation first. The specials and photo reads call it again afterwards.
 */
using System.Text.Json;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Wpf;

namespace OblaRo.CustomerScreen;

internal sealed class CustomerScreenPhotoSource
{
    private readonly MsiInstallation source;
    private readonly FirebirdPosCatalog local;
    private readonly FirebirdPosCatalog? remote;

    public CustomerScreenPhotoSource(MsiInstallation source, FirebirdPosCatalog local, FirebirdPosCatalog? remote)
    {
        this.source = source;
        this.local = local;
        this.remote = remote;
    }

    internal static async Task<CustomerScreenPhotoSource> OpenAsync(string path, CancellationToken cancellation)
    {
        var source = await MsiInstallation.ReadAsync(path, cancellation);
        var settings = OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory);
        var targets = OriginalConnectionProfile.Resolve(source, settings);
        FirebirdSessionCredentials? credentials = null;
        // The current key is tried first and the legacy key second; the first one that yields
        // usable credentials wins.
        foreach (var key in new[]
        {
            ConnectionCredentialIdentity.Key(source, targets),
            ConnectionCredentialIdentity.LegacyKey(source, targets)
        })
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var protect = WindowsCredentialFile.ReadAsync(key).WaitAsync(cancellation);
                var json = await protect;
                var values = json is null ? null : JsonSerializer.Deserialize<string[]>(json);
                // Only a JSON array of exactly two non-null strings counts as credentials;
                // anything else moves on to the next key.
                if (values is { Length: 2 } && values.All(x => x is not null))
                {
                    credentials = new FirebirdSessionCredentials(values[0], values[1]);
                    // The deserialized array is cleared once its two strings are copied into the
                    // credentials.
                    Array.Clear(values);
                    break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        if (credentials is null)
        {
            throw new InvalidOperationException("Saved picture connection unavailable.");
        }

        await source.EnsureUnchangedAsync(cancellation);
        // Single requires exactly one target named "DB" and throws otherwise; "RDB" is optional.
        var local = new FirebirdPosCatalog(targets.Single(t => t.Name == "DB").Address, credentials);
        var remoteTarget = targets.FirstOrDefault(t => t.Name == "RDB");
        var remote = remoteTarget is null ? null
            : new FirebirdPosCatalog(remoteTarget.Address, credentials);
        return new CustomerScreenPhotoSource(source, local, remote);
    }

    internal async Task<string?> ImageRootAsync(CancellationToken cancellation)
    {
        await source.EnsureUnchangedAsync(cancellation);
        return await local.CustomerScreenImageRootAsync(cancellation);
    }

    internal async Task<IReadOnlyList<CustomerScreenSpecial>> SpecialsAsync(CancellationToken cancellation)
    {
        await source.EnsureUnchangedAsync(cancellation);
        var values = await local.CustomerScreenSpecialsAsync(cancellation);
        // The second check comes after the read, so a change that happens during the read is also
        // checked.
        await source.EnsureUnchangedAsync(cancellation);
        return values;
    }

    internal async Task<byte[]?> PhotoAsync(string name, CancellationToken cancellation)
    {
        await source.EnsureUnchangedAsync(cancellation);
        var bytes = await local.ReadCustomerScreenPhotoAsync(name, cancellation);
        // The remote catalog is used only when the local one returns no bytes and a remote target
        // exists.
        if (bytes is null && remote is not null)
        {
            bytes = await remote.ReadCustomerScreenPhotoAsync(name, cancellation);
        }
        await source.EnsureUnchangedAsync(cancellation);
        return bytes;
    }
}
