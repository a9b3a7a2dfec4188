using Microsoft.Maui.Controls;

namespace OblaRo.App;

/// <summary>A centered, non-interactive brand image behind the cart.</summary>
internal sealed class CartWatermark : Grid
{
    public CartWatermark(PosAppearance appearance)
    {
        // The branding must never compete with cart rows, buttons, or the totals.
        InputTransparent = true;
        // Without cascading, taps landing on the logo could still be captured.
        CascadeInputTransparent = true;
        // Leave extra room on the right, beside the cart's command buttons.
        Margin = new Thickness(20, 20, 44, 20);

        Image logo = new()
        {
            Source = "galaxy_login.png",
            Aspect = Aspect.AspectFit, Opacity = .85,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            InputTransparent = true, WidthRequest=230, HeightRequest=230
        };
        Add(logo);

        // Responsive sizing uses the real watermark bounds.
        SizeChanged += (_, _) =>
        {
            // Layout reports zero or negative bounds before the first pass, which would otherwise
            // shrink the logo to the floor size.
            if (Width <= 0 || Height <= 0) return;
            // Take the smaller of 70% of width and 80% of height, capped at 360 and floored at 1;
            // a 400×300 grid gives min(280, 240) = 240.
            double size = Math.Max(1, Math.Min(Math.Min(Width * .70, Height * .80), 360));
                       logo.WidthRequest = logo.HeightRequest = size;
        };
    }
}
