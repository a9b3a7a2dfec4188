#pragma warning disable CA1416

using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.Sync;

/// <summary>
/// Represents one downloaded shared-store queue record and an optional
/// invalid-instruction text attached to it.
/// </summary>
internal sealed record SyncQueueChange(
    long Id,
    string Table,
    string Action,
    string Xml)
{
    /// <summary>
    /// Set only through an initializer or a with expression; it stays null when absent. Record
    /// equality still compares it, but Deconstruct and the positional constructor leave it out.
    /// </summary>
    internal string? InvalidInstruction { get; init; }
}

/// <summary>
/// Exposes one closeout envelope together with its inbox state and an
/// optional acknowledgement.
/// </summary>
public sealed record SyncCloseoutInboxEntry(
    CommercialCloseoutEnvelope Envelope,
    string State,
    CommercialCloseoutAcknowledgement? Acknowledgement);
