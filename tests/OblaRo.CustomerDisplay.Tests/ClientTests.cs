using System.Diagnostics;
using OblaRo.Connection;
using static OblaRo.CustomerDisplay.Tests.Station;

namespace OblaRo.CustomerDisplay.Tests;

// The helper as the till drives it: through CustomerDisplayClient and CashDrawerClient, which are
// given the launcher that starts OblaRo.CustomerDisplay.exe under mono.
public class ClientTests
{
    /// <summary>
    /// A tab-separated display entry: device name, device path and logical name.
    /// </summary>
    const string Seiko = "SII DSP-A01 Line Display\tUSB\\VID_0619&PID_0136\\A1\tCustomerDisplay";

    static async Task Until(Func<bool> done, string what)
    {
        // Polls every 50 ms and gives up after 20 seconds, naming what did not happen.
        for (var watch = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException(what);
    }

    [Fact]
    public async Task APublishedCartFrameReachesTheDisplayAsText()
    {
        using var station = new Station();
        station.LineDisplays(Seiko);
        var client = new CustomerDisplayClient(station.Launcher(), station.Under("display"), "Receipt", throughPrinter: false);
        // 40 + 40 + 200 + 34 + 6 characters make 320, which is eight rows of 40 columns.
        var text = "Corner Shop".PadRight(40) + "Milk 1 x $4.99".PadRight(40) + new string(' ', 200) + "Balance due".PadRight(34) + " $4.99";
        client.Publish(text);
        await Until(() => client.State.State == "Active", "the frame was not confirmed: " + client.State.Detail);
        Assert.Equal(Enumerable.Range(0, 8).Select(row => text.Substring(row * 40, 40)), station.Screen());
        Assert.True(client.State.Detected);
        client.Stop();
        await client.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Stopped", client.State.State);
    }

    [Fact]
    public async Task AnOpenedAndClosedDrawerIsSeenHighThenLow()
    {
        using var station = new Station();
        station.UsbPort("USB001", @"USB\VID_0619&PID_012D\A1");
        station.Printers("Receipt\tUSB001\tSII RP-D10\t0");
        station.Drawer("HIGH");
        // Polls the sensor every 100 ms, with calibration turned off.
        var client = new CashDrawerClient(station.Launcher(), station.Under("drawer"), "Receipt", interval: TimeSpan.FromMilliseconds(100), requireCalibration: false);
        await Until(() => client.Signal.High == true, "no HIGH signal: " + client.Signal.Detail);
        Assert.Equal(("Receipt", "SII RP-D10"), (client.Signal.Printer, client.Signal.Driver));
        station.Drawer("LOW");
        await Until(() => client.Signal.High == false, "no LOW signal: " + client.Signal.Detail);
        client.Stop();
        await client.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        // After the client stops, the signal goes back to unknown.
        Assert.Null(client.Signal.High);
    }

    [Fact]
    public async Task AMissingOrFailingHelperIsReportedByTheClients()
    {
        using var station = new Station();
        // Points at a helper path that does not exist.
        var missing = new CustomerDisplayClient(station.Under("absent", "OblaRo.CustomerDisplay.exe"), station.Under("display"), "Receipt", false);
        await Until(() => missing.State.HasError, "the missing helper was not reported");
        missing.Stop();

        // No line display: the helper reports why and exits.
        var display = new CustomerDisplayClient(station.Launcher(), station.Under("display2"), "Receipt", false);
        await Until(() => display.State.HasError, "the helper error was not reported");
        Assert.Contains("No direct USB display connection is available.", display.State.Detail);
        display.Stop();

        // No printer connected: the drawer monitor reports it and the signal stays unknown.
        var drawer = new CashDrawerClient(station.Launcher(), station.Under("drawer"), "Receipt", requireCalibration: false);
        await Until(() => drawer.Signal.Detail.Contains("RP-F10 is not connected by USB."), "the drawer error was not reported: " + drawer.Signal.Detail);
        Assert.Null(drawer.Signal.High);
        drawer.Stop();
    }
}
