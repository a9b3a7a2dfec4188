/*
 * Defines every station hardware setting as one static field list and gives the rules that turn
 * raw input into stored values. Each field carries a label, section, length, protocol flag and
 * optional coded choices. Normalize and ValidateValue look the column up in Fields by exact name
 * with Single, so a column missing from the list throws. Choice codes are compared exactly, so a
 * lowercase "tcp" connection type passes only after Normalize has uppercased it. Protocol fields
 * hold command strings written with backslash escapes: Decode turns these into control characters
 * and Encode writes them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OblaRo.Core;

/// <summary>Station hardware settings with their formats and validation rules.</summary>
public static class StationDeviceSettings
{
    /// <summary>
    /// When JALRERA (1) or CodePay (2) is chosen, the port switches to that processor's default unless
    /// it was already set to something else. A blank, "0" or the other processor's default counts
    /// as unset, so JALRERA to CodePay turns "10009" into "35779".
    /// </summary>
    public static string PinpadPortForProcessor(string current, int processor) =>
        processor is 1 or 2 && (string.IsNullOrWhiteSpace(current) || current == "0" || current is "10009" or "35779")
            ? processor == 2 ? "35779" : "10009"
            : current;
    public static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// SNPAX and TERMINALID compare case-sensitively, so "ab12" and "AB12" count as different there
    /// but as the same in every other column.
    /// </summary>
    public static bool Same(string column, string left, string right) => string.Equals(left, right, column is "SNPAX" or "TERMINALID" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// These nine names are exactly the columns Build places in the "Pinpad" section.
    /// </summary>
    public static bool IsPinpad(string column) => column is "PROCESSOR" or "IPADDRESS" or "TERMINALID" or "SERIALPORT" or "PREAUTH" or "COMMTYPE" or "BAUDRATE" or "PPORT" or "SNPAX";

    /// <summary>
    /// Positional arguments run column, label, section, length, protocol flag, choices. Each choice
    /// reads "code · text", and only the code before the first space is stored and validated.
    /// </summary>
    private static IReadOnlyList<StationDeviceField> Build()
    {
        var fields = new List<StationDeviceField>
        {
            new("DESCRIP","Station name","Station",20),
            new("KIOSK","Kiosk","Station",0,Choices: ["0 · No","1 · Yes"]),
            new("OFFBOFFICE","Fingerprint reader","Fingerprint",0,Choices: ["0 · None","1 · Fingerprint DP4500"]),
            new("SCANNER","Scanner type","Scanner / scale",0,Choices: ["0 · None","1 · Datalogic Scanner"]),
            new("SCANSCAL","Protocol variant","Scanner / scale",0,Choices: ["0 · Datalogic","1 · NCR"]),
            new("SCALE","Independent scale","Scale",0,Choices: ["0 · None","1 · Scale","2 · CAS PDII Scale"]),
            new("SC_FWEIGHT","Weight factor (scanner / scale)","Scanner / scale",0),
            new("PRINTER","Printer type","Printer",0,Choices: ["0 · EPSON","1 · STAR","2 · Seiko SII-RP-DSP-A01"]),
            new("PRINTERNAME","Receipt printer name (optional for Seiko USB)","Printer",40),
            new("PRINTERNET","Kitchen printer 1","Printer",40),new("PRINTERAUX","Kitchen printer 2","Printer",40),
            new("PRINTERLOGO","Print logo","Printer",0,Choices: ["0 · No","1 · Yes"]),
            new("PRINTCUT","Auto cut","Printer",0,Choices: ["0 · No","1 · Yes"]),
            new("PRINTER_KICKSTR","Drawer command","Printer",60),new("PRINTER_CUTSTR","Cut command","Printer",60),
            new("VPORT","Printer connection","Printer",0,Choices: ["0 · Printer / USB","1 · Serial COM"]),
            new("PROCESSOR","Payment processor","Pinpad",0,Choices: ["0 · None","1 · JALRERA","2 · CodePay"]),
            new("COMMTYPE","Pinpad connection","Pinpad",20,Choices: ["TCP · Network","SSL · Secure network","UART · Serial / USB COM","USB · CodePay USB"]),
            new("SNPAX","Terminal serial number","Pinpad",20),
            new("TERMINALID","Terminal ID","Pinpad",24),
            new("IPADDRESS","IP address","Pinpad",15),new("PPORT","Network port","Pinpad",0),
            new("SERIALPORT","Serial port (COM name)","Pinpad",20),new("BAUDRATE","Serial baud rate","Pinpad",0),
            new("PREAUTH","Pre-Auth sale","Pinpad",0,Choices: ["0 · No","1 · Yes"]),
            new("DISPLAY","Customer display","Display",0,Choices: ["0 · None","1 · MSI Display","2 · Pole Display","3 · Seiko SII DSP"]),
            new("DISPLAY1280","Display layout","Display",0,Choices: ["0 · Standard 1024 × 768","1 · Standard 1024 × 768","2 · Vertical 1024 × 1280","3 · Cash Discount 1024 × 768"])
        };
        // Each prefix gets the same six serial settings. The stored value is the choice code, not
        // the shown text.
        foreach (var (p, section) in new[] { ("S_", "Scanner / scale"), ("SC_", "Scale"), ("P_", "Printer") })
        {
            // Codes 0 to 31 map to COM1 to COM32, so a stored "6" means COM7.
            fields.Add(new(p + "PORT", "COM port", section, 0, false, Enumerable.Range(0, 32).Select(i => $"{i} · COM{i + 1}").ToArray()));
            // Baud is stored as a list index rather than a rate: "5" means 9600 and "9" means
            // 115200.
            fields.Add(new(p + "BAUD", "Baud rate", section, 0, false, new[] { 110, 300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Select((n, i) => $"{i} · {n}").ToArray()));
            fields.Add(new(p + "DATA", "Data bits", section, 0, false, ["5 · 5", "6 · 6", "7 · 7", "8 · 8"]));
            fields.Add(new(p + "PARITY", "Parity", section, 0, false, ["0 · None", "1 · Odd", "2 · Even", "3 · Mark", "4 · Space"]));
            fields.Add(new(p + "STOP", "Stop bits", section, 0, false, ["0 · 1", "2 · 2"]));
            fields.Add(new(p + "FLOW", "Flow control", section, 0, false, ["78 · None", "83 · Software", "72 · Hardware", "0 · None (legacy)"]));
        }
        // These are protocol fields with a five-character limit, validated as ASCII command
        // strings.
        foreach (var (name, label) in new[] { ("S_HPREFIX", "Barcode header"), ("S_FPREFIX", "Barcode footer"), ("S_ENABLED", "Enable command"), ("S_DISABLED", "Disable command"), ("S_BEEP", "Beep command"), ("SC_REQUEST", "Weight request"), ("SC_CANCEL", "Weight cancel"), ("SC_HPREFIX", "Weight header"), ("SC_FPREFIX", "Weight footer"), ("SC_READ", "Weight read") })
            fields.Add(new(name, label, "Scanner / scale", 5, true));
        fields.Add(new("S_MAXCHR", "Maximum barcode characters", "Scanner / scale"));
        fields.Add(new("SC_MAXCHR", "Maximum weight characters", "Scanner / scale"));
        return fields;
    }
    public static readonly IReadOnlyList<StationDeviceField> Fields = Build();
    /// <summary>
    /// The field's kind picks the path. Printer-name aliases are handled first, then protocol
    /// strings, then text (Length above zero), and everything else is parsed as a number.
    /// </summary>
    public static string Normalize(string name, string value)
    {
        var field = Fields.Single(x => x.Column == name);
        if (name is "PRINTERNAME" or "PRINTERNET" or "PRINTERAUX" && BluetoothPrinterTarget.IsAlias(value)) return BluetoothPrinterTarget.Normalize(value);
        // Decoding happens before trimming, and only spaces are trimmed, so a decoded trailing
        // "\r" survives.
        if (field.Protocol) return Decode(value).TrimEnd(' ').ToUpperInvariant();
        // Only the station name, connection type and COM name are uppercased, which lets "tcp"
        // become the choice code "TCP".
        if (field.Length > 0) return name is "DESCRIP" or "COMMTYPE" or "SERIALPORT" ? value.Trim().ToUpperInvariant() : value.Trim();
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) throw new ArgumentException("Invalid number: " + field.Label + ".");
        // The number is reformatted without grouping or trailing zeros and rounded to four
        // decimals. For example, "1,200.50" becomes "1200.5", "05" becomes "5", and "0.123456"
        // becomes "0.1235".
        return number.ToString("0.####", CultureInfo.InvariantCulture);
    }
    public static void ValidateValue(string name, string value)
    {
        var field = Fields.Single(x => x.Column == name);
        if (value is null) throw new ArgumentException("A value is required for " + field.Label + ".");
        // The choice code must match exactly, character for character.
        if (field.Choices is not null && !field.Choices.Any(c => c.Split(' ')[0] == value)) throw new ArgumentException("Choose a supported value: " + field.Label + ".");
        // The return value is discarded, so only the call's own effect matters here.
        if (name is "PRINTERNAME" or "PRINTERNET" or "PRINTERAUX" && BluetoothPrinterTarget.IsAlias(value)) BluetoothPrinterTarget.Address(value);
        if (field.Length > 0)
        {
            // Protocol fields must stay within ASCII 0–127 and may contain only CR, LF, tab and
            // 0x03 as control characters. Other text fields allow any non-control character.
            if (value.Length > field.Length || value.Any(c => c > (field.Protocol ? 127 : 65535) || char.IsControl(c) && (!field.Protocol || c is not ('\r' or '\n' or '\t' or '\x03')))) throw new ArgumentException("Invalid value or length: " + field.Label + ".");
            if (name == "DESCRIP" && string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Enter a station name.");
            // Only printable ASCII from '!' to '~' is allowed, so a space fails. An empty value
            // passes.
            if (name == "SNPAX" && value.Any(c => c is < '!' or > '~')) throw new ArgumentException("Use the terminal's serial number, without spaces or special characters.");
            // An empty value is allowed. Otherwise the prefix must be uppercase "COM" with a
            // number from 1 to 256, so "COM7" passes while "com7" and "COM0" fail.
            if (name == "SERIALPORT" && value.Length != 0 && (!value.StartsWith("COM", StringComparison.Ordinal) || !int.TryParse(value[3..], out var serial) || serial is < 1 or > 256)) throw new ArgumentException("Enter a COM port name, for example COM7.");
            // Text fields return here and skip the numeric range test below.
            return;
        }
        if (field.Choices is not null && !field.Choices.Any(c => c.Split(' ')[0] == value)) throw new ArgumentException("Choose a supported value: " + field.Label + ".");
        // Values must be non-negative and under a per-column cap: 1000 for SC_FWEIGHT, 65535 for
        // PPORT, int.MaxValue for BAUDRATE and 32767 for all others. Only SC_FWEIGHT may carry up
        // to four decimals, so "2.5" passes, "2.00001" fails, and PPORT "70000" fails.
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) || number < 0 || number > (name == "SC_FWEIGHT" ? 1000 : name == "BAUDRATE" ? int.MaxValue : name == "PPORT" ? 65535 : short.MaxValue) || number != decimal.Round(number, name == "SC_FWEIGHT" ? 4 : 0)) throw new ArgumentException("Invalid range: " + field.Label + ".");
    }
    /// <summary>
    /// This writes the four control characters Decode understands as the text escapes "\r", "\n",
    /// "\t" and "\x03". Backslashes that are already in the value are left as they are.
    /// </summary>
    public static string Encode(string value) => value.Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal).Replace("\t", "\\t", StringComparison.Ordinal).Replace("\x03", "\\x03", StringComparison.Ordinal);
    public static string Decode(string value)
    {
        var result = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            // Any character other than a backslash is copied through unchanged.
            if (value[i] != '\\') { result.Append(value[i]); continue; }
            // A backslash at the very end has no escape letter after it.
            if (++i >= value.Length) throw new ArgumentException("Incomplete protocol escape. Use \\r, \\n, \\t or \\x03.");
            // Escape letters are matched in either case, so "\R" decodes the same as "\r".
            switch (char.ToLowerInvariant(value[i]))
            {
                case 'r': result.Append('\r'); break;
                case 'n': result.Append('\n'); break;
                case 't': result.Append('\t'); break;
                // Only "03" is accepted after x. The two digits are skipped, so "A\x03" yields 'A'
                // followed by character 3.
                case 'x' when i + 2 < value.Length && value.Substring(i + 1, 2) == "03": result.Append('\x03'); i += 2; break;
                default: throw new ArgumentException("Use \\r, \\n, \\t or \\x03 in protocol fields.");
            }
        }
        return result.ToString();
    }
}
