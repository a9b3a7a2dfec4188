#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
#endif

namespace OblaRo.App;

internal static class FluentPresentation
{
    internal const int ControlRadius = 8;
    internal const int SurfaceRadius = 12;
    private static bool configured;

    internal static void Configure()
    {
        if (configured)
            return;
        configured = true;

#if WINDOWS
        // These handler mappings apply the font family and weight used for application text.
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.ILabel, ILabelHandler>(
            LabelHandler.Mapper, nameof(Microsoft.Maui.ITextStyle.Font), (handler, view) =>
            {
                if (!IsApplicationFont(view.Font.Family))
                    return;
                handler.PlatformView.FontFamily = new FontFamily("Segoe UI");
                if (view.Font.Family?.Contains("Semibold", StringComparison.OrdinalIgnoreCase) == true)
                    handler.PlatformView.FontWeight = new FontWeight { Weight = 600 };
            });
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IButton, IButtonHandler>(
            ButtonHandler.Mapper, nameof(Microsoft.Maui.ITextStyle.Font), (handler, view) =>
            {
                if (view is not Microsoft.Maui.ITextStyle textStyle || !IsApplicationFont(textStyle.Font.Family))
                    return;
                handler.PlatformView.FontFamily = new FontFamily("Segoe UI");
                if (textStyle.Font.Family?.Contains("Semibold", StringComparison.OrdinalIgnoreCase) == true)
                    handler.PlatformView.FontWeight = new FontWeight { Weight = 600 };
            });
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IEntry, IEntryHandler>(
            EntryHandler.Mapper, nameof(Microsoft.Maui.ITextStyle.Font), (handler, view) =>
            {
                if (IsApplicationFont(view.Font.Family))
                    handler.PlatformView.FontFamily = new FontFamily("Segoe UI");
            });
        Microsoft.Maui.PropertyMapperExtensions.AppendToMapping<Microsoft.Maui.IEditor, IEditorHandler>(
            EditorHandler.Mapper, nameof(Microsoft.Maui.ITextStyle.Font), (handler, view) =>
            {
                if (IsApplicationFont(view.Font.Family))
                    handler.PlatformView.FontFamily = new FontFamily("Segoe UI");
            });
#endif
    }

    private static bool IsApplicationFont(string family) =>
        string.IsNullOrWhiteSpace(family) || family.StartsWith("OpenSans", StringComparison.OrdinalIgnoreCase);
}
