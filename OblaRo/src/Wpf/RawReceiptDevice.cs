using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.InteropServices;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// Sends ready ESC/POS bytes to the station's receipt printer: over its serial port when the
/// STATION row names one (VPORT 1), else as a RAW document to the Windows print queue. The result
/// is the Windows job id, or the byte count written to the serial port.
/// </summary>
internal static class RawReceiptDevice
{
    /// <summary>
    /// Runs on a pool thread so the spooler and serial calls never block the UI thread. Progress is
    /// therefore invoked on that pool thread, not on the dispatcher.
    /// </summary>
    internal static Task<uint> SendAsync(ReceiptDevice device, string documentName, byte[] bytes, CancellationToken cancellation,
        Action<string>? progress = null)
        => Task.Run(() =>
        {
            // The token is checked only here and by Task.Run. Once the bytes start going to the
            // port or the spooler, the send runs to the end, because neither path takes the token.
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke("Sending to " + (device.VirtualPort == 1 && device.Serial is { } port ? port.PortName : device.PrinterName) + "…");
            try
            {
                // A serial send needs both VPORT 1 and serial settings. VPORT 1 without settings
                // still spools to PrinterName. The progress line above and Acknowledgement test
                // the same condition, so change all three together, or the result number is
                // described as the wrong kind.
                uint sent = device.VirtualPort == 1 && device.Serial is { } serial ? WriteSerial(serial, bytes) : Spool(device.PrinterName, documentName, bytes);
                // A success clears the fault only if it was for this printer, so a fault on
                // another printer stays visible. Serial sends are keyed by PrinterName as well.
                if (lastFault?.Printer == device.PrinterName) lastFault = null;
                return sent;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Cancellation is not recorded as a fault. Every other failure is recorded and
                // then rethrown, so the caller still gets the exception.
                lastFault = new(device.PrinterName, error.Message);
                throw;
            }
        }, cancellation);

    internal sealed record SendFault(string Printer, string Detail);

    /// <summary>
    /// Written from pool threads and read from the UI, hence volatile. When two sends overlap,
    /// whichever write lands last is kept.
    /// </summary>
    private static volatile SendFault? lastFault;

    /// <summary>The last failed send, kept until a send to the same printer succeeds.</summary>
    internal static SendFault? LastFault => lastFault;

    /// <summary>What the printer accepted, for the receipt's output record and the cashier's notice.</summary>
    internal static string Acknowledgement(ReceiptDevice device, uint job)
        => device.VirtualPort == 1 && device.Serial is { } serial
            ? $"{job} bytes written to {serial.PortName}"
            : $"Windows print job {job} on {device.PrinterName}";

    private static uint WriteSerial(SerialReceiptSettings settings, byte[] bytes)
    {
        // ParityCode is cast straight to System.IO.Ports.Parity, so it must use that enum's
        // numbering. StopCode 2 gives two stop bits and any other value gives one. Flow codes
        // other than 72 and 83 mean no handshake.
        using var port = new SerialPort(settings.PortName, settings.BaudRate, (Parity)settings.ParityCode, settings.DataBits,
            settings.StopCode == 2 ? StopBits.Two : StopBits.One)
        {
            Handshake = settings.FlowCode switch { 72 => Handshake.RequestToSend, 83 => Handshake.XOnXOff, _ => Handshake.None },
            WriteTimeout = 10000,
        };
        // The port is opened for each send and closed by the using block on return or on failure,
        // so it is not held between receipts.
        port.Open();
        // Write blocks until every byte is handed over. If the 10 s WriteTimeout passes first, it
        // throws TimeoutException and the send is recorded as a fault.
        port.Write(bytes, 0, bytes.Length);
        // The full buffer length is returned, because a write that does not finish ends in an
        // exception instead.
        return (uint)bytes.Length;
    }

    private static uint Spool(string printer, string documentName, byte[] bytes)
    {
        // An empty printer name fails here with a readable message rather than as a spooler error.
        if (string.IsNullOrWhiteSpace(printer)) throw new IOException("No receipt printer is configured for this station.");
        // Each Win32Exception reads GetLastWin32Error straight after the failing call. The
        // SetLastError = true on the imports is what makes that value meaningful.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error(), "The printer " + printer + " is not available.");
        try
        {
            // RAW makes the spooler pass the ESC/POS bytes through without driver rendering.
            // OutputFile stays null, so the job goes to the device rather than to a file.
            var info = new DocInfo { Name = documentName, DataType = "RAW" };
            // Level 1 matches the DocInfo layout. A job id of 0 means the document was refused.
            uint job = StartDocPrinter(handle, 1, ref info);
            if (job == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "The printer did not accept the document.");
            try
            {
                if (!StartPagePrinter(handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // A short write counts as a failure, so a partial receipt is never reported as
                // printed.
                if (!WritePrinter(handle, bytes, bytes.Length, out int written) || written != bytes.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The printer accepted only part of the document.");
                // The finally around this calls EndDocPrinter even when the page or the write
                // fails, and the outer finally always releases the handle. Keep this nesting
                // order.
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
            return job;
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Field order must stay Name, OutputFile, DataType to match the level-1 document info that
    /// StartDocPrinterW reads. All three are passed as UTF-16 string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartDocPrinter(IntPtr handle, int level, ref DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
}
