namespace OblaRo.App;

/// <summary>A dialog that takes scanner input while it is the topmost one; true when it used the code.</summary>
internal interface IPosBarcodeReceiver
{
    bool ReceiveBarcode(string code);
}

/// <summary>Renders POS dialogs in place.</summary>
public class ModalHostPage : ContentPage
{
    private readonly ContentView scene;
    private readonly Grid layers;
    private readonly AbsoluteLayout mainPanels;
    private ReactControlSurface? reactModals;
    private readonly SemaphoreSlim modalGate = new(1, 1);
    private readonly List<(PosModalView View, Action Close, bool Main)> dialogs = [];
    private long modalHostGeneration;
    private bool modalHostAvailable = true;
    private DockedModalPlacement? dockedPlacement;

    protected bool IsModalOpen { get; private set; }
    private protected bool IsWorkingSceneEnabled => scene.IsEnabled;
    private protected PosModalView? ActiveDialog => dialogs.Count == 0 ? null : dialogs[^1].View;
    private protected virtual void OnActiveDialogChanged() { }

    protected bool DeliverBarcodeToDialog(string code)
    {
        return dialogs.Count > 0 && dialogs[^1].View is IPosBarcodeReceiver receiver && receiver.ReceiveBarcode(code);
    }

    public ModalHostPage()
    {
        scene = new ContentView();
        layers = new Grid();
        mainPanels = new AbsoluteLayout { ZIndex = 50, IsVisible = false, InputTransparent = true, CascadeInputTransparent = false };
        layers.Add(scene);
        layers.Add(mainPanels);
        EnsureReactModals();
        // Docked panels follow their anchors, so the placement must be recomputed whenever the
        // page resizes.
        layers.SizeChanged += (_, _) => dockedPlacement?.Refresh();
        Content = layers;
    }

    private void EnsureReactModals()
    {
        if (reactModals is not null) return;
        reactModals = ReactControlSurface.ForModalHost();
        reactModals.ZIndex = 10000;
        // Added last with ZIndex 10000, so the web surface draws above the scene and ordinary
        // overlays.
        layers.Add(reactModals);
    }

    private void RefreshReactModals()
    {
        if (reactModals is null) return;
        if (dialogs.Count == 0) { reactModals.SuspendModals(); return; }
        var active = dialogs[^1].View;
        if (dialogs[^1].Main || active.UsesNativePresentation) { reactModals.SuspendModals(); return; }
        // If the active dialog lacks any part of its web binding, the current binding is left as
        // it is rather than suspended.
        if (active.ReactModel is not { } model || active.ReactNativeLayer is not { } nativeLayer || active.ReactVisualRoot is not { } visual) return;
        reactModals.BindModal(
            model,
            nativeLayer,
            () => ReactDialogBounds(active),
            () => modalHostAvailable && dialogs.Count > 0 && ReferenceEquals(dialogs[^1].View, active) && active.IsEnabled && active.IsVisible,
            active.ReactKeyInput,
            dialogs.Select(x => x.View.ReactModel).OfType<View>().ToArray(),
            active.ReactScanner,
            visual,
            dialogs.Select(x => x.View.ReactVisualRoot).OfType<View>().ToArray(),
            active.ReactChrome,
            () => active.ReactChrome is null ? null : ReactVisualBounds(active.ReactChrome, active.ReactClipViewport),
            !dialogs.Any(x => x.View.UsesTenderPanel || x.View is TenderPaymentDialog or SaleCompleteDialog));
    }

    private Rect? ReactDialogBounds(PosModalView dialog)
        => dialog.ReactVisualRoot is { } root ? ReactVisualBounds(root, dialog.ReactClipViewport) : null;

    private Rect? ReactVisualBounds(View visual, View? clipViewport)
    {
        if (ViewBounds(visual) is not { } raw) return null;
        var clip = clipViewport is null ? null : ViewBounds(clipViewport);
        var clipped = ReactModalBounds.Constrain(
            new ReactModalBounds(raw.X, raw.Y, raw.Width, raw.Height),
            clip is null ? null : new ReactModalBounds(clip.Value.X, clip.Value.Y, clip.Value.Width, clip.Value.Height),
            layers.Width,
            layers.Height);
        return clipped is { } area ? new Rect(area.X, area.Y, area.Width, area.Height) : null;
    }

    private Rect? ViewBounds(View dialog)
    {
        // Views that have not been measured report no bounds, so the web surface is not positioned
        // at zero size.
        if (dialog.Width <= 0 || dialog.Height <= 0) return null;
        // WinUI gives exact coordinates relative to the layers root. TransformToVisual throws
        // ArgumentException when the two elements share no visual tree, and that case is treated
        // as no bounds.
#if WINDOWS
        if (dialog.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement native
            && layers.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement root)
        {
            try
            {
                var point = native.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
                return new Rect(point.X, point.Y, native.ActualWidth, native.ActualHeight);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
#endif
        // When no native views exist yet, the X/Y offsets are summed up the logical parent chain
        // until reaching layers. This ignores transforms and scrolling.
        double x = 0, y = 0;
        Element? current = dialog;
        while (current is not null && current != layers)
        {
            if (current is VisualElement view) { x += view.X; y += view.Y; }
            current = current.Parent;
        }
        return new Rect(x, y, dialog.Width, dialog.Height);
    }

    protected void SetScene(View view)
    {
        AppAppearance.EnsureContrast(view);
        scene.Content = view;
        dockedPlacement?.Refresh();
    }

    private protected Task ShowDialogAsync(PosModalView dialog)
    {
        var behind = ActiveDialog;
        // A checkout-progress or pending tender dialog stays open while holding modalGate. Going
        // through the gate here would wait on it forever, so the new dialog is layered directly
        // instead.
        return behind is CheckoutProgressDialog or TenderPaymentDialog { CheckoutPending: true }
            ? ShowLayerAsync(dialog, anchor: null, topAnchor: null)
            : ShowDialogCoreAsync(dialog, anchor: null, topAnchor: null);
    }

    private protected Task ShowDockedDialogAsync(PosModalView dialog, Func<VisualElement?> anchor, Func<VisualElement?>? topAnchor = null)
        => ShowDialogCoreAsync(dialog, anchor, topAnchor);

    private protected Task ShowMainPanelAsync(PosModalView panel, Func<VisualElement> anchor, Action? onClosed = null)
    {
        var behind = ActiveDialog;
        return behind is CheckoutProgressDialog or TenderPaymentDialog { CheckoutPending: true }
            ? ShowLayerAsync(panel, anchor, mainPanel: true, onClosed: onClosed)
            : ShowDialogCoreAsync(panel, anchor, mainPanel: true, onClosed: onClosed);
    }

    private protected void PrepareMainPanel(PosModalView panel)
    {
        if (!panel.RetainInMain || !modalHostAvailable) return;
        panel.InputTransparent = true;
        panel.IsEnabled = false;
        panel.Opacity = 0;
        // The panel is parked off-screen, invisible and non-interactive, so it can lay out in
        // advance. It becomes interactive only when ShowLayerAsync re-enables it as a main panel.
        AbsoluteLayout.SetLayoutBounds(panel, new Rect(-10_000, 0, 500, 600));
        if (!mainPanels.Contains(panel)) mainPanels.Add(panel);
        panel.IsVisible = true;
        mainPanels.IsVisible = true;
    }

    private protected void ReleasePreparedMainPanel(PosModalView panel)
    {
        // A panel still in the dialog stack must close through its own Close delegate, so that the
        // state below it is restored.
        if (dialogs.Any(x => ReferenceEquals(x.View, panel)))
            throw new InvalidOperationException("Cannot retire the active payment panel.");
        panel.NotifyClosed();
        mainPanels.Remove(panel);
    }

    private async Task ShowDialogCoreAsync(PosModalView dialog, Func<VisualElement?>? anchor, Func<VisualElement?>? topAnchor = null,
        bool mainPanel = false, Action? onClosed = null)
    {
        if (!modalHostAvailable)
        {
            dialog.NotifyClosed();
            return;
        }
        var generation = modalHostGeneration;
        await modalGate.WaitAsync();
        try
        {
            // The page may have disappeared while this call waited for the gate. The generation
            // check drops requests queued before OnDisappearing, even if the page has since
            // reappeared.
            if (!modalHostAvailable || generation != modalHostGeneration)
            {
                dialog.NotifyClosed();
                return;
            }
            await ShowLayerAsync(dialog, anchor, topAnchor, mainPanel, onClosed);
        }
        finally
        {
            modalGate.Release();
        }
    }

    private protected Task ShowAuthorizationDialogAsync(PosModalView dialog)
        // Approval must appear above any in-flight checkout dialogs, including
        // React-backed tender/payment panels.
        => dialogs.Count == 0 ? ShowDialogAsync(dialog) : ShowLayerAsync(dialog);

    /// <summary>
    /// Opens one layer without taking modalGate, so it can stack above a dialog already awaiting
    /// inside the gate. It completes only when Close runs, and that always happens through the
    /// finally block.
    /// </summary>
    private async Task ShowLayerAsync(PosModalView dialog, Func<VisualElement?>? anchor = null, Func<VisualElement?>? topAnchor = null,
        bool mainPanel = false, Action? onClosed = null)
    {
        if (!modalHostAvailable)
        {
            dialog.NotifyClosed();
            return;
        }
        var closed = false;
        // Main panels are docked only, and are reserved for tender views.
        if (mainPanel && (anchor is null || !dialog.UsesTenderPanel)) throw new InvalidOperationException("Only tender pages can use the Main payment panel.");
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var nativePresentation = mainPanel || dialog.UsesNativePresentation;
        // A native-presented layer opened over another dialog keeps the parent's web modal bound
        // with only its input paused, rather than suspending the parent.
        var preserveParent = dialog.PreserveParentPresentation || (nativePresentation && dialogs.Count > 0);
        var overlay = mainPanel ? null : new Grid
        {
            BackgroundColor = anchor is not null || !AppAppearance.DimDialogBackground ? Colors.Transparent
                : AppAppearance.IsKiosk ? Colors.White : AppAppearance.IsSuperLite ? Colors.Black.WithAlpha(.6f) : Color.FromArgb("#99030A12"),
            ZIndex = preserveParent || nativePresentation ? 10001 + dialogs.Count : 100 + dialogs.Count
        };
        DockedModalPlacement? placement = null;
        var previousPlacement = dockedPlacement;
        var below = dialogs.Count > 0 ? dialogs[^1].View : scene;
        var wasEnabled = below.IsEnabled;
        long presentationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            UiDiagnostics.Record((mainPanel ? "Main panel opening · " : "Modal opening · ") + dialog.GetType().Name);
            IsModalOpen = true;
            // The entry is added before any presentation work, so a throw in that work still
            // reaches Close through the finally block. Close then finds and removes this entry.
            dialogs.Add((dialog, () => Close(), mainPanel));
            if (nativePresentation)
            {
                if (preserveParent) reactModals?.PauseModalInputInPlace(); else reactModals?.SuspendModals();
            }
            else
            {
                EnsureReactModals();
                if (preserveParent)
                {
                    reactModals!.PauseModalInputInPlace();
                }
                else
                {
                    dialog.PrepareReactPresentation(reactModals!);
                    foreach (var item in dialogs) item.View.RefreshReactPresentation();
                }
            }
            OnActiveDialogChanged();
            // Only the layer directly below is disabled. Deeper layers were already disabled when
            // their child opened, and each one is restored in reverse as layers close.
            below.IsEnabled = false;
            if (mainPanel)
            {
                dialog.IsVisible = false;
                dialog.InputTransparent = false;
                dialog.IsEnabled = true;
                dialog.Opacity = 1;
                mainPanels.IsVisible = true;
                placement = new DockedModalPlacement(mainPanels, layers, dialog, anchor, Attached, error => Close(error));
                dockedPlacement = placement;
                placement.Refresh();
            }
            else if (anchor is null)
            {
                overlay!.Add(dialog);
                layers.Add(overlay);
                Attached();
            }
            else
            {
                var surface = new AbsoluteLayout();
                overlay!.Add(surface);
                placement = new DockedModalPlacement(surface, layers, dialog, anchor, Attached, Close, topAnchor);
                dockedPlacement = placement;
                layers.Add(overlay);
                placement.Refresh();
            }
            await finished.Task;
        }
        finally
        {
            Close();
        }

        void Attached()
        {
            if (mainPanel)
                UiDiagnostics.Record("Main panel attached · " + dialog.GetType().Name, null,
                    System.Diagnostics.Stopwatch.GetElapsedTime(presentationStarted).TotalMilliseconds);
            dialog.Attach(Close, OpenChild);
            if (nativePresentation) return;
            if (preserveParent) reactModals?.Refresh();
            else RefreshReactModals();
        }

        Task OpenChild(PosModalView child)
        {
            if (closed || dialogs.Count == 0 || !ReferenceEquals(dialogs[^1].View, dialog))
                throw new InvalidOperationException("Only the active dialog can open another dialog.");
            // Only tender children inherit the dock anchor and main-panel mode. Any other child
            // opens as a centered overlay.
            return ShowLayerAsync(child, child.UsesTenderPanel ? anchor : null, mainPanel: mainPanel && child.UsesTenderPanel);
        }

        // Idempotent, and reachable from the finally block, from the dialog, from a failed
        // placement, or from OnDisappearing. Every cleanup step runs through Try, so one failure
        // never skips the others. The first error (or openError) faults the awaiting task.
        void Close(System.Exception? openError = null)
        {
            if (closed) return;
            closed = true;
            long cycleStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            System.Exception? closeError = openError;
            void Try(Action action)
            {
                try { action(); } catch (System.Exception error) { closeError ??= error; }
            }
            try
            {
                Try(() => reactModals?.RetireModal(dialog.ReactModel));
                Try(() =>
                {
                    if (mainPanel) dialog.IsVisible = false;
                    else overlay!.IsVisible = false;
                });
                Try(dialog.NotifyClosed);
            }
            finally
            {
                Try(() => placement?.Dispose());
                if (ReferenceEquals(dockedPlacement, placement))
                {
                    // The earlier docked placement is restored only if the layer below is still
                    // open. If that layer already closed, restoring it would re-anchor a panel
                    // that is gone.
                    var restore = previousPlacement is not null && dialogs.Any(item => ReferenceEquals(item.View, below))
                        ? previousPlacement : null;
                    dockedPlacement = restore;
                    Try(() => restore?.Refresh());
                }
                Try(() =>
                {
                    if (mainPanel)
                    {
                        // A retained main panel stays in mainPanels for reuse while the host is
                        // available. It is removed only if the panel is not retained or the page
                        // is leaving.
                        if (!dialog.RetainInMain || !modalHostAvailable)
                            mainPanels.Remove(dialog);
                    }
                    else layers.Remove(overlay!);
                });
                long restoreStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                Try(() => below.IsEnabled = wasEnabled);
                if (mainPanel)
                    UiDiagnostics.Record("Main panel input restored", null,
                        System.Diagnostics.Stopwatch.GetElapsedTime(restoreStarted).TotalMilliseconds);
                // RemoveAll matches by reference, not by the last index, because a layer under the
                // top can close first, for example when OnDisappearing unwinds.
                dialogs.RemoveAll(x => ReferenceEquals(x.View, dialog));
                Try(() => mainPanels.IsVisible = mainPanels.Count > 0);
                IsModalOpen = dialogs.Count > 0;
                Try(() => onClosed?.Invoke());
                Try(OnActiveDialogChanged);
                Try(() =>
                {
                    if (preserveParent) reactModals?.Refresh();
                    else RefreshReactModals();
                });
                UiDiagnostics.Record((mainPanel ? "Main panel closed · " : "Modal closed · ") + dialog.GetType().Name, null,
                    System.Diagnostics.Stopwatch.GetElapsedTime(cycleStarted).TotalMilliseconds);
                if (closeError is null) finished.TrySetResult();
                else
                {
                    UiDiagnostics.Record(
                        openError is null ? "Modal shutdown failed" : "Modal initialization failed",
                        null, null, closeError);
                    finished.TrySetException(closeError);
                }
            }
        }
    }

    public async Task DisplayAlertAsync(string title, string message, string cancel)
    {
        var dialog = new PosChoiceDialog(title, message, new[] { cancel }, cancel, false);
        await ShowDialogAsync(dialog);
    }

    private protected async Task<bool> ConfirmAboveActiveDialogAsync(string title, string message, string accept, string cancel)
    {
        var dialog = new PosChoiceDialog(title, message, [accept, cancel], cancel, false);
        if (dialogs.Count == 0) await ShowDialogAsync(dialog);
        else await ShowLayerAsync(dialog);
        // Answer is awaited after the dialog closes. Any result other than accept, including
        // cancel, counts as false.
        return await dialog.Answer == accept;
    }

    public async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var dialog = new PosChoiceDialog(title, message, [accept, cancel], cancel, false);
        await ShowDialogAsync(dialog);
        return await dialog.Answer == accept;
    }

    public async Task<string?> DisplayActionSheetAsync(string? title, string? cancel, string? destruction,
        params string[] buttons)
    {
        var choices = buttons.ToList();
        // The destruction option, when given, is listed first ahead of the other buttons.
        if (!string.IsNullOrEmpty(destruction)) choices.Insert(0, destruction);
        var dialog = new PosChoiceDialog(title, null, choices, cancel ?? "Cancel", true);
        await ShowDialogAsync(dialog);
        return await dialog.Answer;
    }

    public async Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
        string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
    {
        var dialog = new PosInputDialog(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue);
        await ShowDialogAsync(dialog);
        return await dialog.Answer;
    }

    /// <summary>
    /// Returning true consumes the back button while any layer is open.
    /// </summary>
    protected override bool OnBackButtonPressed() => IsModalOpen || base.OnBackButtonPressed();

    protected override void OnAppearing()
    {
        modalHostAvailable = true;
        EnsureReactModals();
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        modalHostAvailable = false;
        modalHostGeneration++;
        // Do not let queued POS commands mutate a hidden shell. Close the visible
        // dialog chain and release retained main panels.
        while (dialogs.Count > 0) dialogs[^1].Close();
        // Retained panels that are not in the stack never got a Close, so they are notified here
        // before being cleared.
        foreach (var panel in mainPanels.Children.OfType<PosModalView>().ToArray()) panel.NotifyClosed();
        mainPanels.Clear();
        if (reactModals is not null)
        {
            // The web surface is disposed and dropped, and OnAppearing builds a new one through
            // EnsureReactModals.
            reactModals.Dispose();
            layers.Remove(reactModals);
            reactModals = null;
        }
        base.OnDisappearing();
    }
}
