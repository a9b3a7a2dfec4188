/*
 * Turns a scanner command into the text to write to a serial input. Enable and disable come from
 * the input's own settings, while reset uses a fixed string.
 */
namespace OblaRo.Core;

public enum PosScannerCommand { Enable, Disable, Reset }

/// <summary>Scanner-only controls. The independent scale never uses these scanner advisory commands.</summary>
public static class PosScannerControl
{
    /// <summary>
    /// Validates the input first and rejects a standalone scale, so a caller can use this as a
    /// check before queueing anything.
    /// </summary>
    public static string Command(PosSerialInput input, PosScannerCommand command)
    {
        input.Validate();
        if (input.Role == PosSerialRole.Scale)
            throw new InvalidOperationException("Choose a scanner, not the separate scale.");
        // Reset tests NcrVariant when it has a value and otherwise whether the role is
        // ScannerScale, because ?? binds tighter than ?:. That result picks one of two fixed
        // strings.
        return command switch
        {
            PosScannerCommand.Enable => input.Enable,
            PosScannerCommand.Disable => input.Disable,
            PosScannerCommand.Reset => input.NcrVariant ?? input.Role == PosSerialRole.ScannerScale
                ? "00\u0003" : "S00\r",
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };
    }
}
