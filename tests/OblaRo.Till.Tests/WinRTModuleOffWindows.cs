using System.Reflection;
using System.Runtime.CompilerServices;

namespace OblaRo.Till.Tests;

/// <summary>
/// Off Windows the WinRT runtime's module, first made when the till's credential file (WindowsCredentialFile) calls
/// WinRT, fails in its constructor on the missing api-ms-win-core-com library; its finalizer then calls that library
/// again and crashes the test host. The test host gives WinRT a module that was never constructed and is never
/// finalized, so the WinRT call still fails at activation, inside the till's own error handling.
/// </summary>
static class WinRTModuleOffWindows
{
    [ModuleInitializer]
    internal static void Install()
    {
        if (OperatingSystem.IsWindows()) return;
        var type = typeof(WinRT.ActivationFactory).Assembly.GetType("WinRT.WinRTModule")!;
        var module = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(module);
        type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
    }
}
