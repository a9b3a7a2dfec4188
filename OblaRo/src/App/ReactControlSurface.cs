using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Maui.Controls.Shapes;
#if WINDOWS
using Microsoft.Web.WebView2.Core;
#endif
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;
using FileStreamOptions = System.IO.FileStreamOptions;
using Path = System.IO.Path;

namespace OblaRo.App;

internal sealed partial class ReactControlSurface : Grid, IDisposable
{
    private Microsoft.Maui.Controls.View native;
    private Microsoft.Maui.Controls.View visual;
    private readonly Microsoft.Maui.Controls.AbsoluteLayout browserLayer;
    private readonly Border nativeChrome;
    private Border chromeSource;
    private Func<Rect?> chromeViewport;
    private Rect? browserBounds;
    private long viewportRevision;
    private Microsoft.Maui.Controls.ContentView nativeLayer;
    private readonly bool externalModel;
    private bool modelAvailable = true;
    private bool modalsSuspended;
    private Func<Rect?> viewport;
    private string[] retainedRoots = [];
    private IReadOnlyList<Microsoft.Maui.Controls.View> retainedModels = [];
    private ReactScannerCapture scannerCapture;
    private readonly HybridWebView web;
    private readonly HashSet<Microsoft.Maui.Controls.BindableObject> seen = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Microsoft.Maui.Controls.BindableObject, string> ids = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, Microsoft.Maui.Controls.View> controls = new();
    private readonly Dictionary<Microsoft.Maui.Controls.BindableObject, PropertyChangedEventHandler> observed = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Microsoft.Maui.Controls.View, (Microsoft.Maui.Controls.CollectionView Owner, object Item)> rowOwners = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Microsoft.Maui.Controls.CollectionView, ReactCollectionWindow> rows = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ImageSource, string> pictures = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<ImageSource, (string Source, string Address)> localPictures = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ImageSource> neededLocalPictures = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ImageSource> neededPictures = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ImageSource> pendingPictures = new(ReferenceEqualityComparer.Instance);
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource imageLifetime = new();
    private readonly SemaphoreSlim imageSlots = new(4, 4);
    private bool photoMappingReady;
#if WINDOWS
    private CoreWebView2 photoBrowser;
#endif
    private Func<bool> canInteract;
    private Action<int> keyboard;
    private bool animate;
    private bool systemReduceMotion;
    private bool nativeFallbackPresented;
    private bool preparationFailed;
    private CancellationTokenSource preparationLifetime;
    private const int MaximumPictureCount = 128;
    private const int MaximumPictureCharacters = 12 * 1024 * 1024;
    private const int MaximumLocalPictureCount = 512;
    private int pictureCharacters;
    private bool imageLimitExceeded;
    private bool queued;
    private bool disposed;
    private bool browserReady;
    private bool presented;
    private bool handoff;
    private IDisposable windowsPolicy;
    private string pendingFocus;
    private readonly JsonSerializerOptions json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private string nonce = Guid.NewGuid().ToString("N");
    private long nextId;
    private long nextState;
    private long lastCommand;
    private string lastJson;

    public event EventHandler Ready;

    internal bool Presented => presented;

    internal Microsoft.Maui.Controls.View NativeContent => native;

    internal string UnsupportedControl { get; private set; }

    public ReactControlSurface(Microsoft.Maui.Controls.View content, Func<bool> canInteract, bool animate = true, Action<int> keyboard = null) : this(content, canInteract, animate, keyboard, false)
    {
    }

    internal static ReactControlSurface ForModalHost()
    {
        // The modal host starts with an empty Grid and no model. BindModal supplies the real
        // content.
        return new(new Grid(), () => false, true, null, true);
    }

    private ReactControlSurface(Microsoft.Maui.Controls.View content, Func<bool> canInteract, bool animate, Action<int> keyboard, bool externalModel)
    {
        native = content;
        visual = content;
        this.externalModel = externalModel;
        modelAvailable = !externalModel;
        this.canInteract = canInteract;
        this.animate = animate;
        this.keyboard = keyboard;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        BackgroundColor = Colors.Transparent;
        if (!externalModel)
        {
            nativeLayer = new Microsoft.Maui.Controls.ContentView
            {
                Content = native
            };
            Add(nativeLayer);
        }
        web = new HybridWebView
        {
            HybridRoot = "dialogs",
            DefaultFile = "index.html",
            BackgroundColor = Colors.Transparent,
            Opacity = 0,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        web.RawMessageReceived += Message;
        web.WebViewInitialized += PhotoWebInitialized;
        web.HandlerChanged += PhotoWebHandlerChanged;
        web.SizeChanged += SurfaceSizeChanged;
        web.PropertyChanged += BrowserGeometryChanged;
        windowsPolicy = ReactSurfaceWindowsPolicy.Attach(
            web,
            native,
            () => !disposed && (presented || handoff),
            () => !disposed && presented && canInteract() && IsEnabled && IsVisible,
            FocusRequested);
        if (externalModel)
        {
            browserLayer = new()
            {
                InputTransparent = true,
                CascadeInputTransparent = false
            };
            nativeChrome = new()
            {
                InputTransparent = true,
                IsVisible = false
            };
            browserLayer.Add(nativeChrome);
            browserLayer.Add(web);
            // The browser starts 64 units off-screen so that it can load before any modal bounds
            // are known.
            AbsoluteLayout.SetLayoutBounds(web, new(-64, -64, 1, 1));
            Add(browserLayer);
        }
        else
            Add(web);
        native.DescendantAdded += TreeChanged;
        native.DescendantRemoved += TreeChanged;
        native.SizeChanged += SurfaceSizeChanged;
        Loaded += SurfaceLoaded;
        SizeChanged += SurfaceSizeChanged;
        if (externalModel)
            InputTransparent = true;
    }

    internal Microsoft.Maui.Controls.View DetachNativeContent()
    {
        if (nativeLayer is not null && nativeLayer.Content == native)
            nativeLayer.Content = null;
        return native;
    }

    internal void BindModal(
        Microsoft.Maui.Controls.View content,
        Microsoft.Maui.Controls.ContentView paintLayer,
        Func<Rect?> bounds,
        Func<bool> allowed,
        Action<int> keyInput,
        IReadOnlyList<Microsoft.Maui.Controls.View> liveRoots,
        ReactScannerCapture scanner = null,
        Microsoft.Maui.Controls.View visualRoot = null,
        IReadOnlyList<Microsoft.Maui.Controls.View> renderedRoots = null,
        Border chrome = null,
        Func<Rect?> chromeBounds = null,
        bool animateEntrance = true)
    {
        // Only the instance created by ForModalHost can bind modals, and only until it is
        // disposed.
        if (!externalModel || disposed)
            throw new InvalidOperationException("The modal presentation is unavailable.");
        modalsSuspended = false;
        animate = animateEntrance;
        // match is true when the new content is a retained root that is not the current one. In
        // that case the native layer is shown at once, instead of waiting for the browser to
        // render.
        bool match = !ReferenceEquals(native, content) && retainedModels.Any(root => ReferenceEquals(root, content));
        // If a dialog is on screen, the page is told to hold its current frame while the surface
        // rebinds. handoff also keeps the Windows policy treating the surface as visible during
        // the switch.
        handoff = presented;
        if (handoff)
            web.SendRawMessage(JsonSerializer.Serialize(new { type = "hold", nonce }, json));
        if (nativeLayer is not null && liveRoots.Any(root => ReferenceEquals(root, native)))
            nativeLayer.Opacity = 1;
        presented = false;
        ParkBrowser();
        native.DescendantAdded -= TreeChanged;
        native.DescendantRemoved -= TreeChanged;
        native.SizeChanged -= SurfaceSizeChanged;
        if (!ReferenceEquals(visual, native))
            visual.SizeChanged -= SurfaceSizeChanged;
        windowsPolicy?.Dispose();
        ResetPictureWork();
        native = content;
        visual = visualRoot ?? content;
        nativeLayer = paintLayer;
        // The non-short-circuit | evaluates both operands. The native fallback shows when the
        // browser is not ready yet or when the content is a retained root.
        nativeFallbackPresented = !browserReady | match;
        nativeLayer.Opacity = nativeFallbackPresented ? 1 : 0;
        viewport = bounds;
        chromeSource = chrome;
        chromeViewport = chromeBounds;
        browserBounds = null;
        viewportRevision++;
        canInteract = allowed;
        keyboard = keyInput;
        scannerCapture = scanner;
        retainedModels = liveRoots;
        modelAvailable = true;
        // A new nonce invalidates pending picture loads, animations and page messages from the
        // previous binding. lastJson is cleared so that the first Publish always sends.
        nonce = Guid.NewGuid().ToString("N");
        lastJson = null;
        pendingFocus = null;
        native.DescendantAdded += TreeChanged;
        native.DescendantRemoved += TreeChanged;
        native.SizeChanged += SurfaceSizeChanged;
        if (!ReferenceEquals(visual, native))
            visual.SizeChanged += SurfaceSizeChanged;
        windowsPolicy = ReactSurfaceWindowsPolicy.Attach(
            web,
            native,
            () => !disposed && (presented || handoff),
            () => !disposed && presented && canInteract() && IsEnabled && IsVisible,
            FocusRequested);
        foreach (KeyValuePair<Microsoft.Maui.Controls.BindableObject, PropertyChangedEventHandler> item in observed)
            item.Key.PropertyChanged -= item.Value;
        observed.Clear();
        seen.Clear();
        // Bookkeeping is kept only for views under the live roots and their realised collection
        // rows. Everything else is dropped, and collection windows are disposed, before the new
        // binding projects.
        HashSet<object> allowedViews = liveRoots
            .SelectMany(root => (IEnumerable<Microsoft.Maui.Controls.View>)[root, .. Walk(root)])
            .ToHashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var row in rows.Where(x => allowedViews.Contains(x.Key)))
            foreach (var item in row.Value.Rows)
                foreach (var control in (IEnumerable<Microsoft.Maui.Controls.View>)[item.View, .. Walk(item.View)])
                    allowedViews.Add(control);
        foreach (Microsoft.Maui.Controls.View control in ids.Keys.OfType<Microsoft.Maui.Controls.View>()
            .Where(x => !allowedViews.Contains(x)).ToArray())
            ids.Remove(control);
        foreach (Microsoft.Maui.Controls.CollectionView row in rows.Keys.Where(x => !allowedViews.Contains(x)).ToArray())
        {
            rows[row].Dispose();
            rows.Remove(row);
        }
        foreach (Microsoft.Maui.Controls.View control in rowOwners.Keys.Where(x => !allowedViews.Contains(x)).ToArray())
            rowOwners.Remove(control);
        // Rendered roots default to the live roots. Asking for their ids also registers and
        // observes them.
        retainedRoots = (renderedRoots ?? liveRoots).Select(ProjectionId).ToArray();
        WatchPreparation();
        Refresh();
    }

    /// <summary>
    /// Changing the nonce makes the page treat earlier input as stale. The tree is sent again under
    /// the new generation without rebinding.
    /// </summary>
    internal void PauseModalInputInPlace()
    {
        if (!externalModel || disposed || !modelAvailable)
            return;
        nonce = Guid.NewGuid().ToString("N");
        pendingPictures.Clear();
        lastJson = null;
        pendingFocus = null;
        Refresh();
    }

    /// <summary>
    /// This does nothing unless content is the currently bound modal, so a late retire from an
    /// earlier dialog cannot tear down a newer one.
    /// </summary>
    internal void RetireModal(Microsoft.Maui.Controls.View content)
    {
        if (!externalModel || disposed || !modelAvailable || !ReferenceEquals(native, content))
            return;
        StopPreparationWatch();
        modelAvailable = false;
        canInteract = () => false;
        keyboard = null;
        scannerCapture = null;
        pendingFocus = null;
        presented = false;
        handoff = false;
        try
        {
            // The nonce is rotated and the browser is parked even if sending the retire message
            // throws.
            if (browserReady)
                web.SendRawMessage(JsonSerializer.Serialize(new { type = "retire", nonce }, json));
        }
        finally
        {
            nonce = Guid.NewGuid().ToString("N");
            lastJson = null;
            ParkBrowser();
        }
    }

    /// <summary>
    /// After this runs, the surface holds an empty Grid and has no viewport. Publish then returns
    /// early until BindModal is called again.
    /// </summary>
    internal void SuspendModals()
    {
        if (!externalModel || disposed || modalsSuspended)
            return;
        StopPreparationWatch();
        // RetireModal is called first while native is still the bound content, so its reference
        // check passes.
        RetireModal(native);
        retainedModels = [];
        nonce = Guid.NewGuid().ToString("N");
        lastJson = null;
        pendingFocus = null;
        windowsPolicy?.Dispose();
        windowsPolicy = null;
        native.DescendantAdded -= TreeChanged;
        native.DescendantRemoved -= TreeChanged;
        native.SizeChanged -= SurfaceSizeChanged;
        if (!ReferenceEquals(visual, native))
            visual.SizeChanged -= SurfaceSizeChanged;
        foreach (KeyValuePair<Microsoft.Maui.Controls.BindableObject, PropertyChangedEventHandler> item in observed)
            item.Key.PropertyChanged -= item.Value;
        observed.Clear();
        ids.Clear();
        controls.Clear();
        ClearCollectionWindows();
        rowOwners.Clear();
        pictures.Clear();
        neededPictures.Clear();
        retainedRoots = [];
        ResetPictureWork();
        seen.Clear();

        native = new Grid();
        visual = native;
        nativeLayer = null;
        viewport = null;
        browserBounds = null;
        chromeSource = null;
        chromeViewport = null;
        modalsSuspended = true;
    }

    private void SurfaceLoaded(object sender, EventArgs args) => Refresh();
    private void PhotoWebInitialized(object sender, WebViewInitializedEventArgs args)
    {
        if (disposed || sender != web)
            return;
#if WINDOWS
        CoreWebView2 candidate = args.PlatformArgs?.Sender;
        if (candidate is null)
            return;
#endif
        ReleasePhotoMapping();
        try
        {
            string photoFolder = ProductThumbnailCache.Folder;
            string accessPath = photoFolder;
            // This walks up to the nearest existing ancestor so that locality can be checked
            // before any folder is created. The folder is checked again after it is created.
            while (!Directory.Exists(accessPath))
                accessPath = Path.GetDirectoryName(accessPath) ?? throw new IOException("Local thumbnail folder unavailable");
            if (!LocalProductPhotoFile.IsLocal(accessPath))
                throw new IOException("Local thumbnail folder unavailable");
            Directory.CreateDirectory(photoFolder);
            if (!LocalProductPhotoFile.IsLocal(photoFolder))
                throw new IOException("Local thumbnail folder unavailable");
            // Local thumbnails are served from a virtual host under the reserved .invalid domain.
            // DenyCors allows the page to display the images but not to read them from script.
#if WINDOWS
            candidate.SetVirtualHostNameToFolderMapping(
                "oblaro-photos.invalid",
                photoFolder,
                CoreWebView2HostResourceAccessKind.DenyCors);
            photoBrowser = candidate;
            photoMappingReady = true;
#endif
            Refresh();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            UiDiagnostics.Record("Dialog thumbnail mapping unavailable", error: exception);
        }
    }
    private void PhotoWebHandlerChanged(object sender, EventArgs args)
    {
        try
        {
#if WINDOWS
            Microsoft.UI.Xaml.Controls.WebView2 current = web.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
#endif
            // The mapping belongs to one CoreWebView2. When the handler is replaced, the old
            // mapping is dropped and PhotoWebInitialized sets up the new one.
#if WINDOWS
            if (current is null || !ReferenceEquals(photoBrowser, current.CoreWebView2))
                ReleasePhotoMapping();
#endif
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
            ReleasePhotoMapping();
        }
    }
    /// <summary>
    /// Clearing the mapping is best effort, because the old CoreWebView2 may already be closed.
    /// </summary>
    private void ReleasePhotoMapping()
    {
        photoMappingReady = false;
#if WINDOWS
        CoreWebView2 previous = photoBrowser;
        photoBrowser = null;
        if (previous is null)
            return;
#endif
        try
        {
#if WINDOWS
            previous.ClearVirtualHostNameToFolderMapping("oblaro-photos.invalid");
#endif
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
        }
    }
    private void SurfaceSizeChanged(object sender, EventArgs args) => Refresh();
    /// <summary>
    /// Position changes matter only while the browser is being placed off-screen. Publish waits for
    /// that position before it sends.
    /// </summary>
    private void BrowserGeometryChanged(object sender, PropertyChangedEventArgs args)
    {
        if (externalModel && !presented && (args.PropertyName is nameof(X) or nameof(Y)
            or nameof(Bounds)))
            Refresh();
    }

    private void TreeChanged(object sender, ElementEventArgs args) => Refresh();

    /// <summary>
    /// Any number of triggers fold into one dispatched Publish. A failure is logged and switches to
    /// the native controls rather than propagating.
    /// </summary>
    internal void Refresh()
    {
        if (disposed || queued) return;
        queued = true;
        Dispatcher.Dispatch(() =>
        {
            queued = false;
            if (disposed) return;
            try { Publish(); }
            catch (Exception ex)
            {
                UiDiagnostics.Record("React presentation unavailable", error: ex);
                RestoreNative();
            }
        });
    }

    private void Observe(Microsoft.Maui.Controls.BindableObject value)
    {
        seen.Add(value);
        if (observed.ContainsKey(value)) return;
        // Pure layout and focus changes are ignored. Publish itself changes size and position, and
        // reacting to those would loop forever.
        PropertyChangedEventHandler handler = (_, args) =>
        {
            if (args.PropertyName is nameof(Microsoft.Maui.Controls.VisualElement.Bounds)
                or nameof(Microsoft.Maui.Controls.VisualElement.Height)
                or nameof(Microsoft.Maui.Controls.VisualElement.Parent)
                or nameof(Microsoft.Maui.Controls.VisualElement.Width)
                or nameof(Microsoft.Maui.Controls.VisualElement.Handler)
                or nameof(Microsoft.Maui.Controls.VisualElement.IsLoaded)
                or nameof(Microsoft.Maui.Controls.VisualElement.DesiredSize)
                or nameof(Microsoft.Maui.Controls.VisualElement.IsFocused)
                or nameof(Microsoft.Maui.Controls.VisualElement.X)
                or nameof(Microsoft.Maui.Controls.VisualElement.Y))
                return;
            Refresh();
        };
        value.PropertyChanged += handler;
        observed.Add(value, handler);
    }

    /// <summary>
    /// This forgets a recycled row and all of its descendants, including their ids, so a reused
    /// view gets a new id.
    /// </summary>
    private void RetireRow(Microsoft.Maui.Controls.View row)
    {
        foreach (var value in (IEnumerable<Microsoft.Maui.Controls.View>)[row, .. Walk(row)])
        {
            if (observed.Remove(value, out var handler)) value.PropertyChanged -= handler;
            if (ids.Remove(value, out var id)) controls.Remove(id);
            rowOwners.Remove(value);
            seen.Remove(value);
        }
    }

    private void ClearCollectionWindows()
    {
        foreach (var row in rows.Values.ToArray()) row.Dispose();
        rows.Clear();
    }

    /// <summary>
    /// Ids are assigned once per view object and increase across the surface's lifetime. controls
    /// is refreshed on every call because Publish clears it.
    /// </summary>
    private string ProjectionId(Microsoft.Maui.Controls.View value)
    {
        if (!ids.TryGetValue(value, out string id))
            ids.Add(value, id = "v" + (++nextId).ToString(CultureInfo.InvariantCulture));
        controls[id] = value;
        Observe(value);
        return id;
    }

    private void Publish()
    {
        // Publish does nothing until the browser has said it is ready, a model is bound, and the
        // preparation timer has not already forced the native fallback.
        if (!browserReady || !modelAvailable || preparationFailed) return;
        // controls, seen and the needed-picture sets are rebuilt by this projection pass.
        // Everything not reached by the pass is pruned after the state has been sent.
        controls.Clear();
        seen.Clear();
        neededPictures.Clear();
        neededLocalPictures.Clear();
        UnsupportedControl = null;
        Rect? bounds = viewport?.Invoke();
        // A modal host with no positive viewport has nowhere to draw, so nothing is sent and no
        // pruning happens. The previous caches survive until a real size arrives.
        if (externalModel && bounds is not { Width: > 0, Height: > 0 })
            return;
        object root = Project(visual, true, 0);
        if (externalModel && bounds is Rect rect)
        {
            // viewportRevision only changes when the rectangle actually changes, which lets the
            // page tell a resize apart from an ordinary state update.
            if (browserBounds != rect)
            {
                browserBounds = rect;
                viewportRevision++;
            }
            if (root is Dictionary<string, object> node &&
                node["style"] is Dictionary<string, object> style)
            {
                style["width"] = "100%";
                style["height"] = Math.Max(1, visual.Height);
                style["margin"] = "0px";
                style["alignSelf"] = "start";
                style["justifySelf"] = "start";
                Border chrome = chromeSource;
                if (chrome is not null && visual.Background is null &&
                    (visual.BackgroundColor?.Alpha ?? 0) == 0)
                    style["background"] = Paint(chrome.Background) ?? Color(chrome.BackgroundColor);
            }
            // While not yet presented, the browser is laid out off-screen to the left at the final
            // size. The page can render there without being seen.
            ApplyBrowserBounds(!presented);
            // The state is held back until the off-screen layout has actually applied. That means
            // X equals -(width + 64) within one pixel and the web view's size matches the
            // viewport. Sending earlier would let the page measure the wrong size.
            if (!presented && (Math.Abs(web.X + rect.Width + 64) > 1 ||
                !ReactModalBounds.MatchesViewport(rect.Width, rect.Height, web.Width, web.Height)))
                return;
        }
        if (imageLimitExceeded && UnsupportedControl is null)
            UnsupportedControl = "Local image presentation limit";
        if (UnsupportedControl is not null)
        {
            RestoreNative();
            return;
        }
        // Pictures still loading would make the first frame show holes, so publishing waits for
        // them. A modifier panel skips this wait and is sent with whatever pictures are ready.
        if (visual is not CashierModifierPanel &&
            !Walk(visual).OfType<CashierModifierPanel>().Any() &&
            pendingPictures.Any(neededPictures.Contains))
            return;
        var snapshot = new Dictionary<string, object>
        {
            ["type"] = "state",
            ["nonce"] = nonce,
            ["acknowledged"] = lastCommand,
            ["dark"] = !AppAppearance.IsLight,
            ["scrollbar"] = new { track = AppAppearance.Current.PanelBottom, thumb = AppAppearance.Current.Muted },
            ["active"] = canInteract(),
            ["interactive"] = presented,
            ["animate"] = !externalModel && animate && !AppAppearance.ReduceEffects,
            ["viewportRevision"] = viewportRevision,
            ["keyboard"] = keyboard is not null,
            ["scanner"] = scannerCapture is { } scanner && scanner.IsActive() && Allowed(scanner.Target)
                ? new { control = ProjectionId(scanner.Target), generation = nonce, input = true, focused = true }
                : null,
            ["root"] = root,
            ["retainedRoots"] = retainedRoots,
            ["frame"] = bounds is Rect rect2 ? new { x = 0, y = 0, width = rect2.Width, height = rect2.Height } : null
        };
        // The comparison string is serialised before renderRevision is added. Identical trees are
        // therefore never resent, even though every send carries a new revision.
        string serialized = JsonSerializer.Serialize(snapshot, json);
        if (serialized == lastJson) return;
        lastJson = serialized;
        snapshot["renderRevision"] = ++nextState;
        web.SendRawMessage(JsonSerializer.Serialize(snapshot, json));
        // Handlers are removed only after the send, for objects that this pass did not reach.
        foreach (Microsoft.Maui.Controls.BindableObject item in observed.Keys
            .Where(x => !seen.Contains(x)).ToArray())
        {
            item.PropertyChanged -= observed[item];
            observed.Remove(item);
        }
        // Ids stay alive for the current tree, for retained modal roots other than the active one,
        // and for every realised row of their collection views. A retained dialog therefore keeps
        // the same ids when it is shown again.
        HashSet<Microsoft.Maui.Controls.BindableObject> liveViews = new(seen, ReferenceEqualityComparer.Instance);
        foreach (Microsoft.Maui.Controls.View live in retainedModels.Where(root => !ReferenceEquals(root, native)))
            foreach (Microsoft.Maui.Controls.View view in (IEnumerable<Microsoft.Maui.Controls.View>)
                [live, .. Walk(live)])
                liveViews.Add(view);
        foreach (var row in rows.Where(pair => liveViews.Contains(pair.Key)))
            foreach (var item in row.Value.Rows)
                foreach (Microsoft.Maui.Controls.View control in (IEnumerable<Microsoft.Maui.Controls.View>)
                    [item.View, .. Walk(item.View)])
                    liveViews.Add(control);
        foreach (Microsoft.Maui.Controls.BindableObject value in ids.Keys
            .Where(x => !liveViews.Contains(x)).ToArray()) ids.Remove(value);
        foreach (Microsoft.Maui.Controls.CollectionView value in rows.Keys
            .Where(x => !liveViews.Contains(x)).ToArray())
        {
            rows[value].Dispose();
            rows.Remove(value);
        }
        foreach (Microsoft.Maui.Controls.View value in rowOwners.Keys
            .Where(x => !liveViews.Contains(x)).ToArray()) rowOwners.Remove(value);
        // The picture budget is reduced by the length of each evicted picture, so
        // pictureCharacters always equals the sum over pictures.
        foreach (ImageSource value in pictures.Keys
            .Where(x => !neededPictures.Contains(x)).ToArray())
        {
            pictureCharacters -= pictures[value]?.Length ?? 0;
            pictures.Remove(value);
        }
        foreach (ImageSource value in localPictures.Keys
            .Where(x => !neededLocalPictures.Contains(x)).ToArray()) localPictures.Remove(value);
    }

    /// <summary>
    /// This turns one view into a plain dictionary node for the page. Any view type it cannot map
    /// sets UnsupportedControl, and Publish then falls back to native controls.
    /// </summary>
    private object Project(Microsoft.Maui.Controls.View view, bool enabled, int depth)
    {
        // Nesting deeper than 80 levels is treated as unsupported, which keeps the recursion
        // bounded.
        if (depth > 80)
        {
            UnsupportedControl = "Layout depth";
            return null;
        }
        string id = ProjectionId(view);
        enabled &= view.IsEnabled;
        var style = CaptureStyle(view);
        var node = new Dictionary<string, object>
        {
            ["id"] = id,
            ["kind"] = "box",
            ["style"] = style,
            ["visible"] = view.IsVisible,
            ["enabled"] = enabled,
            ["acknowledged"] = lastCommand,
            ["generation"] = nonce,
            ["label"] = SemanticProperties.GetDescription(view),
            ["row"] = Grid.GetRow(view),
            ["column"] = Grid.GetColumn(view),
            ["rowSpan"] = Grid.GetRowSpan(view),
            ["columnSpan"] = Grid.GetColumnSpan(view)
        };
        if (ReactArtworkProjection.TryProject(view, out object artwork))
        {
            node["kind"] = "artwork";
            node["artwork"] = artwork;
            return node;
        }
        // A modifier panel projects itself through callbacks. Its descendants get ids first so
        // that callbacks and retained ids line up.
        if (view is CashierModifierPanel modifierPanel && modifierPanel.Projection is { } modifierProjection)
        {
            foreach (Microsoft.Maui.Controls.View child in Walk(view)) ProjectionId(child);
            node["kind"] = "modifiers";
            node["modifier"] = modifierProjection(child => Project(child, enabled, depth + 1),
                Picture, child => new
                {
                    id = ProjectionId(child),
                    visible = child.IsVisible,
                    enabled = enabled && child.IsEnabled,
                    acknowledged = lastCommand,
                    generation = nonce
                });
            return node;
        }
        if (view is GlossyButton button)
        {
            Microsoft.Maui.Controls.View[] descendants = [.. Walk(button)];
            var control = descendants.OfType<Microsoft.Maui.Controls.Button>().FirstOrDefault();
            var label = descendants.OfType<Microsoft.Maui.Controls.Label>().FirstOrDefault();
            var border = descendants.OfType<Border>().FirstOrDefault();
            var image = descendants.OfType<Microsoft.Maui.Controls.Image>().FirstOrDefault();
            foreach (Microsoft.Maui.Controls.View child in descendants) ProjectionId(child);
            node["raised"] = button.Raised;
            node["kind"] = "button";
            node["text"] = button.Caption;
            // The glossy button is clickable only through its inner Button, and actions are routed
            // by that Button's id.
            node["enabled"] = enabled && control?.IsEnabled == true;
            node["actionId"] = control is null ? null : ProjectionId(control);
            node["image"] = Picture(image?.Source ?? control?.ImageSource);
            style["color"] = Color(label?.TextColor ?? control?.TextColor ?? AppAppearance.Text);
            style["fontSize"] = label?.FontSize ?? control?.FontSize ?? 18;
            style["fontWeight"] = 600;
            style["background"] = Paint(border?.Background ?? control?.Background) ??
                Color(control?.BackgroundColor ?? Microsoft.Maui.Graphics.Color.FromArgb(AppAppearance.Current.PanelBottom));
            style["borderColor"] = Paint(border?.Stroke) ??
                Color(control?.BorderColor ?? AppAppearance.Accent);
            style["borderWidth"] = Math.Max(1, border?.StrokeThickness ?? control?.BorderWidth ?? 1);
            style["borderRadius"] = border?.StrokeShape is RoundRectangle rectangle
                ? rectangle.CornerRadius.TopLeft : control?.CornerRadius ?? 6;
            node["horizontal"] = control?.ContentLayout.Position is
                Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Left or
                Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Right ||
                label?.HorizontalTextAlignment == Microsoft.Maui.TextAlignment.Start;
            node["align"] = label?.HorizontalTextAlignment.ToString().ToLowerInvariant() ?? "center";
            if (button.LeftAlignedContent)
            {
                node["leftAlignedContent"] = true;
                node["horizontal"] = true;
                node["align"] = "left";
                style["justifyContent"] = "flex-start";
                style["padding"] = "4px 12px";
            }
            return node;
        }
        switch (view)
        {
            case PosDocumentPreview preview:
                node["kind"] = "receipt";
                node["text"] = preview.Text;
                node["fontSize"] = preview.PresentationFontSize;
                break;
            case Microsoft.Maui.Controls.Label text:
                node["kind"] = "label";
                node["text"] = text.Text;
                {
                    Microsoft.Maui.Controls.FormattedString formatted = text.FormattedText;
                    if (formatted is not null)
                    {
                        Observe(formatted);
                        node["spans"] = formatted.Spans.Select(span =>
                        {
                            Observe(span);
                            return new
                            {
                                text = span.Text,
                                color = Color(span.TextColor),
                                bold = span.FontAttributes.HasFlag(Microsoft.Maui.Controls.FontAttributes.Bold)
                            };
                        }).ToArray();
                    }
                }
                style["color"] = Color(text.TextColor);
                style["fontSize"] = text.FontSize;
                if (text.FontFamily?.Equals("Consolas", StringComparison.OrdinalIgnoreCase) == true)
                    style["fontFamily"] = "Consolas, monospace";
                style["fontWeight"] = text.FontAttributes.HasFlag(Microsoft.Maui.Controls.FontAttributes.Bold) ||
                    text.FontFamily?.Contains("Semibold", StringComparison.OrdinalIgnoreCase) == true
                    ? 600 : 400;
                style["textAlign"] = Align(text.HorizontalTextAlignment);
                node["vertical"] = Align(text.VerticalTextAlignment);
                node["nowrap"] = text.LineBreakMode == Microsoft.Maui.LineBreakMode.NoWrap;
                node["maxLines"] = text.MaxLines;
                break;
            case Microsoft.Maui.Controls.Button control:
                node["raised"] = (bool)control.GetValue(PosTheme.RaisedButtonProperty);
                node["kind"] = "button";
                node["text"] = control.Text;
                node["actionId"] = id;
                node["image"] = Picture(control.ImageSource);
                style["fontSize"] = control.FontSize;
                style["color"] = Color(control.TextColor);
                style["borderColor"] = Color(control.BorderColor);
                style["borderWidth"] = control.BorderWidth;
                style["borderRadius"] = control.CornerRadius;
                style["padding"] = Box(control.Padding);
                node["horizontal"] = control.ContentLayout.Position is
                    Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Left or
                    Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Right;
                break;
            case Microsoft.Maui.Controls.Entry entry:
                node["kind"] = "input";
                // Password text is never sent. Only its length is sent, so the page can draw
                // masking dots.
                node["value"] = entry.IsPassword ? null : entry.Text;
                node["password"] = entry.IsPassword;
                node["length"] = entry.IsPassword ? entry.Text?.Length ?? 0 : 0;
                node["readonly"] = entry.IsReadOnly;
                node["placeholder"] = entry.Placeholder;
                node["maxLength"] = entry.MaxLength;
                node["numeric"] = entry.Keyboard == Microsoft.Maui.Keyboard.Numeric;
                style["fontSize"] = entry.FontSize;
                style["color"] = Color(entry.TextColor);
                style["textAlign"] = Align(entry.HorizontalTextAlignment);
                break;
            case Microsoft.Maui.Controls.Editor editor:
                node["kind"] = "editor";
                // A nearly transparent Editor is treated as a hidden input, and its text is sent
                // only as a length.
                node["value"] = editor.Opacity < .1 ? null : editor.Text;
                node["password"] = editor.Opacity < .1;
                node["length"] = editor.Opacity < .1 ? editor.Text?.Length ?? 0 : 0;
                node["readonly"] = editor.IsReadOnly;
                node["placeholder"] = editor.Placeholder;
                node["maxLength"] = editor.MaxLength;
                style["fontSize"] = editor.FontSize;
                style["color"] = Color(editor.TextColor);
                break;
            case Microsoft.Maui.Controls.CheckBox check:
                node["kind"] = "check";
                node["checked"] = check.IsChecked;
                style["accentColor"] = Color(check.Color);
                break;
            case Microsoft.Maui.Controls.Switch toggle:
                node["kind"] = "switch";
                node["checked"] = toggle.IsToggled;
                break;
            case Microsoft.Maui.Controls.Picker picker:
                node["kind"] = "picker";
                node["selected"] = picker.SelectedIndex;
                node["items"] = picker.Items.ToArray();
                node["placeholder"] = picker.Title;
                style["fontSize"] = picker.FontSize;
                style["color"] = Color(picker.TextColor);
                break;
            case Microsoft.Maui.Controls.DatePicker date:
                node["kind"] = "date";
                node["value"] = date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                node["min"] = date.MinimumDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                node["max"] = date.MaximumDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;
            case Microsoft.Maui.Controls.TimePicker time:
                node["kind"] = "time";
                node["value"] = time.Time?.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
                break;
            case Microsoft.Maui.Controls.Slider slider:
                node["kind"] = "range";
                node["value"] = slider.Value;
                node["min"] = slider.Minimum;
                node["max"] = slider.Maximum;
                break;
            case Microsoft.Maui.Controls.Stepper stepper:
                node["kind"] = "stepper";
                node["value"] = stepper.Value;
                node["min"] = stepper.Minimum;
                node["max"] = stepper.Maximum;
                node["step"] = stepper.Increment;
                break;
            case Microsoft.Maui.Controls.ProgressBar progress:
                node["kind"] = "progress";
                node["value"] = progress.Progress;
#if WINDOWS
                node["indeterminate"] = progress.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ProgressBar platformProgress &&
                    platformProgress.IsIndeterminate;
#endif
                style["accentColor"] = Color(progress.ProgressColor);
                break;
            case Microsoft.Maui.Controls.ActivityIndicator spinner:
                node["kind"] = "activity";
                node["running"] = spinner.IsRunning;
                style["color"] = Color(spinner.Color);
                break;
            case Microsoft.Maui.Controls.Image image:
                node["kind"] = "image";
                node["image"] = Picture(image.Source);
                node["aspect"] = image.Aspect.ToString();
                break;
            case Microsoft.Maui.Controls.BoxView line:
                style["background"] = Color(line.Color);
                style["borderRadius"] = line.CornerRadius.TopLeft;
                break;
            case Border border:
                node["kind"] = "border";
                style["padding"] = Box(border.Padding);
                style["borderColor"] = Paint(border.Stroke);
                style["borderWidth"] = border.StrokeThickness;
                if (border.StrokeShape is RoundRectangle rectangle)
                    style["borderRadius"] = $"{rectangle.CornerRadius.TopLeft}px {rectangle.CornerRadius.TopRight}px {rectangle.CornerRadius.BottomRight}px {rectangle.CornerRadius.BottomLeft}px";
                Children(border.Content is { } borderContent ? [borderContent] : []);
                break;
            case Microsoft.Maui.Controls.Grid grid:
                node["kind"] = "grid";
                node["columns"] = grid.ColumnDefinitions.Count == 0
                    ? "minmax(0,1fr)"
                    : string.Join(" ", grid.ColumnDefinitions.Select(x => Unit(x.Width)));
                node["rows"] = grid.RowDefinitions.Count == 0
                    ? "auto"
                    : string.Join(" ", grid.RowDefinitions.Select(x => Unit(x.Height)));
                style["columnGap"] = grid.ColumnSpacing;
                style["rowGap"] = grid.RowSpacing;
                style["padding"] = Box(grid.Padding);
                Children(grid.Children.OfType<Microsoft.Maui.Controls.View>());
                break;
            case Microsoft.Maui.Controls.HorizontalStackLayout horizontal:
                node["kind"] = "horizontal";
                style["gap"] = horizontal.Spacing;
                style["padding"] = Box(horizontal.Padding);
                Children(horizontal.Children.OfType<Microsoft.Maui.Controls.View>());
                break;
            case Microsoft.Maui.Controls.VerticalStackLayout vertical:
                node["kind"] = "vertical";
                style["gap"] = vertical.Spacing;
                style["padding"] = Box(vertical.Padding);
                Children(vertical.Children.OfType<Microsoft.Maui.Controls.View>());
                break;
            case Microsoft.Maui.Controls.StackLayout stack:
                node["kind"] = stack.Orientation == Microsoft.Maui.Controls.StackOrientation.Horizontal
                    ? "horizontal" : "vertical";
                style["gap"] = stack.Spacing;
                style["padding"] = Box(stack.Padding);
                Children(stack.Children.OfType<Microsoft.Maui.Controls.View>());
                break;
            case Microsoft.Maui.Controls.ScrollView scroll:
                node["kind"] = "scroll";
                node["orientation"] = scroll.Orientation.ToString();
                style["padding"] = Box(scroll.Padding);
                Children(scroll.Content is { } scrollContent ? [scrollContent] : []);
                break;
            case Microsoft.Maui.Controls.CollectionView collection:
                node["kind"] = "collection";
                node["selection"] = collection.SelectionMode.ToString();
                // One collection window is kept per CollectionView across passes. It only realises
                // the rows that are visible, and it calls Refresh when they change.
                if (!rows.TryGetValue(collection, out ReactCollectionWindow window))
                    rows.Add(collection, window = new(collection, RetireRow, Refresh));
                window.Capture();
                node["collection"] = new
                {
                    generation = window.Generation,
                    total = window.Total,
                    offset = window.Offset,
                    count = window.Count,
                    estimate = window.Estimate,
                    scrollIndex = window.ScrollIndex,
                    scrollRevision = window.ScrollRevision,
                    scrollPosition = window.ScrollPosition
                };
                node["items"] = window.Rows.Select(row =>
                {
                    // Each row records its owner and item so that Allowed can verify a row still
                    // belongs to its collection.
                    rowOwners[row.View] = (collection, row.Item);
                    return new
                    {
                        index = row.Index,
                        selected = collection.SelectedItem == row.Item,
                        tree = Project(row.View, enabled, depth + 1)
                    };
                }).ToArray();
                if (window.Total == 0 && ((Microsoft.Maui.Controls.ItemsView)collection).EmptyView is Microsoft.Maui.Controls.View empty)
                    node["empty"] = Project(empty, enabled, depth + 1);
                break;
            case Microsoft.Maui.Controls.AbsoluteLayout absolute:
                node["kind"] = "absolute";
                style["position"] = "relative";
                node["children"] = absolute.Children.OfType<Microsoft.Maui.Controls.View>().Select(child =>
                {
                    var item = Project(child, enabled, depth + 1) as Dictionary<string, object>;
                    if (item is not null)
                    {
                        Rect bounds = AbsoluteLayout.GetLayoutBounds(child);
                        var flags = AbsoluteLayout.GetLayoutFlags(child);
                        item["absolute"] = new
                        {
                            x = bounds.X,
                            y = bounds.Y,
                            width = bounds.Width,
                            height = bounds.Height,
                            xProportional = flags.HasFlag(Microsoft.Maui.Layouts.AbsoluteLayoutFlags.XProportional),
                            yProportional = flags.HasFlag(Microsoft.Maui.Layouts.AbsoluteLayoutFlags.YProportional),
                            widthProportional = flags.HasFlag(Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional),
                            heightProportional = flags.HasFlag(Microsoft.Maui.Layouts.AbsoluteLayoutFlags.HeightProportional)
                        };
                    }
                    return item;
                }).ToArray();
                break;
            case Microsoft.Maui.Controls.ContentView content:
                style["padding"] = Box(content.Padding);
                Children(content.Content is { } value ? [value] : []);
                break;
            case Microsoft.Maui.Controls.GraphicsView graphics when graphics.Drawable is PosTheme.GalaxySymbol:
                node["kind"] = "galaxy";
                break;
            case Microsoft.Maui.Controls.WebView html when html.Source is HtmlWebViewSource source:
                node["kind"] = "html";
                node["html"] = source.Html;
                break;
            default:
                UnsupportedControl ??= view.GetType().Name;
                break;
        }
        if (view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) node["tap"] = true;
        return node;

        void Children(System.Collections.Generic.IEnumerable<Microsoft.Maui.Controls.View> children)
            => node["children"] = children.Select(child => Project(child, enabled, depth + 1)).ToArray();
    }

    private static System.Collections.Generic.IEnumerable<Microsoft.Maui.Controls.View> Walk(Microsoft.Maui.Controls.View view)
    {
        System.Collections.Generic.IEnumerable<Microsoft.Maui.Controls.View> children = view switch
        {
            Microsoft.Maui.Controls.Layout layout => layout.Children.OfType<Microsoft.Maui.Controls.View>(),
            Microsoft.Maui.Controls.ContentView { Content: { } content } => [content],
            Border { Content: { } content } => [content],
            Microsoft.Maui.Controls.ScrollView { Content: { } content } => [content],
            _ => []
        };
        foreach (Microsoft.Maui.Controls.View child in children)
        {
            yield return child;
            foreach (Microsoft.Maui.Controls.View descendant in Walk(child)) yield return descendant;
        }
    }

    private static Dictionary<string, object> CaptureStyle(Microsoft.Maui.Controls.View view)
    {
        var style = new Dictionary<string, object>
        {
            ["background"] = Paint(view.Background) ?? Color(view.BackgroundColor),
            ["margin"] = Box(view.Margin),
            ["opacity"] = view.Opacity,
            ["alignSelf"] = LayoutAlign(view.VerticalOptions.Alignment),
            ["justifySelf"] = LayoutAlign(view.HorizontalOptions.Alignment)
        };
        if (view.Scale != 1)
        {
            style["transform"] = "scale(" + view.Scale.ToString(CultureInfo.InvariantCulture) + ")";
            style["transformOrigin"] = FormattableString.Invariant($"{view.AnchorX * 100}% {view.AnchorY * 100}%");
        }
        if (view.WidthRequest >= 0) style["width"] = view.WidthRequest;
        if (view.HeightRequest >= 0) style["height"] = view.HeightRequest;
        if (view.MinimumWidthRequest > 0) style["minWidth"] = view.MinimumWidthRequest;
        if (view.MinimumHeightRequest > 0) style["minHeight"] = view.MinimumHeightRequest;
        if (view.MaximumWidthRequest < 100000) style["maxWidth"] = view.MaximumWidthRequest;
        if (view.MaximumHeightRequest < 100000) style["maxHeight"] = view.MaximumHeightRequest;
        return style;
    }

    private static string LayoutAlign(Microsoft.Maui.Controls.LayoutAlignment value)
        => value switch
        {
            Microsoft.Maui.Controls.LayoutAlignment.Start => "start",
            Microsoft.Maui.Controls.LayoutAlignment.End => "end",
            Microsoft.Maui.Controls.LayoutAlignment.Center => "center",
            _ => "stretch"
        };

    private static string Align(Microsoft.Maui.TextAlignment value)
        => value switch
        {
            Microsoft.Maui.TextAlignment.Start => "start",
            Microsoft.Maui.TextAlignment.End => "end",
            _ => "center"
        };

    private static string Box(Microsoft.Maui.Thickness value)
        => FormattableString.Invariant($"{value.Top}px {value.Right}px {value.Bottom}px {value.Left}px");

    private static string Unit(Microsoft.Maui.GridLength value)
        => value.IsAuto ? "auto" : value.IsStar
            ? FormattableString.Invariant($"minmax(0,{value.Value}fr)")
            : FormattableString.Invariant($"{value.Value}px");

    private static string Color(Microsoft.Maui.Graphics.Color value)
        => value is null ? null : FormattableString.Invariant(
            $"rgba({(int)Math.Round(value.Red * 255)},{(int)Math.Round(value.Green * 255)},{(int)Math.Round(value.Blue * 255)},{value.Alpha})");

    private static string Paint(Microsoft.Maui.Controls.Brush value)
        => value switch
        {
            Microsoft.Maui.Controls.SolidColorBrush solid => Color(solid.Color),
            Microsoft.Maui.Controls.LinearGradientBrush gradient =>
                $"linear-gradient({Math.Round(Math.Atan2(gradient.EndPoint.X - gradient.StartPoint.X, gradient.StartPoint.Y - gradient.EndPoint.Y) * 180 / Math.PI).ToString(CultureInfo.InvariantCulture)}deg,{string.Join(",", gradient.GradientStops.Select(stop => Color(stop.Color) + " " + (stop.Offset * 100).ToString(CultureInfo.InvariantCulture) + "%"))})",
            _ => null
        };

    /// <summary>
    /// Rooted local files are returned as mapped thumbnail addresses when that mapping is ready.
    /// Plain file names made only of asset characters are sent as bundled image paths. Everything
    /// else is loaded as a data URI and counts toward the 128-picture limit.
    /// </summary>
    private string Picture(ImageSource source)
    {
        if (source is null) return null;
        if (photoMappingReady && source is FileImageSource localPhoto && !string.IsNullOrWhiteSpace(localPhoto.File) &&
            Path.IsPathRooted(localPhoto.File))
        {
            neededLocalPictures.Add(source);
            if (!localPictures.TryGetValue(source, out var cached) ||
                !string.Equals(cached.Source, localPhoto.File, StringComparison.Ordinal))
            {
                cached = (localPhoto.File, LocalThumbnailAddress.Create(
                    ProductThumbnailCache.Folder, localPhoto.File));
                // New local entries stop at 512, but an existing entry can still be updated. A new
                // one over the cap is returned without being cached.
                if (localPictures.Count < MaximumLocalPictureCount || localPictures.ContainsKey(source))
                    localPictures[source] = cached;
            }
            if (cached.Address is { } localAddress)
                return localAddress;
        }
        if (source is FileImageSource file && !string.IsNullOrWhiteSpace(file.File) &&
            Path.GetFileName(file.File) == file.File && !Path.IsPathRooted(file.File) &&
            file.File.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            // pos_ and payment_ PNG names are replaced by SVG assets with the same base name.
            string asset = (file.File.StartsWith("pos_", StringComparison.Ordinal) ||
                file.File.StartsWith("payment_", StringComparison.Ordinal)) &&
                file.File.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? Path.ChangeExtension(file.File, ".svg") : file.File;
            return "images/" + Uri.EscapeDataString(asset);
        }
        neededPictures.Add(source);
        // The 129th distinct picture in a single pass turns on the image limit, and the dialog is
        // then shown natively.
        if (neededPictures.Count > MaximumPictureCount)
        {
            imageLimitExceeded = true;
            return null;
        }
        if (pictures.TryGetValue(source, out var value)) return value;
        if (pendingPictures.Add(source)) _ = LoadPicture(source, nonce, imageLifetime.Token);
        return null;
    }

    /// <summary>
    /// The old token is cancelled and a new one created, so loads that are still running cannot
    /// affect the next binding.
    /// </summary>
    private void ResetPictureWork()
    {
        imageLifetime.Cancel();
        imageLifetime.Dispose();
        imageLifetime = new();
        pendingPictures.Clear();
        neededPictures.Clear();
        pictures.Clear();
        localPictures.Clear();
        neededLocalPictures.Clear();
        pictureCharacters = 0;
        imageLimitExceeded = false;
    }

    /// <summary>
    /// Loads one picture off the UI thread and turns it into a data URI. At most four loads run at
    /// once because of imageSlots. The result is applied only if the generation still matches the
    /// current nonce. Network paths, UNC paths and any path that passes through a reparse point are
    /// skipped. Any of these early returns still reaches the finally block, so the picture leaves
    /// pendingPictures and its entry is stored as null.
    /// </summary>
    private async Task LoadPicture(ImageSource source, string generation, CancellationToken cancellation)
    {
        string encoded = null;
        bool acquired = false;
        bool exceeded = false;
        try
        {
            await imageSlots.WaitAsync(cancellation);
            acquired = true;
            Stream stream = null;
            if (source is StreamImageSource streamSource && streamSource.Stream is not null)
                stream = await streamSource.Stream(cancellation);
            else if (source is FileImageSource fileSource && !string.IsNullOrWhiteSpace(fileSource.File) &&
                     Path.IsPathRooted(fileSource.File))
            {
                string requestedPath = Path.GetFullPath(fileSource.File);
                // Paths are normalised before these checks so that relative segments cannot hide a
                // UNC or network-drive root.
                if (requestedPath.StartsWith("\\\\", StringComparison.Ordinal) ||
                    new DriveInfo(Path.GetPathRoot(requestedPath)).DriveType == DriveType.Network)
                    return;
                FileSystemInfo item = new FileInfo(requestedPath);
                while (item is not null)
                {
                    // The walk checks the file and every parent directory up to the root, so a
                    // link anywhere on the path rejects the load.
                    if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                        return;
                    item = item is FileInfo fileInfo ? fileInfo.Directory : ((DirectoryInfo)item).Parent;
                }
                stream = new FileStream(
                    requestedPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    8192,
                    true);
            }
            if (stream is not null)
            {
                await using (stream)
                {
                    using var buffer = new MemoryStream();
                    byte[] chunk = new byte[8192];
                    while (true)
                    {
                        int count = await stream.ReadAsync(chunk, cancellation);
                        if (count == 0)
                            break;
                        // Reading stops once the buffered bytes would pass 3 MiB. The exceeded
                        // flag then counts against the image limit just like a budget overflow.
                        if (buffer.Length + count > 3 * 1024 * 1024)
                        {
                            exceeded = true;
                            return;
                        }
                        buffer.Write(chunk, 0, count);
                    }
                    byte[] bytes = buffer.ToArray();
                    // The MIME type is chosen from the leading bytes. Anything unrecognised is
                    // labelled PNG, and SVG is detected only within the first 256 bytes of text.
                    string mime = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg"
                        : bytes.Length >= 4 && bytes[0] == 'G' && bytes[1] == 'I' ? "image/gif"
                        : bytes.Length >= 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[8] == 'W'
                            ? "image/webp"
                            : Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 256))
                              .Contains("<svg", StringComparison.OrdinalIgnoreCase)
                                ? "image/svg+xml" : "image/png";
                    encoded = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or OperationCanceledException or ArgumentException)
        {
        }
        finally
        {
            if (acquired) imageSlots.Release();
            // The result is marshalled back to the dispatcher because the picture dictionaries and
            // counters are touched only on the UI thread. This runs on success, on early return
            // and on a caught failure, so a load never stays pending for its own generation.
            if (!disposed)
                Dispatcher.Dispatch(() =>
                {
                    // A nonce change means BindModal, PauseModalInputInPlace, RetireModal or
                    // SuspendModals ran after this load began, so the bytes belong to an older
                    // presentation and are dropped.
                    if (disposed || generation != nonce) return;
                    pendingPictures.Remove(source);
                    if (!modelAvailable || !neededPictures.Contains(source)) return;
                    // The 12 Mi character budget counts base64 text across all cached pictures.
                    // For example, with 11.5 Mi already cached, a 1 Mi data URI pushes the total
                    // over the budget. That picture is stored as null and imageLimitExceeded is
                    // set, which makes the next Publish fall back to native controls.
                    if (encoded is not null && pictureCharacters + encoded.Length > MaximumPictureCharacters)
                    {
                        exceeded = true;
                        encoded = null;
                    }
                    imageLimitExceeded |= exceeded;
                    // A null entry is cached on purpose. Picture then returns null for this source
                    // instead of starting another load on every Refresh.
                    pictures[source] = encoded;
                    pictureCharacters += encoded?.Length ?? 0;
                    Refresh();
                });
        }
    }

    /// <summary>
    /// A control is allowed only if every ancestor is enabled and visible up to the bound native
    /// root. A collection row is allowed only if its collection is allowed and the window still
    /// maps the row to the same item.
    /// </summary>
    private bool Allowed(Microsoft.Maui.Controls.View control)
    {
        for (Microsoft.Maui.Controls.Element probe = control; probe is not null; probe = probe.Parent)
        {
            if (probe is Microsoft.Maui.Controls.View view && (!view.IsEnabled || !view.IsVisible))
                return false;
            if (ReferenceEquals(probe, native)) return true;
            if (probe is Microsoft.Maui.Controls.View current && rowOwners.TryGetValue(current, out var row))
                return Allowed(row.Owner) && rows.TryGetValue(row.Owner, out var window)
                    && window.Owns(current, row.Item);
        }
        return false;
    }

    /// <summary>
    /// Focus requests for controls outside the bound tree are ignored. Before presentation the id
    /// is stored rather than sent.
    /// </summary>
    private void FocusRequested(Microsoft.Maui.Controls.View view)
    {
        if (disposed || !modelAvailable || !canInteract() || !Allowed(view)) return;
        pendingFocus = ProjectionId(view);
        if (presented) SendFocus(pendingFocus);
    }

    private void SendFocus(string id)
        => web.SendRawMessage(JsonSerializer.Serialize(new { type = "focus", nonce, id }, json));

    private void Message(object sender, HybridWebViewRawMessageReceivedEventArgs args)
    {
        if (disposed || string.IsNullOrEmpty(args.Message)) return;
        try
        {
            using var document = JsonDocument.Parse(args.Message);
            var message = document.RootElement;
            if (!message.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String) return;
            if (type.GetString() == "ready")
            {
                browserReady = true;
                systemReduceMotion = message.TryGetProperty("reduceMotion", out var reduce) && reduce.ValueKind == JsonValueKind.True;
                Ready?.Invoke(this, EventArgs.Empty);
                Refresh();
                return;
            }
            // Everything else belongs to one binding; a message under an older nonce is stale.
            if (!modelAvailable || !message.TryGetProperty("nonce", out var generation) || generation.GetString() != nonce) return;
            if (type.GetString() == "presented")
            {
                if (presented) return;
                StopPreparationWatch();
                PrepareEntrance();
                presented = true;
                handoff = false;
                nativeFallbackPresented = false;
                if (nativeLayer is not null) nativeLayer.Opacity = 0;
                web.Opacity = 1;
                web.InputTransparent = false;
                if (externalModel)
                {
                    InputTransparent = false;
                    ApplyBrowserBounds(false);
                    StartEntrance();
                }
                if (pendingFocus is not null) SendFocus(pendingFocus);
                Refresh();
                return;
            }
            if (!presented || !canInteract()) return;
            if (type.GetString() == "key")
            {
                if (keyboard is not null && message.TryGetProperty("code", out var code) && code.TryGetInt32(out var key)) keyboard(key);
                return;
            }
            // A command names a projected control; it is applied only while the control is still
            // enabled and visible in the bound tree, and its number is acknowledged in the next state.
            if (!message.TryGetProperty("id", out var id) || id.GetString() is not { } target
                || !controls.TryGetValue(target, out var control) || !Allowed(control)) return;
            if (message.TryGetProperty("command", out var command) && command.TryGetInt64(out var number) && number > lastCommand)
                lastCommand = number;
            message.TryGetProperty("value", out var value);
            switch (type.GetString(), control)
            {
                case ("click", Microsoft.Maui.Controls.Button button):
                    button.SendClicked();
                    break;
                case ("tap", _):
                    foreach (var tap in control.GestureRecognizers.OfType<TapGestureRecognizer>())
                        if (tap.Command?.CanExecute(tap.CommandParameter) == true) tap.Command.Execute(tap.CommandParameter);
                    break;
                case ("input", Microsoft.Maui.Controls.InputView input) when !input.IsReadOnly && value.ValueKind == JsonValueKind.String:
                    input.Text = value.GetString();
                    break;
                case ("submit", Microsoft.Maui.Controls.Entry entry):
                    entry.SendCompleted();
                    break;
                case ("submit", Microsoft.Maui.Controls.Editor editor):
                    editor.SendCompleted();
                    break;
                case ("check", Microsoft.Maui.Controls.CheckBox check) when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                    check.IsChecked = value.GetBoolean();
                    break;
                case ("check", Microsoft.Maui.Controls.Switch toggle) when value.ValueKind is JsonValueKind.True or JsonValueKind.False:
                    toggle.IsToggled = value.GetBoolean();
                    break;
                case ("select", Microsoft.Maui.Controls.Picker picker) when value.TryGetInt32(out var selected) && selected >= -1 && selected < picker.Items.Count:
                    picker.SelectedIndex = selected;
                    break;
                case ("input", Microsoft.Maui.Controls.DatePicker date) when DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day):
                    date.Date = day;
                    break;
                case ("input", Microsoft.Maui.Controls.TimePicker time) when TimeSpan.TryParseExact(value.GetString(), @"hh\:mm", CultureInfo.InvariantCulture, out var clock):
                    time.Time = clock;
                    break;
                case ("input", Microsoft.Maui.Controls.Slider slider) when value.TryGetDouble(out var amount):
                    slider.Value = Math.Clamp(amount, slider.Minimum, slider.Maximum);
                    break;
                case ("input", Microsoft.Maui.Controls.Stepper stepper) when value.TryGetDouble(out var amount):
                    stepper.Value = Math.Clamp(amount, stepper.Minimum, stepper.Maximum);
                    break;
                case ("window", Microsoft.Maui.Controls.CollectionView collection) when rows.TryGetValue(collection, out var window)
                    && message.TryGetProperty("generation", out var rowsGeneration) && message.TryGetProperty("offset", out var offset)
                    && message.TryGetProperty("count", out var count):
                    window.MoveWindow(rowsGeneration.GetString(), offset.GetInt32(), count.GetInt32());
                    break;
                case ("select", Microsoft.Maui.Controls.CollectionView collection) when rows.TryGetValue(collection, out var window)
                    && message.TryGetProperty("generation", out var rowsGeneration) && value.TryGetInt32(out var index):
                    window.TrySelect(rowsGeneration.GetString(), index);
                    break;
            }
            Refresh();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { }
    }

    /// <summary>
    /// While preparing, the web view sits its own width plus 64 to the left of the origin. The
    /// copied native chrome stays hidden until the dialog is presented.
    /// </summary>
    private void ApplyBrowserBounds(bool preparing)
    {
        if (!externalModel || browserBounds is not { Width: > 0, Height: > 0 } runtimeBounds) return;
        Rect bounds = preparing
            ? new(-runtimeBounds.Width - 64, 0, runtimeBounds.Width, runtimeBounds.Height)
            : runtimeBounds;
        if (AbsoluteLayout.GetLayoutBounds(web) != bounds)
            AbsoluteLayout.SetLayoutBounds(web, bounds);
        web.IsVisible = true;
        web.Opacity = 1;
        ReactSurfaceWindowsPolicy.SetNativeVisibility(web, true);
        if (nativeChrome is not null && chromeSource is { } source &&
            chromeViewport?.Invoke() is { Width: > 0, Height: > 0 } chromeBounds)
        {
            nativeChrome.Background = source.Background;
            nativeChrome.BackgroundColor = source.BackgroundColor;
            nativeChrome.Stroke = source.Stroke;
            nativeChrome.StrokeThickness = source.StrokeThickness;
            if (source.StrokeShape is RoundRectangle rectangle)
            {
                if (nativeChrome.StrokeShape is RoundRectangle target)
                {
                    if (target.CornerRadius != rectangle.CornerRadius)
                        target.CornerRadius = rectangle.CornerRadius;
                }
                else
                    nativeChrome.StrokeShape = new RoundRectangle { CornerRadius = rectangle.CornerRadius };
            }
            else
                nativeChrome.StrokeShape = null;
            AbsoluteLayout.SetLayoutBounds(nativeChrome, chromeBounds);
            nativeChrome.IsVisible = !preparing;
        }
        else if (nativeChrome is not null)
            nativeChrome.IsVisible = false;
    }

    /// <summary>
    /// Parking hides the browser and moves it off-screen at its last size. It also makes both the
    /// surface and the browser pass input through.
    /// </summary>
    private void ParkBrowser()
    {
        if (!externalModel) return;
        this.AbortAnimation("ReactModalEntrance");
        if (nativeChrome is not null) nativeChrome.IsVisible = false;
        ReactSurfaceWindowsPolicy.SetNativeVisibility(web, false);
        web.IsVisible = false;
        Rect current = AbsoluteLayout.GetLayoutBounds(web);
        if (current.Width > 0 && current.Height > 0)
            AbsoluteLayout.SetLayoutBounds(web, new(-current.Width - 64, 0, current.Width, current.Height));
        if (browserLayer is not null) browserLayer.TranslationY = 0;
        web.InputTransparent = true;
        InputTransparent = true;
    }

    private void PrepareEntrance()
    {
        if (!externalModel || browserLayer is null) return;
        this.AbortAnimation("ReactModalEntrance");
        bool hasModifierPanel = visual is CashierModifierPanel ||
            Walk(visual).OfType<CashierModifierPanel>().Any();
        // The entrance slides 20 units only when animation is wanted and no effect-reduction
        // setting applies. A modifier panel or a native fallback enters without the slide.
        browserLayer.TranslationY = animate && !hasModifierPanel && !AppAppearance.ReduceEffects && !systemReduceMotion && !nativeFallbackPresented ? 20 : 0;
    }

    private void StartEntrance()
    {
        if (!externalModel || browserLayer is null || browserLayer.TranslationY == 0) return;
        string generation = nonce;
        // The animation callbacks check the nonce so that a rebind during the 250 ms slide does
        // not move the new dialog.
        new Animation(value =>
        {
            if (!disposed && nonce == generation) browserLayer.TranslationY = value;
        }, browserLayer.TranslationY, 0).Commit(this, "ReactModalEntrance", 16, 250, Easing.CubicOut,
            (_, _) =>
            {
                if (!disposed && nonce == generation) browserLayer.TranslationY = 0;
            });
    }

    internal void ShowNativeFallbackInPlace() => RestoreNative();

    private void RestoreNative()
    {
        presented = false;
        handoff = false;
        nativeFallbackPresented = true;
        if (nativeLayer is not null) nativeLayer.Opacity = 1;
        web.InputTransparent = true;
        web.Opacity = 0;
        if (externalModel) ParkBrowser();
    }

    private void StopPreparationWatch()
    {
        preparationLifetime?.Cancel();
        preparationLifetime?.Dispose();
        preparationLifetime = null;
    }

    private void WatchPreparation()
    {
        StopPreparationWatch();
        preparationFailed = false;
        preparationLifetime = new();
        _ = RecoverPreparationAsync(nonce, preparationLifetime.Token);
    }

    /// <summary>
    /// If the dialog is not presented within 3 seconds of binding under the same nonce, native
    /// controls are restored and Publish stays off until the next BindModal.
    /// </summary>
    private async Task RecoverPreparationAsync(string generation, CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), cancellation).ConfigureAwait(false);
            Dispatcher.Dispatch(() =>
            {
                if (disposed || cancellation.IsCancellationRequested ||
                    nonce != generation || !modelAvailable || presented)
                    return;
                preparationFailed = true;
                RestoreNative();
                UiDiagnostics.Record("React modal preparation timed out; native controls restored");
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// disposed is set before anything is torn down so that dispatched callbacks still queued
    /// become no-ops.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        StopPreparationWatch();
        disposed = true;
        lifetime.Cancel();
        imageLifetime.Cancel();
        imageLifetime.Dispose();
        windowsPolicy?.Dispose();
        windowsPolicy = null;
        web.RawMessageReceived -= Message;
        web.WebViewInitialized -= PhotoWebInitialized;
        web.HandlerChanged -= PhotoWebHandlerChanged;
        ReleasePhotoMapping();
        web.SizeChanged -= SurfaceSizeChanged;
        web.PropertyChanged -= BrowserGeometryChanged;
        this.AbortAnimation("ReactModalEntrance");
        native.DescendantAdded -= TreeChanged;
        native.DescendantRemoved -= TreeChanged;
        native.SizeChanged -= SurfaceSizeChanged;
        if (!ReferenceEquals(visual, native))
            visual.SizeChanged -= SurfaceSizeChanged;
        Loaded -= SurfaceLoaded;
        SizeChanged -= SurfaceSizeChanged;
        foreach (KeyValuePair<Microsoft.Maui.Controls.BindableObject, PropertyChangedEventHandler> item in observed)
            item.Key.PropertyChanged -= item.Value;
        scannerCapture = null;
        retainedModels = [];
        observed.Clear();
        controls.Clear();
        ids.Clear();
        ClearCollectionWindows();
        rowOwners.Clear();
        pictures.Clear();
        seen.Clear();
        neededPictures.Clear();
        pendingPictures.Clear();
        localPictures.Clear();
        neededLocalPictures.Clear();
    }
}
