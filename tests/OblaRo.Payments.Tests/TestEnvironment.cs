using System.Runtime.CompilerServices;

namespace OblaRo.Payments.Tests;

internal static class TestEnvironment
{
    public const string LoopbackInterface = "lo";

    /// <summary>
    /// Every CodePayHost started by these tests inherits this setting, so its mDNS discovery only
    /// ever searches the loopback interface.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("OBLARO_CODEPAY_MDNS_INTERFACE", LoopbackInterface);
}
