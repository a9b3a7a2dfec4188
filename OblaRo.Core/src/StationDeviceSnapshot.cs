using System.Globalization;

namespace OblaRo.Core;

/// <summary>One STATION column shown in the device settings: its label, section, text length (0 for numbers) and choices.</summary>
public sealed record StationDeviceField(string Column, string Label, string Section, int Length = 0, bool Protocol = false, string[]? Choices = null);

/// <summary>A column's value before an edit and the value the edit wants.</summary>
public sealed record StationDeviceValue(string? Before, string? Desired);

/// <summary>The STATION device columns of one station, as read or as an editor holds them.</summary>
public sealed record StationDeviceSnapshot(int Station, IReadOnlyDictionary<string, string?> Values)
{
    public string Text(string column) => Values.TryGetValue(column, out var value) ? value?.Trim() ?? "" : "";

    /// <summary>A numeric column as a whole number; a missing or blank value reads as 0.</summary>
    public int Number(string column) =>
        decimal.TryParse(Text(column), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? (int)value : 0;

    /// <summary>The changes that turn these values into the desired ones, column by column.</summary>
    public StationDevicePatch Difference(IReadOnlyDictionary<string, string?> desired) =>
        new(desired.Where(x => !StationDeviceSettings.Same(x.Key, Values.GetValueOrDefault(x.Key) ?? "", x.Value ?? ""))
            .ToDictionary(x => x.Key, x => new StationDeviceValue(Values.GetValueOrDefault(x.Key), x.Value), StringComparer.Ordinal));

    /// <summary>Checks each changed value, and the serial inputs when a scanner or scale column changed.</summary>
    public void ValidateChangedDevices(StationDevicePatch patch)
    {
        patch.Validate();
        foreach (var column in patch.Changes.Keys) StationDeviceSettings.ValidateValue(column, Values.GetValueOrDefault(column) ?? "");
        if (patch.Changes.Keys.Any(x => x is "SCANNER" or "SCANSCAL" or "SCALE" or "SC_FWEIGHT" or "SC_REQUEST" || x.StartsWith("S_", StringComparison.Ordinal) || x.StartsWith("SC_", StringComparison.Ordinal)))
        {
            var installation = SerialInstallation();
            if (installation.Unsupported is { } issue) throw new ArgumentException(issue);
            installation.Validate();
        }
    }

    /// <summary>
    /// The scanner and scale inputs these settings describe: SCANNER 1 is a scanner (SCANSCAL 1
    /// the NCR variant, whose commands end in ETX), SCALE 1 a scale asked with W + CR and SCALE 2
    /// a CAS PDII scale.
    /// </summary>
    public PosSerialInstallation SerialInstallation()
    {
        var inputs = new List<PosSerialInput>();
        var ncr = Number("SCANSCAL") == 1;
        SerialReceiptSettings Port(string prefix) => new(Number(prefix + "PORT"), Number(prefix + "BAUD"),
            Number(prefix + "DATA"), Number(prefix + "PARITY"), Number(prefix + "STOP"));
        string Serial(string column) => (Values.GetValueOrDefault(column) ?? "").Trim(' ');
        string Command(string column)
        {
            var value = Serial(column);
            return value.Length > 0 && value[^1] is not '\r' and not '\u0003' ? value + (ncr ? "\u0003" : "\r") : value;
        }
        var factor = decimal.TryParse(Text("SC_FWEIGHT"), NumberStyles.Number, CultureInfo.InvariantCulture, out var f) ? f : 0m;
        if (Number("SCANNER") == 1)
            inputs.Add(new PosSerialInput(Port("S_"), PosSerialRole.Scanner, Serial("S_HPREFIX"), Serial("SC_HPREFIX"),
                factor, Command("SC_REQUEST"), Command("S_ENABLED"), Command("S_DISABLED")) { FlowCode = Number("S_FLOW"), NcrVariant = ncr });
        if (Number("SCALE") is 1 or 2)
            inputs.Add(new PosSerialInput(Port("SC_"), PosSerialRole.Scale, "", "", 1, "W\r", "", "")
                { FlowCode = Number("SC_FLOW"), Protocol = Number("SCALE") == 2 ? PosSerialProtocol.CasPdii : PosSerialProtocol.Legacy });
        var issues = new List<string>();
        if (Number("SCANNER") is not (0 or 1)) issues.Add("Scanner type is no longer supported. Select Datalogic Scanner in Station settings.");
        if (Number("SCALE") is not (>= 0 and <= 2)) issues.Add("Scale type is not supported. Review Station settings.");
        return new PosSerialInstallation(inputs, issues.Count == 0 ? null : string.Join(" · ", issues));
    }

    /// <summary>
    /// The receipt printer these settings describe, read as the gateway reads STATION: PRINTCUT
    /// and PRINTERLOGO 1 turn cut and logo on, PRINTLOGO1L 0 sets the two-line logo, and VPORT 1
    /// adds the P_ serial port.
    /// </summary>
    public ReceiptDevice ReceiptDevice()
    {
        var device = new ReceiptDevice(Text("PRINTERNAME"), Number("PRINTER"), Number("VPORT"), Number("PRINTCUT") == 1,
            Text("PRINTER_KICKSTR"), Text("PRINTER_CUTSTR"), Number("PRINTERLOGO") == 1,
            Text("PRINTLOGO1L").Length > 0 && Number("PRINTLOGO1L") == 0);
        if (device.VirtualPort != 1) return device;
        var serial = new SerialReceiptSettings(Number("P_PORT"), Number("P_BAUD"), Number("P_DATA"), Number("P_PARITY"), Number("P_STOP"))
            { FlowCode = Text("P_FLOW").Length == 0 ? null : Number("P_FLOW") };
        serial.Validate();
        return device with { Serial = serial };
    }
}

/// <summary>The changed STATION device columns of one edit.</summary>
public sealed record StationDevicePatch(IReadOnlyDictionary<string, StationDeviceValue> Changes)
{
    public void Validate()
    {
        if (Changes is null || Changes.Count == 0) throw new ArgumentException("There are no station device changes to save.");
        foreach (var (column, value) in Changes)
        {
            if (!StationDeviceSettings.Fields.Any(x => x.Column == column)) throw new ArgumentException("Unknown station setting: " + column + ".");
            StationDeviceSettings.ValidateValue(column, value.Desired!);
        }
    }

    /// <summary>Refuses the edit when a column no longer holds the value the editor started from.</summary>
    public void CheckBefore(StationDeviceSnapshot current)
    {
        if (Changes.Any(x => !StationDeviceSettings.Same(x.Key, current.Values.GetValueOrDefault(x.Key) ?? "", x.Value.Before ?? "")))
            throw new SaleConflictException("The station settings changed. Reload them before saving.");
    }

    /// <summary>True when every desired value is already in place.</summary>
    public bool Matches(StationDeviceSnapshot current) =>
        Changes.All(x => StationDeviceSettings.Same(x.Key, current.Values.GetValueOrDefault(x.Key) ?? "", x.Value.Desired ?? ""));
}
