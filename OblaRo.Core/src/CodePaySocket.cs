/*
 * Holds the CodePay terminal configuration for a station and validates it, and defines small
 * records for host requests and USB detection results. Validate checks its rules in order and
 * throws InvalidOperationException with a settings message at the first one that fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaRo.Core;

/// <summary>
/// Timeouts default to 5 seconds for connecting and 120 seconds for a response.
/// </summary>
public sealed record CodePayTerminalSettings(string AppId, string MerchantId, string Communication, string Address, int Port, string TerminalId, string SerialNumber,
    int ConnectionTimeoutSeconds = 5, int ResponseTimeoutSeconds = 120)
{
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(AppId) || AppId.Length > 128 || AppId.Any(char.IsControl))
            throw new InvalidOperationException("Enter the CodePay Payment App ID in Payment Server settings.");
        if (string.IsNullOrWhiteSpace(MerchantId) || MerchantId.Length > 24 || MerchantId.Any(char.IsControl))
            throw new InvalidOperationException("Enter the CodePay Merchant ID in Payment Server settings.");
        // USB stations skip the serial, address and port rules below.
        if (Communication is not ("TCP" or "USB"))
            throw new InvalidOperationException("Select TCP or USB for this CodePay station. USB uses the CodePay device driver.");
        if (Communication == "TCP" && string.IsNullOrWhiteSpace(SerialNumber))
            throw new InvalidOperationException("Enter the CodePay terminal SN in Station settings for LAN discovery and verification.");
        // For TCP the serial is already required, so an empty address is allowed, and any address
        // that is given must parse as IPv4. For example, "" passes, while "::1" fails.
        if (Communication == "TCP" && (Port is < 1 or > 65_535 || ((Address.Length > 0 || SerialNumber.Length == 0) &&
            (!IPAddress.TryParse(Address, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork))))
            throw new InvalidOperationException("Configure the CodePay terminal SN or IPv4 address and network port.");
        if (ConnectionTimeoutSeconds is < 1 or > 300 || ResponseTimeoutSeconds is < 10 or > 300)
            throw new InvalidOperationException("CodePay timeouts must be 1–300 seconds for connection and 10–300 seconds for response.");
        if (TerminalId.Length > 24 || TerminalId.Any(char.IsControl) || (Communication == "TCP" && (SerialNumber.Length > 20 || SerialNumber.Any(char.IsControl))))
            throw new InvalidOperationException("Review this station's Terminal ID and serial number.");
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, so the IDs,
    /// address and serial are left out.
    /// </summary>
    public override string ToString() => $"CodePay {Communication} configuration";
}

public sealed record CodePayHostRequest(CodePayTerminalSettings Settings, string Command, string RequestJson);
public sealed record CodePayUsbDetection(bool Connected, string Message);
