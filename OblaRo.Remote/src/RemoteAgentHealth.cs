/*
 * Holds a reported agent health snapshot and decides from it whether the agent counts as
 * connected.
 */
using System;

namespace OblaRo.Remote;

public sealed record RemoteAgentHealth(
    DateTimeOffset UpdatedAt,
    int ProcessId,
    bool Paired,
    DateTimeOffset? LastContact,
    bool PresenceConnected,
    DateTimeOffset? LastPresencePong,
    bool RequestChannelConnected,
    string State)
{
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// Null or future timestamps fail; with a 45-second limit, one 40 seconds old passes.
    /// </summary>
    public static bool IsFresh(DateTimeOffset? value, DateTimeOffset now, TimeSpan maximumAge)
        => value is { } timestamp && timestamp <= now && now - timestamp <= maximumAge;

    /// <summary>
    /// Every check must pass: schema version 2 only, State exactly "READY", and both the snapshot
    /// and the last pong fresh.
    /// </summary>
    public bool IsConnected(DateTimeOffset now, bool processRunning)
        => SchemaVersion == 2
           && processRunning
           && ProcessId > 0
           && Paired
           && State == "READY"
           && IsFresh(UpdatedAt, now, TimeSpan.FromSeconds(45))
           && PresenceConnected
           && RequestChannelConnected
           && IsFresh(LastPresencePong, now, TimeSpan.FromSeconds(45));
}
