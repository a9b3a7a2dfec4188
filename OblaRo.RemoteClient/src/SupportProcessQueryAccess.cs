/*
 * Gives Authenticated Users the limited query right on the agent's own process, so a support
 * helper running as a signed-in user can open it and read its image path. EnsureCurrentProcess
 * reads the process DACL, copies it into managed memory, frees the native buffer and parses it. If
 * a matching allow entry exists it returns unchanged; otherwise it appends one entry and writes
 * the DACL back. Read, parse and write failures come back as a Code and NativeError.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace OblaRo.RemoteClient;

/// <summary>Outcome of preparing the agent process so signed-in users can read its image path.</summary>
internal readonly record struct SupportProcessQueryAccessResult(bool Success, bool Changed, string Code, int NativeError);

/// <summary>
/// The support helper checks the pipe server's image path with PROCESS_QUERY_LIMITED_INFORMATION.
/// A LocalSystem service does not grant that to users by default, so the agent adds one allow
/// entry for Authenticated Users with only that right to its own process DACL.
/// </summary>
internal static class SupportProcessQueryAccess
{
    const uint QueryLimitedInformation = 0x1000;
    const int KernelObject = 6, DaclInformation = 4;

    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern uint GetSecurityInfo(IntPtr handle, int type, int information, IntPtr owner, IntPtr group,
        out IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern uint SetSecurityInfo(IntPtr handle, int type, int information, IntPtr owner, IntPtr group,
        byte[] dacl, IntPtr sacl);
    [DllImport("advapi32.dll")] static extern int GetSecurityDescriptorLength(IntPtr descriptor);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);

    public static SupportProcessQueryAccessResult EnsureCurrentProcess()
    {
        // Other platforms return a failure without calling any native function.
        if (!OperatingSystem.IsWindows()) return new(false, false, "SUPPORT_IDENTITY_ACCESS_UNSUPPORTED", 0);
        var process = GetCurrentProcess();
        var error = GetSecurityInfo(process, KernelObject, DaclInformation, IntPtr.Zero, IntPtr.Zero,
            out _, IntPtr.Zero, out var descriptor);
        // GetSecurityInfo returns the Win32 error code itself, so that value becomes NativeError.
        if (error != 0) return new(false, false, "SUPPORT_IDENTITY_ACCESS_READ_FAILED", (int)error);
        RawAcl acl;
        try
        {
            // The descriptor is copied into a byte array sized by its own length, so the native
            // buffer can be freed in the finally before the ACL is used.
            var bytes = new byte[GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, bytes, 0, bytes.Length);
            // A descriptor without a DACL is reported as INVALID rather than given a new list.
            acl = new RawSecurityDescriptor(bytes, 0).DiscretionaryAcl
                  ?? throw new InvalidDataException("The agent process has no access list.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return new(false, false, "SUPPORT_IDENTITY_ACCESS_INVALID", 0);
        }
        finally { LocalFree(descriptor); }
        var users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        // Already granted: nothing is changed.
        if (acl.OfType<CommonAce>().Any(ace => ace.AceQualifier == AceQualifier.AccessAllowed &&
                ace.SecurityIdentifier == users && (ace.AccessMask & QueryLimitedInformation) != 0))
            return new(true, false, "READY", 0);
        // Inserting at index Count appends the entry, so all existing entries keep their order
        // ahead of it.
        acl.InsertAce(acl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed,
            (int)QueryLimitedInformation, users, false, null));
        var binary = new byte[acl.BinaryLength];
        acl.GetBinaryForm(binary, 0);
        // The whole DACL is replaced by this binary form, which holds the old entries plus the new
        // one.
        error = SetSecurityInfo(process, KernelObject, DaclInformation, IntPtr.Zero, IntPtr.Zero, binary, IntPtr.Zero);
        return error == 0 ? new(true, true, "READY", 0) : new(false, false, "SUPPORT_IDENTITY_ACCESS_WRITE_FAILED", (int)error);
    }
}
