using Microsoft.Maui.LifecycleEvents;
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using OblaRo.App.WinUI;
#endif
using OblaRo.Core;
#if WINDOWS
using Windows.Graphics;
#endif

namespace OblaRo.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        PaidSaleDiagnostics.ConfigureHost(kiosk: true);
        ScrollSpacing.Configure();
        PosToolTipPolicy.Configure();
        PosPresentationPolicy.Configure();
        FluentPresentation.Configure();
        SuperLiteAppearance.Configure();
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().ConfigureFonts(fonts =>
        {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
        });
        builder.ConfigureLifecycleEvents(events =>
        {
            // Replaces the Windows backdrop with the theme background, both in the page brushes
            // and on the root control, so no system colour shows through.
#if WINDOWS
            events.AddWindows(windows => windows.OnWindowCreated(window =>
            {
                window.SystemBackdrop = null;
                var color = Microsoft.Maui.Graphics.Color.FromArgb(AppAppearance.Current.Background);
                // The MAUI colour channels are 0-1, so they are scaled to bytes; for example 0.5
                // becomes 128.
                var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255,
                    (byte)Math.Round(color.Red * 255), (byte)Math.Round(color.Green * 255), (byte)Math.Round(color.Blue * 255)));
                var resources = Microsoft.UI.Xaml.Application.Current.Resources;
                resources["ApplicationPageBackgroundThemeBrush"] = brush;
                resources["SolidBackgroundFillColorBaseBrush"] = brush;
                if (window.Content is Microsoft.UI.Xaml.Controls.Control layoutRoot) layoutRoot.Background = brush;
                Program.RegisterWindow(window);
                UiDiagnostics.Start(action => window.DispatcherQueue.TryEnqueue(() => action()));
                window.AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "oblaro.ico"));
                var previewArgs = Environment.GetCommandLineArgs();
                var smokePreview = previewArgs.Contains("--pos01-preview");
                // Preview flags open a windowed 1024x768 window. The pos01 smoke preview uses
                // 1000x720 and is also resizable. Any other launch runs full screen.
                if (smokePreview || previewArgs.Any(x => x is "--memory-lifecycle-preview" or "--product-list-preview"
                    or "--station-devices-preview" or "--startup-health-preview"
                    or "--weight-entry-preview" or "--age-verification-preview"))
                {
                    window.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                    window.AppWindow.Resize(smokePreview ? new SizeInt32(1000, 720) : new SizeInt32(1024, 768));
                    if (smokePreview && window.AppWindow.Presenter is OverlappedPresenter preview)
                    {
                        preview.IsResizable = true;
                        preview.IsMaximizable = true;
                        preview.IsMinimizable = true;
                    }
                }
                else window.AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                window.AppWindow.MoveInZOrderAtTop();
            }));
#endif
        });
        return builder.Build();
    }
}
