using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace OblaRo.App;

/// <summary>Overlays a busy cue on a payment button while a payment message processes.</summary>
internal sealed class PaymentButtonProgress
{
    private readonly PosButton button;
    private readonly ProgressBar progress;
    private string idleCaption;
    private bool busy;

    public PaymentButtonProgress(PosButton button)
    {
        this.button = button;
        var content = button.Content;
        // The original content is detached first so it can be placed in the host grid under the
        // bar.
        button.Content = null;
        var host = new Grid();
        host.Add(content);
        progress = new ProgressBar
        {
            HeightRequest = 4,
            Margin = new Thickness(6, 0, 6, 6),
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Fill,
            ProgressColor = AppAppearance.Text,
            IsVisible = false,
            InputTransparent = true,
            ZIndex = 1
        };
        progress.HandlerChanged += (_, _) => UpdateAnimation();
        progress.Loaded += (_, _) => UpdateAnimation();
        progress.Unloaded += (_, _) => UpdateAnimation(stopping: true);
        host.Add(progress);
        button.Content = host;
    }

    public void SetBusy(bool value, string caption = "Wait…")
    {
        // The idle caption is captured only when becoming busy, so repeated busy calls keep the
        // first caption. Clearing busy does not re-enable the button.
        if (value && !busy) idleCaption = button.Caption;
        busy = value;
        if (value)
        {
            button.IsEnabled = false;
            button.Caption = caption;
        }
        else if (idleCaption is not null)
        {
            button.Caption = idleCaption;
            idleCaption = null;
        }

        progress.IsVisible = value;
        SemanticProperties.SetDescription(progress,
            value ? "Payment processing. Please wait." : "");
        UpdateAnimation();
    }

    private void UpdateAnimation(bool stopping = false)
    {
        // Before a native handler exists, nothing is set; HandlerChanged and Loaded reapply the
        // animation when it appears.
#if WINDOWS
        if (progress.Handler?.PlatformView
            is Microsoft.UI.Xaml.Controls.ProgressBar native)
            native.IsIndeterminate = busy && !stopping;
#endif
    }
}
