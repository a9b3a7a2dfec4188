using System.IO.Ports;
using System.Runtime.InteropServices;
using OblaRo.Core;

namespace OblaRo.App;

/// <summary>
/// Reads the station receipt printer's state: a serial printer (VPORT 1) by the presence of its
/// COM port, any other printer by its Windows queue status.
/// </summary>
internal static class StationPrinterHealth
{
    /// <summary>
    /// The port lookup and the spooler calls block, so they run on the pool.
    /// </summary>
    internal static Task<StationHealth> ReadAsync(StationPrinter printer) => Task.Run(() => Read(printer));

    private static StationHealth Read(StationPrinter printer)
    {
        // A serial printer is only checked for its port's presence. Nothing is sent to it.
        if (printer.VirtualPort == 1)
        {
            // SerialPortIndex is zero-based: 0 means COM1.
            var port = "COM" + (printer.SerialPortIndex + 1);
            return SerialPort.GetPortNames().Contains(port, StringComparer.OrdinalIgnoreCase)
                ? new StationHealth("Connected", port + " is present.", StationHealthTone.Good)
                : new StationHealth("Not found", port + " was not found. Check the serial printer connection. Sales can continue.", StationHealthTone.Error);
        }
        if (string.IsNullOrWhiteSpace(printer.Name))
            return new StationHealth("Not set", "No receipt printer is selected for this station.", StationHealthTone.Neutral);
        if (!OperatingSystem.IsWindows())
            return new StationHealth("Unknown", "The printer status is read from the Windows printer queue, which this system does not have.", StationHealthTone.Neutral);
        // The handle exists only when the open succeeds, which is why the finally below is entered
        // only after this check.
        if (!OpenPrinter(printer.Name, out var handle, IntPtr.Zero))
            return new StationHealth("Not found", "Windows has no printer queue named " + printer.Name + ". Check station settings. Sales can continue.", StationHealthTone.Error);
        try
        {
            // A first call with no buffer only reports the size needed. Its result is ignored
            // because it does not succeed with a zero-size buffer.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out int needed);
            // A size of zero or less gets the same fixed status as a failed read.
            if (needed <= 0) return StationHealthRules.Printer(0x00801000u);
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(handle, 2, buffer, needed, out _)) return StationHealthRules.Printer(0x00801000u);
                return StationHealthRules.Printer(Marshal.PtrToStructure<PrinterInfo2>(buffer).Status);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Sequential layout with these field types and this order, so Status is read from the right
    /// place in the level 2 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode,
            SepFile, PrintProcessor, Datatype, Parameters, SecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr handle, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
