/*
 * Keeps Firebird user/password pairs in two places: in memory, tied to session objects, and on
 * disk as a two-element JSON string array stored under a key built from the installation and its
 * targets. Both load paths try the current key first and then the legacy key, and any pair found
 * under the legacy key is rewritten under the current key. LoadAsync also checks Secure Storage
 * and turns every failure into null, which reopens sign-in. The synchronization path skips Secure
 * Storage and rethrows the first failure it met.
 */
using OblaRo.Core;

namespace OblaRo.App;

internal static class ConnectionCredentialStore
{
    /// <summary>
    /// Each pair is held only while its session object stays reachable, so entries disappear with
    /// the session and are never removed by hand.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Connection.FirebirdSessionCredentials,
        string[]> sessions = new();

    internal static Connection.FirebirdSessionCredentials CreateSession(string user, string password)
    {
        var session = new Connection.FirebirdSessionCredentials(user, password);
        // Add throws on a key that is already present, but every call builds a new session, so
        // this cannot collide.
        sessions.Add(session, [user, password]);
        return session;
    }

    /// <summary>
    /// Returns a clone so callers cannot change the stored pair; returns null for a null session or
    /// one not created by CreateSession.
    /// </summary>
    internal static string[]? GetForSynchronization(
        Connection.FirebirdSessionCredentials? session) =>
        session is not null && sessions.TryGetValue(session, out var parts)
            ? (string[])parts.Clone()
            : null;

    internal static async Task<string[]?> LoadForSynchronizationAsync(
        MsiInstallation source,
        IReadOnlyList<FirebirdTarget> targets)
    {
        var key = ConnectionCredentialIdentity.Key(source, targets);
        // Only the first failure is kept, and a later candidate that succeeds still wins over it.
        Exception? failure = null;
        foreach (var candidate in new[]
        {
            key,
            // Do not run the legacy Secure Storage fallback from this path: it
            // blocks the background synchronization thread.
            ConnectionCredentialIdentity.LegacyKey(source, targets),
        })
        {
            try
            {
                if (Parse(await WindowsCredentialFile.ReadAsync(candidate)) is not { } parts)
                {
                    continue;
                }

                // Example: a pair found only under the legacy key is written under the current key
                // before it is returned; MigrateAsync ignores any write error.
                if (candidate != key)
                {
                    await MigrateAsync(key, parts);
                }

                return parts;
            }
            catch (Exception e)
            {
                failure ??= e;
            }
        }

        // When some candidate threw and none produced a pair, the first exception is rethrown with
        // its original stack trace; when keys were simply absent, null is returned.
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        return null;
    }

    public static async Task<Connection.FirebirdSessionCredentials?>
        LoadAsync(
            MsiInstallation source,
            IReadOnlyList<FirebirdTarget> targets)
    {
        try
        {
            var key = ConnectionCredentialIdentity.Key(source, targets);
            foreach (var candidate in new[]
            {
                key,
                ConnectionCredentialIdentity.LegacyKey(source, targets),
            })
            {
                string[]? parts = null;
                bool fromLegacyStorage = false;
                try
                {
                    // A read or parse failure here is not fatal, because the same key is then
                    // tried in Secure Storage.
                    parts = Parse(await WindowsCredentialFile.ReadAsync(candidate));
                }
                catch
                {
                    // Secure Storage still provides compatibility for
                    // credentials saved by the earlier implementation.
                }

                if (parts is null)
                {
                    try
                    {
                        parts = Parse(await Microsoft.Maui.Storage.SecureStorage.Default
                            .GetAsync(candidate));
                        // Marks a pair that came from Secure Storage, so it is copied into the
                        // file even when it was found under the current key.
                        fromLegacyStorage = parts is not null;
                    }
                    catch
                    {
                        // Either store may be unavailable on the current
                        // platform/session. Try the next key before asking
                        // for sign-in.
                    }
                }

                if (parts is not null)
                {
                    if (candidate != key || fromLegacyStorage)
                    {
                        await MigrateAsync(key, parts);
                    }

                    // Parse guarantees exactly two non-null elements, so both indexes are valid.
                    return CreateSession(parts[0], parts[1]);
                }
            }

            return null;
        }
        catch
        {
            // A corrupt/unavailable store should reopen sign-in.
            return null;
        }
    }

    /// <summary>
    /// Stores the validated local credential in the Windows credential file.
    /// </summary>
    public static async Task<bool> SaveAsync(
        MsiInstallation source,
        IReadOnlyList<FirebirdTarget> targets,
        string user,
        string password)
    {
        try
        {
            var key = ConnectionCredentialIdentity.Key(source, targets);
            // Uses the same two-element array format that Parse accepts.
            var serialized = System.Text.Json.JsonSerializer.Serialize(new[] { user, password });
            await WindowsCredentialFile.WriteAsync(key, serialized);
            return true;
        }
        catch
        {
            // Any failure, including key derivation, is reported as false rather than thrown.
            return false;
        }
    }

    private static string[]? Parse(string? text)
    {
        var parts = text is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<string[]>(text);
        // Example: ["a","b"] is accepted, while ["a"], ["a",null] or JSON null all yield null;
        // malformed JSON throws instead, and callers catch that.
        return parts is { Length: 2 } && parts.All(p => p is not null) ? parts : null;
    }

    private static async Task MigrateAsync(string key, string[] parts)
    {
        try
        {
            await WindowsCredentialFile.WriteAsync(
                key,
                System.Text.Json.JsonSerializer.Serialize(parts));
        }
        catch
        {
            // Any protected copy that is available for this launch is valid.
        }
    }
}
