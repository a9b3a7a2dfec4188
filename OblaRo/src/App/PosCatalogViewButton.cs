namespace OblaRo.App;

using Microsoft.Maui.Controls;

/// <summary>
/// Round toggle for switching the catalog between photo and text views; Paint sets the selected
/// look.
/// </summary>
static class PosCatalogViewButton
{
    internal static Button Create(bool photos, Action clicked)
    {
        // A fresh empty Style keeps app-wide button styles off this control; 44 square with corner
        // radius 22 makes it a circle, and Paint reapplies the radius.
        var button = new Button { Style = new Style(typeof(Button)), Text = photos ? "\uEB9F" : "\uE8E4", FontFamily = "Segoe MDL2 Assets", FontSize = 24, HeightRequest = 44, WidthRequest = 44, MinimumHeightRequest = 44, MinimumWidthRequest = 44, Padding = 0, CornerRadius = 22 };
        button.Clicked += (_, _) => clicked();
        SemanticProperties.SetDescription(button, photos ? "Photos" : "Text");
#if WINDOWS
        if (AppAppearance.NativeControls) WindowsNativeButtons.Configure(button, false, false, null);
#endif
        AppAppearance.Preserve(button);
        return button;
    }

    internal static void Paint(Button button, bool selected)
    {
        // In super-lite appearance the selected state shows only through the thicker border and
        // the hint, not colour.
        button.BackgroundColor = selected && !AppAppearance.IsSuperLite ? CatalogItemVisuals.AccentSoft : CatalogItemVisuals.Panel;
        button.TextColor = selected && !AppAppearance.IsSuperLite ? CatalogItemVisuals.SelectionText : CatalogItemVisuals.Ink;
        button.BorderColor = CatalogItemVisuals.Ink;
        button.BorderWidth = selected ? 4 : 2;
        button.CornerRadius = 22;
        SemanticProperties.SetHint(button, selected ? "Selected" : "Not selected");
    }
}
