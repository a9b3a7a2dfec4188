using System.Windows;
using System.Windows.Controls;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// The Synchronization option and the footer sync button: the station's synchronization status
/// (target, mode, station, SClient, SSocket endpoint, pending work) with a banner that judges it.
/// The refresh body is the one kept in MainWindow.SupportDialogClosures.cs's SynchronizationStatusDialog closure class.
/// </summary>
internal sealed partial class MainWindow
{
    private void ShowSynchronization()
    {
        if (_modal || _working || !_cart.Ready || _original is null) return;
        bool busy = false, closed = false;
        var layout = Ui.Grid("Auto,Auto,*,56", "*", 0, 10);
        layout.Margin = new Thickness(18);
        var bannerText = Ui.Text("", 22, true);
        var bannerDetail = Ui.Text("", 15, false, "Muted");
        var banner = new StackPanel();
        banner.Children.Add(bannerText);
        banner.Children.Add(bannerDetail);
        Ui.Put(layout, banner, 0);
        var values = new Dictionary<string, TextBlock>();
        var rows = Ui.Grid("Auto,Auto,Auto,Auto,Auto,Auto", "170,*", 10, 6);
        (string Key, string Caption)[] fields = [("target", "Database"), ("mode", "Mode"), ("station", "Station"),
            ("client", "SClient"), ("server", "Sales endpoint"), ("pending", "Pending")];
        for (int i = 0; i < fields.Length; i++)
        {
            Ui.Put(rows, Ui.Text(fields[i].Caption, 15, false, "Muted"), i, 0);
            var value = values[fields[i].Key] = Ui.Text("…", 16);
            Ui.Put(rows, value, i, 1);
        }
        Ui.Put(layout, new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 2);
        var actions = Ui.Grid("56", "*,*", 10);
        Button refresh = null!;
        refresh = Ui.Button("Refresh", () => Refresh(), "blue", "refresh", 18);
        Action close = () => { };
        Ui.Put(actions, refresh, 0, 0);
        Ui.Put(actions, Ui.Button("Close", () => close(), "slate", null, 18), 0, 1);
        Ui.Put(layout, actions, 3);
        close = ShowUtility("Synchronization", layout, () =>
        {
            closed = true;
            // Closing refreshes the main window's synchronization indicator so it reflects the
            // state shown here.
            RefreshSynchronizationIndicator();
        }, 760);
        Refresh();

        // Guarded by busy so a second click cannot start an overlapping read; closed stops work
        // after the dialog is gone.
        async void Refresh()
        {
            if (busy || closed) return;
            busy = true;
            refresh.IsEnabled = false;
            bannerText.Text = "Reading synchronization status…";
            bannerText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
            try
            {
                // Linked to the window lifetime so closing the main window also cancels the read;
                // the read gives up after 15 seconds.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var status = await _cart.ReadSynchronizationStatusAsync(timeout.Token);
                if (closed) return;
                var health = SynchronizationHealth(status);
                values["target"].Text = status.Target;
                values["mode"].Text = status.Online ? "ONLINE" : "OFFLINE";
                // Station is padded to two digits, so 7 shows as "07".
                values["station"].Text = status.Station.ToString("00");
                values["client"].Text = status.Client;
                values["server"].Text = status.Server;
                values["pending"].Text = status.Pending.Count == 0
                    ? "None reported in this status check"
                    : string.Join(Environment.NewLine, status.Pending.Select(x => "• " + x));
                bannerText.Text = health.Text;
                bannerDetail.Text = health.Detail;
                bannerText.SetResourceReference(TextBlock.ForegroundProperty,
                    health.Tone == StationHealthTone.Good ? "Button.green.Edge" : "Button.yellow.Edge");
            }
            catch (Exception error)
            {
                if (!closed)
                {
                    values["pending"].Text = "Not checked";
                    bannerText.Text = "Status unavailable";
                    bannerDetail.Text = OblaRo.App.UserFacingMessages.Text(error.Message);
                    bannerText.SetResourceReference(TextBlock.ForegroundProperty, "Button.red.Edge");
                }
            }
            finally
            {
                busy = false;
                if (!closed) refresh.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Judges a synchronization status: a direct ONLINE station needs no SClient; an offline one is
    /// good only while paired, its SClient runs with a fresh status, and nothing waits to be sent.
    /// </summary>
    private static (string Text, string Detail, StationHealthTone Tone) SynchronizationHealth(
        PracticeSaleWorkspace.WpfSynchronizationStatus status)
    {
        if (status.Online) return ("Online", "Direct connection to the back-office database.", StationHealthTone.Good);
        if (!status.Paired) return ("Not paired", status.PairingState, StationHealthTone.Warning);
        if (!status.Worker.Running) return ("SClient stopped", status.Worker.Message, StationHealthTone.Error);
        if (!status.Worker.Fresh) return ("SClient reconnecting", status.Worker.Message, StationHealthTone.Warning);
        if (status.Pending.Count > 0) return ($"{status.Pending.Count} pending", "Waiting to be sent to " + status.Server + ".", StationHealthTone.Working);
        return ("Synchronized", status.Client + " · " + status.Server, StationHealthTone.Good);
    }
}
