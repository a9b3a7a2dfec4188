#if WINDOWS
namespace OblaRo.App.WinUI;

/// <summary>The WinUI application of the kiosk's Windows head; it hosts the MAUI app.</summary>
public class App : MauiWinUIApplication
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
#endif
