/*
 * Defines the input and outcome of a LAN probe of a CodePay terminal, with Validate checking the
 * port, serial number and optional IPv4 address.
 */
namespace OblaRo.Core;

using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

public sealed record CodePayLanProbeRequest(
    string Address,
    int Port,
    string SerialNumber)
{
    public void Validate()
    {
        if (Port is < 1 or > 65535)
            throw new ArgumentException(
                "Enter a network port from 1 to 65535. CodePay normally uses 35779.");
        if (SerialNumber.Length is < 1 or > 20 || SerialNumber.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException(
                "Enter the CodePay terminal serial number for identity verification.");
        if (Address.Length > 0 &&
            (!IPAddress.TryParse(Address, out var ip) ||
             ip.AddressFamily != AddressFamily.InterNetwork ||
             ip.Equals(IPAddress.Any) ||
             ip.GetAddressBytes()[0] >= 224))
            throw new ArgumentException(
                "Enter a valid terminal IPv4 address or leave it blank to search by SN.");
    }
}

/// <summary>
/// Address, port and serial number default to empty and zero, so a result can carry just the flags
/// and message.
/// </summary>
public sealed record CodePayLanProbeResult(
    bool Connected,
    bool Verified,
    string Message,
    string Address = "",
    int Port = 0,
    string SerialNumber = "");
