using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
#endif
using System.Text.Json;
using OblaRo.Core;
#if WINDOWS
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using FocusManager = Microsoft.UI.Xaml.Input.FocusManager;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using RenderTargetBitmap = Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;
using UIElement = Microsoft.UI.Xaml.UIElement;
using XamlRoot = Microsoft.UI.Xaml.XamlRoot;
#endif

namespace OblaRo.App;

/// <summary>UI-only launch gate. Every value is scenario-owned fixture data.</summary>
internal sealed class WeightEntryPreviewPage : ModalHostPage
{
    private bool started;
    private readonly List<string> passed = [];
    private readonly Label sampleSale = PosTheme.Text("SALE BOX · SAMPLE DATA ONLY", 24, "#F2F6FF");
    public WeightEntryPreviewPage()
    {
        BackgroundColor = Color.FromArgb(AppAppearance.Current.Background);
        var layout = new VerticalStackLayout { Padding = 35, Spacing = 20 };
        layout.Children.Add(PosTheme.Text("Automatic stable weight · Test", 25, "#F2F6FF"));
        layout.Children.Add(sampleSale);
        SetScene(layout);
        Loaded += async (_, _) =>
        {
            // Loaded can fire more than once, for example when the page is re-attached. This flag
            // keeps the whole suite from starting a second time over the same folder and check
            // list.
            if (started)
                return;
            started = true;
            // The output folder comes only from the --weight-ui-output= argument. Without it the
            // page stays a plain preview: nothing runs, nothing is written, and the window is left
            // open.
            var folder = Environment.GetCommandLineArgs().FirstOrDefault(argument => argument.StartsWith("--weight-ui-output="))?["--weight-ui-output=".Length..];
            if (folder is null)
                return;
            Directory.CreateDirectory(folder);
            try
            {
                passed.AddRange(await ModalHostLifecycleChecks.RunAsync(Window));
                passed.AddRange(await ModalWindowLifecycleChecks.RunAsync(Window));
                passed.AddRange(await Pos01Page.RunScaleScopeChecksAsync(Window, folder));
                await VerifyModalLifetime(folder);

                // Profile-only runs stop after the lifetime measurement, so the later screens do
                // not add objects to the heap being inspected.
                if (Environment.GetCommandLineArgs().Contains("--modal-profile-only"))
                {
                    Application.Current!.CloseWindow(Window);
                    return;
                }

                await VerifyBalanceDisposal();
                await VerifyHoverPolicy();
                await VerifyMonochromeHover(folder);
                await VerifySwipeActions(folder);
                await VerifyQuantity(folder);
                await Verify(folder);
                await VerifyHeader(folder);
                // results.json is written only when every check above passed. Its checks array
                // lists them in the order they ran.
                var results = Path.Combine(folder, "results.json");
                var payload = new { passed = true, ready = true, checks = passed };
                await File.WriteAllTextAsync(results, System.Text.Json.JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"), error.ToString());
            }
            Application.Current!.CloseWindow(Window);
        };
    }

    /// <summary>
    /// The first failed check throws. That ends the run, and the catch below writes error.txt
    /// instead of results.json, so passed only ever holds checks that succeeded, in order.
    /// </summary>
    private void Check(bool condition, string name)
    {
        if (!condition)
            throw new InvalidOperationException(name);
        passed.Add(name);
    }

    private async Task VerifyModalLifetime(string folder)
    {
        var profiling = Environment.GetCommandLineArgs().Contains("--modal-profile-only");
        if (profiling)
            await ProfileCheckpoint(folder, "before");
        var references = new List<WeakReference>();
        // Profiling uses 100 cycles so leaks stand out in a heap snapshot. A normal run uses 12.
        // Even indexes open a choice dialog and odd ones an input dialog, so both kinds are
        // exercised.
        for (var i = 0; i < (profiling ? 100 : 12); i++)
            references.Add(await ExerciseClosedModal(i % 2 == 0, folder));
        // Three rounds of drain, collect and drain. Each Low-priority barrier lets queued native
        // work run before the collection, such as unload and layout. The second Collect picks up
        // objects freed by finalizers that ran in between.
        for (var i = 0; i < 3; i++)
        {
            await DrainNativeDispatcher();
            // Collection runs on a pool thread so the UI thread stays free to service the native
            // queue while finalizers are awaited.
            await Task.Run(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            });
            await DrainNativeDispatcher();
        }
        // A target still alive here is a leaked dialog. Its type, parent, handler, loaded state
        // and any hold on native focus are recorded to explain what keeps it reachable.
#if WINDOWS
        var retained = DescribeRetained(references, (Handler?.PlatformView as FrameworkElement)?.XamlRoot);
#else
        var retained = DescribeRetained(references);
#endif
        var alive = retained.Count;
        await File.WriteAllTextAsync(Path.Combine(folder, "modal-lifetime.json"),
            JsonSerializer.Serialize(new { iterations = references.Count, alive, hostMounted = false, hostVisible = false, nativeDrainBarriers = true, drainCount = 3, dispatcherLowerThanContentRender = true, dispatcherPriority = "Low priority before and after each collection", retained }));
        if (alive > 0 && Environment.GetCommandLineArgs().Contains("--modal-profile-on-failure"))
            await ProfileCheckpoint(folder, "retained");
        Check(alive == 0, "Closed choice/input dialogs are collectible after repeated native open/close cycles");
        if (profiling)
            await ProfileCheckpoint(folder, "after");
    }

    /// <summary>
    /// This is a barrier: it completes once everything queued on the native dispatcher ahead of a
    /// Low-priority item has run. If the native view is missing or the queue refuses the item, it
    /// throws. It times out after 3 seconds.
    /// </summary>
    private Task DrainNativeDispatcher()
    {
#if WINDOWS
        var dispatcher = (Handler?.PlatformView as DependencyObject)?.DispatcherQueue
            ?? throw new InvalidOperationException("Native dispatcher is required for lifecycle checks");
#else
        if (Handler?.PlatformView is null)
            throw new InvalidOperationException("Native dispatcher is required for lifecycle checks");
#endif
        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
#if WINDOWS
        if (!dispatcher.TryEnqueue(DispatcherQueuePriority.Low, () => drained.TrySetResult()))
            throw new InvalidOperationException("Native dispatcher refused the lifecycle barrier");
#else
        if (!Dispatcher.Dispatch(() => drained.TrySetResult()))
            throw new InvalidOperationException("Native dispatcher refused the lifecycle barrier");
#endif
        return drained.Task.WaitAsync(TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// This is kept out of line so the strong references it takes from WeakReference.Target end
    /// with this frame and do not stay alive in the caller's frame during later checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
#if WINDOWS
    private static IReadOnlyList<RetainedModal> DescribeRetained(IReadOnlyList<WeakReference> references, XamlRoot? root)
#else
    private static IReadOnlyList<RetainedModal> DescribeRetained(IReadOnlyList<WeakReference> references)
#endif
    {
        var retained = new List<RetainedModal>();
#if WINDOWS
        var focused = root is null ? null : FocusManager.GetFocusedElement(root);
#else
        object? focused = null;
#endif
        for (var i = 0; i < references.Count; i++)
        {
            var target = references[i].Target;
            if (target is null)
                continue;

            var element = target as Element;
            var owned = false;
            // Walks up from the natively focused element. If the retained dialog's platform view
            // is an ancestor, focus is what is still holding that dialog.
#if WINDOWS
            if (element?.Handler?.PlatformView is DependencyObject owner)
                for (var observed = focused as DependencyObject; observed is not null; observed = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(observed))
                    if (ReferenceEquals(observed, owner))
                    {
                        owned = true;
                        break;
                    }
#endif
            retained.Add(new RetainedModal(i, target.GetType().FullName ?? target.GetType().Name,
                element?.Parent?.GetType().FullName, element?.Handler?.GetType().FullName,
                target is VisualElement { IsLoaded: true }, focused?.GetType().FullName, owned));
        }
        return retained;
    }

    /// <summary>
    /// Handshake with an external profiler. It writes the process id to phase.ready, then polls
    /// every 100 ms for phase.continue. After 90 seconds it throws, which ends the run through
    /// error.txt.
    /// </summary>
    private static async Task ProfileCheckpoint(string folder, string phase)
    {
        await File.WriteAllTextAsync(Path.Combine(folder, $"{phase}.ready"), Environment.ProcessId.ToString());
        var timeout = Stopwatch.StartNew();
        while (!File.Exists(Path.Combine(folder, $"{phase}.continue")))
        {
            if (timeout.Elapsed > TimeSpan.FromSeconds(90))
                throw new TimeoutException("Diagnostic checkpoint timed out");
            await Task.Delay(100);
        }
    }

    private sealed record RetainedModal(int Index, string Type, string? Parent, string? Handler,
        bool IsLoaded, string? NativeFocusedType, bool OwnsNativeFocus);

    /// <summary>
    /// Only a weak reference leaves this method. Once it returns, the test itself holds nothing
    /// that keeps the dialog alive, so any survivor after collection is held by the app or the
    /// platform.
    /// </summary>
    private async Task<WeakReference> ExerciseClosedModal(bool choice, string folder)
    {
        PosModalView dialog = choice
            ? new PosChoiceDialog("Lifecycle test", null, ["Accept test"], "Cancel")
            : new PosInputDialog("Lifecycle test", "Synthetic data", "Accept test", "Cancel", null, 20, null, "sample");
        var weak = new WeakReference(dialog);
        var unloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is kept in a local so the finally block can detach it, even if a check
        // throws first.
        EventHandler onUnloaded = (_, _) => unloaded.TrySetResult();
        dialog.Unloaded += onUnloaded;
        try
        {
            var host = await NativePreviewLifecycle.ShowModalAsync(dialog, () => ShowDialogAsync(dialog), $"Collectability/{dialog.GetType().Name}");
            Check(dialog.IsLoaded, "Diagnostic dialog mounts before close");
            var synthetic = Descendants(dialog).OfType<Entry>().FirstOrDefault();
            var initialText = synthetic?.Text == "sample";
            var initialLength = synthetic?.Text?.Length;
            var modalOpen = IsModalOpen;
            var pageVisible = Window?.Page == this;
            var answerCompleted = dialog is PosInputDialog { Answer.IsCompleted: true };
            var hostCompleted = host.IsCompleted;
            // State is captured while the dialog is open so a wrong input answer can be compared
            // against what the field showed before Accept.
            var before = new { initialText, initialLength, modalOpen, pageVisible, answerCompleted, hostCompleted };
            Click(dialog, "Accept test");
            await host;
            if (dialog is PosChoiceDialog choiceDialog)
                Check(await choiceDialog.Answer == "Accept test", "Choice answer survives close");
            if (dialog is PosInputDialog inputDialog)
            {
                var answer = await inputDialog.Answer;
                // Failure details are written before the check below throws, because the throw
                // ends the run.
                if (answer != "sample")
                    await File.WriteAllTextAsync(Path.Combine(folder, "modal-input-failure.json"), JsonSerializer.Serialize(new
                    {
                        before,
                        answerMissing = answer is null,
                        finalLength = answer?.Length,
                        sourceTextStillOpen = synthetic?.Text == "sample",
                        sourceTextLength = synthetic?.Text?.Length,
                        modalStillOpen = IsModalOpen,
                        pageStillVisible = Window?.Page == this,
                        passedBeforeFailure = passed.Count
                    }));
                Check(answer == "sample", "Input answer survives close");
            }
            Check(!IsModalOpen && sampleSale.IsEnabled, "Modal close restores the underlying screen");
            // Waits for the native Unloaded event rather than a fixed delay. If it does not arrive
            // within 3 seconds, a TimeoutException ends the run.
            await unloaded.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Check(!dialog.IsLoaded, "Closed diagnostic modal completed its native unload");
        }
        finally
        {
            dialog.Unloaded -= onUnloaded;
        }
        return weak;
    }

    /// <summary>
    /// Covers all four combinations of EWIC or EBT dialog, with a lookup either pending or never
    /// started. The lookups block on release, so closing happens while work is in flight, and they
    /// never reach hardware.
    /// </summary>
    private async Task VerifyBalanceDisposal()
    {
        foreach (var ewic in new[] { false, true })
        {
            foreach (var active in new[] { false, true })
            {
                var calls = 0;
                var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                CancellationToken token = default;
                PosModalView dialog = ewic
                    ? new EwicBalanceDialog(false, async (_, cancellation) =>
                    {
                        calls++;
                        token = cancellation;
                        await release.Task;
                        cancellation.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("No hardware permitted in this fixture");
                    }, (_, _) => throw new InvalidOperationException("No catalog permitted"), false)
                    : new EbtBalanceDialog(TenderKind.EbtCash, async (_, cancellation) =>
                    {
                        calls++;
                        token = cancellation;
                        await release.Task;
                        cancellation.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("No hardware permitted in this fixture");
                    });
                var type = dialog.GetType();
                // lifetime, Load and timer are private and are reached by reflection. Renaming any
                // of them breaks this check with a null dereference.
                var lifetime = (CancellationTokenSource)type.GetField("lifetime", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!;
                var active0 = active ? (Task)type.GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dialog, null)! : Task.CompletedTask;
                // Close is sent twice on purpose: a repeated close must neither throw nor
                // double-dispose.
                dialog.NotifyClosed();
                dialog.NotifyClosed();
                if (active)
                {
                    Check(token.IsCancellationRequested, $"Closing inquiry cancels pending work: {type.Name}");
                    // The source is checked as cancelled while work is still pending. Its Token is
                    // still readable here; once the source is disposed, reading Token throws.
                    Check(lifetime.Token.IsCancellationRequested, $"Lifetime remains available until pending work ends: {type.Name}");
                }
                release.SetResult();
                await active0;
                var disposed = false;
                // CancellationTokenSource.Token throws ObjectDisposedException after Dispose,
                // which is how disposal is detected.
                try { _ = lifetime.Token; } catch (ObjectDisposedException) { disposed = true; }
                Check(disposed, $"Closed inquiry disposes cancellation source: {type.Name}/{active}");
                // Calling Load after close must not invoke the lookup again, so calls stays 1 for
                // the active case and 0 otherwise.
                await (Task)type.GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dialog, null)!;
                Check(calls == (active ? 1 : 0), $"Closed inquiry cannot reconnect: {type.Name}/{active}");
                var timer = (IDispatcherTimer)type.GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!;
                Check(!timer.IsRunning, $"Closed inquiry timer stopped: {type.Name}");
            }
        }
    }

    private async Task VerifyHoverPolicy()
    {
        var parent = (VerticalStackLayout)sampleSale.Parent;
        var button = new Microsoft.Maui.Controls.Button { Text = "Synthetic control", HeightRequest = 40 };
        var clicks = 0;
        button.Clicked += (_, _) => clicks++;
        SemanticProperties.SetDescription(button, "Accessible synthetic action");
        ToolTipProperties.SetText(button, "Synthetic hover before attachment");
        parent.Add(button);
        try
        {
            // This delay gives the handler time to attach, so the native Button exists and any
            // tooltip mapping has run.
            await Task.Delay(100);
#if WINDOWS
            var native = (Microsoft.UI.Xaml.Controls.Button)button.Handler!.PlatformView!;
            Check(ToolTipService.GetToolTip(native) is null, "New controls do not create native hover notes");
#endif
            ToolTipProperties.SetText(button, "Synthetic hover after attachment");
            await Task.Delay(100);
#if WINDOWS
            Check(ToolTipService.GetToolTip(native) is null, "Later hover text changes do not create native notes");
#endif
            ((IButtonController)button).SendClicked();
            Check(clicks == 1 && SemanticProperties.GetDescription(button) == "Accessible synthetic action",
                "Hover suppression preserves button actions and accessible descriptions");
        }
        finally
        {
            parent.Remove(button);
        }
    }

    private static IEnumerable<IVisualTreeElement> Descendants(IVisualTreeElement view)
    {
        foreach (var child in view.GetVisualChildren())
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    private static void Click(IVisualTreeElement view, string caption)
        => ((IButtonController)Descendants(view).OfType<Microsoft.Maui.Controls.Button>()
            .Single(b => SemanticProperties.GetDescription(b) == caption)).SendClicked();

    private static GlossyButton Choose(WeightEntryPage page)
        => Descendants(page).OfType<GlossyButton>().Single(b => b.Caption == "Choose");

    private async Task<NumericEntryDialog> Edit(WeightEntryPage page, string caption)
    {
        Click(page, caption);
        await Task.Delay(80);
        return Descendants(this).OfType<NumericEntryDialog>().Single();
    }

    private static void Enter(NumericEntryDialog page, string digits)
    {
        foreach (var digit in digits)
            Click(page, digit.ToString());
        Click(page, "Enter");
    }

    private async Task VerifyMonochromeHover(string folder)
    {
        // Runs only under the SuperLite appearance. On other themes it is a no-op and adds no
        // check names.
        if (!AppAppearance.IsSuperLite)
            return;
        var row = new HorizontalStackLayout { Spacing = 10 };
        var host = (VerticalStackLayout)sampleSale.Parent;
        host.Add(row);
        foreach (var role in new[] { "slate", "green", "red" })
        {
            var button = new PosButton(role, role, "basket", 18, null, false, null, null, null, true) { WidthRequest = 170, HeightRequest = 70 };
            row.Add(button);
            var card = (Border)button.Content!;
            var normalBorder = ((SolidColorBrush)card.Background!).Color;
            button.SetHovered(true);
            var hoverBorder = ((SolidColorBrush)card.Stroke!).Color;
            // The hover stroke is compared with the card's normal background; an equal colour
            // would make the hover invisible.
            Check(!hoverBorder.Equals(normalBorder), $"Monochrome hover retains a contrasting border: {role}");
            Check(!Descendants(button).OfType<Image>().Any(), $"Monochrome button creates no icon: {role}");
        }
        await Task.Delay(100);
        await Capture(folder, "monochrome-hover.png");
        host.Remove(row);
    }

    private async Task VerifySwipeActions(string folder)
    {
        if (!AppAppearance.IsSuperLite)
            return;
        var host = (VerticalStackLayout)sampleSale.Parent;
        var container = new VerticalStackLayout { Spacing = 10 };
        host.Add(container);
        var actions = 0;
        foreach (var direction in new[] { 1, -1 })
        {
            var content = new Grid { HeightRequest = 60, BackgroundColor = AppAppearance.Text == Colors.White ? Colors.Black : Colors.White };
            content.Add(PosTheme.Text("SAMPLE ITEM       1       $1.99", 18, "#F2F6FF"));
            // The first callback is deliberately uncounted. The other three are counted: 3 per row
            // times 2 rows gives the 6 expected after every button is clicked.
            var swipe = new CartSwipeRow(content, Color.FromArgb(AppAppearance.Current.PanelBottom), () => { }, () => actions++, () => actions++,
                () => actions++);
            container.Add(swipe);
            AppAppearance.Apply(swipe);
            await Task.Delay(80);
            typeof(CartSwipeRow).GetMethod("Begin", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(swipe, null);
            // A 210-unit drag in each direction opens the row. Positive drags reveal Void;
            // negative drags reveal $$$ and Qty. Begin, Move and End are private and are driven by
            // reflection.
            typeof(CartSwipeRow).GetMethod("Move", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(swipe, [direction * 210.0, 0.0]);
            typeof(CartSwipeRow).GetMethod("End", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(swipe, null);
            var captions = direction > 0 ? new[] { "Void" } : new[] { "$$$", "Qty" };
            foreach (var caption in captions)
            {
                var label = Descendants(swipe).OfType<Label>().Single(x => x.Text == caption);
                // The hit-target button is expected to be a sibling in the grid two levels above
                // the caption label. It must be transparent so it does not hide the caption.
                var layer = (Grid)label.Parent!.Parent!;
                var button = layer.Children.OfType<Microsoft.Maui.Controls.Button>().Single();
                Check((button.Background is null || button.Background is SolidColorBrush { Color.Alpha: 0f })
                        && (button.BackgroundColor is null || button.BackgroundColor.Alpha == 0f),
                    $"Swipe hit target cannot cover {caption}");
                Check(label.TextColor.Equals(AppAppearance.Text), $"Swipe action text contrasts in the current theme: {caption}");
            }
        }
        await Task.Delay(100);
        await Capture(folder, "swipe-actions.png");
        // Opening a row must only reveal buttons, so no counted callback may have run yet.
        Check(actions == 0, "Revealing swipe actions never executes an item action");
        foreach (var button in Descendants(container).OfType<Microsoft.Maui.Controls.Button>())
            ((IButtonController)button).SendClicked();
        Check(actions == 6, "Swipe action buttons retain their click callbacks");
        host.Remove(container);
    }

    private async Task VerifyQuantity(string folder)
    {
        const int minimum = 1;
        const int maximum = 99;
        const int typedThenAppended = 24;
        var quantity = new NumericEntryDialog("AVOCADOES HASS", 0, PosNumericMode.Quantity,
            true, 0, null, false, 99999.99M, null, false);
        var shown = ShowDialogAsync(quantity);
        await Task.Delay(180);
        var entry = Descendants(quantity).OfType<Entry>().Single();
        Check(entry.Text == "1", "Quantity opens with one ready to confirm");
        await Capture(folder, "quantity-default.png");
        Click(quantity, "−");
        Check(entry.Text == "1", "Quantity decrement stops at one");
        Click(quantity, "+");
        Click(quantity, "+");
        Check(entry.Text == "3", "Quantity plus increments without confirming");
        Click(quantity, "−");
        Check(entry.Text == "2", "Quantity minus decrements by one");
        Click(quantity, "7");
        Check(entry.Text == "7", "First touch digit replaces the stepped quantity");
        Click(quantity, "8");
        Check(entry.Text == "78", "Following touch digits append normally");
        Click(quantity, "Del");
        Check(entry.Text == "7", "Delete removes the last entered digit");
        // Worked path: 7 plus one gives 8. The next digit 9 replaces the stepped 8, and the second
        // 9 appends to give 99. The final plus is capped at 99.
        Click(quantity, "+");
        Click(quantity, "9");
        Click(quantity, "9");
        Click(quantity, "+");
        Check(entry.Text == "99", "Quantity increment respects the two-digit maximum");
        Click(quantity, "Enter");
        await shown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await quantity.Answer == maximum, "Enter confirms the visible stepped quantity");

        // The dialog is seeded with 5, yet Enter returns 1. The default is one regardless of the
        // previous quantity.
        quantity = new NumericEntryDialog("AVOCADOES HASS", 5, PosNumericMode.Quantity, false, 0, null, false, 99999.99M, null, false);
        shown = ShowDialogAsync(quantity);
        await Task.Delay(100);
        Click(quantity, "Enter");
        await shown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await quantity.Answer == minimum, "Enter accepts default one even when editing a previous quantity");

        quantity = new NumericEntryDialog("AVOCADOES HASS", 0, PosNumericMode.Quantity, false, 0, null, false, 99999.99M, null, false);
        shown = ShowDialogAsync(quantity);
        await Task.Delay(100);
        var press = typeof(NumericEntryDialog).GetMethod("Press", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Key codes for the characters 2 and 4, followed by Enter. The first replaces the default
        // 1 and the second appends, giving 24.
        press.Invoke(quantity, [50]);
        press.Invoke(quantity, [52]);
        press.Invoke(quantity, [13]);
        await shown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await quantity.Answer == typedThenAppended, "Keyboard digits replace the default and then append");
    }

    private async Task Verify(string folder)
    {
        const decimal maximumWeight = 0.99M;
        const decimal sixHundredths = 0.06M;
        decimal? liveReading = null;
        var plan = PosWeightEntry.Plan(0, 2, false, maximumWeight, 0);
        var page = new WeightEntryPage("BANANA YELLOW", plan, null, 0, () => liveReading);
        var shown = ShowDialogAsync(page);
        await Task.Delay(150);
        Check(!Choose(page).IsVisible, "Live mode has no Choose button");

        // None of these may commit: no reading, a stable zero, a negative value, or 0.06 while
        // still moving.
        foreach (var invalid in new (decimal? Gross, bool Stable)[]
        {
            (null, false), (0, true), (-0.02M, false), (0.06M, false)
        })
        {
            page.SetDeviceWeight(invalid.Gross, invalid.Stable, "Waiting for stable weight");
            Check(!page.Answer.IsCompleted && IsModalOpen,
                $"Invalid, zero or moving weight stays uncommitted: {invalid.Gross}");
        }
        await Capture(folder, "waiting.png");
        liveReading = 0.06M;
        var timer = Stopwatch.StartNew();
        page.SetDeviceWeight(liveReading, true);
        // After the stable 0.06 commits, ten stable 0.68 readings follow. The answer must stay
        // 0.06.
        for (var i = 0; i < 10; i++)
            page.SetDeviceWeight(0.68M, true);
        await shown.WaitAsync(TimeSpan.FromSeconds(2));
        var committed = await page.Answer;
        Check(committed == sixHundredths && !IsModalOpen, "Stable 0.06 lb closes automatically and repeated readings cannot replace it");
        Check(timer.Elapsed < TimeSpan.FromMilliseconds(500), "Stable weight completion has no deliberate delay");
        // 0.06 × 0.99 = 0.0594, which rounds to 0.06 at two places.
        Check(Pos01Calculator.Numeric(page.UnitPrice * 0.06M, 2) == 0.06M, "0.06 lb at 0.99 per lb totals 0.06");
        sampleSale.Text += "\nBANANA YELLOW    0.0600 lb    $0.06";
        await Task.Delay(80);
        await Capture(folder, "accepted.png");

        // The reader already returns 0.68, so the dialog completes on open with no SetDeviceWeight
        // call.
        var ready = new WeightEntryPage("Already stable", plan, null, 0, () => 0.68M);
        await ShowDialogAsync(ready).WaitAsync(TimeSpan.FromSeconds(2));
        Check(await ready.Answer == 0.68M, "A usable reading already present when the dialog opens completes immediately");

        liveReading = null;
        var tare = new WeightEntryPage("Container tare", plan, null, 0.02M, () => liveReading);
        var tareShown = ShowDialogAsync(tare);
        await Task.Delay(80);
        tare.SetDeviceWeight(0.02M, true);
        Check(!tare.Answer.IsCompleted, "Gross equal to tare cannot create a sale quantity");
        tare.SetDeviceWeight(0.01M, true);
        Check(!tare.Answer.IsCompleted, "Gross below tare cannot create a sale quantity");
        liveReading = 0.06M;
        tare.SetDeviceWeight(liveReading, true);
        await tareShown.WaitAsync(TimeSpan.FromSeconds(2));
        // The 0.06 gross minus the 0.02 tare gives 0.04. A gross reading of 0.02 or 0.01 must not
        // commit.
        Check(await tare.Answer == 0.04M, "Automatic acceptance preserves container tare");

        var priced = new WeightEntryPage("Requested price", PosWeightEntry.Plan(0, 2, true, maximumWeight, 0), null, 0, () => liveReading);
        var pricedShown = ShowDialogAsync(priced);
        await Task.Delay(80);
        Check(!priced.Answer.IsCompleted, "Stable weight waits for a required price");
        var editPrice = await Edit(priced, "Change Price");
        priced.SetDeviceWeight(0.68M, true);
        Check(!priced.Answer.IsCompleted, "Live weight cannot close a price editor");
        liveReading = 0.68M;
        // Keys 9, 9 and Enter set the unit price to 0.99. Only after that may the live 0.68
        // complete the entry.
        Enter(editPrice, "99");
        await pricedShown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await priced.Answer == 0.68M && priced.PriceChanged && priced.UnitPrice == 0.99M,
            "Entering the price resumes automatic live weight acceptance");

        liveReading = null;
        var manual = new WeightEntryPage("Manual override", plan, null, 0, () => liveReading);
        var manualShown = ShowDialogAsync(manual);
        await Task.Delay(80);
        var editWeight = await Edit(manual, "Change Weight");
        liveReading = 0.68M;
        manual.SetDeviceWeight(liveReading, true);
        Check(!manual.Answer.IsCompleted, "Live reading cannot close the manual weight editor");
        // Keys 1, 2, 5 and Enter give a manual weight of 1.25. After a manual entry, live readings
        // are ignored and Choose is required.
        Enter(editWeight, "125");
        await Task.Delay(80);
        manual.SetDeviceWeight(liveReading, true);
        Check(!manual.Answer.IsCompleted && Choose(manual).IsVisible, "Manual override keeps Choose and ignores live readings");
        Click(manual, "Choose");
        await manualShown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await manual.Answer == 1.25M, "Manual confirmation keeps the entered weight");

        // There is no reader here, so only the typed 0.5000 and Choose can finish the entry.
        var manualOnly = new WeightEntryPage("No scale", PosWeightEntry.Plan(0, 0, false, maximumWeight, 0), null, 0, null);
        var manualOnlyShown = ShowDialogAsync(manualOnly);
        await Task.Delay(80);
        Descendants(manualOnly).OfType<Entry>().Single().Text = "0.5000";
        Check(!manualOnly.Answer.IsCompleted && Choose(manualOnly).IsVisible, "Stations without scales retain explicit manual confirmation");
        Click(manualOnly, "Choose");
        await manualOnlyShown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await manualOnly.Answer == 0.5M, "Manual-only weight remains usable");
        Check(page.AcceptedLiveWeight && ready.AcceptedLiveWeight && priced.AcceptedLiveWeight && !manual.AcceptedLiveWeight && !manualOnly.AcceptedLiveWeight,
            "Confirmation sound can distinguish automatic readings from manual entries");

        liveReading = null;
        var cancelled = new WeightEntryPage("Cancel", plan, null, 0, () => liveReading);
        var cancelledShown = ShowDialogAsync(cancelled);
        await Task.Delay(80);
        Click(cancelled, "Exit");
        await cancelledShown;
        liveReading = 0.68M;
        // The reading arrives after Exit. The answer must stay null.
        cancelled.SetDeviceWeight(liveReading, true);
        Check(!(await cancelled.Answer).HasValue, "Exit prevents any later stable reading from adding the item");
        Check(!cancelled.AcceptedLiveWeight, "Cancelled scale entry cannot trigger confirmation sound");

        var now = DateTimeOffset.UtcNow;
        var firm = new PosSerialWeightMailbox(true);
        var settling = new WeightEntryPage("CAS stability", plan, null, 0, () =>
        {
            var reading = firm.Read();
            return reading is not null && reading.IsUsable(now) ? reading.Gross : null;
        });
        var settlingShown = ShowDialogAsync(settling);
        await Task.Delay(80);
        void Cas(decimal gross, PosScaleReadingState state = PosScaleReadingState.Stable)
        {
            // Each simulated reply advances the clock by 400 ms, so readings stay fresh for
            // IsUsable.
            now = now.AddMilliseconds(400);
            firm.Receive(new PosSerialEvent(PosSerialEventKind.Weight, "", gross) { State = state }, now);
            var reading = firm.Read()!;
            settling.SetDeviceWeight(reading.Gross, reading.IsUsable(now), reading.StabilityConfirmed ? null : "Waiting for steady weight");
        }
        // Two equal replies are not enough. A Motion reply, or a change from 0.68 to 0.70,
        // restarts the count, so only the third consecutive 0.70 completes the dialog.
        Cas(0.68M);
        Cas(0.68M);
        Check(!settling.Answer.IsCompleted, "The actual weight dialog waits for more than two equal CAS replies");
        Cas(0.68M, PosScaleReadingState.InMotion);
        Cas(0.68M);
        Cas(0.68M);
        Cas(0.70M);
        Cas(0.70M);
        Check(!settling.Answer.IsCompleted, "CAS motion and a changed value restart confirmation inside the actual dialog");
        Cas(0.70M);
        await settlingShown.WaitAsync(TimeSpan.FromSeconds(2));
        Check(await settling.Answer == 0.70M && settling.AcceptedLiveWeight,
            "A firm CAS reading automatically completes the dialog once and qualifies for the confirmation sound");
    }

    private async Task Capture(string folder, string name)
    {
#if WINDOWS
        if (Handler?.PlatformView is not UIElement root)
            throw new InvalidOperationException("Preview not ready.");
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(root);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
#endif
        using var output = File.Create(Path.Combine(folder, name));
#if WINDOWS
        using var stream = output.AsRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
#endif
        // RenderTargetBitmap returns premultiplied BGRA8 pixels, so the encoder is told that
        // format. The image is written at 96 DPI.
#if WINDOWS
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight,
            96, 96, pixels);
        await encoder.FlushAsync();
#endif
    }

    private Task VerifyHeader(string folder)
        => Pos01Page.LayoutSmoke(Window, Check, folder);
}
