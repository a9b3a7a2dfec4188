using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OblaRo.KitchenDisplay;

/// <summary>
/// Covers the whole monitor the window stands on, taskbar included, through Win32; a second toggle
/// gives the window back its earlier style and bounds. Failures go to the report callback.
/// </summary>
internal sealed class NativeFullscreenController : IDisposable
{
    /// <summary>
    /// Nearest monitor, so a window lying off every screen still gets one to cover.
    /// </summary>
    private const int MonitorDefaultToNearest = 2;
    /// <summary>
    /// FrameChanged makes Windows redo the frame after the style change; with no NoZOrder flag the
    /// window also moves to the top.
    /// </summary>
    private const uint SwpFrameChanged = 0x0020, SwpShowWindow = 0x0040;
    private readonly Window _window;
    private readonly Action<Exception> _report;
    private bool _active;
    private WindowStyle _style;
    private ResizeMode _resize;
    private WindowState _state;
    private Rect _bounds;

    public NativeFullscreenController(Window window, Action<Exception> report)
    {
        _window = window;
        _report = report;
        // Enter may run before the window has a handle; the cover is then applied once it has one.
        _window.SourceInitialized += SourceInitialized;
    }

    public void Enter()
    {
        if (_active) return;
        _style = _window.WindowStyle;
        _resize = _window.ResizeMode;
        _state = _window.WindowState;
        _bounds = new Rect(_window.Left, _window.Top, _window.Width, _window.Height);
        // Set before Cover: with no handle yet, SourceInitialized applies the cover later.
        _active = true;
        _window.WindowStyle = WindowStyle.None;
        _window.ResizeMode = ResizeMode.NoResize;
        Cover();
    }

    public void Toggle()
    {
        if (!_active) { Enter(); return; }
        _active = false;
        // Normal first so the bounds below land on the restored window; the saved state comes back
        // last.
        _window.WindowState = WindowState.Normal;
        _window.WindowStyle = _style;
        _window.ResizeMode = _resize;
        if (!double.IsNaN(_bounds.Left)) { _window.Left = _bounds.Left; _window.Top = _bounds.Top; }
        _window.Width = _bounds.Width;
        _window.Height = _bounds.Height;
        _window.WindowState = _state;
    }

    private void SourceInitialized(object? sender, EventArgs e)
    {
        if (_active) Cover();
    }

    private void Cover()
    {
        var handle = new WindowInteropHelper(_window).Handle;
        if (handle == IntPtr.Zero) return;
        try
        {
            // Made normal first, or a maximized placement would override the size set below.
            _window.WindowState = WindowState.Normal;
            var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var area = info.Monitor;
            // The monitor rectangle, not the work area, so the taskbar is covered; values are
            // physical pixels, not WPF units.
            if (!SetWindowPos(handle, IntPtr.Zero, area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top, SwpFrameChanged | SwpShowWindow))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch (Exception ex) { _report(ex); }
    }

    /// <summary>
    /// Only unhooks the event; a covered window stays covered.
    /// </summary>
    public void Dispose() => _window.SourceInitialized -= SourceInitialized;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
}
