/*
 * Holds a private byte limit of 16 × 1024 = 16384.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace OblaRo.KitchenDisplay;

internal static class KitchenListenerDefaults
{
    private const int MaximumBytes = 16 * 1024;
}
