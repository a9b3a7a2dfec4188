using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using WebView2 = Microsoft.UI.Xaml.Controls.WebView2;
using WinUI = Microsoft.UI.Xaml;
#endif

namespace OblaRo.App;

/// <summary>
/// WinUI containment for the web request surface.
///
/// The monitor HTML is full-screen: it carries its own toolbar, transaction overlay, and modals,
/// and deliberately does NOT consult <c>ReactBridgeState.IsForeground(surface)</c> before
/// driving the native POS. <c>RequestSurfacePage.OnPresentationChanged</c> makes the scanner
/// listener follow the visible surface ("the native terminal must not depend on the hybrid view
/// being the active page"), so while the monitor is shown a barcode must resolve in the
/// POS-side grid (the intended capability), even with a caret elsewhere.
///
/// What has to be revoked is everything else: with the web surface shown, keyboard typed in a
/// non-HTML POS TextBox, the Windows accessibility input path, and a native Tab that would move
/// focus from the visual HTML onto the native Manage button; none of those may edit POS state.
/// Three independent defenses, all framed by PAR-CLOSE-UUWY "Web Surface Input Authority"
/// invariant 3 ("no native text entry surface may remain focused or accept keyboard input while
/// the HTML monitor is on screen", section 8), because the rung 6 code review's P2 was exactly
/// that the native Tab could still move focus off the body and the CoreWebView2 GotFocus
/// reclaim-focus backstop is gated on the hybrid view holding native focus.
/// </summary>
internal static class ReactSurfaceWindowsPolicy
{
    /// <summary>Activates the chrome guard and browser policy for a native hybrid surface.</summary>
    /// <returns>
    /// Disposable lifetime bounded by the page that owns the hybrid element. It subscribes both
    /// component lifecycles, because the WebView2 component revokes its own coordinators when its
    /// handler/view leaves.
    /// </returns>
    internal static IDisposable Attach(
        HybridWebView web,
        View nativeRoot,
        Func<bool> isPresented,
        Func<bool> canInteract,
        Action<View> focusRequested) => new Registration(web, nativeRoot, isPresented, canInteract, focusRequested);

    /// <summary>
    /// Keeps the native WebView subtree hidden while another native surface owns presentation.
    /// Effective input visibility remains MAUI's responsibility; this covers intentional native
    /// WebView2 paths such as explicit focus and platform visual evaluation.
    /// </summary>
    internal static void SetNativeVisibility(HybridWebView web, bool visible)
    {
        // Before a handler exists, or on another platform view, this does nothing; visibility is
        // applied again only when called after the handler attaches.
#if WINDOWS
        if (((IElementHandler?)web.Handler)?.PlatformView is not WebView2 platform) return;
        platform.Visibility = visible
            ? WinUI.Visibility.Visible
            : WinUI.Visibility.Collapsed;
#endif
    }

    private sealed class Registration : IDisposable
    {
        private readonly HybridWebView web;
        private readonly View nativeRoot;
        private readonly Func<bool> isPresented;
        private readonly Func<bool> canInteract;
        private readonly Action<View> focusRequested;
#if WINDOWS
        private WinUI.UIElement? nativeElement;
        private Microsoft.Web.WebView2.Core.CoreWebView2? core;
#endif
        private bool disposed;
        internal Registration(
            HybridWebView web,
            View nativeRoot,
            Func<bool> isPresented,
            Func<bool> canInteract,
            Action<View> focusRequested)
        {
            this.web = web;
            this.nativeRoot = nativeRoot;
            this.isPresented = isPresented;
            this.canInteract = canInteract;
            this.focusRequested = focusRequested;
            // Subscriptions come before the immediate calls below, so a handler that arrives
            // between the two steps is still seen.
            nativeRoot.HandlerChanged += HandlerChanged;
            web.WebViewInitialized += Initialized;
            web.HandlerChanged += WebHandlerChanged;
            WebHandlerChanged(null, EventArgs.Empty);
            HandlerChanged(null, EventArgs.Empty);
            // If the browser core already exists, WebViewInitialized will not fire again for it,
            // so policy is installed directly here.
#if WINDOWS
            if (((IElementHandler?)web.Handler)?.PlatformView is WebView2 platform &&
                platform.CoreWebView2 is { } browser)
            {
                Install(browser);
            }
#endif
        }

        private void HandlerChanged(object? sender, EventArgs args)
        {
            // The old platform element is unhooked first, so swapping handlers never leaves a
            // focus filter on a detached element.
#if WINDOWS
            if (nativeElement is not null) nativeElement.GettingFocus -= GettingFocus;
            nativeElement = ((IElementHandler?)nativeRoot.Handler)?.PlatformView as WinUI.UIElement;
#endif
            // After Dispose the element is still recorded but gets no subscription.
#if WINDOWS
            if (!disposed && nativeElement is not null)
                nativeElement.GettingFocus += GettingFocus;
#endif
        }

        /// <summary>
        /// Keeps WebView2 opaque during initial loading and while HTML has revoked its canvas.
        /// </summary>
        private void WebHandlerChanged(object? sender, EventArgs args)
        {
#if WINDOWS
            if (disposed || ((IElementHandler?)web.Handler)?.PlatformView is not WebView2 platform)
                return;
#endif
            // The 0..1 colour channels are scaled to bytes, so 0.5 becomes 128; alpha is forced to
            // 255, which keeps the WebView opaque.
            var color = Color.FromArgb(AppAppearance.Current.PanelBottom);
            var red = (byte)Math.Round(color.Red * 255);
            var green = (byte)Math.Round(color.Green * 255);
            var blue = (byte)Math.Round(color.Blue * 255);
#if WINDOWS
            platform.DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, red, green, blue);
#endif
        }

        private void Initialized(object? sender, WebViewInitializedEventArgs args)
        {
            // Initialization may replace the platform view's background, so it is reapplied before
            // policy is installed.
            WebHandlerChanged(sender, EventArgs.Empty);
#if WINDOWS
            if (!disposed && args.PlatformArgs?.Sender is { } browser)
                Install(browser);
#endif
        }

#if WINDOWS
        private void Install(Microsoft.Web.WebView2.Core.CoreWebView2 browser)
        {
            // The same core can be reported twice, from the constructor and from Initialized; the
            // check stops duplicate event subscriptions.
            if (core == browser) return;
            UnsubscribeBrowser();
            core = browser;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Browser accelerator keys are disabled so shortcuts such as reload or find cannot act
            // inside the full-screen surface.
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.NavigationStarting += NavigationStarting;
            core.NewWindowRequested += NewWindowRequested;
        }
#endif

        /// <summary>
        /// Containment below plausible origins: the hybrid host never administers another
        /// document or scheme. HybridWebView owns callback origin validation separately.
        /// </summary>
#if WINDOWS
        private void NavigationStarting(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs args)
        {
            args.Cancel = disposed ||
                !Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.Host != "0.0.0.1" ||
                !uri.IsDefaultPort ||
                uri.UserInfo.Length > 0;
        }
#endif

        // No embedded popup path belongs to this document; opening a sibling would escape the
        // visible monitor without going through ReactScreenFlow.
#if WINDOWS
        private static void NewWindowRequested(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs args)
            => args.Handled = true;
#endif

        /// <summary>
        /// Redirects any focus move onto a native view inside the presented tree to the
        /// <c>HybridWebView</c> while the monitor is shown, and re-establishes focus only when its
        /// owner is both visible and enabled inside that presented native tree.
        /// </summary>
#if WINDOWS
        private void GettingFocus(WinUI.UIElement sender, WinUI.Input.GettingFocusEventArgs args)
        {
            // Focus moves pass through untouched while the web surface is not presented.
            if (disposed || !isPresented()) return;
            var requested = FindView(args.NewFocusedElement);
            // Targets outside the native root's MAUI tree are left alone.
            if (requested is null) return;
            if (!canInteract())
            {
                // When interaction is not allowed, the move is cancelled outright instead of being
                // redirected to the WebView.
                args.TryCancel();
                return;
            }
            var platform = ((IElementHandler?)web.Handler)?.PlatformView as WebView2;
            // If the WebView cannot take the focus, the move is cancelled, so focus never reaches
            // the native field.
            if (platform is null || !args.TrySetNewFocusedElement(platform)) args.TryCancel();
            // The ordinary GotFocus re-check is normally detached; this fresh-visual recheck is the
            // remaining containment if authority changed between steps.
            web.Dispatcher.Dispatch(() =>
            {
                // Every condition is re-evaluated after dispatch, since presentation, interaction
                // or the view's attachment may have changed in the meantime.
                if (!disposed && isPresented() && canInteract() && AttachedAndEnabled(requested))
                    focusRequested(requested);
            });
        }
#endif

        /// <summary>
        /// Maps a WinUI element to the nearest instantiated MAUI view by walking up the visual
        /// tree until an element matches the platform view of a view in the native root.
        /// </summary>
#if WINDOWS
        private View? FindView(WinUI.DependencyObject? element)
        {
            if (element is null) return null;
            // Reference equality keeps platform views apart even when they override Equals; TryAdd
            // keeps the first view found when two share a platform view.
            var natives = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
            foreach (var candidate in Walk(nativeRoot))
                if (((IElementHandler?)candidate.Handler)?.PlatformView is { } native)
                    natives.TryAdd(native, candidate);
            // The walk starts at the focused element itself and climbs, so the closest enclosing
            // MAUI view wins.
            for (var current = element; current is not null;
                 current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
                if (natives.TryGetValue(current, out var result))
                    return result;
            // The map is rebuilt on every call, so children added after attach are still matched.
            return null;
        }
#endif

        private bool AttachedAndEnabled(View view)
        {
            // Any hidden or disabled ancestor up to the native root disqualifies the view; a view
            // whose parents never reach the root returns false.
            for (Element? current = view; current is not null; current = current.Parent)
            {
                if (current is View visibleView &&
                    (!visibleView.IsVisible || !visibleView.IsEnabled)) return false;
                if (current == nativeRoot) return true;
            }
            return false;
        }

        private static IEnumerable<View> Walk(View view)
        {
            yield return view;
            // Only these containers are descended into; views inside other container types are
            // never matched by FindView.
            IEnumerable<View> children = view switch
            {
                Layout layout => layout.Children.OfType<View>(),
                ContentView { Content: { } content } => [content],
                Border { Content: { } content } => [content],
                ScrollView { Content: { } content } => [content],
                _ => [],
            };
            foreach (var child in children)
                foreach (var descendant in Walk(child))
                    yield return descendant;
        }

        private void UnsubscribeBrowser()
        {
            // Setting core to null lets Install subscribe again to the same browser later.
#if WINDOWS
            if (core is null) return;
            core.NavigationStarting -= NavigationStarting;
            core.NewWindowRequested -= NewWindowRequested;
            core = null;
#endif
        }

        /// <summary>
        /// Handler lifetime is the native WebView subtree and can outlive a MAUI page. Unsubscribe
        /// the focus filter and browser-owned delegates so retained handlers cannot resurrect
        /// a disposed request coordinator. Idempotent (rung 6 review, 3 Low).
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            // The flag is set first, so handlers already queued or running see the disposed state
            // and do nothing.
            disposed = true;
            nativeRoot.HandlerChanged -= HandlerChanged;
            web.WebViewInitialized -= Initialized;
            web.HandlerChanged -= WebHandlerChanged;
            // The element is unhooked directly here because the HandlerChanged path is no longer
            // subscribed.
#if WINDOWS
            if (nativeElement is not null) nativeElement.GettingFocus -= GettingFocus;
            nativeElement = null;
#endif
            UnsubscribeBrowser();
        }
    }
}
