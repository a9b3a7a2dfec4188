#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
#endif
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.CompilerServices;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
#endif
using System.Threading.Channels;
#if WINDOWS
using Windows.Graphics.Imaging;
#endif
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Runs the sale screen once per window size and writes JSON bounds and a PNG per size into
    /// folder; check receives each pass or fail with its message. The owner's original page is
    /// always restored in the finally block, even when a step throws.
    /// </summary>
    internal static async Task LayoutSmoke(Microsoft.Maui.Controls.Window owner, Action<bool, string> check, string folder)
    {
        var ownerPage = owner.Page;
        var layouts = new List<object>();
        try
        {
            // The last entry has zero width and height and uses the full-screen presenter instead
            // of a resize, so its files are named with 0, e.g. "bottom-0.json" and "header-0.png".
            foreach (var (width, height, maximize) in new (int Width, int Height, bool Maximize)[] { (1024, 768, false), (1920, 1080, false), (2560, 1440, false), (1366, 768, false), (0, 0, true) })
            {
                var preview = new Pos01Page(new CashierIdentity(1, "USER", 0), 1, "layout-only", () => { }, null, null, null) { layoutPreview = true };
                var sample = SaleSnapshot.Create(1, 1, new(6, 4, 0, 0, 0));
                preview.session = new(new AgePreviewStore(sample), sample, null, null, 0m, null);
                preview.stationHealth[0] = new StationHealth("Online", "Sample internet status", StationHealthTone.Good);
                preview.stationHealth[1] = new StationHealth("Active", "Sample synchronization status", StationHealthTone.Good);
                preview.stationHealth[2] = new StationHealth("No paper", "Sample printer status", StationHealthTone.Error);
                preview.stationHealth[4] = new StationHealth("Disconnected", "Sample scanner/scale status", StationHealthTone.Error);
                preview.stationHealth[5] = new StationHealth("Connected", "Sample scale status", StationHealthTone.Good);
                preview.stationHealth[6] = new StationHealth("Unavailable", "Sample fingerprint status", StationHealthTone.Error);
                string[] sampleMenu = ["GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING", "GROCERY TAX", "PRODUCE LIST", "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL", "MODELO", "STELLA", "FRUIT"];
                preview.menuItems = [.. sampleMenu.Select((name, i) => new PosMenu(i + 1, name, "", 0, i % 10, 0, false, "", 0, false))];
                owner.Page = preview;
#if WINDOWS
                var appWindow = ((Microsoft.Maui.Controls.Element)owner).Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (appWindow != null)
                {
                    appWindow.AppWindow.SetPresenter(maximize ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
                    if (!maximize) appWindow.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
                }
#endif
                // The delays give the window time to apply the new size and lay out before Render
                // and the measurements read ActualWidth and ActualHeight.
                await Task.Delay(800);
                preview.Render();
                await Task.Delay(100);
                check(preview.root.Children.Count >= 3, $"Synthetic sale layout is ready before header measurements at {width}");
                // Makes the preview ignore input so clicks during the run cannot change the
                // measured layout.
                preview.root.InputTransparent = true;
                // All bounds are taken relative to this native root, so the JSON values and the
                // checks share one coordinate space.
#if WINDOWS
                var nativeRoot = (UIElement)preview.Handler!.PlatformView!;
                nativeRoot.UpdateLayout();
#endif
                Rect GroupBounds(View target)
                {
                    // A view with no native FrameworkElement yet measures as Rect.Zero, and that
                    // empty rectangle then flows into the checks.
#if WINDOWS
                    if (target.Handler?.PlatformView is not FrameworkElement element) return Rect.Zero;
                    var bounds = element.TransformToVisual(nativeRoot).TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                    return new(bounds.X, bounds.Y, bounds.Width, bounds.Height);
#else
                    // Without the native tree, X/Y and translations are summed up to the page, as
                    // PosAlaCartePlacement does.
                    if (target.Width <= 0 || target.Height <= 0) return Rect.Zero;
                    double x = 0, y = 0;
                    for (Element? node = target; node is not null && node != preview; node = node.Parent)
                        if (node is VisualElement visual) { x += visual.X + visual.TranslationX; y += visual.Y + visual.TranslationY; }
                    return new(x, y, target.Width, target.Height);
#endif
                }
                var frame = GroupBounds((View)preview.root.Children[0]);
                var categories = GroupBounds(preview.categoryPanel);
                var headerButtons = ((Grid)preview.ordinaryToolsHeader).Children.Cast<GlossyButton>().Select(GroupBounds).ToArray();
                var header = (Grid)preview.ordinaryToolsHeader;
                var headerFrame = (Grid)header.Parent;
                var normalRight = (View)preview.normalRight.Parent;
                var main = GroupBounds((View)preview.root.Children[1]);
                var status = GroupBounds((View)preview.root.Children[2]);
                var fingerprint = Rect.Zero;
                // When the panel is null this records an empty array, which matches the check
                // below that expects no indicators on the sale screen.
                var stationIndicators = (preview.stationStatusPanel?.StatusButtons ?? Array.Empty<Button>()).Select(button => new { button.Text, Bounds = GroupBounds(button) }).ToArray();
                var normalButtons = EnumerateVisualTree(preview.normalRight).OfType<GlossyButton>().Where(x => x.Caption is "00" or "0" or "Enter" or "Point Reward" or "On Account" or "ORDER").Select(x => new { x.Caption, Bounds = GroupBounds(x) }).ToArray();
                // Persist this main-screen shell under every aspect ratio for independent review mapping.
                var screenJson = Path.Combine(folder, "bottom-" + width + ".json");
                var screenGroups = new { shellHeight = preview.Height, main, status, fingerprint, stationIndicators, normal = GroupBounds(normalRight), dialog = GroupBounds(preview.normalRight), normalButtons };
                await File.WriteAllTextAsync(screenJson, JsonSerializer.Serialize(screenGroups, new JsonSerializerOptions { WriteIndented = true }));
                layouts.Add(new { Width = width, Height = height, frame, categories, options = headerButtons, normal = GroupBounds(normalRight),
                    normalLayout = normalRight.Bounds, categoryLayout = preview.categoryPanel.Bounds,
                    headerGroup = header.Bounds, visibleFrame = headerFrame.Bounds,
                    buttonWidth = header.WidthRequest, columnWidth = headerFrame.ColumnDefinitions[2].Width.Value });
                // The whole list gathered so far is rewritten on every pass, so if a later size
                // fails the file still holds the sizes already measured.
                var json = Path.Combine(folder, "header-bounds.json");
                await File.WriteAllTextAsync(json, JsonSerializer.Serialize(layouts, new JsonSerializerOptions { WriteIndented = true }));
#if WINDOWS
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(nativeRoot);
                using (var stream = File.Create(Path.Combine(folder, "header-" + width + ".png")))
                using (var randomStream = stream.AsRandomAccessStream())
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, randomStream);
                    var pixels = await bitmap.GetPixelsAsync();
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
                    await encoder.FlushAsync();
                }
#endif
                check(preview.stationStatusPanel == null && !EnumerateVisualTree(preview.root).OfType<PosStationStatusPanel>().Any(), "Device indicators are absent from the main sale screen at " + width);
                // The one-pixel slack allows for sub-pixel rounding at the edges; for example a
                // bottom of 900.6 against a main bottom of 900 still passes.
                check(fingerprint.Bottom <= main.Bottom + 1 && GroupBounds(normalRight).Bottom <= main.Bottom + 1 && normalButtons.All(button => button.Bounds.Bottom <= main.Bottom + 1), "Fingerprint and bottom buttons stay within the main workspace at " + width);
                check(main.Bottom < status.Top && status.Bottom <= preview.Height - preview.root.Padding.Bottom + 1, "Main workspace and footer fit without overlap at " + width);
                check(headerButtons.All(button => button.Left >= frame.X - 1 && button.Right <= frame.X + frame.Width + 1 && button.Top >= frame.Y - 1 && button.Bottom <= frame.Y + frame.Height + 1), "Header buttons stay within the actual POS frame at " + width);
                // Options is the first header child, and its left edge may differ from the menu
                // panel's left edge by at most 4 pixels.
                check(Math.Abs(headerButtons[0].Left - categories.Left) <= 4, "Options aligns with the actual menu panel at " + width);
                // The widest and narrowest header button must differ by less than 2 pixels, and so
                // must the tallest and shortest.
                check(headerButtons.Max(button => button.Width) - headerButtons.Min(button => button.Width) < 2 && headerButtons.Max(button => button.Height) - headerButtons.Min(button => button.Height) < 2, "Actual POS header buttons have equal sizes at " + width);
                // Each pass writes the same state text into slots 6 and 4. The footer top must
                // stay within 1 pixel of the value measured before these updates, so varying text
                // lengths must not move it.
                foreach (var state in new[] { "Ready", "Disabled", "Unavailable", "Disconnected" })
                {
                    preview.SetStationHealth(6, new StationHealth(state, "Synthetic state", StationHealthTone.Error));
                    preview.SetStationHealth(4, new StationHealth(state, "Synthetic state", StationHealthTone.Error));
                    await Task.Delay(80);
                    check(preview.stationStatusPanel == null
                        && Math.Abs(GroupBounds((View)preview.root.Children[2]).Top - status.Top) < 1, $"Status text keeps a fixed panel and footer: {state} at {width}");
                }
                var soakArgument = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--layout-soak-seconds="));
                // The soak only runs on the 1024 pass, and only when the argument parses as an
                // integer. The count is clamped to 0..120, so a negative value runs no cycles and
                // anything above 120 runs for about two minutes.
                if (width == 1024 && int.TryParse(soakArgument?["--layout-soak-seconds=".Length..], out var soakSeconds))
                {
                    for (var second = 0; second < Math.Clamp(soakSeconds, 0, 120); second++)
                    {
                        // Even seconds set the error states and odd seconds set the ready states,
                        // so the footer switches between them once per second.
                        preview.SetStationHealth(6, second % 2 == 0
                            ? new StationHealth("Unavailable", "Synthetic communication error", StationHealthTone.Error)
                            : new StationHealth("Ready", "Synthetic ready state", StationHealthTone.Good));
                        preview.SetStationHealth(4, second % 2 == 0
                            ? new StationHealth("Disconnected", "Synthetic scanner error", StationHealthTone.Error)
                            : new StationHealth("Connected", "Synthetic scanner ready", StationHealthTone.Good));
                        await Task.Delay(1000);
                    }
                    check(preview.Handler != null, "The real POS remains mounted during repeated health-state updates");
                }
            }
        }
        finally { owner.Page = ownerPage; }
    }
}
