/*
 * Defines immutable records for the agent's stored profile, for a pairing request, and for a
 * pending pairing that ties a request to its attempt identifier.
 */
using OblaRo.Remote;
using Microsoft.Win32;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace OblaRo.RemoteClient;

public sealed record AgentProfile(
    string PcId,
    string PartnerId,
    string DeviceToken,
    string Business,
    string Register)
{
    public string? MsiPath { get; init; }
    public bool PendingWebAuthorization { get; init; }

    /// <summary>
    /// Replaces the generated record text, which would list every property including DeviceToken,
    /// so logging a profile reveals none of its values.
    /// </summary>
    public override string ToString() => "Protected auxiliary agent configuration";
}

public sealed record PairRequest(
    string PartnerId,
    string Business,
    string Register,
    string Code)
{
    public string? MsiPath { get; init; }
}

public sealed record PendingPair(PairRequest Request, string AttemptId);
