namespace OblaRo.Sync;

/// <summary>Whether the replica sequence is ready, its value, and whether it was adopted.</summary>
public sealed record DirectReplicaSequenceState(
    bool Ready,
    long Sequence,
    bool Adopted);
/// <summary>The synchronized bootstrap head and the data character set.</summary>
public sealed record DirectReplicaInitialization(
    long Head,
    string DataCharset);
/// <summary>The number of captured employee records and the data character set.</summary>
public sealed record DirectEmployeeInitialization(
    int Records,
    string DataCharset);
