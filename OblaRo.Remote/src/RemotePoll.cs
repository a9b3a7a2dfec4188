namespace OblaRo.Remote;

/// <summary>
/// One relay command; expiresAt is in Unix milliseconds and missing when the relay gave none.
/// </summary>
public sealed record RemoteCommand(string command_id, string destino_uuid, string texto, long? expiresAt = null);

/// <summary>Result of one command, sent back on the next poll.</summary>
public sealed record RemoteAck(string command_id, string result, string detail);

/// <summary>
/// Relay answer to a poll: whether a remote session is active and until when (Unix
/// milliseconds), the commands to run, and the credential recovery, recording and device-check
/// requests that ride along.
/// </summary>
public sealed record RemotePoll(
    bool active,
    long? expiresAt,
    RemoteCommand[] commands,
    RemoteDeskCredentialRecovery? remoteDeskCredential = null,
    SupportPending? supportRecording = null,
    SupportDeviceCheck? supportDeviceCheck = null);
