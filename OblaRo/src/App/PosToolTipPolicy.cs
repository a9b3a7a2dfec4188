using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace OblaRo.App;

// Disables hover tooltips, including native ToolTipProperties.Text.
// Keep this as an idempotent startup policy rather than repeating per-button overrides.
internal static class PosToolTipPolicy
{
    private static bool configured;

    public static void Configure()
    {
        // Without this guard a second call would stack another mapping modification on the same
        // global mapper.
        if (configured) return;
        configured = true;
        // The empty mapping means the ToolTip property never reaches the native control.
        Microsoft.Maui.Handlers.ViewHandler.ViewMapper.ModifyMapping(
            "ToolTip",
            (_, _, _) => { });
    }
}
