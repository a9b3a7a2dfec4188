/*
 * Maps a scale reading state to a short status label and a longer explanatory message. The two
 * switches are independent, so a state can have its own label but fall back to the default
 * message.
 */
namespace OblaRo.Core;

public static class PosScaleReading
{
    /// <summary>
    /// Stable, and any state not listed here, falls through to Ready.
    /// </summary>
    public static string Status(PosScaleReadingState state) => state switch
    {
        PosScaleReadingState.InMotion => "In motion",
        PosScaleReadingState.Zero => "Zero",
        PosScaleReadingState.BelowZero => "Below zero",
        PosScaleReadingState.OverCapacity => "Over capacity",
        PosScaleReadingState.InvalidData => "Invalid response",
        PosScaleReadingState.UnsupportedUnit => "Check units",
        _ => "Ready"
    };

    /// <summary>
    /// Zero has its own label above but shares the default message with Stable here. The
    /// UnsupportedUnit text matches the decoder, which reports a normal state only for LB readings.
    /// </summary>
    public static string Detail(PosScaleReadingState state) => state switch
    {
        PosScaleReadingState.InMotion =>
            "Live weight is changing. Let the item settle before accepting " +
            "its weight.",
        PosScaleReadingState.BelowZero =>
            "The scale reports a reading below its zero range. Check the " +
            "platform and the scale display.",
        PosScaleReadingState.OverCapacity =>
            "The scale reports an overload. Remove excess weight from the " +
            "platform.",
        PosScaleReadingState.InvalidData =>
            "The complete weight and status response could not be read. " +
            "Check the scale interface settings.",
        PosScaleReadingState.UnsupportedUnit =>
            "The scale is sending kilograms. This station prices weighed " +
            "items per pound. Select lb on the scale.",
        _ => "Live weight received from the scale."
    };
}
