using static OblaRo.CustomerDisplay.Tests.Station;

namespace OblaRo.CustomerDisplay.Tests;

// The drawer monitor as CashDrawerClient runs it: --drawer-monitor <base64 printer>, then READ lines.
public class DrawerMonitorTests
{
    const string Device = @"USB\VID_0619&PID_012D\A1";

    /// <summary>
    /// A printer on USB001 whose drawer sensor reads HIGH.
    /// </summary>
    static Station Connected(string driver = "SII RP-D10")
    {
        var station = new Station();
        station.UsbPort("USB001", Device);
        station.Printers($"Receipt\tUSB001\t{driver}\t0");
        station.Drawer("HIGH");
        return station;
    }

    [Fact]
    public void EachReadReportsTheDrawerSensor()
    {
        using var station = Connected();
        using var helper = station.Start("--drawer-monitor", B64("Receipt"));
        // READY names the printer and its driver, both base64-encoded.
        Assert.Equal($"READY\t{B64("Receipt")}\t{B64("SII RP-D10")}", helper.Read());
        helper.Send("READ");
        Assert.Equal("SIGNAL\tHIGH", helper.Read());
        station.Drawer("LOW");
        helper.Send("READ");
        Assert.Equal("SIGNAL\tLOW", helper.Read());
        Assert.Equal(0, helper.Exit());
    }

    [Theory]
    [InlineData("driver", "The installed printer driver does not expose the supported drawer sensor reader.")]
    [InlineData("unplugged", "RP-F10 is not connected by USB.")]
    [InlineData("no reading", "The printer did not return a drawer sensor reading (2).")]
    [InlineData("moved", "The printer connection changed.")]
    [InlineData("request", "Invalid drawer sensor request.")]
    public void TheMonitorStopsWithAnErrorWhenTheSensorCannotBeRead(string fault, string expected)
    {
        // The driver fault fails at start. The other faults first get READY and then fail on the
        // next request.
        using var station = fault == "driver" ? Connected("SII RP-F10/G10") : Connected();
        if (fault == "unplugged") station.Unplug();
        using var helper = station.Start("--drawer-monitor", B64("Receipt"));
        if (fault is "no reading" or "moved" or "request")
        {
            Assert.StartsWith("READY\t", helper.Read());
            if (fault == "no reading") station.Drawer(null);
            // The printer is moved to another port after READY.
            if (fault == "moved")
            {
                station.UsbPort("USB002", @"USB\VID_0619&PID_012D\B2");
                station.Printers("Receipt\tUSB002\tSII RP-D10\t0");
            }
            helper.Send(fault == "request" ? "STATUS" : "READ");
        }
        Assert.Contains(expected, helper.Error());
        Assert.Equal(1, helper.Exit());
    }

    [Fact]
    public void AMonitorWithoutRequestsEndsAfterTwelveSeconds()
    {
        using var station = Connected();
        using var helper = station.Start("--drawer-monitor", B64("Receipt"));
        Assert.StartsWith("READY\t", helper.Read());
        // Input is left open, and with no READ for twelve seconds the monitor exits with code 4.
        Assert.Equal(4, helper.Exit(closeInput: false, seconds: 25));
    }
}
