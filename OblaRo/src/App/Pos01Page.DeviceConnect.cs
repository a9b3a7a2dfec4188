using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using WinRT;
#endif
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private async Task ConnectDevicesAsync(bool reconnect)
    {
        // Returns without touching device state when the page is a kiosk, is not commercial, has
        // no serial input configuration or is no longer active, so the caller needs no guard of
        // its own.
        if (Kiosk || !Commercial || posInstallation?.SerialInput is not { } installation || !active) return;
        // Connects are serialized through deviceLifecycle, so an overlapping call waits here
        // rather than disposing the same serialDevices twice.
        await deviceLifecycle.WaitAsync();
        try
        {
            // Re-checked after the wait because the page may have gone inactive or another call
            // may have connected while this one was queued; without reconnect, an existing
            // connection is kept as it is.
            if (!active || serialDevices != null && !reconnect) return;
            // Each connect attempt gets a new generation number.
            var generation = ++deviceGeneration;
            if (serialDevices != null)
            {
                var old = serialDevices;
                // The field is cleared before the await so that nothing running during the dispose
                // can still reach the old connection through serialDevices.
                serialDevices = null;
                await old.DisposeAsync();
            }

            // The main mailbox follows the first scale input, or the first scanner when there is
            // no scale; with neither, input is null and the mailbox is built with false.
            var input = installation.Inputs.FirstOrDefault(x => x.Role == PosSerialRole.Scale) ?? installation.Inputs.FirstOrDefault(x => x.Role == PosSerialRole.Scanner);
            var readings = new PosSerialWeightMailbox(input?.Protocol == PosSerialProtocol.Legacy);
            weightMailbox = readings;
            // One mailbox per port name, so several inputs sharing a port share one mailbox, which
            // uses Secure50 handling if any input on that port does.
            deviceWeightReadings = installation.Inputs.GroupBy(x => x.Port.PortName).ToDictionary(x => x.Key,
                x => new PosSerialWeightMailbox(x.Any(input => input.Protocol == PosSerialProtocol.Legacy)));
            // Codes, states and availability from the previous connection are dropped so that the
            // new devices start from empty.
            serialCodes.Clear();
            deviceStates.Clear();
            deviceAvailability.Clear();
            deviceConfigurationError = installation.Unsupported != null;
            // The dispose above can yield, so the page may have gone inactive in the meantime;
            // returning here leaves serialDevices null, and the finally block still refreshes the
            // display and releases the lock.
            if (!active) return;
            // An unsupported configuration message takes priority; with no inputs the till works
            // on manual weight only.
            deviceMessage = installation.Unsupported ?? (installation.Inputs.Count == 0 ? "Manual weight" : "Connecting scanner / scale…");
            serialDevices = new(installation, SerialEventHandler(installation, readings, deviceWeightReadings, generation),
                SerialStateHandler(installation, readings, deviceWeightReadings, generation));
            // The timer is created once and reused across reconnects, ticking every 200 ms.
            weightTimer ??= Dispatcher.CreateTimer();
            weightTimer.Interval = TimeSpan.FromMilliseconds(200);
            // Removing the handler before adding it keeps WeightTick attached exactly once however
            // many times this runs.
            weightTimer.Tick -= WeightTick;
            weightTimer.Tick += WeightTick;
            RefreshScaleInputScope();
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or ArgumentException)
        {
            deviceMessage = UserFacingMessages.Text(error.Message);
            deviceConfigurationError = true;
            // The null check is needed because the failure can happen before the first mailbox was
            // assigned.
            weightMailbox?.Clear();
        }
        finally
        {
            // Runs on every path, including the early returns, so the display always matches the
            // state left behind and the lock is always released.
            UpdateDeviceDisplay();
            deviceLifecycle.Release();
        }
    }

    internal static async Task CaptureCartDismissPreviewAsync(string folder, Microsoft.Maui.Controls.Window owner)
    {
        // Refuses to run unless the process was started with the preview flag, because this method
        // swaps the window's page for a test page.
        if (!Environment.GetCommandLineArgs().Contains("--cart-dismiss-preview"))
            throw new InvalidOperationException("Cart dismissal verification requires the isolated preview flag.");
        Directory.CreateDirectory(folder);
        // The window's current page is kept so the finally block can put it back, whether the
        // checks pass or fail.
        var previous = owner.Page;
        var page = new Pos01Page(new CashierIdentity(1, "DISMISS TEST", 0), 1, "cart-dismiss-preview", () => { }, null, null, null) { layoutPreview = true };
        var checks = new List<string>();
        // stage holds the name of the last check attempted and is written to error.json when a
        // check fails.
        var stage = "create";
        object? diagnostics = null;
        var selects = 0;
        var voids = 0;
        var prices = 0;
        var quantities = 0;
        var outsideClicks = 0;

        // A check that fails throws with its own name, which ends the run at the first failure;
        // passing checks are appended to the list in order.
        void Check(bool passed, string name)
        {
            stage = name;
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        static void InvokeGesture(CartSwipeRow row, string name, object[] arguments) =>
            typeof(CartSwipeRow).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(row, arguments);
        // A full-width drag in the given direction: right (1) opens Void, left (-1) opens Price and
        // Quantity.
        static void RevealRow(CartSwipeRow row, int direction)
        {
            InvokeGesture(row, "Begin", []);
            InvokeGesture(row, "Move", [direction * 200d, 0d]);
            InvokeGesture(row, "End", []);
        }
        static IEnumerable<View> RowActions(CartSwipeRow row) => DescendantViews(row);

        try
        {
            try
            {
                owner.Page = page;
                // The delay gives the new page time to be hosted and laid out before its state is
                // rewritten.
                await Task.Delay(400);
                page.UnbindKeyboard();
                // Bumping the request count while clearing the cart viewport fields leaves only
                // the synthetic rows for the dismissal logic to find.
                page.cartScrollRequest++;
                page.cartScroll = null;
                page.cartTable = null;
                page.queuedCartViewport = null;
                page.active = true;

                var firstContent = new Grid { HeightRequest = 64 };
                firstContent.Add(new Label { Text = "SYNTHETIC ITEM · SWIPE ACTION TEST", TextColor = Colors.White, VerticalOptions = LayoutOptions.Center });
                var first = new CartSwipeRow(firstContent, Colors.DarkSlateGray, () => selects++, () => voids++, () => prices++, () => quantities++, null, null, null);
                var secondContent = new Grid { HeightRequest = 64 };
                secondContent.Add(new Label { Text = "SECOND SYNTHETIC ROW", TextColor = Colors.White, VerticalOptions = LayoutOptions.Center });
                var second = new CartSwipeRow(secondContent, Colors.DarkSlateGray, () => selects++, () => voids++, () => prices++, () => quantities++, null, null, null);
                var outside = new Button { Text = "Other control · no sale", HeightRequest = 60 };
                outside.Clicked += (_, _) => outsideClicks++;

                var scene = new Grid { Padding = 24, RowSpacing = 16, BackgroundColor = Colors.Black };
                scene.RowDefinitions.Add(new RowDefinition(Microsoft.Maui.GridLength.Auto));
                scene.RowDefinitions.Add(new RowDefinition(Microsoft.Maui.GridLength.Auto));
                scene.RowDefinitions.Add(new RowDefinition(Microsoft.Maui.GridLength.Auto));
                scene.RowDefinitions.Add(new RowDefinition(Microsoft.Maui.GridLength.Star));
                scene.Add(first);
                scene.Add(second, 0, 1);
                scene.Add(outside, 0, 2);
                page.root = scene;
                page.swipeRows.Clear();
                page.swipeRows.Add(1, first);
                page.swipeRows.Add(2, second);
                page.SetScene(scene);
                page.AttachCartDismiss();
                await Task.Delay(160);

                // The native root element is the one the dismiss observer is expected to attach
                // to, and every later press is given in its coordinates.
#if WINDOWS
                var native = (Microsoft.UI.Xaml.UIElement)scene.Handler!.PlatformView!;
                native.UpdateLayout();
                Check(page.cartDismissRoot == native, "Native root observer attaches to the isolated page");
#endif
                Check(page.swipeRows.Count == 2 && page.swipeRows.TryGetValue(1, out var registered) && registered == first, "Synthetic rows remain registered after retiring the original POS viewport");
                RevealRow(first, 1);
                Check(first.HasRevealedActions && voids == 0, "Swiping right only reveals Void");
#if WINDOWS
                PressOn(page, native, first);
#endif
                Check(first.HasRevealedActions, "Root observer preserves the opened row's own pointer event");
                // A snapshot of page and row state taken before the first outside press, so
                // error.json shows the hit geometry if a later check fails.
#if WINDOWS
                diagnostics = new
                {
                    Active = page.active,
                    Hosted = page.Window?.Page == page,
                    Observed = page.cartDismissRoot == native,
                    Rows = page.swipeRows.Count,
                    Registered = page.swipeRows.TryGetValue(1, out var current) && current == first,
                    Revealed = first.HasRevealedActions,
                    Swiping = first.IsSwiping,
                    OutsideInsideRow = first.ContainsNativeInteraction(native, PointIn(native, outside, 0.5), outside.Handler!.PlatformView as Microsoft.UI.Xaml.DependencyObject),
                    RowBounds = BoundsIn(native, first),
                    OutsideBounds = BoundsIn(native, outside),
                    OutsidePoint = PointIn(native, outside, 0.5)
                };
                PressOutside(page, native, outside);
#endif
                Check(!first.HasRevealedActions && voids == 0, "Outside press closes Void without invoking it");
                ((IButtonController)outside).SendClicked();
                Check(outsideClicks == 1, "Outside control keeps its own click action");
                RevealRow(first, -1);
                Check(first.HasRevealedActions, "Swiping left reveals Price and Quantity");
#if WINDOWS
                PressOn(page, native, second);
#endif
                Check(!first.HasRevealedActions, "Touching another row closes the previous tray");
                RevealRow(first, 1);
                // The point (4, 4) lies within the scene's 24-unit padding, so it hits blank page
                // space and no row.
#if WINDOWS
                page.DismissCartRowsOutside(native, new Windows.Foundation.Point(4, 4), native);
#endif
                Check(!first.HasRevealedActions && voids == 0, "Blank page space closes the tray without a sale action");

                foreach (var (name, direction) in new[] { ("Void item", 1), ("Edit price $$$", -1), ("Edit quantity", -1) })
                {
                    RevealRow(first, direction);
#if WINDOWS
                    native.UpdateLayout();
#endif
                    var button = RowActions(first).OfType<Button>().Single(x => SemanticProperties.GetDescription(x) == name);
#if WINDOWS
                    PressOn(page, native, button);
#endif
                    Check(first.HasRevealedActions, $"Pointer on action remains available until Clicked: {name}");
                    ((IButtonController)button).SendClicked();
                    Check(!first.HasRevealedActions, $"Action closes its own tray: {name}");
                }

                // Each action button was clicked once in the loop above, so each counter should be
                // exactly 1.
                Check(voids == 1 && prices == 1 && quantities == 1, "Each explicit action invokes exactly one synthetic callback");
                InvokeGesture(first, "Begin", []);
                InvokeGesture(first, "Move", [70d, 0d]);
#if WINDOWS
                PressOutside(page, native, outside);
#endif
                Check(first.HasRevealedActions && first.IsSwiping, "Outside observation does not cancel an active opening gesture");
                InvokeGesture(first, "End", []);
#if WINDOWS
                PressOutside(page, native, outside);
#endif
                Check(!first.HasRevealedActions, "Completed gesture can be dismissed by the next outside interaction");
                RevealRow(first, 1);
                InvokeGesture(first, "Begin", []);
                InvokeGesture(first, "End", []);
                Check(!first.HasRevealedActions && selects > 0, "Simple front-row press and release selects and closes without voiding");
                RevealRow(first, 1);
                // With the page inactive, an outside press must leave the tray open.
                page.active = false;
#if WINDOWS
                PressOutside(page, native, outside);
#endif
                Check(first.HasRevealedActions, "Inactive page ignores stale input");
                page.active = true;
                page.DetachCartDismiss();
#if WINDOWS
                PressOutside(page, native, outside);
                Check(first.HasRevealedActions && page.cartDismissRoot == null && page.cartDismissView == null, "Detach removes both native observation and managed root references");
#endif
                page.AttachCartDismiss();
                // The second attach must not add a second observer; the check that follows expects
                // a single dismissal.
                page.AttachCartDismiss();
#if WINDOWS
                PressOutside(page, native, outside);
                Check(!first.HasRevealedActions && page.cartDismissRoot == native, "Repeated attachment remains idempotent and dismissal works");
#endif
                page.DetachCartDismiss();

                var rebuilt = new Grid { BackgroundColor = Colors.Black };
                page.SetScene(rebuilt);
                // The old scene is placed inside a new root grid, so its native element stays
                // alive but is no longer the observed root.
                rebuilt.Add(scene);
                page.root = rebuilt;
                page.AttachCartDismiss();
                await Task.Delay(120);
                RevealRow(first, 1);
                // An event reported against the previous root must be ignored once the page has a
                // new root.
#if WINDOWS
                page.DismissCartRowsOutside(native, new Windows.Foundation.Point(0, 0), native);
                Check(first.HasRevealedActions && page.cartDismissRoot != native, "Rebuilt page ignores an event from its previous root");
                var rebuiltRoot = (Microsoft.UI.Xaml.UIElement)rebuilt.Handler!.PlatformView!;
                var outsideView = (Microsoft.UI.Xaml.FrameworkElement)outside.Handler!.PlatformView!;
#endif
                // The press point is converted into the new root's coordinates, 4 units inside the
                // outside button.
#if WINDOWS
                var position = outsideView.TransformToVisual(rebuiltRoot).TransformPoint(new Windows.Foundation.Point(4, 4));
                page.DismissCartRowsOutside(rebuiltRoot, position, outsideView);
#endif
                Check(!first.HasRevealedActions, "Rebuilt root closes the existing tray through its new observer");
                Check(voids == 1 && prices == 1 && quantities == 1, "Dismissal and rebuild never create extra item actions");

#if WINDOWS
                await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)page.Handler!.PlatformView!, folder, "cart-dismiss.png");
#endif
                await File.WriteAllTextAsync(Path.Combine(folder, "results.json"), JsonSerializer.Serialize(new
                {
                    Passed = true,
                    Checks = checks,
                    Voids = voids,
                    Prices = prices,
                    Quantities = quantities,
                    TouchInjected = false,
                    DeviceInput = false,
                    ProductionSale = false,
                    Coverage = "Native hit geometry and production dismissal dispatch; synthetic gesture and button callbacks"
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "error.json"), JsonSerializer.Serialize(new
                {
                    Passed = false,
                    Stage = stage,
                    Error = error.GetType().Name,
                    Checks = checks,
                    Diagnostics = diagnostics,
                    TouchInjected = false,
                    ProductionSale = false
                }, new JsonSerializerOptions { WriteIndented = true }));
                // The error file is written first and the exception is then rethrown, so the
                // caller still sees the failure.
                throw;
            }
        }
        finally
        {
            // Cleanup runs on success and failure alike: the test page is made inactive and
            // detached before the original page is restored.
            page.active = false;
            page.DetachCartDismiss();
            owner.Page = previous;
        }
    }
}
