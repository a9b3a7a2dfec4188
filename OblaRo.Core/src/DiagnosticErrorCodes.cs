/*
 * Reads the native error code from Win32Exception failures, otherwise null.
 */
namespace OblaRo.Core;
using System.ComponentModel;

public static class DiagnosticErrorCodes
{
    public static int? Native(Exception error)
        => error is Win32Exception native ? native.NativeErrorCode : null;
}
