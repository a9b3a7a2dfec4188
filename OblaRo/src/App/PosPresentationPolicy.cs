using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using System.Runtime.CompilerServices;
#if WINDOWS
using ActivityBrowser = Microsoft.UI.Xaml.Controls.WebView2;
#endif

namespace OblaRo.App;

/// <summary>
/// Shared POS presentation rules that are not expressible from HTML/CSS alone.
/// </summary>
static class PosPresentationPolicy
{
    /// <summary>
    /// The guard flag makes the script idempotent, since it runs both on document creation and
    /// immediately on the current document.
    /// </summary>
    internal const string Script =
        "(() => {\r\n" +
        "  if (window.__galaxyPresentationPolicy) return;\r\n" +
        "  window.__galaxyPresentationPolicy = true;\r\n" +
        "  const stop = event => event.preventDefault();\r\n" +
        "  document.addEventListener('selectstart', stop, true);\r\n" +
        "  document.addEventListener('dragstart', stop, true);\n" +
        "  // Keep scrolling and normal input; cancel only browser zoom shortcuts.\n" +
        "  document.addEventListener('wheel', event => {\n" +
        "    if (event.ctrlKey) event.preventDefault();\n" +
        "  }, {capture:true, passive:false});\n" +
        "  document.addEventListener('keydown', event => {\n" +
        "    if ((event.ctrlKey || event.metaKey) && ['+', '=', '-', '0'].includes(event.key)) event.preventDefault();\n" +
        "  }, true);\r\n" +
        "  const apply = () => {\r\n" +
        "    if (document.getElementById('galaxy-presentation-policy')) return;\r\n" +
        "    const style = document.createElement('style'); style.id = 'galaxy-presentation-policy';\r\n" +
        "    style.textContent = 'html,body{touch-action:pan-x pan-y!important}*{user-select:none!important;-webkit-user-select:none!important;-webkit-touch-callout:none!important}img{-webkit-user-drag:none!important}::selection{background:transparent!important}';\r\n" +
        "    (document.head || document.documentElement)?.appendChild(style);\r\n" +
        "    getSelection()?.removeAllRanges();\r\n" +
        "  };\r\n" +
        "  apply(); document.addEventListener('DOMContentLoaded', apply, {once:true});\r\n" +
        "})();";

    /// <summary>
    /// Mapper appends are global and would stack if Configure ran twice.
    /// </summary>
    static bool configured;

    /// <summary>
    /// Weak keys let a browser control be collected without this table keeping it alive, and keep
    /// the event subscription to one per control.
    /// </summary>
#if WINDOWS
    static readonly ConditionalWeakTable<ActivityBrowser, Registration> registrations = new();
#endif

    internal static void Configure()
    {
        if (configured) return;
        configured = true;
        LabelHandler.Mapper.AppendToMapping("OblaRo.NoDisplaySelection", (handler, view) =>
        {
            var text = handler.PlatformView;
#if WINDOWS
            if (text is not null) text.IsTextSelectionEnabled = false;
#endif
        });
#if WINDOWS
        WebViewHandler.Mapper.AppendToMapping("OblaRo.NoDisplaySelection", (handler, view) => Observe(handler.PlatformView));
        HybridWebViewHandler.Mapper.AppendToMapping("OblaRo.NoDisplaySelection", (handler, view) => Observe(handler.PlatformView));
#endif
    }

#if WINDOWS
    static void Observe(ActivityBrowser browser)
    {
        if (!registrations.TryGetValue(browser, out _))
        {
            registrations.Add(browser, new Registration());
            browser.CoreWebView2Initialized += Initialized;
        }
        // A core created before observation never raises CoreWebView2Initialized, so installation
        // is also tried directly here.
        if (browser.CoreWebView2 is not null) _ = Install(browser);
    }
#endif

#if WINDOWS
    static void Initialized(ActivityBrowser sender, Microsoft.UI.Xaml.Controls.CoreWebView2InitializedEventArgs args) => _ = Install(sender);
#endif

#if WINDOWS
    static async Task Install(ActivityBrowser browser)
    {
        if (!registrations.TryGetValue(browser, out var registration)) return;
        var core = browser.CoreWebView2;
        // Installation is coalesced: one persistent document script, one
        // now script. Never execute a persistent script from every update.
        if (core is null || registration.Installing || registration.Installed == core) return;
        registration.Installing = true;
        try
        {
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            // The document-created script covers later navigations; the immediate run covers the
            // page already loaded.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Script);
            await core.ExecuteScriptAsync(Script);
            // Recorded only after both scripts succeed, so a failed attempt can be retried on a
            // later update.
            registration.Installed = core;
        }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // The WebView was removed or destroyed before startup work finished.
        }
        finally
        {
            registration.Installing = false;
        }
    }
#endif

    sealed class Registration
    {
#if WINDOWS
        internal Microsoft.Web.WebView2.Core.CoreWebView2? Installed;
#endif
        internal bool Installing;
    }
}
