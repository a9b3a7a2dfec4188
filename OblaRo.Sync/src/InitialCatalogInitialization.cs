/*
 * Checks on a new connection to the local database whether the selected function's empty-catalog
 * completion stamp exists, parses as JSON and matches the database. A missing value returns false
 * and malformed JSON throws InvalidDataException. A stamp passes only if its Version is 1 and
 * StampMatchesAsync accepts it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

/// <summary>Explicitly completes a selected-function replica's empty catalog before login.</summary>
public static partial class InitialCatalogInitialization
{
    /// <summary>Whether the selected empty-catalog function stamp is complete and self-consistent.</summary>
    public static async Task<bool> IsCompleteAsync(
        SyncRuntimeConfiguration configuration, CancellationToken cancellation = default)
    {
        await using var local = new FbConnection(configuration.LocalConnection);
        await local.OpenAsync(cancellation);
        var metadata = configuration.SelectedFunction.MetadataScope;
        // A null result means no stamp has been written yet, which counts as incomplete rather
        // than as an error.
        if (await SyncFirebird.ValueAsync(local, null, metadata.Initialization, cancellation)
            is not { } text)
            return false;

        CompletionStamp stamp;
        // Only JSON errors are wrapped, so a corrupt stamp becomes a data error instead of reading
        // as incomplete.
        try { stamp = JsonSerializer.Deserialize<CompletionStamp>(text)!; }
        catch (JsonException exception) { throw new InvalidDataException("The initial function catalog stamp is malformed.", exception); }
        // Version is checked first, so the database comparison runs only for version 1 stamps.
        return stamp.Version == 1 && await StampMatchesAsync(local, stamp, cancellation);
    }

    sealed record CompletionStamp(int Version, string Identity, long Head, DateTimeOffset CompletedAt);
}
