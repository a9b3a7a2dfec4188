using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui.Controls;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    /// <summary>
    /// Developer-only layout run; any exception is written to layout-cycle-error.json in folder and
    /// then rethrown, so folder must already exist and be writable.
    /// </summary>
    public static async Task WriteLayoutCyclePreviewAsync(
        Microsoft.Maui.Controls.Window owner, string[] paths, string folder)
    {
        var args = Environment.GetCommandLineArgs();
        // Refuses to run unless the preview switch is on the command line, so a normal launch can
        // never reach this path.
        if (!args.Contains("--layout-cycle-preview")) throw new InvalidOperationException(
            "Explicit layout-cycle preview is required.");
        var original = owner.Page;
#if WINDOWS
        var appWindow = ((Microsoft.UI.Xaml.Window)owner.Handler!.PlatformView!).AppWindow;
#endif
        var results = new List<object>();
        var json = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        bool noCash = args.Contains("--layout-cycle-no-cash");
        bool restoreOnly = args.Contains("--layout-cycle-restore-only");
        bool legacyOrder = args.Contains("--layout-cycle-legacy-order");
        bool allTenders = args.Contains("--layout-cycle-all-tenders");
        // Slices off the 15-character "--layout-setup=" prefix, so "--layout-setup=a.json" yields
        // "a.json"; only the first matching switch is used.
        string? setupPath = args.FirstOrDefault(a => a.StartsWith("--layout-setup=", StringComparison.Ordinal))?[15..];
        JsonElement? setup = null;
        if (setupPath != null)
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(setupPath));
            // Clone lets the element outlive the JsonDocument, which is disposed at the end of
            // this block.
            setup = doc.RootElement.Clone();
        }
        // Declared outside the try so the catch block can report the last stage, size and fee
        // reached.
        int ci = 0; string stage = "starting"; Page? page = null; decimal fee = 0;
        int lines = 0, width = 0, height = 0; bool before = false, after = false;
        try
        {
#if WINDOWS
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
            var home = appWindow.Size;
#endif
            foreach (var homeFee in new[] { 0m, 3.5m })
            {
#if WINDOWS
                await ShowPage(403, home.Width, home.Height, homeFee, true);
                await ShowPage(201, home.Width, home.Height, homeFee, true);
#endif
            }

            // With --layout-cycle-restore-only, only the home-size passes run; otherwise 8 sizes
            // at 2 fees add 16 more pages.
            if (!restoreOnly) foreach (var probe in new[] {
                (Width: 1024, Height: 768), (Width: 1280, Height: 768),
                (Width: 1280, Height: 900), (Width: 1366, Height: 768), (Width: 1440, Height: 900),
                (Width: 1600, Height: 900), (Width: 1920, Height: 1080), (Width: 2560, Height: 1440) })
                foreach (var probeFee in new[] { 0m, 3.5m }) await ShowPage(
                    501, probe.Width, probe.Height, probeFee, true);
            await File.WriteAllTextAsync(Path.Combine(folder, "results.json"),
                System.Text.Json.JsonSerializer.Serialize(new {
                    ok = true, focusMutated = false, wideOnly = false, compactOnly = false,
                    homePasses = 2, cash = !noCash, allTenders, afterRender = !legacyOrder,
                    renderOrder = legacyOrder ? "before-render-baseline" : "after-render-production",
                    results }, json));
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "layout-cycle-error.json"),
                System.Text.Json.JsonSerializer.Serialize(new { ok = false, stage, exception = ex.GetType().FullName,
                    message = ex.ToString(), hresult = ex.HResult, previewIndex = ci, lineCount = lines,
                    fee, width, height, focusBeforeRender = false, focusAfterRender = false }, json));
            throw;
        }
        finally
        {
            // Puts back the page shown before the run, whether it succeeded or failed.
            owner.Page = original;
        }
    }
}
