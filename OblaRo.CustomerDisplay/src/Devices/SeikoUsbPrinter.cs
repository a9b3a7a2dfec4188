/*
 * Finds, creates and repoints the Windows print queue for an RP-F10 attached over USB, working
 * from two snapshots: connected USB Monitor ports read from the registry and local queues
 * enumerated through the spooler. Resolve and PrepareDisplayQueues first take a machine-local
 * named mutex, so only one caller at a time changes queues or ports, and Lock hands the same mutex
 * to other callers. Select and SelectForDisplay choose a queue from the snapshots without touching
 * Windows. CreateQueue, Reconnect and PrepareDisplayQueues add queues or move a queue's port
 * through winspool calls, then re-enumerate to see the result.
 */
namespace OblaRo.Devices;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

internal static class SeikoUsbPrinter
{
    /// <summary>
    /// Snapshot of one queue. Jobs is the pending job count at enumeration time, and NativeDriver
    /// holds when the normalized driver name contains RPF10, e.g. SII RP-F10/G10.
    /// </summary>
    internal sealed class Queue { public string Name = ""; public string Port = ""; public string Driver = ""; public uint Jobs; public bool NativeDriver => Normalize(Driver).Contains("RPF10"); }
    /// <summary>
    /// Holds the named mutex for its lifetime; a Mutex is owned by a thread, so Dispose must run on
    /// the thread that constructed it or ReleaseMutex throws.
    /// </summary>
    private sealed class RouteLock : IDisposable
    {
        private readonly Mutex mutex = new(false, @"Local\OblaRo-Seiko-USB-route");
        public RouteLock()
        {
            try
            {
                // Waits at most one second; on timeout the handle is closed and the exception
                // leaves the caller with nothing to release. An abandoned mutex is still acquired
                // by this thread, so AbandonedMutexException is swallowed and construction
                // succeeds.
                if (!mutex.WaitOne(1000))
                {
                    mutex.Dispose();
                    throw new InvalidOperationException("The RP-F10 is processing another command. USB detection will retry in the background.");
                }
            }
            catch (AbandonedMutexException)
            {
            }
        }
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
    /// <summary>
    /// Field order mirrors the spooler's level-2 driver record, because entries are read from the
    /// raw buffer with PtrToStructure at fixed strides.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DriverInfo
    {
        public uint Version;
        public string Name, Environment, DriverPath, DataFile, ConfigFile;
    }
    /// <summary>
    /// Level-2 printer record; the sequential field order must match the native layout for
    /// PtrToStructure, GetPrinter and SetPrinter to line up.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo
    {
        public string Server, Name, Share, Port, Driver, Comment, Location;
        public IntPtr DevMode;
        public string Separator, Processor, DataType, Parameters;
        public IntPtr Security;
        public uint Attributes, Priority, DefaultPriority, Start, Until, Status, Jobs, AveragePpm;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterDefaults { public IntPtr DataType, DevMode; public uint Access; }
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinterDrivers(string server, string environment, uint level, IntPtr buffer, uint size, out uint needed, out uint count);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddPrinter(string server, uint level, ref PrinterInfo info);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNode(out uint node, string id, uint flags);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr buffer, uint size, out uint needed, out uint count);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, ref PrinterDefaults defaults);
    /// <summary>
    /// Declared without a character set because the buffer is a raw pointer; the W entry point
    /// fills it with UTF-16 strings that PrinterInfo's Unicode layout reads back.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    private static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, uint size, out uint needed);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetPrinter(IntPtr handle, uint level, ref PrinterInfo info, uint command);
    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr handle);
    /// <summary>
    /// Returns a queue whose port is currently connected, or throws. With reconnect false nothing
    /// in Windows changes; with it true a queue may be created or moved to the only connected port.
    /// </summary>
    internal static Queue Resolve(string configuredName, bool reconnect = true, bool forDisplay = false)
    {
        using (Lock())
        {
        string[] ports = ConnectedPorts();
        Queue[] queues = Queues();
        // Auto-creation runs only when exactly one connected port has no queue and no USB queue
        // with an SII driver exists anywhere, since such a queue can instead be moved by Reconnect
        // below.
        if (reconnect && ports.Length == 1 && !queues.Any(q => ports.Contains(q.Port, StringComparer.OrdinalIgnoreCase)))
        {
            if (!queues.Any(q => q.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && IsSiiDriver(q.Driver)))
            {
                CreateQueue(ports[0]);
                queues = Queues();
            }
        }
        Queue target = forDisplay ? SelectForDisplay(configuredName, queues, ports) : Select(configuredName, queues, ports);
        // Select returns an unattached queue only through its fallback, which is reached only with
        // exactly one connected port, so Single below sees neither zero nor several ports.
        if (!ports.Contains(target.Port, StringComparer.OrdinalIgnoreCase))
        {
            if (!reconnect)
                throw new InvalidOperationException("RP-F10 found on a new USB port. Automatic reconnection is pending.");
            Reconnect(target, ports.Single());
            target.Port = ports.Single();
        }
        return target;
        }
    }
    internal static IDisposable Lock() => new RouteLock();
    /// <summary>
    /// Plans first, so a bad port or a name clash throws before any queue is added. Each planned
    /// queue is then added and confirmed with the same name, port and native driver before the
    /// next. Returns, in connected-port order, the native queue for each port that has exactly one.
    /// </summary>
    internal static Queue[] PrepareDisplayQueues()
    {
        using RouteLock serialized = new();
        string[] ports = ConnectedPorts();
        var queues = Queues();
        var plan = PlanDisplayQueues(queues, ports);
        foreach (var planned in plan)
        {
            // Checks the driver's spooler key in the 64-bit registry view; the check only runs
            // when something needs adding.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var driverKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\SII RP-F10/G10"))
            {
                if (driverKey == null)
                    throw new InvalidOperationException("Install the signed SII RP-F10/G10 driver before preparing the customer display.");
            }
            PrinterInfo info = new()
            {
                Name = planned.Name,
                Driver = planned.Driver,
                Port = planned.Port,
                Processor = "WinPrint",
                DataType = "RAW",
                Attributes = 0x40,
                Priority = 1,
                DefaultPriority = 1
            };
            // The handle is only needed to detect failure, so it is closed at once.
            IntPtr handle = AddPrinter(null, 2, ref info);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The customer display needs its native RP-F10 queue. Run OblaRo setup as administrator with the RP-F10 connected.");
            ClosePrinter(handle);
            // Re-enumerated after each addition so the confirmation and the final selection both
            // see the new queue.
            queues = Queues();
            if (!queues.Any(q => q.Name.Equals(planned.Name, StringComparison.OrdinalIgnoreCase)
                && q.Port.Equals(planned.Port, StringComparison.OrdinalIgnoreCase) && q.NativeDriver))
                throw new InvalidOperationException("Windows did not confirm the native customer-display queue. Receipt printing is unchanged.");
        }
        return ports
            .Select(port => queues.Where(q => q.NativeDriver && q.Port.Equals(port, StringComparison.OrdinalIgnoreCase)).ToArray())
            .Where(matches => matches.Length == 1)
            .Select(matches => matches[0])
            .ToArray();
    }
    /// <summary>
    /// Plans from the snapshots only: for each distinct connected port without a native queue it
    /// proposes one, e.g. USB001 yields OblaRo RP-F10 Display USB001.
    /// </summary>
    internal static Queue[] PlanDisplayQueues(Queue[] queues, string[] connectedPorts)
    {
        List<Queue> planned = new();
        foreach (string port in connectedPorts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The port must be USB followed by one or more digits, so USB alone or USBX1 throws.
            if (!port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || port.Length <= 3 || !port.Substring(3).All(char.IsDigit))
                throw new InvalidOperationException("Invalid local RP-F10 USB port.");
            if (queues.Any(q => q.NativeDriver && q.Port.Equals(port, StringComparison.OrdinalIgnoreCase)))
                continue;
            string name = "OblaRo RP-F10 Display " + port.ToUpperInvariant();
            // An existing queue with this name must sit on another port or use a non-native
            // driver, because a native queue on this port would have been skipped above.
            if (queues.Any(q => q.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A customer-display queue with this name belongs to another USB route. Review Windows printer settings; receipt printing is unchanged.");
            planned.Add(new Queue { Name = name, Driver = "SII RP-F10/G10", Port = port });
        }
        return planned.ToArray();
    }
    /// <summary>
    /// Starts from the receipt choice and swaps in the native queue sharing its port; with no
    /// native queue on that port, the receipt queue itself is returned.
    /// </summary>
    internal static Queue SelectForDisplay(string configuredName, Queue[] queues, string[] ports)
    {
        Queue receipt = Select(configuredName, queues, ports);
        if (receipt.NativeDriver) return receipt;
        Queue[] native = queues.Where(q => q.NativeDriver && string.Equals(q.Port, receipt.Port, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (native.Length == 1) return native[0];
        if (native.Length > 1) throw new InvalidOperationException("Several RP-F10 driver queues use this printer. Select its native queue name to connect the customer display.");
        return receipt;
    }
    /// <summary>
    /// Preference order is the configured name among attached queues, then (with one port) a single
    /// native attached queue, then a single attached queue. After that it looks among USB queues
    /// with a native or RP-D10 driver on any port for the configured name, a single native one, or
    /// a single one. Example: ports [USB001], attached A (SII RP-D10) and B (SII RP-F10/G10), no
    /// name match: native is [B], so B is returned.
    /// </summary>
    internal static Queue Select(string configuredName, Queue[] queues, string[] ports)
    {
        if (ports.Length == 0) throw new InvalidOperationException("RP-F10 is not connected by USB. Check its power and cable. OblaRo will detect it again automatically.");
        Queue[] attached = queues.Where(q => ports.Contains(q.Port, StringComparer.OrdinalIgnoreCase)).ToArray();
        Queue? configured = attached.FirstOrDefault(q => string.Equals(q.Name, configuredName, StringComparison.OrdinalIgnoreCase));
        if (configured != null) return configured;
        if (ports.Length > 1) throw new InvalidOperationException("Several RP-F10 printers are connected. Select this station's printer name.");
        Queue[] native = attached.Where(q => q.NativeDriver).ToArray();
        if (native.Length == 1) return native[0];
        if (attached.Length == 1) return attached[0];
        if (attached.Length > 1) throw new InvalidOperationException("Several Windows queues use this RP-F10. Select the queue name for this station.");
        // Queues found here may sit on a disconnected port; Resolve then moves them to the
        // connected one.
        Queue[] known = queues.Where(q => q.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && (q.NativeDriver || Normalize(q.Driver).Contains("SIIRPD10"))).ToArray();
        configured = known.FirstOrDefault(q => string.Equals(q.Name, configuredName, StringComparison.OrdinalIgnoreCase));
        if (configured != null) return configured;
        native = known.Where(q => q.NativeDriver).ToArray();
        if (native.Length == 1) return native[0];
        if (known.Length == 1) return known[0];
        throw new InvalidOperationException("RP-F10 is connected, but its Windows printer queue is missing or ambiguous. Install its signed SII printer driver during OblaRo setup.");
    }
    /// <summary>
    /// Removes hyphens and spaces and uppercases, so SII RP-F10/G10 becomes SIIRPF10/G10.
    /// </summary>
    private static string Normalize(string value) => value.Replace("-", "").Replace(" ", "").ToUpperInvariant();
    private static bool IsSiiDriver(string name) => Normalize(name).Contains("SIIRPF10") || Normalize(name).Contains("SIIRPD10");
    /// <summary>
    /// Uses two calls: the first EnumPrinterDrivers call only reports the needed size, capped at 16
    /// MiB, and the second fills the buffer.
    /// </summary>
    private static void CreateQueue(string port)
    {
        const string environment = "Windows x64";
        EnumPrinterDrivers(null, environment, 2, IntPtr.Zero, 0, out uint needed, out _);
        if (needed == 0 || needed > 16 * 1024 * 1024) throw new InvalidOperationException("Install the signed SII RP-F10 Windows driver from OblaRo setup.");
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinterDrivers(null, environment, 2, buffer, needed, out _, out uint count))
                throw new Win32Exception();
            var drivers = new List<string>();
            int size = Marshal.SizeOf(typeof(DriverInfo));
            for (int i = 0; i < count; i++)
            {
                var info = (DriverInfo)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(DriverInfo));
                if (info.Name != null && IsSiiDriver(info.Name)) drivers.Add(info.Name);
            }
            // OrderByDescending on a bool puts RP-F10 drivers ahead of RP-D10 ones; ties keep
            // enumeration order because the sort is stable.
            string? driver = drivers.OrderByDescending(d => Normalize(d).Contains("RPF10")).FirstOrDefault();
            if (driver == null)
                throw new InvalidOperationException("RP-F10 is connected. Its signed SII Windows driver must be installed before OblaRo can create the printer queue.");
            PrinterInfo printer = new()
            {
                Name = "OblaRo RP-F10",
                Driver = driver,
                Port = port,
                Processor = "WinPrint",
                DataType = "RAW",
                Attributes = 0x40,
                Priority = 1,
                DefaultPriority = 1
            };
            IntPtr handle = AddPrinter(null, 2, ref printer);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows could not create the local RP-F10 queue. Printer setup may require administrator access.");
            ClosePrinter(handle);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
    /// <summary>
    /// Lists USB Monitor port names whose device id has the vendor prefix, is present now, and is
    /// an RP-F10 by friendly name or by the exact device-id prefix.
    /// </summary>
    private static string[] ConnectedPorts()
    {
        var ports = new List<string>();
        using RegistryKey? monitors = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports");
        if (monitors == null) return ports.ToArray();
        foreach (string portName in monitors.GetSubKeyNames())
        {
            using RegistryKey? port = monitors.OpenSubKey(portName);
            string? id = port?.GetValue("Device Id") as string;
            if (string.IsNullOrEmpty(id) || !id.StartsWith(@"USB\VID_0619&", StringComparison.OrdinalIgnoreCase)) continue;
            // A non-zero result means the device node could not be located, so ports left over
            // from unplugged devices are skipped.
            if (CM_Locate_DevNode(out _, id, 0) != 0) continue;
            using RegistryKey? device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id);
            string friendly = Normalize(device?.GetValue("FriendlyName") as string ?? "");
            if (friendly.Contains("RPF10") || id.StartsWith(@"USB\VID_0619&PID_012D\", StringComparison.OrdinalIgnoreCase)) ports.Add(portName);
        }
        return ports.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Skips entries with no name or port and those whose port list contains a comma, so each
    /// returned queue names a single port.
    /// </summary>
    internal static Queue[] Queues()
    {
        EnumPrinters(0x02, null, 2, IntPtr.Zero, 0, out uint needed, out _);
        // An empty local list leaves needed at zero, so the second call is skipped.
        if (needed == 0) return new Queue[0];
        if (needed > 16 * 1024 * 1024) throw new InvalidOperationException("The local printer list is too large.");
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(0x02, null, 2, buffer, needed, out _, out uint count)) throw new Win32Exception();
            var result = new List<Queue>();
            int size = Marshal.SizeOf(typeof(PrinterInfo));
            for (int i = 0; i < count; i++)
            {
                var info = (PrinterInfo)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(PrinterInfo));
                if (!string.IsNullOrEmpty(info.Name) && !string.IsNullOrEmpty(info.Port) && !info.Port.Contains(","))
                    result.Add(new Queue { Name = info.Name, Port = info.Port, Driver = info.Driver ?? "", Jobs = info.Jobs });
            }
            return result.ToArray();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
    /// <summary>
    /// Checks the job count twice, first from the earlier snapshot and then from a fresh level-2
    /// read, so a document queued in between also stops the move.
    /// </summary>
    private static void Reconnect(Queue queue, string port)
    {
        if (queue.Jobs != 0) throw new InvalidOperationException("The printer changed USB port while documents were pending. Check the Windows queue before reconnecting to avoid duplicate receipts.");
        PrinterDefaults defaults = new() { Access = 0x00000004 };
        if (!OpenPrinter(queue.Name, out IntPtr handle, ref defaults)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows could not reconnect the RP-F10 queue to its new USB port.");
        try
        {
            GetPrinter(handle, 2, IntPtr.Zero, 0, out uint needed);
            if (needed == 0 || needed > 16 * 1024 * 1024) throw new Win32Exception();
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetPrinter(handle, 2, buffer, needed, out _)) throw new Win32Exception();
                var config = (PrinterInfo)Marshal.PtrToStructure(buffer, typeof(PrinterInfo));
                if (config.Jobs != 0) throw new InvalidOperationException("The Windows queue now contains a document. USB reconnection will wait until the queue is clear.");
                config.Port = port;
                // Runs before the buffer is freed because the DevMode and Security pointers in the
                // fetched record point into that buffer when SetPrinter resubmits it.
                if (!SetPrinter(handle, 2, ref config, 0)) throw new Win32Exception();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }
}
