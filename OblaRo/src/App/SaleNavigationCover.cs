#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.UI.Text;
#endif

namespace OblaRo.App;

/// <summary>Covers the handoff to sale while WinUI/MAUI realizes the new page.</summary>
internal sealed class SaleNavigationCover : IDisposable
{
    /// <summary>
    /// Null when the constructor returns early (kiosk, no platform window or no XamlRoot); every
    /// member then does nothing.
    /// </summary>
#if WINDOWS
    private readonly Popup? popup;
    private readonly FrameworkElement? root;
#endif
    private readonly Grid? surface;
#if WINDOWS
    private readonly TextBlock? status;
#endif
    /// <summary>
    /// Runs continuations asynchronously so awaiters of ReadyAsync do not resume inside the
    /// Rendering callback that completes it.
    /// </summary>
    private readonly TaskCompletionSource firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool closing;
    private int preparedFrames;
#if WINDOWS
    private FrameworkElement? destination;
#endif
    private bool disposed;

    internal SaleNavigationCover(Microsoft.Maui.Controls.Window window)
    {
#if WINDOWS
        static SolidColorBrush Brush(string hex)
        {
            var c = Microsoft.Maui.Graphics.Color.FromArgb(hex);
            // Converts MAUI's 0..1 channels to bytes, e.g. 0.5 becomes 128; alpha is always forced
            // opaque.
            return new(Windows.UI.Color.FromArgb(255, (byte)Math.Round(c.Red * 255), (byte)Math.Round(c.Green * 255), (byte)Math.Round(c.Blue * 255)));
        }
#endif

        // Refreshed before the kiosk check, so the window surface is updated even when no cover is
        // shown.
        AppAppearance.RefreshStationWindowSurface();
        // A kiosk cashier shows no sale preparation screen.
        if (AppAppearance.IsKiosk)
            return;
#if WINDOWS
        if (((Microsoft.Maui.Controls.Element)window).Handler?.PlatformView is not Microsoft.UI.Xaml.Window platform
            || platform.Content is not FrameworkElement rootElement
            || rootElement.XamlRoot is null) return;
#endif

        var appearance = AppAppearance.Current;
#if WINDOWS
        root = rootElement;
        surface = new()
        {
            Background = Brush(appearance.Background),
            RequestedTheme = AppAppearance.IsLight ? ElementTheme.Light : ElementTheme.Dark
        };
        StackPanel panel = new()
        {
            Spacing = 18, MaxWidth = 420, Margin = new(24),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Opening your sale…", FontSize = 24,
            FontFamily = new("Segoe UI"), Foreground = Brush(appearance.Text),
            TextAlignment = TextAlignment.Center,
            FontWeight = new FontWeight { Weight = 600 }, IsTextSelectionEnabled = false
        });
        SolidColorBrush accentBrush = new(Windows.UI.Color.FromArgb(255, (byte)Math.Round(AppAppearance.Accent.Red * 255), (byte)Math.Round(AppAppearance.Accent.Green * 255), (byte)Math.Round(AppAppearance.Accent.Blue * 255)));
        FrameworkElement progress = SalePreparationText.Animate
            ? new ProgressBar { IsIndeterminate = true, Height = 6, Foreground = accentBrush, Background = Brush(appearance.Border), IsTabStop = false }
            : new Grid
            {
                Background = Brush(appearance.Border),
                Height = 6,
                Children = { new Border { Background = accentBrush, Width = 120, HorizontalAlignment = HorizontalAlignment.Center } }
            };
        AutomationProperties.SetName(progress, "Preparing the sale screen. Please wait.");
        panel.Children.Add(progress);
        status = new TextBlock
        {
            Text = SalePreparationText.For(SalePreparationStage.Station),
            FontFamily = new("Segoe UI"), FontSize = 16, Foreground = Brush(appearance.Muted),
            TextAlignment = TextAlignment.Center, IsTextSelectionEnabled = false,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        panel.Children.Add(status);
        surface.Children.Add(panel);
        popup = new()
        {
            XamlRoot = rootElement.XamlRoot,
            Child = surface,
            IsLightDismissEnabled = false,
            IsHitTestVisible = true
        };
#endif
        // Sized before opening so the first frame already covers the whole window; the popup does
        // not stretch to its root on its own.
        Fit();
#if WINDOWS
        rootElement.SizeChanged += RootSizeChanged;
        popup.IsOpen = true;
#endif
        // The cover counts as ready only once the surface has a real size during a render pass.
#if WINDOWS
        CompositionTarget.Rendering += CoverRendering;
#endif
    }

    internal async Task ReadyAsync()
    {
        if (surface is null || disposed) return;
        // Waits at most one second for the first frame, so a cover that never renders cannot hold
        // up the handoff.
        await Task.WhenAny(firstFrame.Task, Task.Delay(TimeSpan.FromSeconds(1)));
    }

    internal void Report(SalePreparationStage stage)
    {
#if WINDOWS
        if (!disposed && status is not null)
            status.Text = SalePreparationText.For(stage);
#endif
    }

    internal void CompleteWhenArranged(Microsoft.Maui.Controls.Page page)
    {
        // A second call is ignored once closing has begun, so destination and handlers are
        // attached only once.
        if (disposed || surface is null || closing) return;
#if WINDOWS
        destination = page.Handler?.PlatformView as FrameworkElement;
        if (destination is null)
        {
            // Without a native view there is nothing to wait for, so the cover closes at once.
            Dispose();
            return;
        }
#endif
        // If the page unloads before it is arranged, the cover still closes instead of waiting
        // forever.
#if WINDOWS
        destination.Unloaded += DestinationUnloaded;
#endif
        closing = true;
#if WINDOWS
        CompositionTarget.Rendering += DestinationRendering;
#endif
    }

    private void Fit()
    {
#if WINDOWS
        if (surface is null || root?.XamlRoot is null) return;
        surface.Width = root.XamlRoot.Size.Width;
        surface.Height = root.XamlRoot.Size.Height;
#endif
    }

#if WINDOWS
    private void RootSizeChanged(object sender, SizeChangedEventArgs args) => Fit();
    private void DestinationUnloaded(object sender, RoutedEventArgs args) => Dispose();
#endif

    private void CoverRendering(object? sender, object args)
    {
#if WINDOWS
        if (surface is not { ActualWidth: > 0, ActualHeight: > 0 }) return;
        CompositionTarget.Rendering -= CoverRendering;
#endif
        firstFrame.TrySetResult();
    }

    private void DestinationRendering(object? sender, object args)
    {
#if WINDOWS
        if (destination is not { IsLoaded: true, ActualWidth: > 0, ActualHeight: > 0 }) return;
#endif
        // Requires two sized, loaded frames so the destination has painted at least once before
        // the cover is taken away.
        if (++preparedFrames >= 2) Dispose();
    }

    public void Dispose()
    {
        // Dispose can come from the render handler, Unloaded and the caller; only the first call
        // acts.
        if (disposed) return;
        disposed = true;
#if WINDOWS
        CompositionTarget.Rendering -= DestinationRendering;
        CompositionTarget.Rendering -= CoverRendering;
#endif
        // Releases any ReadyAsync waiter when the cover closes before its first frame.
        firstFrame.TrySetResult();
#if WINDOWS
        if (root is not null) root.SizeChanged -= RootSizeChanged;
#endif
        // Detaching the child lets the surface be released along with the closed popup.
#if WINDOWS
        if (popup is not null) { popup.IsOpen = false; popup.Child = null; }
        if (destination is not null) destination.Unloaded -= DestinationUnloaded;
        destination = null;
#endif
    }
}
