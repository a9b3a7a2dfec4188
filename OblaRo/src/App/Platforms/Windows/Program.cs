namespace OblaRo.App;

/// <summary>
/// The kiosk's Windows head: its entry point starts WinUI with the MAUI application, and MauiProgram
/// hands each native window over through RegisterWindow.
/// </summary>
public static class Program
{
#if WINDOWS
    /// <summary>The last native window MAUI created (the kiosk opens one).</summary>
    internal static Microsoft.UI.Xaml.Window? Window { get; private set; }

    public static void RegisterWindow(Microsoft.UI.Xaml.Window window) => Window = window;
#endif

    [STAThread]
    static int Main(string[] args)
    {
#if WINDOWS
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new WinUI.App();
        });
        return 0;
#else
        // Without the Windows App SDK there is no native window to show: the app and its services are
        // built (so a broken start-up configuration still fails here), then the kiosk stops.
        var app = MauiProgram.CreateMauiApp();
        Console.Error.WriteLine("OblaRo kiosk: this build has no Windows head (WinUI); nothing to show.");
        return app.Services is null ? 1 : 2;
#endif
    }
}
