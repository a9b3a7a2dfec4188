/*
 * Starts a helper executable inside the interactive user's session, on that user's desktop and
 * with that user's environment. ActiveSession picks the session, using uint.MaxValue to mean "none
 * usable". Launch takes that session's user token, builds an environment block from it and calls
 * CreateProcessAsUser. The token, environment block and child handles are released on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.RemoteClient;

internal static class SupportInteractiveSession
{
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        IntPtr server,
        int reserved,
        int version,
        out IntPtr sessions,
        out int sessionCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(
        out IntPtr environment,
        IntPtr token,
        bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string? application,
        StringBuilder command,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inherit,
        uint flags,
        IntPtr environment,
        string directory,
        ref StartupInfo start,
        out ProcessInformation child);

    /// <summary>
    /// Prefers the console session when it is active, otherwise the single active non-zero session.
    /// For example, active sessions 1 and 2 with console 1 give 1. With the console disconnected
    /// and only session 2 active, the result is 2. With sessions 2 and 3 active and neither on the
    /// console, it is uint.MaxValue.
    /// </summary>
    public static uint ActiveSession()
    {
        var console = WTSGetActiveConsoleSessionId();
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count))
        {
            return uint.MaxValue;
        }

        try
        {
            var active = new List<uint>();
            var size = Marshal.SizeOf<SessionInfo>();
            for (var index = 0; index < count; index++)
            {
                // Records sit back to back in the native buffer, so each one is read at a stride
                // of the marshalled struct size.
                var item = Marshal.PtrToStructure<SessionInfo>(sessions + (index * size));
                // State 0 is the active state, and Id 0 is the services session, so session 0 is
                // never picked.
                if (item.State == 0 && item.Id > 0)
                {
                    active.Add(item.Id);
                }
            }

            if (active.Contains(console))
            {
                return console;
            }

            return active.Count == 1 ? active[0] : uint.MaxValue;
        }
        finally
        {
            // The buffer is freed on every return after a successful enumeration.
            WTSFreeMemory(sessions);
        }
    }

    /// <summary>
    /// True means only that the process was created: the helper is not waited on.
    /// </summary>
    public static bool Launch(string helper)
    {
        if (!File.Exists(helper))
        {
            return false;
        }

        var session = ActiveSession();
        // Short-circuiting means the token is queried only for a real session, so no handle exists
        // to close when this returns false.
        if (session == uint.MaxValue || session == 0 ||
            !WTSQueryUserToken(session, out var token))
        {
            return false;
        }

        var environment = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, token, false))
            {
                return false;
            }

            // Flags 0x1 makes Show apply, and winsta0\default is the interactive user desktop.
            var start = new StartupInfo
            {
                Size = Marshal.SizeOf<StartupInfo>(),
                Desktop = "winsta0\\default",
                Flags = 0x00000001,
                Show = 4,
            };
            // The path is quoted so that spaces survive in argument zero.
            var command = new StringBuilder($"\"{helper}\" --recording-request");
            // 0x400 marks the environment block as Unicode, matching CreateEnvironmentBlock's
            // output.
            if (!CreateProcessAsUser(
                    token,
                    helper,
                    command,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    0x00000400,
                    environment,
                    Path.GetDirectoryName(helper)!,
                    ref start,
                    out var child))
            {
                return false;
            }

            CloseHandle(child.Thread);
            CloseHandle(child.Process);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            // The token is closed even when creating the environment block or starting the process
            // fails.
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Field order and the Unicode layout must match the native session record for PtrToStructure
    /// and the stride to work.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SessionInfo
    {
        public uint Id;
        public string Station;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string Desktop;
        public string? Title;
        public uint X;
        public uint Y;
        public uint XSize;
        public uint YSize;
        public uint XCount;
        public uint YCount;
        public uint Fill;
        public uint Flags;
        public ushort Show;
        public ushort ReservedSize;
        public IntPtr ReservedBytes;
        public IntPtr Input;
        public IntPtr Output;
        public IntPtr Error;
    }

    /// <summary>
    /// Both returned handles belong to the caller, and Launch closes them right away.
    /// </summary>
    private struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public uint ProcessId;
        public uint ThreadId;
    }
}
