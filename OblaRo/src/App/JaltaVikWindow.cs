namespace OblaRo.App;

/// <summary>
/// How the kiosk window is presented: the installation setup pages show it as a normal 1024x768 window
/// (setup true, while they are loaded) and hand it back to full screen, as every other launch runs, when they close.
/// </summary>
internal static class JaltaVikWindow
{
    internal static void Present(Window? window, bool setup)
    {
#if WINDOWS
        if (window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native) return;
        if (setup)
        {
            native.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
            native.AppWindow.Resize(new Windows.Graphics.SizeInt32(1024, 768));
        }
        else native.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
#else
        // No native window here: the MAUI window keeps its size.
        _ = window;
        _ = setup;
#endif
    }
}
