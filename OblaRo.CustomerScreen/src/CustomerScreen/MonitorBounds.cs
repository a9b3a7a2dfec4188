/*
 * Lists each display monitor's pixel rectangle and whether it is the primary one by calling the
 * Win32 user32 API. All() passes a local callback to EnumDisplayMonitors, which calls it once per
 * monitor. The callback reads that monitor's rectangle through GetMonitorInfo and appends it to a
 * list captured from All().
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OblaRo.CustomerScreen;

internal sealed record MonitorBounds(
    double Left,
    double Top,
    double Width,
    double Height,
    bool Primary)
{
    private const uint PrimaryFlag = 1;

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        nint dc,
        nint clip,
        MonitorEnum callback,
        nint data);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    public static IReadOnlyList<MonitorBounds> All()
    {
        List<MonitorBounds> result = [];
        bool OnMonitorFound(
            nint monitor,
            nint _,
            ref RectNative clip,
            nint _1)
        {
            // Size must hold the struct's marshalled size before GetMonitorInfo is called, so the
            // API knows which structure it is filling.
            MonitorInfo info = new()
            {
                Size = Marshal.SizeOf<MonitorInfo>()
            };

            // If the info call fails, that monitor is skipped and enumeration continues. Width is
            // Right minus Left, so Left -1920 and Right 0 gives 1920.
            if (GetMonitorInfo(monitor, ref info))
                result.Add(new MonitorBounds(
                    info.Monitor.Left,
                    info.Monitor.Top,
                    info.Monitor.Right - info.Monitor.Left,
                    info.Monitor.Bottom - info.Monitor.Top,
                    (info.Flags & PrimaryFlag) != 0));

            // Returning true keeps the enumeration going to the next monitor.
            return true;
        }

        // Zero for both dc and clip asks for every monitor on the desktop. The return value is
        // discarded, so a failure returns whatever was collected, possibly an empty list.
        _ = EnumDisplayMonitors(
            0,
            0,
            OnMonitorFound,
            0);

        return result;
    }

    private delegate bool MonitorEnum(
        nint monitor,
        nint dc,
        ref RectNative rect,
        nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public int Size;
        public RectNative Monitor;
        public RectNative Work;
        public uint Flags;
    }

    private struct RectNative
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
