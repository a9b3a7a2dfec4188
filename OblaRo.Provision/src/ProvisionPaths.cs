/*
 * Records for resolved installation locations, runtime preparation and the result reported by
 * provisioning, plus an exception that pairs a short code with a message.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace OblaRo.Provision;

public sealed record ProvisionPaths(
    string InstallationDirectory,
    string MainDatabase,
    string SalesDatabase,
    string LogDatabase,
    string SqliteDatabase,
    string MsiFile,
    string RuntimeDirectory)
{
    /// <summary>
    /// Settable only inside this assembly after construction; null means no value has been
    /// recorded.
    /// </summary>
    public long? InitialReplicaHead { get; internal set; }
    /// <summary>
    /// Defaults to an empty set with case-insensitive comparison, so "Sales" and "SALES" count as
    /// the same name.
    /// </summary>
    public IReadOnlySet<string> ExistingDatabaseNames { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record RuntimePreparation(string RuntimeDirectory, bool InstallationRequired);

public sealed record ProvisionResult(
    bool Success,
    string Code = null,
    string Message = null,
    string MsiFile = null,
    string SqliteDatabase = null,
    bool RuntimeInstallationRequired = false,
    string Stage = null,
    string Exception = null,
    int? HResult = null);

public sealed class ProvisionException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
