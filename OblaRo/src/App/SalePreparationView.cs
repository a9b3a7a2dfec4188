namespace OblaRo.App;

/// <summary>
/// Text and motion choices for the sale preparation screen.
/// </summary>
/// <summary>The step the sale screen is preparing, shown on the cover while it loads.</summary>
internal enum SalePreparationStage { Station, Products, Sale, Synchronization }

internal static class SalePreparationText
{
    /// <summary>
    /// Stages without specific text fall back to a generic message.
    /// </summary>
    internal static string For(SalePreparationStage stage) => stage switch
    {
        SalePreparationStage.Station => "Loading station settings…",
        SalePreparationStage.Products => "Preparing product records…",
        SalePreparationStage.Sale => "Opening saved sale…",
        SalePreparationStage.Synchronization => "Connecting saved sales…",
        _ => "Preparing your sale screen…"
    };

    /// <summary>
    /// Motion is off when the app reduces effects or when Windows animations are disabled. Each
    /// read creates a new UISettings, so the value is current.
    /// </summary>
    internal static bool Animate
    {
        get
        {
            if (AppAppearance.ReduceEffects) return false;
#pragma warning disable CA1416 // Windows host runtime accessibility and animation APIs
#if WINDOWS
            return new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
#else
            return true;
#endif
#pragma warning restore CA1416
        }
    }
}

internal sealed class SalePreparationView : Grid
{
    private readonly Label status;
    private readonly ProgressBar progress;

    internal SalePreparationView(PosAppearance theme, SalePreparationStage stage)
    {
        BackgroundColor = Color.FromArgb(theme.Background);
        // Kept above sibling content so the sale screen stays covered until it is ready.
        ZIndex = 10;
        status = new Label
        {
            Text = SalePreparationText.For(stage),
            TextColor = Color.FromArgb(theme.Muted),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // Used as a static track with a centred 120-wide accent block when animation is off; the
        // progress bar replaces it otherwise.
        var barTrack = new Grid { BackgroundColor = Color.FromArgb(theme.Border), HeightRequest = 6 };
        View bar = barTrack;
        if (SalePreparationText.Animate)
        {
            progress = new ProgressBar
            {
                ProgressColor = AppAppearance.Accent,
                BackgroundColor = Color.FromArgb(theme.Border),
                HeightRequest = 6,
                HorizontalOptions = LayoutOptions.Fill
            };
            // The native WinUI control exists only after the handler is attached, so indeterminate
            // motion and its accessible name are set then.
            progress.HandlerChanged += (_, _) => SetMotion();
            bar = progress;
        }
        else
        {
            barTrack.Add(new BoxView
            {
                Color = AppAppearance.Accent,
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.Center
            });
        }
        SemanticProperties.SetDescription(bar, "Preparing the sale screen. Please wait.");

        Children.Add(new VerticalStackLayout
        {
            Spacing = 18,
            MaximumWidthRequest = 420,
            Margin = 24,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "Opening your sale…",
                    TextColor = Color.FromArgb(theme.Text),
                    FontSize = 24,
                    FontFamily = "OpenSansSemibold",
                    HorizontalTextAlignment = TextAlignment.Center
                },
                bar,
                status
            }
        });
        AppAppearance.Preserve(this);
    }

    internal void Report(SalePreparationStage stage) => status.Text = SalePreparationText.For(stage);

    /// <summary>Choose motion after the platform handler exists.</summary>
    private void SetMotion()
    {
#pragma warning disable CA1416 // Windows host handles only the Windows platform handler
#if WINDOWS
        if (progress?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native)
        {
            // Animate is read again at this point, so a setting changed since construction still
            // applies.
            native.IsIndeterminate = SalePreparationText.Animate;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(native, "Preparing the sale screen. Please wait.");
        }
#endif
#pragma warning restore CA1416
    }

    /// <summary>
    /// Stops the indeterminate motion; a view built without animation has no progress bar, so there
    /// is nothing to stop.
    /// </summary>
    internal void Stop()
    {
#pragma warning disable CA1416 // Windows host handles only the Windows platform handler
#if WINDOWS
        if (progress?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar native)
            native.IsIndeterminate = false;
#endif
#pragma warning restore CA1416
    }
}
