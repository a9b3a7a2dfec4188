/*
 * Holds the probe rules that don't touch hardware: building a serial input profile from a request,
 * listing ports a probe must not open, ordering candidate COM ports, and judging a weight or
 * barcode observation. StartupDeviceHealth puts ProtectedPorts' output into each request as its
 * excluded ports. SerialResult turns an observation into pass or fail, and on a pass it returns
 * the settings to store.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>Pure, tested candidate and proof rules for serial probes. Hardware transport stays in Desktop.</summary>
public static class StationDeviceProbe
{
    public static PosSerialInput SerialProfile(StationDeviceProbeRequest request)
    {
        // Changes go into a copy with ordinal keys, so the request's own settings are untouched.
        var values = new Dictionary<string, string>(request.Settings.Values, StringComparer.Ordinal);
        // A scale probe with no scale configured is given a fixed protocol and serial setting
        // codes, so a scale input exists to test. Likewise a scanner probe forces SCANNER on.
        if (request.Kind == StationDeviceKind.Scale && request.Settings.Number("SCALE") == 0)
        {
            values["SCALE"] = "2";
            values["SC_BAUD"] = "5";
            values["SC_DATA"] = "7";
            values["SC_PARITY"] = "2";
            values["SC_STOP"] = "0";
            values["SC_FLOW"] = "78";
        }
        if (request.Kind == StationDeviceKind.ScannerScale) values["SCANNER"] = "1";
        var settings = new StationDeviceSnapshot(request.Settings.Station, values);
        // Single throws unless the settings yield exactly one input of the wanted role. The input
        // is validated before it is returned.
        var input = settings.SerialInstallation().Inputs.Single(x => request.Kind == StationDeviceKind.Scale
            ? x.Role == PosSerialRole.Scale : x.Role == PosSerialRole.ScannerScale);
        input.Validate();
        return input;
    }

    /// <summary>
    /// Stored port numbers are zero-based, so S_PORT 0 protects COM1. The pinpad's SERIALPORT text
    /// is protected as written. The set ignores case, and removing "" drops a blank SERIALPORT.
    /// </summary>
    public static string[] ProtectedPorts(StationDeviceSnapshot settings, StationDeviceKind kind, IEnumerable<string> owned)
    {
        var protect = new HashSet<string>(owned, StringComparer.OrdinalIgnoreCase);
        // A pinpad or printer probe must never open a dedicated scanner/scale port, and each physical
        // role only excludes the peer ports that the store enabled.
        if (kind != StationDeviceKind.ScannerScale && settings.Number("SCANNER") != 0)
            protect.Add("COM" + (settings.Number("S_PORT") + 1));
        if (kind != StationDeviceKind.Scale && settings.Number("SCALE") != 0)
            protect.Add("COM" + (settings.Number("SC_PORT") + 1));
        if (kind != StationDeviceKind.Printer && settings.Number("VPORT") == 1)
            protect.Add("COM" + (settings.Number("P_PORT") + 1));
        if (kind != StationDeviceKind.Pinpad && settings.Text("COMMTYPE").Equals("UART", StringComparison.OrdinalIgnoreCase))
            protect.Add(settings.Text("SERIALPORT"));
        protect.Remove("");
        return protect.ToArray();
    }

    /// <summary>
    /// Keeps only COM1 to COM32 that are not excluded, ignoring case, and collapses duplicates to
    /// their first spelling. The preferred port comes first, then the rest in numeric order. For
    /// example, present COM10, com3 and COM2 with COM10 preferred gives COM10, COM2, com3.
    /// </summary>
    public static string[] CandidatePorts(IEnumerable<string> present, string preferred, IEnumerable<string> excluded) =>
        present.Where(p => p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(p[3..], out var n) && n is >= 1 and <= 32)
            .Where(p => !excluded.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(p => p.Equals(preferred, StringComparison.OrdinalIgnoreCase))
            .ThenBy(p => int.Parse(p[3..]))
            .ToArray();

    /// <summary>
    /// Fails when there is no fresh weight, then when the weight is not usable, then for a scanner
    /// role when no barcode was seen. A pass returns the port index, the device code and, for the
    /// alternate protocol, fixed serial codes, using the input's flow code or 78 when it has none.
    /// </summary>
    public static StationDeviceProbeResult SerialResult(PosSerialInput input, PosLiveWeight? weight, bool barcode, DateTimeOffset now)
    {
        var scale = input.Role == PosSerialRole.Scale;
        if (weight?.IsFresh(now) != true)
            return new(false, input.Port.PortName + " · No current weight response. Check power, cable and serial settings.");
        var role = input.Protocol == PosSerialProtocol.CasPdii ? "CAS PDII-compatible protocol"
            : scale ? "Scale" : "Scanner / scale";
        var detectedSummary = role + " · " + input.Port.PortName + " · " + weight.Gross.ToString("0.00#", CultureInfo.InvariantCulture) + " " + weight.Unit;
        if (!weight.IsUsable(now))
            return new(false, detectedSummary + " · " + PosScaleReading.Status(weight.State) + ". "
                + PosScaleReading.Detail(weight.State));
        if (!scale && !barcode) return new(false, detectedSummary + " · Scale confirmed. Scan a barcode during the test to verify the scanner too.");

        var values = new Dictionary<string, string>();
        var portSetting = scale ? "SC_PORT" : "S_PORT";
        values[portSetting] = input.Port.PortIndex.ToString(CultureInfo.InvariantCulture);
        var deviceSetting = scale ? "SCALE" : "SCANNER";
        values[deviceSetting] = input.Protocol == PosSerialProtocol.CasPdii ? "2" : "1";
        if (input.Protocol == PosSerialProtocol.CasPdii)
        {
            values["SC_BAUD"] = "5"; values["SC_DATA"] = "7"; values["SC_PARITY"] = "2"; values["SC_STOP"] = "0";
            values["SC_FLOW"] = (input.FlowCode ?? 78).ToString(CultureInfo.InvariantCulture);
        }
        return new StationDeviceProbeResult(true, detectedSummary + (scale ? " · Weight confirmed."
            : " · Barcode and weight confirmed.") + " Save / Send to apply the detected port.", values);
    }
}
