/*
 * Validates serial scanner and scale settings and turns raw port bytes into barcode and weight
 * events. PosSerialInstallation checks each input and that no two share a port index.
 * PosSerialDecoder validates its input again when constructed, then receives byte chunks through
 * Feed. Bytes build up into frames ended by CR, or by ETX outside the Scale role, and Decode
 * parses each finished frame by role. A separate path collects '@'-started identification barcodes
 * of a computed length, and the CasPdii protocol hands all bytes to CasPdiiDecoder instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Core;

/// <summary>
/// Weight stays 0 for barcode and invalid-weight events; IsIdentification marks barcodes collected
/// on the '@' path rather than from a terminated frame.
/// </summary>
public sealed record PosSerialEvent(PosSerialEventKind Kind, string Barcode = "", decimal Weight = 0)
{ public bool IsIdentification { get; init; } public PosScaleReadingState State { get; init; } public string Unit { get; init; } = "LB"; }
public sealed record PosSerialInput(
    SerialReceiptSettings Port,
    PosSerialRole Role,
    string BarcodePrefix = "",
    string WeightPrefix = "",
    decimal WeightFactor = 1,
    string Request = "",
    string Enable = "",
    string Disable = "")
{ public int? FlowCode { get; init; } public bool? NcrVariant { get; init; } [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public PosSerialProtocol Protocol { get; init; } = PosSerialProtocol.Legacy; public int PollIntervalMilliseconds { get; init; } = 400;
    /// <summary>
    /// Stops at the first broken rule; every failure is an InvalidOperationException, so only the
    /// message tells the causes apart.
    /// </summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Role)) throw new InvalidOperationException("The serial input role is invalid.");
        // The CasPdii protocol is accepted only for a Scale role with this exact port shape and a
        // request of "W" plus CR.
        if (!Enum.IsDefined(Protocol) || (Protocol == PosSerialProtocol.CasPdii &&
            (Role != PosSerialRole.Scale || Port.BaudRate != 9600 || Port.DataBits != 7 || Port.ParityCode != 2 ||
             Port.StopCode != 0 || Request != "W\r"))) throw new InvalidOperationException("CAS PDII requires 9600 baud, 7 data bits, Even parity, 1 stop bit and W followed by CR.");
        if (FlowCode is not (null or 0 or 72 or 78 or 83) || PollIntervalMilliseconds is < 100 or > 5000) throw new InvalidOperationException("The station's scanner/scale flow or polling interval is invalid.");
        // Port errors are rethrown with a station-level message, and the original exception is not
        // kept.
        try { Port.Validate(); } catch (InvalidOperationException) { throw new InvalidOperationException("The station's scanner/scale serial parameters are invalid."); }
        // Each character must be at most 255 so that it maps to a single byte.
        if (new[] { BarcodePrefix, WeightPrefix, Request, Enable, Disable }.Any(x =>
            x.Length > 256 || x.Any(c => c > 255)))
            throw new InvalidOperationException("Scanner/scale commands must contain at most 256 single-byte characters.");
        // The decoder ends frames at ETX and CR and drops LF, so a prefix holding one of them
        // could never match.
        if (BarcodePrefix.Any(c => c is '\x03' or '\n' or '\r') || WeightPrefix.Any(c => c is '\x03' or '\n' or '\r')) throw new InvalidOperationException("Scanner/scale prefixes cannot include frame terminators.");
        // Both prefixes must be set and neither may start the other, or Decode's StartsWith checks
        // could send a barcode frame down the weight path or the reverse.
        if (Role == PosSerialRole.ScannerScale &&
            (BarcodePrefix.Length == 0 || WeightPrefix.Length == 0 ||
             BarcodePrefix.StartsWith(WeightPrefix, StringComparison.Ordinal) ||
             WeightPrefix.StartsWith(BarcodePrefix, StringComparison.Ordinal) ||
             WeightFactor <= 0 || WeightFactor > 1000))
            throw new InvalidOperationException("The scanner and scale prefixes must be distinct and SC_FWEIGHT must be positive.");
    }
}
public sealed record PosSerialInstallation(IReadOnlyList<PosSerialInput> Inputs, string Unsupported = null)
{
    public void Validate()
    {
        foreach (PosSerialInput input in Inputs) input.Validate();
        // Duplicate port indices make the distinct count smaller than Inputs.Count, so two inputs
        // on one port are rejected even when each passes its own checks.
        if (Inputs.Select(x => x.Port.PortIndex).Distinct().Count() != Inputs.Count)
            throw new InvalidOperationException("The scanner and separate scale cannot own the same COM port. Review STATION configuration.");
    }
}
public sealed class PosSerialDecoder
{
    /// <summary>
    /// frame holds the frame up to the current terminator; identification collects an '@' barcode
    /// separately, so it can span terminator bytes.
    /// </summary>
    private readonly PosSerialInput settings; private readonly CasPdiiDecoder cas; private readonly StringBuilder frame = new(), identification = new();
    /// <summary>
    /// identificationLength stays 0 until PosIdBarcode.FrameLength reports a length; overflow marks
    /// a frame past 512 characters, which is discarded at its terminator.
    /// </summary>
    private int identificationLength; private long identificationActivity; private bool overflow;
    public PosSerialDecoder(PosSerialInput settings)
    {
        settings.Validate(); this.settings = settings;
        if (settings.Protocol == PosSerialProtocol.CasPdii) cas = new CasPdiiDecoder();
    }
    public IReadOnlyList<PosSerialEvent> Feed(ReadOnlySpan<byte> bytes)
    {
        // For this protocol the framing state below stays unused.
        if (cas != null) return cas.Feed(bytes);
        var output = new List<PosSerialEvent>(); long now = Stopwatch.GetTimestamp();
        // An identification read idle for more than two seconds is dropped along with any pending
        // frame, so a half-received barcode cannot absorb later bytes.
        if (identification.Length > 0 && Stopwatch.GetElapsedTime(identificationActivity, now) > TimeSpan.FromSeconds(2))
        { identification.Clear(); identificationLength = 0; frame.Clear(); overflow = false; }
        foreach (byte b in bytes)
        {
            if (settings.Role != PosSerialRole.Scale)
            {
                // Identification starts on '@' only when no frame is pending, or when the pending
                // text, minus leading STX bytes, is exactly the barcode prefix or that prefix plus
                // "]L0". After that, every byte goes to it, terminators included.
                if (identification.Length > 0 || (b == '@' && (frame.Length == 0 || frame.ToString().TrimStart('\x02') is var x && (x == settings.BarcodePrefix || x == settings.BarcodePrefix + "]L0"))))
                {
                    identificationActivity = now;
                    if (identification.Length == 0) { frame.Clear(); overflow = false; }
                    // Bytes past 8192 characters are dropped.
                    if (identification.Length < 8192) identification.Append((char)b);
                    // FrameLength is asked again after each byte for as long as it returns 0.
                    if (identificationLength == 0) identificationLength = PosIdBarcode.FrameLength(identification.ToString());
                    if (identificationLength > 0 && identification.Length == identificationLength)
                    { output.Add(new PosSerialEvent(PosSerialEventKind.Barcode, identification.ToString()) { IsIdentification = true }); identification.Clear(); identificationLength = 0; }
                    continue;
                }
            }
            if (b is (byte)'\r' || (settings.Role != PosSerialRole.Scale && b == 3))
            {
                // An overflowed frame reports InvalidWeight whatever the role, and an empty frame
                // produces nothing.
                if (overflow) output.Add(new PosSerialEvent(PosSerialEventKind.InvalidWeight));
                else if (frame.Length > 0) Decode(frame.ToString(), output);
                frame.Clear(); overflow = false;
            }
            else if (b is not (0 or (byte)'\n') && !overflow) { if (frame.Length >= 512) { frame.Clear(); overflow = true; } else frame.Append((char)b); }
        }
        return output;
    }
    private void Decode(string value, ICollection<PosSerialEvent> output)
    {
        // A scale frame must be exactly 10 characters, and the weight is the five characters from
        // index 2. For "ab 1.25cde", value[2..7] is " 1.25", which gives 1.25.
        if (settings.Role == PosSerialRole.Scale)
        { decimal w = 0; bool ok = value.Length == 10 && Number(value[2..7], out w); output.Add(ok ? new PosSerialEvent(PosSerialEventKind.Weight, "", w) : new PosSerialEvent(PosSerialEventKind.InvalidWeight)); return; }
        if (settings.Role == PosSerialRole.ScannerScale)
        {
            // Frames starting with these codes, with or without a leading S, count as invalid
            // weights before any prefix is matched.
            if (new[] { "141", "142", "143", "145", "S141", "S142", "S143", "S145" }.Any(x => value.StartsWith(x, StringComparison.Ordinal)))
            { output.Add(new PosSerialEvent(PosSerialEventKind.InvalidWeight)); return; }
            if (value.StartsWith(settings.WeightPrefix, StringComparison.Ordinal))
            {
                // The raw number is capped at 999 / WeightFactor before it is multiplied. With
                // WeightFactor 0.01 and text "1250", the cap is 99900 and the weight becomes
                // 12.50.
                bool ok = decimal.TryParse(value[settings.WeightPrefix.Length..].Trim(' '), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal factory) && factory >= 0 && factory <= 999 / settings.WeightFactor; decimal kg = ok ? factory * settings.WeightFactor : -1;
                output.Add(ok && kg is >= 0 and <= 999 && kg == decimal.Round(kg, 4)
                    ? new PosSerialEvent(PosSerialEventKind.Weight, "", kg) : new PosSerialEvent(PosSerialEventKind.InvalidWeight));
                return;
            }
        }
        // Frames matching neither prefix produce no event; an empty BarcodePrefix matches every
        // frame.
        if (!value.StartsWith(settings.BarcodePrefix, StringComparison.Ordinal)) return;
        string barcode = value[settings.BarcodePrefix.Length..].Trim(' '); int length = barcode.Length;
        // After spaces are trimmed, barcodes must be 1 to 64 printable ASCII characters; others
        // are discarded without an event.
        if (length > 0 && length <= 64 && barcode.All(ch => ch is >= ' ' and <= '~')) output.Add(new PosSerialEvent(PosSerialEventKind.Barcode, barcode));
    }
    /// <summary>
    /// AllowLeadingSign lets "-1" parse, but the range check then rejects it; comparing with a
    /// four-place round rejects values with more than four significant decimals.
    /// </summary>
    private static bool Number(string value, out decimal weight) => decimal.TryParse(value.Trim(' '), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out weight) && weight is >= 0 and <= 999 && weight == decimal.Round(weight, 4);
}
