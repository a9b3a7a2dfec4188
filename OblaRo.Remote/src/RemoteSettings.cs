namespace OblaRo.Remote;

/// <summary>
/// Approved identity the agent sends to the relay and the support gateway. The fourth value is
/// left empty by every caller of this agent; BaseDirectory is the agent's install folder.
/// </summary>
public sealed record RemoteSettings(
    string PcId,
    string PartnerId,
    string? DeviceToken,
    string Reserved,
    string BaseDirectory)
{
    /// <summary>Keeps the device token out of logs and interpolated strings.</summary>
    public override string ToString() => "Protected remote settings";
}

/// <summary>
/// Local switches of the point of sale kept in LOCAL.sqlite: sign-in disabled, scanner disabled
/// and an update requested.
/// </summary>
public sealed record RemoteFlags(bool LoginDisabled, bool ScannerDisabled, bool UpdateRequested);
