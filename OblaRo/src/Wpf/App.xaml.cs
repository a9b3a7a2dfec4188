using System;
using System.Windows;

namespace OblaRo.Wpf;

/// <summary>
/// The WPF application shell; it opens the single main window.
/// </summary>
public partial class App : Application
{
    private bool _activationPending;

    /// <summary>
    /// The ownership that must be held before the main window is created.
    /// </summary>
    internal CommercialOwnership Ownership { get; init; }

    internal bool ForceWpf { get; init; }

    /// <summary>
    /// The operator asked the attendant kiosk to take over once the POS has shut
    /// down. Set only by HandoffToKiosk, right before Shutdown().
    /// </summary>
    internal bool StartKioskAfterShutdown { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Checked before anything else, so no appearance is applied and no window is created
        // without the required ownership.
        Ownership.Require();
        base.OnStartup(e);
        // The appearance store is read first; without it the programme-folder
        // settings supply the appearance values.
        try
        {
            AppearancePanelSelection? startup = null;
            try
            {
                // A null result, or a read that throws, sends startup to the programme-folder
                // settings below.
                startup = PracticeAppearanceStore.ReadStartup();
            }
            catch (Exception)
            {
                // The startup store is read-only; a failed probe changes nothing.
            }

            if (startup != null)
            {
                Ui.ApplyAppearance(startup.ThemeId, startup.FlatColors,
                    startup.ButtonStyle, startup.LoginButtons);
            }
            else
            {
                var appearance = OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory);
                // Missing or unparsable flags count as false, so "yes" or an empty value leaves
                // flat colours and login buttons off.
                Ui.ApplyAppearance(appearance.Get("design-style") ?? "midnight",
                    bool.TryParse(appearance.Get("design-flat-colors"), out var flat) && flat,
                    appearance.Get("design-button-style"),
                    bool.TryParse(appearance.Get("pos-login-buttons"), out var login) && login);
            }
        }
        catch (Exception)
        {
            // The appearance store is configuration; an unreadable one must never stop the
            // cash desk opening.
            Ui.ApplyAppearance("midnight", false, null, false);
        }

        // Shown before the pending flag is checked, because ActivateMain does nothing while
        // MainWindow is null.
        MainWindow = new MainWindow();
        MainWindow.Show();
        // An activation requested before the main window existed is completed here.
        if (_activationPending)
        {
            ActivateMain();
        }
    }

    /// <summary>
    /// Brings the WPF main window forward, restoring it if it is minimized. The work
    /// runs inside a Dispatcher callback.
    /// </summary>
    internal void RequestActivation()
    {
        // After shutdown begins, a queued callback would not run, so the request is dropped here.
        if (Dispatcher.HasShutdownStarted)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (MainWindow == null)
            {
                // Startup runs on this dispatcher, so a request queued before the window exists is
                // finished by OnStartup.
                _activationPending = true;
                return;
            }

            ActivateMain();
        }));
    }

    private void ActivateMain()
    {
        // Cleared first so that a completed activation is not repeated by OnStartup.
        _activationPending = false;
        var window = MainWindow;
        if (window == null)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }

    /// <summary>
    /// The operator handed the screen to the attendant kiosk. Recorded before
    /// Shutdown() so the kiosk may follow it.
    /// </summary>
    internal void HandoffToKiosk()
    {
        if (Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Set before Shutdown so the flag is already true when shutdown code reads it.
        StartKioskAfterShutdown = true;
        Shutdown();
    }
}
