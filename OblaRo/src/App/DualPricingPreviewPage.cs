using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Linq;

namespace OblaRo.App;

/// <summary>
/// Hidden page that runs the dual pricing layout check and the login read check once, with no
/// sale, and writes the outcome to result.txt in the folder passed on the command line.
/// </summary>
internal sealed class DualPricingPreviewPage : ContentPage
{
    private bool started;

    public DualPricingPreviewPage()
    {
        Content = new Label
        {
            Text = "Dual pricing verification · Isolated sample data · No payments or printing"
        };

        Loaded += async (_, _) =>
        {
            // Loaded can fire more than once, so the flag keeps the check from running twice.
            if (started || Window is null) return;
            started = true;
            // 22 is the length of "--dual-pricing-output=", so the slice leaves only the folder.
            var folder = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--dual-pricing-output="))?[22..];
            if (string.IsNullOrWhiteSpace(folder)) return;
            Directory.CreateDirectory(folder);
            var owner = Window;
            try
            {
                var checks = await MainPage.VerifyLoginReadResponsivenessAsync();
                await Pos01Page.ExecuteLoadingScreenLayoutPreviewAsync(owner, folder);
                File.WriteAllText(Path.Combine(folder, "result.txt"),
                    "PASS: dual pricing layout and summary." + Environment.NewLine + string.Join(Environment.NewLine, checks));
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(folder, "result.txt"), "FAIL: " + ex);
            }
            finally
            {
                Application.Current!.CloseWindow(owner);
            }
        };
    }
}
