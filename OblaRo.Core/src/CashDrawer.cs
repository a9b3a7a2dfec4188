/*
 * Turns a drawer-sensor reading into a station health message and builds the sensor settings from
 * a pair of closed and open readings. Fresh gates both paths. Read reports a state only when the
 * settings have a polarity and match the reading's printer and driver. Verify is what produces
 * those settings.
 */
using System;
using System.Linq;

namespace OblaRo.Core;

/// <summary>
/// One fail-safe signal from the direct drawer-sensor input.
/// A missing signal leaves the drawer state unknown.
/// </summary>
public sealed record CashDrawerSignal(bool? High, string Printer, string Driver,
    DateTimeOffset At, string Detail = "");

public sealed record CashDrawerSensorSettings(string Printer = "",
    string Driver = "", bool? OpenHigh = null);

public static class CashDrawerStatus
{
    /// <summary>
    /// A reading counts only if it has a level, is at most 4 seconds old and is no more than 1
    /// second in the future. At now 10:00:05, a reading from 10:00:00 is stale, and one at 10:00:06
    /// passes.
    /// </summary>
    public static bool Fresh(CashDrawerSignal signal, DateTimeOffset now) =>
        signal.High is not null && now - signal.At <= TimeSpan.FromSeconds(4) &&
        signal.At <= now.AddSeconds(1);

    public static StationHealth Read(CashDrawerSignal signal,
        CashDrawerSensorSettings settings, DateTimeOffset now)
    {
        if (!Fresh(signal, now))
            return new StationHealth("Drawer status unavailable",
                "No current sensor reading. You can continue to the next sale.",
                StationHealthTone.Neutral);

        // Settings that were never verified, or that were verified for another printer or driver,
        // give no state.
        if (settings.OpenHigh is null || settings.Printer != signal.Printer ||
            settings.Driver != signal.Driver)
            return new StationHealth("Drawer status unavailable",
                "Connect and verify the drawer sensor in Options > Cash drawer sensor.",
                StationHealthTone.Neutral);

        // A level equal to the stored polarity means open. With OpenHigh false and High false, the
        // result is an open warning.
        return signal.High == settings.OpenHigh
            ? new StationHealth("Cash drawer open",
                "The verified sensor reports that the drawer is open.",
                StationHealthTone.Warning)
            : new StationHealth("Cash drawer closed",
                "The verified sensor reports that the drawer is closed.",
                StationHealthTone.Good);
    }

    /// <summary>
    /// Installer/admin verification. Requires one closed and one open reading
    /// from the same printer and driver; the open reading sets the resulting
    /// device-local polarity.
    /// </summary>
    public static CashDrawerSensorSettings Verify(CashDrawerSignal closed,
        CashDrawerSignal open, DateTimeOffset now)
    {
        // The open reading must be fresh, while the closed one may be up to 2 minutes old but no
        // later than the open one. Both must share a nonblank printer and driver and report
        // different levels.
        if (!Fresh(open, now) || closed.High is null || now - closed.At > TimeSpan.FromMinutes(2) ||
            closed.At > open.At || closed.Printer != open.Printer ||
            closed.Driver != open.Driver || string.IsNullOrWhiteSpace(open.Printer) ||
            open.High == closed.High)
            throw new InvalidOperationException(
                "The sensor did not confirm both positions. Close the drawer, record Closed, then open it and record Open.");
        // The open reading's level becomes the polarity that Read compares against.
        return new CashDrawerSensorSettings(open.Printer, open.Driver, open.High);
    }
}
