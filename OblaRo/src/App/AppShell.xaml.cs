#if WINDOWS
using Microsoft.UI.Windowing;
#endif
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
#if WINDOWS
using Windows.Graphics;
#endif

namespace OblaRo.App;

public partial class AppShell : Shell {
    public AppShell() => InitializeComponent();
}

/// <summary>
/// Contrast helpers that choose text colours meeting a 4.5:1 contrast ratio against a surface,
/// using relative luminance with sRGB linearisation.
/// </summary>
internal static class AppearanceContrast {
    internal static double Ratio(Color ink, Color surface) {
        // Channel values are 0..1; values at or below 0.04045 are on the linear segment of the
        // sRGB curve, higher values are gamma-expanded.
        double Linear(double c) => c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4);
        double Luminance(Color c) => .2126 * Linear(c.Red) + .7152 * Linear(c.Green) + .0722 * Linear(c.Blue);
        // The ink is first composited over the surface, so a translucent ink is measured as it
        // actually appears.
        double l1 = Luminance(Over(ink, surface)), l2 = Luminance(surface);
        // The 0.05 offsets keep the ratio finite for pure black; black on white gives (1 + .05) /
        // (0 + .05) = 21, and identical colours give 1.
        return (Math.Max(l1, l2) + .05) / (Math.Min(l1, l2) + .05);
    }
    /// <summary>
    /// Alpha blend of ink over an opaque surface; at alpha 0.5, red 1 over red 0 gives red 0.5. The
    /// surface alpha is ignored and the result is opaque.
    /// </summary>
    internal static Color Over(Color ink, Color surface) =>
        ink.Alpha >= 1 ? ink : new Color(
            ink.Red * ink.Alpha + surface.Red * (1 - ink.Alpha),
            ink.Green * ink.Alpha + surface.Green * (1 - ink.Alpha),
            ink.Blue * ink.Alpha + surface.Blue * (1 - ink.Alpha));
    /// <summary>
    /// Ink is scored by its worse ratio against both ends of a gradient (top and bottom), so it
    /// stays readable across the whole surface.
    /// </summary>
    internal static Color Readable(Color ink, Color top, Color bottom, Color preferred) {
        double Score(Color i) => Math.Min(Ratio(i, top), Ratio(i, bottom));
        // A fully transparent ink is returned unchanged, since hidden text is not adjusted.
        if (ink is not null && ink.Alpha == 0) return ink;
        // A null ink falls back to the preferred colour before scoring.
        ink ??= preferred;
        if (Score(ink) >= 4.5) return ink;
        // Reddish inks try a dark then a light red replacement so the colour's meaning survives;
        // the first one that reaches 4.5 wins.
        if (ink.Red > ink.Green * 1.3 && ink.Red > ink.Blue * 1.15)
            foreach (string c in new[] { "#AD263D", "#FFA8B0" }) { var d = Color.FromArgb(c); if (Score(d) >= 4.5) return d; }
        // Greenish inks try a dark then a light green replacement in the same way.
        if (ink.Green > ink.Red * 1.3 && ink.Green > ink.Blue * .9)
            foreach (string c in new[] { "#126E49", "#7BE0B5" }) { var d = Color.FromArgb(c); if (Score(d) >= 4.5) return d; }
        if (Score(preferred) >= 4.5) return preferred;
        // When nothing else reaches 4.5, black or white is chosen, whichever scores higher; ties
        // go to black.
        return Score(Colors.Black) >= Score(Colors.White) ? Colors.Black : Colors.White;
    }
}

/// <summary>
/// Self-test page that drives real pages and dialogs, throws on the first failed check and writes
/// either results.json or error.txt into the output folder, then closes its window.
/// </summary>
internal sealed class AppearanceEffectsPreviewPage : ModalHostPage {
    bool started;
    public AppearanceEffectsPreviewPage() {
        SetScene(new Grid { BackgroundColor = Color.FromArgb(AppAppearance.Current.Background) });
        Loaded += async (_, _) => {
            // Loaded can fire more than once; the flag keeps the test from running twice.
            if (started) return; started = true;
            // Requires an --appearance-output= argument; without it First throws before any output
            // folder exists.
            string folder = Environment.GetCommandLineArgs().First(x => x.StartsWith("--appearance-output=")).Substring("--appearance-output=".Length);
            Directory.CreateDirectory(folder);
            // The window is captured before the run because Run swaps owner.Page, after which this
            // page's Window may no longer point to it.
            Window owner = Window!;
            try {
                await Run(owner, folder);
                string output = Path.Combine(folder, "results.json");
                string body = JsonSerializer.Serialize(new {
                    passed = true,
                    flatEffectsRequested = AppAppearance.FlatColors,
                    nativeControlsRequested = AppAppearance.NativeControls,
                    startupReady = false,
                    loginReady = false,
                    appearanceReady = false,
                    checks
                }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(output, body);
            } catch (Exception error) { await File.WriteAllTextAsync(Path.Combine(folder, "error.txt"), error.ToString()); }
            // The window closes whether the run passed or failed, so an unattended run always
            // ends.
            Application.Current!.CloseWindow(owner);
        };
    }
    readonly List<string> checks = [];
    /// <summary>
    /// Only passed checks are recorded, so results.json lists exactly the checks that succeeded.
    /// </summary>
    void Check(bool passed, string description) {
        if (!passed) throw new InvalidOperationException(description);
        checks.Add(description);
    }
    /// <summary>
    /// Reads a private instance field by name; returns null when the field is missing or when it is
    /// unset, so a null result cannot tell these two apart.
    /// </summary>
    static object? Read(object value, string name) =>
        value.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(value);
    /// <summary>
    /// A GlossyButton must hold exactly one inner Button; Single throws otherwise.
    /// </summary>
    static void Click(GlossyButton button) =>
        ((IButtonController)Tree(button).OfType<Button>().Single()).SendClicked();
    /// <summary>
    /// Depth-first walk that yields the root first, then each child subtree in order.
    /// </summary>
    static IEnumerable<IVisualTreeElement> Tree(IVisualTreeElement root) {
        yield return root;
        foreach (var child in root.GetVisualChildren())
            foreach (var node in Tree(child)) yield return node;
    }
    /// <summary>
    /// Polls every 25 ms for up to 8 seconds, then waits another 200 ms so layout can settle after
    /// the ready condition turns true.
    /// </summary>
    static async Task Until(Func<bool> ready) {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (!ready()) {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Effects preview mounting");
            await Task.Delay(25);
        }
        await Task.Delay(200);
    }

    async Task Run(Window owner, string folder) {
#if WINDOWS
        var native = (Microsoft.UI.Xaml.Window)owner.Handler!.PlatformView!;
#endif
        // A fixed overlapped 1024x768 window keeps screenshots the same size between runs; the
        // delay lets the resize apply.
#if WINDOWS
        native.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        native.AppWindow.Resize(new SizeInt32(1024, 768));
#endif
        await Task.Delay(150);
        // Saved preferences are read before any dialog runs so the run can later prove that
        // preview and Cancel wrote nothing.
        bool originalSetting = Preferences.Default.Get("design-flat-colors", false);
        string originalTheme = Preferences.Default.Get("design-style", "midnight");
        bool originalDim = AppAppearance.DimDialogBackground;
        bool flat = AppAppearance.FlatColors;

        foreach (string id in new[] { "green", "red", "blue", "gold", "slate" }) {
            var pressed = PosButtonFinish.Create(id, null, soft: false, centerLight: false, flatColors: true);
            var idle = PosButtonFinish.Create(id, null, soft: false, centerLight: false, flatColors: false);
            // Under IsSuperLite the idle finish may also be solid, so only the flat finish is
            // required to be a solid brush.
            Check(pressed.Background is SolidColorBrush &&
                (AppAppearance.IsSuperLite || idle.Background is GradientBrush),
                "Both finishes supported: " + id);
            Check(pressed.Foreground.Equals(idle.Foreground), "Text contrast retained: " + id);
        }

        var login = new MainPage();
        await NativePreviewLifecycle.MountAsync(login, () => owner.Page = login, "Effects login");
        await Task.Delay(300);
        if (flat) {
            Check(Read(login, "animationTimer") is null && Read(login, "ambient") is null &&
                Read(login, "atmosphere") is null,
                "Flat login allocates no decorative timer or atmosphere");
            Check(Tree(login).OfType<VisualElement>().All(v => v.Background is not GradientBrush && v.Shadow is null),
                "Flat login has only solid surfaces and no shadows");
        }
        Check(Tree(login).OfType<Image>().Any(i => i.Source is FileImageSource file && file.File == "galaxy_login.png"),
            "Login logo is retained");
        var key = Tree(login).OfType<GlossyButton>().First(b => b.Caption == "7");
        var keyNative = Tree(key).OfType<Button>().Single();
        if (AppAppearance.NativeControls) {
            Check(key.Content is Button && !Tree(key).OfType<Border>().Any() && !Tree(key).OfType<Label>().Any(),
                "Native key has one real button without custom frame or caption overlay");
#if WINDOWS
            Check(keyNative.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button && keyNative.Text == "7",
                "Native key uses the Windows Button and its visible caption");
#endif
            Check(!keyNative.GestureRecognizers.OfType<PointerGestureRecognizer>().Any(),
                "Native key has no custom hover drawing");
        }
        var frame = Tree(key).OfType<Border>().FirstOrDefault();
        Brush? idleStroke = frame?.Stroke;
        ((IButtonController)keyNative).SendPressed();
        key.SetHovered(true);
        // Both the press and the hover must leave the background solid.
        Brush? preservedBackground = frame?.Background;
        if (flat && frame is not null) {
            Check(frame.Opacity == 1 && frame.Stroke == idleStroke &&
                Tree(key).OfType<Grid>().Any(v => v.TranslationY == 2) &&
                keyNative.TranslationY == 0 && frame.Background is SolidColorBrush &&
                frame.Shadow is null,
                "Flat press depresses the caption without moving its hit area or adding shadows");
        }
        ((IButtonController)keyNative).SendReleased();
        key.SetHovered(false);
        if (flat && frame is not null) {
            Check(Tree(key).OfType<VisualElement>().All(v => v.TranslationY == 0), "Flat release restores the idle position");
            var restingBackground = frame.Background;
            key.SetHovered(true);
            Check(frame.Background == restingBackground, "Flat hover keeps the idle background");
            ((IButtonController)keyNative).SendPressed();
            // Disabling a button while it is pressed must not leave the caption offset.
            keyNative.IsEnabled = false;
            Check(Tree(key).OfType<VisualElement>().All(v => v.TranslationY == 0),
                "Disabling a pressed flat button resets its position");
            keyNative.IsEnabled = true;
        }
        // The key is released and re-enabled before the login capture.
#if WINDOWS
        await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)login.Handler!.PlatformView!, folder, "login.png");
#endif

        if (AppAppearance.NativeControls) {
            int clicked = 0;
            string hit = "Native action";
            var button = new PosButton(hit, "green", clicked: () => clicked++);
            Check(button.Content is Button && button.Caption == "Native action",
                "Standard buttons retain their action caption");
            button.Caption = "Updated action";
            button.SetFontSize(22);
            Click(button);
            Check(clicked == 1 && ((Button)button.Content).Text == "Updated action" &&
                ((Button)button.Content).FontSize == 22,
                "Native captions, sizing and click dispatch remain functional");
        }

        var startup = new StartupPage(true);
        if (flat) {
            Check(Read(startup, "sky") is null && Read(startup, "starfield") is null &&
                startup.Content.Background is SolidColorBrush,
                "Flat startup allocates no starfield or gradient");
        }

        await NativePreviewLifecycle.MountAsync(this, () => owner.Page = this, "Effects controls");
        // The dialog runs twice: Cancel must return null, and Apply must return the flipped flat
        // setting together with the changed dimming choice.
        foreach (bool cancel in new[] { true, false }) {
            var dialog = new PosAppearanceDialog();
            var showing = ShowDialogAsync(dialog);
            await Until(() => dialog.IsLoaded);
            var styleButtons = Tree(dialog).OfType<GlossyButton>()
                .Where(b => b.Caption is "Original" or "Flat").ToArray();
            Check(styleButtons.Length == 2, "Exactly Original and Flat style choices: " + cancel);
            var dim = Tree(dialog).OfType<CheckBox>().Single();
            Check(dim.IsChecked == originalDim, "Dimming choice loads saved preference: " + cancel);
            dim.IsChecked = !originalDim;
            // Always picks the style opposite to the current one, so Apply has a real change to
            // report.
            Click(styleButtons.Single(b => b.Caption == (flat ? "Original" : "Flat")));
            await Task.Delay(150);
#if WINDOWS
            if (cancel)
                await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!, folder, "appearance.png");
#endif
            // Inactive duplicates are marked InputTransparent; filtering them out keeps Single
            // from matching two buttons.
            Click(Tree(dialog).OfType<GlossyButton>().Single(b =>
                !b.InputTransparent && b.Caption == (cancel ? "Cancel" : "Apply")));
            await showing.WaitAsync(TimeSpan.FromSeconds(5));
            var answer = await dialog.Answer;
            Check(cancel ? answer is null : answer?.FlatColors == !flat,
                "Choice returns correct cancellation/application: " + cancel);
            if (answer is not null) {
                var saved = new Dictionary<string, object>();
                answer.Save((key, value) => saved[key] = value);
                Check((bool)saved["design-dim-dialog-background"] == !originalDim,
                    "Apply includes the chosen dialog dimming preference");
                Check((bool)saved["design-flat-colors"] == !flat &&
                    (string)saved["design-style"] == answer.Theme.Id,
                    "Applying preserves selected theme and independent effect preference");
            }
        }
        // Even after Apply, the answer is only saved into a local dictionary, so live settings and
        // preferences must still equal the originals.
        Check(originalDim == AppAppearance.DimDialogBackground,
            "Appearance preview and Cancel do not persist dimming");
        Check(originalSetting == Preferences.Default.Get("design-flat-colors", false) &&
            originalTheme == Preferences.Default.Get("design-style", "midnight"),
            "Preview and cancelled choices do not write station preferences");

        if (AppAppearance.NativeControls) {
            var options = new PosOptionsDialog(["Appearance", "Receipt processing", "Pending receipt details"], "Cancel sale");
            Task showing = ShowDialogAsync(options);
            await Until(() => options.IsLoaded);
            GlossyButton[] optionButtons = Tree(options).OfType<GlossyButton>().ToArray();
            // The threshold of 30 expects the full main menu to be built, not only the three
            // listed entries.
            Check(optionButtons.Length >= 30 && optionButtons.All(b => b.Content is Button),
                "Options uses standard native buttons throughout its main menu");
            Check(optionButtons.All(b => !Tree(b).OfType<Border>().Any() && !Tree(b).OfType<Label>().Any()),
                "Options has no custom button frames or caption overlays");
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!, folder, "options.png");
#endif
            Click(optionButtons.Single(b => b.Caption == "Exit"));
            await showing;
            // After a dialog closes, the modal host must drop its modal state and re-enable the
            // working scene.
            Check(!IsModalOpen && IsWorkingSceneEnabled,
                "Native Options restores screen input after closing");

            var progress = new ReceiptProgressDialog(5.25m, false, "ISOLATED PREVIEW");
            Task progressShowing = ShowDialogAsync(progress);
            await Until(() => progress.IsLoaded);
            Check(Tree(progress).OfType<Label>().Any(x => x.Text == "$5.25"),
                "Optional progress shows saved change before processing finishes");
            progress.SetStage("Printing receipt…");
#if WINDOWS
            await AgeVerificationPreviewPage.CaptureElement((Microsoft.UI.Xaml.UIElement)Handler!.PlatformView!, folder, "receipt-progress.png");
#endif
            await progress.FinishAsync();
            await progressShowing;
            Check(!IsModalOpen && IsWorkingSceneEnabled,
                "Receipt progress restores input before completion or printer error");
        }

        var ordinary = new PosChoiceDialog("Sample", "No sale or device access", ["OK"], cancel: "OK");
        Task ordinaryShowing = ShowDialogAsync(ordinary);
        await Until(() => ordinary.IsLoaded);
        if (flat) {
            Check(Tree(ordinary).OfType<VisualElement>().All(v =>
                v.Background is not GradientBrush && v.Shadow is null) &&
                !Tree(ordinary).OfType<GraphicsView>().Any(),
                "Flat operation dialog has no glow gradient or shadow");
        }
        Click(Tree(ordinary).OfType<GlossyButton>().Single(b => b.Caption == "OK"));
        await ordinaryShowing;
    }
}

/// <summary>
/// Base page that wraps its content in a ReactControlSurface; once the page has disappeared, the
/// surface is disposed and later appearances show the native fallback instead of rebuilding it.
/// </summary>
public class AppearancePage : ContentPage {
    ReactControlSurface? setupPresentation;
    bool setupActive;
    bool setupRetired;

    protected void SetAppearanceContent(View content) {
        AppAppearance.Apply(this);
        AppAppearance.Apply(content);
        setupPresentation = new ReactControlSurface(
            content,
            () => setupActive && Window?.Page == this,
            !AppAppearance.ReduceEffects) {
            Background = Background,
            BackgroundColor = BackgroundColor
        };
        AppAppearance.Preserve(setupPresentation);
        Content = setupPresentation;
    }

    protected override void OnAppearing() {
        base.OnAppearing();
        setupActive = true;
        AppAppearance.Apply(this);
        // A disposed surface cannot refresh, so a page that reappears falls back to native content
        // in place.
        if (setupRetired) setupPresentation?.ShowNativeFallbackInPlace();
        else setupPresentation?.Refresh();
    }

    protected override void OnDisappearing() {
        setupActive = false;
        // The surface is disposed on every disappearance, which is why setupRetired is never
        // cleared.
        setupPresentation?.Dispose();
        setupRetired = true;
        base.OnDisappearing();
    }
}
