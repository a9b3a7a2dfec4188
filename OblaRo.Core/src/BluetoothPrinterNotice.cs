/*
 * Turns an exception from a Bluetooth phase into a message for staff. It walks the exception chain
 * for a Windows error code, a timeout and a cancellation, picks the message in a fixed order, and
 * appends any code it found.
 */
using System.ComponentModel;

namespace OblaRo.Core;

/// <summary>Convert selected Bluetooth API exceptions into clear, safe staff guidance.</summary>
public static class BluetoothPrinterNotice
{
    public static string Failure(BluetoothPrinterPhase phase, Exception error, bool deadlineElapsed = false)
    {
        ArgumentNullException.ThrowIfNull(error);
        var noun = phase switch
        {
            BluetoothPrinterPhase.Discovery => "Bluetooth search",
            BluetoothPrinterPhase.Pairing => "Pairing",
            BluetoothPrinterPhase.Connection => "Connection",
            BluetoothPrinterPhase.Printing => "Print test",
            _ => throw new ArgumentOutOfRangeException(nameof(phase))
        };
        int? code = null;
        var timeout = false;
        var cancelled = false;
        // The chain is walked from the outermost exception inward, and only the first Windows code
        // found is kept.
        for (var exception = error; exception is not null; exception = exception.InnerException)
        {
            if (exception is Win32Exception win32) code ??= win32.NativeErrorCode;
            timeout |= exception is TimeoutException;
            cancelled |= exception is OperationCanceledException;
        }
        var evidence = code is int native ? $" Windows code: {native}." : "";
        // The timeout check comes before the cancellation check, so a cancellation counts as a
        // timeout only when the caller reports that the deadline elapsed.
        if (code == 258 || timeout || deadlineElapsed && cancelled) return noun + " timed out. The printer did not respond in time. Check that it is powered on, nearby and available for this computer." + evidence;
        if (code == 1223 || cancelled) return noun + " cancelled or interrupted. Complete or cancel any pending Windows pairing prompt before another attempt." + evidence;
        // The messages from here on do not name the phase.
        if (code is 1167 or 1168) return "Printer not connected or not available. Check its power and saved Bluetooth pairing." + evidence;
        if (code is 1058 or 1062) return "Windows Bluetooth service is unavailable. Review Bluetooth on this computer." + evidence;
        if (code == 5) return "Windows did not allow Bluetooth access. Review the selected printer and Windows permissions." + evidence;
        if (code == 1244) return "Pairing was not accepted. Check the printer's required PIN in the Windows pairing prompt." + evidence;
        if (code == 87) return "Windows rejected the Bluetooth setup request. The original error was recorded in Events." + evidence;
        // Any other code, or no code at all, gets a general message that still names the phase.
        return noun + " not confirmed. Review the printer connection. The original error was recorded in Events." + evidence;
    }
}
