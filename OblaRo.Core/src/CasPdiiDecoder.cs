/*
 * Turns the raw RS-232 byte stream from a CAS PD-II style scale into weight events. Feed buffers
 * bytes in frame and lineFeeds across calls, starting a frame only at a line feed and closing it
 * at ETX. Decode then matches the whole frame against Reply and maps the status digits and unit to
 * a PosScaleReadingState. Partial frames carry over between Feed calls, so the bytes of one stream
 * must pass through the same instance in order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.Core;

// CAS PD-II and compatible RS-232 indicators transmit text, not a binary Mettler
// frame. A complete reply is LF, weight, unit, CRLF, two status digits, CR, ETX.
// Other short replies such as PD-3 exist; this decoder intentionally rejects them.
internal sealed class CasPdiiDecoder
{
    /// <summary>
    /// Anchored at both ends, so any extra leading or trailing byte fails the match. The weight
    /// allows an optional space or sign, one to three integer digits and two or three decimals, as
    /// in LF, space, 12.34, LB, CR, LF, 00, CR, ETX.
    /// </summary>
    private static readonly Regex Reply = new(
        @"\A\n(?<weight>[ +\-]?\d{1,3}\.\d{2,3})(?<unit>LB|KG)\r\n(?<status>[0-3][0-3])\r\x03\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private readonly StringBuilder frame = new();
    /// <summary>
    /// Counts the line feeds in the current frame; a valid reply has exactly two, the second
    /// directly after the CR that ends the weight line.
    /// </summary>
    private int lineFeeds;

    private static PosSerialEvent Invalid(
        PosScaleReadingState state = PosScaleReadingState.InvalidData) =>
        new(PosSerialEventKind.InvalidWeight, "", 0m) { State = state };

    public IReadOnlyList<PosSerialEvent> Feed(ReadOnlySpan<byte> bytes)
    {
        var events = new List<PosSerialEvent>();
        foreach (var value in bytes)
        {
            if (value == 10)
            {
                // A line feed inside a frame is allowed only as the second one, right after a CR.
                // Any other, such as a third line feed, ends the partial frame as invalid, and
                // this line feed then starts a new frame.
                if (frame.Length > 0 && (lineFeeds != 1 || frame[^1] != '\r'))
                {
                    events.Add(Invalid());
                    frame.Clear();
                    lineFeeds = 0;
                }
                lineFeeds++;
            }
            // Bytes before the first line feed are dropped, so the decoder resynchronises on the
            // next LF.
            if (frame.Length == 0 && value != 10) continue;
            // Each byte becomes one char with the same code value; the pattern accepts only ASCII,
            // so any other byte makes Decode fail.
            frame.Append((char)value);
            if (value == 3)
            {
                events.Add(Decode(frame.ToString()));
                frame.Clear();
                lineFeeds = 0;
            }
            else if (frame.Length >= 64)
            {
                // Caps a frame that never reaches ETX at 64 chars, so a stream without ETX cannot
                // grow the buffer without limit.
                events.Add(Invalid());
                frame.Clear();
                lineFeeds = 0;
            }
        }
        return events;
    }

    private static PosSerialEvent Decode(string text)
    {
        var match = Reply.Match(text);
        if (!match.Success ||
            !decimal.TryParse(
                match.Groups["weight"].Value.Trim(' '),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var weight))
            return Invalid();

        // If systemStatus is 3 the reading is invalid, if it is 1 or the weight is negative it is
        // BelowZero, and if it is 2 it is OverCapacity. When the 2 bit of weightStatus is set the
        // weight must be zero: status 20 passes with 0.00 but is invalid with 1.20.
        var weightStatus = match.Groups["status"].Value[0] - '0';
        var systemStatus = match.Groups["status"].Value[1] - '0';
        if (systemStatus == 3) return Invalid();
        if (systemStatus == 1 || weight < 0)
            return Invalid(PosScaleReadingState.BelowZero);
        if (systemStatus == 2)
            return Invalid(PosScaleReadingState.OverCapacity);
        // A weight of 999.999 still matches the pattern, so the upper bound is checked here.
        if (weight > 999 || ((weightStatus & 2) != 0 && weight != 0))
            return Invalid();

        var unit = match.Groups["unit"].Value;
        // KG readings keep their weight but are flagged UnsupportedUnit. For LB, the 1 bit gives
        // InMotion and takes priority over the 2 bit, so status 30 with 0.00 reads InMotion, not
        // Zero.
        var state = unit != "LB"
            ? PosScaleReadingState.UnsupportedUnit
            : (weightStatus & 1) != 0
                ? PosScaleReadingState.InMotion
                : (weightStatus & 2) != 0
                    ? PosScaleReadingState.Zero
                    : PosScaleReadingState.Stable;
        return new PosSerialEvent(PosSerialEventKind.Weight, "", weight)
        {
            State = state,
            Unit = unit
        };
    }
}
