using Microsoft.Maui.Controls;
#if WINDOWS
using PlatformProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
#endif

namespace OblaRo.App;

internal sealed class CheckoutProgressDialog : PosModalView
{
  private readonly Label phase;
  private readonly ProgressBar progress;
  /// <summary>
  /// Records a completion that was requested before the dialog finished opening.
  /// </summary>
  private bool completionRequested;

  /// <summary>
  /// Shows the dialog in the tender panel rather than as a centred card.
  /// </summary>
  internal override bool UsesTenderPanel => true;

  public CheckoutProgressDialog(string payment = "Payment", string initialPhase = "Saving payment…")
  {
    var amount = new Label { Text = payment, FontSize = 25, FontAttributes = FontAttributes.Bold, TextColor = AppAppearance.Text, HorizontalTextAlignment = TextAlignment.Center };
    phase = new Label { Text = initialPhase, FontSize = 23, FontAttributes = FontAttributes.Bold, TextColor = AppAppearance.Text, HorizontalTextAlignment = TextAlignment.Center };
    progress = new ProgressBar { ProgressColor = AppAppearance.Accent, HeightRequest = 10 };
    // The platform view exists only once a handler is attached, so indeterminate mode is set at
    // that point.
    progress.HandlerChanged += ProgressHandlerChanged;
    SemanticProperties.SetDescription(progress, "Payment processing. Please wait.");
    var content = new VerticalStackLayout
    {
      Spacing = 24,
      Padding = new Thickness(20, 40),
      Children =
      {
        amount,
        phase,
        progress,
        new Label { Text = "Please wait…", FontSize = 17, TextColor = AppAppearance.Muted, HorizontalTextAlignment = TextAlignment.Center }
      }
    };
    // The callback does nothing, so the panel takes no action of its own.
    SetTenderPanel(content, _ => { });
  }

  private static void ProgressHandlerChanged(object? sender, EventArgs args)
  {
#if WINDOWS
    if (sender is ProgressBar { Handler.PlatformView: PlatformProgressBar platform })
      platform.IsIndeterminate = true;
#endif
  }

  public void SetPhase(string text)
  {
    phase.Text = text;
    // Screen readers announce the current phase rather than the fixed initial text.
    SemanticProperties.SetDescription(progress, text);
  }

  public Task CompleteAsync()
  {
    completionRequested = true;
    return DismissAsync();
  }

  protected override void OnOpened()
  {
    // If CompleteAsync ran before the dialog opened, it is dismissed again here so it does not
    // stay on screen.
    if (completionRequested) _ = DismissAsync();
  }

  protected override void OnClosed()
  {
    // Unsubscribing and stopping the animation after close keeps the handler from setting
    // indeterminate again and leaves the native bar idle.
    progress.HandlerChanged -= ProgressHandlerChanged;
#if WINDOWS
    if (progress.Handler?.PlatformView is PlatformProgressBar platform)
      platform.IsIndeterminate = false;
#endif
  }
}
