/*
 * Shows a placeholder label, and when launched with --kiosk-output=, runs the kiosk check once,
 * writes PASS or FAIL to result.txt, then closes the window.
 */
using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Linq;

namespace OblaRo.App;

internal sealed class KioskPreviewPage : ContentPage
{
    /// <summary>
    /// Stops a repeated Loaded from running the check twice.
    /// </summary>
    private bool started;

    public KioskPreviewPage()
    {
        Content = new Label
        {
            Text = "Kiosk verification · Isolated sample data · No payments or printing"
        };

        Loaded += async (_, _) =>
        {
            if (started || Window is null) return;
            started = true;
            // Takes the text after the 15-character prefix; with no such argument the page stays
            // open.
            var folder = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--kiosk-output="))?[15..];
            if (string.IsNullOrWhiteSpace(folder)) return;
            Directory.CreateDirectory(folder);
            // Read once so the check and the close use the same window.
            var owner = Window;
            try
            {
                await Pos01Page.VerifyKioskPreview(owner, folder);
                File.WriteAllText(Path.Combine(folder, "result.txt"), "PASS: native kiosk bridge, catalog, modifiers, layout and no scale.");
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(folder, "result.txt"), "FAIL: " + ex);
            }
            finally
            {
                // Runs on pass or fail alike.
                Application.Current.CloseWindow(owner);
            }
        };
    }
}
