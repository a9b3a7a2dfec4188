/*
 * Reads a setup lease token from an environment variable and, if it is well formed, opens handles
 * to a named global mutex and to a named event derived from the token, holding both until
 * disposed. TryOpen returns null when any step fails, first releasing whatever it had already
 * opened. The handles are only opened with synchronize access and never waited on here.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace OblaRo.Wpf;

internal sealed class SchemaMaintenanceSetupLease : IDisposable
{
    private const string GuardName = @"Global\OblaRo.Setup.Operation.v1";
    private const string HandoffVariable = "OBLARO_SETUP_LEASE_V1";
    private const uint Synchronize = 0x0010_0000;

    private readonly SafeWaitHandle _guard;
    private readonly SafeWaitHandle _handoff;

    [DllImport("kernel32.dll", EntryPoint = "OpenMutexW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenMutex(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

    [DllImport("kernel32.dll", EntryPoint = "OpenEventW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenEvent(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

    private SchemaMaintenanceSetupLease(SafeWaitHandle guard, SafeWaitHandle handoff)
    {
        _guard = guard;
        _handoff = handoff;
    }

    internal static SchemaMaintenanceSetupLease? TryOpen()
    {
        string? handoffId = Environment.GetEnvironmentVariable(HandoffVariable);
        // Only exactly 64 hex digits pass: \A and \z anchor the whole string, so a trailing
        // newline or extra text fails, and the token is then spliced into an object name below.
        if (handoffId is null || !Regex.IsMatch(handoffId, @"\A[A-Fa-f0-9]{64}\z", RegexOptions.CultureInvariant)) return null;
        SafeWaitHandle guard = new(OpenMutex(Synchronize, false, GuardName), true);
        if (guard.IsInvalid) { guard.Dispose(); return null; }
        SafeWaitHandle handoff = new(OpenEvent(Synchronize, false, GuardName + "." + handoffId), true);
        if (handoff.IsInvalid) { handoff.Dispose(); guard.Dispose(); return null; }
        return new SchemaMaintenanceSetupLease(guard, handoff);
    }

    public void Dispose()
    {
        _handoff.Dispose();
        _guard.Dispose();
    }
}
