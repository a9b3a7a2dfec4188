/*
 * Chooses the first window the app opens from the process command-line arguments. Each recognised
 * preview flag gets a window holding its own preview page, and the flags are checked in a fixed
 * order, so when several are passed the first match in that order wins. The POS preview creates
 * its window before its page so that the page's close callback can refer to that window. With no
 * preview flag, one shared final window opens on the startup page, or on the login or design page.
 */
using System;
using System.Linq;
using OblaRo.Connection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;

namespace OblaRo.App
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // The returned array also holds the executable path, which no flag matches; each flag
            // must equal a whole argument exactly, with the same case.
            var args = Environment.GetCommandLineArgs();
            // Since this check comes first, passing --kiosk-preview together with any other
            // preview flag opens the kiosk page.
            if (args.Contains("--kiosk-preview"))
            {
                return new Window(new KioskPreviewPage())
                {
                    Title = "OblaRo Kiosk · Isolated verification",
                    Width = 1024,
                    Height = 768
                };
            }

            if (args.Contains("--appearance-effects-preview"))
            {
                return new Window(new AppearanceEffectsPreviewPage())
                {
                    Title = "OblaRo — Appearance test · NO SALE",
                    Width = 1024,
                    Height = 768
                };
            }
            if (args.Contains("--dual-pricing-preview"))
            {
                return new Window(new DualPricingPreviewPage())
                {
                    Title = "OblaRo - Dual Pricing - NO SALE",
                    Width = 1024,
                    Height = 768
                };
            }
            if (args.Contains("--product-list-preview"))
            {
                return new Window(new ProductListPreviewPage())
                {
                    Title = "OblaRo — Product swipe test · NO SALE",
                    Width = 1024,
                    Height = 768
                };
            }
            if (args.Contains("--age-verification-preview"))
            {
                return new Window(new AgeVerificationPreviewPage())
                {
                    Title = "OblaRo — Age check preview (sample data)",
                    Width = 1024,
                    Height = 768
                };
            }

            if (args.Contains("--weight-entry-preview"))
            {
                return new Window(new WeightEntryPreviewPage())
                {
                    Title = "OblaRo — Weight entry test (sample data)",
                    Width = 1024,
                    Height = 768
                };
            }

            if (args.Contains("--startup-health-preview"))
            {
                // The same page class as a normal start, switched into its health-preview mode;
                // unlike most previews it also sets minimum sizes.
                return new Window(new StartupPage(healthPreview: true))
                {
                    Title = "OblaRo — Startup health preview",
                    Width = 1024,
                    Height = 768,
                    MinimumWidth = 700,
                    MinimumHeight = 600
                };
            }

            if (args.Contains("--station-devices-preview"))
            {
                return new Window(new StationDevicesPreviewPage())
                {
                    Title = "OblaRo — Station controls preview",
                    Width = 1024,
                    Height = 768
                };
            }

            if (args.Contains("--menu-preview"))
            {
                return new Window(new MainMenuPreviewPage())
                {
                    Title = "OblaRo — Menu preview (sample data)",
                    Width = 1024,
                    Height = 768,
                    MinimumWidth = 700,
                    MinimumHeight = 600
                };
            }

            // Both flags are read here but used only after the POS check, so --pos01-preview takes
            // precedence over them.
            var isDesignMode = args.Contains("--design-preview");
            var isLoginPreview = args.Contains("--login-preview");
            if (args.Contains("--pos01-preview"))
            {
                // Built without a page so the lambda below can capture this variable and close
                // exactly this window.
                var preview = new Window
                {
                    Title = "OblaRo — POS preview (sample data)",
                    Width = 1000,
                    Height = 720,
                    MinimumWidth = 700,
                    MinimumHeight = 500
                };
                // A sample cashier identity with zeroed numbers and fixed arguments, so no real
                // sign-in is needed.
                preview.Page = new Pos01Page(
                    new CashierIdentity(0, "TRAINING PREVIEW", 0),
                    1,
                    "preview",
                    () => Microsoft.Maui.Controls.Application.Current.CloseWindow(preview));
                return preview;
            }

            Page page;
            // Login preview is tested before design mode, so passing both flags shows the login
            // page; the title below follows the same precedence.
            if (isLoginPreview)
            {
                page = new MainPage();
            }
            else if (isDesignMode)
            {
                page = new PosDesignPage();
            }
            else
            {
                page = new StartupPage();
            }

            // No Width or Height is set here, so the platform's default size applies, limited to
            // at least 700 by 600.
            return new Window(page)
            {
                Title = isLoginPreview ? "OblaRo — Login preview" :
                        isDesignMode ? "OblaRo — Design preview" :
                        "OblaRo",
                MinimumWidth = 700,
                MinimumHeight = 600
            };
        }
    }
}
