/*
 * Checks that a first catalog import targets a freshly staged offline installation, runs it, and
 * builds the JSON stamp recording the head it reached. InitializeAsync runs ValidateStaging first,
 * so any failed check throws before a bootstrap object exists. CompletionStamp shares no state
 * with the other two methods.
 */
using System.Text.Json;
using OblaRo.Core;
namespace OblaRo.Sync;
public static class FreshReplicaBootstrap
{
    public static async Task<long> InitializeAsync(
        SyncRuntimeConfiguration configuration, string imageDirectory,
        CancellationToken cancellation = default)
    {
        ValidateStaging(configuration, imageDirectory);
        // The with expression copies the configuration, so the caller's own
        // SuppressSourceDatabaseTriggers value is left unchanged; the lambda argument ignores what
        // it receives.
        return await new SyncReplicaBootstrap(
            configuration with { SuppressSourceDatabaseTriggers = true },
            _ => { }, imageDirectory, false).EnsureInitializedAsync(cancellation);
    }
    public static void ValidateStaging(
        SyncRuntimeConfiguration configuration, string imageDirectory)
    {
        configuration.Validate();
        // Trailing separators are trimmed so GetFileName returns the folder's own name:
        // C:\x\.oblaro-new-1\ gives .oblaro-new-1 rather than an empty string.
        var staging = Path.GetFullPath(configuration.InstallationDirectory)
            .TrimEnd('\\', '/');
        if (!Path.GetFileName(staging).StartsWith(".oblaro-new-", StringComparison.Ordinal) ||
            configuration.Installation.Configuration.Status != "OFFLINE" ||
            !Path.GetFullPath(imageDirectory).Equals(Path.Combine(staging, "JPG"),
                StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
                    "Initial catalog import requires its fresh staging directory.");
        foreach (var role in new[] { "DB", "DBSALE" })
        {
            var address = configuration.Address(role);
            // Both databases must sit on loopback directly inside the staging folder, not in a
            // subfolder of it.
            if (address.Host != "127.0.0.1" || !Path.GetDirectoryName(Path.GetFullPath(address.Database))
                .Equals(staging, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
                    "Initial catalog import requires fresh local databases.");
        }
        // Walks from the picture folder up to the root, where GetDirectoryName returns null, and
        // rejects any existing entry that is a reparse point.
        for (var path = Path.GetFullPath(imageDirectory); !string.IsNullOrEmpty(path);
            path = Path.GetDirectoryName(path))
        {
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Initial catalog import requires local folders.");
            }
        }
        // A missing picture folder is caught here, because the walk above skips paths that do not
        // exist.
        if (!Directory.Exists(imageDirectory) || Directory.EnumerateFileSystemEntries(imageDirectory).Any())
        {
            throw new InvalidOperationException("Initial catalog import requires an empty picture folder.");
        }
    }
    public static ReplicaBootstrapStampFile CompletionStamp(
        FirebirdAddress local, FirebirdAddress remote, long head)
    {
        if (head < 0) throw new ArgumentOutOfRangeException(nameof(head));
        // The file name and Target both join the two Identity values with a hyphen, and ObservedAt
        // makes repeated calls produce different bytes.
        var target = SyncFirebird.Identity(local) + "-" + SyncFirebird.Identity(remote);
        return new ReplicaBootstrapStampFile(
            "bootstrap-" + target + ".json", JsonSerializer.SerializeToUtf8Bytes(
            new { SchemaVersion = 1, Target = target,
                HeadSequence = head, ObservedAt = DateTimeOffset.UtcNow }));
    }
}
