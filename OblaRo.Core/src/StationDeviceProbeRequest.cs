namespace OblaRo.Core;

/// <summary>A read-only probe request. No records or device protocols in this type start payment/sales.</summary>
public sealed record StationDeviceProbeRequest(StationDeviceKind Kind, StationDeviceSnapshot Settings, string[] ExcludedPorts, string Company = "OblaRo")
{
    /// <summary>Startup health may verify absence/availability, but must never request device-owned input.</summary>
    public bool HealthOnly { get; init; }
}

/// <summary>Sanitized values observed during one model-specific device probe.</summary>
public sealed record StationDeviceProbeResult(bool Passed, string Message, Dictionary<string, string>? Values = null)
{
    /// <summary>
    /// When set, this takes precedence over the Passed/Message mapping in the startup runner.
    /// </summary>
    public StationHealth? Health { get; init; }
}
