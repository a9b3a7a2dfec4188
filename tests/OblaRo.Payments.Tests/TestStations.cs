using OblaRo.Core;

namespace OblaRo.Payments.Tests;

internal static class TestStations
{
    /// <summary>A station row set to CodePay (PROCESSOR 2) over TCP, searched by SN with no saved address.</summary>
    public static StationDeviceSnapshot CodePay(string serial) => new(1, new Dictionary<string, string?>
    {
        ["PROCESSOR"] = "2",
        ["COMMTYPE"] = "TCP",
        ["IPADDRESS"] = "",
        ["PPORT"] = "35779",
        ["SNPAX"] = serial
    });
}
