/*
 * Turns raw station readings into a StationHealth label, detail text and tone: the serial scanner
 * or scale mode and weight, the customer-display heartbeat, synchronization worker pulses, and
 * Windows printer status flags. Each method depends only on its arguments, and the current time is
 * passed in as now, so staleness checks are repeatable. Every method returns at the first rule
 * that matches, so the order of the checks decides which condition wins. PrinterAndDisplay merges
 * a Printer result and a CustomerDisplay result into one indicator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// Standalone station readiness, serial-device state, and printer-status mapping.
/// Database, serial-port, customer-display and Win32 calls remain in the POS edge.
/// </summary>
public static class StationHealthRules
{
    public static StationHealth SerialDevice(int mode, bool independent,
        bool? responding, PosLiveWeight? weight, string detail, DateTimeOffset now)
    {
        if (mode == 0)
            return new StationHealth("Not set", independent
                    ? "No independent scale is configured."
                    : "No serial scanner / scale is configured.",
                StationHealthTone.Neutral);
        // Mode 1 is always accepted and mode 2 only when independent is true. Any other mode, or
        // mode 2 without independent, returns Check setup.
        if (mode != 1 && (!independent || mode != 2))
            return new StationHealth("Check setup",
                "This device type is not supported. Open Options > Station / devices.",
                StationHealthTone.Error);
        // A null responding value means no reply has been judged yet. It is kept apart from false,
        // which reports a device that does not answer.
        if (responding is null) return new StationHealth("Checking",
                "Waiting for a recognized response. " + detail, StationHealthTone.Working);
        if (responding == false)
            return new StationHealth("No response", detail + "\nCheck power, cable and station serial settings. The POS cannot distinguish an unplugged cable from a powered-off serial device. Sales remain available.",
                StationHealthTone.Error);
        // The comparison with true also catches a null weight, because the null-conditional call
        // then yields null instead of false.
        if (weight?.IsFresh(now) != true)
            return new StationHealth(independent ? "Weight error" : "Scale error",
                detail + "\nNo fresh valid weight. Invalid or stale weight is never used for pricing. Scanner item entry and other sales operations remain available.",
                StationHealthTone.Error);
        // A zero reading that is not yet confirmed stable shows Settling as a warning before the
        // usability test runs.
        if (!weight.StabilityConfirmed && weight.State is
                PosScaleReadingState.Zero)
            return new StationHealth("Settling",
                "Waiting for three equal stable scale replies. Live weight remains visible.",
                StationHealthTone.Warning);
        // Among unusable readings, InMotion and UnsupportedUnit are warnings and every other state
        // is an error.
        if (!weight.IsUsable(now))
            return new StationHealth(PosScaleReading.Status(weight.State),
                detail + "\n" + PosScaleReading.Detail(weight.State),
                weight.State is PosScaleReadingState.InMotion or
                    PosScaleReadingState.UnsupportedUnit
                    ? StationHealthTone.Warning : StationHealthTone.Error);
        // The gross weight is printed with two to three decimals in invariant culture, so 1.5
        // gives "1.50" and 2.125 gives "2.125".
        return new StationHealth(weight.State == PosScaleReadingState.Zero ? "Zero" : "Ready",
            detail + "\nWeight confirmed: "
            + weight.Gross.ToString("0.00#", CultureInfo.InvariantCulture) + " lb.",
            StationHealthTone.Good);
    }

    public static StationHealth CustomerDisplay(string state, string detail,
        DateTimeOffset updatedAt, DateTimeOffset now)
    {
        if (state == "Active")
        {
            // An Active report counts only if it is at most 10 seconds old and no more than 5
            // seconds in the future. A heartbeat from 12 seconds ago gives Display error, while
            // one from 8 seconds ago stays Active.
            if (now - updatedAt > TimeSpan.FromSeconds(10)
                || updatedAt > now.AddSeconds(5))
                return new StationHealth("Display error",
                    "The customer display has stopped confirming communication. Sales remain available.",
                    StationHealthTone.Error);
            return new StationHealth("Active", detail, StationHealthTone.Good);
        }
        // Any state other than the three named ones, including an empty string, gives a neutral
        // Checking.
        return state is "Not active" or "Stopped"
            ? new StationHealth("Display error", detail, StationHealthTone.Error)
            : new StationHealth("Checking", detail, StationHealthTone.Neutral);
    }

    /// <summary>
    /// A display error replaces the printer result only when the printer is not already in error,
    /// so a printer fault keeps priority.
    /// </summary>
    public static StationHealth PrinterAndDisplay(StationHealth printer,
        StationHealth display)
        => printer.Tone != StationHealthTone.Error
            && display.Tone == StationHealthTone.Error
            ? new StationHealth("Display error", display.Detail, StationHealthTone.Error)
            : printer;

    public static StationHealth Synchronization(bool configured, bool running,
        IReadOnlyList<StationSyncPulse> pulses, DateTimeOffset now)
    {
        if (!configured)
            return new StationHealth("Not set",
                "Synchronization has not been configured for this station.",
                StationHealthTone.Neutral);
        if (!running)
            return new StationHealth("Stopped",
                "The local synchronization worker is not running. Saved operations remain in the local queue.",
                StationHealthTone.Warning);
        if (pulses.Count == 0)
            return new StationHealth("Checking",
                "The worker is running; waiting for its local status report.",
                StationHealthTone.Neutral);
        // States are lowercased and most rules below match substrings, so "Retrying" matches
        // "retry". The error rule needs exact equality only for "stopped".
        var states = pulses.Select(x => x.State.ToLowerInvariant()).ToArray();
        // Error words are checked before paused and pending words, so one failing channel shows
        // Check even while another is paused.
        if (states.Any(x => x.Contains("review") || x.Contains("schema")
            || x.Contains("configuration") || x.Contains("error")
            || x.Contains("failed") || x == "stopped"))
            return new StationHealth("Check",
                "A synchronization channel needs attention. Open Options > Synchronization for details.",
                StationHealthTone.Error);
        if (states.Any(x => x.Contains("paused")))
            return new StationHealth("Paused",
                "Synchronization is paused. Saved operations remain in the local queue.",
                StationHealthTone.Warning);
        if (states.Any(x => x.Contains("retry") || x.Contains("waiting")
            || x.Contains("offline") || x.Contains("interrupted")))
            return new StationHealth("Pending",
                "The worker is waiting or retrying delivery. Saved operations remain in the local queue.",
                StationHealthTone.Warning);
        // At least one pulse must be periodic. Any pulse more than 5 seconds in the future, or any
        // periodic pulse older than 20 seconds, gives Checking; a periodic pulse from 25 seconds
        // ago is an example.
        if (!pulses.Any(x => x.Periodic)
            || pulses.Any(x => x.At > now.AddSeconds(5)
                || (x.Periodic && now - x.At > TimeSpan.FromSeconds(20))))
            return new StationHealth("Checking",
                "The worker is running, but a recent status report is unavailable.",
                StationHealthTone.Neutral);
        // Active needs every state to be exactly one of these five words. Any other value, such as
        // "syncing", gives Working.
        if (states.Any(x => x is not ("serving" or "connected" or "ready"
            or "listening" or "committed")))
            return new StationHealth("Working",
                "The local worker is processing synchronization in the background.",
                StationHealthTone.Working);
        return new StationHealth("Active",
            "Background synchronization is active. This indicator does not certify that every queue is empty.",
            StationHealthTone.Good);
    }

    public static StationHealth Printer(uint flags)
    {
        // The masks are tested in order and the first match decides. Flags that match both the
        // no-paper test and the busy test therefore report No paper.
        if ((flags & 0x02000080u) != 0)
            return new StationHealth("Offline",
                "Windows reports that the printer or print server is offline. Check its power, cable and connection. Sales can continue.",
                StationHealthTone.Error);
        if ((flags & 0x00000010u) != 0)
            return new StationHealth("No paper", "Windows reports that the printer needs paper.",
                StationHealthTone.Error);
        if ((flags & 0x00000008u) != 0)
            return new StationHealth("Jam", "Windows reports a paper jam.", StationHealthTone.Error);
        if ((flags & 0x00400000u) != 0)
            return new StationHealth("Cover", "Windows reports an open printer cover.",
                StationHealthTone.Error);
        if ((flags & 0x00000001u) != 0)
            return new StationHealth("Paused",
                "The Windows printer queue is paused. Resume it in Windows printer settings. Sales can continue.",
                StationHealthTone.Error);
        if ((flags & 0x043C0866u) != 0)
            return new StationHealth("Check", "Windows reports that the printer needs attention.",
                StationHealthTone.Error);
        if ((flags & 0x00801000u) != 0)
            return new StationHealth("Unknown", "The printer status is unavailable in Windows.",
                StationHealthTone.Neutral);
        if ((flags & 0x00020000u) != 0)
            return new StationHealth("Low ink", "Windows reports a low toner or ink level.",
                StationHealthTone.Warning);
        if ((flags & 0x0001E700u) != 0)
            return new StationHealth("Busy",
                "Windows reports that the printer is processing or waiting for a job.",
                StationHealthTone.Working);
        // Any remaining bit set inside this last mask gives Unknown. Only flags of zero, or flags
        // with bits solely outside the mask, reach Ready.
        if ((flags & 0xFEFFFFFFu) != 0)
            return new StationHealth("Unknown",
                "Windows returned a printer status this version does not recognize.",
                StationHealthTone.Neutral);
        return new StationHealth("Ready",
            "The Windows printer queue reports no fault. Paper output depends on the device and its driver.",
            StationHealthTone.Good);
    }
}
