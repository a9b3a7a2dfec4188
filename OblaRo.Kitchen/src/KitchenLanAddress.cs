/*
 * Describes one local address used by discovery's subnet and broadcast checks.
 */
using System.Net;

namespace OblaRo.Kitchen;

public sealed record KitchenLanAddress(IPAddress Address, int PrefixLength, bool HasGateway, int Index);
