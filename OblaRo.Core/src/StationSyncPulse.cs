using System;

namespace OblaRo.Core;

/// <summary>A sync state observed at a point in time.</summary>
public sealed record StationSyncPulse(string State, DateTimeOffset At, bool Periodic = true);
