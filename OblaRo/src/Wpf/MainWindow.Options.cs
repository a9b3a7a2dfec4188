using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// Handlers of the Options menu (MainWindow.ReadNumber) and the cart row actions that no part
/// held; each runs the PracticeSaleWorkspace command the option names.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>Void item: voids the cart lines selected in the grid, one command each.</summary>
    private Task CancelMarkedLines()
    {
        var rows = _cartGrid.SelectedItems.OfType<PreviewLine>().Where(x => x.Calculated.Borrador == 0).ToArray();
        if (rows.Length == 0) { Notice("Select a product line first."); return Task.CompletedTask; }
        return RunSaleCommand(async () => { foreach (var row in rows) await _cart.VoidAsync(row); });
    }

    /// <summary>Awaits an option's work and shows its failure to the cashier.</summary>
    private async void Execute(Task work)
    {
        try { await work; }
        catch (Exception error) { Notice(UserFacingMessages.Text(error.Message)); }
    }

    /// <summary>Change quantity of the selected line.</summary>
    private async void EditQuantity()
    {
        var row = SelectedEditableLine(true);
        if (row is null) return;
        var quantity = await ReadNumber("Change Quantity", PosNumericMode.Quantity, row.Calculated.Descrip,
            Math.Abs(row.Quantity), 0, false, 99_999.99m, false, true);
        if (quantity is { } value) await RunSaleCommand(() => _cart.QuantityAsync(row, value));
    }

    /// <summary>Change price of the selected line.</summary>
    private async void EditPrice()
    {
        var row = SelectedEditableLine(true);
        if (row is null) return;
        var price = await ReadNumber("Change Price", PosNumericMode.Price, row.Calculated.Descrip,
            Math.Abs(row.Calculated.Price), 0, false, 99_999.99m, false, true);
        if (price is { } value) await RunSaleCommand(() => _cart.PriceAsync(row, value));
    }

    /// <summary>Discount item / Discount sale, as the option set _pendingSaleDiscount.</summary>
    private void ShowExplicitDiscount() => Discount(_pendingSaleDiscount);

    /// <summary>Reprint ticket: the station's ticket browser.</summary>
    private void ShowPracticeTickets()
    {
        if (_modal || _working || _original is not { } original) return;
        Execute(OpenPracticeTicketPanel(original));
    }

    /// <summary>Open drawer: authorized, then the station's drawer kick.</summary>
    private async void OpenOriginalDrawer()
    {
        if (_modal || _working || !_cart.Ready) return;
        if (_stationDevices is not { } devices) { Notice("The station devices are not connected."); return; }
        await RunSaleCommand(async () =>
        {
            await _cart.RequireAuthorizationAsync(PosOperation.OpenDrawer);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            Notice(await devices.OpenDrawerAsync(timeout.Token));
        });
    }

    /// <summary>Request support call: the support request form, sent through the local support service.</summary>
    private void RequestSupportCall()
    {
        SupportRequestPanel panel;
        try { panel = new SupportRequestPanel(SupportServiceExecutable); }
        catch (Exception error)
        {
            LocalRecoveryEvents.Record("support.callback.launch", "Support request window could not be opened. Checkout remains available.", 0, null, error);
            if (!StartSupportHelper()) Notice(UserFacingMessages.Text(error.Message));
            return;
        }
        // The panel's height follows the window: an 850-pixel window gives 690, a 400-pixel one 420.
        void Fit() => panel.Height = Math.Max(420, Math.Min(690, ActualHeight - 100));
        SizeChangedEventHandler resize = (_, _) => Fit();
        Fit();
        SizeChanged += resize;
        var close = ShowUtility("Request support call", panel, () => { SizeChanged -= resize; panel.Dispose(); }, 760);
        panel.CloseRequested += close;
        panel.Completed += message => { close(); Notice(message); _ = WatchSupportRecordingAsync(); };
    }

    /// <summary>
    /// Starts the support helper's own request window (OblaRo.Support.exe --request-support, beside
    /// the support service) when the till's panel cannot be opened; false when it cannot start.
    /// </summary>
    private static bool StartSupportHelper()
    {
        try
        {
            var helper = Path.Combine(Path.GetDirectoryName(SupportServiceExecutable())!, "OblaRo.Support.exe");
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, "--request-support") { UseShellExecute = false });
            return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The executable of the local support service (the GalaxyRemoteClient Windows service), read
    /// from its ImagePath; the support pipe must be served by this image.
    /// </summary>
    private static string SupportServiceExecutable()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\GalaxyRemoteClient");
        var image = Environment.ExpandEnvironmentVariables(key?.GetValue("ImagePath") as string ?? "").Trim();
        // ImagePath may be quoted and may carry arguments after the executable.
        var path = image.StartsWith('"') && image.IndexOf('"', 1) is > 1 and var end ? image[1..end] : image.Split(' ')[0];
        return path.Length == 0 ? throw new InvalidOperationException("The support service is not installed on this computer.") : path;
    }
}
