using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace OblaRo.Sync;

/// <summary>
/// Windows user protection (DPAPI-NG, descriptor LOCAL=user) for payloads the sync keeps outside
/// its queues: skipped-record evidence and the restaurant configuration channel files. Like the
/// protected bootstrap it works on Windows only.
/// </summary>
internal static class SyncProtectedPayload
{
    /// <summary>
    /// Upper bound in bytes on both the protected and the unprotected output.
    /// </summary>
    private const int Maximum = 8_500_000;

    internal static byte[] Protect(byte[] plain)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Protected synchronization data requires Windows user protection.");
        // Handles start at zero so the finally block frees only what was actually allocated.
        IntPtr descriptor = IntPtr.Zero, data = IntPtr.Zero; uint length = 0;
        try
        {
            // Flag 0x40 lets the blob be opened later without user interface.
            if (NCryptCreateProtectionDescriptor("LOCAL=user", 0, out descriptor) != 0 ||
                NCryptProtectSecret(descriptor, 0x40, plain, checked((uint)plain.Length), IntPtr.Zero, IntPtr.Zero, out data, out length) != 0 ||
                data == IntPtr.Zero || length is 0 or > Maximum)
                throw new CryptographicException("Synchronization data cannot be protected for this Windows user.");
            // The bytes are copied into managed memory before the finally block frees the
            // unmanaged buffer.
            var output = new byte[checked((int)length)]; Marshal.Copy(data, output, 0, output.Length); return output;
        }
        finally
        {
            // Runs on failure too, so the buffer and the descriptor are released on every path.
            if (data != IntPtr.Zero) LocalFree(data);
            if (descriptor != IntPtr.Zero) NCryptCloseProtectionDescriptor(descriptor);
        }
    }

    /// <summary>
    /// No descriptor handle is passed or requested back; the protected blob itself identifies how
    /// it was protected.
    /// </summary>
    internal static byte[] Unprotect(byte[] encrypted)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Protected synchronization data requires Windows user protection.");
        IntPtr data = IntPtr.Zero; uint length = 0;
        try
        {
            // A zero length or one above Maximum is rejected just as a failed call is.
            if (NCryptUnprotectSecret(IntPtr.Zero, 0x40, encrypted, checked((uint)encrypted.Length), IntPtr.Zero, IntPtr.Zero, out data, out length) != 0 ||
                data == IntPtr.Zero || length is 0 or > Maximum)
                throw new CryptographicException("Synchronization data cannot be decrypted for this Windows user.");
            var output = new byte[checked((int)length)]; Marshal.Copy(data, output, 0, output.Length); return output;
        }
        finally
        {
            // The plaintext is overwritten before the unmanaged buffer is freed.
            if (data != IntPtr.Zero) { for (long i = 0; i < length; i++) Marshal.WriteByte(data, (int)i, 0); LocalFree(data); }
        }
    }

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int NCryptCreateProtectionDescriptor(string descriptor, uint flags, out IntPtr result);
    [DllImport("ncrypt.dll", ExactSpelling = true)] private static extern int NCryptCloseProtectionDescriptor(IntPtr descriptor);
    [DllImport("ncrypt.dll", ExactSpelling = true)] private static extern int NCryptProtectSecret(IntPtr descriptor, uint flags, byte[] clear, uint clearLength, IntPtr allocator, IntPtr window, out IntPtr encrypted, out uint encryptedLength);
    [DllImport("ncrypt.dll", ExactSpelling = true)] private static extern int NCryptUnprotectSecret(IntPtr descriptor, uint flags, byte[] protectedBlob, uint blobLength, IntPtr allocator, IntPtr window, out IntPtr data, out uint dataLength);
    [DllImport("kernel32.dll", ExactSpelling = true)] private static extern IntPtr LocalFree(IntPtr memory);
}
